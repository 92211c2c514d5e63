/*
 * Builds the "Player" action map in code and hands out its actions through a struct view. The
 * constructor adds and binds each action. Enable and Disable switch all of them at once, and the
 * actions read their default values until Enable is called. Player makes a new PlayerActions on
 * each read; it only reads the wrapper's fields, so every copy gives the same actions.
 */
using UnityEngine.InputSystem;

/// <summary>
/// The project's input actions, in the shape the Input System generates from its actions asset:
/// one "Player" map with Move and Look (Vector2) and the buttons Jump, Sprint, Dash and Attack,
/// bound to keyboard and mouse.
/// </summary>
public partial class @PlayerInput
{
    private readonly InputActionMap m_Player;
    private readonly InputAction m_Player_Move;
    private readonly InputAction m_Player_Look;
    private readonly InputAction m_Player_Jump;
    private readonly InputAction m_Player_Sprint;
    private readonly InputAction m_Player_Dash;
    private readonly InputAction m_Player_Attack;

    public @PlayerInput()
    {
        m_Player = new InputActionMap("Player");

        m_Player_Move = m_Player.AddAction("Move", InputActionType.Value);
        // WASD and the arrow keys are two composites on one action. A read takes the one with the
        // larger magnitude, and the earlier one wins a tie: holding W and the right arrow gives
        // (0, 1) from WASD.
        m_Player_Move.AddCompositeBinding("2DVector")
            .With("Up", "<Keyboard>/w")
            .With("Down", "<Keyboard>/s")
            .With("Left", "<Keyboard>/a")
            .With("Right", "<Keyboard>/d");
        m_Player_Move.AddCompositeBinding("2DVector")
            .With("Up", "<Keyboard>/upArrow")
            .With("Down", "<Keyboard>/downArrow")
            .With("Left", "<Keyboard>/leftArrow")
            .With("Right", "<Keyboard>/rightArrow");

        // The mouse delta lasts one frame, so Look reads zero in frames without movement.
        m_Player_Look = m_Player.AddAction("Look", InputActionType.Value, "<Mouse>/delta");
        m_Player_Jump = m_Player.AddAction("Jump", InputActionType.Button, "<Keyboard>/space");
        m_Player_Sprint = m_Player.AddAction("Sprint", InputActionType.Button, "<Keyboard>/leftShift");
        m_Player_Dash = m_Player.AddAction("Dash", InputActionType.Button, "<Keyboard>/e");
        m_Player_Attack = m_Player.AddAction("Attack", InputActionType.Button, "<Mouse>/leftButton");
    }

    public void Enable()
    {
        m_Player.Enable();
    }

    public void Disable()
    {
        m_Player.Disable();
    }

    // Player
    public struct PlayerActions
    {
        private @PlayerInput m_Wrapper;
        public PlayerActions(@PlayerInput wrapper) { m_Wrapper = wrapper; }
        public InputAction @Move => m_Wrapper.m_Player_Move;
        public InputAction @Look => m_Wrapper.m_Player_Look;
        public InputAction @Jump => m_Wrapper.m_Player_Jump;
        public InputAction @Sprint => m_Wrapper.m_Player_Sprint;
        public InputAction @Dash => m_Wrapper.m_Player_Dash;
        public InputAction @Attack => m_Wrapper.m_Player_Attack;
    }
    public PlayerActions @Player => new PlayerActions(this);
}
