/*
 * Replaces the launcher executable with a newer, verified package in two processes. The running
 * launcher checks the package, copies its own executable into a bootstrap directory and starts
 * that copy with the update parameters as command-line switches. The copy parses and checks those
 * switches again, waits for the parent to exit and release the executable, and swaps the file in
 * through AtomicLauncherFile. It then relaunches the stable executable with a handshake nonce and
 * rethrows if the new launcher does not become ready. An update concurrency gate and a
 * single-instance mutex keep other launcher instances from running during the swap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ObdaZo.Launcher.Core;

namespace ObdaZo.Launcher.Infrastructure;

/// <summary>
/// Returned after a successful apply. RollbackPath is the copy of the executable that was replaced.
/// </summary>
public sealed record LauncherSelfUpdateResult(string InstalledVersion, string RollbackPath);

/// <summary>
/// Carries the values that StartBootstrapAsync writes as switches and ParseBootstrapArguments reads
/// back. SignatureThumbprint is empty when AllowUnsigned is set.
/// </summary>
public sealed record LauncherSelfUpdateCommand(int ParentProcessId, string PackagePath, string Version, long SizeBytes, string Sha256, string SignatureThumbprint, bool AllowUnsigned);

public static class LauncherSelfUpdater
{
    /// <summary>
    /// StartBootstrapAsync always passes this switch, and ParseBootstrapArguments requires it
    /// exactly once.
    /// </summary>
    public const string BootstrapSwitch = "--obdazo-apply-update";
    internal const string BootstrapPrefix = "ObdaZo.Launcher.UpdateBootstrap-";
    /// <summary>
    /// Held through LauncherSingleInstanceUpdateGate while the executable is swapped, so no
    /// launcher instance starts against a half-replaced file.
    /// </summary>
    private const string SingleInstanceMutexName = "ObdaZo.PlayerLauncher.SingleInstance";

    public static bool IsBootstrapInvocation(IEnumerable<string> arguments)
    {
        // The match is ordinal, so a switch that differs only in letter case does not select
        // bootstrap mode.
        return arguments.Any(x => string.Equals(x, BootstrapSwitch, StringComparison.Ordinal));
    }

    public static async Task StartBootstrapAsync(VerifiedUpdatePackage package, CancellationToken ct)
    {
        if (!package.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Self-update поддерживает только единый EXE Launcher.");
        string? current = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(current) || !File.Exists(current))
            throw new InvalidOperationException("Не удалось определить текущий EXE Launcher.");
        // The bootstrap later overwrites and relaunches StableExecutablePath. Starting an update
        // from any other copy would replace a file that is not the one running, so that case is
        // refused.
        if (!PathsEqual(current, LauncherInstallation.StableExecutablePath))
            throw new InvalidOperationException("Перезапустите Launcher из стабильной папки LocalAppData перед обновлением.");
        EnsurePackageInsideUpdateDirectory(package.Path, package.Release.Version);
        await UpdatePackageVerifier.VerifyFileAsync(package.Path, package.Release, package.SignaturePolicy, ct);
        ValidateLauncherBinary(package.Path, package.Release.Version);
        if (!Version.TryParse(FileVersionInfo.GetVersionInfo(current).FileVersion, out Version? currentVersion) ||
            !Version.TryParse(package.Release.Version, out Version? updateVersion) || updateVersion <= currentVersion)
            throw new InvalidOperationException("Пакет обновления не новее установленного Launcher.");

        string bootstrapDirectory = GeneratedUpdateArtifactCleanup.EnsureBootstrapDirectory();
        // The process id plus a GUID keeps names unique across concurrent attempts. The overwrite:
        // false setting makes a collision throw instead of replacing an existing file.
        string bootstrap = Path.Combine(
            bootstrapDirectory, $"{BootstrapPrefix}{Environment.ProcessId}-{Guid.NewGuid():N}.exe");
        File.Copy(current, bootstrap, overwrite: false);
        // The bootstrap copy is started only if it is byte-identical to the running executable.
        if (!HashesMatch(current, bootstrap))
            throw new IOException("Bootstrap-копия Launcher не прошла SHA-256 проверку.");
        GeneratedUpdateArtifactCleanup.ValidateBootstrapPath(bootstrap);

        var startInfo = new ProcessStartInfo(bootstrap)
        {
            UseShellExecute = true,
            WorkingDirectory = bootstrapDirectory
        };
        // These switches are the contract with ParseBootstrapArguments. Each one has the form
        // --name=value, except the two bare flags.
        startInfo.ArgumentList.Add(BootstrapSwitch);
        startInfo.ArgumentList.Add($"--parent-pid={Environment.ProcessId}");
        startInfo.ArgumentList.Add("--package=" + Path.GetFullPath(package.Path));
        startInfo.ArgumentList.Add("--version=" + package.Release.Version);
        startInfo.ArgumentList.Add($"--size={package.Release.SizeBytes}");
        startInfo.ArgumentList.Add("--sha256=" + package.Release.Sha256);
        // Exactly one of --allow-unsigned or --thumbprint is sent, which matches the pairing that
        // ValidateCommand enforces.
        if (package.SignaturePolicy == UpdateSignaturePolicy.AllowUnsignedWithExplicitConsent)
        {
            startInfo.ArgumentList.Add("--allow-unsigned");
        }
        else
        {
            startInfo.ArgumentList.Add("--thumbprint=" + package.Release.SignatureThumbprint);
        }
        // A null result from a shell-executed start counts as failure. On success the method
        // returns without waiting for the bootstrap.
        if (Process.Start(startInfo) is null)
            throw new InvalidOperationException("Не удалось запустить bootstrap обновления.");
    }

    /// <summary>
    /// Every argument other than the two flags must look like --name=value. For example,
    /// "--size=1024" has its separator at index 6 and yields name "size" and value "1024". Unknown
    /// names are stored and ignored, and any repeated name or flag throws.
    /// </summary>
    public static LauncherSelfUpdateCommand ParseBootstrapArguments(IEnumerable<string> arguments)
    {
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        bool allowUnsigned = false;
        bool mode = false;
        foreach (string arg in arguments)
        {
            if (string.Equals(arg, BootstrapSwitch, StringComparison.Ordinal))
            {
                if (mode) throw new InvalidOperationException("Повторный режим bootstrap.");
                mode = true;
                continue;
            }
            if (string.Equals(arg, "--allow-unsigned", StringComparison.Ordinal))
            {
                if (allowUnsigned) throw new InvalidOperationException("Повторное разрешение unsigned.");
                allowUnsigned = true;
                continue;
            }
            int separator = arg.IndexOf('=');
            // One check covers a missing '=' (index -1) and an empty name such as "--=x" (index
            // 2).
            if (separator <= 2 || !arg.StartsWith("--", StringComparison.Ordinal))
                throw new InvalidOperationException("Некорректные параметры bootstrap.");
            string name = arg.Substring(2, separator - 2);
            string value = arg.Substring(separator + 1);
            if (!values.TryAdd(name, value))
                throw new InvalidOperationException("Повторные параметры bootstrap.");
        }
        // Get throws for any required key that is missing or blank. parent-pid and size must also
        // parse as positive numbers.
        if (!mode || !int.TryParse(Get(values, "parent-pid"), out int parent) || parent <= 0 ||
            !long.TryParse(Get(values, "size"), out long size) || size <= 0)
            throw new InvalidOperationException("Неполные параметры bootstrap.");
        LauncherSelfUpdateCommand command = new(
            parent, Get(values, "package"), Get(values, "version"), size,
            Get(values, "sha256"),
            values.GetValueOrDefault("thumbprint") ?? string.Empty,
            allowUnsigned);
        ValidateCommand(command);
        return command;
    }

    public static async Task<LauncherSelfUpdateResult> ApplyBootstrapUpdateAsync(
        LauncherSelfUpdateCommand command, CancellationToken ct)
    {
        // The command is validated again because this public method can receive a command that did
        // not come from ParseBootstrapArguments.
        ValidateCommand(command);
        // The gate is held for the rest of the method and released on return or throw. Other
        // processes can wait on it through WaitForUpdateGateReleaseAsync.
        using var updateGate = await LauncherUpdateConcurrencyGate.AcquireForBootstrapAsync(
            TimeSpan.FromSeconds(5), ct);
        string target = LauncherInstallation.StableExecutablePath;
        // The order matters: the parent must exit and then release its file lock before the
        // package is verified and swapped in.
        await WaitForParentAsync(command.ParentProcessId, target, ct);
        await WaitForExclusiveAccessAsync(target, TimeSpan.FromSeconds(15), ct);
        // The release is rebuilt from the command values, so this process checks the package file
        // again against the size, hash and thumbprint it was given.
        UpdateRelease release = new(
            command.Version, "https://obdazo.ru/downloads/bootstrap-verified.exe",
            command.SizeBytes, command.Sha256, command.SignatureThumbprint, string.Empty, false, DateTime.UtcNow);
        UpdateSignaturePolicy policy = command.AllowUnsigned
            ? UpdateSignaturePolicy.AllowUnsignedWithExplicitConsent
            : UpdateSignaturePolicy.RequireAuthenticode;
        await UpdatePackageVerifier.VerifyFileAsync(command.PackagePath, release, policy, ct);
        ValidateLauncherBinary(command.PackagePath, command.Version);
        LauncherUpdateHandshakeDescriptor handshake;
        string? bootstrapPath;
        string? rollback;
        // The single-instance mutex is held only around the file swap.
        using (LauncherSingleInstanceUpdateLease updateInstance = LauncherSingleInstanceUpdateGate.Acquire(
            SingleInstanceMutexName, TimeSpan.FromSeconds(5), ct))
        {
            // The strict-upgrade check runs here and again through beforeCommit just before the
            // move, so a target that changed in between still blocks the swap.
            LauncherUpdatePolicy.EnsureStrictUpgradeTarget(target, command.Version);
            string rollbackDirectory = GeneratedUpdateArtifactCleanup.EnsureRollbackDirectory();
            handshake = LauncherUpdateHandshakeProtocol.CreateForBootstrap(command.Version);
            bootstrapPath = Environment.ProcessPath
                ?? throw new InvalidOperationException("Не удалось определить путь bootstrap Launcher.");
            GeneratedUpdateArtifactCleanup.ValidateBootstrapPath(bootstrapPath);
            // The validator requires the candidate copy to hash-match the package and to pass the
            // binary checks. The result is null when no target file existed.
            rollback = AtomicLauncherFile.Replace(
                command.PackagePath, target, rollbackDirectory,
                path =>
                {
                    if (!HashesMatch(command.PackagePath, path)) return false;
                    ValidateLauncherBinary(path, command.Version);
                    return true;
                },
                () => LauncherUpdatePolicy.EnsureStrictUpgradeTarget(target, command.Version));
            // The mutex is released explicitly before the relaunch so the new launcher can acquire
            // it.
            updateInstance.Release();
        }
        var startInfo = new ProcessStartInfo(target)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(target)!
        };
        // The new launcher receives the expected version, the nonce it must answer with, and the
        // bootstrap path it may delete once ready.
        startInfo.ArgumentList.Add("--update-complete=" + command.Version);
        startInfo.ArgumentList.Add("--update-handshake=" + handshake.Nonce);
        startInfo.ArgumentList.Add("--update-bootstrap-cleanup=" + bootstrapPath);
        try
        {
            // This call starts the target and waits for the handshake, using the 45-second and
            // 15-second timeouts, and receives the rollback path for the failure case.
            await LauncherRelaunchGuard.EnsureReadyOrRollbackAsync(
                target, rollback, handshake, () => Process.Start(startInfo),
                LauncherUpdatePolicy.IsLauncherBinary,
                TimeSpan.FromSeconds(45), TimeSpan.FromSeconds(15), ct);
        }
        catch
        {
            // On failure, if the target no longer carries the new version, the executable now in
            // place is started without update switches. The original exception is then rethrown
            // either way.
            if (rollback is not null && File.Exists(rollback) && File.Exists(target) &&
                !IsTargetVersion(target, command.Version))
            {
                Process.Start(new ProcessStartInfo(target)
                {
                    UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(target)!
                });
            }
            throw;
        }
        // Leftover files are cleaned up only after the relaunch succeeded, and cleanup errors
        // never fail the update.
        CleanupSuccessfulUpdateArtifacts(command.PackagePath, command.Version);
        return new(command.Version, rollback!);
    }

    public static LauncherApplicationHandshake? TryCreateApplicationHandshake(IEnumerable<string> arguments) =>
        LauncherUpdateHandshakeProtocol.CreateForApplication(arguments);

    public static Task CleanupBootstrapAfterReadyAsync(string? bootstrapPath, CancellationToken ct) =>
        GeneratedUpdateArtifactCleanup.CleanupBootstrapAfterDelayAsync(bootstrapPath, ct);

    public static Task WaitForUpdateGateReleaseAsync(TimeSpan timeout, CancellationToken ct) =>
        LauncherUpdateConcurrencyGate.WaitForReleaseAsync(timeout, ct);

    /// <summary>
    /// Rules enforced: the version must parse and be above 0.0, the size must be 1 to 536,870,912
    /// bytes, and the SHA-256 value must be exactly 64 hex digits. Non-hex characters are stripped
    /// from the thumbprint before counting, so separators such as colons or spaces are ignored.
    /// Unsigned mode needs zero remaining digits, and signed mode needs 40 or 64.
    /// </summary>
    private static void ValidateCommand(LauncherSelfUpdateCommand command)
    {
        EnsurePackageInsideUpdateDirectory(command.PackagePath, command.Version);
        if (!command.PackagePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Bootstrap принимает только EXE Launcher.");
        if (!Version.TryParse(command.Version, out Version? version) || version <= new Version(0, 0) ||
            command.SizeBytes is < 1 or > 512L * 1024 * 1024 ||
            command.Sha256.Length != 64 || !command.Sha256.All(Uri.IsHexDigit))
        {
            throw new InvalidOperationException("Некорректные параметры пакета bootstrap.");
        }
        string thumbprint = new(command.SignatureThumbprint.Where(Uri.IsHexDigit).ToArray());
        if (command.AllowUnsigned && thumbprint.Length != 0)
            throw new InvalidOperationException("Unsigned-режим не принимает thumbprint.");
        if (!command.AllowUnsigned && thumbprint.Length is not (40 or 64))
            throw new InvalidOperationException("Подписанный режим требует thumbprint.");
    }

    /// <summary>
    /// A process id that no longer exists, or whose main module is unavailable, counts as already
    /// exited. Access errors abort the update. The module path must equal the stable executable, so
    /// a reused id belonging to another program is never awaited.
    /// </summary>
    private static async Task WaitForParentAsync(
        int parentProcessId, string expectedPath, CancellationToken ct)
    {
        Process? parent;
        try { parent = Process.GetProcessById(parentProcessId); }
        catch (ArgumentException) { return; }
        using Process owned = parent;
        string? actual;
        try { actual = owned.MainModule?.FileName; }
        catch (InvalidOperationException) { return; }
        catch (System.ComponentModel.Win32Exception exception)
        { throw new InvalidOperationException("Не удалось проверить процесс Launcher, который должен завершиться.", exception); }
        if (string.IsNullOrWhiteSpace(actual) || !PathsEqual(actual, expectedPath))
            throw new InvalidOperationException("Bootstrap отказался ожидать посторонний процесс.");
        // The linked token adds a 30-second limit. Only that limit becomes a TimeoutException;
        // caller cancellation propagates unchanged.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try { await owned.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new TimeoutException("Launcher не завершился штатно за 30 секунд. Обновление не применено."); }
    }

    /// <summary>
    /// Opening with FileShare.None succeeds only when no other handle is open. Attempts repeat
    /// every 100 ms until the deadline, so a 15-second timeout allows roughly 150 tries. A missing
    /// file returns at once.
    /// </summary>
    private static async Task WaitForExclusiveAccessAsync(
        string path, TimeSpan timeout, CancellationToken ct)
    {
        if (!File.Exists(path)) return;
        DateTime deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using (new FileStream(
                    path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return;
            }
            catch (IOException) when (DateTime.UtcNow < deadline) { }
            catch (UnauthorizedAccessException) when (DateTime.UtcNow < deadline) { }
            catch (IOException) { throw new TimeoutException("EXE Launcher остаётся заблокированным. Обновление не применено."); }
            catch (UnauthorizedAccessException) { throw new TimeoutException("EXE Launcher остаётся заблокированным. Обновление не применено."); }
            await Task.Delay(100, ct);
        }
    }

    private static void ValidateLauncherBinary(string path, string expectedVersion)
    {
        using (FileStream header = File.OpenRead(path))
        {
            // The first two bytes must match the executable header that the error message names.
            if (header.ReadByte() != 0x4d || header.ReadByte() != 0x5a)
                throw new InvalidDataException("Пакет Launcher не является Windows EXE.");
        }
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
        if (!string.Equals(info.ProductName, "ObdaZo.Launcher", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Пакет не является ObdaZo Player Launcher.");
        if (!Version.TryParse(info.FileVersion, out Version? actual) ||
            !Version.TryParse(expectedVersion, out Version? expected) ||
            actual.Major != expected.Major || actual.Minor != expected.Minor || actual.Build != expected.Build)
            throw new InvalidDataException("Версия EXE не совпадает с manifest.");
    }

    private static void EnsurePackageInsideUpdateDirectory(string path, string version)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Путь пакета обновления не указан.");
        // A blank path throws first; otherwise the path must pass the package-path check for this
        // version.
        GeneratedUpdateArtifactCleanup.ValidatePackagePath(path, version, false);
    }

    /// <summary>
    /// This uses the same three-part comparison as ValidateLauncherBinary, but returns false
    /// instead of throwing when the file cannot be read.
    /// </summary>
    private static bool IsTargetVersion(string path, string expectedVersion)
    {
        try
        {
            return Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out Version? actual) &&
                   Version.TryParse(expectedVersion, out Version? expected) &&
                   actual.Major == expected.Major && actual.Minor == expected.Minor && actual.Build == expected.Build;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Each cleanup step has its own try block, so a failure deleting the package does not skip
    /// pruning rollbacks.
    /// </summary>
    private static void CleanupSuccessfulUpdateArtifacts(string packagePath, string version)
    {
        try { GeneratedUpdateArtifactCleanup.DeleteConsumedPackage(packagePath, version); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (InvalidOperationException) { }
        try { GeneratedUpdateArtifactCleanup.PruneRollbacks(2); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (InvalidOperationException) { }
    }

    private static string Get(IReadOnlyDictionary<string, string> values, string key)
    {
        if (!values.TryGetValue(key, out string? value) || string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException("Неполные параметры bootstrap.");
        return value;
    }

    /// <summary>
    /// Both paths are made absolute before the case-insensitive comparison, so relative and
    /// absolute forms of one file compare equal.
    /// </summary>
    internal static bool PathsEqual(string left, string right) =>
        string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);

    private static bool HashesMatch(string left, string right)
    {
        using FileStream a = File.OpenRead(left), b = File.OpenRead(right);
        // Both files are hashed in full, and the two 32-byte digests are compared with
        // FixedTimeEquals.
        return CryptographicOperations.FixedTimeEquals(
            SHA256.HashData(a), SHA256.HashData(b));
    }
}

/// <summary>
/// Swaps a launcher executable in place and keeps a verified rollback copy of the previous file.
/// </summary>
internal static class AtomicLauncherFile
{
    /// <summary>
    /// Steps: copy the package to a candidate next to the target and validate it, then copy and
    /// hash-check the current target into the rollback directory. Next it runs beforeCommit, moves
    /// the candidate over the target and validates the installed file. A failure after the move
    /// restores the rollback, or deletes the new file when no target existed.
    /// </summary>
    public static string? Replace(
        string packagePath, string targetPath, string rollbackDirectory,
        Func<string, bool> validator, Action? beforeCommit = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        Directory.CreateDirectory(rollbackDirectory);
        // The GUID suffixes keep the temporary names unique, and the candidate sits in the
        // target's own directory.
        string candidate = targetPath + ".new-" + Guid.NewGuid().ToString("N");
        string restore = targetPath + ".restore-" + Guid.NewGuid().ToString("N");
        bool hadTarget = File.Exists(targetPath);
        string? rollback = null;
        bool committed = false;
        try
        {
            File.Copy(packagePath, candidate, overwrite: false);
            if (!validator(candidate)) throw new InvalidDataException("Новая копия Launcher не прошла проверку.");
            if (hadTarget)
            {
                string safe = new((FileVersionInfo.GetVersionInfo(targetPath).FileVersion ?? "unknown").Where(c => char.IsLetterOrDigit(c) || c is '-' or '.').ToArray());
                rollback = Path.Combine(rollbackDirectory, $"ObdaZo.Launcher-{safe}-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.exe");
                File.Copy(targetPath, rollback, overwrite: false);
                // The rollback copy must match the original before the original is overwritten.
                if (!FilesMatch(targetPath, rollback)) throw new IOException("Rollback-копия Launcher не совпадает с исходным EXE.");
                beforeCommit?.Invoke();
                File.Move(candidate, targetPath, overwrite: true);
            }
            else
            {
                beforeCommit?.Invoke();
                File.Move(candidate, targetPath);
            }
            // This flag is set right after the move, so the catch block restores or deletes only
            // when the target was actually changed.
            committed = true;
            if (!validator(targetPath)) throw new InvalidDataException("Установленная копия Launcher не прошла повторную проверку.");
            return rollback;
        }
        catch
        {
            // The restore goes through a temporary copy, so the rollback file itself stays in
            // place for later use.
            if (committed && hadTarget && rollback is not null && File.Exists(rollback))
            {
                File.Copy(rollback, restore, overwrite: false);
                if (File.Exists(targetPath)) File.Move(restore, targetPath, true);
                else File.Move(restore, targetPath);
            }
            else if (committed && !hadTarget && File.Exists(targetPath))
            {
                File.Delete(targetPath);
            }
            throw;
        }
        finally
        {
            // The temporary files are removed on every exit; after a successful move the candidate
            // name no longer exists.
            TryDelete(candidate);
            TryDelete(restore);
        }
    }

    /// <summary>
    /// The rollback file is copied rather than moved, so it survives the restore.
    /// </summary>
    public static void RestoreRollback(string rollbackPath, string targetPath)
    {
        if (!File.Exists(rollbackPath)) throw new FileNotFoundException("Rollback Launcher не найден.", rollbackPath);
        string restore = targetPath + ".restore-" + Guid.NewGuid().ToString("N");
        File.Copy(rollbackPath, restore, overwrite: false);
        try
        {
            if (File.Exists(targetPath)) File.Move(restore, targetPath, true);
            else File.Move(restore, targetPath);
        }
        finally
        {
            TryDelete(restore);
        }
    }

    private static bool FilesMatch(string left, string right)
    {
        using FileStream a = File.OpenRead(left), b = File.OpenRead(right);
        return CryptographicOperations.FixedTimeEquals(SHA256.HashData(a), SHA256.HashData(b));
    }

    /// <summary>
    /// Deletion failures are swallowed so that cleanup never masks the exception already
    /// propagating.
    /// </summary>
    internal static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
