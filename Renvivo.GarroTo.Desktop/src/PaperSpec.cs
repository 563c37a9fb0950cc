/*
 * The paper the page asks for, as JSON: {"wMm":80,"hMm":200,"marginMm":3,"kind":"roll"}. Parse gives
 * null for no paper: empty or unreadable text, or a width or height that is not above zero. Callers
 * then print on A4.
 */
using System.Text.Json;

namespace Renvivo.GarroTo.Desktop;

public sealed class PaperSpec
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public double WMm { get; set; }
    public double HMm { get; set; }
    public double MarginMm { get; set; }                             // the same on all four sides
    public string? Kind { get; set; }                                // "roll", "label", "half", or none

    public static PaperSpec? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var p = JsonSerializer.Deserialize<PaperSpec>(json, Json);
            return p is { WMm: > 0, HMm: > 0 } ? p : null;
        }
        catch (JsonException) { return null; }
    }
}
