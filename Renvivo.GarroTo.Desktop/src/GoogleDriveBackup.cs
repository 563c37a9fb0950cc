using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Renvivo.GarroTo.Desktop;

/// <summary>
/// Keeps a copy of the backup file in a Google Drive folder the owner's own, so the books are
/// recoverable even when this computer is stolen, lost or has its disk die.
///
/// How it works on their machine: they press Connect once and sign in to their own Google account
/// in their browser. GarroTo only uploads into one folder it made for the merchant, and can see
/// nothing else in their Drive. The sign-in details stay on their computer only.
///
/// It is best effort and never stops the sale in front of the customer. When an upload fails the
/// reason is kept in the saved state.
///
/// Needs one GOOGLE_CLIENT_ID / GOOGLE_CLIENT_SECRET pair on this build for the copy feature to be
/// available at all, and nothing of it when that is missing. A build without one still connects
/// and uploads, given such a file named in the RENVIVO_GOOGLE_ENV environment variable.
/// </summary>
public static class GoogleDriveBackup
{
    /// <summary>What GarroTo is allowed to do, nothing more. It cannot see or change anything else
    /// in the merchant's Drive, not even the existence of their other files.</summary>
    public const string Scopes = "https://www.googleapis.com/auth/drive.file https://www.googleapis.com/auth/userinfo.email";

    const string AuthUrl = "https://accounts.google.com/o/oauth2/v2/auth";
    const string TokenUrl = "https://oauth2.googleapis.com/token";
    const string RevokeUrl = "https://oauth2.googleapis.com/revoke";
    const string UserInfoUrl = "https://www.googleapis.com/oauth2/v3/userinfo";
    const string Api = "https://www.googleapis.com/drive/v3";
    const string UploadApi = "https://www.googleapis.com/upload/drive/v3";

    /// <summary>Name of the folder GarroTo keeps the copies in. Its own, separate from the
    /// merchant's other files, so cleanup can never touch those.</summary>
    public const string FolderName = "GarroTo Backups";

    /// <summary>How long every copy is kept.</summary>
    public const int KeepDays = 90;

    /// <summary>At this share of their space used they are asked to free something off.</summary>
    public const double AskAtFraction = 0.7;

    /// <summary>When "Not now" is pressed, they are left alone for a week before being asked again.</summary>
    public const int AskAgainDays = 7;

    /// <summary>Sign-in when GarroTo was compiled without one.</summary>
    public static ClientInfo? ClientOverride { get; set; }

    static ClientInfo? _client;
    static bool _clientLoaded;

    /// <summary>One sign-in for GarroTo, shared by every merchant's Backup this database copies to.</summary>
    public static ClientInfo? Client
    {
        get
        {
            if (ClientOverride is not null) return ClientOverride;
            if (_clientLoaded) return _client;
            _clientLoaded = true;
            try
            {
                var fromEnv = Environment.GetEnvironmentVariable("RENVIVO_GOOGLE_ENV");
                string? text = null;
                if (!string.IsNullOrWhiteSpace(fromEnv) && File.Exists(fromEnv)) text = File.ReadAllText(fromEnv);
                if (text is null)
                {
                    using var s = System.Reflection.Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("Renvivo.GarroTo.Desktop.google.env");
                    if (s is not null) using (var r = new StreamReader(s)) text = r.ReadToEnd();
                }
                _client = text is null ? null : ParseEnv(text);
            }
            catch { _client = null; }
            return _client;
        }
    }

    /// <summary>Reads a .env file. Taken apart, so the reading can be tested without a real sign-in.</summary>
    public static ClientInfo? ParseEnv(string? text)
    {
        string id = "", secret = "";
        foreach (var raw in (text ?? "").TrimStart('\uFEFF').Split('\n'))
        {
            var line = raw.Trim();
            var eq = line.IndexOf('=');
            if (line.StartsWith("#") || eq <= 0) continue;
            var key = line[..eq].Trim();
            var val = line[(eq + 1)..].Trim().Trim('"');
            if (key == "GOOGLE_CLIENT_ID") id = val;
            else if (key == "GOOGLE_CLIENT_SECRET") secret = val;
        }
        return id.Length > 0 && secret.Length > 0 ? new ClientInfo(id, secret) : null;
    }

    /// <summary>HTTP for everything that talks to Google. Overridden by the tests; life never replaces it.</summary>
    public static Func<HttpClient> HttpFactory { get; set; } = () => new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

    static string StatePath(string configDir) => Path.Combine(configDir, "gdrive.json");

    /// <summary>What we remember about their copies. The sign-in details are kept only in protected form.</summary>
    public static State Read(string configDir)
    {
        try
        {
            var file = StatePath(configDir);
            if (File.Exists(file)) return JsonSerializer.Deserialize<State>(File.ReadAllText(file)) ?? new State();
        }
        catch { }
        return new State();
    }

    static readonly object _gate = new();

    public static void Write(string configDir, State st)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(configDir);
            var file = StatePath(configDir);
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(st, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, file, overwrite: true);
        }
    }

    /// <summary>True once they have pressed Connect and it went through. Needs the sign-in too:
    /// a saved folder id with no saved account behind it is not an upload.</summary>
    public static bool IsConnected(string configDir)
        => Read(configDir).RefreshTokenProtected.Length > 0;

    public static string StateJson(string configDir, DateTime now)
    {
        var st = Read(configDir);
        var last = st.Uploads.OrderByDescending(u => u.At, StringComparer.Ordinal).FirstOrDefault();
        var frac = st.LimitBytes > 0 ? (double)st.UsedBytes / st.LimitBytes : 0;
        return JsonSerializer.Serialize(new
        {
            available = Client is not null,
            connected = st.RefreshTokenProtected.Length > 0,
            email = st.Email,
            lastAt = st.LastAt,
            lastOk = st.LastOk,
            lastError = st.LastError,
            last = last is null ? null : new { day = last.Day, at = last.At, booksUpTo = last.BooksUpTo, link = last.Link, bytes = last.Bytes },
            usedBytes = st.UsedBytes,
            limitBytes = st.LimitBytes,
            oursBytes = st.OursBytes,
            usedFraction = Math.Round(frac, 4),
            askNeeded = ShouldAsk(st, now),
            emailLink = st.EmailLink,
            copies = st.Uploads.Count,
        });
    }

    /// <summary>True when the merchant is nearly out of space AND the books are backed up there,
    /// so freeing something off is both possible and worth asking. Never asks when they are not connected.</summary>
    public static bool ShouldAsk(State st, DateTime now)
    {
        if (st.LimitBytes <= 0 || st.RefreshTokenProtected.Length == 0) return false;
        var frac = (double)st.UsedBytes / st.LimitBytes;
        if (frac >= 0.9) return true;                       // close to being full, ask regardless
        if (frac < AskAtFraction) return false;
        return !(DateTime.TryParse(st.AskSnoozedUntil, null,
                                   System.Globalization.DateTimeStyles.RoundtripKind, out var until)
                 && now < until);
    }

    /// <summary>Stops asking for a week.</summary>
    public static void Snooze(string configDir, DateTime now)
    {
        var st = Read(configDir);
        st.AskSnoozedUntil = now.AddDays(AskAgainDays).ToString("o");
        Write(configDir, st);
    }

    /// <summary>Turns the "email this link to yourself" off and on.</summary>
    public static void SetEmailLink(string configDir, bool on)
    {
        var st = Read(configDir);
        st.EmailLink = on;
        Write(configDir, st);
    }

    /// <summary>
    /// Which copies to throw away to get back under the limit: none inside <see cref="KeepDays"/>,
    /// one per month further back, and never the newest one. Only files that say which day
    /// they are are considered, so nothing GarroTo did not put there is ever deleted.
    /// </summary>
    public static List<Copy> PlanCleanup(IEnumerable<Copy> copies, DateTime today)
    {
        var dated = new List<(Copy c, DateTime when)>();
        foreach (var c in copies.ToList())
        {
            if (DateTime.TryParseExact(c.Day, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var d))
                dated.Add((c, d));
        }
        if (dated.Count == 0) return new List<Copy>();

        var newest = dated.Max(x => x.when);
        var cutoff = today.Date.AddDays(-(KeepDays - 1));
        var monthKeep = dated.Where(x => x.when < cutoff)
            .GroupBy(x => (x.when.Year, x.when.Month))
            .Select(g => g.OrderByDescending(x => x.when).ThenByDescending(x => x.c.Id, StringComparer.Ordinal).First().c)
            .ToHashSet();

        return dated.Where(x => x.when < cutoff && x.when != newest && !monthKeep.Contains(x.c))
                    .Select(x => x.c).ToList();
    }

    // --- connecting ------------------------------------------------------------------------

    /// <summary>Base 64 with Google's rules: no "=", "+" or "/".</summary>
    public static string Base64Url(byte[] b)
        => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>code_verifier and its code_challenge. The verifier never leaves this process.</summary>
    public static (string Verifier, string Challenge) NewPkce()
    {
        var v = Base64Url(RandomNumberGenerator.GetBytes(48));
        using var s = SHA256.Create();
        return (v, Base64Url(s.ComputeHash(System.Text.Encoding.ASCII.GetBytes(v))));
    }

    /// <summary>The address they open. "openBrowser" is given its own method so the tests never
    /// open a real browser.</summary>
    public static string AuthorizeUrl(ClientInfo c, string redirect, string state, string challenge)
        => AuthUrl + "?response_type=code"
         + "&client_id=" + Uri.EscapeDataString(c.Id)
         + "&redirect_uri=" + Uri.EscapeDataString(redirect)
         + "&scope=" + Uri.EscapeDataString(Scopes)
         + "&state=" + Uri.EscapeDataString(state)
         + "&code_challenge=" + challenge + "&code_challenge_method=S256"
         + "&access_type=offline&prompt=consent";

    /// <summary>
    /// Signs them in: opens their browser, waits on a one-off port for Google to bring them back,
    /// swaps the one-time code for a lasting access to that one folder, and checks it is theirs.
    /// </summary>
    /// <returns>"" on success, else a sentence they can understand.</returns>
    public static async Task<string> ConnectAsync(string configDir, Action<string> openBrowser,
                                                  CancellationToken ct = default)
    {
        var c = Client;
        if (c is null) return "Google Drive is not available in this build.";

        var lis = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        lis.Start();
        var port = ((System.Net.IPEndPoint)lis.LocalEndpoint).Port;
        lis.Stop();
        var redirect = $"http://127.0.0.1:{port}/";

        var (verifier, challenge) = NewPkce();
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));

        using var http = new System.Net.HttpListener();
        http.Prefixes.Add(redirect);
        try { http.Start(); }
        catch (Exception ex) { return "Could not start the sign-in on this computer: " + ex.Message; }

        try { openBrowser(AuthorizeUrl(c, redirect, state, challenge)); }
        catch (Exception ex) { return "Could not open the browser: " + ex.Message; }

        string code = "", error = "";
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            timeout.CancelAfter(TimeSpan.FromMinutes(5));
            // Loop rather than take the first hit: something this port gets poked by is ignored,
            // and only the address Google redirects back to finishes the sign-in.
            System.Net.HttpListenerContext ctx;
            System.Collections.Specialized.NameValueCollection q;
            while (true)
            {
                var getCtx = http.GetContextAsync();
                if (await Task.WhenAny(getCtx, Task.Delay(Timeout.Infinite, timeout.Token)).ConfigureAwait(false) != getCtx)
                    return "The Google sign-in was not finished in time. Press Connect again.";
                ctx = await getCtx.ConfigureAwait(false);
                q = System.Web.HttpUtility.ParseQueryString(ctx.Request.Url?.Query ?? "");
                if (q["state"] is not null || q["error"] is not null) break;
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
            bool ok = q["state"] == state && !string.IsNullOrEmpty(q["code"]);
            code = ok ? q["code"]! : "";
            error = ok ? "" : q["error"] == "access_denied"
                ? "Google access was not allowed."
                : "The Google sign-in did not complete.";
            var reply = ok
                ? "<h2>GarroTo is connected to your Google Drive.</h2><p>You can close this tab and go back to GarroTo.</p>"
                : $"<h2>Not connected.</h2><p>{System.Net.WebUtility.HtmlEncode(error)} Go back to GarroTo and press Connect again.</p>";
            var pg = System.Text.Encoding.UTF8.GetBytes("<!doctype html><meta charset=utf-8><title>GarroTo</title>" +
                                                         "<body style=\"font-family:sans-serif;padding:40px\">" + reply);
            ctx.Response.ContentType = "text/html; charset=utf-8";
            ctx.Response.ContentLength64 = pg.Length;
            await ctx.Response.OutputStream.WriteAsync(pg, 0, pg.Length).ConfigureAwait(false);
            ctx.Response.Close();
        }

        if (error.Length > 0) return error;
        return await FinishConnectAsync(configDir, c, code, verifier, redirect).ConfigureAwait(false);
    }

    /// <summary>Swap the one-time code for the lasting access, check whose it is. Split out so the
    /// tests exercise it without a browser; <see cref="ConnectAsync"/> remains the real route.</summary>
    public static async Task<string> FinishConnectAsync(string configDir, ClientInfo c, string code,
                                                        string verifier, string redirect)
    {
        using var http = HttpFactory();

        var (tok, tkErr) = await PostFormAsync(http, TokenUrl, new()
        {
            ["code"] = code,
            ["client_id"] = c.Id,
            ["client_secret"] = c.Secret,
            ["redirect_uri"] = redirect,
            ["grant_type"] = "authorization_code",
            ["code_verifier"] = verifier,
        }).ConfigureAwait(false);
        if (tkErr.Length > 0) return "Google refused the sign-in: " + tkErr;
        var refresh = Str(tok, "refresh_token");
        var access = Str(tok, "access_token");
        if (refresh.Length == 0 || access.Length == 0)
            return "Google did not give GarroTo lasting access. Press Connect again.";

        // Losing the address is not worth failing the sign-in over.
        var email = "";
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, UserInfoUrl);
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", access);
            using var res = await http.SendAsync(req).ConfigureAwait(false);
            if (res.IsSuccessStatusCode)
            {
                var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                email = Str(JsonDocument.Parse(body).RootElement, "email");
            }
        }
        catch { }

        var st = Read(configDir);
        if (email.Length > 0 && !string.Equals(st.Email, email, StringComparison.OrdinalIgnoreCase))
        {
            // A different account than before (an unread address says nothing either way): start
            // again rather than adding to theirs.
            st.FolderId = "";
            st.Uploads = new();
            st.UsedBytes = st.LimitBytes = st.OursBytes = 0;
        }
        if (email.Length > 0) st.Email = email;
        st.RefreshTokenProtected = Protect(refresh);
        st.LastError = "";
        Write(configDir, st);
        return "";
    }

    /// <summary>Forgets the sign-in on this computer and asks Google to drop the permission too.</summary>
    public static async Task DisconnectAsync(string configDir)
    {
        var st = Read(configDir);
        var refresh = Unprotect(st.RefreshTokenProtected);
        st.RefreshTokenProtected = "";
        Write(configDir, st);
        if (string.IsNullOrEmpty(refresh)) return;
        try
        {
            using var http = HttpFactory();
            await PostFormAsync(http, RevokeUrl, new() { ["token"] = refresh }).ConfigureAwait(false);
        }
        catch { } // already cleared locally, which is what matters
    }

    // --- copying ---------------------------------------------------------------------------

    static async Task<(string Token, string Error)> AccessTokenAsync(HttpClient http, State st)
    {
        var c = Client;
        if (c is null) return ("", "Google Drive is not available in this build.");
        var refresh = Unprotect(st.RefreshTokenProtected);
        if (string.IsNullOrEmpty(refresh))
            return ("", "Not connected to Google Drive on this computer. Press Connect.");

        var (tok, err) = await PostFormAsync(http, TokenUrl, new()
        {
            ["client_id"] = c.Id,
            ["client_secret"] = c.Secret,
            ["refresh_token"] = refresh,
            ["grant_type"] = "refresh_token",
        }).ConfigureAwait(false);
        if (err.Length > 0)
            return ("", err.Contains("invalid_grant")
                ? "Google access was removed or has expired. Press Connect again."
                : "Could not reach Google: " + err);
        return (Str(tok, "access_token"), "");
    }

    /// <summary>
    /// Uploads the backup file just written. There is one copy per day: a second backup that day
    /// replaces the first, so what the merchant keeps is how the books stood this day.
    /// </summary>
    /// <returns>"" and what it uploaded, or an error and null. The local state is updated either way.</returns>
    public static async Task<(string Error, Upload? U)> UploadAsync(string configDir, string path,
                                                                   DateTime booksUpTo, DateTime now)
    {
        if (!File.Exists(path)) return Fail(configDir, "There is no backup file to upload.", now);

        var st = Read(configDir);
        using var http = HttpFactory();

        var (access, tokErr) = await AccessTokenAsync(http, st).ConfigureAwait(false);
        if (tokErr.Length > 0) return Fail(configDir, tokErr, now);

        try
        {
            var folder = await EnsureFolderAsync(http, access, st).ConfigureAwait(false);
            Write(configDir, st); // keep the folder we found or made, even if this upload then fails

            var day = now.ToString("yyyy-MM-dd");
            var name = "garroto-" + day + Path.GetExtension(path);
            var todays = st.Uploads.FirstOrDefault(u => u.Day == day && u.FileId.Length > 0);

            // Updating our own file is allowed with drive.file (we made it, it is in a folder we
            // made). The file STAYS in the folder - the trash is used for cleanup, never Delete.
            string metaJson = todays is null
                ? JsonSerializer.Serialize(new
                {
                    name,
                    parents = new[] { folder },
                    mimeType = "application/octet-stream",
                    appProperties = new { garroto = "backup", day, booksUpTo = booksUpTo.ToString("o") },
                })
                : JsonSerializer.Serialize(new
                {
                    name,
                    appProperties = new { garroto = "backup", day, booksUpTo = booksUpTo.ToString("o") },
                });

            var startUrl = todays is null
                ? UploadApi + "/files?uploadType=resumable&fields=id"
                : UploadApi + "/files/" + todays.FileId + "?uploadType=resumable&fields=id";
            var length = new FileInfo(path).Length;
            using (var req = new HttpRequestMessage(todays is null ? HttpMethod.Post : new HttpMethod("PATCH"), startUrl))
            {
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", access);
                req.Headers.Add("X-Upload-Content-Type", "application/octet-stream");
                req.Headers.Add("X-Upload-Content-Length", length.ToString());
                req.Content = new StringContent(metaJson, System.Text.Encoding.UTF8, "application/json");
                using var res = await http.SendAsync(req).ConfigureAwait(false);
                if (res.StatusCode == System.Net.HttpStatusCode.NotFound && todays is not null)
                {
                    // They deleted our file in Drive themselves - that is fine, make a new one.
                    st.Uploads.Remove(todays); Write(configDir, st);
                    return await UploadAsync(configDir, path, booksUpTo, now).ConfigureAwait(false);
                }
                if (!res.IsSuccessStatusCode)
                {
                    var e = await GoogleError(res, "start the upload").ConfigureAwait(false);
                    return Fail(configDir, e, now);
                }
                var loc = res.Headers.Location?.ToString() ?? "";
                if (loc.Length == 0) return Fail(configDir, "Google did not give an upload address.", now);

                var fileId = await SendBytesAsync(http, loc, path, length).ConfigureAwait(false);
                if (fileId.StartsWith("!")) return Fail(configDir, fileId[1..], now);

                using var info = new HttpRequestMessage(HttpMethod.Get,
                    Api + "/files/" + fileId + "?fields=id,webViewLink,md5Checksum,size");
                info.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", access);
                using var ir = await http.SendAsync(info).ConfigureAwait(false);
                if (!ir.IsSuccessStatusCode) { var e = await GoogleError(ir, "check the upload").ConfigureAwait(false); return Fail(configDir, e, now); }
                var body = await ir.Content.ReadAsStringAsync().ConfigureAwait(false);
                var j = JsonDocument.Parse(body).RootElement;
                var md5 = Str(j, "md5Checksum");
                if (md5.Length > 0 && !string.Equals(md5, LocalMd5(path), StringComparison.OrdinalIgnoreCase))
                    return Fail(configDir, "The copy on Google Drive does not match the backup. It will try again.", now);

                var up = new Upload
                {
                    Day = day,
                    FileId = fileId,
                    Name = name,
                    At = now.ToString("o"),
                    BooksUpTo = booksUpTo.ToString("o"),
                    Link = Str(j, "webViewLink"),
                    Bytes = length,
                };

                // Re-read: the upload above is slow and the saved state may have changed meanwhile.
                st = Read(configDir);
                st.Uploads.RemoveAll(u => u.Day == day);
                st.Uploads.Add(up);
                st.LastAt = now.ToString("o");
                st.LastOk = true;
                st.LastError = "";
                await RefreshQuotaAsync(http, access, st).ConfigureAwait(false);
                Write(configDir, st);
                return ("", up);
            }
        }
        catch (Exception ex) { return Fail(configDir, "Could not upload to Google Drive: " + MailSenderDescribe(ex), now); }
    }

    static string MailSenderDescribe(Exception ex) => Renvivo.Licensing.Client.MailSender.Describe(ex);

    static (string Error, Upload? U) Fail(string configDir, string error, DateTime now)
    {
        try
        {
            var st = Read(configDir);
            st.LastAt = now.ToString("o");
            st.LastOk = false;
            st.LastError = error;
            Write(configDir, st);
        }
        catch { } // it is already lost; the shop sale must not notice
        return (error, null);
    }

    /// <summary>
    /// Google's resumable upload, from where it had got to. A dropped connection at 99% of a
    /// 40 MB file is the thing it is for: the books do not have to send all the way again.
    /// </summary>
    static async Task<string> SendBytesAsync(HttpClient http, string location, string path, long length)
    {
        long from = 0;
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                using var fs = File.OpenRead(path);
                fs.Seek(from, SeekOrigin.Begin);
                using var req = new HttpRequestMessage(HttpMethod.Put, location) { Content = new StreamContent(fs) };
                req.Content.Headers.ContentLength = length - from;
                if (from > 0) req.Content.Headers.ContentRange = new System.Net.Http.Headers.ContentRangeHeaderValue(from, length - 1, length);
                using var res = await http.SendAsync(req).ConfigureAwait(false);
                if (res.IsSuccessStatusCode)
                {
                    var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return Str(JsonDocument.Parse(body).RootElement, "id");
                }
                if ((int)res.StatusCode < 500 && res.StatusCode != System.Net.HttpStatusCode.PermanentRedirect)
                {
                    // Not an outage - Google said no (quota, file too big). Starting all over will not
                    // change that, and trying again would only hide the real reason.
                    var e = await GoogleError(res, "upload").ConfigureAwait(false);
                    return "!" + e;
                }
                // Else an outage: ask how many bytes got through and carry on from there.
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
            catch (IOException) { }

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Put, location) { Content = new ByteArrayContent(Array.Empty<byte>()) };
                req.Content.Headers.ContentRange = System.Net.Http.Headers.ContentRangeHeaderValue.Parse($"bytes */{length}");
                using var res = await http.SendAsync(req).ConfigureAwait(false);
                if (res.IsSuccessStatusCode)
                {
                    var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return Str(JsonDocument.Parse(body).RootElement, "id"); // finished, but the answer to the original call was lost
                }
                from = 0;
                if (res.Headers.TryGetValues("Range", out var v))
                {
                    var r = v.FirstOrDefault() ?? "";
                    var hy = r.LastIndexOf('-');
                    if (hy > 0 && long.TryParse(r[(hy + 1)..], out var last)) from = last + 1;
                }
            }
            catch { from = 0; }

            await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 2 << attempt))).ConfigureAwait(false);
        }
        return "!The upload kept breaking off. It will try again.";
    }

    static async Task<string> EnsureFolderAsync(HttpClient http, string access, State st)
    {
        if (st.FolderId.Length > 0)
        {
            using var g = new HttpRequestMessage(HttpMethod.Get, Api + "/files/" + st.FolderId + "?fields=id,trashed");
            g.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", access);
            using var gr = await http.SendAsync(g).ConfigureAwait(false);
            if (gr.IsSuccessStatusCode)
            {
                var body = await gr.Content.ReadAsStringAsync().ConfigureAwait(false);
                var j = JsonDocument.Parse(body).RootElement;
                if (!j.TryGetProperty("trashed", out var tr) || tr.ValueKind != JsonValueKind.True)
                    return st.FolderId;
            }
            // Gone or put in the trash: make a new one below rather than keep losing files there.
        }
        using var req = new HttpRequestMessage(HttpMethod.Post, Api + "/files?fields=id");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", access);
        req.Content = new StringContent(
            JsonSerializer.Serialize(new { name = FolderName, mimeType = "application/vnd.google-apps.folder" }),
            System.Text.Encoding.UTF8, "application/json");
        using var res = await http.SendAsync(req).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException(await GoogleError(res, "make the backup folder").ConfigureAwait(false));
        var made = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
        st.FolderId = Str(JsonDocument.Parse(made).RootElement, "id");
        st.Uploads = new(); // a new folder has nothing of ours in it, whatever that one had
        return st.FolderId;
    }

    static async Task RefreshQuotaAsync(HttpClient http, string access, State st)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, Api + "/about?fields=storageQuota");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", access);
            using var res = await http.SendAsync(req).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode) return;
            var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            var q = JsonDocument.Parse(body).RootElement.GetProperty("storageQuota");
            st.UsedBytes = LongOf(q, "usage");
            st.LimitBytes = LongOf(q, "limit");
            st.OursBytes = st.Uploads.Sum(u => u.Bytes);
        }
        catch { } // an old number is better than stopping the upload it went with
    }

    /// <summary>
    /// Puts the copies <see cref="PlanCleanup"/> picks in their Drive trash. Only the files in Norvirex
    /// Book's own folder are in play, and what is thrown away is worked out from the day each one
    /// says it is, from its properties or else its name.
    /// "apply" false just counts, which is what the tests check before anything real is deleted.
    /// </summary>
    /// <returns>(error, gone, bytes, kept). When not applying, gone and bytes are what would go.</returns>
    public static async Task<(string Error, int Gone, long Bytes, int Kept)> CleanupAsync(string configDir,
                                                                                        bool apply, DateTime now)
    {
        var st = Read(configDir);
        using var http = HttpFactory();
        var (access, tokErr) = await AccessTokenAsync(http, st).ConfigureAwait(false);
        if (tokErr.Length > 0) return (tokErr, 0, 0, 0);
        if (st.FolderId.Length == 0) return ("", 0, 0, 0);

        try
        {
            var copies = new List<Copy>();
            string? page = null;
            do
            {
                var q = "'" + st.FolderId + "' in parents and trashed=false";
                var url = Api + "/files?q=" + Uri.EscapeDataString(q)
                         + "&pageSize=1000&fields=nextPageToken,files(id,name,size,createdTime,appProperties)"
                         + (page is null ? "" : "&pageToken=" + Uri.EscapeDataString(page));
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", access);
                using var res = await http.SendAsync(req).ConfigureAwait(false);
                if (!res.IsSuccessStatusCode) { var e = await GoogleError(res, "list the copies").ConfigureAwait(false); return (e, 0, 0, 0); }
                var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                var j = JsonDocument.Parse(body).RootElement;
                foreach (var f in j.GetProperty("files").EnumerateArray())
                {
                    var day = f.TryGetProperty("appProperties", out var ap) ? Str(ap, "day") : "";
                    if (day.Length == 0) day = DayFromName(Str(f, "name"));
                    copies.Add(new Copy(Str(f, "id"), day, LongOf(f, "size")));
                }
                page = j.TryGetProperty("nextPageToken", out var np) ? np.GetString() : null;
            } while (!string.IsNullOrEmpty(page));

            var plan = PlanCleanup(copies, now);
            if (!apply) return ("", plan.Count, plan.Sum(c => c.Bytes), copies.Count - plan.Count);

            int gone = 0; long goneBytes = 0;
            var goneIds = new HashSet<string>();
            foreach (var c in plan)
            {
                using var req = new HttpRequestMessage(new HttpMethod("PATCH"),
                    Api + "/files/" + c.Id + "?fields=id");
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", access);
                req.Content = new StringContent("{\"trashed\":true}", System.Text.Encoding.UTF8, "application/json");
                using var res = await http.SendAsync(req).ConfigureAwait(false);
                if (res.IsSuccessStatusCode) { gone++; goneBytes += c.Bytes; goneIds.Add(c.Id); }
            }

            st = Read(configDir);
            st.Uploads.RemoveAll(u => goneIds.Contains(u.FileId));
            st.AskSnoozedUntil = ""; // they did the thing they were asked to do
            await RefreshQuotaAsync(http, access, st).ConfigureAwait(false);
            Write(configDir, st);
            return ("", gone, goneBytes, copies.Count - gone);
        }
        catch (Exception ex) { return ("Could not tidy Google Drive: " + MailSenderDescribe(ex), 0, 0, 0); }
    }

    /// <summary>The yyyy-MM-dd in a backup's name. Its own handler, so the tests can check it
    /// against real names rather than only through cleanup.</summary>
    public static string DayFromName(string? name)
    {
        var m = Regex.Match(name ?? "", @"(\d{4}-\d{2}-\d{2})");
        return m.Success ? m.Groups[1].Value : "";
    }

    // --- scheduling ------------------------------------------------------------------------

    /// <summary>
    /// Is a copy due right now? At most once a day, and only when the books on this computer are
    /// newer than the last copy made. "lastWriteUtc" is passed in rather than read off the file,
    /// so the tests can try it.
    /// </summary>
    public static bool IsDue(string configDir, DateTime now, DateTime? lastWriteUtc)
    {
        if (Client is null || lastWriteUtc is null) return false;
        var st = Read(configDir);
        if (st.RefreshTokenProtected.Length == 0) return false;
        if (st.Uploads.Any(u => u.Day == now.ToString("yyyy-MM-dd"))) return false; // already copied today

        var last = st.Uploads.OrderByDescending(u => u.BooksUpTo, StringComparer.Ordinal).FirstOrDefault();
        if (last is null) return true; // they have never had a copy: that has to happen sometime
        // Due only when the file was written after the time the last copy was made of.
        if (DateTime.TryParse(last.BooksUpTo, System.Globalization.CultureInfo.InvariantCulture,
                              System.Globalization.DateTimeStyles.RoundtripKind, out var made))
            return lastWriteUtc.Value > made.ToUniversalTime().AddSeconds(1);
        return true;
    }

    /// <summary>The subject and text for the email to the merchant's own address. Which address is
    /// decided by the caller.</summary>
    public static (string Subject, string Body) LinkMail(Upload u, string? shopLine)
    {
        // The book's own register, so it matches the day it later appears under when restored.
        string when;
        if (DateTime.TryParse(u.BooksUpTo, System.Globalization.CultureInfo.InvariantCulture,
                              System.Globalization.DateTimeStyles.RoundtripKind, out var d))
        {
            if (d.Kind == DateTimeKind.Utc) d = d.ToLocalTime();
            when = d.ToString("dd'/'MM'/'yyyy, hh:mm tt", System.Globalization.CultureInfo.InvariantCulture);
        }
        else when = u.Day;

        var subject = "GarroTo backup - " + when;
        var body = (string.IsNullOrWhiteSpace(shopLine) ? "" : shopLine + "\r\n\r\n")
                 + "Books up to: " + when + "\r\n\r\n"
                 + "Open the backup in your Google Drive:\r\n" + u.Link + "\r\n\r\n"
                 + "The link opens only for your own Google account. The file can only be opened by "
                 + "GarroTo (Settings -> Backup -> Restore), and it is how your books come back "
                 + "if this computer is lost.";
        return (subject, body);
    }

    /// <summary>The MD5 Google reports beside every file - checks the copy it kept is ours.</summary>
    public static string LocalMd5(string path)
    {
        using var md5 = MD5.Create();
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(md5.ComputeHash(fs)).ToLowerInvariant();
    }

    // --- helpers ---------------------------------------------------------------------------

    /// <summary>The app's Google client id and secret.</summary>
    public sealed record ClientInfo(string Id, string Secret);

    public sealed class Upload
    {
        public string Day { get; set; } = "";
        public string FileId { get; set; } = "";
        public string Name { get; set; } = "";
        public string At { get; set; } = "";
        /// <summary>Our own register's time stamp of what is in this copy - the book's clock, so the
        /// mail's time lines up with the books rather than with the computer's.</summary>
        public string BooksUpTo { get; set; } = "";
        public string Link { get; set; } = "";
        public long Bytes { get; set; }
    }

    public sealed class State
    {
        /// <summary>Which Google account the copies go to, shown to the merchant.</summary>
        public string Email { get; set; } = "";
        public string RefreshTokenProtected { get; set; } = "";
        public string FolderId { get; set; } = "";
        public List<Upload> Uploads { get; set; } = new();

        public string LastAt { get; set; } = "";
        public bool LastOk { get; set; }
        public string LastError { get; set; } = "";
        public long UsedBytes { get; set; }
        public long LimitBytes { get; set; }
        public long OursBytes { get; set; }
        public string AskSnoozedUntil { get; set; } = "";
        /// <summary>True (the default) once they have pressed "Connect", to email themselves
        /// the link every time a copy is made. Off removes the email, not the copy.</summary>
        public bool EmailLink { get; set; } = true;
    }

    public sealed record Copy(string Id, string Day, long Bytes);

    static async Task<(JsonElement Root, string Error)> PostFormAsync(HttpClient http, string url,
                                                                                      Dictionary<string, string> form)
    {
        using var res = await http.PostAsync(url, new FormUrlEncodedContent(form)).ConfigureAwait(false);
        var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
        JsonElement j = default;
        try { j = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body).RootElement; } catch { }
        if (res.IsSuccessStatusCode) return (j, "");
        var err = j.ValueKind == JsonValueKind.Object ? (Str(j, "error") + " " + Str(j, "error_description")).Trim() : "";
        return (j, err.Length > 0 ? err : $"HTTP {(int)res.StatusCode}");
    }

    static async Task<string> GoogleError(HttpResponseMessage res, string what)
    {
        var body = "";
        try { body = await res.Content.ReadAsStringAsync().ConfigureAwait(false); } catch { }

        if (res.StatusCode == System.Net.HttpStatusCode.Forbidden
            && body.Contains("storageQuotaExceeded"))
            return "Google Drive is full - the backup was NOT uploaded. Free up space in Google Drive.";

        var msg = "";
        try
        {
            var j = JsonDocument.Parse(body).RootElement;
            msg = j.GetProperty("error").GetProperty("message").GetString() ?? "";
        }
        catch { }
        return $"Google Drive could not {what} ({(int)res.StatusCode}" + (msg.Length > 0 ? ": " + msg : "") + ").";
    }

    static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    static long LongOf(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
        if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var s)) return s;
        return 0;
    }

    // Tied to this Windows account, so the file on its own cannot be read off somewhere else.
    static string Protect(string plain)
        => Convert.ToBase64String(ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));

    static string? Unprotect(string stored)
    {
        if (string.IsNullOrEmpty(stored)) return null;
        try { return System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser)); }
        catch { return null; }
    }
}
