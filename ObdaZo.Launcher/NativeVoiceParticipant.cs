namespace ObdaZo.Launcher;

/// <summary>
/// One participant as the native LiveKit library reports it; Metadata is the participant's JSON
/// metadata text, or null.
/// </summary>
internal sealed record NativeVoiceParticipant(
    string Identity,
    string Name,
    string? Metadata,
    bool Speaking,
    bool Local,
    bool MicrophoneMuted,
    bool MutedByListener);
