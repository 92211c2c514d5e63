/*
 * Plays networked player emotes. The owner sends the emote id to the server, which adds the
 * sender's display name and broadcasts it to every client. Each client that doesn't ignore the
 * sender plays the emote sound when the local player is within 20 units, shows the emote in the
 * player UI and chat, and queues the animation trigger. Update retries the queued trigger until
 * the character is idle, drops it after a timeout, and interrupts a running emote when the
 * character moves. A watchdog coroutine ends the emote when a non-looping sound finishes or time
 * runs out, and FinishEmote shows the held weapon again.
 */
using System.Collections;
using Unity.Netcode;
using UnityEngine;

public class PlayerEmoteController : NetworkBehaviour
{
    /// <summary>
    /// Seconds a queued animation may wait for idle before it is dropped; zero or less disables the
    /// limit.
    /// </summary>
    [SerializeField] private float emoteAnimQueueTimeout = 8f;

    private string _pendingEmoteId;
    private string _pendingAnimTrigger;
    private bool _pendingIsLooping;
    private float _pendingAnimTimer;
    private bool _hasQueuedAnim;
    private bool _isPlayingEmote;
    private bool _currentIsLooping;
    private AudioSource _currentEmoteAudio;
    private Coroutine _emoteWatchdog;
    private PrototypeArcadeController _arcade;

    public override void OnNetworkSpawn()
    {
        _arcade = GetComponentInChildren<PrototypeArcadeController>();
    }

    public void TryPlayEmote(string id)
    {
        if (!IsOwner) return;
        if (EmoteManager.Instance == null) return;
        // An empty id in the returned data is treated as an unknown emote, and nothing is sent.
        if (string.IsNullOrEmpty(EmoteManager.Instance.GetData(id).id)) return;
        if (_arcade == null) return;
        PlayEmoteServerRpc(id);
    }

    [ServerRpc]
    private void PlayEmoteServerRpc(string id)
    {
        var ps = GetComponent<PlayerState>();
        // Falls back to "Player <client id>" when the object has no PlayerState.
        string displayName = (ps != null ? ps.PlayerName.Value.ToString() : null) ?? $"Player {OwnerClientId}";
        PlayEmoteClientRpc(id, displayName);
    }

    [ClientRpc]
    private void PlayEmoteClientRpc(string id, string senderName)
    {
        if (EmoteManager.Instance == null) return;
        var data = EmoteManager.Instance.GetData(id);
        if (string.IsNullOrEmpty(data.id)) return;

        // A client that ignores the sender skips the whole emote: sound, UI, chat line and
        // animation.
        if (ChatManager.Instance != null && ChatManager.Instance.IsPlayerIgnored(senderName))
            return;

        if (data.sound != null)
        {
            var localPlayer = NetworkPlayerController.GetLocalOwner();
            // With no local player found, the distance counts as 0, so the sound still plays.
            float dist = localPlayer != null ? Vector3.Distance(transform.position, localPlayer.transform.position) : 0f;
            if (dist < 20f)
            {
                // Only one emote sound exists per player; a new one replaces the old.
                StopEmoteAudio();

                var audioGO = new GameObject("EmoteAudio");
                audioGO.transform.SetParent(transform);
                audioGO.transform.localPosition = Vector3.zero;
                _currentEmoteAudio = audioGO.AddComponent<AudioSource>();
                _currentEmoteAudio.clip = data.sound;
                _currentEmoteAudio.loop = data.isLooping;
                // The owner hears the sound as 2D; other clients hear it positioned at this
                // player.
                _currentEmoteAudio.spatialBlend = IsOwner ? 0f : 1f;
                _currentEmoteAudio.Play();
            }
        }

        GetComponentInChildren<PlayerUIPresenter>()?.DisplayEmote(id);
        ChatUI.Instance?.AddMessage("System", $"{senderName} {data.actionText}.");

        if (!string.IsNullOrEmpty(data.animationTrigger))
        {
            // A newer emote replaces any animation still waiting for idle.
            ClearQueuedAnimation();

            _pendingEmoteId = id;
            _pendingAnimTrigger = data.animationTrigger;
            _pendingIsLooping = data.isLooping;
            _pendingAnimTimer = 0f;
            _hasQueuedAnim = true;

            // Plays at once if the character is already idle; otherwise Update retries every
            // frame.
            TryFlushQueuedAnimation();
        }
    }

    /// <summary>
    /// Clears all emote state and shows the weapon again without setting the EmoteInterrupted flag.
    /// </summary>
    public void ResetOnRespawn()
    {
        if (_emoteWatchdog != null)
        {
            StopCoroutine(_emoteWatchdog);
            _emoteWatchdog = null;
        }
        StopEmoteAudio();
        ClearQueuedAnimation();
        _isPlayingEmote = false;
        _currentIsLooping = false;
        SetWeaponVisible(true);
    }

    private void Update()
    {
        if (_hasQueuedAnim)
        {
            _pendingAnimTimer += Time.deltaTime;

            // With the default 8, a trigger that can't play within 8 seconds is discarded and its
            // sound stopped.
            if (emoteAnimQueueTimeout > 0f && _pendingAnimTimer >= emoteAnimQueueTimeout)
            {
                ClearQueuedAnimation();
                StopEmoteAudio();
                return;
            }

            TryFlushQueuedAnimation();
        }

        if (_isPlayingEmote && ShouldInterruptFromMovement())
        {
            InterruptEmote();
        }
    }

    public void InterruptEmote()
    {
        // Does nothing when no emote is playing or queued.
        if (!_isPlayingEmote && !_hasQueuedAnim) return;

        ClearQueuedAnimation();
        StopEmoteAudio();
        FinishEmote(interrupted: true);
    }

    private bool ShouldInterruptFromMovement()
    {
        if (_arcade == null) return false;

        Vector3 horizontalVel = Vector3.ProjectOnPlane(_arcade.velocity, _arcade.upAxis);
        // 0.25 squared is 0.5 units per second of horizontal speed, looser than IsIdle's 0.01 (0.1
        // units per second), so slight drift doesn't cut off an emote that just started.
        if (horizontalVel.sqrMagnitude > 0.25f) return true;

        if (!_arcade.IsGrounded) return true;
        if (_arcade.isWallClimbing) return true;

        return false;
    }

    private bool IsIdle()
    {
        if (_arcade?.animator == null) return false;

        if (!_arcade.IsGrounded) return false;
        if (_arcade.isWallClimbing) return false;

        Vector3 horizontalVel = Vector3.ProjectOnPlane(_arcade.velocity, _arcade.upAxis);
        if (horizontalVel.sqrMagnitude > 0.01f) return false;

        var anim = _arcade.animator;
        // Any of animator layers 1 to 3 in a state tagged "Attack" counts as not idle.
        if (anim.GetCurrentAnimatorStateInfo(1).IsTag("Attack")) return false;
        if (anim.GetCurrentAnimatorStateInfo(2).IsTag("Attack")) return false;
        if (anim.GetCurrentAnimatorStateInfo(3).IsTag("Attack")) return false;

        return true;
    }

    private void TryFlushQueuedAnimation()
    {
        if (_arcade?.animator == null) return;
        if (!IsIdle()) return;

        // Copied before ClearQueuedAnimation resets the pending fields.
        _currentIsLooping = _pendingIsLooping;

        SetWeaponVisible(false);
        _arcade.animator.SetTrigger(_pendingAnimTrigger);
        _isPlayingEmote = true;
        ClearQueuedAnimation();

        if (_emoteWatchdog != null) StopCoroutine(_emoteWatchdog);
        // Looping emotes and emotes without a clip get 8 seconds; a non-looping 3-second clip
        // gives 3.2 seconds.
        float maxDuration = 8f;
        if (!_currentIsLooping)
        {
            if (_currentEmoteAudio?.clip != null)
                maxDuration = _currentEmoteAudio.clip.length + 0.2f;
            // A sound that ended while the animation waited for idle does not end the emote early.
            if (_currentEmoteAudio != null && !_currentEmoteAudio.isPlaying)
                StopEmoteAudio();
        }
        // Any earlier watchdog was stopped above, so only one runs at a time.
        _emoteWatchdog = StartCoroutine(EmoteWatchdog(maxDuration));
    }

    private IEnumerator EmoteWatchdog(float maxDuration)
    {
        float elapsed = 0f;
        while (elapsed < maxDuration)
        {
            elapsed += Time.deltaTime;

            // For non-looping emotes, the sound ending ends the emote before maxDuration.
            if (!_currentIsLooping &&
                _currentEmoteAudio != null &&
                !_currentEmoteAudio.isPlaying)
            {
                StopEmoteAudio();
                FinishEmote(interrupted: false);
                yield break;
            }

            yield return null;
        }

        StopEmoteAudio();
        FinishEmote(interrupted: false);
    }

    private void FinishEmote(bool interrupted)
    {
        _isPlayingEmote = false;

        if (_emoteWatchdog != null)
        {
            StopCoroutine(_emoteWatchdog);
            _emoteWatchdog = null;
        }

        SetWeaponVisible(true);

        // Only an interruption sets EmoteInterrupted, so the animator can tell a cut-off emote
        // from one that finished.
        if (_arcade?.animator != null & interrupted)
            _arcade.animator.SetBool("EmoteInterrupted", true);
    }

    private void StopEmoteAudio()
    {
        if (_currentEmoteAudio != null)
        {
            _currentEmoteAudio.Stop();
            // Destroys the child object made for this sound, not just the AudioSource.
            Destroy(_currentEmoteAudio.gameObject);
            _currentEmoteAudio = null;
        }
    }

    private void SetWeaponVisible(bool visible)
    {
        // Hides or shows the model currently held by the controller, if it has one.
        var heldModel = _arcade?.GetCurrentHeldModel();
        if (heldModel != null)
            heldModel.SetActive(visible);
    }

    private void ClearQueuedAnimation()
    {
        _hasQueuedAnim = false;
        _pendingEmoteId = null;
        _pendingAnimTrigger = null;
        _pendingIsLooping = false;
        _pendingAnimTimer = 0f;
    }
}
