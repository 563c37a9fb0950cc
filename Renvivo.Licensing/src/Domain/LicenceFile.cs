namespace Renvivo.Licensing.Domain;

/// <summary>The deliverable: customer database folder + this one file.</summary>
public sealed record LicenceFile
{
    /// <summary>
    /// Exact serialized payload. ALWAYS verify/parse THIS string, never
    /// re-serialize a parsed <see cref="LicencePayload"/> — re-serializing is
    /// not guaranteed byte-identical, which would silently fail valid licences.
    /// </summary>
    public string PayloadJson { get; init; } = "";

    public string SignatureBase64 { get; init; } = "";

    /// <summary>Lets us rotate keys while old customer licences still verify.</summary>
    public string KeyId { get; init; } = "v1";
}
