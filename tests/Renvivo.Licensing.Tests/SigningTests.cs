/*
 * Signing and verifying a licence, and the envelope a licence file is saved in.
 */
using System.Text;
using Renvivo.Licensing.Domain;

/// <summary>
/// Tests LicenceVerifier against licences signed with Kit's key "t1", covering tampering, unknown
/// key ids, newer schemas and empty signatures. It also tests LicenceEnvelope, the byte wrapping a
/// licence file is saved in: a round trip through a file, bare JSON input, and refusal of damaged,
/// cut-off or missing input.
/// </summary>
public class SigningTests
{
    /// <summary>
    /// The verifier knows only key id "t1".
    /// </summary>
    readonly LicenceVerifier _verifier = new(Kit.PublicKeys);

    [Fact]
    public void A_signed_licence_verifies_and_gives_back_its_payload()
    {
        var sale = Kit.Sale();
        Assert.Equal(LicenceVerifyResult.Valid, _verifier.Verify(Kit.Sign(sale), out var payload));
        Assert.Equal(sale.LicenceId, payload!.LicenceId);
        Assert.Equal(Kit.Sold.AddDays(365), payload.SupportExpiresOn);
        Assert.Equal(sale.Features, payload.Features);
    }

    [Fact]
    public void Tampered_unknown_key_and_newer_schema_are_refused()
    {
        var file = Kit.Sign(Kit.Sale());
        // The edition is changed in the signed JSON without signing again. The NotEqual check
        // makes sure the replaced text was actually present.
        var tampered = file with { PayloadJson = file.PayloadJson.Replace("\"edition\":2", "\"edition\":3") };
        Assert.NotEqual(file.PayloadJson, tampered.PayloadJson);
        Assert.Equal(LicenceVerifyResult.BadSignature, _verifier.Verify(tampered, out var p1));
        Assert.Null(p1);
        // "v9" is not among the verifier's keys.
        Assert.Equal(LicenceVerifyResult.UnknownKeyId, _verifier.Verify(file with { KeyId = "v9" }, out _));
        // A schema 3 payload is refused even though it is properly signed.
        Assert.Equal(LicenceVerifyResult.UnsupportedSchema, _verifier.Verify(Kit.Sign(Kit.Sale() with { SchemaVersion = 3 }), out _));
        Assert.Equal(LicenceVerifyResult.MalformedFile, _verifier.Verify(file with { SignatureBase64 = "" }, out _));
    }

    [Fact]
    public void The_envelope_round_trips_through_a_file_and_is_not_plain_text()
    {
        var file = Kit.Sign(Kit.Sale());
        var path = Path.Combine(Kit.TempDir(), "license.lic");
        LicenceEnvelope.WriteFile(path, file);
        // The saved bytes do not contain the company name as UTF-8 text.
        Assert.DoesNotContain("Rao Stores", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
        Assert.Equal(file, LicenceEnvelope.ReadFile(path));
    }

    [Fact]
    public void The_envelope_reads_plain_json_and_refuses_tampered_bytes()
    {
        var file = Kit.Sign(Kit.Sale());
        // Unwrap also accepts a licence serialised as bare JSON.
        Assert.Equal(file, LicenceEnvelope.Unwrap(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(file))));

        var wrapped = LicenceEnvelope.Wrap(file);
        // Flipping one bit of the last byte makes Unwrap return null. So do the first 20 bytes
        // alone, and a missing file.
        wrapped[^1] ^= 1;
        Assert.Null(LicenceEnvelope.Unwrap(wrapped));
        Assert.Null(LicenceEnvelope.Unwrap(wrapped[..20]));
        Assert.Null(LicenceEnvelope.ReadFile(Path.Combine(Kit.TempDir(), "missing.lic")));
    }
}
