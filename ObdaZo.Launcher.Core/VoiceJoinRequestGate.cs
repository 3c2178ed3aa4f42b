namespace ObdaZo.Launcher.Core;

/// <summary>
/// Защищает голосовой вход от параллельных кликов.
/// Новый запрос может начаться только после отключения, явной ошибки
/// или истечения 30-секундного окна ожидания.
/// </summary>
public sealed class VoiceJoinRequestGate
{
    private DateTime? _pendingUntil;
    private bool _connected;

    public bool TryBegin(DateTime now)
    {
        // While connected, or within 30 seconds of the last start, further clicks are refused.
        if (_connected || _pendingUntil is { } pendingUntil && now < pendingUntil) return false;
        _pendingUntil = now.AddSeconds(30);
        return true;
    }

    public void Observe(bool connected, bool failed)
    {
        if (connected)
        {
            _connected = true;
            _pendingUntil = null;
        }
        else if (_connected || failed)
        {
            Reset();
        }
    }

    public void Reset()
    {
        _connected = false;
        _pendingUntil = null;
    }
}
