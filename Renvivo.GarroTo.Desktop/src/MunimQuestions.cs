/*
 * Turns a script result holding a JSON-encoded string of question objects into Line records, then
 * posts the lines whose question text passes Safe as one JSON batch tagged with the licence and
 * machine. Parse runs before SendAsync, which filters each line again through Safe. SendAsync's
 * return value tells the caller how many lines count as handled.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
namespace Renvivo.GarroTo.Desktop;
/// <summary>
/// Product signal: questions shopkeepers asked Munim, each with its short keys and
/// timestamp, parsed from a script result and posted in one batch. Text that looks
/// like a phone number, a GST tax-ID or an email is never sent.
/// </summary>
public static class MunimQuestions
{
    public const string Route = "api/munim/questions";
    public const int MaxLines = 200;
    public const int MaxText = 200;
    public static List<Line> Parse(string? scriptResult)
    {
        var lines = new List<Line>();
        if (string.IsNullOrWhiteSpace(scriptResult) || scriptResult == "null") return lines;
        try
        {
            // The result is expected to be JSON twice over: a JSON string whose content is itself
            // a JSON array. It is decoded to a string first and then parsed again, and a result
            // that is not a JSON string throws and ends in an empty list.
            var raw = JsonSerializer.Deserialize<string>(scriptResult) ?? "[]";
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return lines;
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                // Elements past the first 200 are ignored, not reported.
                if (lines.Count >= MaxLines) break;
                // A non-object element, a missing key or a non-string value yields an empty
                // string. Other values are clipped to the field's limit.
                string S(string n, int max) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
                    ? Clip(v.GetString() ?? "", max) : "";
                lines.Add(new Line(S("t", MaxText), S("k", 12), S("a", 120), S("p", 120), S("at", 40)));
            }
        }
        catch (JsonException) { lines.Clear(); }
        return lines;
    }
    /// <summary>True when the text is safe to send: not empty, no email, no run of
    /// seven or more digits (a phone number) and no GST tax-ID.
    /// </summary>
    public static bool Safe(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        if (text.Contains('@')) return false;                 // an email someone typed by mistake
        var run = 0;                                         // seven or more digits in a row → a number, not a question
        foreach (var c in text)
        {
            // Spaces, hyphens, dots and slashes keep the run going, so "98 765-43 21" is rejected
            // on its seventh digit.
            if (char.IsDigit(c)) { if (++run >= 7) return false; }
            else if (c is not (' ' or '-' or '.' or '/')) run = 0;
        }
        return !Regex.IsMatch(text, @"\b\d{2}[A-Z]{5}\d{4}[A-Z][0-9A-Z]Z[0-9A-Z]\b", RegexOptions.IgnoreCase);
    }
    /// <summary>POST the batch as JSON. Returns the number of lines handled: all of them
    /// on success or when none was safe to send, 0 on failure.</summary>
    public static async Task<int> SendAsync(HttpClient http, string licenceId, string machineCode,
                                            IReadOnlyList<Line> lines,
                                            CancellationToken ct = default)
    {
        if (lines.Count == 0) return 0;
        var rows = new List<object>();
        foreach (var l in lines)
        {
            // Dropped lines are still counted in the returned total.
            if (l.T.Length == 0 || !Safe(l.T)) continue; // a phone number, GST tax-ID or email — the question embeds user-typed text
            rows.Add(new { t = l.T, k = l.K, a = l.A, p = l.P, at = l.At });
        }
        if (rows.Count == 0) return lines.Count; // nothing safe to send
        try
        {
            using var resp = await http.PostAsJsonAsync(Route, new { licenceId, machineCode, lines = rows }, ct);
            // A non-success status reports 0 handled lines, like the network, cancellation and
            // serialization errors caught below.
            return resp.IsSuccessStatusCode ? lines.Count : 0;
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is NotSupportedException) { return 0; }
    }
    static string Clip(string s, int max) => s.Length <= max ? s : s[..max];
    public sealed record Line(string T, string K, string A, string P, string At);
}
