/*
 * On the server, heals any player whose collider enters this trigger by healAmount, then destroys
 * the pickup.
 */
using UnityEngine;
using Unity.Netcode;

public class HealthPickup : NetworkBehaviour
{
    public int healAmount = 50;

    private void OnTriggerEnter(Collider other)
    {
        NetworkPlayerController player = other.GetComponentInParent<NetworkPlayerController>();
        if (player != null && IsServer)
        {
            player.HealMeServerRpc(healAmount);
            Destroy(gameObject);
        }
    }
}
