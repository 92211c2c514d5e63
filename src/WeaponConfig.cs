/*
 * Defines a weapon data asset, created from the Combat/WeaponConfig asset menu, that holds combat,
 * ammo, projectile, visual, IK, reload, casing and audio settings as serialized fields. Its only
 * logic picks a random clip from a per-event audio array and returns null when that array is
 * missing or empty, so callers must handle a null clip. The out-of-ammo getter is different: it
 * returns its single clip directly.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewWeapon", menuName = "Combat/WeaponConfig")]
public class WeaponConfig : ScriptableObject
{
    [Header("Combat")]
    public int weaponIndex;
    public string weaponName;
    public float fireRate = 0.2f; // Interval between actions (0.2 = 5 RPS)
    public float range = 50f;
    public int damage = 10;
    public Sprite weaponIcon;
    public float meleeRadius = 1.5f;
    public float damageDelay;

    [Header("Melee")]
    public bool isMelee;

    [Header("Ranged")]
    public bool hasAmmo;
    public int maxAmmo = 30;

    public GameObject projectilePrefab;
    public Transform shootingPoint;

    [Header("Visuals")]
    public Sprite crosshairSprite;
    
    // Scale multiplier for the dynamic crosshair image
    public Vector2 crosshairScale = Vector2.one;

    [Header("Attack Effect")]
    public GameObject attackEffectPrefab;

    [Header("Visuals & Attack")]
    public GameObject heldModelPrefab;
    public Vector3 muzzleLocalOffset = Vector3.zero; // Optional: Adjust the muzzle offset relative to the 'AttackOrigin' empty
    
    [Tooltip("Drag the 'AttackOrigin' empty child from this prefab's hierarchy here")]
    public Transform attackOriginPrefabReference; 
    public float effectDuration = 1.0f;

    [Header("Animation Settings")]
    public int weaponAnimType;

    [Header("Spawning")]
    [Tooltip("Higher number = more common. Lower = rare. 0 = never spawns.")]
    public int spawnWeight = 100;

    [Header("Sounds")]
    public AudioClip pickupSound;
    public AudioClip equipSound;
    public AudioClip outOfAmmoSound;

    [Header("Impact Audio")]
    public AudioClip[] shootSfx;
    public AudioClip[] swingSfx;
    public AudioClip[] hitFleshSfx;
    public AudioClip[] hitConcreteSfx;
    public AudioClip[] hitMetalSfx;
    public AudioClip[] hitGlassSfx;
    public AudioClip[] hitWoodSfx;
    public AudioClip[] explosionSfx;

    [Header("Pooled Effect Names")]
    [Header("Muzzle Effects")]
    public string muzzleFlashEffectName = "MuzzleFlash_Pistol";
    public string muzzleSmokeEffectName = "MuzzleSmoke_Pistol";
    public string swingTrailEffectName = "Sword_Swoosh";

    [Header("Projectile Settings")]
    public bool isProjectile;
    /// <summary>
    /// This is empty by default, so a weapon carries no pooled projectile name until one is
    /// assigned.
    /// </summary>
    public string projectilePrefabName = "";
    /// <summary>
    /// If passed to PooledProjectile.Setup, this moves speed times deltaTime each frame, so at 20 a
    /// 50-unit range is covered in 2.5 seconds.
    /// </summary>
    public float projectileSpeed = 20f;
    public float explosionRadius = 5f;

    [Header("Decals")]
    public string bulletHoleEffectName = "BulletHole_Standard";
    public float bulletHoleDuration = 30f;

    [Header("Melee Surface Impact")]
    public string meleeImpactEffectName = "Sword_Impact";
    public string meleeHitSurfaceEffectName = "Slash_Mark";

    public string hitFleshEffectName = "Blood_Splatter";
    public string hitConcreteEffectName = "Concrete_Sparks";
    public string hitMetalEffectName = "Metal_Sparks";
    public string explosionEffectName = "Explosion_Fire";

    [Header("Firing Mode")]
    public bool isFullAuto;

    // ─── IK Offsets ──────────────────────────────────────────────────────────

    [Header("IK Offsets")]
    [Tooltip("Rotational offset for the Aim Constraint (X=Pitch, Y=Yaw, Z=Roll)")]
    public Vector3 aimRotationOffset = Vector3.zero;

    // ─── Trails ──────────────────────────────────────────

    public bool trailContinuous = true;
    [Header("Melee Trail")]
    public bool trailOnHitOnly;

    [Header("Bullet Trail")]
    public string bulletTrailEffectName = "";
    public float bulletTrailSpeed = 80f;

    // ─── Reload ──────────────────────────────────────────────────────────────

    [Header("Reloading")]
    public float reloadTime = 2.0f;
    public string reloadTrigger = "Reload";
    public AudioClip reloadSound;

    // ─── Shell Casings ────────────────────────────────────────────────────────

    [Header("Shell Casings")]
    [Tooltip("VFXManager pool entry name. Leave empty for melee/no-casing weapons.")]
    public string shellCasingEffectName = "";

    [Tooltip("Local offset from AttackOrigin: X=right, Y=up, Z=forward")]
    public Vector3 shellEjectOffset = new Vector3(0.1f, 0.05f, -0.05f);

    public bool is2H;

    /// <summary>Returns a random element from the given clip array. Returns null if the array is empty.</summary>
    public AudioClip RandomClip(AudioClip[] clips)
    {
        if (clips == null || clips.Length == 0) return null;
        // The integer overload of Random.Range excludes the upper bound, so for three clips the
        // index is 0, 1 or 2 and never out of range.
        return clips[Random.Range(0, clips.Length)];
    }

    /// <summary>
    /// Each getter passes its array to RandomClip, so an event with no clips assigned yields null
    /// instead of throwing.
    /// </summary>
    public AudioClip GetShootSfx() => RandomClip(shootSfx);
    public AudioClip GetSwingSfx() => RandomClip(swingSfx);
    public AudioClip GetHitFleshSfx() => RandomClip(hitFleshSfx);
    public AudioClip GetHitConcreteSfx() => RandomClip(hitConcreteSfx);
    public AudioClip GetHitMetalSfx() => RandomClip(hitMetalSfx);
    public AudioClip GetHitGlassSfx() => RandomClip(hitGlassSfx);
    public AudioClip GetHitWoodSfx() => RandomClip(hitWoodSfx);
    public AudioClip GetExplosionSfx() => RandomClip(explosionSfx);
    /// <summary>
    /// Unlike the getters above, this returns the one assigned clip without randomizing, and it is
    /// null when none is set.
    /// </summary>
    public AudioClip GetOutOfAmmoSfx() => outOfAmmoSound;
}
