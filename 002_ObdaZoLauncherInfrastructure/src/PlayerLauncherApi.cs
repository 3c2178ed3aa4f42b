using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObdaZo.Launcher.Core;

namespace ObdaZo.Launcher.Infrastructure;

public sealed partial class PlayerLauncherApi(HttpClient http, ITokenStore tokens) : IPlayerLauncherApi
{
    /// <summary>
    /// Link start and poll go through the bare HttpClient, not SendAsync, because no account token
    /// exists yet while the device is being linked; the state value ties the poll requests back to
    /// this start.
    /// </summary>
    public async Task<LinkStart> StartLinkAsync(string state, string deviceId,
        string deviceName, CancellationToken ct)
    {
        using var response = await http.PostAsJsonAsync("api/player-launcher/link/start",
            new { state, client = "windows-player-launcher", deviceId, deviceName }, ct);
        var value = await ReadAsync<LinkStartDto>(response, ct);
        return new LinkStart(value.LoginUrl, value.ExpiresIn, value.PollInterval);
    }

    /// <summary>
    /// Each call returns one snapshot of the link status; the caller decides how often to repeat
    /// it, using the PollInterval handed back by StartLinkAsync.
    /// </summary>
    public async Task<LinkPoll> PollLinkAsync(string state, string deviceId, CancellationToken ct)
    {
        // State and device id are escaped because they travel in the query string; an unescaped
        // '&' or '=' in either would split them into extra parameters.
        using var response = await http.GetAsync(
            $"api/player-launcher/link/poll?state={Uri.EscapeDataString(state)}&deviceId={Uri.EscapeDataString(deviceId)}", ct);
        var value = await ReadAsync<LinkPollDto>(response, ct);
        return new LinkPoll(value.Status, value.AccessToken, value.ExpiresIn);
    }

    public async Task<LauncherProfile> GetProfileAsync(CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, "api/player-launcher/me", null, ct);
        var value = await ReadAsync<ProfileEnvelope>(response, ct);
        // Every relative avatar path is made absolute against the site; if none is set, the
        // default server logo is used.
        var user = new LauncherUser(value.User.Id, value.User.Email, value.User.Nickname,
            value.User.Role, Absolute(value.User.Avatar, "/assets/server_default_logo.png"),
            value.User.MinecraftGamertag, value.User.MinecraftXuid, value.User.XuidLinked);
        var subscription = new Subscription(value.Subscription.Active, value.Subscription.Plan,
            value.Subscription.IsLifetime, value.Subscription.IsTrial, value.Subscription.DaysLeft,
            value.Subscription.ExpiresAt);
        return new LauncherProfile(user, subscription, value.Session.ExpiresAt);
    }

    public async Task<IReadOnlyList<GameServer>> GetServersAsync(CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, "api/player-launcher/servers", null, ct);
        var value = await ReadAsync<ServersEnvelope>(response, ct);
        return value.Servers.Select(ToServer).ToArray();
    }

    public async Task<ServerDetails> GetServerDetailsAsync(int serverId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get,
            $"api/player-launcher/servers/{serverId}", null, ct);
        var value = await ReadAsync<DetailsEnvelope>(response, ct);
        // Online players and the top list go through the same ToPlayer mapping, so both lists hold
        // the same player shape.
        return new ServerDetails(ToServer(value.Details.Server),
            value.Details.Online.Select(ToPlayer).ToArray(), value.Details.Top.Select(ToPlayer).ToArray());
    }

    public async Task<ServerChat> GetServerChatAsync(int serverId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get,
            $"api/player-launcher/servers/{serverId}/chat", null, ct);
        var value = await ReadAsync<ChatEnvelope>(response, ct);
        // Chat fields are normalized here so the UI sees no nulls: avatar paths become absolute
        // with a default logo, and a missing role becomes an empty string.
        return new ServerChat(value.Messages.Select(x => new ServerChatMessage(x.Id, x.ParentId, x.UserId,
            x.Nickname, Absolute(x.AvatarPath, "/assets/server_default_logo.png"), x.Body, x.CreatedAt,
            x.EditedAt, x.CanEdit, x.CanDelete, x.Role ?? string.Empty, x.ServerOwner, x.Likes,
            x.Dislikes, x.ViewerReaction, x.CanBan)).ToArray(), value.Access ?? new ServerChatAccess(true, null, false));
    }

    public async Task SendServerChatAsync(int serverId, string body, int? parentId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/servers/{serverId}/chat", JsonContent.Create(new { body, parentId }), ct);
        // Calls that return no data still check the status code and throw the server's error, so a
        // rejected post, edit or ban is never taken as done.
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    public async Task EditServerChatAsync(int serverId, long commentId, string body, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/servers/{serverId}/chat/{commentId}/edit", JsonContent.Create(new { body }), ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    public async Task DeleteServerChatAsync(int serverId, long commentId, CancellationToken ct)
    {
        // Delete, like several other actions, is sent as a POST carrying an empty JSON object
        // rather than as an HTTP DELETE.
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/servers/{serverId}/chat/{commentId}/delete", JsonContent.Create(new { }), ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    public async Task ReactServerChatAsync(int serverId, long commentId, int reaction, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/servers/{serverId}/chat/{commentId}/reaction", JsonContent.Create(new { reaction }), ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    public async Task BanServerChatUserAsync(int serverId, int userId, int minutes, string reason, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/servers/{serverId}/chat/ban", JsonContent.Create(new { userId, minutes, reason }), ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    public async Task ToggleServerLikeAsync(int serverId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/servers/{serverId}/like", JsonContent.Create(new { }), ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    public async Task SendPrivateMessageAsync(int userId, string body, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/messages/{userId}", JsonContent.Create(new { body }), ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    public async Task<OwnerClaim> StartOwnerClaimAsync(int serverId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/servers/{serverId}/claim/start", JsonContent.Create(new { }), ct);
        return (await ReadAsync<ClaimEnvelope>(response, ct)).Claim;
    }

    public async Task<bool> VerifyOwnerClaimAsync(int serverId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/servers/{serverId}/claim/verify", JsonContent.Create(new { }), ct);
        return (await ReadAsync<VerifyEnvelope>(response, ct)).Verified;
    }

    public async Task SetVoicePresenceAsync(int serverId, bool connected, bool speaking, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/voice/{serverId}/presence", JsonContent.Create(new { connected, speaking }), ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    public async Task SetVoiceSpeakingAsync(int serverId, bool speaking, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/voice/{serverId}/speaking", JsonContent.Create(new { speaking }), ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    public async Task SetVoiceListenerMuteAsync(int serverId, int userId, bool muted, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/voice/{serverId}/listener-mute",
            JsonContent.Create(new { userId, muted }), ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    public async Task<VoiceJoin> GetVoiceTokenAsync(int serverId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/voice/{serverId}/token", JsonContent.Create(new { }), ct);
        // The voice token reply is deserialized straight into VoiceJoin with no wrapper, so its
        // JSON field names must match that type.
        return await ReadAsync<VoiceJoin>(response, ct);
    }

    public async Task<VoiceSpatialState> GetVoiceSpatialAsync(int serverId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get,
            $"api/player-launcher/voice/{serverId}/spatial", null, ct);
        var value = await ReadAsync<SpatialEnvelope>(response, ct);
        return new VoiceSpatialState(value.Available, value.UpdatedAt, value.Players.Select(x =>
            new VoiceSpatialPlayer(x.Gamertag, x.UserId, x.X, x.Y, x.Z, x.Dimension, x.Yaw)).ToArray(),
            (value.ListenerMutes ?? Array.Empty<ListenerMuteDto>()).Select(x =>
                new VoiceListenerMute(x.ListenerUserId, x.MutedUserId)).ToArray());
    }

    /// <summary>
    /// A null result means no voice activation is waiting; otherwise it holds the server id to
    /// join.
    /// </summary>
    public async Task<int?> GetPendingVoiceActivationAsync(CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get,
            "api/player-launcher/activations/next", null, ct);
        return (await ReadAsync<ActivationEnvelope>(response, ct)).VoiceServerId;
    }

    public async Task ArmMinecraftLinkAsync(int serverId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            "api/player-launcher/activations/link-arm", JsonContent.Create(new { serverId }), ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    public async Task<UpdateRelease?> GetLatestUpdateAsync(CancellationToken ct)
    {
        // The update check also skips SendAsync and asks a product endpoint outside the
        // player-launcher routes, so it can run without a linked account.
        using var response = await http.GetAsync("api/products/windows/latest", ct);
        // ReadAsync runs before any null check on Release, so a failing status takes the same
        // error path as the other calls instead of reading as "no update".
        var dto = (await ReadAsync<UpdateEnvelope>(response, ct)).Release;
        // A missing release maps to null, meaning no update is offered. Missing thumbprint and
        // notes become empty strings so callers never test those two for null.
        return dto is null ? null : new UpdateRelease(dto.Version,
            Absolute(dto.DownloadUrl, "/assets/server_default_logo.png"), dto.SizeBytes, dto.Sha256,
            dto.SignatureThumbprint ?? string.Empty, dto.ReleaseNotes ?? string.Empty, dto.Mandatory,
            dto.CreatedAt);
    }

    public async Task<ProfileEditorData> GetAccountProfileAsync(CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, "api/player-launcher/account/profile", null, ct);
        var value = await ReadAsync<AccountProfileEnvelope>(response, ct);
        var p = value.Profile;
        // A missing birth date becomes an empty string so the editor binds a plain string; the
        // other fields pass through as read.
        return new ProfileEditorData(new AccountProfile(p.Email, p.Nickname, p.Role, p.Gender, p.FullName,
            p.BirthDate ?? string.Empty, p.About, p.Telegram, p.Vk, p.Phone, p.Website, p.AvatarPath,
            p.CityId, p.ShowEmail, p.ShowPhone, p.ShowTelegram, p.ShowVk, p.ShowWebsite),
            value.Cities.Select(ToCity).ToArray());
    }

    public async Task UpdateAccountProfileAsync(AccountProfile profile, CancellationToken ct)
    {
        // Only the editable fields are sent. Email, nickname and role come back from
        // GetAccountProfileAsync but stay out of this body, so the update cannot touch them.
        var body = JsonContent.Create(new
        {
            gender = profile.Gender, fullName = profile.FullName, birthDate = profile.BirthDate,
            about = profile.About, telegram = profile.Telegram, vk = profile.Vk, phone = profile.Phone,
            website = profile.Website, avatarPath = profile.AvatarPath, cityId = profile.CityId,
            showEmail = profile.ShowEmail, showPhone = profile.ShowPhone,
            showTelegram = profile.ShowTelegram, showVk = profile.ShowVk, showWebsite = profile.ShowWebsite
        });
        using var response = await SendAsync(HttpMethod.Put, "api/player-launcher/account/profile", body, ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    public async Task<ConnectionsData> GetConnectionsAsync(CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, "api/player-launcher/account/connections", null, ct);
        var value = await ReadAsync<ConnectionsEnvelope>(response, ct);
        // The web link falls back to the site's connections dashboard when the server sends none,
        // so the UI always has a page to open.
        return new ConnectionsData(value.Connections.Select(x => new OAuthConnection(
                x.Provider, x.Username, x.IsPublic)).ToArray(),
            value.PlayerLinks.Select(x => new PlayerAccountLink(x.Id, x.ServerId, x.ServerTitle,
                x.Gamertag, x.Xuid, x.IsOnline)).ToArray(),
            Absolute(value.WebLink, "/dashboard/connections"));
    }

    public async Task<string> CreatePlayerLinkCodeAsync(CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            "api/player-launcher/account/player-link", JsonContent.Create(new { }), ct);
        return (await ReadAsync<LinkCodeEnvelope>(response, ct)).Code;
    }

    public async Task UnlinkPlayerAsync(long playerId, CancellationToken ct)
    {
        // This is the only DELETE in the class; the id is the player link's own id, not a server
        // id.
        using var response = await SendAsync(HttpMethod.Delete,
            $"api/player-launcher/account/player-links/{playerId}", null, ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    public async Task<OwnedServersData> GetOwnedServersAsync(CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, "api/player-launcher/account/servers", null, ct);
        var value = await ReadAsync<OwnedServersEnvelope>(response, ct);
        return new OwnedServersData(value.Servers.Select(ToOwnedServer).ToArray(),
            value.Cities.Select(ToCity).ToArray(), value.Premium);
    }
}
