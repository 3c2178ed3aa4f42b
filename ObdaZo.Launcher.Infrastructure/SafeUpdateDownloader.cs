using ObdaZo.Launcher.Core;

namespace ObdaZo.Launcher.Infrastructure;

/// <summary>
/// Downloads a launcher release from the first-party site into the update packages folder and
/// verifies it; on failure no partial file stays.
/// </summary>
public sealed class SafeUpdateDownloader(HttpClient http)
{
    private const long MaximumPackageBytes = 512L * 1024 * 1024;

    public async Task<VerifiedUpdatePackage> DownloadAsync(UpdateRelease release, UpdateSignaturePolicy policy, CancellationToken ct)
    {
        if (!Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, FirstPartyUriPolicy.Origin.Host, StringComparison.OrdinalIgnoreCase) ||
            !uri.IsDefaultPort)
            throw new InvalidOperationException("Обновление можно скачать только с HTTPS-адреса ObdaZo.");
        if (release.SizeBytes is < 1 or > MaximumPackageBytes)
            throw new InvalidOperationException("Недопустимый размер пакета обновления.");
        if (!Version.TryParse(release.Version, out _))
            throw new InvalidOperationException("Некорректная версия пакета обновления.");

        var target = GeneratedUpdateArtifactCleanup.EnsurePackagePath(release.Version);
        var temp = target + ".download-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                if (response.Content.Headers.ContentLength > release.SizeBytes)
                    throw new InvalidDataException("Пакет обновления больше заявленного размера.");
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var destination = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    // The cap is checked before the write, so no byte past SizeBytes reaches disk.
                    total += read;
                    if (total > release.SizeBytes) throw new InvalidDataException("Пакет обновления больше заявленного размера.");
                    await destination.WriteAsync(buffer.AsMemory(0, read), ct);
                }
            }
            File.Move(temp, target, overwrite: true);
            await UpdatePackageVerifier.VerifyFileAsync(target, release, policy, ct);
            return new VerifiedUpdatePackage(target, release, policy);
        }
        catch
        {
            AtomicLauncherFile.TryDelete(temp);
            AtomicLauncherFile.TryDelete(target);
            throw;
        }
    }
}
