/*
 * Shared test helpers: a throw-away folder, and the way to the update server's stand-in
 * (stubs/UpdateServer, started by test.sh) - its URL from RENVIVO_UPDATE_URL, its folder from
 * RENVIVO_UPDATE_STUB_DIR, and an HttpClient that trusts only the certificate it made.
 */
using System.Security.Cryptography.X509Certificates;

namespace GarroTo.Desktop.Tests;

public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("garroto-test-").FullName;

    public string Sub(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

public static class UpdateStub
{
    static string Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v
        ? v : throw new InvalidOperationException(name + " is not set: run the tests through test.sh");

    /// <summary>The manifest address the desktop reads (RENVIVO_UPDATE_URL).</summary>
    public static Uri ManifestUrl => new(Env("RENVIVO_UPDATE_URL"));

    /// <summary>The folder the stand-in serves from and writes the Munim batches to.</summary>
    public static string Folder => Env("RENVIVO_UPDATE_STUB_DIR");

    /// <summary>Where a file put in <see cref="Folder"/> is served.</summary>
    public static Uri Served(string name) => new(ManifestUrl, name);

    public static HttpClient Client(Uri? baseAddress = null)
    {
        var pinned = X509Certificate2.CreateFromPem(File.ReadAllText(System.IO.Path.Combine(Folder, "server-cert.pem")));
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert is not null && cert.RawData.AsSpan().SequenceEqual(pinned.RawData)
        };
        return new HttpClient(handler) { BaseAddress = baseAddress };
    }
}
