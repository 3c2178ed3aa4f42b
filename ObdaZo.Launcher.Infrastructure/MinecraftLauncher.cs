/*
 * Finds, checks and starts Minecraft for Windows or Minecraft Preview through the Windows
 * registry, the running process list and shell-opened URIs, and opens Microsoft Store pages.
 * Whether the game is installed comes from a protocol key under HKCR. Its version and install
 * folders come from per-user AppModel package keys, filtered by a package prefix that
 * LauncherValidation picks for the server. LaunchAsync checks the install first, then the Gaming
 * Services keys, and only then starts URIs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using ObdaZo.Launcher.Core;

namespace ObdaZo.Launcher.Infrastructure;

public sealed class MinecraftLauncher : IMinecraftLauncher
{
    public const string GamingServicesStoreUri = "ms-windows-store://pdp/?ProductId=9MWPM2CQNLHN";
    public const string PreviewStoreUri = "ms-windows-store://pdp/?ProductId=9P5X4QVLC2XR";
    public const string StoreUpdatesUri = "ms-windows-store://downloadsandupdates";
    /// <summary>
    /// Returns null only when both flags are true; any missing part yields one message telling the
    /// user to install Gaming Services from the Store and restart Windows.
    /// </summary>
    public static string? GamingServicesProblem(bool gamingServicesPresent, bool gamingServicesNetPresent)
        => gamingServicesPresent && gamingServicesNetPresent
            ? null
            : "Microsoft Gaming Services не установлен или повреждён (0x80070424). Откройте Microsoft Store, установите Gaming Services и перезапустите Windows.";
    /// <summary>
    /// Ready only when both service keys exist under HKLM; nothing checks whether the services are
    /// running.
    /// </summary>
    public bool GamingServicesReady()
    {
        using var ugs = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\GamingServices");
        using var net = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\GamingServicesNet");
        return ugs is not null && net is not null;
    }
    private void EnsureGamingServices()
    {
        var ready = GamingServicesReady();
        // The one combined result fills both flags, so a missing key of either service gives the
        // same error.
        var problem = GamingServicesProblem(ready, ready);
        if (problem is not null) throw new InvalidOperationException(problem);
    }
    /// <summary>
    /// Only a preview server gets the Preview product page; null or a non-preview server gets the
    /// downloads and updates page.
    /// </summary>
    public static string UpdateStoreUri(GameServer? server = null) => server?.IsPreview == true ? PreviewStoreUri : StoreUpdatesUri;
    public void OpenGamingServicesStore() => OpenStoreUri(GamingServicesStoreUri);
    public void OpenUpdateStore(GameServer? server = null) => OpenStoreUri(UpdateStoreUri(server));
    public bool IsInstalled(GameServer? server = null)
    {
        // Installed means only that the protocol key for this server exists; the package folder is
        // not checked.
        using var root = Registry.ClassesRoot.OpenSubKey(LauncherValidation.MinecraftProtocol(server));
        return root is not null;
    }
    public string? InstalledVersion(GameServer? server = null)
    {
        using var packages = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages");
        if (packages is null) return null;

        var prefix = LauncherValidation.MinecraftPackagePrefix(server);
        // When several versions are registered, the highest version number wins; names whose
        // version does not parse come last, in descending ordinal order.
        var name = packages.GetSubKeyNames()
            .Where(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => Version.TryParse(x.Split('_').ElementAtOrDefault(1), out var parsed) ? parsed : null)
            .ThenByDescending(x => x, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        // Null when no package key matches the prefix.
        if (string.IsNullOrWhiteSpace(name)) return null;

        // Package name: Microsoft.MinecraftUWP_ver_architecture__publisher.
        var parts = name.Split('_', StringSplitOptions.None);
        // The second underscore field is the version, turned into the game's display form by
        // NormalizeVersion.
        return parts.Length >= 2 ? NormalizeVersion(parts[1]) : null;
    }

    public bool IsRunning(GameServer? server = null)
    {
        var roots = GetPackageRoots(server).ToArray();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // Processes that exit or refuse access to MainModule throw one of the caught
                // exceptions and are skipped.
                try
                {
                    if (!LauncherValidation.IsMinecraftGameProcessName(process.ProcessName)) continue;
                    var executablePath = process.MainModule?.FileName;
                    // Appending a separator keeps a sibling folder that shares a root's name as a
                    // prefix from matching; LauncherValidation's path test is the fallback.
                    if (roots.Any(root => executablePath is not null && executablePath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        || LauncherValidation.IsMinecraftPackagePath(server, executablePath)) return true;
                }
                catch (InvalidOperationException) { continue; }
                catch (Win32Exception) { continue; }
                catch (NotSupportedException) { continue; }
            }
        }
        return false;
    }

    public async Task LaunchAsync(GameServer server, CancellationToken ct)
    {
        // Cancellation is checked before any registry or shell work.
        ct.ThrowIfCancellationRequested();
        if (!IsInstalled(server))
            throw new InvalidOperationException((server?.IsPreview ?? false ? "Minecraft Preview" : "Minecraft for Windows") + " не найден. Установите его через Microsoft Store.");
        EnsureGamingServices();
        if (server is null)
        {
            Process.Start(new ProcessStartInfo(LauncherValidation.MinecraftOpenUri(null)) { UseShellExecute = true });
            return;
        }

        // The add-server URI goes first, and the game gets 900 ms before the connect URI.
        // Cancelling during the delay throws, so the second URI is never started.
        Process.Start(new ProcessStartInfo(LauncherValidation.MinecraftAddServerUri(server)) { UseShellExecute = true });
        await Task.Delay(TimeSpan.FromMilliseconds(900), ct);
        Process.Start(new ProcessStartInfo(LauncherValidation.MinecraftUri(server)) { UseShellExecute = true });
    }

    private static void OpenStoreUri(string uri) => Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });

    private static string NormalizeVersion(string value)
    {
        if (!Version.TryParse(value, out var version)) return value;
        var build = version.Build < 0 ? 0 : version.Build;
        var major = build >= 100 ? build / 100 : build;
        var minor = build >= 100 ? build % 100 : Math.Max(0, version.Revision);
        return minor <= 0 ? $"{version.Major}.{version.Minor}.{major}" : $"{version.Major}.{version.Minor}.{major}.{minor}";
    }

    /// <summary>
    /// This is a lazy iterator: the registry key stays open until enumeration ends, which is why
    /// IsRunning copies the result to an array first. Trailing separators are trimmed so that
    /// IsRunning can append exactly one.
    /// </summary>
    private static IEnumerable<string> GetPackageRoots(GameServer? server)
    {
        using var packages = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages");
        if (packages is null) yield break;
        var prefix = LauncherValidation.MinecraftPackagePrefix(server);
        foreach (var name in packages.GetSubKeyNames().Where(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
        {
            using var package = packages.OpenSubKey(name);
            // Packages without a non-blank string PackageRootFolder value are skipped.
            if (package?.GetValue("PackageRootFolder") is not string root || string.IsNullOrWhiteSpace(root)) continue;
            yield return root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
