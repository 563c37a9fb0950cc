/*
 * Edits one element of a stored JSON array by splicing bytes: Scan finds where each element starts and
 * ends with its "id" (and one other field) as text, Build puts a new element in one slot, or at the end,
 * or takes one out, and leaves every other byte as it was.
 */
using System.Text;
using System.Text.Json;

namespace Renvivo.GarroTo.Desktop;

internal static class JsonArraySplice
{
    /// <summary>One element: its bytes are [Start, End); Id and Field are its "id" and scanned field as text, or null.</summary>
    public sealed record Slot(int Start, int End, string? Id, string? Field);

    /// <summary>The elements of a JSON array, or null when <paramref name="src"/> is not one.</summary>
    public static List<Slot>? Scan(byte[] src, string? field = null)
    {
        var slots = new List<Slot>();
        try
        {
            var r = new Utf8JsonReader(src);
            if (!r.Read() || r.TokenType != JsonTokenType.StartArray) return null;
            while (r.Read() && r.TokenType != JsonTokenType.EndArray)
            {
                int start = (int)r.TokenStartIndex;
                string? id = null, value = null;
                if (r.TokenType == JsonTokenType.StartObject)
                {
                    while (r.Read() && r.TokenType == JsonTokenType.PropertyName)
                    {
                        var name = r.GetString();
                        r.Read();
                        if (name == "id") id = Text(ref r, src);
                        else if (field != null && name == field) value = Text(ref r, src);
                        r.Skip();
                    }
                }
                else r.Skip();
                slots.Add(new Slot(start, (int)r.BytesConsumed, id, value));
            }
            if (r.TokenType != JsonTokenType.EndArray || r.Read()) return null;
        }
        catch (JsonException) { return null; }
        return slots;
    }

    // A string gives its value, any other token its JSON text (the number 12 gives "12").
    private static string? Text(ref Utf8JsonReader r, byte[] src) => r.TokenType switch
    {
        JsonTokenType.String => r.GetString(),
        JsonTokenType.Number or JsonTokenType.True or JsonTokenType.False => Encoding.UTF8.GetString(r.ValueSpan),
        _ => null,
    };

    public static int IndexOf(List<Slot> slots, string id)
        => slots.FindIndex(s => string.Equals(s.Id, id, StringComparison.Ordinal));

    public static ReadOnlySpan<byte> Raw(byte[] src, Slot slot) => src.AsSpan(slot.Start, slot.End - slot.Start);

    /// <summary>The array with slot <paramref name="index"/> replaced by <paramref name="raw"/>; index -1 appends it,
    /// and a null <paramref name="raw"/> takes the slot out with its comma.</summary>
    public static string Build(byte[] src, List<Slot> slots, int index, byte[]? raw)
    {
        int cut, end;
        byte[] put = raw ?? Array.Empty<byte>();
        if (index < 0)
        {
            end = cut = Array.LastIndexOf(src, (byte)']');
            if (slots.Count > 0) put = [(byte)',', .. put];
        }
        else if (raw != null) (cut, end) = (slots[index].Start, slots[index].End);
        else if (index > 0) (cut, end) = (slots[index - 1].End, slots[index].End);
        else (cut, end) = (slots[0].Start, slots.Count > 1 ? slots[1].Start : slots[0].End);
        byte[] spliced = [.. src.AsSpan(0, cut), .. put, .. src.AsSpan(end)];
        return Encoding.UTF8.GetString(spliced);
    }
}
