/*
 * Makes a bill a web page: the PDF goes to the vendor's bill page service with the licence number,
 * this computer's code, the shop's name and the amount, and the service answers with the page's
 * address. RENVIVO_BILLSHARE_URL points it at another service. A refusal comes back as the service's
 * reason; a network failure as a plain message. Nothing here throws for either.
 */
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace Renvivo.GarroTo.Desktop;

public static class BillShare
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    // Overridable with the RENVIVO_BILLSHARE_URL environment variable.
    const string DefaultService = "https://bookvendor.example/";
    public static string ServiceBase =>
        Environment.GetEnvironmentVariable("RENVIVO_BILLSHARE_URL") is { Length: > 0 } u
            ? (u.EndsWith('/') ? u : u + "/")
            : DefaultService;

    /// The page's address, or the reason there is none.
    public sealed record Result(bool Ok, string Url, string Error);

    public static async Task<Result> UploadAndLink(string pdfPath, string suggestedName, string? licenceId,
        string machineCode, string shopName, string amount)
    {
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(await File.ReadAllBytesAsync(pdfPath));
        file.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        form.Add(file, "file", string.IsNullOrWhiteSpace(suggestedName) ? "GarroTo.pdf" : suggestedName);
        form.Add(new StringContent(licenceId ?? ""), "licenceId");
        form.Add(new StringContent(machineCode ?? ""), "machine");
        form.Add(new StringContent(shopName ?? ""), "shop");
        form.Add(new StringContent(amount ?? ""), "amount");
        try
        {
            using var res = await Http.PostAsync(ServiceBase + "bills", form);
            var body = await res.Content.ReadAsStringAsync();
            JsonNode? json = null;
            try { json = JsonNode.Parse(body); } catch (System.Text.Json.JsonException) { }
            string url = json?["url"]?.GetValue<string>() ?? "";
            if (res.IsSuccessStatusCode && url.Length > 0) return new Result(true, url, "");
            string why = json?["error"]?.GetValue<string>() ?? "";
            return new Result(false, "", why.Length > 0 ? why : $"The bill page service answered {(int)res.StatusCode}.");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new Result(false, "", "Could not reach the bill page service. Check the internet connection.");
        }
    }
}
