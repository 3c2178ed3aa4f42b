/*
 * Computes the launcher's storage root once per process from the local application data folder
 * and, when the process runs inside a package, its package family name; the choice of folder
 * itself is left to LauncherStorageRules.Resolve.
 */
using System.Runtime.InteropServices;
using System.Text;
using ObdaZo.Launcher.Core;

namespace ObdaZo.Launcher.Infrastructure;

public static class LauncherStoragePath
{
    private const int ErrorInsufficientBuffer = 122;
    private const int AppModelErrorNoPackage = 15700;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFamilyName(
        ref uint packageFamilyNameLength,
        StringBuilder? packageFamilyName);

    private static string? ReadPackageFamilyName()
    {
        var length = 0u;
        var code = GetCurrentPackageFamilyName(ref length, null);
        if (code == AppModelErrorNoPackage) return null;
        // The first call passes no buffer and only learns the needed length; any other code, or a
        // length of 0 or above 256, yields no name.
        if (code != ErrorInsufficientBuffer || length is 0 or > 256) return null;
        var value = new StringBuilder(checked((int)length));
        code = GetCurrentPackageFamilyName(ref length, value);
        return code == 0 && value.Length > 0 ? value.ToString() : null;
    }

    /// <summary>
    /// Declared before Current because static initializers run in textual order and Current reads
    /// this value.
    /// </summary>
    public static string? PackageFamilyName { get; } = ReadPackageFamilyName();

    public static string Current { get; } =
        LauncherStorageRules.Resolve(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            PackageFamilyName);
}
