/*
 * While a player stays inside this trigger, the server grants them the jump buff with this zone's
 * settings, limited per client by a cooldown.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

public class JumpBoostZone : NetworkBehaviour
{
    [Header("Jump Zone Settings")]
    public float jumpMultiplier = 2.5f;
    public float durationSeconds = 5f;
    public bool stackable = false;
    public bool forceJumpOnEnter = true;

    private HashSet<ulong> playersInZone = new HashSet<ulong>();
    private Dictionary<ulong, float> lastTriggerTime = new Dictionary<ulong, float>();
    private float cooldown = 0.5f;

    private void OnTriggerStay(Collider other)
    {
        NetworkPlayerController player = other.GetComponentInParent<NetworkPlayerController>();
        if (player == null || !IsServer) return;

        // Keyed by owner client ID: the first contact always buffs, then again only after the
        // cooldown passes, e.g. buffed at t=1.0 means the next buff comes after t=1.5.
        if (!lastTriggerTime.ContainsKey(player.OwnerClientId) || Time.time > lastTriggerTime[player.OwnerClientId] + cooldown)
        {
            lastTriggerTime[player.OwnerClientId] = Time.time;
            player.ApplyJumpBuff(jumpMultiplier, durationSeconds, stackable, forceJumpOnEnter);
        }
    }
}
