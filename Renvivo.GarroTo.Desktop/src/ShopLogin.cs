/*
 * The shop log-in with the vendor's licence server, through the HttpClient the caller hands in: a
 * code is sent to the shop's phone or email (StartAsync), the code is checked and the server answers
 * with a log-in token and the shop's licences (VerifyAsync), and one of those licences is put on this
 * computer (UseAsync), verified and installed exactly like an imported licence file. The answers come
 * in the licence server's own envelope (success, reason, licence, as LicenceService reads activation);
 * the token is kept by the caller and never sent to the page. LicenceServer below is the one way the
 * desktop posts to that server.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Renvivo.Licensing.Domain;

namespace Renvivo.GarroTo.Desktop;

public static class ShopLogin
{
    /// <summary>The server's answer: whether it agreed, its reason or message, and its whole body
    /// (always a JSON object).</summary>
    public sealed record Reply(bool Ok, string Message, JsonElement Body);

    public static Task<Reply> StartAsync(HttpClient http, string contact)
        => LicenceServer.PostAsync(http, "api/shop/login/start", new { contact });

    public static Task<Reply> VerifyAsync(HttpClient http, string contact, string code)
        => LicenceServer.PostAsync(http, "api/shop/login/verify", new { contact, code });

    /// <summary>The verify answer as the page sees it: ok, message and what else the server sent,
    /// less the log-in token.</summary>
    public static string VerifyJson(Reply r, JsonSerializerOptions options)
    {
        var page = new Dictionary<string, object?> { ["ok"] = r.Ok, ["message"] = r.Message };
        foreach (var p in r.Body.EnumerateObject())
            if (p.Name is not ("token" or "success" or "reason"))
                page[p.Name] = p.Value;
        return JsonSerializer.Serialize(page, options);
    }

    /// <summary>Asks the server for the shop's licence for this computer and installs it.</summary>
    public static async Task<(bool Ok, string Message, string Kind, string Company)> UseAsync(
        HttpClient http, string token, string licenceId, string machineCode, string appDataDir)
    {
        var r = await LicenceServer.PostAsync(http, "api/shop/licence/use", new { licenceId, machineCode }, token);
        if (!r.Ok) return (false, r.Message, "", "");
        var installed = LicenceInstall.Install(LicenceServer.LicenceIn(r.Body), appDataDir, machineCode, []);
        return installed.Ok
            ? (true, r.Message, LicenceServer.Text(r.Body, "kind"), installed.Company)
            : (false, installed.Error, "", "");
    }
}

internal static class LicenceServer
{
    private static readonly JsonElement NoBody = JsonDocument.Parse("{}").RootElement.Clone();

    /// <summary>Posts the request as JSON (with the log-in token, when there is one) and reads the
    /// server's envelope. A server that cannot be reached, or answers with something else, is a refusal.</summary>
    public static async Task<ShopLogin.Reply> PostAsync(HttpClient http, string route, object request, string? token = null)
    {
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, route) { Content = JsonContent.Create(request) };
            if (token is not null) message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await http.SendAsync(message);
            JsonElement body;
            try
            {
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                body = doc.RootElement.Clone();
            }
            catch (JsonException) { body = default; }
            if (body.ValueKind != JsonValueKind.Object)
                return new ShopLogin.Reply(false,
                    $"The licence server answered ({(int)response.StatusCode}) with something GarroTo cannot read. Please try again later.", NoBody);
            bool ok = body.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
            var reason = Text(body, "reason");
            return new ShopLogin.Reply(ok, ok || reason.Length > 0 ? reason : "The licence server refused, without giving a reason.", body);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new ShopLogin.Reply(false,
                "Could not reach the licence server. Check your internet connection and try again. (" + e.GetType().Name + ")", NoBody);
        }
    }

    /// <summary>A string property of the body, or "" when it has none.</summary>
    public static string Text(JsonElement body, string name)
        => body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>The signed licence file in the body, or null when it carries none.</summary>
    public static LicenceFile? LicenceIn(JsonElement body)
    {
        if (!body.TryGetProperty("licence", out var l) || l.ValueKind != JsonValueKind.Object) return null;
        try { return l.Deserialize<LicenceFile>(JsonSerializerOptions.Web); }
        catch (JsonException) { return null; }
    }
}
