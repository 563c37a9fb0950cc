using System.Security.Cryptography;
using System.Text;

namespace Renvivo.Licensing.Domain;

/// <summary>
/// Trust anchor. Tiny on purpose — this is what the deployed builds carry.
/// Public keys are looked up by the licence's keyId, so older licences keep
/// verifying after a key rotation.
/// </summary>
public sealed class LicenceVerifier
{
    private readonly Dictionary<string, string> _publicKeysByKeyId;

    /// <summary>Highest payload schema version this build accepts.</summary>
    private const int MaxSupportedSchema = 2;

    /// <summary>Lowest payload schema version this build accepts.</summary>
    private const int MinSupportedSchema = 1;

    /// <summary>Public-key PEMs by keyId.</summary>
    public LicenceVerifier(Dictionary<string, string> publicKeysByKeyId) => _publicKeysByKeyId = publicKeysByKeyId;

    public LicenceVerifyResult Verify(LicenceFile? file, out LicencePayload? payload)
    {
        payload = null;
        if (file is null ||
            string.IsNullOrWhiteSpace(file.PayloadJson) ||
            string.IsNullOrWhiteSpace(file.SignatureBase64)) return LicenceVerifyResult.MalformedFile;

        if (!_publicKeysByKeyId.TryGetValue(file.KeyId ?? "", out var publicKeyPem))
            return LicenceVerifyResult.UnknownKeyId;

        byte[] sigBytes;
        try { sigBytes = Convert.FromBase64String(file.SignatureBase64); }
        catch { return LicenceVerifyResult.MalformedFile; }

        using var rsa = RSA.Create();
        try { rsa.ImportFromPem(publicKeyPem.AsSpan()); }
        catch { return LicenceVerifyResult.MalformedFile; }

        var sigValid = rsa.VerifyData(
            Encoding.UTF8.GetBytes(file.PayloadJson), sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        if (!sigValid) return LicenceVerifyResult.BadSignature;

        LicencePayload? parsed;
        try { parsed = LicenceJson.Deserialize(file.PayloadJson); }
        catch { return LicenceVerifyResult.MalformedFile; }
        if (parsed is null) return LicenceVerifyResult.MalformedFile;

        // A payload that omits SchemaVersion reads as schema 1.
        if (parsed.SchemaVersion < MinSupportedSchema || parsed.SchemaVersion > MaxSupportedSchema)
            return LicenceVerifyResult.UnsupportedSchema;

        payload = parsed;
        return LicenceVerifyResult.Valid;
    }
}
