/*
 * Turns untrusted receipt text into one printable line of bounded length, and turns a typed phone
 * number into ten dialable digits or an empty string. Holder is Text with the name limit,
 * upper-cased, while Mobile works on its own.
 */
namespace Renvivo.GarroTo.Desktop;

// One line on a printed phone receipt. The words come from outside, so they are read, not trusted: held together, kept to a
// single line, sane length, and no invisible or direction-changing characters.
public static class PhoneLabel
{
    /// <summary>
    /// The limits Text applies are counted in text elements, so an accented letter built from two
    /// chars counts as one.
    /// </summary>
    public const int MaxHolder = 40;
    public const int MaxModel = 40;
    public const int MaxAppVersion = 20;
    public const int MaxCode = 24;

    public static string Text(string? raw, int max)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        var sb = new System.Text.StringBuilder(Math.Min(raw.Length, max * 4));
        bool pendingSpace = false;
        foreach (char ch in raw)
        {
            var cat = char.GetUnicodeCategory(ch);
            // Whitespace is tested before the category filter, so a tab or newline (category
            // Control) becomes a space instead of vanishing. A space is written only before a kept
            // character, so "  a \t\n b " gives "a b".
            if (char.IsWhiteSpace(ch)) { pendingSpace = sb.Length > 0; continue; }                  // break; collapse runs; none leading
            // Surrogate halves have category Surrogate, which is outside this range, so characters
            // beyond the basic plane, such as emoji, are kept.
            if ((cat >= System.Globalization.UnicodeCategory.LineSeparator && cat <= System.Globalization.UnicodeCategory.Format)
                || cat == System.Globalization.UnicodeCategory.PrivateUse
                || cat == System.Globalization.UnicodeCategory.OtherNotAssigned) continue;          // no joiner/RLO/bidi trick survives to be drawn (Format and PrivateUse are outside char.IsControl)
            if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
            sb.Append(ch);
        }
        string clean = sb.ToString();
        var te = System.Globalization.StringInfo.GetTextElementEnumerator(clean);
        int keep = 0, cut = clean.Length;
        while (te.MoveNext())
        {
            // Stops at the start of element max+1. With max 3, "ab cd" cuts to "ab " and TrimEnd
            // leaves "ab"; max 0 gives an empty string.
            if (keep == max) { cut = te.ElementIndex; break; }
            keep++;
        }
        // Clipped by text elements, so a combined character is never split.
        return clean.Substring(0, cut).TrimEnd();
    }

    // A person's name is printed in capitals.
    public static string Holder(string? raw) => Text(raw, MaxHolder).ToUpperInvariant();

    // A phone number the counter can dial: exactly ten digits starting 6-9, once a leading 91 (twelve digits) or a trunk 0
    // (eleven digits) is dropped. Spaces, brackets, '-' and '.' are ignored and a '+' only before the first digit; any other
    // character refuses the WHOLE line rather than being cleaned into digits we did not see.
    public static string Mobile(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw.Length > 32) return "";
        var digits = new System.Text.StringBuilder(16);
        foreach (char ch in raw)
        {
            if (ch is >= '0' and <= '9') { digits.Append(ch); continue; }
            if (ch is ' ' or '(' or ')' or '-' or '.') continue;
            if (ch == '+' && digits.Length == 0) continue;
            return "";
        }
        string d = digits.ToString();
        // The country code is dropped only at twelve digits: "+91 98765-43210" gives 9876543210,
        // while a ten-digit 9123456789 stays as it is, and 5123456789 fails the 6-9 test and
        // returns empty.
        if (d.Length == 12 && d.StartsWith("91", StringComparison.Ordinal)) d = d[2..];
        else if (d.Length == 11 && d[0] == '0') d = d[1..];
        return d.Length == 10 && d[0] is >= '6' and <= '9' ? d : "";
    }
}
