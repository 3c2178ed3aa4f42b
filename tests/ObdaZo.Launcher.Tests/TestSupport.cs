/*
 * Shared test plumbing: a module initializer that redirects local app data to a temp folder,
 * per-call temp files, a recording fake HTTP handler and an in-memory token store.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using ObdaZo.Launcher.Core;

namespace ObdaZo.Launcher.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a fresh folder before any test reads
    /// LauncherStoragePath, so no test writes into the real home.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        // A new GUID-named folder keeps each run apart. Both variables are set so the redirect
        // holds on Windows and Linux.
        var root = Path.Combine(Path.GetTempPath(), "obdazo-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", root);
    }

    public static string TempFile(string name = "file")
    {
        // Each call makes a new folder, so tests can reuse file names without clashing. Nothing
        // deletes it afterwards.
        var folder = Path.Combine(Path.GetTempPath(), "obdazo-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name);
    }
}

/// <summary>Answers each request with the given responder and records what was sent.</summary>
internal sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string? Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read as text before recording, so tests can search it after the request has
        // been sent.
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add((request, body));
        // The responder runs only after the request is recorded, so failing responses still appear
        // in Requests.
        return respond(request);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public static HttpResponseMessage Bytes(byte[] bytes, string mediaType)
    {
        var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new(mediaType);
        return new(HttpStatusCode.OK) { Content = content };
    }
}

internal sealed class MemoryTokenStore(string? token) : ITokenStore
{
    /// <summary>
    /// Token is public so tests can check what Save or Clear left behind.
    /// </summary>
    public string? Token { get; private set; } = token;
    public string? Load() => Token;
    public void Save(string token) => Token = token;
    public void Clear() => Token = null;
}
