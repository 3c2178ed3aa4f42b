/*
 * Serializes launcher updates across processes with an exclusive lock file in the private updates
 * root. AcquireAsync opens the gate file with no sharing, retries every 100 ms while another
 * process holds it, and wraps the open stream in a lease, so the lock lasts until the lease is
 * disposed. Bootstrap keeps the lease for the whole update, while WaitForReleaseAsync only waits
 * for a running update to finish. Links are refused for both the folder and the file.
 */
namespace ObdaZo.Launcher.Infrastructure;

/// <summary>
/// Владелец lease владеет handle файла gate. Dispose освобождает межпроцессный lock
/// и позволяет следующему экземпляру завершить обновление.
/// </summary>
internal sealed class LauncherUpdateGateLease : IDisposable
{
    private FileStream? _stream;

    internal LauncherUpdateGateLease(FileStream stream)
    {
        _stream = stream;
    }

    /// <summary>
    /// Exchange hands the stream to the first caller only, so repeated or concurrent Dispose calls
    /// close it once.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _stream, null)?.Dispose();
}

/// <summary>
/// Gate живёт в AUMID-private updates root.
/// </summary>
internal static class LauncherUpdateConcurrencyGate
{
    private const string GateFileName = "update-in-progress.lock";

    public static Task<LauncherUpdateGateLease> AcquireForBootstrapAsync(TimeSpan timeout, CancellationToken ct)
        => AcquireAsync(GeneratedUpdateArtifactCleanup.EnsureUpdateRoot(), timeout, ct);

    public static async Task WaitForReleaseAsync(TimeSpan timeout, CancellationToken ct)
    {
        // The lease is dropped as soon as it is obtained: getting it at all shows the previous
        // holder has let go.
        using var lease = await AcquireAsync(GeneratedUpdateArtifactCleanup.EnsureUpdateRoot(), timeout, ct);
    }

    internal static async Task<LauncherUpdateGateLease> AcquireAsync(
        string updateRoot,
        TimeSpan timeout,
        CancellationToken ct)
    {
        var fullPath = Path.GetFullPath(updateRoot);
        Directory.CreateDirectory(fullPath);
        if ((File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidOperationException("Приватная папка update gate не может быть ссылкой.");
        }

        var gatePath = Path.Combine(fullPath, GateFileName);
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (File.Exists(gatePath) &&
                (File.GetAttributes(gatePath) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException("Update gate не может быть ссылкой.");
            }
            // FILE_FLAG_WRITE_THROUGH уменьшает риск потери отметки выделенного диапазона.
            // FILE_FLAG_BACKUP_SEMANTICS намеренно не используется: fresh install сначала
            // создаёт обычную AUMID-папку и не должен требовать специальных прав.
            try
            {
                // The lock is this FileShare.None handle, not the file's existence; OpenOrCreate
                // reuses a file left by an earlier run, and other openers fail while the handle is
                // held.
                var stream = new FileStream(
                    gatePath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    bufferSize: 1,
                    FileOptions.WriteThrough);
                // Checked again after opening to catch a link swapped in after the earlier check;
                // the stream is closed first so no lock is kept, and this exception passes through
                // the filtered catches.
                if ((File.GetAttributes(gatePath) & FileAttributes.ReparsePoint) != 0)
                {
                    stream.Dispose();
                    throw new InvalidOperationException("Update gate не может быть ссылкой.");
                }
                return new LauncherUpdateGateLease(stream);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                // Before the deadline, a held lock or denied access waits and retries, and the
                // delay throws on cancellation; after the deadline, the unfiltered catches turn
                // the same errors into TimeoutException.
                await Task.Delay(100, ct);
            }
            catch (UnauthorizedAccessException) when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(100, ct);
            }
            catch (IOException)
            {
                throw new TimeoutException(
                    "Другой процесс обновления Launcher не освободил update gate.");
            }
            catch (UnauthorizedAccessException)
            {
                throw new TimeoutException("Update gate Launcher недоступен.");
            }
        }
    }
}
