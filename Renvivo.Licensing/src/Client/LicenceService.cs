using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using Renvivo.Licensing.Domain;

namespace Renvivo.Licensing.Client;

/// <summary>
/// Activation, validation and state persistence for the vendor's billing software.
/// Branding-agnostic: callers pass the data directory and the shared HttpClient.
/// </summary>
public sealed class LicenceService
{
    // Trusted verification keys (kid -> PEM). The kid signed inside the licence file selects
    // the key the signature is verified against. No key = no licence. Embedded, not read from
    // a file next to the EXE.
    private static readonly Dictionary<string, string> PublicKeys = new()
    {
        ["v2"] = """
            -----BEGIN PUBLIC KEY-----
            MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA6OJccKYVk9c6VKF9ybZz
            T/pBCwE2ewXAKVwMDZLgwtn1a31uyEdTm06rz/Hc3NI4/2Uv3FMpH565NCdNg+JV
            b2PoM68y7Ey7rtj/N4FkM0UTQ1D+gppxLR2V2++tCheT5dmvR/hWujTGKT54M8Qz
            HRjqHQUqPh2GM6TZ/OKpnjnai8r0BfmWPVGVMiz4ThAY4X0pFRiOq5QSS5NU0I8F
            HYRP39dtIkTT69R+4yFnklKW7azbigu+EfkGuUwwsn8R6hunxYxBxSp2C5PWpVqk
            uFEWONX+0axdn8B/RuM8our1zcCWbGx53sF4Hz7eRLgIXP83CS+WodHMBLx65bDF
            m6aFO1WsAHIls4VlJO6m9DUz4Pjtu6O4LGU/jTNlKUknkhabzXSICjhoHxcjdUe+
            HvSxki6SKhChrnjLjo1+Qgm82R6H/DrJFNRYK6wcNwMBnG+357OIuVy+WlfdjKxH
            +wEEuyWuuY370O5LTMYMQiMrulUBWGaaSkD1pvZgL3GpAgMBAAE=
            -----END PUBLIC KEY-----
            """,
        ["v3"] = """
            -----BEGIN PUBLIC KEY-----
            MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAuMdBqzBpoZi1ePy1w8Ka
            /mn5OAtSjEAEZPtr67RH0GM+EAm5nCI/gy7uBg/ciH2tBMRlbQF1C8KXYHq+aTbI
            DWMQrFJmRzSi+91s8bCTqtxWkWqdVkiEmhSlbTkCjNZ5fCe0kumbVGPw0Wn/DYps
            Vhkr5AwfzeeUxlCFWge8K82oEHKWgDaSb8gqIT0RqekDBcN0Phe2IWWGtghQ5/uD
            dr3HJY69voapxhHTPme3T87zuAC4B4idJCNUBQv1F4n1l4NDM+ad3Kb8ba4Chw7I
            bZ9jWTy7JIpSbIqMzUEfg9eMXwe5Rhp3Q4ZGm9B1s+2z4mb3i5/eCjSucw5NA2md
            d1LpxRQ4NAFjIJ+5bW9HF24I42z9HLx082hVEHRTz2GrA/oaCcU4tqf95CYQZcNq
            eGD89yV4Rxzmpn0Zd2fUAEl1irToBuY/+hcX6Shpz7EsZeuqgetRZvVN9JWvQDto
            H01qn3RnsgZNX0h7Y1SVPTfLe+h8jN3i6zHx4QQS7vbFAgMBAAE=
            -----END PUBLIC KEY-----
            """,
    };

    public static IReadOnlyDictionary<string, string> ShippedPublicKeys => PublicKeys;

    // Current licence file name; the legacy name is still adopted on load.
    private const string LicFileName = "license.lic";
    private const string LegacyLicFileName = "renvivo.lic";
    private const string StateFileName = "licence-state.json";

    private readonly string _dataDir;
    private readonly HttpClient _http;
    private readonly LicenceVerifier _verifier;
    private readonly List<IStateAnchor> _anchors = new();

    /// <summary>The keys this service verifies against: the shipped PublicKeys by default, or
    /// exactly what the caller passed at construction.</summary>
    public IReadOnlyDictionary<string, string> TrustedPublicKeys { get; }

    public LicenceService(string dataDir, HttpClient http,
        IDictionary<string, string>? trustedPublicKeys = null,
        IEnumerable<IStateAnchor>? extraAnchors = null)
    {
        _dataDir = dataDir;
        _http = http;

        // Anchor 1: the state file in the data directory. A deleted or unreadable file reads
        // empty and is simply re-seeded.
        _anchors.Add(new FileStateAnchor(Path.Combine(dataDir, StateFileName), "root"));

        // Optional extra anchors, read alongside the root and folded through the same rules.
        if (extraAnchors is not null)
            foreach (var anchor in extraAnchors)
                if (anchor is not null)
                    _anchors.Add(anchor);

        var keys = trustedPublicKeys is null
            ? new Dictionary<string, string>(PublicKeys)
            : new Dictionary<string, string>(trustedPublicKeys);
        TrustedPublicKeys = keys;
        _verifier = new LicenceVerifier(keys);
    }

    public LicencePayload? Current { get; private set; }
    public LicenceStatus? Status { get; private set; }
    public bool IsLicensed => Current is not null;

    /// <summary>The signed licence file's raw bytes as currently stored in the data directory (or
    /// null when not licensed or unreadable).</summary>
    public byte[]? CurrentFileBytes()
    {
        if (Current is null) return null;
        try
        {
            var licPath = Path.Combine(_dataDir, LicFileName);
            return File.Exists(licPath) ? File.ReadAllBytes(licPath) : null;
        }
        catch { return null; }
    }

    public LicenceVerifyResult VerifyFile(LicenceFile file, out LicencePayload? payload)
        => _verifier.Verify(file, out payload);

    /// <summary>Verified payload at a path, or null if the file is missing/unreadable/unverified.
    /// Used only for legacy-adoption comparisons, never for mutation.</summary>
    private LicencePayload? VerifiedPayloadAt(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var file = LicenceEnvelope.ReadFile(path);
            return file is null
                ? null
                : _verifier.Verify(file, out var payload) == LicenceVerifyResult.Valid ? payload : null;
        }
        catch { return null; }
    }

    // If a licence stored under the legacy file name verifies under the trusted keys and its
    // SupportExpiresOn is not earlier than that of the current licence (or there is no valid
    // current licence), copy it in as license.lic. Anything that does not verify wins nothing.
    private void AdoptLegacyLicence(string newPath)
    {
        try
        {
            var newP = VerifiedPayloadAt(newPath);
            foreach (var cand in new[]
            {
                Path.Combine(_dataDir, LegacyLicFileName),                                   // root of the data directory
                Path.Combine(_dataDir, "Config", LegacyLicFileName),                         // Config folder in the data directory
                Path.Combine(Path.GetDirectoryName(_dataDir.TrimEnd(Path.DirectorySeparatorChar)) ?? _dataDir,
                             "Config", LegacyLicFileName),                                    // Config folder beside the data directory
            })
            {
                var legP = VerifiedPayloadAt(cand);
                if (legP is null) continue;
                if (newP is not null && legP.SupportExpiresOn < newP.SupportExpiresOn) continue;
                File.Copy(cand, newPath, overwrite: true);
                return;
            }
        }
        catch { /* best-effort healing; a failure here must never break licence resolution */ }
    }

    public async Task<LicenceStatus?> LoadAsync()
    {
        var licPath = Path.Combine(_dataDir, LicFileName);
        AdoptLegacyLicence(licPath);
        if (!File.Exists(licPath)) return null;
        LicenceFile? file;
        try
        {
            file = LicenceEnvelope.ReadFile(licPath);
        }
        catch { return null; }
        if (file is null) return null;

        if (_verifier.Verify(file, out var payload) != LicenceVerifyResult.Valid || payload is null)
            return null;

        Current = payload;
        var now = DateOnly.FromDateTime(DateTime.UtcNow);

        // Clock-rewind defence. Track the latest date the app has run and start support on
        // first run. If the clock jumps backwards, use the stored date so expiry cannot be
        // escaped by setting the date back.
        var state = await LoadStateAsync();
        if (state.LastSeenDate > now) now = state.LastSeenDate;
        state.LastSeenDate = now;

        if (payload.SupportDays is > 0)
        {
            if (state.SupportStartedOn == default) state.SupportStartedOn = now;
            payload = payload with
            {
                SupportExpiresOn = state.SupportStartedOn.AddDays(payload.SupportDays.Value),
                UsageExpiresOn = payload.AmcMandatory
                    ? state.SupportStartedOn.AddDays(payload.SupportDays.Value)
                    : payload.UsageExpiresOn
            };
            Current = payload;
        }

        await SaveStateAsync(state);

        Status = LicencePolicy.Evaluate(payload, now);

        // Fire-and-forget re-validation.
        _ = TryRevalidateAsync();

        return Status;
    }

    // --- activation ------------------------------------------------------

    /// <returns>(Success, Reason). On success the signed licence has been written to disk.</returns>
    public async Task<(bool Success, string? Reason)> ActivateAsync(
        string licenceId, string activationSecret, string appVersion)
    {
        var fingerprint = MachineFingerprint.Collect();
        var hashes = MachineFingerprint.Hashes(fingerprint, licenceId);

        var request = new LicenceService.ActivateRequestDto(
            licenceId, activationSecret, hashes, fingerprint.MachineName, appVersion);

        try
        {
            var response = await (await _http.PostAsJsonAsync("api/licence/activate", request))
                .Content.ReadFromJsonAsync<LicenceService.ActivateResponseDto>();

            if (response is null) return (false, "Could not read the server response.");
            if (!response.Success) return (false, response.Reason);
            if (response.Licence is null) return (false, "Server did not return a licence file.");

            // Never accept a file we cannot verify ourselves.
            if (_verifier.Verify(response.Licence, out var payload) != LicenceVerifyResult.Valid)
                return (false, "The licence file failed its signature check. Please contact support.");

            var licPath = Path.Combine(_dataDir, LicFileName);
            var json = JsonSerializer.Serialize(response.Licence);
            await File.WriteAllTextAsync(licPath, json);

            Current = payload;
            Status = LicencePolicy.Evaluate(payload!, DateOnly.FromDateTime(DateTime.UtcNow));
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, "Could not reach the activation server. Check your internet connection and try again. (" + ex.GetType().Name + ")");
        }
    }

    // --- re-validation (every 30 days) ------------------------------------

    private async Task TryRevalidateAsync()
    {
        if (Current is null) return;

        var state = await LoadStateAsync();
        if ((DateTime.UtcNow - state.LastRevalidateUtc).TotalDays < 30) return;

        try
        {
            var fingerprint = MachineFingerprint.Collect();
            var hashes = MachineFingerprint.Hashes(fingerprint, Current.LicenceId);

            var request = new LicenceService.RevalidateRequestDto(Current.LicenceId, hashes, "client");
            var response = await (await _http.PostAsJsonAsync("api/licence/revalidate", request))
                .Content.ReadFromJsonAsync<LicenceService.ActivateResponseDto>();

            if (response?.Success == true && response.Licence is not null
                && _verifier.Verify(response.Licence, out var payload) == LicenceVerifyResult.Valid)
            {
                var licPath = Path.Combine(_dataDir, LicFileName);
                await File.WriteAllTextAsync(licPath, JsonSerializer.Serialize(response.Licence));
                Current = payload;
                Status = LicencePolicy.Evaluate(payload!, DateOnly.FromDateTime(DateTime.UtcNow));
            }

            state.LastRevalidateUtc = DateTime.UtcNow;
            state.ConsecutiveFailures = 0;
            await SaveStateAsync(state);
        }
        catch
        {
            state.ConsecutiveFailures++;
            await SaveStateAsync(state);
            // Re-validation overdue tolerance is enforced by the calling application.
        }
    }

    // --- convenience gates used throughout the billing UI ------------------

    public bool CanCreateEntries => Status?.CanCreateEntries ?? false;
    public bool HasFeature(string key) => Status?.AvailableFeatures.Contains(key) ?? false;
    public bool CanAddCompany(int currentCount) => Status is not null && currentCount < Status.MaxCompanies;
    public bool CanAddUser(int currentCount) => Current is not null && currentCount < Current.MaxUsers;

    /// <summary>Identifying line stamped on every printed / exported invoice.</summary>
    public string InvoiceLicenceFooter()
        => Current is null ? "UNLICENSED COPY — not for commercial use"
                           : $"Licensed to {Current.ShopName} · {Current.LicenceId}";

    /// <summary>Non-blocking notice line; null while support is current.</summary>
    public string? RenewalNotice()
        => Status?.SupportState == SupportState.Active ? null : Status?.CustomerMessage;

    // --- persistence -------------------------------------------------------

    private sealed class LocalState
    {
        public DateOnly LastSeenDate { get; set; }
        public DateOnly SupportStartedOn { get; set; }
        public DateTime LastRevalidateUtc { get; set; }
        public int ConsecutiveFailures { get; set; }
        /// <summary>
        /// MAC over LastSeenDate and SupportStartedOn, computed on every save. A record whose
        /// MAC does not match has its LastSeenDate ignored on load.
        /// </summary>
        public string? Mac { get; set; }
    }

    private Task<LocalState> LoadStateAsync() => Task.FromResult(LoadState());

    /// <summary>
    /// Fold every anchor: earliest SupportStartedOn wins while any anchor has one (it is the
    /// lifetime anchor), MAC-verified LastSeenDate takes the max, unverified LastSeenDate is
    /// ignored, and the housekeeping counters just max. No readable anchor (first run, all
    /// deleted) seeds from this session's clock.
    /// </summary>
    private LocalState LoadState()
    {
        var merged = new LocalState();
        var seen = 0;
        foreach (var anchor in _anchors)
        {
            string? json;
            try { json = anchor.Read(); } catch { continue; }   // unreadable anchor: ignore only this one
            if (string.IsNullOrWhiteSpace(json)) continue;
            LocalState? parsed;
            try { parsed = JsonSerializer.Deserialize<LocalState>(json); }
            catch { continue; }                                 // corrupt anchor: ignore only this one
            if (parsed is null) continue;
            seen++;

            // SupportStartedOn is the licence-lifetime anchor. Keep the earliest one across
            // anchors so deleting one anchor can never restart support.
            if (parsed.SupportStartedOn != default &&
                (merged.SupportStartedOn == default || parsed.SupportStartedOn < merged.SupportStartedOn))
                merged.SupportStartedOn = parsed.SupportStartedOn;

            // The clock watermark must be MAC-verified. The MAC also binds SupportStartedOn.
            if (StateMac.Matches("renvivo:licstate:v1", parsed.Mac,
                    StateMac.Iso(parsed.LastSeenDate), StateMac.Iso(parsed.SupportStartedOn))
                && parsed.LastSeenDate > merged.LastSeenDate)
                merged.LastSeenDate = parsed.LastSeenDate;

            if (parsed.LastRevalidateUtc > merged.LastRevalidateUtc)
                merged.LastRevalidateUtc = parsed.LastRevalidateUtc;
            if (parsed.ConsecutiveFailures > merged.ConsecutiveFailures)
                merged.ConsecutiveFailures = parsed.ConsecutiveFailures;
        }

        if (seen == 0)
        {
            merged.LastSeenDate = DateOnly.FromDateTime(DateTime.UtcNow);
            merged.LastRevalidateUtc = DateTime.UtcNow;
        }
        return merged;
    }

    private Task SaveStateAsync(LocalState s)
    {
        SaveState(s);
        return Task.CompletedTask;
    }

    /// <summary>Stamp the MAC and write the record to every anchor. Each anchor is independent:
    /// a failed write skips just that one (read tolerates the resulting missing/unreadable file).</summary>
    private void SaveState(LocalState s)
    {
        // The LastSeenDate MAC also binds SupportStartedOn, so a record with an altered
        // SupportStartedOn fails to verify and is ignored exactly like a tampered one.
        s.Mac = StateMac.Compute("renvivo:licstate:v1", StateMac.Iso(s.LastSeenDate), StateMac.Iso(s.SupportStartedOn));
        string json;
        try { json = JsonSerializer.Serialize(s); }
        catch { return; }
        foreach (var anchor in _anchors)
        {
            try { anchor.Write(json); } catch { /* one anchor failing must not stop the others */ }
        }
    }

    // Nested records for the server's activation / re-validation wire format.
    private record ActivateRequestDto(
        string? LicenceId,
        string? ActivationSecret,
        Dictionary<string, string> Fingerprint,
        string? MachineName,
        string? AppVersion);

    private record RevalidateRequestDto(
        string? LicenceId,
        Dictionary<string, string> Fingerprint,
        string? AppVersion);

    // Server response envelope.
    private record ActivateResponseDto(
        bool Success,
        string? Reason,
        LicenceFile? Licence,
        int SeatsUsed,
        int SeatsTotal);
}
