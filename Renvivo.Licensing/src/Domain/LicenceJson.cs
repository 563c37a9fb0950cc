using System.Text.Encodings.Web;
using System.Text.Json;

namespace Renvivo.Licensing.Domain;

/// <summary>
/// Deterministic JSON for signing/verifying — the signer and the verifier use
/// this exact call, so the bytes must match on both sides. Do not make field
/// order, pretty printing, or any option here dependent on the caller.
/// </summary>
public static class LicenceJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
        WriteIndented = false,
        Encoder = JavaScriptEncoder.Default,
    };

    public static string Serialize(LicencePayload p) => JsonSerializer.Serialize(p, Options);

    public static LicencePayload? Deserialize(string json) => JsonSerializer.Deserialize<LicencePayload>(json, Options);
}
