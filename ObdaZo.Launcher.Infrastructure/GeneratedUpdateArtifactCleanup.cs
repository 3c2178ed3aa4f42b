namespace ObdaZo.Launcher.Infrastructure;

/// <summary>
/// Owns the folders under the private update root: downloaded packages, bootstrap copies and
/// rollback EXEs. Every path handed in is checked to lie directly in its folder before use.
/// </summary>
internal static class GeneratedUpdateArtifactCleanup
{
    private const string PackagesFolder = "packages";
    private const string BootstrapFolder = "bootstrap";
    private const string RollbackFolder = "rollback";

    private static string UpdateRoot => Path.Combine(LauncherStoragePath.Current, "updates");

    public static string EnsureUpdateRoot() => EnsureDirectory(UpdateRoot);

    public static string EnsureBootstrapDirectory() => EnsureDirectory(Path.Combine(EnsureUpdateRoot(), BootstrapFolder));

    public static string EnsureRollbackDirectory() => EnsureDirectory(Path.Combine(EnsureUpdateRoot(), RollbackFolder));

    /// <summary>
    /// The path a downloaded package of this version is stored under, with its folder created.
    /// </summary>
    public static string EnsurePackagePath(string version)
        => Path.Combine(EnsureDirectory(Path.Combine(EnsureUpdateRoot(), PackagesFolder)), PackageFileName(version));

    public static void ValidatePackagePath(string path, string version, bool allowMissing)
        => ValidateFile(path, Path.Combine(UpdateRoot, PackagesFolder), name => name == PackageFileName(version), allowMissing,
            "Пакет обновления находится вне папки обновлений Launcher.");

    public static void ValidateBootstrapPath(string path)
        => ValidateFile(path, Path.Combine(UpdateRoot, BootstrapFolder),
            name => name.StartsWith(LauncherSelfUpdater.BootstrapPrefix, StringComparison.Ordinal) &&
                    name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase),
            false, "Bootstrap обновления находится вне папки обновлений Launcher.");

    public static void DeleteConsumedPackage(string path, string version)
    {
        ValidatePackagePath(path, version, true);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Keeps the `keep` newest rollback EXEs by write time and deletes the rest.
    /// </summary>
    public static void PruneRollbacks(int keep)
    {
        var stale = new DirectoryInfo(EnsureRollbackDirectory()).GetFiles("*.exe")
            .Where(file => (file.Attributes & FileAttributes.ReparsePoint) == 0)
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .Skip(Math.Max(0, keep));
        foreach (var file in stale) file.Delete();
    }

    /// <summary>
    /// The bootstrap that started this launcher may still be exiting, so its file stays locked for
    /// a moment; deletion is retried for about 30 seconds.
    /// </summary>
    public static async Task CleanupBootstrapAfterDelayAsync(string? path, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        ValidateBootstrapPath(path);
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                File.Delete(path);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && DateTime.UtcNow < deadline)
            {
                await Task.Delay(500, ct);
            }
        }
    }

    private static string PackageFileName(string version) => $"ObdaZo.Launcher-{version}.exe";

    private static string EnsureDirectory(string path)
    {
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(fullPath);
        if ((File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("Папка обновлений Launcher не может быть ссылкой.");
        return fullPath;
    }

    private static void ValidateFile(string path, string directory, Func<string, bool> nameMatches, bool allowMissing, string message)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException(message);
        var fullPath = Path.GetFullPath(path);
        if (!string.Equals(Path.GetDirectoryName(fullPath), Path.GetFullPath(directory), StringComparison.OrdinalIgnoreCase) ||
            !nameMatches(Path.GetFileName(fullPath)))
            throw new InvalidOperationException(message);
        if (!File.Exists(fullPath))
        {
            if (allowMissing) return;
            throw new InvalidOperationException("Файл обновления Launcher не найден.");
        }
        if ((File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("Файл обновления Launcher не может быть ссылкой.");
    }
}
