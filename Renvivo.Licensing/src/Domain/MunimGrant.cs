/*
 * Issues and checks signed grants tied to one licence id and one machine code. Sign checks the
 * terms, stores the machine code in canonical form, serialises the payload to camel-case JSON and
 * signs that exact text with RSA-PSS over SHA-256. Verify checks the signature over the stored
 * text before decoding it. It then checks purpose, terms, licence, machine and redemption date in
 * that order and returns the first failure. ToFileText and FromFileText wrap the signed record as
 * file text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvivo.Licensing.Domain;

public sealed record MunimGrantPayload
{
    public string Purpose { get; init; } = MunimGrant.PurposeMunim;

    public string GrantId { get; init; } = "";

    public string LicenceId { get; init; } = "";

    public string MachineCode { get; init; } = "";

    public string Kind { get; init; } = "";

    public int Days { get; init; }

    public int Questions { get; init; }

    public DateOnly IssuedOn { get; init; }

    public DateOnly RedeemBy { get; init; }

    public string? IssuedTo { get; init; }
}

public sealed record SignedMunimGrant
{
    public string PayloadJson { get; init; } = "";

    public string SignatureBase64 { get; init; } = "";

    public string KeyId { get; init; } = "v2";
}

public static class MunimGrant
{
    public const string PurposeMunim = "munim-grant";

    public const string KindPlus = "plus";

    public const string KindPack = "pack";

    public const string KindPages = "pages";

    public static readonly IReadOnlySet<int> PlusDays = new HashSet<int> { 30, 365 };

    /// <summary>
    /// Both Sign and Verify use these options, so the payload's property names are written and read
    /// in camel case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        WriteIndented = false,
    };

    /// <summary>
    /// Prepended to the JSON on both sides, so the signed bytes are this prefix plus the payload
    /// text. Changing it invalidates every grant already issued.
    /// </summary>
    private const string SigningDomain = "renvivo:munim-grant:v1\n";

    private static byte[] BytesToSign(string payloadJson) =>
        Encoding.UTF8.GetBytes(SigningDomain + payloadJson);

    /// <summary>
    /// For example, plus with 365 days and 0 questions passes, and a pack of 100 questions for 30
    /// days passes. Pages with 0 questions fails, as does any unknown kind. RedeemBy may equal
    /// IssuedOn.
    /// </summary>
    public static bool TermsAreSane(MunimGrantPayload p) =>
        !string.IsNullOrWhiteSpace(p.GrantId) &&
        p.GrantId.Length <= 64 &&
        p.RedeemBy >= p.IssuedOn &&
        p.Kind switch
        {
            KindPlus  => PlusDays.Contains(p.Days) && p.Questions == 0,
            KindPack  => p.Questions is >= 1 and <= 5000 && p.Days is >= 1 and <= 400,
            KindPages => p.Questions is >= 1 and <= 10000 && p.Days is >= 1 and <= 400,
            _         => false
        };

    public static SignedMunimGrant Sign(MunimGrantPayload payload, string privateKeyPem, string keyId = "v2")
    {
        if (!TermsAreSane(payload))
        {
            throw new ArgumentException("A Munim code is a Plus of 30 or 365 days, a pack of 1-5000 questions, or a page pack of 1-10000 bill pages, each for 1-400 days.");
        }

        var code = MachineCode.Canonical(payload.MachineCode);
        if (code is null)
        {
            throw new ArgumentException("A Munim code needs the shop's machine code.");
        }
        if (string.IsNullOrWhiteSpace(payload.LicenceId))
        {
            throw new ArgumentException("A Munim code needs the shop's licence id.");
        }

        // The canonical, upper-cased code is what gets signed, so Verify can compare it ordinally.
        var normalised = payload with { MachineCode = code };
        var json = JsonSerializer.Serialize(normalised, Json);

        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem);
        // The signature covers this exact json string, which is kept verbatim in PayloadJson.
        var signature = rsa.SignData(BytesToSign(json), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);

        return new SignedMunimGrant
        {
            PayloadJson = json,
            SignatureBase64 = Convert.ToBase64String(signature),
            KeyId = keyId,
        };
    }

    public static MunimGrantResult Verify(
        SignedMunimGrant? file,
        IReadOnlyDictionary<string, string> publicKeysByKeyId,
        string thisLicenceId,
        string thisMachineCode,
        DateOnly today,
        out MunimGrantPayload? payload)
    {
        payload = null;

        if (file is null || string.IsNullOrWhiteSpace(file.PayloadJson) ||
            string.IsNullOrWhiteSpace(file.SignatureBase64))
        {
            return MunimGrantResult.MalformedFile;
        }

        // A null KeyId becomes an empty lookup key, so it fails here unless that key is
        // registered.
        if (!publicKeysByKeyId.TryGetValue(file.KeyId ?? "", out var pem))
        {
            return MunimGrantResult.UnknownKeyId;
        }

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(file.SignatureBase64);
        }
        catch
        {
            return MunimGrantResult.MalformedFile;
        }

        using var rsa = RSA.Create();
        try
        {
            rsa.ImportFromPem(pem);
        }
        catch
        {
            return MunimGrantResult.MalformedFile;
        }

        // The raw PayloadJson text is verified before anything is deserialised, so re-serialising
        // the payload elsewhere would break verification.
        if (!rsa.VerifyData(BytesToSign(file.PayloadJson), signature,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
        {
            return MunimGrantResult.BadSignature;
        }

        MunimGrantPayload decoded;
        try
        {
            decoded = JsonSerializer.Deserialize<MunimGrantPayload>(file.PayloadJson, Json)
                      ?? throw new JsonException("empty");
        }
        catch
        {
            return MunimGrantResult.MalformedFile;
        }


        if (!string.Equals(decoded.Purpose, PurposeMunim, StringComparison.Ordinal))
        {
            return MunimGrantResult.WrongPurpose;
        }

        if (!TermsAreSane(decoded))
        {
            return MunimGrantResult.BadTerms;
        }

        // Licence ids are compared trimmed and case-insensitively. Machine codes below must match
        // exactly after canonicalising.
        if (string.IsNullOrWhiteSpace(thisLicenceId) ||
            !string.Equals(decoded.LicenceId.Trim(), thisLicenceId.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return MunimGrantResult.WrongLicence;
        }

        var code = MachineCode.Canonical(decoded.MachineCode);
        var current = MachineCode.Canonical(thisMachineCode);
        if (code is null || current is null || !string.Equals(code, current, StringComparison.Ordinal))
        {
            return MunimGrantResult.WrongMachine;
        }

        // RedeemBy is inclusive: a grant is still valid on that day, and the next day gives
        // TooLate.
        if (today > decoded.RedeemBy)
        {
            return MunimGrantResult.TooLate;
        }

        // payload is set only on success; every other result leaves it null.
        payload = decoded;
        return MunimGrantResult.Valid;
    }

    /// <summary>
    /// Uses default options, so the wrapper's property names keep their declared case, matching the
    /// defaults that FromFileText reads with.
    /// </summary>
    public static string ToFileText(SignedMunimGrant g) =>
        JsonSerializer.Serialize(g, new JsonSerializerOptions { WriteIndented = true });

    public static SignedMunimGrant? FromFileText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var trimmed = text.Trim();
        // Only the text from the first brace to the last is parsed, so anything pasted around the
        // JSON is ignored.
        int start = trimmed.IndexOf('{');
        int end = trimmed.LastIndexOf('}');
        if (start < 0 || end <= start)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<SignedMunimGrant>(trimmed[start..(end + 1)]);
        }
        catch
        {
            return null;
        }
    }
}
