using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvivo.Licensing.Domain
{
    /// <summary>
    /// A signed token that allows the PIN to be reset on one machine,
    /// up to and including its expiry date.
    /// </summary>
    public static class ResetToken
    {
        public const string PurposePinReset = "pin-reset";

        private const string SigningDomain = "renvivo:pin-reset:v1\n";

        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition      = JsonIgnoreCondition.Never,
            WriteIndented               = false,
        };

        /// Signs the same bytes Verify checks: a fixed
        /// domain-separation line, then the JSON. Deserializing and
        /// re-serializing the parsed token is never in that path, so
        /// nothing can drift between the two ends.
        private static byte[] BytesToSign(string payloadJson) =>
            Encoding.UTF8.GetBytes(SigningDomain + payloadJson);

        public static SignedResetToken Sign(ResetTokenPayload payload, string privateKeyPem, string keyId = "v2")
        {
            var json = JsonSerializer.Serialize(payload, Json);

            using var rsa = RSA.Create();
            rsa.ImportFromPem(privateKeyPem);
            var sig = rsa.SignData(BytesToSign(json), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);

            return new SignedResetToken
            {
                PayloadJson     = json,
                SignatureBase64 = Convert.ToBase64String(sig),
                KeyId           = keyId,
            };
        }

        public static ResetTokenResult Verify(
            SignedResetToken? file,
            IReadOnlyDictionary<string, string> publicKeysByKeyId,
            string thisMachineCode,
            DateOnly today,
            out ResetTokenPayload? payload)
        {
            payload = null;
            if (file is null
                || string.IsNullOrWhiteSpace(file.PayloadJson)
                || string.IsNullOrWhiteSpace(file.SignatureBase64))
                return ResetTokenResult.MalformedFile;

            if (!publicKeysByKeyId.TryGetValue(file.KeyId ?? "", out var publicKey))
                return ResetTokenResult.UnknownKeyId;

            byte[] sig;
            try { sig = Convert.FromBase64String(file.SignatureBase64); }
            catch { return ResetTokenResult.MalformedFile; }

            using var rsa = RSA.Create();

            // Key problems and bad decodes are the same answer — the file
            // is not usable.
            try { rsa.ImportFromPem(publicKey); }
            catch { return ResetTokenResult.MalformedFile; }

            // Trust nothing until the signature checks out.
            var bytes = BytesToSign(file.PayloadJson);
            if (!rsa.VerifyData(bytes, sig,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                return ResetTokenResult.BadSignature;

            ResetTokenPayload? p;
            try { p = JsonSerializer.Deserialize<ResetTokenPayload>(file.PayloadJson, Json); }
            catch { return ResetTokenResult.MalformedFile; }
            if (p is null)
                return ResetTokenResult.MalformedFile;

            // Checked after the signature: these cannot lie about what they
            // are, because lying would have broken the signature above.
            if (!string.Equals(p.Purpose, PurposePinReset, StringComparison.Ordinal))
                return ResetTokenResult.WrongPurpose;

            var aboutMachine = MachineCode.Canonical(p.MachineCode);
            var thisMachine  = MachineCode.Canonical(thisMachineCode);
            if (aboutMachine is null || thisMachine is null
                || !string.Equals(aboutMachine, thisMachine, StringComparison.Ordinal))
                return ResetTokenResult.WrongMachine;

            // Day of expiry still works.
            if (today > p.ExpiresOn)
                return ResetTokenResult.Expired;

            payload = p;
            return ResetTokenResult.Valid;
        }

        public static string ToFileText(SignedResetToken t)
            => JsonSerializer.Serialize(t, new JsonSerializerOptions { WriteIndented = true });

        public static SignedResetToken? FromFileText(string text)
        {
            try { return JsonSerializer.Deserialize<SignedResetToken>(text); }
            catch { return null; }
        }
    }
}
