namespace ObdaZo.Launcher.Infrastructure;

/// <summary>
/// Downloads one trusted first-party image; FirstPartyImageDownloader is the implementation the app
/// registers.
/// </summary>
public interface IFirstPartyImageDownloader
{
    Task<FirstPartyImagePayload> DownloadAsync(string url, CancellationToken ct);
}
