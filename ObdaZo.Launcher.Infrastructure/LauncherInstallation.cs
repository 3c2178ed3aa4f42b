using System.ComponentModel;
using System.Diagnostics;

namespace ObdaZo.Launcher.Infrastructure;

/// <summary>
/// The launcher runs from one stable EXE in its storage folder; self-update, the handshake and the
/// startup and link registrations all point there.
/// </summary>
public static class LauncherInstallation
{
    public static string StableExecutablePath { get; } = Path.Combine(LauncherStoragePath.Current, "app", "ObdaZo.Launcher.exe");

    /// <summary>
    /// Asks every other launcher running from the stable path with an older file version to close,
    /// and waits briefly for each.
    /// </summary>
    public static void RequestOlderStableInstanceExit(Version current)
    {
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(StableExecutablePath)))
        {
            using (process)
            {
                try
                {
                    if (process.Id == Environment.ProcessId) continue;
                    var path = process.MainModule?.FileName;
                    if (path is null || !LauncherSelfUpdater.PathsEqual(path, StableExecutablePath)) continue;
                    if (ReadVersion(path) is { } running && running >= current) continue;
                    if (process.CloseMainWindow()) process.WaitForExit(TimeSpan.FromSeconds(5));
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException) { }
            }
        }
    }

    /// <summary>
    /// Returns true when this process has installed or found the stable EXE and started it with the
    /// same arguments, so the caller should exit. A packaged process, a build that is not one
    /// single-file EXE (its assemblies have a Location), one already running from the stable path,
    /// and a copy blocked by a locked file go on from where they are.
    /// </summary>
    public static bool InstallAndRelaunchIfNeeded(string[] args)
    {
        if (LauncherStoragePath.PackageFamilyName is not null) return false;
        if (!string.IsNullOrEmpty(typeof(LauncherInstallation).Assembly.Location)) return false;
        var current = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(current) || !File.Exists(current) || LauncherSelfUpdater.PathsEqual(current, StableExecutablePath)) return false;
        if (!File.Exists(StableExecutablePath) || ReadVersion(StableExecutablePath) is not { } stable || stable < (ReadVersion(current) ?? new Version(0, 0)))
        {
            var temp = StableExecutablePath + ".install-" + Guid.NewGuid().ToString("N");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StableExecutablePath)!);
                File.Copy(current, temp, overwrite: false);
                File.Move(temp, StableExecutablePath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
            finally
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { }
            }
        }
        var startInfo = new ProcessStartInfo(StableExecutablePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(StableExecutablePath)!
        };
        foreach (var argument in args) startInfo.ArgumentList.Add(argument);
        using var started = Process.Start(startInfo);
        return started is not null;
    }

    private static Version? ReadVersion(string path)
        => Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out var version) ? version : null;
}
