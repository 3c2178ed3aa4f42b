/*
 * Runs a one-shot handshake between the process that installs an update and the relaunched
 * launcher. CreateForBootstrap builds a descriptor around a random 64-hex-digit nonce, from which
 * the ready file path and a named abort event are derived. The child receives nonce and version as
 * arguments, rebuilds the descriptor in CreateForApplication after checking that it is the stable
 * EXE of that version, and writes the ready file with SignalReady. LauncherRelaunchGuard starts
 * the child and polls for that file; on failure it signals the abort event, waits for the child to
 * exit and restores a rollback copy.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace ObdaZo.Launcher.Infrastructure;

/// <summary>
/// Одноразовый parent->child boundary, не входящий в UI/API Launcher. Имя event живёт в
/// реальном user-session Local.
/// </summary>
internal sealed record LauncherUpdateHandshakeDescriptor(
    string Nonce,
    string Version,
    string ReadyPath,
    string AbortEventName)
{
    /// <summary>
    /// Both sides build this string: the child passes its own process id and the parent passes the
    /// id of the process it started, so a file written by another process does not match. Example:
    /// nonce N, id 4321 and version 1.2.3 give "N|4321|1.2.3".
    /// </summary>
    public string ReadyContent(int processId)
        => $"{Nonce}|{processId}|{Version}";
}

public sealed class LauncherApplicationHandshake : IDisposable
{
    private readonly LauncherUpdateHandshakeDescriptor _descriptor;
    private readonly EventWaitHandle _abortEvent;
    /// <summary>
    /// Set only after the file is fully written and flushed, so a failed write leaves the handshake
    /// able to be retried on this instance.
    /// </summary>
    private bool _signalled;

    internal LauncherApplicationHandshake(
        LauncherUpdateHandshakeDescriptor descriptor,
        string? bootstrapCleanupPath)
    {
        _descriptor = descriptor;
        BootstrapCleanupPath = bootstrapCleanupPath;
        // Opens the kernel event of that name or creates it, so the child and the parent's
        // CreateAbortEvent share one event whichever side runs first.
        _abortEvent = new(
            false,
            EventResetMode.AutoReset,
            descriptor.AbortEventName);
    }

    /// <summary>
    /// The child waits on this to learn that the parent gave up and is about to roll back.
    /// </summary>
    public WaitHandle AbortWaitHandle => _abortEvent;

    public string? BootstrapCleanupPath { get; }

    public void SignalReady(string productVersion)
    {
        if (_signalled) throw new InvalidOperationException("Update handshake уже отправлен.");
        if (!string.Equals(
                NormalizeVersion(productVersion),
                NormalizeVersion(_descriptor.Version),
                StringComparison.Ordinal))
            throw new InvalidOperationException("Версия update handshake не совпадает с запущенным Launcher.");

        LauncherUpdateHandshakeProtocol.EnsureHandshakeDirectory();
        // File.Exists поверх reparse/symlink даёт известный nonce чужой цели. В атомарном
        // create-new handle обязан быть regular file внутри уже проверенной updates root.
        if (File.Exists(_descriptor.ReadyPath))
            throw new IOException("Update handshake уже существует.");
        var content = System.Text.Encoding.UTF8.GetBytes(
            _descriptor.ReadyContent(Environment.ProcessId));
        // CreateNew fails if the file appears between the check above and this open, so an
        // existing file is never overwritten.
        using var stream = new FileStream(
            _descriptor.ReadyPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            4096,
            FileOptions.WriteThrough);
        stream.Write(content);
        // Flushing to disk before returning makes sure the parent never reads a partly written
        // file.
        stream.Flush(true);
        _signalled = true;
    }

    public void Dispose() => _abortEvent.Dispose();

    private static string NormalizeVersion(string value)
        => Version.TryParse(value, out var parsed)
            ? $"{parsed.Major}.{parsed.Minor}.{Math.Max(0, parsed.Build)}"
            : string.Empty;
}

internal static class LauncherUpdateHandshakeProtocol
{
    private const string HandshakeArgument = "--update-handshake=";
    private const string CompleteArgument = "--update-complete=";
    private const string BootstrapCleanupArgument = "--update-bootstrap-cleanup=";

    public static LauncherUpdateHandshakeDescriptor CreateForBootstrap(string version)
    {
        if (!Version.TryParse(version, out _))
            throw new InvalidOperationException("Некорректная версия update handshake.");
        EnsureHandshakeDirectory();
        // A nonce whose ready file already exists is skipped; four collisions in a row end with
        // IOException. 32 random bytes give the 64 hex characters that ValidateNonce requires.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var readyPath = BuildReadyPath(nonce);
            if (!File.Exists(readyPath))
                return new(nonce, version, readyPath, BuildAbortEventName(nonce));
        }
        throw new IOException("Не удалось создать уникальный update handshake.");
    }

    public static LauncherApplicationHandshake? CreateForApplication(
        IEnumerable<string> arguments)
    {
        var values = arguments.ToArray();
        var expectedVersion = SingleValue(values, CompleteArgument);
        var nonce = SingleValue(values, HandshakeArgument);
        var cleanupPath = SingleValue(values, BootstrapCleanupArgument);
        // No handshake arguments at all means a normal start and yields null; a nonce without a
        // version, or a cleanup path alone, is rejected.
        if (expectedVersion is null && nonce is null && cleanupPath is null) return null;
        if (expectedVersion is null || nonce is null)
            throw new InvalidOperationException("Неполные параметры update handshake.");
        ValidateNonce(nonce);
        EnsureHandshakeDirectory();

        // Only the stable EXE may answer a handshake, so a launcher started from any other path
        // cannot confirm an update.
        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath) ||
            !string.Equals(
                Path.GetFullPath(executablePath),
                Path.GetFullPath(LauncherInstallation.StableExecutablePath),
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "Update handshake разрешён только стабильному EXE Launcher.");

        var info = FileVersionInfo.GetVersionInfo(executablePath);
        // The product name must match and the file version must equal the expected one in major,
        // minor and build.
        if (!string.Equals(info.ProductName, "ObdaZo.Launcher", StringComparison.OrdinalIgnoreCase) ||
            !VersionsEqual(info.FileVersion, expectedVersion))
            throw new InvalidOperationException(
                "Update handshake не совпадает с версией stable EXE.");
        if (cleanupPath is not null)
            GeneratedUpdateArtifactCleanup.ValidateBootstrapPath(cleanupPath);

        var descriptor = new LauncherUpdateHandshakeDescriptor(
            nonce,
            expectedVersion,
            BuildReadyPath(nonce),
            BuildAbortEventName(nonce));
        // A ready file that already exists for this nonce means the handshake was already
        // answered, so it is not answered again.
        if (File.Exists(descriptor.ReadyPath))
            throw new IOException("Update handshake nonce уже использован.");

        return new(descriptor, cleanupPath);
    }

    public static async Task WaitForReadyAsync(
        LauncherUpdateHandshakeDescriptor descriptor,
        Process process,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // The descriptor is checked before use so its paths and event name are the ones its nonce
        // yields.
        ValidateDescriptor(descriptor);
        var deadline = DateTime.UtcNow + timeout;
        var expected = descriptor.ReadyContent(process.Id);
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            // A child that exits before writing the file fails the wait at once, with its exit
            // code, instead of running out the timeout.
            if (process.HasExited)
                throw new InvalidOperationException(
                    $"Новая версия Launcher завершилась до ready handshake (код {process.ExitCode}).");
            if (File.Exists(descriptor.ReadyPath))
            {
                // The handshake folder is checked again for links before the file inside it is
                // trusted.
                EnsureHandshakeDirectory();
                var info = new FileInfo(descriptor.ReadyPath);
                // An empty regular file is one the child has created but not yet written, so it is
                // polled again.
                if ((info.Attributes & FileAttributes.ReparsePoint) == 0 && info.Length == 0)
                {
                    await Task.Delay(100, ct);
                    continue;
                }
                // Отсекаем ссылку или файл неожиданного размера до чтения.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0 ||
                    info.Length is < 1 or > 256)
                    throw new InvalidDataException("Некорректный update handshake.");
                // The content must equal the expected string exactly. An IOException here before
                // the deadline, from a file still being written, is retried after the usual delay;
                // after the deadline it propagates.
                try
                {
                    using var stream = new FileStream(
                        descriptor.ReadyPath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read);
                    using var reader = new StreamReader(
                        stream,
                        System.Text.Encoding.UTF8,
                        false,
                        256,
                        leaveOpen: true);
                    var content = await reader.ReadToEndAsync(ct);
                    if (!string.Equals(content, expected, StringComparison.Ordinal))
                        throw new InvalidDataException(
                            "Update handshake не совпадает с запущенным процессом.");
                    return;
                }
                catch (IOException) when (DateTime.UtcNow < deadline)
                {
                    // child мог перезаписать/открыть файл в окне между exists и read.
                }
            }
            // Each pass waits 100 ms; the loop ends at the deadline with TimeoutException.
            await Task.Delay(100, ct);
        }
        throw new TimeoutException("Новая версия Launcher не подтвердила готовность за отведённое время.");
    }

    public static EventWaitHandle CreateAbortEvent(LauncherUpdateHandshakeDescriptor descriptor)
    {
        ValidateDescriptor(descriptor);
        return new(false, EventResetMode.AutoReset, descriptor.AbortEventName);
    }

    /// <summary>
    /// Best effort: IO and access errors are ignored and a link is never deleted, but an invalid
    /// descriptor still throws.
    /// </summary>
    public static void DeleteReadyFile(LauncherUpdateHandshakeDescriptor descriptor)
    {
        try
        {
            ValidateDescriptor(descriptor);
            EnsureHandshakeDirectory();
            if (File.Exists(descriptor.ReadyPath) &&
                (File.GetAttributes(descriptor.ReadyPath) & FileAttributes.ReparsePoint) == 0)
                File.Delete(descriptor.ReadyPath);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Every ready file lives in this folder, so it is created on demand and refused if it is a
    /// link.
    /// </summary>
    public static void EnsureHandshakeDirectory()
    {
        var updates = GeneratedUpdateArtifactCleanup.EnsureUpdateRoot();
        var directory = Path.Combine(updates, "handshake");
        Directory.CreateDirectory(directory);
        RejectReparseDirectory(directory);
    }

    private static string BuildReadyPath(string nonce)
        => Path.Combine(LauncherStoragePath.Current, "updates", "handshake", nonce + ".ready");

    private static string BuildAbortEventName(string nonce)
        => @"Local\ObdaZo.PlayerLauncher.UpdateAbort." + nonce;

    /// <summary>
    /// The descriptor is rejected unless its ready path, compared as a full path ignoring case, and
    /// its event name, compared exactly, equal those rebuilt from its nonce, and its version
    /// parses.
    /// </summary>
    private static void ValidateDescriptor(LauncherUpdateHandshakeDescriptor descriptor)
    {
        ValidateNonce(descriptor.Nonce);
        if (!Version.TryParse(descriptor.Version, out _) ||
            !string.Equals(
                Path.GetFullPath(descriptor.ReadyPath),
                Path.GetFullPath(BuildReadyPath(descriptor.Nonce)),
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(
                descriptor.AbortEventName,
                BuildAbortEventName(descriptor.Nonce),
                StringComparison.Ordinal))
            throw new InvalidOperationException("Некорректный update handshake descriptor.");
    }

    private static void ValidateNonce(string nonce)
    {
        // Exactly 64 characters, each a hex digit of either case.
        if (nonce.Length != 64 || !nonce.All(Uri.IsHexDigit))
            throw new InvalidOperationException("Некорректный update handshake nonce.");
    }

    private static void RejectReparseDirectory(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("Приватная папка update handshake не может быть ссылкой.");
    }

    /// <summary>
    /// Both versions must parse and match in major, minor and build. The build is compared as
    /// parsed, so "1.2" (build -1) does not equal "1.2.0".
    /// </summary>
    private static bool VersionsEqual(string? left, string right)
        => Version.TryParse(left, out var leftVersion) &&
           Version.TryParse(right, out var rightVersion) &&
           leftVersion.Major == rightVersion.Major &&
           leftVersion.Minor == rightVersion.Minor &&
           leftVersion.Build == rightVersion.Build;

    /// <summary>
    /// Returns the text after the prefix, for example "1.2.3" from "--update-complete=1.2.3". The
    /// same prefix given twice, or given with a blank value, throws.
    /// </summary>
    private static string? SingleValue(IEnumerable<string> arguments, string prefix)
    {
        var values = arguments
            .Where(x => x.StartsWith(prefix, StringComparison.Ordinal))
            .Select(x => x[prefix.Length..])
            .ToArray();
        if (values.Length > 1)
            throw new InvalidOperationException("Повторные параметры update handshake.");
        if (values.Length == 0) return null;
        if (string.IsNullOrWhiteSpace(values[0]))
            throw new InvalidOperationException("Пустой параметр update handshake.");
        return values[0];
    }
}

internal static class LauncherRelaunchGuard
{
    /// <summary>
    /// Starts the new launcher and waits for its ready handshake. On any failure, including
    /// cancellation, it aborts a still-running child, waits up to abortTimeout for it to exit, and
    /// restores the rollback copy if one exists and passes rollbackValidator, then rethrows the
    /// original exception.
    /// </summary>
    public static async Task EnsureReadyOrRollbackAsync(
        string targetPath,
        string? rollbackPath,
        LauncherUpdateHandshakeDescriptor handshake,
        Func<Process?> start,
        Func<string, bool> rollbackValidator,
        TimeSpan readyTimeout,
        TimeSpan abortTimeout,
        CancellationToken ct)
    {
        // The event is opened before the child starts, so the parent already holds the event it
        // may need to signal.
        using var abortEvent = LauncherUpdateHandshakeProtocol.CreateAbortEvent(handshake);
        Process? process = null;
        try
        {
            process = start()
                ?? throw new InvalidOperationException(
                    "Launcher обновлён, но его повторный запуск не удался.");
            await LauncherUpdateHandshakeProtocol.WaitForReadyAsync(
                handshake,
                process,
                readyTimeout,
                ct);
        }
        catch
        {
            // Only a child that is still running is signalled; one that already exited no longer
            // holds the EXE.
            if (process is not null && !process.HasExited)
            {
                abortEvent.Set();
                using var timeout = new CancellationTokenSource(abortTimeout);
                try
                {
                    await process.WaitForExitAsync(timeout.Token);
                }
                catch (OperationCanceledException)
                {
                    // Новая версия может зависнуть и не ответить на abort;
                    // пока она удерживает EXE, rollback невозможен.
                    throw new TimeoutException(
                        "Новая версия не ответила на abort handshake; rollback нельзя выполнить, пока процесс удерживает EXE.");
                }
            }
            // With no rollback path or no file there, nothing is restored. A copy that fails
            // validation throws InvalidDataException instead of the original error.
            if (rollbackPath is not null && File.Exists(rollbackPath))
            {
                if (!rollbackValidator(rollbackPath))
                    throw new InvalidDataException(
                        "Rollback Launcher не прошёл проверку и не будет запущен.");
                AtomicLauncherFile.RestoreRollback(rollbackPath, targetPath);
            }
            // Rethrows the original failure after cleanup, keeping its stack.
            throw;
        }
        finally
        {
            process?.Dispose();
            // The ready file is deleted on success and on failure alike, so no file for this nonce
            // is left behind.
            LauncherUpdateHandshakeProtocol.DeleteReadyFile(handshake);
        }
    }
}
