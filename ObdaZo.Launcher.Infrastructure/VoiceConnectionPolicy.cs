using ObdaZo.Launcher.Core;
namespace ObdaZo.Launcher.Infrastructure;

public static class VoiceConnectionPolicy
{
    /// <summary>
    /// Any value other than "ptt", including null, becomes "auto".
    /// </summary>
    public static string NormalizeMode(string configuredMode) => string.Equals(configuredMode, "ptt", StringComparison.OrdinalIgnoreCase) ? "ptt" : "auto";

    /// <summary>
    /// Throws unless the join points at the trusted LiveKit endpoint and at this server's room,
    /// with token and identity present.
    /// </summary>
    public static void Validate(VoiceJoin join, int serverId)
    {
        if (serverId <= 0) throw new InvalidOperationException("Некорректный serverId голосовой комнаты.");
        if (!Uri.TryCreate(join.Url, UriKind.Absolute, out var uri) || !FirstPartyUriPolicy.IsTrustedVoiceEndpointUri(uri))
            throw new InvalidOperationException("Voice API вернул недоверенный LiveKit endpoint.");
        // For serverId 42 the room must be exactly "obdazo-server-42", matched case-sensitively.
        var expectedRoom = $"obdazo-server-{serverId}";
        if (!string.Equals(join.Room, expectedRoom, StringComparison.Ordinal))
            throw new InvalidOperationException($"Voice API вернул комнату не для выбранного сервера {serverId}.");
        if (string.IsNullOrWhiteSpace(join.Token) || string.IsNullOrWhiteSpace(join.Identity)) throw new InvalidOperationException("Voice API вернул неполные данные подключения.");
    }
}

public static class VoiceBackendPolicy
{
    /// <summary>
    /// "native" in any case selects the native LiveKit backend; anything else, including null, is
    /// the embedded web page.
    /// </summary>
    public static string Normalize(string? configuredBackend) => string.Equals(configuredBackend, "native", StringComparison.OrdinalIgnoreCase) ? "native" : "webview";
}
