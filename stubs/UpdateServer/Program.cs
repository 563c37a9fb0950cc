/*
 * Stand-in for the vendor's update server, which cannot be had here: it serves the signed update
 * manifest and the installer it names (download/{name}, with byte ranges, as UpdateService fetches
 * them) from the folder given with --root, and takes the batch of Munim questions MunimQuestions
 * posts (api/munim/questions), appending each line it accepts to munim-questions.jsonl in that folder.
 * It serves https only (the manifest's installer URL must be https) with a certificate made at each
 * start for 127.0.0.1, whose public part it writes to server-cert.pem in the folder for clients to pin.
 * Start it with --urls https://127.0.0.1:5073 --root <folder>; the desktop reaches the manifest through
 * RENVIVO_UPDATE_URL.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
var root = Path.GetFullPath(builder.Configuration["root"] ?? throw new ArgumentException("--root <folder> is required"));
Directory.CreateDirectory(root);

// A certificate for 127.0.0.1 alone, made now and pinned by the clients through server-cert.pem.
using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddIpAddress(IPAddress.Loopback);
request.CertificateExtensions.Add(names.Build());
using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
File.WriteAllText(Path.Combine(root, "server-cert.pem"), cert.ExportCertificatePem());
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = cert));

var app = builder.Build();
var leaf = new Regex(@"^[A-Za-z0-9][A-Za-z0-9._-]*$");
var gate = new object();

// The manifest and the installer, by leaf name only: nothing outside the folder is reachable.
app.MapGet("download/{name}", (string name) =>
{
    var path = Path.Combine(root, name);
    if (!leaf.IsMatch(name) || !File.Exists(path)) return Results.NotFound();
    var type = name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream";
    return Results.File(path, type, enableRangeProcessing: true);
});

// One batch: licenceId, machineCode and lines of {t, k, a, p, at}; every line needs its question text.
app.MapPost("api/munim/questions", (Batch b) =>
{
    if (string.IsNullOrWhiteSpace(b.LicenceId) || string.IsNullOrWhiteSpace(b.MachineCode))
        return Results.BadRequest(new { error = "the batch names no licence or machine" });
    if (b.Lines is not { Count: > 0 } || b.Lines.Any(l => string.IsNullOrWhiteSpace(l.T)))
        return Results.BadRequest(new { error = "the batch holds no lines, or a line without its question" });
    var rows = b.Lines.Select(l => JsonSerializer.Serialize(new { b.LicenceId, b.MachineCode, l.T, l.K, l.A, l.P, l.At }) + "\n");
    lock (gate) File.AppendAllText(Path.Combine(root, "munim-questions.jsonl"), string.Concat(rows));
    return Results.Ok(new { taken = b.Lines.Count });
});

app.Run();

record Line(string? T, string? K, string? A, string? P, string? At);
record Batch(string? LicenceId, string? MachineCode, List<Line>? Lines);
