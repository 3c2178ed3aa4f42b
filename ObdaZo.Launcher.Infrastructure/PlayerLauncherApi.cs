/*
 * Typed HTTP client for the player launcher's backend, turning each endpoint into one method that
 * returns core models. The device-link start and poll calls and the update check go out without a
 * token. Every other call goes through SendAsync, which reads the bearer token from the token
 * store on each request. Responses that carry data pass through ReadAsync, which turns a
 * non-success status into an exception built by ErrorAsync and otherwise deserializes into a
 * private DTO record that is then mapped to a core type. Relative image and link paths are
 * resolved against the HttpClient's BaseAddress, so that address must be set before any call.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObdaZo.Launcher.Core;

namespace ObdaZo.Launcher.Infrastructure;

/// <summary>
/// Holds no state of its own besides the injected HttpClient and token store; the token is read
/// again on every authenticated request, so saving or clearing it elsewhere takes effect on the
/// next call.
/// </summary>
public sealed class PlayerLauncherApi(HttpClient http, ITokenStore tokens) : IPlayerLauncherApi
{
    /// <summary>
    /// Sent without a bearer token, since the link flow is how a token is first obtained; the
    /// client field is fixed and the login URL, expiry and poll interval come back under snake_case
    /// names mapped by LinkStartDto.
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
    /// Both values are escaped before going into the query, so a state of "a b&amp;c" is sent as
    /// "a%20b%26c" and cannot split into extra parameters. Any returned access token is only handed
    /// back to the caller; this method does not write it to the token store.
    /// </summary>
    public async Task<LinkPoll> PollLinkAsync(string state, string deviceId, CancellationToken ct)
    {
        using var response = await http.GetAsync(
            $"api/player-launcher/link/poll?state={Uri.EscapeDataString(state)}&deviceId={Uri.EscapeDataString(deviceId)}", ct);
        var value = await ReadAsync<LinkPollDto>(response, ct);
        return new LinkPoll(value.Status, value.AccessToken, value.ExpiresIn);
    }

    /// <summary>
    /// Flattens the three-part envelope into one profile; a blank avatar becomes the default logo
    /// path resolved against the base address.
    /// </summary>
    public async Task<LauncherProfile> GetProfileAsync(CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, "api/player-launcher/me", null, ct);
        var value = await ReadAsync<ProfileEnvelope>(response, ct);
        var user = new LauncherUser(value.User.Id, value.User.Email, value.User.Nickname,
            value.User.Role, Absolute(value.User.Avatar, FirstPartyUriPolicy.DefaultLogoPath),
            value.User.MinecraftGamertag, value.User.MinecraftXuid, value.User.XuidLinked);
        var subscription = new Subscription(value.Subscription.Active, value.Subscription.Plan,
            value.Subscription.IsLifetime, value.Subscription.IsTrial, value.Subscription.DaysLeft,
            value.Subscription.ExpiresAt);
        return new LauncherProfile(user, subscription, value.Session.ExpiresAt);
    }

    /// <summary>
    /// Each server record passes through ToServer, so every image path in the list is already
    /// absolute when it reaches the caller.
    /// </summary>
    public async Task<IReadOnlyList<GameServer>> GetServersAsync(CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, "api/player-launcher/servers", null, ct);
        var value = await ReadAsync<ServersEnvelope>(response, ct);
        return value.Servers.Select(ToServer).ToArray();
    }

    /// <summary>
    /// The server and both player lists (online and top) come from one nested details object;
    /// players pass through ToPlayer, which resolves their avatars.
    /// </summary>
    public async Task<ServerDetails> GetServerDetailsAsync(int serverId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get,
            $"api/player-launcher/servers/{serverId}", null, ct);
        var value = await ReadAsync<DetailsEnvelope>(response, ct);
        return new ServerDetails(ToServer(value.Details.Server),
            value.Details.Online.Select(ToPlayer).ToArray(), value.Details.Top.Select(ToPlayer).ToArray());
    }

    /// <summary>
    /// A missing role becomes an empty string, and when the response has no access block a fixed
    /// default ServerChatAccess is used, so callers always get a non-null access value.
    /// </summary>
    public async Task<ServerChat> GetServerChatAsync(int serverId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get,
            $"api/player-launcher/servers/{serverId}/chat", null, ct);
        var value = await ReadAsync<ChatEnvelope>(response, ct);
        return new ServerChat(value.Messages.Select(x => new ServerChatMessage(x.Id, x.ParentId, x.UserId,
            x.Nickname, Absolute(x.AvatarPath, FirstPartyUriPolicy.DefaultLogoPath), x.Body, x.CreatedAt,
            x.EditedAt, x.CanEdit, x.CanDelete, x.Role ?? string.Empty, x.ServerOwner, x.Likes,
            x.Dislikes, x.ViewerReaction, x.CanBan)).ToArray(), value.Access ?? new ServerChatAccess(true, null, false));
    }

    /// <summary>
    /// Calls that return no data only check the status: on success the body is ignored, on failure
    /// the exception built by ErrorAsync is thrown. The same pattern repeats in every void method
    /// below.
    /// </summary>
    public async Task SendServerChatAsync(int serverId, string body, int? parentId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/servers/{serverId}/chat", JsonContent.Create(new { body, parentId }), ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    /// <summary>
    /// The comment id is long while the server id is int, matching the id types in ChatDto.
    /// </summary>
    public async Task EditServerChatAsync(int serverId, long commentId, string body, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/servers/{serverId}/chat/{commentId}/edit", JsonContent.Create(new { body }), ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    /// <summary>
    /// Deletion is a POST to a delete path rather than an HTTP DELETE, with an empty JSON object as
    /// the body.
    /// </summary>
    public async Task DeleteServerChatAsync(int serverId, long commentId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/servers/{serverId}/chat/{commentId}/delete", JsonContent.Create(new { }), ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    /// <summary>
    /// The reaction is sent as a plain integer; its meaning is decided by the server, and the chat
    /// list reports the viewer's current one back as ViewerReaction.
    /// </summary>
    public async Task ReactServerChatAsync(int serverId, long commentId, int reaction, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/servers/{serverId}/chat/{commentId}/reaction", JsonContent.Create(new { reaction }), ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    /// <summary>
    /// Sends the ban length in minutes together with a free-text reason in one JSON body.
    /// </summary>
    public async Task BanServerChatUserAsync(int serverId, int userId, int minutes, string reason, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/servers/{serverId}/chat/ban", JsonContent.Create(new { userId, minutes, reason }), ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    /// <summary>
    /// No desired state is sent, so each call flips the viewer's like; calling it twice returns to
    /// the starting state.
    /// </summary>
    public async Task ToggleServerLikeAsync(int serverId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/servers/{serverId}/like", JsonContent.Create(new { }), ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    /// <summary>
    /// The recipient goes in the path and only the message text in the body.
    /// </summary>
    public async Task SendPrivateMessageAsync(int userId, string body, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/messages/{userId}", JsonContent.Create(new { body }), ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    /// <summary>
    /// The claim object is deserialized straight into the core OwnerClaim type with no DTO in
    /// between.
    /// </summary>
    public async Task<OwnerClaim> StartOwnerClaimAsync(int serverId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/servers/{serverId}/claim/start", JsonContent.Create(new { }), ct);
        return (await ReadAsync<ClaimEnvelope>(response, ct)).Claim;
    }

    /// <summary>
    /// A non-success status throws instead of returning false, so false means the server answered
    /// and reported the claim as not verified.
    /// </summary>
    public async Task<bool> VerifyOwnerClaimAsync(int serverId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/servers/{serverId}/claim/verify", JsonContent.Create(new { }), ct);
        return (await ReadAsync<VerifyEnvelope>(response, ct)).Verified;
    }

    /// <summary>
    /// Sets connection and speaking state together in one request.
    /// </summary>
    public async Task SetVoicePresenceAsync(int serverId, bool connected, bool speaking, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/voice/{serverId}/presence", JsonContent.Create(new { connected, speaking }), ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    /// <summary>
    /// Updates only the speaking flag, leaving connection state alone.
    /// </summary>
    public async Task SetVoiceSpeakingAsync(int serverId, bool speaking, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/voice/{serverId}/speaking", JsonContent.Create(new { speaking }), ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    /// <summary>
    /// Asks the server to mute or unmute one user for the current listener; these pairs come back
    /// as ListenerMutes in the spatial state.
    /// </summary>
    public async Task SetVoiceListenerMuteAsync(int serverId, int userId, bool muted, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/voice/{serverId}/listener-mute",
            JsonContent.Create(new { userId, muted }), ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    /// <summary>
    /// The voice join data is deserialized straight into the core VoiceJoin type.
    /// </summary>
    public async Task<VoiceJoin> GetVoiceTokenAsync(int serverId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"api/player-launcher/voice/{serverId}/token", JsonContent.Create(new { }), ct);
        return await ReadAsync<VoiceJoin>(response, ct);
    }

    /// <summary>
    /// Player positions are copied field by field; a missing listenerMutes array becomes an empty
    /// one, so the returned mute list is never null.
    /// </summary>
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
    /// Returns null when the response carries no voice_server_id, otherwise the server id read from
    /// that field.
    /// </summary>
    public async Task<int?> GetPendingVoiceActivationAsync(CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get,
            "api/player-launcher/activations/next", null, ct);
        return (await ReadAsync<ActivationEnvelope>(response, ct)).VoiceServerId;
    }

    /// <summary>
    /// Sends the server id in the body rather than the path, unlike the per-server voice calls.
    /// </summary>
    public async Task ArmMinecraftLinkAsync(int serverId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            "api/player-launcher/activations/link-arm", JsonContent.Create(new { serverId }), ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    /// <summary>
    /// Uses the raw HttpClient instead of SendAsync, so the check needs no sign-in. A non-empty
    /// relative download path is joined onto the base address by Absolute, while an absolute one is
    /// kept as given.
    /// </summary>
    public async Task<UpdateRelease?> GetLatestUpdateAsync(CancellationToken ct)
    {
        using var response = await http.GetAsync("api/products/windows/latest", ct);
        var dto = (await ReadAsync<UpdateEnvelope>(response, ct)).Release;
        // A missing release maps to null, meaning no update is offered. Missing thumbprint and
        // notes become empty strings so callers never test those two for null; a missing download
        // address stays empty, so the downloader refuses it.
        return dto is null ? null : new UpdateRelease(dto.Version,
            string.IsNullOrWhiteSpace(dto.DownloadUrl) ? string.Empty : Absolute(dto.DownloadUrl), dto.SizeBytes, dto.Sha256,
            dto.SignatureThumbprint ?? string.Empty, dto.ReleaseNotes ?? string.Empty, dto.Mandatory,
            dto.CreatedAt);
    }

    /// <summary>
    /// A missing birth date becomes an empty string; the city list that comes back with the profile
    /// is mapped through ToCity for the editor's choices.
    /// </summary>
    public async Task<ProfileEditorData> GetAccountProfileAsync(CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, "api/player-launcher/account/profile", null, ct);
        var value = await ReadAsync<AccountProfileEnvelope>(response, ct);
        var p = value.Profile;
        return new ProfileEditorData(new AccountProfile(p.Email, p.Nickname, p.Role, p.Gender, p.FullName,
            p.BirthDate ?? string.Empty, p.About, p.Telegram, p.Vk, p.Phone, p.Website, p.AvatarPath,
            p.CityId, p.ShowEmail, p.ShowPhone, p.ShowTelegram, p.ShowVk, p.ShowWebsite),
            value.Cities.Select(ToCity).ToArray());
    }

    /// <summary>
    /// Email, nickname and role are read-only here: only the personal fields, avatar path, city and
    /// visibility flags are sent, and the whole set is replaced with PUT.
    /// </summary>
    public async Task UpdateAccountProfileAsync(AccountProfile profile, CancellationToken ct)
    {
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

    /// <summary>
    /// The web link falls back to the connections dashboard path when blank, resolved against the
    /// base address like an image path.
    /// </summary>
    public async Task<ConnectionsData> GetConnectionsAsync(CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, "api/player-launcher/account/connections", null, ct);
        var value = await ReadAsync<ConnectionsEnvelope>(response, ct);
        return new ConnectionsData(value.Connections.Select(x => new OAuthConnection(
                x.Provider, x.Username, x.IsPublic)).ToArray(),
            value.PlayerLinks.Select(x => new PlayerAccountLink(x.Id, x.ServerId, x.ServerTitle,
                x.Gamertag, x.Xuid, x.IsOnline)).ToArray(),
            Absolute(value.WebLink, "/dashboard/connections"));
    }

    /// <summary>
    /// Returns only the code string from the response envelope.
    /// </summary>
    public async Task<string> CreatePlayerLinkCodeAsync(CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post,
            "api/player-launcher/account/player-link", JsonContent.Create(new { }), ct);
        return (await ReadAsync<LinkCodeEnvelope>(response, ct)).Code;
    }

    /// <summary>
    /// Uses HTTP DELETE with no body; the id is the link record's long id, not a server id.
    /// </summary>
    public async Task UnlinkPlayerAsync(long playerId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Delete,
            $"api/player-launcher/account/player-links/{playerId}", null, ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    /// <summary>
    /// Returns the owner's servers together with the city list and the premium flag from the same
    /// response.
    /// </summary>
    public async Task<OwnedServersData> GetOwnedServersAsync(CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, "api/player-launcher/account/servers", null, ct);
        var value = await ReadAsync<OwnedServersEnvelope>(response, ct);
        return new OwnedServersData(value.Servers.Select(ToOwnedServer).ToArray(),
            value.Cities.Select(ToCity).ToArray(), value.Premium);
    }

    /// <summary>
    /// Field names in this body are snake_case, unlike the camelCase profile body, and are written
    /// out one by one.
    /// </summary>
    public async Task SaveOwnedServerAsync(OwnedServerItem server, CancellationToken ct)
    {
        var content = JsonContent.Create(new
        {
            title = server.Title,
            ip = server.Ip,
            port = server.Port,
            description = server.Description,
            city_id = server.CityId,
            website_url = server.WebsiteUrl,
            discord_url = server.DiscordUrl
        });
        // The id picks between update and create: id 17 gives PUT to .../account/servers/17, while
        // id 0 (or any id not above zero) gives POST to the collection path.
        var method = server.Id > 0 ? HttpMethod.Put : HttpMethod.Post;
        var path = server.Id > 0
            ? $"api/player-launcher/account/servers/{server.Id}"
            : "api/player-launcher/account/servers";
        using var response = await SendAsync(method, path, content, ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    /// <summary>
    /// Deletes by id with HTTP DELETE.
    /// </summary>
    public async Task DeleteOwnedServerAsync(int serverId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Delete, $"api/player-launcher/account/servers/{serverId}", null, ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    /// <summary>
    /// The command code is passed through unchanged, and the body uses snake_case keys like the
    /// server save call.
    /// </summary>
    public async Task QueueServerCommandAsync(int serverId, string code, CancellationToken ct)
    {
        using var response = await SendAsync(
            HttpMethod.Post,
            $"api/player-launcher/account/servers/{serverId}/command",
            JsonContent.Create(new { command_code = code, request_id = "" }),
            ct
        );
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    /// <summary>
    /// Each notification is copied field by field; the target URL is passed on as given, without
    /// being made absolute.
    /// </summary>
    public async Task<IReadOnlyList<AccountNotification>> GetNotificationsAsync(CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, "api/player-launcher/account/notifications", null, ct);
        var item = await ReadAsync<NotificationsEnvelope>(response, ct);
        return item.Notifications.Select(x => new AccountNotification(x.Id, x.Type, x.Title, x.Body, x.TargetUrl, x.IsRead, x.CreatedAt)).ToArray();
    }

    /// <summary>
    /// Marks one notification as read using an empty JSON body.
    /// </summary>
    public async Task MarkNotificationReadAsync(long notificationId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post, $"api/player-launcher/account/notifications/{notificationId}/read", JsonContent.Create(new { }), ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    /// <summary>
    /// Avatars in the conversation list fall back to a fixed thumbnail path instead of the default
    /// logo used elsewhere.
    /// </summary>
    public async Task<IReadOnlyList<ConversationItem>> GetConversationsAsync(CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, "api/player-launcher/account/messages", null, ct);
        var item = await ReadAsync<ConversationsEnvelope>(response, ct);
        return item.Conversations.Select(x => new ConversationItem(x.UserId, x.Nickname, Absolute(x.AvatarPath, "/assets/avatars/thumbs/none/none_split.jpg"), x.LastMessage, x.LastAt, x.UnreadCount)).ToArray();
    }

    /// <summary>
    /// The other user's avatar and each sender avatar use the same thumbnail fallback as the
    /// conversation list.
    /// </summary>
    public async Task<ConversationData> GetConversationAsync(int userId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, $"api/player-launcher/account/messages/{userId}", null, ct);
        var item = await ReadAsync<ConversationEnvelope>(response, ct);
        return new ConversationData(item.User.Id, item.User.Nickname, Absolute(item.User.Avatar, "/assets/avatars/thumbs/none/none_split.jpg"), item.Messages.Select(x => new DirectMessage(x.Id, x.SenderId, x.RecipientId, x.Body, x.CreatedAt, x.SenderNickname, Absolute(x.SenderAvatarPath, "/assets/avatars/thumbs/none/none_split.jpg"))).ToArray());
    }

    /// <summary>
    /// The local token is cleared only after the server confirms revocation; if the request fails,
    /// the exception leaves the stored token in place. With no stored token, SendAsync throws
    /// before any request is made.
    /// </summary>
    public async Task RevokeCurrentSessionAsync(CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Delete, "api/player-launcher/session/current", null, ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
        tokens.Clear();
    }

    /// <summary>
    /// Loads the token on every call and throws UnauthorizedAccessException with a fixed
    /// sign-in-required message before any network traffic if none is stored. The response is
    /// returned whatever its status, so each caller must check it and dispose of it.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string url,
        HttpContent? content,
        CancellationToken ct
    )
    {
        var token = tokens.Load() ?? throw new UnauthorizedAccessException("Требуется вход.");
        var request = new HttpRequestMessage(method, url) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await http.SendAsync(request, ct);
    }

    /// <summary>
    /// A non-success status throws the exception built by ErrorAsync. A success whose body
    /// deserializes to null, such as a literal JSON null, throws InvalidDataException. Fields
    /// missing from the JSON bind to their defaults, which is why the mappers fall back with ?? on
    /// several strings and lists.
    /// </summary>
    private static async Task<T> ReadAsync<T>(
        HttpResponseMessage response,
        CancellationToken ct
    )
    {
        if (!response.IsSuccessStatusCode)
        {
            throw await ErrorAsync(response, ct);
        }
        return await response.Content.ReadFromJsonAsync<T>(Json, ct)
               ?? throw new InvalidDataException("Пустой ответ сервера.");
    }

    /// <summary>
    /// Builds the exception and returns it instead of throwing it, so callers write throw await
    /// ErrorAsync(...). A body that is not valid JSON throws JsonException, which is caught,
    /// leaving the server message null.
    /// </summary>
    private static async Task<Exception> ErrorAsync(
        HttpResponseMessage response,
        CancellationToken ct
    )
    {
        var text = await response.Content.ReadAsStringAsync(ct);
        string? message = null;
        try
        {
            using var document = JsonDocument.Parse(text);
            message = document.RootElement.TryGetProperty("error", out var e)
                ? e.GetString()
                : null;
        }
        catch (JsonException)
        {
        }
        // 401 and 429 always use fixed texts and ignore any server message. 403 prefers the
        // server's error text. Any other status uses the server text or a generic text with the
        // numeric code, so a 502 with no error field gives a message ending in "502.". The status
        // code is kept on the HttpRequestException so callers can branch on it.
        var final = response.StatusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized =>
                "Сессия отозвана или истекла.",
            System.Net.HttpStatusCode.Forbidden =>
                message ?? "Недостаточно прав для операции.",
            System.Net.HttpStatusCode.TooManyRequests =>
                "Слишком много запросов. Повторите позже.",
            _ => message ?? $"Ошибка сервера: {(int)response.StatusCode}."
        };
        return new HttpRequestException(
            final,
            null,
            response.StatusCode
        );
    }

    /// <summary>
    /// A blank value is replaced by the fallback, an absolute URI is returned in normalized form,
    /// and anything else is joined to BaseAddress. The leading slash is trimmed so the path stays
    /// under the base path: with base path /app/, "/img/a.png" becomes /app/img/a.png instead of
    /// /img/a.png. This joining relies on BaseAddress ending in a slash, because URI resolution
    /// drops a last segment that lacks one.
    /// </summary>
    private string Absolute(string? value, string fallback = FirstPartyUriPolicy.DefaultLogoPath) => string.IsNullOrWhiteSpace(value) ? new Uri(http.BaseAddress!, fallback.TrimStart('/')).ToString() : Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri.ToString() : new Uri(http.BaseAddress!, value.TrimStart('/')).ToString();

    /// <summary>
    /// Web defaults with case-insensitive matching let camelCase and PascalCase names bind to the
    /// record parameters; snake_case names still need the explicit JsonPropertyName attributes on
    /// the records.
    /// </summary>
    private static readonly JsonSerializerOptions Json
        = new(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true
        };

    /// <summary>
    /// Logo and banner go through NormalizeImageUrl, each with its own default, while the owner
    /// avatar goes through Absolute; a missing server channel becomes an empty string.
    /// </summary>
    private GameServer ToServer(ServerDto x) => new(x.Id, x.Title, x.Ip, x.Port, x.Description, FirstPartyUriPolicy.NormalizeImageUrl(x.LogoPath, FirstPartyUriPolicy.DefaultLogoPath), x.Status, x.PlayersOnline, x.PlayersMax, x.PingMs, x.City, x.Region, x.OwnerId, x.OwnerNickname, Absolute(x.OwnerAvatar, FirstPartyUriPolicy.DefaultLogoPath), x.PanelManaged, x.IsOwner, x.OwnerVerified, x.VoiceOnline, x.Comments, x.Likes, x.Rating, x.LikedByViewer, FirstPartyUriPolicy.NormalizeImageUrl(x.BannerPath, FirstPartyUriPolicy.DefaultBannerPath), x.BedrockProtocol, x.BedrockVersion, x.ServerChannel ?? string.Empty);

    /// <summary>
    /// The player avatar is resolved with the default logo as fallback.
    /// </summary>
    private ServerPlayer ToPlayer(PlayerDto x) => new(x.Gamertag, x.IsOnline, x.TotalSeconds, x.UserId, x.Nickname, Absolute(x.Avatar, FirstPartyUriPolicy.DefaultLogoPath));

    private static CityItem ToCity(CityDto x) => new(x.Id, x.Name, x.Region);

    /// <summary>
    /// Logo and banner paths are passed through unchanged here, not resolved against the base
    /// address.
    /// </summary>
    private static OwnedServerItem ToOwnedServer(OwnedServerDto x) => new(x.Id, x.Title, x.Ip, x.Port, x.Description, x.Status, x.PlayersOnline, x.PlayersMax, x.CityId, x.WebsiteUrl, x.DiscordUrl, x.LogoPath, x.BannerPath);

    /// <summary>
    /// Every field in the link-start reply is snake_case, so each one carries an explicit name.
    /// </summary>
    private sealed record LinkStartDto(
        [property: JsonPropertyName("login_url")] string LoginUrl,
        [property: JsonPropertyName("expires_in")] int ExpiresIn,
        [property: JsonPropertyName("poll_interval")] int PollInterval
    );
    /// <summary>
    /// The access token is nullable.
    /// </summary>
    private sealed record LinkPollDto(
        string Status,
        [property: JsonPropertyName("access_token")] string? AccessToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn
    );
    /// <summary>
    /// Top-level shape of the profile reply: user, subscription and session as separate objects.
    /// </summary>
    private sealed record ProfileEnvelope(UserDto User, SubscriptionDto Subscription, SessionDto Session);
    private sealed record UserDto(
        int Id,
        string Email,
        string Nickname,
        string Role,
        string? Avatar,
        [property: JsonPropertyName("minecraft_gamertag")] string? MinecraftGamertag,
        [property: JsonPropertyName("minecraft_xuid")] string? MinecraftXuid,
        [property: JsonPropertyName("xuid_linked")] bool XuidLinked
    );

    /// <summary>
    /// ExpiresAt is nullable.
    /// </summary>
    private sealed record SubscriptionDto(
        bool Active,
        string Plan,
        [property: JsonPropertyName("is_lifetime")] bool IsLifetime,
        [property: JsonPropertyName("is_trial")] bool IsTrial,
        [property: JsonPropertyName("days_left")] int DaysLeft,
        [property: JsonPropertyName("expires_at")] DateTime? ExpiresAt);

    /// <summary>
    /// Only the session expiry is read from the session object.
    /// </summary>
    private sealed record SessionDto([property: JsonPropertyName("expires_at")] DateTime ExpiresAt);

    private sealed record ServersEnvelope(IReadOnlyList<ServerDto> Servers);

    /// <summary>
    /// BedrockVersion and ServerChannel have default values, so a reply without those fields still
    /// deserializes through this constructor.
    /// </summary>
    private sealed record ServerDto(
        int Id,
        string Title,
        string Ip,
        int Port,
        string Description,
        string LogoPath,
        string Status,
        int PlayersOnline,
        int PlayersMax,
        int? PingMs,
        string City,
        string Region,
        int? OwnerId,
        string OwnerNickname,
        string OwnerAvatar,
        bool PanelManaged,
        bool IsOwner,
        bool OwnerVerified,
        int VoiceOnline,
        int Comments,
        int Likes,
        int Rating,
        bool LikedByViewer,
        [property: JsonPropertyName("bannerPath")] string BannerPath,
        int? BedrockProtocol,
        string BedrockVersion = "",
        [property: JsonPropertyName("serverChannel")] string ServerChannel = null);

    /// <summary>
    /// Shared by the online and top lists in server details; UserId is nullable.
    /// </summary>
    private sealed record PlayerDto(
        string Gamertag,
        bool IsOnline,
        long TotalSeconds,
        int? UserId,
        string Nickname,
        string Avatar);

    private sealed record DetailsDto(
        ServerDto Server,
        IReadOnlyList<PlayerDto> Online,
        IReadOnlyList<PlayerDto> Top);

    private sealed record DetailsEnvelope(DetailsDto Details);

    /// <summary>
    /// Flat chat row; the Can* flags come from the server.
    /// </summary>
    private sealed record ChatDto(
        long Id, int? ParentId, int UserId, string Nickname, string AvatarPath, string Body,
        DateTime CreatedAt, DateTime? EditedAt, bool CanEdit, bool CanDelete, string Role,
        bool ServerOwner, int Likes, int Dislikes, int ViewerReaction, bool CanBan);

    /// <summary>
    /// Access binds directly to the core ServerChatAccess type; when the field is absent it is
    /// null, which GetServerChatAsync replaces with a default.
    /// </summary>
    private sealed record ChatEnvelope(IReadOnlyList<ChatDto> Messages, ServerChatAccess Access);
    private sealed record ClaimEnvelope(OwnerClaim Claim);
    private sealed record VerifyEnvelope(bool Verified);
    private sealed record UpdateEnvelope(UpdateDto Release);

    /// <summary>
    /// CreatedAt is a non-nullable DateTime.
    /// </summary>
    private sealed record UpdateDto(
        string Version,
        [property: JsonPropertyName("downloadUrl")] string DownloadUrl,
        [property: JsonPropertyName("sizeBytes")] long SizeBytes,
        string Sha256,
        [property: JsonPropertyName("signatureThumbprint")] string SignatureThumbprint,
        [property: JsonPropertyName("releaseNotes")] string ReleaseNotes,
        bool Mandatory,
        [property: JsonPropertyName("createdAt")] DateTime CreatedAt);

    /// <summary>
    /// Coordinates and yaw are doubles; UserId is nullable.
    /// </summary>
    private sealed record SpatialPlayerDto(
        string Gamertag,
        int? UserId,
        double X,
        double Y,
        double Z,
        string Dimension,
        double Yaw);

    private sealed record ListenerMuteDto(int ListenerUserId, int MutedUserId);
    /// <summary>
    /// ListenerMutes may be absent from the reply and is treated as empty by GetVoiceSpatialAsync.
    /// </summary>
    private sealed record SpatialEnvelope(
        bool Available,
        DateTime UpdatedAt,
        IReadOnlyList<SpatialPlayerDto> Players,
        IReadOnlyList<ListenerMuteDto> ListenerMutes);

    /// <summary>
    /// The only snake_case field in the activation reply, nullable so an absent id maps to null.
    /// </summary>
    private sealed record ActivationEnvelope([property: JsonPropertyName("voice_server_id")] int? VoiceServerId);

    private sealed record AccountProfileEnvelope(AccountProfileDto Profile, IReadOnlyList<CityDto> Cities);

    /// <summary>
    /// Includes the read-only email, nickname and role that UpdateAccountProfileAsync never sends
    /// back.
    /// </summary>
    private sealed record AccountProfileDto(
        string Email,
        string Nickname,
        string Role,
        string Gender,
        string FullName,
        string BirthDate,
        string About,
        string Telegram,
        string Vk,
        string Phone,
        string Website,
        string AvatarPath,
        int? CityId,
        bool ShowEmail,
        bool ShowPhone,
        bool ShowTelegram,
        bool ShowVk,
        bool ShowWebsite);

    private sealed record CityDto(int Id, string Name, string Region);

    /// <summary>
    /// WebLink is resolved through Absolute with a dashboard fallback when blank.
    /// </summary>
    private sealed record ConnectionsEnvelope(
        IReadOnlyList<OAuthDto> Connections,
        IReadOnlyList<PlayerLinkDto> PlayerLinks,
        string WebLink);

    private sealed record OAuthDto(string Provider, string Username, bool IsPublic);

    private sealed record PlayerLinkDto(long Id, int ServerId, string ServerTitle, string Gamertag, string Xuid, bool IsOnline);

    private sealed record LinkCodeEnvelope(string Code);

    private sealed record OwnedServersEnvelope(
        IReadOnlyList<OwnedServerDto> Servers,
        IReadOnlyList<CityDto> Cities,
        bool Premium);

    /// <summary>
    /// Optional fields are nullable and are passed to OwnedServerItem unchanged.
    /// </summary>
    private sealed record OwnedServerDto(
        int Id,
        string Title,
        string Ip,
        int Port,
        string? Description,
        string Status,
        int PlayersOnline,
        int PlayersMax,
        int? CityId,
        string? WebsiteUrl,
        string? DiscordUrl,
        string? LogoPath,
        string? BannerPath);

    private sealed record NotificationsEnvelope(IReadOnlyList<NotificationDto> Notifications);

    /// <summary>
    /// TargetUrl is nullable.
    /// </summary>
    private sealed record NotificationDto(
        long Id,
        string Type,
        string Title,
        string Body,
        string? TargetUrl,
        bool IsRead,
        DateTime CreatedAt);

    /// <summary>
    /// The conversation list is declared nullable.
    /// </summary>
    private sealed record ConversationsEnvelope(IReadOnlyList<ConversationDto>? Conversations);
    private sealed record ConversationDto(
        int UserId,
        string Nickname,
        string? AvatarPath,
        string? LastMessage,
        DateTime LastAt,
        int UnreadCount);

    /// <summary>
    /// Both the other user and the message list are declared nullable.
    /// </summary>
    private sealed record ConversationEnvelope(
        ConversationUserDto? User,
        IReadOnlyList<DirectMessageDto>? Messages);

    private sealed record ConversationUserDto(int Id, string Nickname, string? Avatar);

    /// <summary>
    /// Sender nickname and avatar path are nullable; a blank avatar is replaced by the thumbnail
    /// fallback when mapped.
    /// </summary>
    private sealed record DirectMessageDto(
        long Id,
        int SenderId,
        int RecipientId,
        string Body,
        DateTime CreatedAt,
        string? SenderNickname,
        string? SenderAvatarPath);
}
