/*
 * Moves a projectile forward each frame and deactivates it once it goes past its range or hits a
 * collider. Setup records the current position as the start point, so it must run after the object
 * is placed. Hits on objects owned by the shooter are ignored; other hits spawn an optional named
 * effect and subtract damage from a struck player.
 */
using UnityEngine;
using Unity.Netcode;

public class PooledProjectile : MonoBehaviour
{
    private float speed;
    private int damage;
    private ulong ownerId;
    private float range;
    private Vector3 startPos;
    private string effectOnHit;

    public void Setup(float speed, int dmg, ulong owner, float range, string hitFX)
    {
        this.speed = speed;
        this.damage = dmg;
        this.ownerId = owner;
        this.range = range;
        this.startPos = transform.position;
        this.effectOnHit = hitFX;
    }

    void Update()
    {
        transform.Translate(Vector3.forward * speed * Time.deltaTime);

        if (Vector3.Distance(startPos, transform.position) > range)
        {
            gameObject.SetActive(false);
        }
    }

    void OnTriggerEnter(Collider other)
    {
        var no = other.GetComponentInParent<NetworkObject>();
        // This keeps the shooter from hitting itself: the projectile stays active and keeps
        // flying.
        if (no != null && no.OwnerClientId == ownerId) return;

        if (VFXManager.Instance != null && !string.IsNullOrEmpty(effectOnHit))
        {
            VFXManager.Instance.SpawnEffect(effectOnHit, transform.position, Quaternion.identity, 2f, null);
        }

        var player = other.GetComponentInParent<NetworkPlayerController>();
        if (player != null)
        {
            player.ModifyHp(-damage);
        }

        gameObject.SetActive(false);
    }
}
