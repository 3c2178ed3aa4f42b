/*
 * Decides whether a file is a launcher binary and whether an update strictly raises the installed
 * version. EnsureStrictUpgradeTarget requires an existing stable EXE that is not a link and passes
 * its product name and file version to EnsureStrictUpgrade, which rejects another product,
 * versions that fail to parse and any requested version not above the installed one.
 * IsLauncherBinary answers the identity question as a boolean and turns IO and access errors into
 * false.
 */
using System.Diagnostics;
using System.IO;

namespace ObdaZo.Launcher.Infrastructure;

internal static class LauncherUpdatePolicy
{
    /// <summary>
    /// Обновление Launcher никогда не является установкой: target EXE должен
    /// существовать, быть branded EXE Launcher и иметь строго более высокую версию.
    /// </summary>
    public static void EnsureStrictUpgradeTarget(string targetPath, string requestedVersion)
    {
        if (!File.Exists(targetPath))
            throw new InvalidOperationException(
                "Стабильный EXE Launcher не найден; self-update не может выполнять первичную установку.");
        if ((File.GetAttributes(targetPath) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("Стабильный EXE Launcher не может быть ссылкой.");

        var installed = FileVersionInfo.GetVersionInfo(targetPath);
        EnsureStrictUpgrade(
            installed.ProductName,
            installed.FileVersion,
            requestedVersion);
    }

    public static void EnsureStrictUpgrade(
        string? productName,
        string? installedVersion,
        string requestedVersion)
    {
        if (!string.Equals(productName, "ObdaZo.Launcher", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Целевой EXE не является ObdaZo Player Launcher.");
        if (!Version.TryParse(installedVersion, out var installed) ||
            !Version.TryParse(requestedVersion, out var requested))
            throw new InvalidDataException("Не удалось проверить версии Launcher.");
        if (Normalize(requested) <= Normalize(installed))
            throw new InvalidOperationException(
                $"Stale update отклонён: версия {requestedVersion} не новее установленной {installedVersion}.");
    }

    public static bool IsLauncherBinary(string path)
    {
        try
        {
            if (!File.Exists(path) ||
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }
            using (var stream = File.OpenRead(path))
            {
                // The first two bytes must match the expected signature before the version
                // resource is read; the stream is closed before that read.
                if (stream.ReadByte() != 0x4D || stream.ReadByte() != 0x5A)
                    return false;
            }
            var info = FileVersionInfo.GetVersionInfo(path);
            return string.Equals(
                       info.ProductName,
                       "ObdaZo.Launcher",
                       StringComparison.OrdinalIgnoreCase) &&
                   Version.TryParse(info.FileVersion, out _);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Missing build or revision parts, which parse as -1, become 0.
    /// </summary>
    private static Version Normalize(Version value)
        => new(value.Major, value.Minor, Math.Max(0, value.Build), Math.Max(0, value.Revision));
}
