// Stand-in for Unity's uGUI (UnityEngine.UI, UnityEngine.EventSystems), UnityEngine.Events and
// RectTransform: plain working replacement so the game's scripts build and run outside Unity.
// Nothing is drawn. Values are kept, Slider and Toggle follow Unity's rules (clamping, whole
// numbers, callbacks only on a change), and the host drives the UI as a player would through the
// static EventSystem calls (Click, ClickLink, Drag).
//
// Screen space: canvases are "screen space overlay", so a RectTransform's world position is in
// screen pixels. Anchors and pivot are Unity's defaults (both at the centre), so anchoredPosition
// is the local position and rect is sizeDelta around the pivot. Layout and rendering do nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        [SerializeField] Vector2 m_SizeDelta = new Vector2(100f, 100f);

        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Rect rect => new Rect(-0.5f * m_SizeDelta.x, -0.5f * m_SizeDelta.y, m_SizeDelta.x, m_SizeDelta.y);
    }

    public sealed class Canvas : Behaviour
    {
        /// <summary>Nothing is laid out or drawn.</summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public static class RectTransformUtility
    {
        /// <summary>Overlay canvases only: the camera is not used (the game passes null).</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Vector3 p = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            Rect r = rect.rect;
            return p.x >= r.x && p.x <= r.x + r.width && p.y >= r.y && p.y <= r.y + r.height;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// A persistent call, as the inspector's event list holds it: a target object and a method name.
    /// It is serialized, so Instantiate copies it and points it at the clone's target.
    /// </summary>
    [Serializable]
    public class PersistentCall
    {
        public Object target;
        public string methodName;

        internal void Invoke(object[] args)
        {
            if (target == null) return;
            var method = target.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .First(m => m.Name == methodName && m.GetParameters().Length <= args.Length);
            method.Invoke(target, method.GetParameters().Length == 0 ? null : args);
        }
    }

    /// <summary>Persistent calls (serialized) run first, then runtime listeners, which Instantiate does not copy.</summary>
    [Serializable]
    public abstract class UnityEventBase
    {
        [SerializeField] List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();

        /// <summary>Host call: what the editor's event list holds (a method of a component or asset).</summary>
        public void AddPersistentListener(UnityAction call)
            => m_PersistentCalls.Add(new PersistentCall { target = (Object)call.Target, methodName = call.Method.Name });

        protected void InvokePersistent(params object[] args)
        {
            foreach (var c in m_PersistentCalls.ToArray()) c.Invoke(args);
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        [NonSerialized] readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.RemoveAll(c => c.Equals(call));
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke() { InvokePersistent(); foreach (var c in calls.ToArray()) c(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        [NonSerialized] readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.RemoveAll(c => c.Equals(call));
        public void Invoke(T0 arg0) { InvokePersistent(arg0); foreach (var c in calls.ToArray()) c(arg0); }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
        /// <summary>Sprites are blank placeholders with no pixel size, so this leaves the size as it is.</summary>
        public void SetNativeSize() { }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>Layout is not computed: sizes stay as set.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }

    public class Selectable : MonoBehaviour
    {
        [SerializeField] bool m_Interactable = true;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }

        // As Unity: off when this or an enabled CanvasGroup above it is not interactable.
        internal bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.gameObject.GetComponents<CanvasGroup>())
                    if (g.enabled && !g.interactable) return false;
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public UnityEvent onClick { get; set; } = new UnityEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [SerializeField] bool m_IsOn;
        public UnityEvent<bool> onValueChanged { get; set; } = new UnityEvent<bool>();

        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (sendCallback) onValueChanged.Invoke(m_IsOn);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            isOn = !isOn;
        }
    }

    /// <summary>
    /// As Unity's: value is clamped to [minValue, maxValue] and rounded when wholeNumbers; a change
    /// of the range or of wholeNumbers re-clamps it; onValueChanged fires only when it changes.
    /// The host moves the handle by setting value (set minValue / maxValue first).
    /// </summary>
    public class Slider : Selectable
    {
        [SerializeField] float m_MinValue;
        [SerializeField] float m_MaxValue = 1f;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] float m_Value;
        public UnityEvent<float> onValueChanged { get; set; } = new UnityEvent<float>();

        public float minValue { get => m_MinValue; set { if (m_MinValue == value) return; m_MinValue = value; Set(m_Value); } }
        public float maxValue { get => m_MaxValue; set { if (m_MaxValue == value) return; m_MaxValue = value; Set(m_Value); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { if (m_WholeNumbers == value) return; m_WholeNumbers = value; Set(m_Value); } }
        public float value { get => m_WholeNumbers ? (float)Math.Round(m_Value) : m_Value; set => Set(value); }

        void Set(float input)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_WholeNumbers) v = (float)Math.Round(v); // Mathf.Round: to even on .5
            if (m_Value == v) return;
            m_Value = v;
            onValueChanged.Invoke(v);
        }
    }

    /// <summary>Keeps the scroll position set on it; content is not laid out.</summary>
    public class ScrollRect : MonoBehaviour
    {
        public float verticalNormalizedPosition { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }

    public class PointerEventData
    {
        internal int pointerId = EventSystem.MousePointerId;
        public PointerEventData(EventSystem eventSystem) { }
        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    /// <summary>
    /// The scene's event system (EventSystem.current is the first enabled one). Nothing is drawn,
    /// so the pointer is over the object the host gives to Click / Drag while it lasts; RaycastAll
    /// and IsPointerOverGameObject answer from that. Add one to each scene with
    /// UI, as Unity's scenes have.
    ///
    /// Host side, as a player would: Click(go) presses and releases the pointer on go, sending
    /// OnPointerDown and OnPointerClick to the first object from go upwards that handles each, as
    /// Unity does (so a Button, a Toggle or a script's IPointerClickHandler gets it); ClickLink
    /// clicks a &lt;link&gt; of a TMP text; Drag presses on a source, moves and releases over a drop
    /// target (OnPointerDown, OnBeginDrag, OnDrag per step, OnEndDrag). An object that is inactive,
    /// or under an enabled CanvasGroup with blocksRaycasts off, cannot be reached. A handler's
    /// exception is logged and the event goes on, as Unity's ExecuteEvents does.
    /// </summary>
    public class EventSystem : MonoBehaviour
    {
        internal const int MousePointerId = -1;
        static readonly List<EventSystem> systems = new List<EventSystem>();
        static readonly Dictionary<int, GameObject> pointerOver = new Dictionary<int, GameObject>();

        static EventSystem()
        {
            Engine.Resetting += () => { systems.Clear(); pointerOver.Clear(); };
        }

        public static EventSystem current => systems.Count > 0 ? systems[0] : null;

        void OnEnable() => systems.Add(this);
        void OnDisable() => systems.Remove(this);

        /// <summary>Nothing has keyboard focus here, so the selection has no effect.</summary>
        public void SetSelectedGameObject(GameObject selected) { }

        public bool IsPointerOverGameObject(int pointerId)
            => pointerOver.TryGetValue(pointerId, out var go) && Reachable(go);

        /// <summary>Front to back: the object under the pointer, then its parents that hold a raycast-target Graphic.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            if (!pointerOver.TryGetValue(eventData.pointerId, out var go) || !Reachable(go)) return;
            raycastResults.Add(new RaycastResult { gameObject = go });
            for (var t = go.transform.parent; t != null; t = t.parent)
                if (t.gameObject.GetComponents<UI.Graphic>().Any(g => g.isActiveAndEnabled && g.raycastTarget))
                    raycastResults.Add(new RaycastResult { gameObject = t.gameObject });
        }

        // ── host side ───────────────────────────────────────────────────────────────

        // The mouse pointer is now over target; null for nothing.
        static void SetPointerOver(GameObject target)
        {
            if (target == null) pointerOver.Remove(MousePointerId);
            else pointerOver[MousePointerId] = target;
        }

        /// <summary>Host call: a left click on target. False when it cannot be reached or nothing handles the click.</summary>
        public static bool Click(GameObject target)
        {
            if (!Reachable(target)) return false;
            var data = new PointerEventData(current) { position = target.transform.position };
            SetPointerOver(target);
            try
            {
                Send<IPointerDownHandler>(target, h => h.OnPointerDown(data));
                return Send<IPointerClickHandler>(target, h => h.OnPointerClick(data)) != null;
            }
            finally { SetPointerOver(null); }
        }

        /// <summary>
        /// Host call: a click on the link with this id in text (a &lt;link="id"&gt; tag of its text);
        /// TMP_TextUtilities.FindIntersectingLink finds that link during the click.
        /// </summary>
        public static bool ClickLink(TMPro.TMP_Text text, string linkId)
        {
            TMPro.TMP_TextUtilities.linkUnderPointer = (text, linkId);
            try { return Click(text.gameObject); }
            finally { TMPro.TMP_TextUtilities.linkUnderPointer = default; }
        }

        /// <summary>
        /// Host call: press on source at from, move to to in steps, release over dropTarget (null: over
        /// nothing). EventSystem.current.RaycastAll during OnEndDrag answers dropTarget. False when source
        /// cannot be reached.
        /// </summary>
        public static bool Drag(GameObject source, Vector2 from, Vector2 to, GameObject dropTarget = null, int steps = 1)
        {
            if (!Reachable(source)) return false;
            var data = new PointerEventData(current) { position = from };
            SetPointerOver(source);
            try
            {
                Send<IPointerDownHandler>(source, h => h.OnPointerDown(data));
                var dragged = Handler<IDragHandler>(source);
                if (dragged == null) return true;
                for (int i = 1; i <= Math.Max(1, steps); i++)
                {
                    data.position = Vector2.Lerp(from, to, (float)i / Math.Max(1, steps));
                    if (i == 1) Call<IBeginDragHandler>(dragged, h => h.OnBeginDrag(data));
                    Call<IDragHandler>(dragged, h => h.OnDrag(data));
                }
                SetPointerOver(dropTarget);
                Call<IEndDragHandler>(dragged, h => h.OnEndDrag(data));
                return true;
            }
            finally { SetPointerOver(null); }
        }

        static bool Reachable(GameObject go)
        {
            if (go == null || !go.activeInHierarchy) return false;
            for (var t = go.transform; t != null; t = t.parent)
                foreach (var g in t.gameObject.GetComponents<CanvasGroup>())
                    if (g.enabled && !g.blocksRaycasts) return false;
            return true;
        }

        // The first object from go upwards with an enabled handler of T, as ExecuteEvents.GetEventHandler.
        static GameObject Handler<T>(GameObject go)
        {
            for (var t = go.transform; t != null; t = t.parent)
                if (Handlers<T>(t.gameObject).Any()) return t.gameObject;
            return null;
        }

        static IEnumerable<T> Handlers<T>(GameObject go)
            => go.GetComponents<T>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled);

        static GameObject Send<T>(GameObject go, Action<T> call)
        {
            var target = Handler<T>(go);
            if (target != null) Call(target, call);
            return target;
        }

        static void Call<T>(GameObject go, Action<T> call)
        {
            foreach (var h in Handlers<T>(go).ToList())
            {
                try { call(h); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }
    }
}
