/*
 * Defines a reset token's payload, whose Purpose defaults to pin-reset, and a signed record
 * holding payload text, a signature and a key id defaulting to v2.
 */
namespace Renvivo.Licensing.Domain;

public sealed record ResetTokenPayload
{
    public string Purpose { get; init; } = "pin-reset";

    public string MachineCode { get; init; } = "";

    public DateOnly IssuedOn { get; init; }

    public DateOnly ExpiresOn { get; init; }

    public string? IssuedTo { get; init; }

    public string Nonce { get; init; } = "";
}

public sealed record SignedResetToken
{
    public string PayloadJson { get; init; } = "";

    public string SignatureBase64 { get; init; } = "";

    public string KeyId { get; init; } = "v2";
}
