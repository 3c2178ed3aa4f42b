/*
 * Tests the image downloader with its cache and refusals, the first-party URI and voice join
 * policies, the rotating log file and the snapshot cache. HttpClient is routed through
 * FakeHandler, so request counts show which refusals happen before anything is sent. The file
 * tests each get their own temp folder from TestEnvironment.
 */
using System.Net;
using ObdaZo.Launcher.Core;
using ObdaZo.Launcher.Infrastructure;
using Xunit;

namespace ObdaZo.Launcher.Tests;

public class InfrastructureTests
{
    /// <summary>
    /// Fixed response body for every image request; the tests only need the same bytes to come
    /// back.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];

    [Fact]
    public async Task Image_downloader_fetches_a_trusted_png_once_and_serves_it_from_cache()
    {
        var handler = new FakeHandler(_ => FakeHandler.Bytes(Png, "image/png"));
        var downloader = new FirstPartyImageDownloader(new HttpClient(handler));

        var first = await downloader.DownloadAsync("https://obdazo.ru/uploads/a.png", CancellationToken.None);
        var second = await downloader.DownloadAsync("https://obdazo.ru/uploads/a.png", CancellationToken.None);

        Assert.Equal("image/png", first.MediaType);
        Assert.Equal(Png, first.Bytes);
        // The second call returns the very same result object and sends no request, so it is
        // served from the cache.
        Assert.Same(first, second);
        Assert.Single(handler.Requests);
    }

    [Fact]
    public async Task Image_downloader_refuses_foreign_hosts_wrong_types_and_forged_content()
    {
        var handler = new FakeHandler(request => request.RequestUri!.AbsolutePath switch
        {
            "/uploads/gif.png" => FakeHandler.Bytes(Png, "image/gif"),
            "/uploads/fake.jpg" => FakeHandler.Bytes(Png, "image/jpeg"),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound)
        });
        var downloader = new FirstPartyImageDownloader(new HttpClient(handler));

        // A foreign host and a path outside /uploads throw before sending, which is why only three
        // requests are counted below.
        await Assert.ThrowsAsync<InvalidOperationException>(() => downloader.DownloadAsync("https://evil.example/uploads/a.png", CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => downloader.DownloadAsync("https://obdazo.ru/api/a.png", CancellationToken.None));
        // The ".jpg" case declares a matching type yet still fails, so the body bytes are checked
        // and not just the header.
        await Assert.ThrowsAsync<InvalidDataException>(() => downloader.DownloadAsync("https://obdazo.ru/uploads/gif.png", CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => downloader.DownloadAsync("https://obdazo.ru/uploads/fake.jpg", CancellationToken.None));
        await Assert.ThrowsAsync<HttpRequestException>(() => downloader.DownloadAsync("https://obdazo.ru/uploads/missing.png", CancellationToken.None));
        Assert.Equal(3, handler.Requests.Count);
        // No failed download leaves a cache entry behind.
        Assert.Equal(0, downloader.CacheEntryCount);
    }

    [Fact]
    public void Uri_policy_normalizes_images_and_checks_voice_endpoints()
    {
        Assert.Equal("https://obdazo.ru/uploads/x.png", FirstPartyUriPolicy.NormalizeImageUrl("uploads/x.png", FirstPartyUriPolicy.DefaultLogoPath));
        // A URL carrying a non-default port is replaced by the default logo rather than kept.
        Assert.Equal("https://obdazo.ru/assets/server_default_logo.png", FirstPartyUriPolicy.NormalizeImageUrl("https://obdazo.ru:8443/uploads/x.png", FirstPartyUriPolicy.DefaultLogoPath));
        Assert.True(FirstPartyUriPolicy.IsTrustedVoiceEndpointUri(new Uri("wss://obdazo.ru/livekit/")));
        // Plain ws is refused while wss passes.
        Assert.False(FirstPartyUriPolicy.IsTrustedVoiceEndpointUri(new Uri("ws://obdazo.ru/livekit")));
        var join = new VoiceJoin("wss://obdazo.ru/livekit", "t", "obdazo-server-42", "me", null);
        // The join's room name ends in 42, so validating for server 42 passes and 43 throws. A
        // different host throws as well.
        VoiceConnectionPolicy.Validate(join, 42);
        Assert.Throws<InvalidOperationException>(() => VoiceConnectionPolicy.Validate(join, 43));
        Assert.Throws<InvalidOperationException>(() => VoiceConnectionPolicy.Validate(join with { Url = "wss://evil.example/livekit" }, 42));
        // A null mode falls back to "auto" rather than throwing.
        Assert.Equal("auto", VoiceConnectionPolicy.NormalizeMode(null!));
    }

    [Fact]
    public void Log_rotates_into_numbered_archives_past_the_cap()
    {
        var path = TestEnvironment.TempFile("launcher.log");
        // Each line is 6 bytes, so two would pass the 8-byte cap and every append rotates. The
        // live file keeps the newest line, .1 and .2 keep the two before it, and older lines are
        // dropped.
        for (var i = 0; i < 5; i++) BoundedLogFile.Append(path, $"line{i}\n", maxBytes: 8, archiveCount: 2);

        Assert.Equal("line4\n", File.ReadAllText(path));
        Assert.Equal("line3\n", File.ReadAllText(path + ".1"));
        Assert.Equal("line2\n", File.ReadAllText(path + ".2"));
        Assert.False(File.Exists(path + ".3"));
        Assert.Throws<ArgumentOutOfRangeException>(() => BoundedLogFile.Append(path, "x", maxBytes: 0));
    }

    [Fact]
    public void Snapshot_round_trips_and_misses_when_expired_or_malformed()
    {
        var path = TestEnvironment.TempFile("snapshot.json");
        var cache = new LauncherSnapshotCache(path);
        var user = new LauncherUser(1, "e", "Nick", "user", null, null, null, false);
        var subscription = new Subscription(true, "p", false, false, 1, null);
        var server = new GameServer(3, "Alpha", "h", 1, "", "", "online", 1, 2, null, "", "");

        // The profile's session expiry decides freshness: a day ahead loads, and a minute past
        // returns null. Malformed JSON also returns null instead of throwing.
        cache.Save(new LauncherProfile(user, subscription, DateTime.UtcNow.AddDays(1)), [server]);
        var snapshot = cache.Load();
        Assert.Equal("Nick", snapshot!.Profile.User.Nickname);
        Assert.Equal(server, Assert.Single(snapshot.Servers));

        cache.Save(new LauncherProfile(user, subscription, DateTime.UtcNow.AddMinutes(-1)), [server]);
        Assert.Null(cache.Load());
        File.WriteAllText(path, "{not json");
        Assert.Null(cache.Load());
    }
}
