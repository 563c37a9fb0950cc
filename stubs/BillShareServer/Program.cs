/*
 * Stand-in for the vendor's bill page service, which cannot be had here. POST /bills takes a
 * multipart form (file: the PDF; licenceId, machine, shop, amount), stores the PDF under a new id in
 * a folder of its own and answers {"url": ".../b/<id>"}, the address it then serves the PDF at. A form
 * with no licence number, or a file that is not a PDF, is refused with {"error": reason}.
 * Start it with --urls (e.g. --urls http://127.0.0.1:5072/); the desktop reaches it through
 * RENVIVO_BILLSHARE_URL.
 */
using System.Collections.Concurrent;

var app = WebApplication.CreateBuilder(args).Build();

var folder = Path.Combine(Path.GetTempPath(), $"billshare-stand-in-{Environment.ProcessId}");
Directory.CreateDirectory(folder);
var bills = new ConcurrentDictionary<string, string>();

app.MapPost("/bills", async (HttpRequest req) =>
{
    if (!req.HasFormContentType) return Results.BadRequest(new { error = "The bill must come as a form." });
    var form = await req.ReadFormAsync();
    if (string.IsNullOrWhiteSpace(form["licenceId"]))
        return Results.Json(new { error = "Bill pages are for a registered copy. Register GarroTo first." }, statusCode: 403);
    var file = form.Files["file"];
    if (file is null || file.Length == 0) return Results.BadRequest(new { error = "No bill came with the request." });

    using var ms = new MemoryStream();
    await file.CopyToAsync(ms);
    var bytes = ms.ToArray();
    if (bytes.Length < 5 || System.Text.Encoding.ASCII.GetString(bytes, 0, 5) != "%PDF-")
        return Results.BadRequest(new { error = "That file is not a PDF." });

    var id = Guid.NewGuid().ToString("N");
    var path = Path.Combine(folder, id + ".pdf");
    await File.WriteAllBytesAsync(path, bytes);
    bills[id] = path;
    return Results.Json(new { url = $"{req.Scheme}://{req.Host}/b/{id}" });
});

app.MapGet("/b/{id}", (string id) =>
    bills.TryGetValue(id, out var path) ? Results.File(path, "application/pdf") : Results.NotFound());

app.Run();
