using System.IO;
using System.Net.Http;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Renvivo.Licensing.Client;
using Renvivo.Licensing.Domain;

namespace Renvivo.GarroTo.Desktop;

/// <summary>
/// Updates for the installed copy. Gates, in order: an entitlement (support
/// still running), a signed manifest (its signature under a trusted key, its
/// download hash known before the downloader starts), the currently running
/// version being older than what is offered, and the offer's ring.
/// </summary>
public sealed class UpdateService
{
    public const string DefaultManifestUrl = "https://updates.example/download/latest-win7.json";

    public const string RingFileName = "update-ring.txt";

    private readonly string _appRoot;
    private readonly string _configDir;
    private readonly Func<LicenceStatus?> _status;
    private readonly Func<bool> _trialLive;
    private readonly string _manifestUrl;
    private readonly IReadOnlyDictionary<string, string> _keys;

    public UpdateService(string appRoot, string configDir, Func<LicenceStatus?> status,
                         Func<bool> trialLive, string? manifestUrl = null,
                         IReadOnlyDictionary<string, string>? trustedKeys = null)
    {
        // The keys are the licence service's, not a copy. One list, one place to
        // rotate them, and no way for the two to disagree about who is trusted.
        _keys = trustedKeys ?? LicenceService.ShippedPublicKeys;
        _appRoot = appRoot;
        _configDir = configDir;
        _status = status;
        _trialLive = trialLive;
        _manifestUrl = manifestUrl
            ?? Environment.GetEnvironmentVariable("RENVIVO_UPDATE_URL")
            ?? DefaultManifestUrl;
    }

    public string UpdatesDir => Path.Combine(_appRoot, "Updates");

    /// <summary>Support still running means an update may be fetched; without a
    /// licence, a live trial decides.</summary>
    public bool MayCheck()
    {
        var s = _status();
        return s != null ? s.CanReceiveUpdates : _trialLive();
    }

    /// <summary>The update ring, 0 to 2, read from one small file.</summary>
    public int Ring()
    {
        try
        {
            var path = Path.Combine(_configDir, RingFileName);
            if (File.Exists(path) && int.TryParse(File.ReadAllText(path).Trim(), out var r)
                && r >= 0 && r <= 2) return r;
        }
        catch { }
        return 2;
    }

    // ---- once a day ----

    private string CheckedPath => Path.Combine(_configDir, "update-checked.txt");
    private string SkippedPath => Path.Combine(_configDir, "update-skipped.txt");

    public bool CheckedToday()
    {
        try { return File.Exists(CheckedPath) && File.ReadAllText(CheckedPath).Trim() == DateTime.Now.ToString("yyyy-MM-dd"); }
        catch { return false; }
    }

    public void NoteChecked()
    {
        try { Directory.CreateDirectory(_configDir); File.WriteAllText(CheckedPath, DateTime.Now.ToString("yyyy-MM-dd")); }
        catch { }
    }

    public void Skip(string version)
    {
        try { Directory.CreateDirectory(_configDir); File.WriteAllText(SkippedPath, (version ?? "").Trim()); }
        catch { }
    }

    public bool IsSkipped(string version)
    {
        try { return File.Exists(SkippedPath) && string.Equals(File.ReadAllText(SkippedPath).Trim(), (version ?? "").Trim(), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// Fetch the manifest, verify it, and fetch the installer it names. Failures
    /// come back as an outcome — an unreachable manifest is the normal case
    /// offline, and the caller shows it as "could not check", which is true.
    /// </summary>
    public async Task<CheckResult> CheckAsync(HttpClient http, CancellationToken ct = default, bool manual = false)
    {
        if (!MayCheck()) return new(CheckOutcome.NotEntitled, null, "support has lapsed — no check was made");

        UpdateManifestFile? manifest;
        try
        {
            using var resp = await http.GetAsync(_manifestUrl, ct);
            if (!resp.IsSuccessStatusCode) return new(CheckOutcome.Unreachable, null, "manifest " + (int)resp.StatusCode);
            var wire = await resp.Content.ReadAsStringAsync(ct);
            // Case-insensitive and tolerant of unknown keys, so a hand edit or a
            // quote style does not cost the install its update.
            var opts = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true, NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString, UnknownTypeHandling = System.Text.Json.Serialization.JsonUnknownTypeHandling.JsonNode };
            manifest = System.Text.Json.JsonSerializer.Deserialize<UpdateManifestFile>(wire, opts);
        }
        catch (Exception e) { return new(CheckOutcome.Unreachable, null, e.GetBaseException().Message); }

        if (manifest is null)
        {
            // The JSON parsed to nothing at all.
            return new(CheckOutcome.Refused, null, "offer file present but not recognised (format error)");
        }

        var verdict = new UpdateVerifier(_keys).Verify(manifest, out var signed);
        if (verdict != UpdateVerifyResult.Valid || signed is null)
        {
            // Say which check actually went wrong.
            string why = verdict switch
            {
                UpdateVerifyResult.UnknownKeyId => $"signed by a key we do not recognise (id {manifest.KeyId}; we trust {string.Join(", ", _keys.Keys)})",
                UpdateVerifyResult.BadSignature => $"signature for key {manifest.KeyId} did not verify",
                UpdateVerifyResult.Malformed    => "recorded hash is not a hash at all",
                _ => verdict.ToString(),
            };
            Log($"REFUSED a manifest from {_manifestUrl}: {verdict} — {why}");
            return new(CheckOutcome.Refused, null, verdict + ": " + why);
        }

        if (!UpdatePolicy.IsNewer(signed.Version, BuildInfo.Version))
            return new(CheckOutcome.UpToDate, null, signed.Version);
        if (!UpdatePolicy.MayOffer(signed, MayCheck(), Ring()))
            return new(CheckOutcome.NotInRing, null, $"{signed.Version} is ring {signed.Ring}, this install is ring {Ring()}");
        if (!manual && IsSkipped(signed.Version))
            return new(CheckOutcome.UpToDate, null, signed.Version + " was skipped by the shop");

        try
        {
            var staged = await DownloadAsync(http, signed, ct);
            if (staged.Length == 0) return new(CheckOutcome.Refused, null, "the download did not match the signed hash");
            Log(signed.Version + " downloaded and verified");
            return new(CheckOutcome.Ready, new(signed.Version, signed.Notes, signed.Size, signed.Critical, staged), signed.Version);
        }
        catch (Exception e) { return new(CheckOutcome.Unreachable, null, e.GetBaseException().Message); }
    }

    /// <summary>
    /// Resumable download. The file is kept by version, so a second check finds
    /// it already here.
    /// </summary>
    public async Task<string> DownloadAsync(HttpClient http, UpdateManifest m, CancellationToken ct = default)
    {
        // Already here and already proven — do not download it a second time.
        var dir   = Path.Combine(UpdatesDir, m.Version);
        Directory.CreateDirectory(dir);
        var target = Path.Combine(dir, Path.GetFileName(new Uri(m.Url).AbsolutePath));
        var part   = target + ".part";

        if (File.Exists(target) && HashOf(target) == m.Sha256) return target;

        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (m.Size > 0 && have > m.Size) { File.Delete(part); have = 0; }

        using (var req = new HttpRequestMessage(HttpMethod.Get, m.Url))
        {
            if (have > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
            using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);

            // A server that ignored the range returned the whole file — then it is
            // written over, never appended to.
            bool append = res.StatusCode == System.Net.HttpStatusCode.PartialContent && have > 0;
            if (!append && have > 0) { File.Delete(part); have = 0; }
            res.EnsureSuccessStatusCode();   // an error answer throws: Unreachable, not a bad download
            await using (var input  = await res.Content.ReadAsStreamAsync(ct))
            await using (var output = new FileStream(part, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                await input.CopyToAsync(output, 128 << 10, ct);
        }

        // Hashing again here costs a second or two of disk read; not doing it would
        // let a file that happens to be sitting in the folder ride in unchecked.
        if (HashOf(part) != m.Sha256)
        {
            Log("payload for " + m.Version + " did not match its signed hash — discarded");
            try { File.Delete(part); } catch { }
            return "";
        }
        // A completed download is promoted from .part to the real name.
        if (File.Exists(target)) File.Delete(target);
        File.Move(part, target);
        return target;
    }

    /// <summary>
    /// Hand the installer its arguments. A zip is unpacked to the one installer
    /// it holds first; null when there is nothing usable to run.
    /// </summary>
    public ApplyPlan? PrepareApply(string stagedPath)
    {
        if (!File.Exists(stagedPath)) return null;

        // A zip has to give up its single setup before anything can be handed to
        // the OS. Refuse the two-setup case rather than guess which is current.
        if (stagedPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            stagedPath = SetupInsideZip(stagedPath);
            if (stagedPath == "") return null;
        }

        try
        {
            var note = new { from = BuildInfo.Version, appliedAt = DateTime.Now.ToString("O"), offer = stagedPath };
            Directory.CreateDirectory(_configDir);
            File.WriteAllText(Path.Combine(_configDir, "update-rollback.json"),
                System.Text.Json.JsonSerializer.Serialize(note));
        }
        catch { }

        var args = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART "
                 + "\"/DIR=" + _appRoot + "\"";
        // Keep an installer log.
        try { var log = Path.Combine(AppPaths.LogsDir, "installer-" + Path.GetFileNameWithoutExtension(stagedPath) + ".log"); args += " \"/LOG=" + log + "\""; } catch { }
        return new ApplyPlan(stagedPath, args,
            "GarroTo will close, update, and open again.");
    }

    /// <summary>
    /// Unzip a zip that holds exactly one installer. Two or none is refused — a
    /// guess between them is how an update arrives as the wrong one.
    /// </summary>
    internal static string SetupInsideZip(string zipPath)
    {
        try
        {
            using var z = ZipFile.OpenRead(zipPath);
            ZipArchiveEntry? one = null;
            foreach (var e in z.Entries)
                if (e.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) { if (one != null) return ""; one = e; }
            if (one == null) return "";
            var dest = Path.Combine(Path.GetDirectoryName(zipPath)!, one.Name);
            // Extract to a temporary name and rename, so a half-written installer
            // never sits under the real name.
            var tmp = dest + ".part";
            one.ExtractToFile(tmp, overwrite: true);
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(tmp, dest);
            return dest;
        }
        catch { return ""; }
    }

    public bool StartInstaller(ApplyPlan plan)
    {
        try
        {
            // The update IS the shutdown — without this the watchdog reads the quit as a crash.
            Watchdog.MarkStopped(AppPaths.ConfigDir, stopped: true);
            Process.Start(new ProcessStartInfo(plan.Installer)
            {
                Arguments = plan.Arguments, UseShellExecute = true
            });
            Log("installer started for " + Path.GetFileName(plan.Installer));
            return true;
        }
        catch (Exception e) { Log("installer would not start: " + e.Message); return false; }
    }

    /// <summary>The newest staged installer older than the running version —
    /// what the shop puts back on a bad offer. Empty when there is none.</summary>
    public string PreviousInstaller()
    {
        try
        {
            if (!Directory.Exists(UpdatesDir)) return "";
            string best = ""; var bestV = new Version(0, 0);
            foreach (var d in Directory.GetDirectories(UpdatesDir))
            {
                if (!Version.TryParse(Path.GetFileName(d), out var v)) continue;
                if (!Version.TryParse(BuildInfo.Version, out var cur) || v >= cur) continue;
                foreach (var f in Directory.GetFiles(d))
                    if (f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        || f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        { if (v > bestV) { bestV = v; best = f; } }
            }
            return best;
        }
        catch { return ""; }
    }

    /// <summary>The offer remembered locally, read without needing the server.</summary>
    public string StagedOfferJson()
    {
        try
        {
            var p = Path.Combine(_configDir, "update-offer.json");
            return File.Exists(p) ? File.ReadAllText(p) : "{}";
        }
        catch { return "{}"; }
    }

    public void RememberOffer(string manifestJson)
    {
        try { Directory.CreateDirectory(_configDir); File.WriteAllText(Path.Combine(_configDir, "update-offer.json"), manifestJson ?? "{}"); }
        catch { }
    }

    public static string HashOf(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    private void Log(string line)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.LogsDir);
            LogFile.Append(Path.Combine(AppPaths.LogsDir, "update.log"),
                $"{DateTime.Now:u}  {line}{Environment.NewLine}", Encoding.UTF8);
        }
        catch { }
    }

    public enum CheckOutcome { NotEntitled, UpToDate, NotInRing, Ready, Unreachable, Refused }
    public sealed record CheckResult(CheckOutcome Outcome, Available? Update, string Detail);

    public sealed record Available(string Version, string Notes, long Size, bool Critical, string StagedPath);

    public sealed record ApplyPlan(string Installer, string Arguments, string Note);
}
