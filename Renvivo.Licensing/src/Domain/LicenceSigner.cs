using System.Security.Cryptography;
using System.Text;

namespace Renvivo.Licensing.Domain;

/// <summary>
/// PRIVATE key — server side only, never shipped in the apps. RSA-PSS-SHA256,
/// 3072-bit.
/// </summary>
public sealed class LicenceSigner
{
    /// <summary>
    /// Keep the private key SECRET. Losing it forces a re-issue of every
    /// licence; leaking it lets anyone mint valid ones.
    ///
    /// Current signing key id — every NEW licence is signed with this pair.
    /// </summary>
    public const string CurrentKeyId = "v2";

    private readonly RSA _rsa;
    private readonly string _keyId;

    public LicenceSigner(string privateKeyPem, string keyId = CurrentKeyId)
    {
        _rsa = RSA.Create();
        _rsa.ImportFromPem(privateKeyPem);
        _keyId = keyId;
    }

    public LicenceFile Sign(LicencePayload payload)
    {
        var json = LicenceJson.Serialize(payload);
        var sig = _rsa.SignData(Encoding.UTF8.GetBytes(json), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return new LicenceFile
        {
            PayloadJson = json,
            SignatureBase64 = Convert.ToBase64String(sig),
            KeyId = _keyId,
        };
    }

    public static (string privatePem, string publicPem) GenerateKeyPair()
    {
        using var rsa = RSA.Create(3072);
        return (CryptoCompat.ExportPrivateKeyPem(rsa), CryptoCompat.ExportPublicKeyPem(rsa));
    }
}
