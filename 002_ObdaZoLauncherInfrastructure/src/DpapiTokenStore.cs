using System.Security.Cryptography;
using System.Text;
using ObdaZo.Launcher.Core;

namespace ObdaZo.Launcher.Infrastructure;

/// <summary>
/// Keeps the session token in session.bin, protected with DPAPI for the current Windows user, so
/// another account or machine cannot read it.
/// </summary>
public sealed class DpapiTokenStore : ITokenStore
{
    private static readonly byte[] Entropy = "ObdaZo.PlayerLauncher.Session"u8.ToArray();
    private readonly string _path = Path.Combine(LauncherStoragePath.Current, "session.bin");

    /// <summary>
    /// A missing file, or one this user cannot unprotect, reads as no token.
    /// </summary>
    public string? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes a sibling temp file and moves it over the old one, as LauncherSnapshotCache does.
    /// </summary>
    public void Save(string token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        try
        {
            File.WriteAllBytes(temp, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser));
            File.Move(temp, _path, true);
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}
