using UnityEngine;
using Unity.Netcode;

/// <summary>
/// A weapon lying in the map: the player who walks into it (seen on the server) picks up the weapon at
/// weaponIndex (an index into the player's allWeapons), and the pickup goes away.
/// </summary>
public class WeaponPickup : NetworkBehaviour
{
    public int weaponIndex = 1;

    private void OnTriggerEnter(Collider other)
    {
        NetworkPlayerController player = other.GetComponentInParent<NetworkPlayerController>();
        if (player != null && IsServer)
        {
            player.PickupWeaponServerRpc(weaponIndex);
            Destroy(gameObject);
        }
    }
}
