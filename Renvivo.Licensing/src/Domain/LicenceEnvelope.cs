using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Renvivo.Licensing.Domain;

/// <summary>
/// Encryption-at-rest for saved licence FILES (e.g. Program Files\KhataGST\CustomerLicence.licx).
/// Obfuscation, NOT secrecy: the key is hardcoded and shared by every side. AES-GCM adds
/// AEAD (tamper fails closed) and deterrence; the RSA signature remains the actual security.
/// Unwrap falls back to plain JSON so licences already installed validate unchanged.
/// </summary>
public static class LicenceEnvelope
{
    private static readonly byte[] Magic = "AKL2"u8.ToArray();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    private const int NonceSize = 12, TagSize = 16;

    /// <summary>Shared shipped value — every side derives the identical AES key from it.</summary>
    private static byte[] Key() => SHA256.HashData(Encoding.UTF8.GetBytes(
        "LICENCE-ENVELOPE-KEY-PLACEHOLDER"));

    public static byte[] Wrap(LicenceFile licence)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(licence, Json);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        using (var gcm = CryptoCompat.NewAesGcm(Key(), TagSize)) gcm.Encrypt(nonce, plain, cipher, tag);
        using var ms = new MemoryStream();
        ms.Write(Magic);
        ms.Write(nonce);
        ms.Write(tag);
        ms.Write(cipher);
        return ms.ToArray();
    }

    /// <summary>Decrypts an envelope; a blob starting with '{' is parsed as plain JSON.
    /// Returns null on tamper/corruption or bad JSON.</summary>
    public static LicenceFile? Unwrap(byte[] bytes)
    {
        if (bytes is null || bytes.Length == 0) return null;
        if (bytes[0] == (byte)'{')
        {
            try { return JsonSerializer.Deserialize<LicenceFile>(bytes, Json); }
            catch { return null; }
        }
        if (bytes.Length < Magic.Length + NonceSize + TagSize) return null;
        for (var i = 0; i < Magic.Length; i++) if (bytes[i] != Magic[i]) return null;
        try
        {
            var nonce = bytes.AsSpan(Magic.Length, NonceSize).ToArray();
            var tag = bytes.AsSpan(Magic.Length + NonceSize, TagSize).ToArray();
            var cipher = bytes.AsSpan(Magic.Length + NonceSize + TagSize).ToArray();
            var plain = new byte[cipher.Length];
            using (var gcm = CryptoCompat.NewAesGcm(Key(), TagSize)) gcm.Decrypt(nonce, cipher, tag, plain);
            return JsonSerializer.Deserialize<LicenceFile>(plain, Json);
        }
        catch { return null; }
    }

    public static void WriteFile(string path, LicenceFile licence) => File.WriteAllBytes(path, Wrap(licence));

    public static LicenceFile? ReadFile(string path)
    {
        try { return Unwrap(File.ReadAllBytes(path)); }
        catch { return null; }
    }
}
