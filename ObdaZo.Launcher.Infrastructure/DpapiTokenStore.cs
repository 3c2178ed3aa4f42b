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

    public void Save(string token)
        => AtomicFileWriter.Write(_path, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser));

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}
