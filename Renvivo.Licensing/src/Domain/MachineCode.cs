/*
 * Turns raw hardware readings into a short machine code and checks codes typed back in. Build
 * hashes each of four signals with a fixed salt into a five-character token, puts a version letter
 * in front and appends a three-character checksum. Parse, IsValid, Format, CountMatches and
 * SignalsPresent all go through Canonical, which strips separators, folds look-alike letters and
 * rejects a wrong length, version, checksum or symbol.
 */
using System.Security.Cryptography;
using System.Text;

namespace Renvivo.Licensing.Domain;

public static class MachineCode
{
    /// <summary>
    /// One symbol for each 5-bit value; I, L, O and U are left out, and Canonical folds them into
    /// 1, 1, 0 and V.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    public const char Version = 'K';
    private const int TokenChars = 5;
    private const int CheckChars = 3;
    public const string Absent = "00000";
    private const string Salt = "RENVIVO|KHATAGST|MACHINE-CODE|v1";
    /// <summary>
    /// Fixes each token's position in the code; reordering it changes every code already built.
    /// </summary>
    public static readonly string[] SignalOrder = { "mb", "disk", "mac", "cpu" };

    /// <summary>
    /// Only letters and digits count, upper-cased, and a value with neither becomes Absent. Kind is
    /// hashed in, so one reading gives a different token for each signal.
    /// </summary>
    public static string Token(string kind, string rawValue)
    {
        var normalised = Normalise(rawValue);
        if (normalised.Length == 0)
        {
            return Absent;
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{Salt}|{kind}|{normalised}"));
        return Encode(hash, TokenChars);
    }

    public static string Build(IReadOnlyDictionary<string, string> rawSignals)
    {
        var sb = new StringBuilder();
        sb.Append(Version);

        foreach (var kind in SignalOrder)
        {
            // A missing key leaves raw null, which Normalise treats as empty, so that signal
            // becomes Absent.
            rawSignals.TryGetValue(kind, out var raw);
            sb.Append(Token(kind, raw));
        }

        var body = sb.ToString();
        return body + Checksum(body);
    }

    public static Dictionary<string, string>? Parse(string code)
    {
        var canonical = Canonical(code);
        if (canonical is null)
        {
            return null;
        }

        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 0; i < SignalOrder.Length; i++)
        {
            // mb sits at 1, disk at 6, mac at 11 and cpu at 16, which leaves 21 to 23 for the
            // checksum.
            map[SignalOrder[i]] = canonical.Substring(1 + (i * TokenChars), TokenChars);
        }

        return map;
    }

    public static string? Canonical(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        var sb = new StringBuilder();
        foreach (var ch in code.ToUpperInvariant())
        {
            if (ch is '-' or ' ' or '\t' or '\n' or '\r' or '_')
            {
                continue;
            }

            sb.Append(ch switch { 'O' => '0', 'I' or 'L' => '1', 'U' => 'V', _ => ch });
        }

        var body = sb.ToString();

        // 1 + 4 * 5 + 3 = 24 characters.
        int expected = 1 + (SignalOrder.Length * TokenChars) + CheckChars;
        if (body.Length != expected)
        {
            return null;
        }

        if (body[0] != Version)
        {
            return null;
        }

        var payload = body[..^CheckChars];
        if (!string.Equals(payload + Checksum(payload), body, StringComparison.Ordinal))
        {
            return null;
        }

        // Index 0 is the version letter, which is already checked. The checksum characters need no
        // scan because they must already equal a computed checksum.
        for (int i = 1; i < payload.Length; i++)
        {
            if (!Alphabet.Contains(payload[i]))
            {
                return null;
            }
        }

        return body;
    }

    public static bool IsValid(string code) => Canonical(code) is not null;

    public static string Format(string code)
    {
        // An invalid code is still grouped after only dropping hyphens and upper-casing. A valid
        // code gives six groups of four.
        var canonical = Canonical(code) ?? code.Replace("-", "").ToUpperInvariant();
        var groups = new List<string>();
        for (int i = 0; i < canonical.Length; i += 4)
        {
            groups.Add(canonical.Substring(i, Math.Min(4, canonical.Length - i)));
        }

        return string.Join("-", groups);
    }

    public static int CountMatches(string issuedCode, string currentCode)
    {
        var issued = Parse(issuedCode);
        var current = Parse(currentCode);
        if (issued is null || current is null)
        {
            return 0;
        }

        // Two Absent tokens never match, so the result counts only the signals that both codes
        // report with the same token, from 0 to 4.
        return SignalOrder.Count(kind =>
            issued[kind] != Absent &&
            current[kind] != Absent &&
            string.Equals(issued[kind], current[kind], StringComparison.Ordinal));
    }

    public static int SignalsPresent(string code)
    {
        var parsed = Parse(code);
        return parsed is null ? 0 : SignalOrder.Count(k => parsed[k] != Absent);
    }

    private static string Checksum(string body) =>
        Encode(SHA256.HashData(Encoding.UTF8.GetBytes(Salt + "|check|" + body)), CheckChars);

    /// <summary>
    /// Emits the next 5 unread bits for each character, loading a byte whenever fewer than 5
    /// remain. Five characters read four bytes, and three read two.
    /// </summary>
    private static string Encode(byte[] bytes, int chars)
    {
        var sb = new StringBuilder(chars);
        int buffer = 0;
        int bits = 0;
        int index = 0;

        while (sb.Length < chars)
        {
            if (bits < 5)
            {
                buffer = (buffer << 8) | bytes[index++ % bytes.Length];
                bits += 8;
            }

            var value = (buffer >> (bits - 5)) & 31;
            bits -= 5;
            sb.Append(Alphabet[value]);
        }

        return sb.ToString();
    }

    private static string Normalise(string? v) =>
        new string((v ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
}
