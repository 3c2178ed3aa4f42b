/*
 * Tests the settings store, the custom-scheme link parser with its one-time activation hand-over,
 * voice backend normalization and the update package downloader. Release computes the hash from
 * the body, so a download fails only when a test changes the size, hash, URL or version.
 */
using System.Net;
using System.Security.Cryptography;
using ObdaZo.Launcher.Core;
using ObdaZo.Launcher.Infrastructure;
using Xunit;

namespace ObdaZo.Launcher.Tests;

public class ServicesTests
{
    /// <summary>
    /// Forty characters, long enough to pass the state check the link tests rely on.
    /// </summary>
    private static readonly string State = new('s', 40);

    [Fact]
    public void Settings_round_trip_and_fall_back_to_defaults()
    {
        var path = TestEnvironment.TempFile("settings.json");
        var store = new JsonSettingsStore(path);
        // A missing file loads defaults rather than failing.
        Assert.Equal("webview", store.Load().VoiceBackend);

        store.Save(new LauncherSettings { DeviceId = "dev", VoiceMode = "ptt", VoiceProximityDistance = 50 });
        var loaded = store.Load();
        Assert.Equal(("dev", "ptt", 50d), (loaded.DeviceId, loaded.VoiceMode, loaded.VoiceProximityDistance));

        // A file holding one key keeps defaults for every other setting, such as the push-to-talk
        // key and update checks.
        File.WriteAllText(path, "{\"hideOfflineServers\":true}");
        loaded = store.Load();
        Assert.True(loaded.HideOfflineServers);
        Assert.Equal(("LeftAlt", true), (loaded.PushToTalkKey, loaded.AutoCheckUpdates));

        // Unreadable JSON also falls back to defaults.
        File.WriteAllText(path, "{broken");
        Assert.False(store.Load().HideOfflineServers);
    }

    [Fact]
    public void Links_give_a_safe_state_and_positive_server_ids()
    {
        // Other arguments like "--x" are skipped. The state must be long enough and must come with
        // the custom scheme, not https.
        Assert.Equal(State, LauncherProtocolRegistration.GetState(["--x", "obdazo://link?state=" + State]));
        Assert.Null(LauncherProtocolRegistration.GetState(["obdazo://link?state=short"]));
        Assert.Null(LauncherProtocolRegistration.GetState(["https://link?state=" + State]));
        Assert.Equal(12, LauncherProtocolRegistration.GetPlayServerId(["obdazo://play?server=12"]));
        // The server id is found anywhere in the query and a trailing slash is allowed, but a play
        // link never yields a voice id.
        Assert.Equal(5, LauncherProtocolRegistration.GetVoiceServerId(["obdazo://voice/?a=1&server=5"]));
        Assert.Null(LauncherProtocolRegistration.GetVoiceServerId(["obdazo://play?server=5"]));
        // Zero, negative and non-numeric ids all give null.
        Assert.Null(LauncherProtocolRegistration.GetPlayServerId(["obdazo://play?server=0"]));
        Assert.Null(LauncherProtocolRegistration.GetPlayServerId(["obdazo://play?server=-3"]));
        Assert.Null(LauncherProtocolRegistration.GetPlayServerId(["obdazo://play?server=abc"]));
    }

    [Fact]
    public void Activation_is_handed_over_once()
    {
        // Activation is static state, and this is the only test here that stores one, so the first
        // call sees nothing. After the hand-over, a second consume is empty again.
        Assert.Empty(LauncherProtocolRegistration.ConsumeActivation());
        LauncherProtocolRegistration.StoreActivation(["obdazo://play?server=3"]);
        Assert.Equal(["obdazo://play?server=3"], LauncherProtocolRegistration.ConsumeActivation());
        Assert.Empty(LauncherProtocolRegistration.ConsumeActivation());
    }

    [Fact]
    public void Voice_backend_is_native_only_when_asked()
    {
        // Matching ignores case, and null falls back to the webview backend.
        Assert.Equal("native", VoiceBackendPolicy.Normalize("NATIVE"));
        Assert.Equal("webview", VoiceBackendPolicy.Normalize(null));
    }

    /// <summary>
    /// Size defaults to the body length, so both size and hash match unless a test overrides them.
    /// </summary>
    private static UpdateRelease Release(byte[] body, string version, string url = "https://obdazo.ru/downloads/launcher.exe", long? size = null)
        => new(version, url, size ?? body.Length, Convert.ToHexString(SHA256.HashData(body)), "", "", false, DateTime.UtcNow);

    [Fact]
    public async Task Downloader_stores_a_verified_package_where_the_updater_expects_it()
    {
        var body = "MZ launcher 8.0.1"u8.ToArray();
        var handler = new FakeHandler(_ => FakeHandler.Bytes(body, "application/octet-stream"));
        var downloader = new SafeUpdateDownloader(new HttpClient(handler));
        var release = Release(body, "8.0.1");

        var package = await downloader.DownloadAsync(release, UpdateSignaturePolicy.AllowUnsignedWithExplicitConsent, CancellationToken.None);

        Assert.Equal(body, File.ReadAllBytes(package.Path));
        // The saved path passes the same check the updater makes. Exactly one file carries the
        // version prefix, so nothing else with that prefix is left beside it.
        GeneratedUpdateArtifactCleanup.ValidatePackagePath(package.Path, "8.0.1", allowMissing: false);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(package.Path)!, "ObdaZo.Launcher-8.0.1*"));
        Assert.Equal(("https://obdazo.ru/downloads/launcher.exe", UpdateSignaturePolicy.AllowUnsignedWithExplicitConsent),
            (handler.Requests[0].Request.RequestUri!.AbsoluteUri, package.SignaturePolicy));
    }

    /// <summary>
    /// Each row breaks one rule: plain http, a foreign host, a non-default port, a zero or very
    /// large size, or a non-numeric version. All are refused before sending.
    /// </summary>
    [Theory]
    [InlineData("http://obdazo.ru/a.exe", 10, "1.0.0")]
    [InlineData("https://evil.example/a.exe", 10, "1.0.0")]
    [InlineData("https://obdazo.ru:8443/a.exe", 10, "1.0.0")]
    [InlineData("https://obdazo.ru/a.exe", 0, "1.0.0")]
    [InlineData("https://obdazo.ru/a.exe", 536870913, "1.0.0")]
    [InlineData("https://obdazo.ru/a.exe", 10, "latest")]
    public async Task Downloader_refuses_foreign_urls_bad_sizes_and_versions_before_any_request(string url, long size, string version)
    {
        var handler = new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.OK));
        var downloader = new SafeUpdateDownloader(new HttpClient(handler));

        await Assert.ThrowsAsync<InvalidOperationException>(() => downloader.DownloadAsync(
            Release([1], version, url, size), UpdateSignaturePolicy.AllowUnsignedWithExplicitConsent, CancellationToken.None));
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task Downloader_leaves_no_file_after_an_oversized_or_forged_body()
    {
        var body = "MZ launcher 8.0.2 and more"u8.ToArray();
        var downloader = new SafeUpdateDownloader(new HttpClient(new FakeHandler(_ => FakeHandler.Bytes(body, "application/octet-stream"))));
        var policy = UpdateSignaturePolicy.AllowUnsignedWithExplicitConsent;

        // A declared size smaller than the body, or a hash that differs from it, throws
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => downloader.DownloadAsync(Release(body, "8.0.2", size: 4), policy, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => downloader.DownloadAsync(Release(body, "8.0.2") with { Sha256 = new string('0', 64) }, policy, CancellationToken.None));

        // EnsurePackagePath is used here only to find the folder, and no file for the version may
        // remain there.
        var folder = Path.GetDirectoryName(GeneratedUpdateArtifactCleanup.EnsurePackagePath("8.0.2"))!;
        Assert.Empty(Directory.GetFiles(folder, "ObdaZo.Launcher-8.0.2*"));
    }
}
