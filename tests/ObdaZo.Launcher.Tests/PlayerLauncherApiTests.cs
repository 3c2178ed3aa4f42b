/*
 * Tests PlayerLauncherApi against canned JSON: request method, path, query and bearer header, the
 * mapping of server, profile, details and spatial payloads, and how error statuses become
 * exception messages. Create wires the API to a FakeHandler and an in-memory token store, so a
 * test can inspect both what was sent and how the stored token changed.
 */
using System.Net;
using ObdaZo.Launcher.Infrastructure;
using Xunit;

namespace ObdaZo.Launcher.Tests;

public class PlayerLauncherApiTests
{
    /// <summary>
    /// One server payload reused by two tests. Its logo path is relative, its banner is off-site,
    /// its owner avatar has no leading slash and its channel is null, so each image rule and the
    /// null-channel case are covered at once.
    /// </summary>
    private const string ServerJson = """
        {"id":7,"title":"Alpha","ip":"play.example.net","port":19132,"description":"d","logoPath":"/uploads/logo.png",
         "status":"online","playersOnline":3,"playersMax":20,"pingMs":40,"city":"Kazan","region":"Tatarstan",
         "ownerId":null,"ownerNickname":"","ownerAvatar":"avatars/o.png","panelManaged":true,"isOwner":false,
         "ownerVerified":false,"voiceOnline":2,"comments":0,"likes":5,"rating":9,"likedByViewer":false,
         "bannerPath":"https://evil.example/banner.jpg","bedrockProtocol":800,"bedrockVersion":"1.21.50","serverChannel":null}
        """;

    /// <summary>
    /// The token defaults to a stored value; pass null to test calls made without one.
    /// </summary>
    private static (PlayerLauncherApi Api, FakeHandler Handler, MemoryTokenStore Tokens) Create(
        Func<HttpRequestMessage, HttpResponseMessage> respond, string? token = "secret-token")
    {
        var handler = new FakeHandler(respond);
        var tokens = new MemoryTokenStore(token);
        // The base address lets the API's relative paths resolve against the first-party origin,
        // which is what the full-URL asserts expect.
        var http = new HttpClient(handler) { BaseAddress = FirstPartyUriPolicy.Origin };
        return (new PlayerLauncherApi(http, tokens), handler, tokens);
    }

    [Fact]
    public async Task Servers_are_requested_with_the_bearer_token_and_mapped_through_the_image_policy()
    {
        var (api, handler, _) = Create(_ => FakeHandler.Json("{\"servers\":[" + ServerJson + "]}"));

        var server = Assert.Single(await api.GetServersAsync(CancellationToken.None));

        var (request, _) = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Get, request.Method);
        Assert.Equal("https://obdazo.ru/api/player-launcher/servers", request.RequestUri!.AbsoluteUri);
        Assert.Equal("Bearer secret-token", request.Headers.Authorization!.ToString());
        Assert.Equal("https://obdazo.ru/uploads/logo.png", server.LogoPath);
        // An off-site banner falls back to the default catalogue art; the owner avatar is made absolute.
        Assert.Equal("https://obdazo.ru/assets/server-catalog-hero-v1.jpg", server.BannerPath);
        Assert.Equal("https://obdazo.ru/avatars/o.png", server.OwnerAvatar);
        // A null channel becomes an empty string, and Address joins host and port with a colon.
        Assert.Equal(string.Empty, server.ServerChannel);
        Assert.Equal("play.example.net:19132", server.Address);
        Assert.True(server.CanClaim);
    }

    [Fact]
    public async Task Link_start_and_poll_go_without_a_token_and_escape_the_query()
    {
        // POST answers the link start and GET answers the poll, both with snake_case keys. The
        // token is null, so the test also shows that neither call needs one.
        var (api, handler, _) = Create(request => request.Method == HttpMethod.Post
            ? FakeHandler.Json("{\"login_url\":\"https://obdazo.ru/link\",\"expires_in\":300,\"poll_interval\":3}")
            : FakeHandler.Json("{\"status\":\"approved\",\"access_token\":\"tok\",\"expires_in\":60}"), token: null);

        var start = await api.StartLinkAsync("state", "device", "PC", CancellationToken.None);
        var poll = await api.PollLinkAsync("a&b", "c=d", CancellationToken.None);

        Assert.Equal(("https://obdazo.ru/link", 300, 3), (start.LoginUrl, start.ExpiresIn, start.PollInterval));
        Assert.Equal(("approved", "tok"), (poll.Status, poll.AccessToken));
        // The start body names the client, and no Authorization header is sent.
        Assert.Contains("\"client\":\"windows-player-launcher\"", handler.Requests[0].Body);
        Assert.Null(handler.Requests[0].Request.Headers.Authorization);
        // "&" and "=" inside values are escaped so they cannot split the query into extra
        // parameters.
        Assert.Equal("?state=a%26b&deviceId=c%3Dd", handler.Requests[1].Request.RequestUri!.Query);
    }

    /// <summary>
    /// A 401 ignores the body's error text, and a 429 uses a fixed message. A 403 with a JSON error
    /// passes the server's text through, while a 403 with a non-JSON body gets a generic message.
    /// Other failures include the numeric status, here 502.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "{\"error\":\"ignored\"}", "Сессия отозвана или истекла.")]
    [InlineData(HttpStatusCode.TooManyRequests, "{}", "Слишком много запросов. Повторите позже.")]
    [InlineData(HttpStatusCode.Forbidden, "{\"error\":\"Только владелец\"}", "Только владелец")]
    [InlineData(HttpStatusCode.Forbidden, "<html>", "Недостаточно прав для операции.")]
    [InlineData(HttpStatusCode.BadGateway, "<html>bad gateway</html>", "Ошибка сервера: 502.")]
    public async Task Error_statuses_map_to_messages_and_carry_the_status(HttpStatusCode status, string body, string message)
    {
        var (api, _, _) = Create(_ => FakeHandler.Json(body, status));

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => api.GetProfileAsync(CancellationToken.None));

        Assert.Equal(message, error.Message);
        // The HTTP status is also kept on the exception.
        Assert.Equal(status, error.StatusCode);
    }

    [Fact]
    public async Task A_call_without_a_stored_token_fails_before_any_request()
    {
        var (api, handler, _) = Create(_ => FakeHandler.Json("{}"), token: null);

        // With no stored token the call throws UnauthorizedAccessException and sends nothing.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => api.ToggleServerLikeAsync(1, CancellationToken.None));
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task Revoke_clears_the_token_only_after_the_server_confirms()
    {
        // A 500 on revoke throws and the token stays stored; only a successful DELETE clears it.
        var (failing, _, kept) = Create(_ => FakeHandler.Json("{}", HttpStatusCode.InternalServerError));
        await Assert.ThrowsAsync<HttpRequestException>(() => failing.RevokeCurrentSessionAsync(CancellationToken.None));
        Assert.NotNull(kept.Token);

        var (api, handler, tokens) = Create(_ => FakeHandler.Json("{}"));
        await api.RevokeCurrentSessionAsync(CancellationToken.None);
        Assert.Null(tokens.Token);
        Assert.Equal(HttpMethod.Delete, handler.Requests[0].Request.Method);
    }

    [Fact]
    public async Task A_null_body_is_an_error_and_a_missing_release_means_no_update()
    {
        // Paths ending in "latest" get a null release, which means no update. Every other path
        // gets a literal null body, which GetServersAsync treats as invalid data.
        var (api, _, _) = Create(request => request.RequestUri!.AbsolutePath.EndsWith("latest")
            ? FakeHandler.Json("{\"release\":null}")
            : FakeHandler.Json("null"));

        Assert.Null(await api.GetLatestUpdateAsync(CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => api.GetServersAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Profile_details_and_spatial_payloads_are_mapped()
    {
        // The profile uses snake_case keys while details and spatial data use camelCase, so both
        // naming styles are exercised. Any other path, here the voice spatial endpoint, gets a
        // payload with no listener-mutes field.
        var (api, handler, _) = Create(request => request.RequestUri!.AbsolutePath switch
        {
            "/api/player-launcher/me" => FakeHandler.Json("""
                {"user":{"id":4,"email":"e","nickname":"Nick","role":"user","avatar":null,"minecraft_gamertag":"Steve",
                 "minecraft_xuid":"x","xuid_linked":true},
                 "subscription":{"active":true,"plan":"p","is_lifetime":false,"is_trial":true,"days_left":3,"expires_at":null},
                 "session":{"expires_at":"2030-01-01T00:00:00Z"}}
                """),
            "/api/player-launcher/servers/7" => FakeHandler.Json("{\"details\":{\"server\":" + ServerJson +
                ",\"online\":[{\"gamertag\":\"Steve\",\"isOnline\":true,\"totalSeconds\":30,\"userId\":4,\"nickname\":\"N\",\"avatar\":\"\"}],\"top\":[]}}"),
            _ => FakeHandler.Json("{\"available\":true,\"updatedAt\":\"2030-01-01T00:00:00Z\",\"players\":[{\"gamertag\":\"Steve\",\"userId\":4,\"x\":1,\"y\":2,\"z\":3,\"dimension\":\"overworld\",\"yaw\":0}]}")
        });

        var profile = await api.GetProfileAsync(CancellationToken.None);
        var details = await api.GetServerDetailsAsync(7, CancellationToken.None);
        var spatial = await api.GetVoiceSpatialAsync(7, CancellationToken.None);

        Assert.Equal(("Steve", true, 3), (profile.User.MinecraftGamertag, profile.User.XuidLinked, profile.Subscription.DaysLeft));
        // A null avatar is replaced by the default logo URL.
        Assert.Equal("https://obdazo.ru/assets/server_default_logo.png", profile.User.Avatar);
        // 30 seconds online is shown as one minute.
        Assert.Equal("1 мин.", Assert.Single(details.Online).TimeLabel);
        // The absent listener-mutes field maps to an empty list, not null.
        Assert.Empty(spatial.ListenerMutes);
        Assert.Equal(4, Assert.Single(spatial.Players).UserId);
        Assert.Equal("/api/player-launcher/voice/7/spatial", handler.Requests[2].Request.RequestUri!.AbsolutePath);
    }
}
