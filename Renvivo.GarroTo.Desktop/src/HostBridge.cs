/*
 * Exposes the shop's books, licence and trial state, Munim code redemption, licence activation and
 * shop log-in to the embedded page as a COM-visible object whose public methods hand back strings,
 * booleans or JSON text and never let a storage exception escape. Every book call goes through one
 * store; when that store is a LocalStore, writes also carry this computer's device id and the
 * local-only features (ledger engine, inbox revision) are offered. A single volatile flag gates
 * all writes, and each refusal or thrown storage call is appended to a log under AppPaths.LogsDir.
 * Licence answers come from the licence service or the trial service, and the shop log-in token
 * lives only in a field for the life of this object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Renvivo.Licensing.Client;
using Renvivo.Licensing.Domain;

namespace Renvivo.GarroTo.Desktop;

[ClassInterface(ClassInterfaceType.AutoDual)]
[ComVisible(true)]
public partial class HostBridge
{
    /// <summary>
    /// The window is used as the owner of the licence file dialog and for its Dispatcher, which
    /// runs that dialog on the UI thread.
    /// </summary>
    private readonly MainWindow _window;
    private readonly string _appDataDir;
    private readonly LicenceService _licenceService;
    private readonly TrialService _trial;
    private readonly IBookStore _store;
    /// <summary>
    /// Null whenever the store is not a LocalStore; every "local only" branch below keys off this
    /// null check.
    /// </summary>
    private readonly LocalStore? _localStore;
    private readonly RegistrationService _registration;
        /// <summary>
        /// Set only by CloseWriteGateForBillWindow; it decides which message the one refusal line
        /// in security.log carries.
        /// </summary>
        private bool _billWindow;
        /// <summary>
        /// Volatile because the page can call in from a thread other than the one that closes the
        /// gate; it starts open, and the two CloseWriteGate methods only ever set it to false.
        /// </summary>
        private volatile bool _mayWrite = true;
    /// <summary>
    /// Makes LogStorageRefusal write a single line per run, naming only the first refused key,
    /// however many writes are refused after it.
    /// </summary>
    private bool _refusalLogged;
    /// <summary>
    /// Created on first use by MunimTaken, so the redeemed-codes file is not touched until a Munim
    /// call needs it.
    /// </summary>
    private MunimRedeemed? _munimRedeemed;
    /// <summary>
    /// Set by ShopLoginVerify and read by ShopLicenceUse; a failed verify sets it back to null, so
    /// an earlier token does not survive a bad code.
    /// </summary>
    private string? _shopToken;       // the log-in token, until this run ends
    private int _billPagesLeft = -1;
    private const string HostPageStyleId = "renvivo-host-page";
    /// <summary>Takes out the style element AddPageCssScript put in.</summary>
    internal const string RemovePageCssScript = "(function(){var e=document.getElementById('" + HostPageStyleId + "');if(e)e.remove();})();";
    private bool _printing;
    private const int PrintWaitMs = 20000;
    private HashSet<string>? _scanKnown;
    private bool _scanForceAi;
    private const int PickedBillsMax = 500;
    private HashSet<string>? _pickedBills;
    private const string BackupPointerFile = "backupdir.txt";
    private const int KeepDays = 30;
    private int _driveBusy;

    public HostBridge(
        MainWindow window,
        string appDataDir,
        LicenceService licenceService,
        TrialService trial,
        IBookStore store,
        RegistrationService registration)
    {
        _window = window;
        _appDataDir = appDataDir;
        _licenceService = licenceService;
        _trial = trial;
        _store = store;
        // The "as" cast yields null for any other store kind, which turns off the device-stamped
        // writes and the ledger engine for that run.
        _localStore = store as LocalStore;
        _registration = registration;
    }

    // Books live on this computer only. On a phone there are no local
    // books - its screen comes from the counter - so the things that only
    // make sense at the counter (backups, the ledger) are not offered there.
    private bool OwnerOnly(string what, out string message)
    {
        // A non-null local store means the books are on this machine. The message is then empty,
        // and the caller can show it without checking.
        if (_localStore is not null)
        {
            message = "";
            return true;
        }
        // The caller's wording is put first, so OwnerOnly("Backups", out m) gives "Backups happens
        // on the main counter, ...".
        message = what + " happens on the main counter, which is where your books are. Do it there.";
        return false;
    }

    // The write gate. While it is closed the books can be seen but not
    // changed. Refused writes are remembered in the security log.
    public void CloseWriteGate()
    {
        // Leaves _billWindow as it is, so a refusal after this call is logged with the
        // support-cover message, not the bill-window one.
        _mayWrite = false;
    }

    // Called by MainWindow when opening the phone bill window.
    internal void CloseWriteGateForBillWindow()
    {
        // The flag is set before the gate closes, so the first refused write already finds the
        // bill-window wording.
        _billWindow = true;
        _mayWrite = false;
    }

    public bool CanWriteStorage()
    {
        return _mayWrite;
    }

    // ---------------------------------------------------------------
    // Language
    //
    // The UI language is remembered here, not in the page, so a restart
    // cannot move it back to English.
    // ---------------------------------------------------------------
    public void SetUiCulture(string culture)
    {
        LocalizationService.Remember(culture);
    }

    public string GetUiCulture()
    {
        return LocalizationService.Culture;
    }

    public string GetVersion()
    {
        // A missing assembly version is reported as "1.0.0"; ActivateLicence sends the licence
        // server the same fallback.
        return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
    }

    // The day this copy was built, baked in by the build script. The launcher
    // shows it beside the version so a tester can tell which build they are
    // on. Empty on a build that was not stamped, because a blank is honest and
    // today's date would be a lie.
    public string GetBuildDate()
    {
        return BuildInfo.BuildDateKnown ? BuildInfo.BuildDate.ToString("yyyy-MM-dd") : "";
    }

    public string GetDataFolder()
    {
        return _appDataDir;
    }

    public string StorageGet(string key)
    {
        try
        {
            // A key the store does not have comes back as an empty string, the same answer a read
            // failure gives.
            return _store.Get(key) ?? "";
        }
        catch (Exception ex)
        {
            // The failure is logged first, because otherwise the empty answer could not be told
            // apart from a key that does not exist.
            LogStorageFailure("read", ex);
            return "";
        }
    }

    public bool StorageSet(string key, string json)
    {
        // The gate is checked before the store is touched, so a closed gate never reaches the
        // database; the refusal is logged, but only once per run.
        if (!_mayWrite)
        {
            LogStorageRefusal(key);
            return false;
        }
        try
        {
            // A local store also gets the device id so it can stamp the write; any other store
            // takes the plain two-argument call.
            return _localStore != null
                ? _localStore.Set(key, json, DeviceId)
                : _store.Set(key, json);
        }
        catch (Exception ex)
        {
            LogStorageFailure("write", ex);
            return false;
        }
    }

    /// <summary>
    /// Worked out again on each access from the app data folder rather than cached in a field.
    /// </summary>
    private string DeviceId => DeviceIdentity.Current(_appDataDir);

    // ---------------------------------------------------------------
    // Record-level calls, so two devices adding different rows do not
    // overwrite each other.
    // ---------------------------------------------------------------
    public bool StorageUpsert(string key, string recordId, string recordJson)
    {
        // Same gate and same refusal logging as StorageSet; here one record under the key is
        // replaced rather than the whole value.
        if (!_mayWrite) { LogStorageRefusal(key); return false; }
        try
        {
            return _localStore != null
                ? _localStore.Upsert(key, recordId, recordJson, DeviceId)
                : _store.Upsert(key, recordId, recordJson);
        }
        catch (Exception ex)
        {
            LogStorageFailure("upsert", ex);
            return false;
        }
    }

    public bool StorageRemove(string key, string recordId)
    {
        // Removing a record is a write too, so it is refused while the gate is closed.
        if (!_mayWrite) { LogStorageRefusal(key); return false; }
        try
        {
            return _localStore != null
                ? _localStore.Remove(key, recordId, DeviceId)
                : _store.Remove(key, recordId);
        }
        catch (Exception ex)
        {
            LogStorageFailure("remove", ex);
            return false;
        }
    }

    public string StorageUpsertUnique(string key, string recordId, string recordJson, string uniqueField)
    {
        // The page gets a word, not a bool, so it can tell "taken" (another record already holds
        // that unique value) apart from a plain failure.
        if (!_mayWrite) { LogStorageRefusal(key); return "failed"; }
        try
        {
            var r = _localStore != null
                ? _localStore.UpsertUnique(key, recordId, recordJson, uniqueField, DeviceId)
                : _store.UpsertUnique(key, recordId, recordJson, uniqueField);
            // Any ClaimResult other than Ok or Taken, including values added later, is reported as
            // "failed".
            return r == LocalStore.ClaimResult.Ok ? "ok"
                 : r == LocalStore.ClaimResult.Taken ? "taken" : "failed";
        }
        catch (Exception ex)
        {
            LogStorageFailure("upsert-unique", ex);
            return "failed";
        }
    }

    // --- the turn lock (fenced storage primitives) ---
    public string StorageFenceTake(string key, string id, string owner, string session,
        double expectGen, double staleMs)
    {
        if (!_mayWrite) { LogStorageRefusal(key); return "{\"result\":\"failed\"}"; }
        // The page passes numbers as doubles; the cast to long drops any fraction, so an expectGen
        // of 3.9 takes the fence at generation 3. The fence goes to _store directly, with no
        // device id even on a local store.
        try { return JsonSerializer.Serialize(LocalStore.FenceWire(_store.FenceTake(key, id, owner, session, (long)expectGen, (long)staleMs))); }
        catch (Exception ex) { LogStorageFailure("fence-take", ex); return "{\"result\":\"failed\"}"; }
    }

    public string StorageFenceRead(string key, string id)
    {
        // A read needs no gate, so the fence can still be inspected while writes are refused.
        try { return JsonSerializer.Serialize(LocalStore.FenceWire(_store.FenceRead(key, id))); }
        catch (Exception ex) { LogStorageFailure("fence-read", ex); return "{\"result\":\"failed\"}"; }
    }

    public string StorageFencedBatch(string fenceKey, string fenceId, double gen, string owner, string opsJson)
    {
        if (!_mayWrite) { LogStorageRefusal(fenceKey); return "{\"result\":\"failed\",\"index\":-1}"; }
        try
        {
            // A null ops string is parsed as an empty array rather than throwing; malformed JSON
            // throws and ends in the catch with index -1.
            using var doc = JsonDocument.Parse(opsJson ?? "[]");
            var ops = LocalStore.OpsFromJson(doc.RootElement);
            // OpsFromJson returns null for ops it cannot use, and the batch is then refused before
            // the store is called.
            if (ops is null) return "{\"result\":\"failed\",\"index\":-1}";
            var r = _localStore is not null
                ? _localStore.FencedBatch(fenceKey, fenceId, (long)gen, owner, ops, DeviceId)
                : _store.FencedBatch(fenceKey, fenceId, (long)gen, owner, ops);
            return JsonSerializer.Serialize(LocalStore.BatchWire(r));
        }
        catch (Exception ex) { LogStorageFailure("fenced-batch", ex); return "{\"result\":\"failed\",\"index\":-1}"; }
    }

    // --- per-device counters ---
    public bool StorageMergeCounters(string key, string countersJson)
    {
        if (!_mayWrite) { LogStorageRefusal(key); return false; }
        try
        {
            return _localStore != null
                ? _localStore.MergeCounters(key, countersJson, DeviceId)
                : _store.MergeCounters(key, countersJson);
        }
        catch (Exception ex)
        {
            LogStorageFailure("counters", ex);
            return false;
        }
    }

    // --- the interest meter ---
    public string StorageMeterTake(string key, string id, double amount, double cap)
    {
        if (!_mayWrite) { LogStorageRefusal(key); return "no:0:0"; }
        try
        {
            var r = _localStore != null
                ? _localStore.MeterTake(key, id, amount, cap, DeviceId)
                : _store.MeterTake(key, id, amount, cap);
            // The numbers use the invariant culture so the page always gets a dot for a decimal
            // point; taking 2.5 with 5 already used returns "ok:2.5:7.5". Any other result, and
            // any exception, becomes "no:0:0".
            return r.Result == "ok"
                ? "ok:" + r.Taken.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + r.Used.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "no:0:0";
        }
        catch (Exception ex)
        {
            LogStorageFailure("meter", ex);
            return "no:0:0";
        }
    }

    // --- adjust-by-delta ---
    public string StorageAdjust(string key, string recordId, string field, double delta)
    {
        if (!_mayWrite) { LogStorageRefusal(key); return "no:0"; }
        try
        {
            var r = _localStore != null
                ? _localStore.AdjustNumber(key, recordId, field, delta, DeviceId)
                : _store.AdjustNumber(key, recordId, field, delta);
            // A found record returns its new value, so adding -3 to a field holding 10 returns
            // "ok:7"; a missing record or field gives "no:0".
            return r.Found
                ? "ok:" + r.NewValue.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "no:0";
        }
        catch (Exception ex)
        {
            LogStorageFailure("adjust", ex);
            return "no:0";
        }
    }

    // --- several rows' one number (the cash refund moves) ---
    // changesJson: [{"id":..,"field":..,"delta":..},...]; result: [{"ok":..,"value":..}]
    // in the same order. A delta that is not a number refuses the whole batch.
    public string StorageAdjustMany(string key, string changesJson)
    {
        if (!_mayWrite) { LogStorageRefusal(key); return "[]"; }
        try
        {
            // All changes are parsed and checked before the store sees any, so a bad entry refuses
            // the whole batch and no row changes.
            var changes = new List<(string, string, double)>();
            using (var doc = JsonDocument.Parse(changesJson ?? "[]"))
            {
                // A root that is not an array, such as a single object, is refused with an empty
                // result.
                if (doc.RootElement.ValueKind != JsonValueKind.Array) return "[]";
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    // A missing or non-string id or field is passed on as an empty string, not
                    // treated as an error.
                    var id = el.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String
                        ? i.GetString() ?? "" : "";
                    var field = el.TryGetProperty("field", out var f) && f.ValueKind == JsonValueKind.String
                        ? f.GetString() ?? "" : "";
                    // A missing delta becomes NaN and is refused on the next line; a delta that is
                    // present but not a JSON number makes TryGetDouble throw, which lands in the
                    // catch and also returns "[]".
                    double delta = el.TryGetProperty("delta", out var d) && d.TryGetDouble(out var dv)
                        ? dv : double.NaN;
                    if (double.IsNaN(delta) || double.IsInfinity(delta)) return "[]";
                    changes.Add((id, field, delta));
                }
            }
            var rs = _localStore != null
                ? _localStore.AdjustMany(key, changes, DeviceId)
                : _store.AdjustMany(key, changes);
            // The results come out in the same order as the changes, for example
            // [{"ok":true,"value":7},{"ok":false,"value":0}].
            return JsonSerializer.Serialize(
                rs.Select(r => new { ok = r.Found, value = r.NewValue }));
        }
        catch (Exception ex)
        {
            LogStorageFailure("adjust-many", ex);
            return "[]";
        }
    }

    // --- revision check ---
    public string StorageRev(string companyId, string year)
    {
        try
        {
            // On a local store the signal folds in the inbox revision too.
            var r = _store.BooksRevision(companyId, year);
            // Only a LocalStore has an inbox revision, so any other store's signal has no "|"
            // part.
            var inboxPart = _store is LocalStore ls
                ? "|" + ls.InboxRevision(companyId, year)
                : "";
            // A books revision of 12 with stamp abc and an inbox revision of 4 gives "12:abc|4"; a
            // failure gives "0:", which has no stamp.
            return r.Revision.ToString() + ":" + r.Stamp + inboxPart;
        }
        catch (Exception ex)
        {
            LogStorageFailure("rev", ex);
            return "0:";
        }
    }

    // --- The Account engine (derived figures) --
    // The engine is a rebuildable copy; its writes sit behind the same
    // _mayWrite gate as a save, and a failure just leaves the page to work
    // the server's way.
    public string AccRebuild(string companyId, string year, string payloadJson)
    {
        // The gate is checked before the local-store check, so a closed gate is always reported as
        // such, even on a build with no local books.
        if (!_mayWrite)
            return "{\"ok\":false,\"error\":\"this build may not write\"}";
        if (_localStore is null)
            return "{\"ok\":false,\"error\":\"no local books\"}";
        try { return _localStore.AccRebuild(companyId, year, payloadJson); }
        catch (Exception ex) { LogStorageFailure("acc-rebuild", ex); return "{\"ok\":false,\"error\":\"rebuild failed\"}"; }
    }

    public string AccStamp(string companyId, string year)
    {
        if (_localStore is null) return "";      // no engine (phone build) - page goes server
        // Any exception here is swallowed without a log entry, and the empty stamp sends the page
        // down the server path.
        try { return _localStore.AccStamp(companyId, year); }
        catch { return ""; }
    }

    public string AccQuery(string companyId, string year, string queryName, string asAt, string ledgerId)
    {
        // With no local engine the page gets an empty list rather than an error.
        if (_localStore is null) return "[]";
        try { return _localStore.AccQuery(companyId, year, queryName, asAt, ledgerId); }
        catch (Exception ex) { LogStorageFailure("acc-query", ex); return "[]"; }
    }

    public string AccDrop(string companyId, string year)
    {
        if (!_mayWrite)
            return "{\"ok\":false,\"error\":\"this build may not write\"}";
        // With no local engine there is nothing to drop, so this reports success.
        if (_localStore is null) return "{\"ok\":true}";
        // A failure here is not written to the storage error log, unlike AccRebuild and AccQuery.
        try { return _localStore.AccDrop(companyId, year); }
        catch { return "{\"ok\":false,\"error\":\"could not clear\"}"; }
    }

    public string StorageKeys()
    {
        // A store that throws while listing keys is seen by the page as "[]", through SafeKeys.
        return JsonSerializer.Serialize(SafeKeys());
    }

    public bool StorageIsEmpty()
    {
        try
        {
            // A store that throws reports "not empty", so a failing database is never taken for a
            // blank one.
            return _store.IsEmpty();
        }
        catch
        {
            return false;
        }
    }

    public string GetDatabasePath()
    {
        return _store.DatabasePath;
    }

    public string GetBooksFolder()
    {
        // GetDirectoryName returns null for a root path or null input, and the app data folder is
        // used then.
        return Path.GetDirectoryName(_store.DatabasePath) ?? _appDataDir;
    }

    private List<string> SafeKeys()
    {
        try { return _store.Keys(); }
        catch { return new List<string>(); }
    }

    // ---------------------------------------------------------------
    // Security evidence log
    //
    // security.log - refused writes and other security events.
    // ---------------------------------------------------------------
    private void LogStorageRefusal(string key)
    {
        // The flag is set before the file is written, so a logging failure still counts as the one
        // logged refusal.
        if (_refusalLogged) return;
        _refusalLogged = true;
        try
        {
            string path = Path.Combine(AppPaths.LogsDir, "security.log");
            // The two wordings follow how the gate was closed: the bill window, or the build being
            // newer than the licence's support cover.
            string line = _billWindow
                ? $"{DateTime.Now:u}  the bill window (phone bills) tried to write and was refused. " +
                  $"First key refused: {key}{Environment.NewLine}"
                : $"{DateTime.Now:u}  writes refused - build {GetBuildDate()} is newer than " +
                  $"this licence's support cover. First key refused: {key}{Environment.NewLine}";
            // Any failure to append is swallowed, so a refused write still returns its normal
            // refusal value to the page.
            LogFile.Append(path, line);
        }
        catch { }
    }

    private void LogStorageFailure(string verb, Exception ex)
    {
        // A storage call that threw would otherwise look like a call that found
        // nothing, so every throw leaves a trace the owner can read.
        try
        {
            // Each line holds the verb and the whole exception text, including the stack trace,
            // from ex.ToString().
            var path = Path.Combine(AppPaths.LogsDir, "storage-errors.log");
            LogFile.Append(path, $"{DateTime.Now:u}  {verb} failed: {ex}{Environment.NewLine}");
        }
        catch { }
    }

    private void LogSecurityEvent(string message)
    {
        try
        {
            // The same security.log as write refusals, used here for Munim code decisions, each
            // line prefixed with a universal-format timestamp.
            var path = Path.Combine(AppPaths.LogsDir, "security.log");
            LogFile.Append(path, $"{DateTime.Now:u}  {message}{Environment.NewLine}");
        }
        catch { }
    }

    // ---------------------------------------------------------------
    // Licensing
    // ---------------------------------------------------------------
    public string GetLicenceJson()
    {
        var licence = _licenceService.Current;
        var status = _licenceService.Status;
        // Both the licence and its status must exist to report a licence; either one missing is
        // reported as the trial.
        if (licence is null || status is null)
        {
            // No licence: report the trial.
            return JsonSerializer.Serialize(new LicenceInfoDto(
                HasLicence: false,
                Edition: "",
                ShopName: "",
                LicenceId: "",
                SupportExpiresOn: null,
                SupportState: "Trial",
                CanCreateEntries: !_trial.IsExpired,
                AvailableFeatures: Array.Empty<string>(),
                CustomerMessage: _trial.Message,
                IsTrial: true,
                TrialDaysLeft: _trial.DaysLeft,
                TrialExpiresOn: _trial.ExpiresOn.ToString("yyyy-MM-dd"),
                TrialStatusLine: _trial.StatusLine,
                TrialEarliestEntry: _trial.EarliestEntryDate.ToString("yyyy-MM-dd"),
                TrialDurationDays: 14,
                TrialTampered: _trial.Tampered,
                TrialAnchorsFound: _trial.AnchorsFound,
                TrialExpired: _trial.IsExpired,
                EffectiveEdition: Edition.Silver.ToString(),
                Ladder: LadderStage.Full.ToString(),
                CanEditOrDelete: !_trial.IsExpired,
                SilverFeaturesWritable: !_trial.IsExpired,
                ExtraUsersAllowed: _trial.IsExpired ? 0 : 2,
                MaxCompanies: 0,
                MunimDaily: _trial.IsExpired ? 0 : 50,
                MunimPlusDaily: _trial.IsExpired ? 0 : 50), LicenceJsonOptions);
        }
        // An int.MaxValue company limit is sent as 0, the same number the trial sends. Munim
        // quotas come from the effective edition, but only while MunimOn allows the stage;
        // otherwise both are 0.
        return JsonSerializer.Serialize(new LicenceInfoDto(
            HasLicence: true,
            Edition: licence.Edition.ToString(),
            ShopName: licence.ShopName,
            LicenceId: licence.LicenceId,
            SupportExpiresOn: licence.SupportExpiresOn.ToString("yyyy-MM-dd"),
            SupportState: status.SupportState.ToString(),
            CanCreateEntries: status.CanCreateEntries,
            AvailableFeatures: status.AvailableFeatures.ToArray(),
            CustomerMessage: status.CustomerMessage,
            IsTrial: false,
            TrialDaysLeft: 0,
            TrialExpiresOn: null,
            TrialStatusLine: null,
            TrialEarliestEntry: null,
            TrialDurationDays: 0,
            TrialTampered: false,
            TrialAnchorsFound: 0,
            TrialExpired: status.CanCreateEntries,
            EffectiveEdition: status.EffectiveEdition.ToString(),
            Ladder: status.Stage.ToString(),
            CanEditOrDelete: status.CanEditOrDelete,
            SilverFeaturesWritable: status.SilverFeaturesWritable,
            ExtraUsersAllowed: status.ExtraUsersAllowed,
            MaxCompanies: status.MaxCompanies == int.MaxValue ? 0 : status.MaxCompanies,
            MunimDaily: MunimOn(status.Stage) ? EditionCatalog.MunimDaily(status.EffectiveEdition) : 0,
            MunimPlusDaily: MunimOn(status.Stage) ? EditionCatalog.MunimPlusDaily(status.EffectiveEdition) : 0), LicenceJsonOptions);
    }

    // Munim is on at the Supported and grace stages.
    private static bool MunimOn(LadderStage s) =>
        s == LadderStage.Full || s == LadderStage.Grace;

    // ---------------------------------------------------------------
    // Munim codes - a purchased batch of AI questions or bill pages,
    // added to the day's count
    // ---------------------------------------------------------------
    private MunimRedeemed MunimTaken =>
        _munimRedeemed ??= new MunimRedeemed(Path.Combine(AppPaths.ConfigDir, "munim-redeemed.json"));

    public string MunimRedeem(string text)
    {
        try
        {
            // Codes are tied to a licence id, so an unregistered copy is turned away before the
            // code is even parsed.
            var licence = _licenceService.Current;
            if (licence is null)
                return MunimFailure("Munim plans and recharges are for a registered copy. " +
                                    "Register GarroTo first (Help > Registration).");

            // A licence is not a code - say that, not that the code is wrong.
            if ((text ?? "").TrimStart().StartsWith("AKL", StringComparison.Ordinal))
                return MunimFailure("That is a licence, not a Munim code. A licence goes in under Help > Registration.");

            // The code is checked against the trusted public keys, this licence's id, this
            // computer's machine code and the registration's day; grant is only filled in when the
            // verdict is Ok.
            var verdict = MunimGrant.Verify(
                MunimGrant.FromFileText(text), _licenceService.TrustedPublicKeys,
                licence.LicenceId, GetMachineCode(), _registration.Today,
                out var grant);
            // Every refusal is written to security.log with its verdict before the page gets the
            // plain-language reason.
            if (verdict != MunimGrantResult.Valid)
            {
                LogSecurityEvent($"Munim code refused - {verdict}");
                return MunimFailure(ExplainMunim(verdict));
            }

            // A code must suit what the copy can do - a Plus code on a
            // Basic copy would be a recharge Basic may not take.
            var edition = _licenceService.Status?.EffectiveEdition ?? licence.Edition;
            // The effective edition from the status is preferred over the licence's own edition,
            // and grant is non-null because Verify returned Ok.
            if (!EditionCatalog.TakesMunimCode(edition, grant!.Kind))
            {
                LogSecurityEvent($"Munim code refused - {grant.Kind} on {edition} ({grant.GrantId})");
                return MunimFailure(edition == Edition.Basic
                    ? "Munim Plus is for Silver and Gold. On Basic, buy a recharge of questions or a bill page pack."
                    : "AI Munim and bill reading are on Basic, Silver and Gold. Ask your dealer about an upgrade.");
            }

            // A code is taken once on this computer.
            if (MunimTaken.Has(grant.GrantId))
            {
                // The repeat is logged with the grant id, so the record shows which code was
                // offered twice.
                LogSecurityEvent("Munim code refused - already taken (" + grant.GrantId + ")");
                return MunimFailure("This code has already been used on this computer.");
            }

            // The day the code is taken on: today, never behind the
            // registration's own day.
            var clockToday = DateOnly.FromDateTime(DateTime.Now);
            // The later of the wall clock and the registration's day wins: a clock on day 10 with
            // a registration day of 12 gives day 12, so winding the clock back cannot date a code
            // earlier.
            var takenOn = clockToday > _registration.Today ? clockToday : _registration.Today;
            // The code is recorded as taken before success is reported, so if the page calls again
            // it finds it in MunimTaken.
            MunimTaken.Add(grant, takenOn);
            LogSecurityEvent($"Munim code taken - {grant.Kind} {grant.GrantId}, {grant.Days} days, {grant.Questions} questions, issued {grant.IssuedOn:yyyy-MM-dd}");
            return System.Text.Json.JsonSerializer.Serialize(new
            {
                ok = true,
                error = "",
                grant = new
                {
                    id = grant.GrantId, kind = grant.Kind, days = grant.Days,
                    questions = grant.Questions,
                    issuedOn = grant.IssuedOn.ToString("yyyy-MM-dd"),
                    takenOn = takenOn.ToString("yyyy-MM-dd")
                }
            }, LicenceJsonOptions);
        }
        catch (Exception ex)
        {
            // Any exception, including one from reading the code text, comes back as a failure
            // with the exception's message added.
            return MunimFailure("That code could not be read. " + ex.Message);
        }
    }

    public string MunimGrants()
    {
        try
        {
            var licence = _licenceService.Current;
            if (licence is null) return "[]";
            // Only grants that Verified accepts for the current licence id are listed; with no
            // licence the list is "[]".
            return JsonSerializer.Serialize(MunimTaken.Verified(licence.LicenceId).Select(t =>
                new { id = t.Id, kind = t.Kind, days = t.Days, questions = t.Questions, takenOn = t.TakenOn }),
                LicenceJsonOptions);
        }
        catch { return "[]"; }
    }

    /// <summary>
    /// Every failure has the same shape as a success, with ok false and grant null, so the page
    /// reads one format.
    /// </summary>
    private string MunimFailure(string error) =>
        System.Text.Json.JsonSerializer.Serialize(new { ok = false, error, grant = (object?)null }, LicenceJsonOptions);

    /// <summary>
    /// BadSignature and BadShape share one message, and every other verdict is treated as text that
    /// is not a Munim code.
    /// </summary>
    private static string ExplainMunim(MunimGrantResult r) => r switch
    {
        MunimGrantResult.WrongMachine => "This code was made for a different computer. Ask your dealer for one made with this computer's code (Help > Registration).",
        MunimGrantResult.WrongLicence => "This code was made for a different licence. Ask your dealer for one for this shop.",
        MunimGrantResult.TooLate => "This code was not entered in time and has lapsed. Ask your dealer for a fresh one.",
        MunimGrantResult.BadSignature or MunimGrantResult.MalformedFile => "This code is not one of ours, or it has been changed. Ask your dealer for a fresh one.",
        _ => "That is not a Munim code. Paste the whole text your dealer sent, from { to }."
    };

    public async Task<string> ActivateLicence(string licenceId, string activationKey)
    {
        var appVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
        // The error string from the service is sent to the page under the name message.
        var (ok, error) = await _licenceService.ActivateAsync(licenceId, activationKey, appVersion);
        return JsonSerializer.Serialize(new { ok, message = error }, LicenceJsonOptions);
    }

    public string GetMachineCode()
    {
        // The code the customer sends for a licence, built from this
        // computer's hardware. A computer with no readable hardware gets
        // no code - a blank is better than a fake.
        try
        {
            // The four hardware readings are keyed mb, disk, mac and cpu before MachineCode.Build
            // turns them into one code.
            var s = Renvivo.Licensing.Client.MachineFingerprint.Collect();
            var signals = new Dictionary<string, string>
            {
                ["mb"] = s.MotherboardSerial,
                ["disk"] = s.DiskSerial,
                ["mac"] = s.MacAddress,
                ["cpu"] = s.CpuId
            };
            return Renvivo.Licensing.Domain.MachineCode.Build(signals);
        }
        catch
        {
            return "";
        }
    }

    // The company names already in the books ("meta" -> companies[].name).
    private List<string> CompanyNamesFromBooks()
    {
        var names = new List<string>();
        try
        {
            // The company list is read from the "meta" value in the same store the page writes to.
            var meta = _store.Get("meta");
            if (string.IsNullOrWhiteSpace(meta)) return names;
            using var doc = JsonDocument.Parse(meta);
            if (!doc.RootElement.TryGetProperty("companies", out var companies)) return names;
            // A companies value that is not an array, or a name that is not a string, throws; the
            // catch keeps the names gathered so far, so a bad entry cuts the list short instead of
            // emptying it.
            foreach (var company in companies.EnumerateArray())
            {
                if (company.TryGetProperty("name", out var n))
                {
                    var name = n.GetString();
                    if (name != null && name.Length > 0)
                        names.Add(name);
                }
            }
        }
        catch { }
        // A missing or blank meta value returns an empty list, and so does a document with no
        // companies property.
        return names;
    }

    // ---------------------------------------------------------------
    // Registration page
    // ---------------------------------------------------------------
    public string GetRegistrationJson()
    {
        // The machine code is read once and used both for the registration check and, formatted,
        // for display.
        var machineCode = GetMachineCode();
        var licence = _licenceService.Current;
        // The evaluation compares the licence with this computer's code and with the company names
        // found in the books.
        var view = _registration.Evaluate(licence, machineCode, CompanyNamesFromBooks());

        // The licence fields are null when there is no licence. Limits stored as int.MaxValue are
        // sent as 0, and a missing status also gives 0.
        return JsonSerializer.Serialize(new RegistrationDto(
            Stage: view.Stage.ToString(),
            CanCreate: view.CanCreate,
            CanModify: view.CanModify,
            MachineMatches: view.MachineMatches,
            CompanyMatches: view.CompanyMatches,
            SignalsMatched: view.SignalsMatched,
            SignalsIssued: view.SignalsIssued,
            DaysSinceMismatch: view.DaysSinceMismatch,
            DaysLeftInStage: view.DaysLeftInStage,
            Headline: view.Headline,
            Detail: view.Detail,
            MachineCode: Renvivo.Licensing.Domain.MachineCode.Format(machineCode),
            HasLicence: licence is not null,
            // The registered company name wins over the shop name.
            RegisteredCompany: licence?.RegisteredCompanyName ?? licence?.ShopName,
            RegisteredName: licence?.CustomerName,
            Edition: licence?.Edition.ToString(),
            LicenceId: licence?.LicenceId,
            Gstin: licence?.Gstin,
            Address: licence?.Address,
            Phone: licence?.Phone,
            Email: licence?.Email,
            SupportThru: licence?.SupportExpiresOn.ToString("yyyy-MM-dd"),
            MaxComputers: licence?.MaxActivations ?? 0,
            ExtraUsersAllowed: _licenceService.Status is null ? 0 :
                (_licenceService.Status.ExtraUsersAllowed == int.MaxValue ? 0 : _licenceService.Status.ExtraUsersAllowed),
            MaxCompanies: _licenceService.Status is null ? 0 :
                (_licenceService.Status.MaxCompanies == int.MaxValue ? 0 : _licenceService.Status.MaxCompanies),
            // The dealer the licence was issued through, if saved.
            Dealer: licence is null ? null :
                LicenceCheckin.SavedDealer(AppPaths.ConfigDir)));
    }

    // ---------------------------------------------------------------
    // "Browse for the licence file" - the file dialog runs on the window's
    // dispatcher.
    // ---------------------------------------------------------------
    public string ImportLicenceFile()
    {
        // Invoke blocks the calling thread until the dialog is closed on the UI thread and the
        // JSON is built, so the result returns straight to the page.
        return _window.Dispatcher.Invoke(() =>
        {
            var r = Renvivo.GarroTo.Desktop.LicenceImport.FromFileDialog(
                _window, _appDataDir);
            // Only failures that carry an error text are logged, to storage-errors.log; a failure
            // with an empty error is not.
            if (!r.Ok && r.Error.Length > 0)
                LogStorageFailure("licence import", new Exception(r.Error));
            return JsonSerializer.Serialize(
                new { ok = r.Ok, error = r.Error, company = r.Company }, LicenceJsonOptions);
        });
    }

    // ---------------------------------------------------------------
    // Shop log-in - the token it yields is held here, only while this
    // run lives.
    // ---------------------------------------------------------------
    public async Task<string> ShopLoginStart(string contact)
    {
        // Each call makes its own client and disposes of it when the call ends.
        using var http = LicenceApi();
        var r = await ShopLogin.StartAsync(http, contact ?? "");
        return JsonSerializer.Serialize(new { ok = r.Ok, message = r.Message }, LicenceJsonOptions);
    }

    public async Task<string> ShopLoginVerify(string contact, string code)
    {
        using var http = LicenceApi();
        var r = await ShopLogin.VerifyAsync(http, contact ?? "", code ?? "");
        // The token is kept only when the call succeeded and the body has a token property; a
        // failure, or a body without one, leaves _shopToken null.
        _shopToken = r.Ok && r.Body.TryGetProperty("token", out var t) ? t.GetString() : null;
        return ShopLogin.VerifyJson(r, LicenceJsonOptions);
    }

    public async Task<string> ShopLicenceUse(string licenceId)
    {
        // Without a token from ShopLoginVerify the server is not called, and the page is told to
        // log in first.
        if (_shopToken is null)
            return JsonSerializer.Serialize(
                new { ok = false, message = "Log in with your code first." }, LicenceJsonOptions);
        using var http = LicenceApi();
        // The machine code and app data folder go with the token and licence id.
        var (ok, msg, kind, company) = await ShopLogin.UseAsync(
            http, _shopToken, licenceId ?? "", GetMachineCode(), _appDataDir);
        // A refused or failed use is written to storage-errors.log under "shop login", with the
        // server's message.
        if (!ok)
            LogStorageFailure("shop login", new Exception(msg));
        return JsonSerializer.Serialize(
            new { ok, message = msg, kind, company }, LicenceJsonOptions);
    }

    internal static HttpClient LicenceApi()
    {
        // Every licence server call shares this base address and a 60-second timeout.
        return new HttpClient
        {
            BaseAddress = new Uri(MainWindow.LicenceApiBaseUrl),
            Timeout = TimeSpan.FromSeconds(60),
        };
    }

    // ---------------------------------------------------------------
    // Redeem a purchase code - the one-step trial-to-licence path.
    // ---------------------------------------------------------------
    public async Task<string> RedeemCoupon(
        string coupon, string phone, string companyName)
    {
        // The redeem result is reshaped into the same ok, error and company JSON as a licence file
        // import.
        var r = await RedeemCouponAsync(coupon, phone, companyName);
        return JsonSerializer.Serialize(
            new { ok = r.Ok, error = r.Error, company = r.Company },
            LicenceJsonOptions);
    }

    // The company names already on this computer.
    internal List<string> CompanyNamesForLicence() => CompanyNamesFromBooks();
}
