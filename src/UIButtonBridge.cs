/*
 * Forwards UI button events to MobileInputManager. The press and release handlers set jump, dash
 * and attack to true or false, while the sprint and auto-attack handlers toggle those modes.
 */
using UnityEngine;

public class UIButtonBridge : MonoBehaviour
{
    public void TriggerSprint() { MobileInputManager.Instance.ToggleSprint(); }
    public void OnJumpDown() { MobileInputManager.Instance.SetJump(true); }
    public void OnJumpUp() { MobileInputManager.Instance.SetJump(false); }
    public void OnDashDown() { MobileInputManager.Instance.SetDash(true); }
    public void OnDashUp() { MobileInputManager.Instance.SetDash(false); }
    public void OnAttackDown() { MobileInputManager.Instance.SetAttack(true); }
    public void OnAttackUp() { MobileInputManager.Instance.SetAttack(false); }
    public void ToggleAutoAttack() { MobileInputManager.Instance.ToggleAutoAttack(); }
}
