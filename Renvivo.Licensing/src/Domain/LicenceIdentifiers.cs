using System.Security.Cryptography;

namespace Renvivo.Licensing.Domain;

/// <summary>
/// Generating the little strings a customer reads out over the phone. They need to be recognisable, short enough
/// to fit in an email subject line, and not full of characters that look alike once they have been printed.
/// </summary>
public static class LicenceIdentifiers
{
    /// <summary>
    /// The three-letter product prefix that appears in every licence number, so the staff who see one can place
    /// it at a glance rather than reading it as arbitrary character noise.
    /// </summary>
    private const string Prefix = "AND";

    /// <summary>
    /// Make a licence number. It carries the edition and the year deliberately — both are useful when a customer
    /// quotes one back — followed by six hex characters of randomness.
    /// </summary>
    /// <remarks>
    /// An edition outside the four known values gets the code <c>GEN</c>.
    /// </remarks>
    public static string NewLicenceId(Edition edition)
    {
        var code = edition switch
        {
            Edition.Lite   => "LIT",
            Edition.Basic  => "BAS",
            Edition.Silver => "SLV",
            Edition.Gold   => "GLD",
            _              => "GEN",
        };
        var random = Convert.ToHexString(RandomNumberGenerator.GetBytes(3));
        return $"{Prefix}-{code}-{DateTime.UtcNow:yyyy}-{random}";
    }

    /// <summary>
    /// Make an activation code — the secret half, which exists only in the customer's submission and on the bill.
    /// Groups of five keep it readable aloud.
    /// </summary>
    /// <remarks>
    /// Twenty characters from a thirty-two-character alphabet is 100 bits of entropy. The alphabet leaves out
    /// I, L, O and U, where fonts make them hard to tell apart.
    /// </remarks>
    public static string NewActivationSecret()
    {
        const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        var chars = RandomNumberGenerator.GetBytes(20)
            .Select(b => Alphabet[b % Alphabet.Length])
            .ToArray();

        return string.Join('-',
            new string(chars[..5]),
            new string(chars[5..10]),
            new string(chars[10..15]),
            new string(chars[15..20]));
    }
}
