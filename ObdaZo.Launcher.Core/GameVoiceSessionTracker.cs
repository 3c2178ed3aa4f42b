/*
 * Turns repeated game-running observations into voice-session actions. A stop starts a grace
 * period, and only a stop that lasts the full delay asks to leave voice. Observe must keep being
 * called with fresh timestamps, because the delay is checked only when a later non-running sample
 * arrives.
 */
namespace ObdaZo.Launcher.Core;

public enum GameVoiceSessionAction
{
    None,
    GameStarted,
    GracePeriodStarted,
    LeaveVoice
}

/// <summary>Защита от случайного закрытия игры: короткое закрытие не вырывает игрока из голоса.</summary>
public sealed class GameVoiceSessionTracker(TimeSpan? leaveDelay = null)
{
    public static readonly TimeSpan DefaultLeaveDelay = TimeSpan.FromMinutes(10);
    private readonly TimeSpan _leaveDelay = leaveDelay ?? DefaultLeaveDelay;
    private DateTimeOffset? _stoppedAt;

    public bool ObservedRunning { get; private set; }
    public DateTimeOffset? StoppedAt => _stoppedAt;

    public GameVoiceSessionAction Observe(bool running, DateTimeOffset observedAt)
    {
        if (running)
        {
            var wasRunning = ObservedRunning;
            ObservedRunning = true;
            // Coming back during the grace period cancels it and returns None.
            _stoppedAt = null;
            return wasRunning ? GameVoiceSessionAction.None : GameVoiceSessionAction.GameStarted;
        }

        // A stop counts only after a start has been seen.
        if (!ObservedRunning) return GameVoiceSessionAction.None;
        if (_stoppedAt is null)
        {
            _stoppedAt = observedAt;
            return GameVoiceSessionAction.GracePeriodStarted;
        }

        // With the 10-minute default, if the stop was seen at 12:00, a sample at 12:09 returns
        // None. A sample at 12:10 returns LeaveVoice and clears the state.
        if (observedAt - _stoppedAt.Value < _leaveDelay) return GameVoiceSessionAction.None;
        ObservedRunning = false;
        _stoppedAt = null;
        return GameVoiceSessionAction.LeaveVoice;
    }
}
