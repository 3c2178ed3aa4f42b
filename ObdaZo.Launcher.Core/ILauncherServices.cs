/*
 * Abstractions the launcher core relies on: the remote player API, token and settings persistence,
 * the local Minecraft client, and startup registration. Every API method takes a CancellationToken
 * so callers can abort network work.
 */
using System.Threading.Tasks;

namespace ObdaZo.Launcher.Core;

/// <summary>
/// Server-side operations for the signed-in player: account linking, servers and their chat, voice,
/// profile, connections, owned servers, notifications and direct messages.
/// </summary>
public interface IPlayerLauncherApi
{
    /// <summary>
    /// Both link calls take a state and a device id. PollLinkAsync gets nothing from LinkStart in
    /// its signature, so the caller must keep these values in order to poll.
    /// </summary>
    Task<LinkStart> StartLinkAsync(string state, string deviceId, string deviceName, CancellationToken ct);
    Task<LinkPoll> PollLinkAsync(string state, string deviceId, CancellationToken ct);
    Task<LauncherProfile> GetProfileAsync(CancellationToken ct);
    Task<IReadOnlyList<GameServer>> GetServersAsync(CancellationToken ct);
    Task<ServerDetails> GetServerDetailsAsync(int serverId, CancellationToken ct);
    Task<ServerChat> GetServerChatAsync(int serverId, CancellationToken ct);
    Task SendServerChatAsync(int serverId, string body, int? parentId, CancellationToken ct);
    Task EditServerChatAsync(int serverId, long commentId, string body, CancellationToken ct);
    Task DeleteServerChatAsync(int serverId, long commentId, CancellationToken ct);
    Task ReactServerChatAsync(int serverId, long commentId, int reaction, CancellationToken ct);
    Task BanServerChatUserAsync(int serverId, int userId, int minutes, string reason, CancellationToken ct);
    Task ToggleServerLikeAsync(int serverId, CancellationToken ct);
    Task SendPrivateMessageAsync(int userId, string body, CancellationToken ct);
    Task<OwnerClaim> StartOwnerClaimAsync(int serverId, CancellationToken ct);
    Task<bool> VerifyOwnerClaimAsync(int serverId, CancellationToken ct);
    Task SetVoicePresenceAsync(int serverId, bool connected, bool speaking, CancellationToken ct);
    Task SetVoiceSpeakingAsync(int serverId, bool speaking, CancellationToken ct);
    Task SetVoiceListenerMuteAsync(int serverId, int userId, bool muted, CancellationToken ct);
    Task<VoiceJoin> GetVoiceTokenAsync(int serverId, CancellationToken ct);
    Task<VoiceSpatialState> GetVoiceSpatialAsync(int serverId, CancellationToken ct);
    Task<int?> GetPendingVoiceActivationAsync(CancellationToken ct);
    Task ArmMinecraftLinkAsync(int serverId, CancellationToken ct);
    /// <summary>
    /// The result is nullable, so callers must handle the case where no release is returned.
    /// </summary>
    Task<UpdateRelease?> GetLatestUpdateAsync(CancellationToken ct);
    Task<ProfileEditorData> GetAccountProfileAsync(CancellationToken ct);
    Task UpdateAccountProfileAsync(AccountProfile profile, CancellationToken ct);
    Task<ConnectionsData> GetConnectionsAsync(CancellationToken ct);
    Task<string> CreatePlayerLinkCodeAsync(CancellationToken ct);
    Task UnlinkPlayerAsync(long playerId, CancellationToken ct);
    Task<OwnedServersData> GetOwnedServersAsync(CancellationToken ct);
    Task SaveOwnedServerAsync(OwnedServerItem server, CancellationToken ct);
    Task DeleteOwnedServerAsync(int serverId, CancellationToken ct);
    Task QueueServerCommandAsync(int serverId, string code, CancellationToken ct);
    Task<IReadOnlyList<AccountNotification>> GetNotificationsAsync(CancellationToken ct);
    Task MarkNotificationReadAsync(long notificationId, CancellationToken ct);
    Task<IReadOnlyList<ConversationItem>> GetConversationsAsync(CancellationToken ct);
    Task<ConversationData> GetConversationAsync(int userId, CancellationToken ct);
    Task RevokeCurrentSessionAsync(CancellationToken ct);
}

/// <summary>
/// Load returns a nullable value, so callers must handle a missing token before they use it.
/// </summary>
public interface ITokenStore
{
    string? Load();
    void Save(string token);
    void Clear();
}

/// <summary>
/// Load is declared non-nullable, so callers get a settings object instead of having to check for
/// null.
/// </summary>
public interface ISettingsStore
{
    LauncherSettings Load();
    void Save(LauncherSettings settings);
}

/// <summary>
/// Every member except GamingServicesReady and OpenGamingServicesStore takes a server. In the
/// queries that server is optional, and LaunchAsync requires one.
/// </summary>
public interface IMinecraftLauncher
{
    bool IsInstalled(GameServer? server = null);
    bool IsRunning(GameServer? server = null);
    bool GamingServicesReady();
    /// <summary>
    /// May return null. LauncherValidation.IsOlderMinecraft treats null as unparsable and therefore
    /// not older.
    /// </summary>
    string? InstalledVersion(GameServer? server = null);
    void OpenGamingServicesStore();
    void OpenUpdateStore(GameServer? server = null);
    Task LaunchAsync(GameServer server, CancellationToken ct);
}

/// <summary>
/// Apply takes the wanted on/off state instead of separate enable and disable calls.
/// </summary>
public interface IStartupRegistration
{
    void Apply(bool enabled);
}
