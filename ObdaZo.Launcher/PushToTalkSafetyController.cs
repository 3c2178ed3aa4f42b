namespace ObdaZo.Launcher;

/// <summary>
/// Client-side safety state machine for server-side Push-To-Talk.
/// The WPF layer samples local inputs here; the server remains the authority.
/// </summary>
internal sealed class PushToTalkSafetyController
{
    private bool _pttMode;
    private bool _connected;
    private bool _pointerPressed;
    private bool _keyboardPressed;
    private bool _keyboardSuppressedUntilRelease;

    /// <summary>
    /// Unmute needs PTT mode, a connection, no pending keyboard suppression and at least one held
    /// input; any false term keeps the microphone muted.
    /// </summary>
    internal bool DesiredUnmuted => _pttMode && _connected && !_keyboardSuppressedUntilRelease && (_pointerPressed || _keyboardPressed);

    /// <summary>
    /// Each mutator returns true only when DesiredUnmuted flipped, so callers can push a change to
    /// the server just on transitions.
    /// </summary>
    internal bool SetContext(bool pttMode, bool connected)
    {
        var before = DesiredUnmuted;
        _pttMode = pttMode;
        _connected = connected;
        // Leaving PTT mode or losing the connection drops held inputs, so re-entering never
        // unmutes from a press sampled before.
        if (!pttMode || !connected)
        {
            _pointerPressed = false;
            _keyboardPressed = false;
        }
        return before != DesiredUnmuted;
    }

    internal bool PointerDown()
    {
        var before = DesiredUnmuted;
        _pointerPressed = true;
        return before != DesiredUnmuted;
    }

    internal bool PointerUp()
    {
        var before = DesiredUnmuted;
        _pointerPressed = false;
        return before != DesiredUnmuted;
    }

    internal bool SampleKeyboard(bool pressed)
    {
        var before = DesiredUnmuted;
        // While suppressed, a held key is ignored; only a sampled release lifts suppression, and
        // the release sample itself still reports not pressed.
        if (_keyboardSuppressedUntilRelease)
        {
            _keyboardPressed = false;
            if (!pressed)
                _keyboardSuppressedUntilRelease = false;
        }
        else _keyboardPressed = pressed;
        return before != DesiredUnmuted;
    }

    /// <summary>
    /// Treats the current input state as "possibly held".
    /// This closes every local unmute gate immediately and fails closed until a
    /// key-up has been observed by keyboard sampling.
    /// </summary>
    internal bool ForceSafeMute()
    {
        var before = DesiredUnmuted;
        _pointerPressed = false;
        _keyboardPressed = false;
        // The pointer is not suppressed: a fresh PointerDown can unmute again, while the keyboard
        // must first be seen released.
        _keyboardSuppressedUntilRelease = true;
        return before != DesiredUnmuted;
    }

    /// <summary>
    /// Reset boundary for connect/switch/disconnect. Clears the PTT context and
    /// all pressed state, and keeps the keyboard suppressed until a key-up is sampled.
    /// </summary>
    internal bool ResetForServerSwitch()
    {
        var before = DesiredUnmuted;
        _pttMode = false;
        _connected = false;
        _pointerPressed = false;
        _keyboardPressed = false;
        // Suppression stays set across the reset, so a key still held from the old server cannot
        // unmute on the new one.
        _keyboardSuppressedUntilRelease = true;
        return before != DesiredUnmuted;
    }
}
