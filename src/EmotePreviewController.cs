/*
 * Previews an emote on the character model currently shown by CharacterSelectUI. Each preview sets
 * the label, plays the emote's sound and fires its animator trigger. A non-looping emote then gets
 * one pending coroutine that returns the model to its idle state, while a looping one plays on
 * until StopPreview or the next preview. Both paths share _returnToIdleCoroutine, so only one
 * return to idle is ever pending.
 */
using UnityEngine;
using TMPro;

public class EmotePreviewController : MonoBehaviour
{
    [Header("References")]
    public CharacterSelectUI characterSelectUI;
    public TMP_Text          previewLabel;
    public AudioSource       previewAudioSource;

    private string    _currentPreviewId;
    /// <summary>
    /// Holds the pending return-to-idle routine so a new preview or StopPreview can cancel it
    /// before it snaps the model back mid-emote.
    /// </summary>
    private Coroutine _returnToIdleCoroutine;

    // ── Public API — called by EmoteUIItem.OnPointerClick ─────────────────

    public void PreviewEmote(string emoteId)
    {
        if (EmoteManager.Instance == null) return;

        EmoteManager.EmoteData data = EmoteManager.Instance.GetData(emoteId);
        // An unknown id makes GetData return a default struct with a null id, so the call ends
        // here without changing anything.
        if (string.IsNullOrEmpty(data.id)) return;

        _currentPreviewId = emoteId;

        if (previewLabel != null)
            previewLabel.text = data.emoteText;

        if (previewAudioSource != null && data.sound != null)
        {
            // Stopping first restarts the clip from the beginning even when the same emote is
            // clicked twice.
            previewAudioSource.Stop();
            previewAudioSource.clip = data.sound;
            previewAudioSource.loop = data.isLooping;
            previewAudioSource.Play();
        }
        else if (previewAudioSource != null)
            previewAudioSource.Stop();

        // Looked up on every call because the displayed model changes with the selected character.
        Animator anim = GetPreviewAnimator();
        if (anim != null && !string.IsNullOrEmpty(data.animationTrigger))
        {
            // ResetTrigger clears any pending trigger that hasn't been consumed yet.
            // Without this, rapid clicking queues multiple triggers and fires them all in sequence.
            anim.ResetTrigger("Wave");
            anim.ResetTrigger("Dance");
            anim.ResetTrigger("Laugh");
            anim.ResetTrigger("Taunt");
            anim.ResetTrigger("Cheer");
            anim.ResetTrigger("Salute");
            anim.ResetTrigger("Flex");

            anim.SetTrigger(data.animationTrigger);

            // Stop any pending return-to-idle before starting the new one
            if (_returnToIdleCoroutine != null)
                StopCoroutine(_returnToIdleCoroutine);

            if (!data.isLooping)
            {
                // The model waits for the sound to end plus a small margin: a 1.2 s clip returns
                // to idle after 1.35 s. Without a sound it waits a fixed 3 s.
                float delay = data.sound != null ? data.sound.length + 0.15f : 3f;
                _returnToIdleCoroutine = StartCoroutine(ReturnToIdleAfter(delay, anim));
            }
        }
    }

    // ── Stop preview and immediately return to idle ────────────────────────

    public void StopPreview()
    {
        if (_returnToIdleCoroutine != null)
        {
            StopCoroutine(_returnToIdleCoroutine);
            _returnToIdleCoroutine = null;
        }

        if (previewAudioSource != null)
            previewAudioSource.Stop();

        // The animator is looked up again here, so the model shown at this moment is the one that
        // returns to idle.
        ReturnToIdle(GetPreviewAnimator());

        _currentPreviewId = null;

        if (previewLabel != null)
            previewLabel.text = "";
    }

    // ── Private ───────────────────────────────────────────────────────────

    System.Collections.IEnumerator ReturnToIdleAfter(float delay, Animator anim)
    {
        yield return new WaitForSeconds(delay);
        // The audio stops only after the idle pose is restored, and the field is cleared at the
        // end so StopPreview does not cancel a finished routine.
        ReturnToIdle(anim);

        if (previewAudioSource != null)
            previewAudioSource.Stop();

        _returnToIdleCoroutine = null;
    }

    void ReturnToIdle(Animator anim)
    {
        // With no model or no character config there is no idle state to return to, so the model
        // is left as it is.
        if (anim == null || characterSelectUI == null) return;

        CharacterConfig config = characterSelectUI.GetCurrentConfig();
        // The idle state is played directly on the config's layer, so the switch is immediate
        // instead of waiting for an animator transition.
        if (config != null && !string.IsNullOrEmpty(config.previewIdleTrigger))
            anim.Play(config.previewIdleTrigger, config.previewAnimLayer);
    }

    Animator GetPreviewAnimator()
    {
        if (characterSelectUI == null) return null;
        GameObject model = characterSelectUI.GetCurrentModel();
        // Searches the model's children, since the Animator may sit below the model's root.
        return model != null ? model.GetComponentInChildren<Animator>() : null;
    }
}
