using UnityEngine.InputSystem;

/// <summary>
/// The player's hotkeys, in the shape of the class the Input System makes from the NewControls
/// actions asset: one "PlayerControls" map with PlayPause (space) and Next (page down). The arrow
/// keys are left to Player.Update.
/// </summary>
public class NewControls
{
    private readonly InputActionMap m_PlayerControls;
    private readonly InputAction m_PlayPause;
    private readonly InputAction m_Next;

    public NewControls()
    {
        m_PlayerControls = new InputActionMap("PlayerControls");
        m_PlayPause = m_PlayerControls.AddAction("PlayPause", binding: "<Keyboard>/space");
        m_Next = m_PlayerControls.AddAction("Next", binding: "<Keyboard>/pageDown");
    }

    public PlayerControlsActions PlayerControls => new PlayerControlsActions(this);

    public struct PlayerControlsActions
    {
        private readonly NewControls m_Wrapper;

        public PlayerControlsActions(NewControls wrapper)
        {
            m_Wrapper = wrapper;
        }

        public InputAction PlayPause => m_Wrapper.m_PlayPause;
        public InputAction Next => m_Wrapper.m_Next;

        public void Enable()
        {
            m_Wrapper.m_PlayerControls.Enable();
        }

        public void Disable()
        {
            m_Wrapper.m_PlayerControls.Disable();
        }
    }
}
