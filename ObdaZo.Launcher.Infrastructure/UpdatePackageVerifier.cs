using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ObdaZo.Launcher.Core;

namespace ObdaZo.Launcher.Infrastructure;

public enum UpdateSignaturePolicy
{
    RequireAuthenticode,
    AllowUnsignedWithExplicitConsent
}

/// <summary>
/// A downloaded package that passed UpdatePackageVerifier under the given policy.
/// </summary>
public sealed record VerifiedUpdatePackage(string Path, UpdateRelease Release, UpdateSignaturePolicy SignaturePolicy);

/// <summary>
/// Checks a package file against its release: size, SHA-256 and, when required, the Authenticode
/// signature and signer thumbprint.
/// </summary>
internal static class UpdatePackageVerifier
{
    public static async Task VerifyFileAsync(string path, UpdateRelease release, UpdateSignaturePolicy policy, CancellationToken ct)
    {
        var file = new FileInfo(path);
        if (!file.Exists) throw new InvalidDataException("Пакет обновления не найден.");
        if ((file.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Пакет обновления не может быть ссылкой.");
        if (file.Length != release.SizeBytes) throw new InvalidDataException("Размер пакета обновления не совпадает с manifest.");
        byte[] hash;
        await using (var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
            hash = await SHA256.HashDataAsync(stream, ct);
        if (!string.Equals(Convert.ToHexString(hash), release.Sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("SHA-256 пакета обновления не совпадает с manifest.");
        if (policy == UpdateSignaturePolicy.AllowUnsignedWithExplicitConsent) return;

        if (!AuthenticodeVerifier.IsTrusted(file.FullName))
            throw new InvalidDataException("Пакет обновления не подписан доверенной подписью Authenticode.");
        // The thumbprint is read as ValidateCommand reads it: hex digits only, 40 for SHA-1 and 64
        // for the SHA-256 certificate hash.
        var expected = new string((release.SignatureThumbprint ?? string.Empty).Where(Uri.IsHexDigit).ToArray());
#pragma warning disable SYSLIB0057
        using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(file.FullName));
#pragma warning restore SYSLIB0057
        var actual = expected.Length switch
        {
            40 => signer.GetCertHashString(),
            64 => signer.GetCertHashString(HashAlgorithmName.SHA256),
            _ => throw new InvalidDataException("Manifest обновления не содержит отпечаток подписи.")
        };
        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Пакет обновления подписан другим сертификатом.");
    }
}
