/*
 * Resolves player attacks, dashes and heals with server authority over Netcode, and plays their
 * sounds and effects on clients. The owning client calls RequestAttack, which applies a local
 * cooldown and sends the weapon's index in its controller's allWeapons list to the server. The
 * server checks the sender, takes origin, stats and damage from its own state, broadcasts attack
 * effects, then runs DelayedAttackRoutine: a melee overlap, a hitscan raycast, or a timed
 * projectile followed by an explosion. Damage is the attacker's DamageProxy minus the target's
 * DefenseProxy, at least 1, applied through TakeDamage and logged through ActionLogNetworkRelay.
 * Hits resolve to a player through CombatColliderOwner components, which Awake's coroutine
 * attaches to PlayerCombat-layer capsules under the visual root.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections;
using System.Collections.Generic;

public class PlayerCombat : NetworkBehaviour
{
    /// <summary>
    /// Cached in Awake and read by almost every method, so nothing here works until Awake has run.
    /// </summary>
    private NetworkPlayerController npc;

    /// <summary>
    /// Awake overwrites playerLayer with five named layers, replacing any Inspector value, so
    /// melee, dash and heal queries also hit world geometry. Code tells players apart from walls by
    /// whether the collider has a CombatColliderOwner.
    /// </summary>
    [Header("Settings")]
    public LayerMask playerLayer;
    /// <summary>
    /// Server-side radius for dash damage. The radius a client sends is replaced with this value.
    /// </summary>
    public float bombBlastRadius = 5f;
    /// <summary>
    /// healRange and healAmount replace the values a client passes to HealTargetServerRpc.
    /// </summary>
    public float healRange = 20f;
    public int healAmount = 10;
    /// <summary>
    /// nextAttackTime gates RequestAttack on the calling client; nextServerAttackTime gates
    /// AttackServerRpc on the server, and the two are tracked separately.
    /// </summary>
    private float nextAttackTime;
    private float nextServerAttackTime;
    
    /// <summary>
    /// NetworkObjectIds already damaged by the current dash request; cleared at the start of each
    /// request, so a player is damaged at most once per request.
    /// </summary>
    private List<ulong> playersHitThisDash = new List<ulong>();

    private void Awake()
    {
        npc = GetComponent<NetworkPlayerController>();
        
        // Use LayerMask API instead of magic numbers
        playerLayer = LayerMask.GetMask("PlayerCombat", "Default", "Environment", "Ground", "Wall");
        
        // The visual root may not exist yet during Awake, so wiring is retried from a coroutine
        // instead of done once here.
        StartCoroutine(WireCombatCollidersWhenReady());
    }

    /// <summary>
    /// Retries wiring every half second for up to 5 seconds (10 attempts). It stops early once the
    /// first CombatColliderOwner under the visual root has an owner. If the root appears at 1.2 s,
    /// the attempt at 1.5 s wires it and the loop ends.
    /// </summary>
    private IEnumerator WireCombatCollidersWhenReady()
    {
        float timeout = 5f;
        float elapsed = 0f;
        while (elapsed < timeout)
        {
            // The wait comes first, so the earliest wiring attempt happens 0.5 s after Awake.
            yield return new WaitForSeconds(0.5f);
            elapsed += 0.5f;
            WireCombatColliders();
            
            var pac = GetComponentInChildren<PrototypeArcadeController>();
            if (pac != null)
            {
                var smoother = pac.GetComponent<LocalVisualSmoother>();
                if (smoother != null && smoother.visualRoot != null)
                {
                    var combatCols = smoother.visualRoot.GetComponentsInChildren<CombatColliderOwner>(true);
                    // Only the first component is checked as a sign that wiring succeeded.
                    if (combatCols.Length > 0 && combatCols[0].owner != null)
                    {
                        yield break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Gives every capsule collider on the PlayerCombat layer under the visual root, inactive ones
    /// included, a CombatColliderOwner that points back to this player's controller. Existing
    /// components are reused, so calling this again only reassigns the owner.
    /// </summary>
    public void WireCombatColliders()
    {
        var pac = GetComponentInChildren<PrototypeArcadeController>();
        if (pac == null) return;
        var smoother = pac.GetComponent<LocalVisualSmoother>();
        // Returns quietly when there is no visual root; the polling coroutine tries again later.
        if (smoother?.visualRoot == null) return;

        var cols = smoother.visualRoot.GetComponentsInChildren<CapsuleCollider>(true);
        // NameToLayer gives -1 when the layer is not defined, and then no collider matches.
        int layerIdx = LayerMask.NameToLayer("PlayerCombat");
        int wiredCount = 0;

        foreach (var c in cols)
        {
            if (c.gameObject.layer == layerIdx)
            {
                var owner = c.gameObject.GetComponent<CombatColliderOwner>();
                if (owner == null) owner = c.gameObject.AddComponent<CombatColliderOwner>();
                owner.owner = npc;
                wiredCount++;
            }
        }
    }

    /// <summary>
    /// Runs on the owning client. Example: with fireRate 0.4, an attack at t=10 blocks further
    /// requests until t=10.4. Only the weapon's index and the direction matter to the server, which
    /// re-resolves everything else.
    /// </summary>
    public void RequestAttack(Vector3 origin, Vector3 direction, WeaponConfig weapon)
    {
        if (weapon == null) return;
        if (Time.time < nextAttackTime) return;

        nextAttackTime = Time.time + weapon.fireRate;
        
        // IndexOf returns -1 for a weapon missing from allWeapons; the server discards that index,
        // but the local cooldown above has already been set.
        int weaponIndex = npc.GetComponentInChildren<PrototypeArcadeController>().allWeapons.IndexOf(weapon);
        // Sent for completeness; the server rereads DamageProxy itself.
        int dmg = npc.DamageProxy.Value; 
        
        AttackServerRpc(origin, direction, weaponIndex, weapon.isMelee, dmg, weapon.meleeRadius, weapon.range, weapon.damageDelay);
    }

    /// <summary>
    /// Any client may invoke this RPC, so the sender check below is what limits it to the owner.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void AttackServerRpc(Vector3 origin, Vector3 direction, int weaponIndex, bool isMelee, int dmg, float meleeRadius, float range, float delay, RpcParams rpcParams = default)
    {
        // Only the owner attacks; origin, cooldown, weapon stats and damage are resolved on the server from the weapon list and the attacker's state
        if (rpcParams.Receive.SenderClientId != OwnerClientId) return;
        // Each lookup that fails ends the request silently, before any server cooldown is
        // consumed.
        var controller = npc.GetComponentInChildren<PrototypeArcadeController>();
        if (controller == null || controller.allWeapons == null) return;
        if (weaponIndex < 0 || weaponIndex >= controller.allWeapons.Count) return;
        WeaponConfig wc = controller.allWeapons[weaponIndex];
        if (wc == null) return;
        // Example of the slack: with fireRate 0.4, a shot accepted at t=10 blocks the server until
        // t=10.3, while the client waits until 10.4.
        if (Time.time < nextServerAttackTime) return;
        // A quarter of the weapon's cooldown is left as slack, so shots that arrive closer together than sent still count
        nextServerAttackTime = Time.time + wc.fireRate * 0.75f;

        // Falls back to 1.5 units along the controller's upAxis when no attackOrigin transform is
        // set.
        origin = controller.attackOrigin ? controller.attackOrigin.position : controller.transform.position + controller.upAxis * 1.5f;
        // The client's direction is the only value kept, so it is normalized here; a zero vector
        // stays zero and later casts find nothing.
        direction = direction.normalized;
        isMelee = wc.isMelee;
        dmg = npc.DamageProxy.Value;
        meleeRadius = wc.meleeRadius;
        range = wc.range;
        delay = wc.damageDelay;

        // Sent before the damage delay, so swing or shot sounds play immediately while damage
        // lands later.
        PlayAttackEffectsClientRpc(origin, direction, isMelee);
        // The index is passed instead of the config, so the coroutine reads the weapon from the
        // list again after the delay.
        StartCoroutine(DelayedAttackRoutine(origin, direction, weaponIndex, isMelee, dmg, meleeRadius, range, delay));
    }

    /// <summary>
    /// Server-side resolution with three branches: melee overlap, hitscan raycast when the weapon
    /// is not a projectile, and a projectile whose hit waits for its travel time.
    /// </summary>
    private IEnumerator DelayedAttackRoutine(Vector3 origin, Vector3 direction, int weaponIndex, bool isMelee, int dmg, float meleeRadius, float range, float delay)
    {
        // A delay of zero or less resolves in the same frame as the RPC.
        if (delay > 0) yield return new WaitForSeconds(delay);

        // The controller is looked up again after the wait; the weapon index is assumed to still
        // be valid.
        var controller = npc.GetComponentInChildren<PrototypeArcadeController>();
        Vector3 rayOrigin = origin;
        WeaponConfig wc = controller.allWeapons[weaponIndex];

        if (isMelee)
        {
            // Forward-only sphere centered slightly in front of player to prevent backwards hits
            float forwardOffset = 1.5f; 
            // With meleeRadius 1, the sphere spans 0.5 to 2.5 units ahead of the origin, so
            // nothing behind the player is inside. Radii above 1.5 reach back past the origin.
            Vector3 attackCenter = origin + direction * forwardOffset;
            
            // Overlap sphere using the single resolved attackCenter
            Collider[] hits = Physics.OverlapSphere(attackCenter, meleeRadius, playerLayer);
            
            bool hitPlayer = false;
            Collider primaryHitObj = null;
            
            // Fallback point and normal used when no surface is found by the raycasts below
            Vector3 bestPoint = attackCenter;
            Vector3 bestNormal = -direction;
            
            // A player with several combat colliders, such as head and body, appears several times
            // in hits; the id set makes one swing damage that player only once.
            HashSet<ulong> hitPlayersIds = new HashSet<ulong>();
            foreach (var hit in hits)
            {
                // Check both Trigger (HitZones) and NonTrigger (Shield/CombatCollider)
                // We MUST allow trigger colliders if they are on the PlayerCombat layer (where HitZones/Heads are)
                bool isPlayerLayer = hit.gameObject.layer == LayerMask.NameToLayer("PlayerCombat");
                if (!hit.isTrigger || isPlayerLayer)
                {
                    CombatColliderOwner cco = hit.GetComponent<CombatColliderOwner>();
                    if (cco != null)
                    {
                        NetworkPlayerController target = cco.GetOwner();
                        if (target != null && target != npc && !hitPlayersIds.Contains(target.NetworkObjectId))
                        {
                            hitPlayersIds.Add(target.NetworkObjectId);
                            // Example: dmg 10 against defense 4 gives 6; against defense 15 the
                            // floor of 1 applies.
                            int actualDmg = Mathf.Max(1, dmg - target.DefenseProxy.Value);
                            target.TakeDamage(actualDmg, OwnerClientId, wc?.weaponName ?? "Fists");

                            string weaponLabel = wc?.weaponName ?? "Fists";
                            string attackerName = npc?.GetDisplayName() ?? $"Player {OwnerClientId}";
                            string attackerLogName = ActionLogNetworkRelay.Instance?.FormatNameForLog(attackerName) ?? attackerName;
                            string victimLogName = ActionLogNetworkRelay.Instance?.FormatNameForLog(target.GetDisplayName()) ?? target.GetDisplayName();

                            ActionLogNetworkRelay.Instance?.LogToAll($"{attackerLogName} hit {victimLogName} with {weaponLabel} for {actualDmg}!", ActionLogNetworkRelay.LogType.Combat);
                            hitPlayer = true;
                        }
                    }
                    else if (primaryHitObj == null)
                    {
                        // Only the first non-player collider chooses the surface tag and impact
                        // point; the raycasts below try forward, then down through the sphere,
                        // then down from the origin.
                        primaryHitObj = hit;
                        
                        // Use raycast from the player's head toward the world to find real surface impact for particles
                        // This guarantees that ground and walls get realistic particles, while particles won't spawn inside weird shapes
                        LayerMask impactMask = LayerMask.GetMask("Default", "Environment", "Ground", "Wall");
                        RaycastHit raycast;
                        // Length meleeRadius + 1.5 reaches the far edge of the sphere, whose
                        // center is 1.5 units ahead.
                        if (Physics.Raycast(origin, direction, out raycast, meleeRadius + 1.5f, impactMask))
                        {
                            bestPoint = raycast.point;
                            bestNormal = raycast.normal;
                        }
                        else
                        {
                            // Raycast from the center of the sphere downwards toward the ground to place dust perfectly on floors
                            Vector3 gravityDir = controller != null ? -controller.upAxis : Vector3.down;
                            // Starts half a unit above the sphere center, against the controller's
                            // gravity, and looks 3 units along gravity.
                            if (Physics.Raycast(attackCenter + (-gravityDir * 0.5f), gravityDir, out raycast, 3.0f, impactMask))
                            {
                                bestPoint = raycast.point;
                                bestNormal = raycast.normal;
                            }
                            else
                            {
                                 // Raycast exactly from the player's feet down to guarantee dust on the floor
                                if (Physics.Raycast(origin + (-gravityDir * 0.2f), gravityDir, out raycast, 4.0f, impactMask))
                                {
                                    bestPoint = raycast.point;
                                    bestNormal = raycast.normal;
                                }
                            }
                        }
                    }
                }
            }
            
            // A player hit takes priority over surface effects, so each swing sends at most one
            // impact RPC.
            if (hitPlayer)
            {
                // Compute the closest surface point on an enemy to the attacker's position,
                // so sparks spawn on the enemy body rather than in the air at the sphere center.
                Vector3 enemySurfacePoint = attackCenter;
                foreach (var h in hits)
                {
                    CombatColliderOwner cco = h.GetComponent<CombatColliderOwner>();
                    if (cco != null && cco.GetOwner() != npc)
                    {
                        // Takes the point on the first enemy collider nearest the attacker's
                        // origin; it stays at the sphere center if no such collider is found.
                        enemySurfacePoint = h.ClosestPoint(origin);
                        break;
                    }
                }
                // Normal: direction from enemy surface toward attacker (outward-facing)
                Vector3 enemyHitNormal = -direction;
                // The "Flesh" tag makes clients choose flesh sound and effect and skip bullet
                // holes.
                PlayImpactEffectsClientRpc(enemySurfacePoint, enemyHitNormal, "Flesh");
            }
            else if (primaryHitObj != null)
            {
                // The collider's tag picks the surface sound and effect on clients; unknown tags
                // fall back to concrete.
                PlayImpactEffectsClientRpc(bestPoint, bestNormal, primaryHitObj.tag);
            }
        }
        else if (!wc.isProjectile)
        {
            // No layer mask is given, so the first collider on the default raycast layers ends the
            // shot, whether player or scenery.
            if (Physics.Raycast(rayOrigin, direction, out RaycastHit hit, range))
            {
                // Find player by walking up the hierarchy from the collider
                NetworkPlayerController target = hit.collider.GetComponentInParent<NetworkPlayerController>();
                
                // If it's a HitZone or CombatCollider, it might be on a shadow clone or child
                if (target == null)
                {
                    // Colliders under the separate visual root have no NetworkPlayerController
                    // parent, so the owner set by WireCombatColliders is used.
                    CombatColliderOwner cco = hit.collider.GetComponent<CombatColliderOwner>();
                    if (cco != null)
                    {
                        target = cco.owner;
                    }
                }
                
                // Hits on the attacker itself keep the collider's tag instead of "Flesh".
                string hitTag = target != null && target != npc ? "Flesh" : hit.collider.tag;
                
                if (target != null && target != npc)
                {
                    int actualDmg = Mathf.Max(1, dmg - target.DefenseProxy.Value);
                    target.TakeDamage(actualDmg, OwnerClientId, wc?.weaponName ?? "Firearm");

                    string weaponLabel = wc != null ? wc.weaponName : "Ranged";
                    string attackerName = npc?.GetDisplayName() ?? $"Player {OwnerClientId}";
                    string attackerLogName = ActionLogNetworkRelay.Instance?.FormatNameForLog(attackerName) ?? attackerName;
                    string victimLogName = ActionLogNetworkRelay.Instance?.FormatNameForLog(target.GetDisplayName()) ?? target.GetDisplayName();

                    ActionLogNetworkRelay.Instance?.LogToAll(
                        $"{attackerLogName} shot {victimLogName} with {weaponLabel} for {actualDmg}!",
                        ActionLogNetworkRelay.LogType.Combat);
                }

                // Always play impact VFX
                PlayImpactEffectsClientRpc(hit.point, hit.normal, hitTag);

                // For non-projectile hitscan: spawn a bullet trail from muzzle to hit
                if (!string.IsNullOrEmpty(wc.bulletTrailEffectName))
                {
                    // Clients other than the owner replace the start point with their own
                    // attackOrigin position.
                    SpawnBulletTrailClientRpc(rayOrigin, hit.point, wc.bulletTrailEffectName, wc.bulletTrailSpeed);
                }
            }
            else
            {
                // Missed: Still tell clients to play bullet trail toward full range
                 if (!string.IsNullOrEmpty(wc.bulletTrailEffectName))
                {
                    // A miss still draws the trail to the full range along the normalized
                    // direction.
                    SpawnBulletTrailClientRpc(rayOrigin, rayOrigin + direction * range, wc.bulletTrailEffectName, wc.bulletTrailSpeed);
                }
            }
        }
        else
        {
            // Projectile (Server-Side travel time for authoritative hit detection)
            Vector3 targetPos;
            Vector3 hitNormal = Vector3.up;
            // A miss leaves the normal at Vector3.up and places the blast at full range.
            if (Physics.Raycast(rayOrigin, direction, out RaycastHit raycastHit, range))
            {
                targetPos = raycastHit.point;
                hitNormal = raycastHit.normal;
            }
            else
            {
                targetPos = rayOrigin + (direction * range);
            }

            // Example: a 30-unit path at projectileSpeed 20 waits 1.5 s. Speeds below 1 count as
            // 1, so a speed of 0 waits one second per unit.
            float duration = Vector3.Distance(rayOrigin, targetPos) / Mathf.Max(1f, wc.projectileSpeed);
            // The target point was fixed at fire time, so the blast lands there even if players
            // have moved during the flight.
            yield return new WaitForSeconds(duration);

            // Resolve aoe damage server side
            ApplyExplosionDamage(targetPos, wc.explosionRadius, dmg);

            // Pass the real surface normal to clients instead of Vector3.up
            PlayImpactEffectsClientRpc(targetPos, hitNormal, "Explosion");
        }
    }

    /// <summary>
    /// Draws three circles of 20 segments (18 degrees each) in the XZ, XY and YZ planes around
    /// center as a wireframe sphere.
    /// </summary>
    private void DebugDrawSphere(Vector3 center, float radius, Color color, float duration)
    {
        int segments = 20;
        float angleStep = 360f / segments;
        for (int i = 0; i < segments; i++)
        {
            float angle1 = i * angleStep * Mathf.Deg2Rad;
            float angle2 = (i + 1) * angleStep * Mathf.Deg2Rad;

            // Horizontal plane (XZ)
            Debug.DrawLine(center + new Vector3(Mathf.Cos(angle1), 0, Mathf.Sin(angle1)) * radius, 
                           center + new Vector3(Mathf.Cos(angle2), 0, Mathf.Sin(angle2)) * radius, color, duration);
            // Vertical plane 1 (XY)
            Debug.DrawLine(center + new Vector3(Mathf.Cos(angle1), Mathf.Sin(angle1), 0) * radius, 
                           center + new Vector3(Mathf.Cos(angle2), Mathf.Sin(angle2), 0) * radius, color, duration);
            // Vertical plane 2 (YZ)
            Debug.DrawLine(center + new Vector3(0, Mathf.Cos(angle1), Mathf.Sin(angle1)) * radius, 
                           center + new Vector3(0, Mathf.Cos(angle2), Mathf.Sin(angle2)) * radius, color, duration);
        }
    }

    /// <summary>
    /// Runs on every client and the host. Sounds and effects come from the attacker's current
    /// weapon, chosen by the surface tag.
    /// </summary>
    [Rpc(SendTo.ClientsAndHost)]
    private void PlayImpactEffectsClientRpc(Vector3 position, Vector3 normal, string surfaceTag)
    {
        // With no local player, the listener falls back to the impact point, so the distance check
        // below always passes.
        var localPac = NetworkPlayerController.GetLocalOwner()?.GetComponentInChildren<PrototypeArcadeController>();
        Vector3 listenerPos = localPac != null ? localPac.transform.position : position;

        // Explosions are heard and seen up to 80 units away, other impacts up to 60.
        float impactMaxDist = surfaceTag == "Explosion" ? 80f : 60f;
        if (Vector3.Distance(position, listenerPos) > impactMaxDist) return;

        var pac = npc.GetComponentInChildren<PrototypeArcadeController>();
        if (pac == null || pac.currentWeapon == null) return;

        var weapon = pac.currentWeapon;
        AudioClip sfx = null;
        string fxName = "";
        string holeName = "";
        float holeDur = weapon.bulletHoleDuration;

        // "Flesh" and "Player" share one case, and any tag not listed uses the concrete setup.
        switch (surfaceTag)
        {
            case "Flesh":
            case "Player":
                sfx = weapon.GetHitFleshSfx();
                fxName = weapon.hitFleshEffectName;
                if (!string.IsNullOrEmpty("Hit_Flash"))
                    VFXManager.Instance?.SpawnEffect("Hit_Flash", position, Quaternion.identity, 0.3f);
                break;
            case "Metal":
                sfx = weapon.GetHitMetalSfx();
                fxName = weapon.hitMetalEffectName;
                holeName = weapon.isMelee ? weapon.meleeHitSurfaceEffectName : weapon.bulletHoleEffectName;
                break;
            case "Wood":
                sfx = weapon.GetHitWoodSfx();
                fxName = weapon.hitConcreteEffectName;
                holeName = weapon.isMelee ? weapon.meleeHitSurfaceEffectName : weapon.bulletHoleEffectName;
                break;
            case "Glass":
                sfx = weapon.GetHitGlassSfx();
                fxName = weapon.hitConcreteEffectName;
                holeName = weapon.isMelee ? weapon.meleeHitSurfaceEffectName : weapon.bulletHoleEffectName;
                // Glass holes last 5 s instead of the weapon's bulletHoleDuration.
                holeDur = 5.0f;
                break;
            case "Explosion":
                sfx = weapon.GetExplosionSfx();
                fxName = weapon.explosionEffectName;
                break;
            case "Wall":
            case "Concrete":
            default:
                sfx = weapon.GetHitConcreteSfx();
                fxName = weapon.hitConcreteEffectName;
                holeName = weapon.isMelee ? weapon.meleeHitSurfaceEffectName : weapon.bulletHoleEffectName;
                break;
        }

        // Melee weapons spawn an extra impact effect only on surfaces, never on players or
        // explosions.
        if (weapon.isMelee && surfaceTag != "Flesh" && surfaceTag != "Player" && surfaceTag != "Explosion" && !string.IsNullOrEmpty(weapon.meleeImpactEffectName))
        {
            VFXManager.Instance?.SpawnEffect(weapon.meleeImpactEffectName, position, Quaternion.LookRotation(normal), 0.5f);
        }

        if (sfx != null)
            AudioPool.Instance?.Play(sfx, position, 0.9f, 1f, false);

        if (!string.IsNullOrEmpty(fxName) && VFXManager.Instance != null)
            VFXManager.Instance.SpawnEffect(fxName, position, Quaternion.LookRotation(normal), 1.5f);

        // Players never get bullet holes or melee surface marks.
        if (surfaceTag == "Flesh" || surfaceTag == "Player")
        {
            holeName = "";
        }

        if (!string.IsNullOrEmpty(holeName) && VFXManager.Instance != null)
        {
            // Raised 0.01 along the normal so the hole effect sits just off the surface instead of
            // inside it.
            Vector3 pos = position + normal * 0.01f;
            float randomRotation = Random.Range(0f, 360f);
            // LookRotation(-normal) faces the effect into the surface; a random roll about that
            // axis makes repeated holes look different.
            Quaternion rot = Quaternion.LookRotation(-normal) * Quaternion.Euler(0, 0, randomRotation);
            VFXManager.Instance.SpawnEffect(holeName, pos, rot, holeDur);
        }
    }

    /// <summary>
    /// Only the server may send this, and it reaches every peer.
    /// </summary>
    [Rpc(SendTo.Everyone, InvokePermission = RpcInvokePermission.Server)]
    private void PlayAttackEffectsClientRpc(Vector3 origin, Vector3 direction, bool isMelee)
    {
        if (IsOwner) return; // Owner already played locally

        var localPac = NetworkPlayerController.GetLocalOwner()?.GetComponentInChildren<PrototypeArcadeController>();
        Vector3 listenerPos = localPac != null ? localPac.transform.position : origin;

        // Melee sounds carry 25 units and shots 60; beyond that, non-owners skip all attack
        // effects.
        float audioMaxDist = isMelee ? 25f : 60f;
        if (Vector3.Distance(origin, listenerPos) > audioMaxDist) return;

        var pac = npc.GetComponentInChildren<PrototypeArcadeController>();
        if (pac == null || pac.currentWeapon == null) return;

        var weapon = pac.currentWeapon;

        if (isMelee)
        {
            AudioClip sfx = weapon.GetSwingSfx();
            // The swing sound plays at this object's position, not at the attack origin.
            if (sfx != null) AudioPool.Instance?.Play(sfx, transform.position);
            // Starts the trail on the currently held model, if it has one.
            var trail = pac.GetCurrentHeldModel()?.GetComponentInChildren<SimpleTrail>();
            trail?.Begin();
        }
        else
        {
            AudioClip sfx = weapon.GetShootSfx();
            if (sfx != null) AudioPool.Instance?.Play(sfx, origin);

            // The muzzle flash is parented to attackOrigin and follows the gun; the smoke below is
            // left unparented.
            if (!string.IsNullOrEmpty(weapon.muzzleFlashEffectName) && pac.attackOrigin != null)
                VFXManager.Instance?.SpawnEffect(weapon.muzzleFlashEffectName, pac.attackOrigin.position, Quaternion.LookRotation(direction), 0.8f, pac.attackOrigin);

            if (!string.IsNullOrEmpty(weapon.muzzleSmokeEffectName) && pac.attackOrigin != null)
                VFXManager.Instance?.SpawnEffect(weapon.muzzleSmokeEffectName, pac.attackOrigin.position, Quaternion.LookRotation(direction), 1.5f, null);

            if (!string.IsNullOrEmpty(weapon.shellCasingEffectName) && VFXManager.Instance != null)
            {
                // Casings are thrown to the shooter's side: direction crossed with up gives a
                // sideways vector.
                Vector3 refUp = pac.upAxis;
                Vector3 derivedRight = Vector3.Cross(direction, refUp);
                Vector3 dir = derivedRight.normalized;
                // The cross product is zero when firing straight along upAxis, so transform.right
                // is used to find another perpendicular.
                if (dir == Vector3.zero)
                {
                    derivedRight = Vector3.Cross(direction, pac.transform.right);
                    dir = derivedRight.normalized;
                }
                // Spawns 0.15 units to the side of the origin, facing the ejection direction, for
                // 5 s.
                Vector3 spawnPos = origin + (dir * 0.15f);
                VFXManager.Instance.SpawnEffect(weapon.shellCasingEffectName, spawnPos, Quaternion.LookRotation(dir), 5.0f, null);
            }

        }
    }

    /// <summary>
    /// Runs only on the server. It overlaps all layers and damages each player once, with damage
    /// falling off linearly by distance.
    /// </summary>
    private void ApplyExplosionDamage(Vector3 center, float radius, int maxDamage)
    {
        if (!IsServer) return;

        Collider[] colliders = Physics.OverlapSphere(center, radius);
        HashSet<ulong> hitPlayers = new HashSet<ulong>();

        foreach (var col in colliders)
        {
            // The first collider found for each player decides its distance and so its damage.
            NetworkPlayerController player = col.GetComponentInParent<NetworkPlayerController>();
            if (player != null && !hitPlayers.Contains(player.NetworkObjectId))
            {
                hitPlayers.Add(player.NetworkObjectId);
                
                // Uses the collider's transform position, not its surface, so a large collider
                // touching the blast can still measure at or past the radius.
                float dist = Vector3.Distance(center, col.transform.position);
                float falloff = Mathf.Clamp01(1f - (dist / radius));
                // Example: radius 4, maxDamage 20, distance 1 gives falloff 0.75 and 15 damage;
                // with defense 5 that is 10. At or past the radius, damage is 0 and the floor of 1
                // applies.
                int dmg = Mathf.RoundToInt(maxDamage * falloff);
                int actualDmg = Mathf.Max(1, dmg - player.DefenseProxy.Value);
                
                player.TakeDamage(actualDmg, OwnerClientId, "Explosives");
            }
        }
    }

    /// <summary>
    /// The client's center, radius and damage are replaced by the server's position,
    /// bombBlastRadius and DamageProxy.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void RequestDashDamageServerRpc(Vector3 center, float radius, int damage, RpcParams rpcParams = default)
    {
        // Only the owner's dash, around its position on the server, with the configured radius
        if (rpcParams.Receive.SenderClientId != OwnerClientId) return;
        center = npc.GetComponentInChildren<PrototypeArcadeController>().transform.position;
        radius = bombBlastRadius;
        // Each request starts with an empty hit list, so repeated requests can hit the same player
        // again.
        StartNewDash(); // Initialize for this dash

        // Since playerLayer includes world layers, scenery is returned too and filtered out below
        // by the missing CombatColliderOwner.
        Collider[] colliders = Physics.OverlapSphere(center, radius, playerLayer);

        foreach (var col in colliders)
        {
            // The hurt box sits under the detached visual root, so its owner is resolved as melee does.
            CombatColliderOwner cco = col.GetComponent<CombatColliderOwner>();
            NetworkPlayerController target = cco != null ? cco.GetOwner() : null;
            
            if (target != null && target != npc && !playersHitThisDash.Contains(target.NetworkObjectId))
            {
                string attackerName = npc?.GetDisplayName() ?? $"Player {OwnerClientId}";
                string attackerLogName = attackerName;
                if (ActionLogNetworkRelay.Instance != null)
                {
                    attackerLogName = ActionLogNetworkRelay.Instance.FormatNameForLog(attackerName);
                }

                int attackerDamage = npc.DamageProxy.Value;
                int targetDefense = target.DefenseProxy.Value;
                // Same rule as weapon hits: attack minus defense, never below 1.
                int finalDamage = Mathf.Max(1, attackerDamage - targetDefense);

                target.TakeDamage(finalDamage, OwnerClientId, "Dash Attack");
                
                string victimName = target.GetDisplayName();
                string victimLogName = victimName;
                if (ActionLogNetworkRelay.Instance != null)
                {
                   victimLogName = ActionLogNetworkRelay.Instance.FormatNameForLog(victimName);
                }
                ActionLogNetworkRelay.Instance?.LogToAll($"{attackerLogName} hit {victimLogName} for {finalDamage}!", ActionLogNetworkRelay.LogType.Combat);

                // Recorded after damage so further colliders of the same player in this overlap
                // are skipped.
                playersHitThisDash.Add(target.NetworkObjectId);
            }
        }
    }

    /// <summary>
    /// Clears the per-dash hit list; the dash RPC calls it at the start of each request.
    /// </summary>
    public void StartNewDash()
    {
        playersHitThisDash.Clear();
    }

    /// <summary>
    /// Client helper that sends a blast around the controller through the dash RPC. The damage it
    /// computes, the weapon's damage or 2 without a weapon, is replaced on the server.
    /// </summary>
    public void FireBombAOE()
    {
        var controller = npc.GetComponentInChildren<PrototypeArcadeController>();
        int dmg = controller.currentWeapon != null ? controller.currentWeapon.damage : 2;
        Vector3 attackCenter = controller.transform.position;
        
        RequestDashDamageServerRpc(attackCenter, bombBlastRadius, dmg);
    }

    /// <summary>
    /// Accepted only when the sender is the server's own client id. The target is looked up by
    /// client id, not by NetworkObjectId.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void HealPlayerServerRpc(ulong targetId, int amount, RpcParams rpcParams = default)
    {
        // No client heals by id: only the server's own code may call this
        if (rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId) return;
        // An unknown client id, or a player object without PlayerState, makes the heal do nothing.
        var targetState = NetworkManager.Singleton.ConnectedClients.TryGetValue(targetId, out var client) ? client.PlayerObject.GetComponent<PlayerState>() : null;
        if (targetState != null)
        {
            // Example: HP 95, MaxHP 100, amount 10 gives 100. Negative amounts lower HP but never
            // below 0.
            targetState.HP.Value = Mathf.Clamp(targetState.HP.Value + amount, 0, targetState.MaxHP.Value);
        }
    }

    /// <summary>
    /// Runs on every peer except the owner. The trail starts at this peer's own attackOrigin when
    /// there is one, so it leaves the visible muzzle.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    private void SpawnBulletTrailClientRpc(Vector3 from, Vector3 to, string effectName, float speed)
    {
        if (IsOwner) return;
        if (VFXManager.Instance == null) return;

        Vector3 spawnPos = from;
        var pac = npc.GetComponentInChildren<PrototypeArcadeController>();
        if (pac != null && pac.attackOrigin != null)
        {
            spawnPos = pac.attackOrigin.position;
        }

        StartCoroutine(MoveBulletTrail(spawnPos, to, effectName, speed));
    }

    /// <summary>
    /// Moves a pooled effect from start to end at a steady speed, then shrinks it and deactivates
    /// it. Example: 50 units at speed 100 takes 0.5 s; speeds below 1 count as 1.
    /// </summary>
    public IEnumerator MoveBulletTrail(Vector3 from, Vector3 to, string effectName, float speed)
    {
        GameObject trailGO = VFXManager.Instance.SpawnEffect(effectName, from, Quaternion.LookRotation(to - from), 2.0f);
        if (trailGO == null) yield break;

        // The fade below leaves the object flattened to zero width, so the scale is reset in case
        // a previously faded instance is reused.
        trailGO.transform.localScale = Vector3.one;

        float distance = Vector3.Distance(from, to);
        float duration = distance / Mathf.Max(1f, speed);
        float elapsed = 0f;

        // t can pass 1 on the last frame, but Vector3.Lerp clamps it; the null check ends the loop
        // if the object is destroyed mid-flight.
        while (elapsed < duration && trailGO != null)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / duration;
            trailGO.transform.position = Vector3.Lerp(from, to, t);
            yield return null;
        }

        if (trailGO != null)
        {
            trailGO.transform.position = to;

            // Visual Cleanup: Instead of instantly deleting, fade out the trail
            // to prevent the harsh "disappearing" pop effect on hit.
            float fadeDuration = 0.2f;
            // Over 0.2 s, width and height shrink to zero while length (z) stays the same.
            float fadeElapsed = 0f;
            Vector3 initialScale = trailGO.transform.localScale;

            while (fadeElapsed < fadeDuration && trailGO != null)
            {
                fadeElapsed += Time.deltaTime;
                float ft = fadeElapsed / fadeDuration;
                
                // The null check stops the fade if the effect is destroyed before it finishes.
                trailGO.transform.localScale = Vector3.Lerp(initialScale, new Vector3(0f, 0f, initialScale.z), ft);
                yield return null;
            }
            
            // Deactivate so it returns to pool
            trailGO.SetActive(false);
        }
    }

    /// <summary>
    /// Returns a fixed 0.5 s, whatever the weapon's fireRate.
    /// </summary>
    public float GetAttackCooldown()
    {
        return 0.5f;
    }

    /// <summary>
    /// Only the direction matters: the server replaces origin, range and amount.
    /// </summary>
    public void RequestHeal(Vector3 origin, Vector3 direction, float range, int amount)
    {
        HealTargetServerRpc(origin, direction, range, amount);
    }

    /// <summary>
    /// The heal ray starts at the server's attack origin and uses healRange and healAmount.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void HealTargetServerRpc(Vector3 origin, Vector3 direction, float range, int amount, RpcParams rpcParams = default)
    {
        // Only the owner heals, from its position on the server, with the configured range and amount
        if (rpcParams.Receive.SenderClientId != OwnerClientId) return;
        // The controller is assumed present; the null check used in the attack path is not
        // repeated here.
        var controller = npc.GetComponentInChildren<PrototypeArcadeController>();
        origin = controller.attackOrigin ? controller.attackOrigin.position : controller.transform.position + controller.upAxis * 1.5f;
        range = healRange;
        amount = healAmount;

        // Simple raycast for healing
        if (Physics.Raycast(origin, direction, out RaycastHit hit, range, playerLayer))
        {
            // Only the first collider on playerLayer counts, so a wall in front blocks the heal.
            // Self-heals are excluded.
            CombatColliderOwner cco = hit.collider.GetComponent<CombatColliderOwner>();
            var targetController = cco != null ? cco.GetOwner() : null;
            if (targetController != null && targetController != npc)
            {
                var targetState = targetController.GetComponent<PlayerState>();
                if (targetState != null)
                {
                    // Same clamp as HealPlayerServerRpc: HP stays between 0 and MaxHP.
                    targetState.HP.Value = Mathf.Clamp(targetState.HP.Value + amount, 0, targetState.MaxHP.Value);
                }
            }
        }
    }
}
