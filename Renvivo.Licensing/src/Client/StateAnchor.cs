/*
 * Where a LicenceService state record is kept, and the MAC that makes the record tamper-evident.
 */
using System.Security.Cryptography;
using System.Text;

namespace Renvivo.Licensing.Client;

/// <summary>One place a state record is kept. Read gives null when there is nothing readable.</summary>
public interface IStateAnchor
{
    string? Read();
    void Write(string json);
}

/// <summary>A state record kept in one file; a missing or unreadable file reads as null.</summary>
public sealed class FileStateAnchor(string path, string name) : IStateAnchor
{
    public string Name { get; } = name;

    public string? Read()
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch { return null; }
    }

    public void Write(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, json);
    }
}

/// <summary>HMAC-SHA256 over a purpose and its parts, so a hand-edited state record is noticed.</summary>
public static class StateMac
{
    private static readonly byte[] Key = Encoding.UTF8.GetBytes("renvivo:state-mac:v1");

    public static string Compute(string purpose, params string[] parts)
        => Convert.ToHexString(HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(purpose + "\n" + string.Join("\n", parts))));

    public static bool Matches(string purpose, string? mac, params string[] parts)
        => mac is not null && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Compute(purpose, parts)), Encoding.ASCII.GetBytes(mac.ToUpperInvariant()));

    public static string Iso(DateOnly date) => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
