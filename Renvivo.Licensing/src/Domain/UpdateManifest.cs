using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;

namespace Renvivo.Licensing.Domain
{
    /// <summary>
    /// What the licence server tells a client it is offered.
    ///
    /// <para>
    /// Nothing in here is executable. A client that ever starts treating the
    /// URL as "run this" has turned an update mechanism into a way to own
    /// every computer that will ever take it — and this file exists so that
    /// is never the design.
    /// </para>
    /// </summary>
    public sealed record UpdateManifest
    {
        /// <summary>Format version of this document itself, not of the product.</summary>
        public int    Schema    { get; init; } = 1;

        /// <summary>Dotted version, e.g. "1.4.0". Compared as numbers, never as strings.</summary>
        public string Version   { get; init; } = "";

        /// <summary>Where to fetch the installer from. Must be https.</summary>
        public string Url       { get; init; } = "";

        /// <summary>Lower-case hex SHA-256 of the file at Url.</summary>
        public string Sha256    { get; init; } = "";

        /// <summary>Size in bytes of the file at Url.</summary>
        public long   Size      { get; init; }

        /// <summary>Yyyy-MM-dd the build was cut. For display only.</summary>
        public string ReleasedOn { get; init; } = "";

        /// <summary>
        /// Highest customer ring this manifest may be offered to.
        /// </summary>
        public int    Ring      { get; init; } = 2;

        /// <summary>
        /// True for a security or data-protection release.
        /// </summary>
        public bool   Critical  { get; init; }

        /// <summary>Shown to the reader before they wait for a download.</summary>
        public string Notes     { get; init; } = "";
    }

    /// <summary>
    /// A manifest and its signature travel TOGETHER in one file.
    ///
    /// <para>
    /// The manifest text is carried VERBATIM rather than as a parsed JSON
    /// object that gets re-serialized when the signature is checked, so a
    /// different serializer version, culture, or key order can never make a
    /// genuine signature fail to verify against this client.
    /// </para>
    /// </summary>
    public sealed class UpdateManifestFile
    {
        [JsonPropertyName("manifest")]  public string ManifestJson    { get; set; } = "";
        [JsonPropertyName("signature")] public string SignatureBase64 { get; set; } = "";
        [JsonPropertyName("keyId")]     public string KeyId           { get; set; } = "";
    }

    /// <summary>
    /// The ONE place the manifest's on-the-wire form is decided.
    /// </summary>
    public static class UpdateManifestJson
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNamingPolicy   = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            WriteIndented          = false,
            Encoder                = JavaScriptEncoder.Default,
        };

        public static string Serialize(UpdateManifest m)
            => JsonSerializer.Serialize(m, Options);

        /// Throws JsonException on text that is not a manifest.
        public static UpdateManifest? Deserialize(string json)
            => JsonSerializer.Deserialize<UpdateManifest>(json, Options);
    }

    /// <summary>
    /// Signs a manifest. RSA-PSS/SHA-256.
    /// </summary>
    public sealed class UpdateSigner
    {
        private readonly RSA    _rsa;
        private readonly string _keyId;

        public UpdateSigner(string privateKeyPem, string keyId = "v2")
        {
            _rsa   = RSA.Create();
            _rsa.ImportFromPem(privateKeyPem);
            _keyId = keyId;
        }

        public UpdateManifestFile Sign(UpdateManifest manifest)
        {
            var json = UpdateManifestJson.Serialize(manifest);
            var sig  = _rsa.SignData(Encoding.UTF8.GetBytes(json),
                                     HashAlgorithmName.SHA256,
                                     RSASignaturePadding.Pss);
            return new UpdateManifestFile
            {
                ManifestJson    = json,
                SignatureBase64 = Convert.ToBase64String(sig),
                KeyId           = _keyId,
            };
        }
    }

    /// <summary>
    /// Checks a manifest's signature against the public key named by its key id.
    /// </summary>
    public sealed class UpdateVerifier
    {
        /// Maps key id -> PEM public key.
        private readonly IReadOnlyDictionary<string, string> _publicKeysByKeyId;

        /// <summary>
        /// Schema versions this client can act on. A manifest OUTSIDE this
        /// range is one it cannot safely interpret.
        /// </summary>
        private const int MinSupportedSchema = 1;
        private const int MaxSupportedSchema = 1;

        public UpdateVerifier(IReadOnlyDictionary<string, string> publicKeysByKeyId)
            => _publicKeysByKeyId = publicKeysByKeyId;

        /// <summary>
        /// Signature and format checks ONLY — no downgrade, no ring checks.
        /// Those belong to the caller, which is the one that knows what is
        /// INSTALLED and who the machine BELONGS TO.
        /// </summary>
        public UpdateVerifyResult Verify(UpdateManifestFile? file, out UpdateManifest? manifest)
        {
            manifest = null;

            if (file is null
                || string.IsNullOrWhiteSpace(file.ManifestJson)
                || string.IsNullOrWhiteSpace(file.SignatureBase64)
                || string.IsNullOrWhiteSpace(file.KeyId))
                return UpdateVerifyResult.Malformed;

            if (!_publicKeysByKeyId.TryGetValue(file.KeyId, out var publicKey))
                return UpdateVerifyResult.UnknownKeyId;

            byte[] sig;
            try { sig = Convert.FromBase64String(file.SignatureBase64); }
            catch (FormatException) { return UpdateVerifyResult.Malformed; }

            try
            {
                using var rsa = RSA.Create();
                rsa.ImportFromPem(publicKey);

                // The bytes beneath the signature are exactly the bytes that
                // were signed — never a re-serialization of a parsed object.
                if (!rsa.VerifyData(Encoding.UTF8.GetBytes(file.ManifestJson),
                                    sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                    return UpdateVerifyResult.BadSignature;
            }
            catch (Exception)
            {
                // A key that will not import is a build problem, not a
                // "no update" condition — but it MUST NOT report valid.
                return UpdateVerifyResult.BadSignature;
            }

            UpdateManifest? parsed;
            try { parsed = UpdateManifestJson.Deserialize(file.ManifestJson); }
            catch (JsonException) { return UpdateVerifyResult.Malformed; }
            if (parsed is null)
                return UpdateVerifyResult.Malformed;

            if (parsed.Schema < MinSupportedSchema || parsed.Schema > MaxSupportedSchema)
                return UpdateVerifyResult.UnsupportedSchema;

            // Fields we will present to a reader, and will compare numerically
            // — so they are validated HERE rather than trusted because the
            // signature covers them. A valid signature says who wrote it, not
            // that it is well-formed.
            if (!UpdatePolicy.IsVersion(parsed.Version))   return UpdateVerifyResult.Malformed;
            if (!UpdatePolicy.IsHttpsUrl(parsed.Url))      return UpdateVerifyResult.Malformed;
            if (!UpdatePolicy.IsSha256(parsed.Sha256))     return UpdateVerifyResult.Malformed;

            manifest = parsed;
            return UpdateVerifyResult.Valid;
        }
    }

    /// <summary>
    /// The decision rules that turn a signed manifest into a safe answer.
    /// </summary>
    public static class UpdatePolicy
    {
        /// <summary>
        /// "Is this offer for something strictly newer than what is
        /// installed?" — the downgrade guard. Numeric, never string
        /// comparison: "1.10.0" must beat "1.9.0".
        /// </summary>
        public static bool IsNewer(string offered, string installed)
        {
            if (!Version.TryParse(Canonical(offered), out var o)) return false;
            if (!Version.TryParse(Canonical(installed), out var i)) return false;
            return o > i;
        }

        /// <summary>Accepts "1.4", "1.4.0", "1.4.0.0"; rejects anything that is not a dotted number.</summary>
        public static bool IsVersion(string? s) => Version.TryParse((s ?? "").Trim(), out _);

        public static bool IsHttpsUrl(string? s)
            => Uri.TryCreate((s ?? "").Trim(), UriKind.Absolute, out var u)
               && u.Scheme == Uri.UriSchemeHttps;

        public static bool IsSha256(string? s)
        {
            var t = (s ?? "").Trim();
            if (t.Length != 64) return false;
            foreach (var c in t)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                    return false;
            return true;
        }

        /// <summary>
        /// May this customer be offered that manifest at all? Only if they
        /// can receive updates and their ring does not exceed the manifest's.
        /// </summary>
        public static bool MayOffer(UpdateManifest m, bool canReceiveUpdates, int ring)
            => canReceiveUpdates && ring <= m.Ring;

        internal static string Canonical(string? s)
        {
            var t = (s ?? "").Trim().TrimStart('v', 'V');
            // Drop any pre-release / build suffix for the numeric comparison.
            var cut = t.IndexOfAny(new[] { '+', '-' });
            return cut > 0 ? t[..cut] : t;
        }
    }
}
