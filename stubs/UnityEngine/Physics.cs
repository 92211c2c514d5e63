// Stand-in for Unity's physics: Box, Sphere and Capsule colliders and the CharacterController as
// query shapes (Raycast, SphereCast, CapsuleCast, OverlapSphere, CheckSphere with layer masks and
// trigger rules), trigger callbacks from overlaps each fixed step, CharacterController.Move as a
// capsule sweep that slides along what it meets, Rigidbody integrating velocity and forces. No other
// collision response.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Simulates Unity physics by scanning every live collider on each query, with no spatial
    /// index. Each collider gives Geometry a world Shape, which is either a swept segment or an
    /// oriented box. The raycast, sphere-cast and capsule-cast methods all go through Sweep, and
    /// Sweep returns the nearest hit from SweepAll. Step has to run once per fixed step: it
    /// integrates each Rigidbody, then finds trigger pairs that overlap now. It compares these
    /// pairs with the set kept in touching from the step before to send Enter, Stay or Exit
    /// messages. ClearContacts empties that shared set.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
    }

    /// <summary>A collider's world shape: a segment a-b swept by radius, or an oriented box.</summary>
    internal struct Shape
    {
        public bool box;
        public Vector3 a, b;          // capsule segment (a == b for a sphere); box centre in a
        public float radius;
        public Quaternion rot;        // box orientation
        public Vector3 half;          // box half extents
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal virtual Shape WorldShape() => default;
        internal bool Live => enabled && !destroyed && gameObject.activeInHierarchy;

        public Bounds bounds
        {
            get
            {
                var s = WorldShape();
                if (s.box)
                {
                    Vector3 ext = Vector3.zero;
                    foreach (var axis in new[] { Vector3.right, Vector3.up, Vector3.forward })
                    {
                        Vector3 w = s.rot * Vector3.Scale(axis, s.half);
                        ext += new Vector3(Mathf.Abs(w.x), Mathf.Abs(w.y), Mathf.Abs(w.z));
                    }
                    return new Bounds(s.a, ext * 2f);
                }
                var e = (s.b - s.a) * 0.5f;
                e = new Vector3(Mathf.Abs(e.x), Mathf.Abs(e.y), Mathf.Abs(e.z)) + Vector3.one * s.radius;
                return new Bounds((s.a + s.b) * 0.5f, e * 2f);
            }
        }

        public Vector3 ClosestPoint(Vector3 position)
        {
            var s = WorldShape();
            if (s.box)
            {
                var l = Quaternion.Inverse(s.rot) * (position - s.a);
                l = new Vector3(Mathf.Clamp(l.x, -s.half.x, s.half.x), Mathf.Clamp(l.y, -s.half.y, s.half.y), Mathf.Clamp(l.z, -s.half.z, s.half.z));
                return s.a + s.rot * l;
            }
            var c = Geometry.ClosestOnSegment(s.a, s.b, position);
            var d = position - c;
            return d.magnitude <= s.radius ? position : c + d.normalized * s.radius;
        }

        internal static float MaxAbs(Vector3 v) => Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;
        internal override Shape WorldShape()
        {
            var s = transform.lossyScale;
            var h = Vector3.Scale(size, s) * 0.5f;
            return new Shape { box = true, a = transform.TransformPoint(center), rot = transform.rotation, half = new Vector3(Mathf.Abs(h.x), Mathf.Abs(h.y), Mathf.Abs(h.z)) };
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        internal override Shape WorldShape()
        {
            var c = transform.TransformPoint(center);
            return new Shape { a = c, b = c, radius = radius * MaxAbs(transform.lossyScale) };
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;
        internal override Shape WorldShape()
        {
            var axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            var s = transform.lossyScale;
            float r = radius * MaxAbs(Vector3.Scale(Vector3.one - axis, s));
            float half = Mathf.Max(0f, height * 0.5f * Mathf.Abs(Vector3.Dot(axis, s)) - r);
            var c = transform.TransformPoint(center);
            var w = transform.rotation * axis;
            return new Shape { a = c - w * half, b = c + w * half, radius = r };
        }
    }

    /// <summary>An upright capsule that moves by sweeping and sliding along what it meets.</summary>
    public class CharacterController : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        public float height = 2f;
        public float skinWidth = 0.08f;
        /// <summary>
        /// This stub never reads stepOffset or slopeLimit. Unity's controller climbs ledges up to
        /// stepOffset and will not walk up slopes steeper than slopeLimit, but Move here only
        /// sweeps and slides.
        /// </summary>
        public float stepOffset = 0.3f;
        public float slopeLimit = 45f;
        public float minMoveDistance = 0.001f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }

        internal override Shape WorldShape()
        {
            var c = transform.position + center;
            float half = Mathf.Max(0f, height * 0.5f - radius);
            return new Shape { a = c - Vector3.up * half, b = c + Vector3.up * half, radius = radius };
        }

        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled) { Debug.LogWarning("CharacterController.Move called on inactive controller"); return CollisionFlags.None; }
            var start = transform.position;
            var flags = CollisionFlags.None;
            var remaining = motion;
            for (int i = 0; i < 4 && remaining.sqrMagnitude > minMoveDistance * minMoveDistance; i++)
            {
                var s = WorldShape();
                float dist = remaining.magnitude;
                var dir = remaining / dist;
                if (!Physics.Sweep(s.a, s.b, s.radius, dir, dist + skinWidth, Physics.AllLayers, QueryTriggerInteraction.Ignore, this, out var hit))
                {
                    transform.position += remaining;
                    break;
                }
                float travel = Mathf.Max(0f, hit.distance - skinWidth);
                transform.position += dir * travel;
                if (hit.normal.y > 0.7f) flags |= CollisionFlags.Below;
                else if (hit.normal.y < -0.7f) flags |= CollisionFlags.Above;
                else flags |= CollisionFlags.Sides;
                remaining = Vector3.ProjectOnPlane(remaining - dir * travel, hit.normal);
            }
            collisionFlags = flags;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            velocity = Time.deltaTime > 0f ? (transform.position - start) / Time.deltaTime : Vector3.zero;
            return flags;
        }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public bool isKinematic;
        public bool useGravity = true;
        public float linearDamping;
        public Vector3 linearVelocity;
        [NonSerialized] Vector3 pendingAcceleration;
        [NonSerialized] bool sleeping;

        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        /// <summary>A body with nothing acting on it and next to no speed sleeps until a force wakes it.</summary>
        public bool IsSleeping() => sleeping;

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            if (force != Vector3.zero) sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: pendingAcceleration += force / mass; break;
                case ForceMode.Acceleration: pendingAcceleration += force; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                case ForceMode.VelocityChange: linearVelocity += force; break;
            }
        }

        internal void Integrate(float dt)
        {
            if (isKinematic) { pendingAcceleration = Vector3.zero; return; }
            var a = pendingAcceleration + (useGravity ? Physics.gravity : Vector3.zero);
            pendingAcceleration = Vector3.zero;
            sleeping = a == Vector3.zero && linearVelocity.sqrMagnitude < 0.0001f;
            if (sleeping) return;
            linearVelocity += a * dt;
            linearVelocity *= 1f / (1f + linearDamping * dt);
            transform.position += linearVelocity * dt;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers = true;

        static readonly HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        internal static void ClearContacts() => touching.Clear();

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q, Collider ignore = null)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (var c in Engine.FindAll<Collider>(false))
            {
                if (!c.Live || c == ignore || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                yield return c;
            }
        }

        // ── ray-like queries: a ray, or a sphere or capsule swept along it ─────────────
        internal static bool Sweep(Vector3 a, Vector3 b, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction q, Collider ignore, out RaycastHit best)
        {
            best = default;
            bool found = false;
            var all = SweepAll(a, b, radius, direction, maxDistance, layerMask, q, ignore);
            foreach (var h in all)
                if (!found || h.distance < best.distance) { best = h; found = true; }
            return found;
        }

        static List<RaycastHit> SweepAll(Vector3 a, Vector3 b, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction q, Collider ignore)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            if (dir == Vector3.zero) return hits;
            // a capsule sweep is taken as sphere sweeps from points along its segment
            int samples = a == b ? 1 : 5;
            foreach (var c in Candidates(layerMask, q, ignore))
            {
                var s = c.WorldShape();
                RaycastHit? bestHit = null;
                for (int i = 0; i < samples; i++)
                {
                    var o = samples == 1 ? a : Vector3.Lerp(a, b, i / (float)(samples - 1));
                    if (Geometry.RayShape(o, dir, radius, s, out float t, out Vector3 n) && t <= maxDistance
                        && (bestHit == null || t < bestHit.Value.distance))
                        bestHit = new RaycastHit { distance = t, normal = n, point = o + dir * t - n * radius, collider = c };
                }
                if (bestHit != null) hits.Add(bestHit.Value);
            }
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, null, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(ray.origin, ray.origin, 0f, ray.direction, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SweepAll(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, null).ToArray();
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, null, out _);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);

        // ── overlaps ─────────────────────────────────────────────────────────────────
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var probe = new Shape { a = position, b = position, radius = radius };
            return Candidates(layerMask, queryTriggerInteraction).Where(c => Geometry.Overlap(probe, c.WorldShape())).ToArray();
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        // ── the fixed step: bodies move, then triggers are told of overlaps ───────────
        internal static void Step()
        {
            foreach (var rb in Engine.FindAll<Rigidbody>(false).ToList()) if (!rb.destroyed) rb.Integrate(Time.fixedDeltaTime);

            var cols = Engine.FindAll<Collider>(false).Where(c => c.Live).ToList();
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < cols.Count; i++)
                for (int j = i + 1; j < cols.Count; j++)
                {
                    Collider x = cols[i], y = cols[j];
                    if (!x.isTrigger && !y.isTrigger) continue;
                    if (x.gameObject == y.gameObject) continue;
                    if (!Moves(x) && !Moves(y)) continue;
                    if (!Geometry.Overlap(x.WorldShape(), y.WorldShape())) continue;
                    var key = x.GetInstanceID() < y.GetInstanceID() ? (x, y) : (y, x);
                    now.Add(key);
                }
            foreach (var p in now)
                Tell(p, touching.Contains(p) ? "OnTriggerStay" : "OnTriggerEnter");
            foreach (var p in touching.ToList())
                if (!now.Contains(p) && p.Item1.Live && p.Item2.Live) Tell(p, "OnTriggerExit");
            touching.Clear();
            touching.UnionWith(now);
        }

        static bool Moves(Collider c) => c is CharacterController || c.attachedRigidbody != null;

        static void Tell((Collider, Collider) p, string message)
        {
            Send(p.Item1, p.Item2, message);
            Send(p.Item2, p.Item1, message);
        }

        static void Send(Collider self, Collider other, string message)
        {
            if (!self.Live || !other.Live) return;
            // Only the collider's own GameObject gets the message in this stub. Unity also sends
            // trigger messages to the GameObject of the attached Rigidbody when that is a
            // different object.
            foreach (var mb in self.gameObject.GetComponents<MonoBehaviour>())
                if (mb.awoken && !mb.destroyed) Engine.Call(mb, message, other);
        }
    }

    internal static class Geometry
    {
        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }

        static float SegmentSegmentDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            // closest points by alternating projection, enough for the short segments of capsules
            Vector3 c2 = ClosestOnSegment(p2, q2, (p1 + q1) * 0.5f), c1 = p1;
            for (int i = 0; i < 8; i++)
            {
                c1 = ClosestOnSegment(p1, q1, c2);
                c2 = ClosestOnSegment(p2, q2, c1);
            }
            return Vector3.Distance(c1, c2);
        }

        static float PointBoxDistance(Vector3 p, Shape box)
        {
            var l = Quaternion.Inverse(box.rot) * (p - box.a);
            var d = new Vector3(Mathf.Max(0f, Mathf.Abs(l.x) - box.half.x), Mathf.Max(0f, Mathf.Abs(l.y) - box.half.y), Mathf.Max(0f, Mathf.Abs(l.z) - box.half.z));
            return d.magnitude;
        }

        public static bool Overlap(Shape x, Shape y)
        {
            if (!x.box && !y.box) return SegmentSegmentDistance(x.a, x.b, y.a, y.b) <= x.radius + y.radius;
            if (x.box && y.box) return BoxBox(x, y);
            var box = x.box ? x : y;
            var cap = x.box ? y : x;
            float best = float.MaxValue;
            for (int i = 0; i <= 8; i++) best = Mathf.Min(best, PointBoxDistance(Vector3.Lerp(cap.a, cap.b, i / 8f), box));
            return best <= cap.radius;
        }

        static bool BoxBox(Shape x, Shape y)
        {
            var ax = new[] { x.rot * Vector3.right, x.rot * Vector3.up, x.rot * Vector3.forward };
            var ay = new[] { y.rot * Vector3.right, y.rot * Vector3.up, y.rot * Vector3.forward };
            var axes = new List<Vector3>(ax.Concat(ay));
            foreach (var u in ax) foreach (var v in ay) { var c = Vector3.Cross(u, v); if (c.sqrMagnitude > 1e-6f) axes.Add(c.normalized); }
            var d = y.a - x.a;
            foreach (var n in axes)
            {
                float rx = Mathf.Abs(Vector3.Dot(ax[0], n)) * x.half.x + Mathf.Abs(Vector3.Dot(ax[1], n)) * x.half.y + Mathf.Abs(Vector3.Dot(ax[2], n)) * x.half.z;
                float ry = Mathf.Abs(Vector3.Dot(ay[0], n)) * y.half.x + Mathf.Abs(Vector3.Dot(ay[1], n)) * y.half.y + Mathf.Abs(Vector3.Dot(ay[2], n)) * y.half.z;
                if (Mathf.Abs(Vector3.Dot(d, n)) > rx + ry) return false;
            }
            return true;
        }

        /// <summary>First hit of a ray (or of a sphere of radius r moved along it) with a shape; none when it starts inside.</summary>
        public static bool RayShape(Vector3 o, Vector3 dir, float r, Shape s, out float t, out Vector3 normal)
        {
            if (s.box) return RayBox(o, dir, r, s, out t, out normal);
            return RayCapsule(o, dir, s.a, s.b, s.radius + r, out t, out normal);
        }

        static bool RaySphere(Vector3 o, Vector3 dir, Vector3 c, float radius, out float t)
        {
            t = 0f;
            var m = o - c;
            float b = Vector3.Dot(m, dir), cc = Vector3.Dot(m, m) - radius * radius;
            if (cc <= 0f) return false;
            float disc = b * b - cc;
            if (b > 0f || disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            return t >= 0f;
        }

        static bool RayCapsule(Vector3 o, Vector3 dir, Vector3 a, Vector3 b, float radius, out float t, out Vector3 normal)
        {
            t = float.MaxValue; normal = Vector3.zero;
            if ((o - ClosestOnSegment(a, b, o)).sqrMagnitude <= radius * radius) return false;
            bool hit = false;
            if (RaySphere(o, dir, a, radius, out float ta)) { t = ta; hit = true; }
            if (RaySphere(o, dir, b, radius, out float tb) && tb < t) { t = tb; hit = true; }
            var axis = b - a;
            float len = axis.magnitude;
            if (len > 1e-6f)
            {
                axis /= len;
                Vector3 dPerp = dir - axis * Vector3.Dot(dir, axis), mPerp = (o - a) - axis * Vector3.Dot(o - a, axis);
                float qa = Vector3.Dot(dPerp, dPerp), qb = 2f * Vector3.Dot(mPerp, dPerp), qc = Vector3.Dot(mPerp, mPerp) - radius * radius;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-9f && disc >= 0f)
                {
                    float tc = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
                    float along = Vector3.Dot(o + dir * tc - a, axis);
                    if (tc >= 0f && along >= 0f && along <= len && tc < t) { t = tc; hit = true; }
                }
            }
            if (!hit) return false;
            var p = o + dir * t;
            normal = (p - ClosestOnSegment(a, b, p)).normalized;
            return true;
        }

        static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        static bool RayBox(Vector3 o, Vector3 dir, float r, Shape s, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.zero;
            var inv = Quaternion.Inverse(s.rot);
            Vector3 lo = inv * (o - s.a), ld = inv * dir, h = s.half + Vector3.one * r;
            float tmin = float.MinValue, tmax = float.MaxValue;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = Axis(lo, i), di = Axis(ld, i), hi = Axis(h, i);
                if (Mathf.Abs(di) < 1e-9f) { if (oi < -hi || oi > hi) return false; continue; }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                float s1 = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s1 = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s1; }
                tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f) return false;
            t = tmin;
            var ln = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            normal = s.rot * ln;
            return true;
        }
    }
}
