/*
 * Builds the new state for one voice participant from incoming data, keeping the in-game and
 * not-heard-by values from the previous state.
 */
namespace ObdaZo.Launcher.Core;

public static class VoiceParticipantState {
    public static VoiceParticipant Merge(
        VoiceParticipant? previous,
        VoiceParticipant incoming,
        bool localGameRunning) {
        // With no previous state, only a local participant counts as in game, and only while the
        // local game runs.
        return incoming with {
            InGame = previous?.InGame ?? (incoming.IsLocal && localGameRunning),
            NotHeardBy = previous?.NotHeardBy ?? ""
        };
    }
}
