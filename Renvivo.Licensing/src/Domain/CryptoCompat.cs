using System.Security.Cryptography;

namespace Renvivo.Licensing.Domain;

/// <summary>
/// Compatibility helpers that route the licence code's cryptographic calls
/// through one place.
/// </summary>
internal static class CryptoCompat
{
    /// <summary>
    /// Build an AES-GCM instance, honouring a requested authentication-tag
    /// length.
    ///
    /// Only the 16-byte maximum is supported. A non-default request is
    /// rejected loudly rather than ignored: a tag we cannot honour is a
    /// security property we are not delivering.
    /// </summary>
    internal static AesGcm NewAesGcm(byte[] key, int tagSizeInBytes)
    {
        if (tagSizeInBytes != 16)
        {
            throw new PlatformNotSupportedException(
                $"AES-GCM tag size {tagSizeInBytes} cannot be pinned on .NET 6; " +
                "only the 16-byte maximum is supported by this build.");
        }

        return new AesGcm(key);
    }

    /// <summary>PEM-armoured PKCS#8 "PRIVATE KEY" block.</summary>
    internal static string ExportPrivateKeyPem(RSA rsa)
    {
        return new string(PemEncoding.Write("PRIVATE KEY", rsa.ExportPkcs8PrivateKey()));
    }

    /// <summary>PEM-armoured SubjectPublicKeyInfo "PUBLIC KEY" block.</summary>
    internal static string ExportPublicKeyPem(RSA rsa)
    {
        return new string(PemEncoding.Write("PUBLIC KEY", rsa.ExportSubjectPublicKeyInfo()));
    }
}
