/*
 * Declares what a voice backend must offer: connecting with a VoiceJoin and push-to-talk flag,
 * microphone and per-participant muting, participant listing and audio counters, with asynchronous
 * disposal.
 */
using ObdaZo.Launcher.Core;

namespace ObdaZo.Launcher;

internal interface IVoiceBackend : IAsyncDisposable
{
    string SdkVersion { get; }
    bool Connected { get; }
    bool MicrophoneEnabled { get; }
    bool LocalSpeaking { get; }
    double LocalAudioLevel { get; }
    ulong AudioBytesSent { get; }
    ulong AudioPacketsSent { get; }

    /// <summary>
    /// Status text arrives through this event rather than through a property to poll.
    /// </summary>
    event Action<string>? StatusChanged;

    Task ConnectAsync(VoiceJoin join, bool pushToTalk, CancellationToken cancellationToken);
    Task DisconnectAsync();
    Task SetMicrophoneEnabledAsync(bool enabled);
    Task SetParticipantMutedAsync(string identity, bool muted);
    Task<IReadOnlyList<NativeVoiceParticipant>> GetParticipantsAsync();
    Task RefreshStatsAsync();
}
