using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using ObdaZo.Launcher.Core;

namespace ObdaZo.Launcher.Infrastructure;

public sealed partial class PlayerLauncherApi : IPlayerLauncherApi
{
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
        // A positive Id updates the existing server at its own path; zero or negative creates a
        // new one, so new items must not carry a leftover Id.
        var method = server.Id > 0 ? HttpMethod.Put : HttpMethod.Post;
        var path = server.Id > 0
            ? $"api/player-launcher/account/servers/{server.Id}"
            : "api/player-launcher/account/servers";
        using var response = await SendAsync(method, path, content, ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    public async Task DeleteOwnedServerAsync(int serverId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Delete, $"api/player-launcher/account/servers/{serverId}", null, ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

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

    public async Task<IReadOnlyList<AccountNotification>> GetNotificationsAsync(CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, "api/player-launcher/account/notifications", null, ct);
        // A non-success status throws inside ReadAsync, so the envelope is only projected from a
        // successful response.
        var item = await ReadAsync<NotificationsEnvelope>(response, ct);
        return item.Notifications.Select(x => new AccountNotification(x.Id, x.Type, x.Title, x.Body, x.TargetUrl, x.IsRead, x.CreatedAt)).ToArray();
    }

    public async Task MarkNotificationReadAsync(long notificationId, CancellationToken ct)
    {
        // An empty JSON object is sent so the POST carries a JSON body rather than none.
        using var response = await SendAsync(HttpMethod.Post, $"api/player-launcher/account/notifications/{notificationId}/read", JsonContent.Create(new { }), ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
    }

    public async Task<IReadOnlyList<ConversationItem>> GetConversationsAsync(CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, "api/player-launcher/account/messages", null, ct);
        var item = await ReadAsync<ConversationsEnvelope>(response, ct);
        return item.Conversations.Select(x => new ConversationItem(x.UserId, x.Nickname, Absolute(x.AvatarPath, "/assets/avatars/thumbs/none/none_split.jpg"), x.LastMessage, x.LastAt, x.UnreadCount)).ToArray();
    }

    public async Task<ConversationData> GetConversationAsync(int userId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, $"api/player-launcher/account/messages/{userId}", null, ct);
        var item = await ReadAsync<ConversationEnvelope>(response, ct);
        return new ConversationData(item.User.Id, item.User.Nickname, Absolute(item.User.Avatar, "/assets/avatars/thumbs/none/none_split.jpg"), item.Messages.Select(x => new DirectMessage(x.Id, x.SenderId, x.RecipientId, x.Body, x.CreatedAt, x.SenderNickname, Absolute(x.SenderAvatarPath, "/assets/avatars/thumbs/none/none_split.jpg"))).ToArray());
    }

    public async Task RevokeCurrentSessionAsync(CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Delete, "api/player-launcher/session/current", null, ct);
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
        // The stored token is cleared only after the server confirms revocation; on failure the
        // exception leaves the local session in place.
        ff.Clear();
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string url,
        HttpContent? content,
        CancellationToken ct
    )
    {
        // A missing stored token fails before any request is built, so every call here needs a
        // prior sign-in; the bearer token is read fresh on each call, so clearing it takes effect
        // on the next request.
        var token = ff.Load() ?? throw new UnauthorizedAccessException("Требуется вход.");
        var request = new HttpRequestMessage(method, url) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await fe.SendAsync(request, ct);
    }

    private static async Task<T> ReadAsync<T>(
        HttpResponseMessage response,
        CancellationToken ct
    )
    {
        // Readers that go through ReadAsync get the same error mapping as the command methods,
        // which check the status themselves.
        if (!response.IsSuccessStatusCode)
        {
            throw await ErrorAsync(response, ct);
        }
        // A JSON "null" body deserializes to null, which is turned into an error so callers never
        // receive a null envelope.
        return await response.Content.ReadFromJsonAsync<T>(Json, ct)
               ?? throw new InvalidDataException("Пустой ответ сервера.");
    }

    private static async Task<System.Exception> ErrorAsync(
        HttpResponseMessage response,
        CancellationToken ct
    )
    {
        var text = await response.Content.ReadAsStringAsync(ct);
        string? message = null;
        // A body that is not JSON, such as an HTML error page, must not mask the HTTP failure, so
        // parse errors are swallowed and the message stays null.
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(text);
            message = document.RootElement.TryGetProperty("error", out var e)
                ? e.GetString()
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
        }
        // Unauthorized and TooManyRequests always use fixed text and ignore the body's "error";
        // Forbidden and all other codes prefer the server's "error" string and fall back to
        // generic text, e.g. a 502 with no JSON body gives "Ошибка сервера: 502.".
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
        // The status code travels on the exception so callers can branch on it without parsing the
        // message text.
        return new System.Net.Http.HttpRequestException(
            final,
            null,
            response.StatusCode
        );
    }

    private string Absolute(string? value, string fallback = "/assets/server_default_logo.png") => string.IsNullOrWhiteSpace(value) ? new Uri(fe.BaseAddress!, fallback.TrimStart('/')).ToString() : Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri.ToString() : new Uri(fe.BaseAddress!, value.TrimStart('/')).ToString();

    /// <summary>
    /// Web defaults use camelCase naming; snake_case fields rely on explicit JsonPropertyName
    /// attributes on the records.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json
        = new(System.Text.Json.JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true
        };

    /// <summary>
    /// Logo and banner go through FirstPartyUriPolicy, while the owner avatar uses Absolute, so
    /// only the images use that policy's rules; a null channel becomes an empty string.
    /// </summary>
    private GameServer ToServer(ServerDto x) => new(x.Id, x.Title, x.Ip, x.Port, x.Description, FirstPartyUriPolicy.NormalizeImageUrl(x.LogoPath, "/assets/server_default_logo.png"), x.Status, x.PlayersOnline, x.PlayersMax, x.PingMs, x.City, x.Region, x.OwnerId, x.OwnerNickname, Absolute(x.OwnerAvatar, "/assets/server_default_logo.png"), x.PanelManaged, x.IsOwner, x.OwnerVerified, x.VoiceOnline, x.Comments, x.Likes, x.Rating, x.LikedByViewer, FirstPartyUriPolicy.NormalizeImageUrl(x.BannerPath, "/assets/server-catalog-hero-v1.jpg"), x.BedrockProtocol, x.BedrockVersion, x.ServerChannel ?? string.Empty);

    private ServerPlayer ToPlayer(PlayerDto x) => new(x.Gamertag, x.IsOnline, x.TotalSeconds, x.UserId, x.Nickname, Absolute(x.Avatar, "/assets/server_default_logo.png"));

    private static CityItem ToCity(CityDto x) => new(x.Id, x.Name, x.Region);

    private static OwnedServerItem ToOwnedServer(OwnedServerDto x) => new(x.Id, x.Title, x.Ip, x.Port, x.Description, x.Status, x.PlayersOnline, x.PlayersMax, x.CityId, x.WebsiteUrl, x.DiscordUrl, x.LogoPath, x.BannerPath);

    private sealed record LinkStartDto(
        [property: JsonPropertyName("login_url")] string LoginUrl,
        [property: JsonPropertyName("expires_in")] int ExpiresIn,
        [property: JsonPropertyName("poll_interval")] int PollInterval
    );
    private sealed record LinkPollDto(
        string Status,
        [property: JsonPropertyName("access_token")] string? AccessToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn
    );
    private sealed record ProfileEnvelope(UserDto User, SubscriptionDto Subscription, SessionDto Session);
    private sealed partial record UserDto(
        int Id,
        string Email,
        string Nickname,
        string Role,
        string? Avatar,
        [property: JsonPropertyName("minecraft_gamertag")] string? MinecraftGamertag,
        [property: JsonPropertyName("minecraft_xuid")] string? MinecraftXuid,
        [property: JsonPropertyName("xuid_linked")] bool XuidLinked
    );
}
