/*
 * Updates: CheckAsync against the update server's stand-in with a manifest signed by a key made here
 * and handed to UpdateService, PrepareApply on staged zips, and UpdateGate's hold.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Renvivo.GarroTo.Desktop;
using Renvivo.Licensing.Domain;
using static Renvivo.GarroTo.Desktop.UpdateService;

namespace GarroTo.Desktop.Tests;

/// <summary>
/// Each test builds an UpdateService on a TempDir with app and config folders and points it at
/// manifests that Publish writes into UpdateStub's folder.
/// </summary>
public class UpdateTests
{
    /// <summary>
    /// One 2048-bit key serves the run: its public half is trusted under the name test, and Publish
    /// signs with the private half unless another signer is given.
    /// </summary>
    static readonly RSA Key = RSA.Create(2048);
    static readonly Dictionary<string, string> Trusted = new() { ["test"] = Key.ExportSubjectPublicKeyInfoPem() };

    /// <summary>Puts an installer and its signed manifest in the stand-in's folder; returns the manifest's URL.</summary>
    static Uri Publish(string version, int ring = 2, bool forgedHash = false, RSA? signer = null, string? manifestName = null,
                       bool installer = true)
    {
        // A fresh id keeps each published installer and manifest apart in the shared folder.
        var id = Guid.NewGuid().ToString("N");
        var bytes = RandomNumberGenerator.GetBytes(4096);
        // With installer false, the manifest names a file that was never written, so its download
        // fails.
        if (installer) File.WriteAllBytes(Path.Combine(UpdateStub.Folder, "GarroTo-Setup-" + id + ".exe"), bytes);
        var manifest = new UpdateManifest
        {
            Version = version, Ring = ring, Size = bytes.Length, Notes = "notes",
            Url = UpdateStub.Served("GarroTo-Setup-" + id + ".exe").ToString(),
            Sha256 = Convert.ToHexString(SHA256.HashData(forgedHash ? [1, 2, 3] : bytes)).ToLowerInvariant(),
        };
        var file = new UpdateSigner((signer ?? Key).ExportPkcs8PrivateKeyPem(), "test").Sign(manifest);
        var name = manifestName ?? id + ".json";
        File.WriteAllText(Path.Combine(UpdateStub.Folder, name), System.Text.Json.JsonSerializer.Serialize(file));
        return UpdateStub.Served(name);
    }

    /// <summary>
    /// Status and trial are read through delegates; a null manifest passes no URL, leaving the
    /// service to its own setting.
    /// </summary>
    static UpdateService Service(TempDir dir, Uri? manifest, LicenceStatus? status = null, bool trial = true)
        => new(dir.Sub("app"), dir.Sub("config"), () => status, () => trial, manifest?.ToString(), Trusted);

    static async Task<CheckResult> Check(UpdateService service)
    {
        using var http = UpdateStub.Client();
        return await service.CheckAsync(http);
    }

    [Fact]
    public async Task Check_through_the_setting_stages_a_hash_checked_installer()
    {
        using var dir = new TempDir();
        // Publishing under the file name of UpdateStub.ManifestUrl lets a service given no
        // manifest URL still find it.
        Publish("9.1.0", manifestName: Path.GetFileName(UpdateStub.ManifestUrl.AbsolutePath));

        var result = await Check(Service(dir, manifest: null));

        Assert.Equal(CheckOutcome.Ready, result.Outcome);
        // The installer is staged under app/Updates/9.1.0, its size on disk equals the reported
        // size, and no .part file is left.
        Assert.StartsWith(Path.Combine(dir.Sub("app"), "Updates", "9.1.0"), result.Update!.StagedPath);
        Assert.Equal(new FileInfo(result.Update.StagedPath).Length, result.Update.Size);
        Assert.False(File.Exists(result.Update.StagedPath + ".part"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Check_refuses_a_bad_signature_or_a_download_that_is_not_the_signed_one(bool forgedHash)
    {
        using var dir = new TempDir();
        using var other = RSA.Create(2048);
        // false gives a manifest signed by a key that is not trusted; true gives a trusted
        // signature over a hash of other bytes.
        var url = forgedHash ? Publish("9.2.0", forgedHash: true) : Publish("9.2.0", signer: other);

        var result = await Check(Service(dir, url));

        Assert.Equal(CheckOutcome.Refused, result.Outcome);
        Assert.Contains(forgedHash ? "did not match" : "BadSignature", result.Detail);
        // Neither case leaves a staged file, and a missing version folder counts as empty.
        Assert.Empty(Directory.Exists(dir.Sub("app/Updates/9.2.0")) ? Directory.GetFiles(dir.Sub("app/Updates/9.2.0")) : []);
    }

    [Fact]
    public async Task Check_reports_an_installer_the_server_will_not_give_as_unreachable()
    {
        using var dir = new TempDir();
        var result = await Check(Service(dir, Publish("9.2.5", installer: false)));
        Assert.Equal(CheckOutcome.Unreachable, result.Outcome);
        // The missing installer is Unreachable, not Refused, with the HTTP 404 in the detail.
        Assert.Contains("404", result.Detail);
    }

    [Fact]
    public async Task Check_says_up_to_date_for_the_running_version()
    {
        using var dir = new TempDir();
        // A manifest for BuildInfo.Version, the running version, offers nothing.
        Assert.Equal(CheckOutcome.UpToDate, (await Check(Service(dir, Publish(BuildInfo.Version)))).Outcome);
    }

    [Fact]
    public async Task Check_is_not_made_when_support_has_lapsed_and_no_trial_is_live()
    {
        // The licence is evaluated five years after its sale date, when its support has lapsed.
        var lapsed = LicencePolicy.Evaluate(
            LicencePayload.ForNewSale("L-1", Edition.Basic, "Owner", "Shop", new DateOnly(2020, 1, 1)), new DateOnly(2025, 1, 1));
        using var dir = new TempDir();

        Assert.Equal(CheckOutcome.NotEntitled, (await Check(Service(dir, Publish("9.3.0"), lapsed, trial: false))).Outcome);
        // Without a trial, both a lapsed status and no status at all are NotEntitled.
        Assert.Equal(CheckOutcome.NotEntitled, (await Check(Service(dir, Publish("9.3.0"), null, trial: false))).Outcome);
    }

    [Fact]
    public async Task Check_offers_only_to_rings_the_manifest_reaches()
    {
        using var dir = new TempDir();
        // A ring 0 manifest is offered to a machine whose ring file in the config folder says 0,
        // but not to one at ring 2.
        var service = Service(dir, Publish("9.4.0", ring: 0));
        Directory.CreateDirectory(dir.Sub("config"));
        var ringFile = Path.Combine(dir.Sub("config"), RingFileName);

        File.WriteAllText(ringFile, "7");                                    // out of range: the widest ring
        Assert.Equal(2, service.Ring());
        Assert.Equal(CheckOutcome.NotInRing, (await Check(service)).Outcome);

        File.WriteAllText(ringFile, "0");
        Assert.Equal(CheckOutcome.Ready, (await Check(service)).Outcome);
    }

    /// <summary>
    /// Each entry holds the text payload of followed by its name, so an unpacked file shows which
    /// entry it came from.
    /// </summary>
    static string Zip(TempDir dir, params string[] names)
    {
        var path = dir.Sub("staged.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var name in names)
            using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write("payload of " + name);
        return path;
    }

    [Fact]
    public void PrepareApply_unpacks_the_one_installer_in_a_zip_and_notes_when_it_was_applied()
    {
        using var dir = new TempDir();
        // The zip holds one exe and one text file; the exe is unpacked beside the zip, and the
        // arguments pass the app folder quoted after /DIR=.
        var plan = Service(dir, null).PrepareApply(Zip(dir, "GarroTo-Setup.exe", "readme.txt"));

        Assert.NotNull(plan);
        Assert.Equal(dir.Sub("GarroTo-Setup.exe"), plan.Installer);
        Assert.Equal("payload of GarroTo-Setup.exe", File.ReadAllText(plan.Installer));
        Assert.Contains("\"/DIR=" + dir.Sub("app") + "\"", plan.Arguments);
        // PrepareApply records in the config folder when it applied, and that time reads back as
        // within the last minute.
        var applied = UpdateGate.AppliedAt(dir.Sub("config"));
        Assert.True(applied is { } at && DateTimeOffset.Now - at < TimeSpan.FromMinutes(1));
    }

    [Fact]
    public void PrepareApply_refuses_a_zip_with_two_installers_or_a_missing_file()
    {
        using var dir = new TempDir();
        // Two exes leave no single installer, and a path with no file gives no plan either.
        Assert.Null(Service(dir, null).PrepareApply(Zip(dir, "a.exe", "b.exe")));
        Assert.Null(Service(dir, null).PrepareApply(dir.Sub("gone.exe")));
    }

    [Theory]
    [InlineData(-60, true, false, true)]
    [InlineData(-60, true, true, false)]     // the instance the update itself started
    [InlineData(-60, false, false, false)]   // installer gone: a manual run
    [InlineData(-240, true, false, false)]   // older than the window
    [InlineData(20, true, false, true)]      // a little clock skew
    [InlineData(40, true, false, false)]
    [InlineData(null, true, false, false)]
    public void Gate_holds_only_a_fresh_update_whose_installer_still_runs(int? ageSeconds, bool running, bool afterUpdate, bool holds)
    {
        var now = DateTimeOffset.Now;
        // Age is in seconds from now: a minute ago holds while the installer runs, while four
        // minutes ago or 40 seconds ahead does not; 20 seconds ahead is allowed, and with no note
        // the gate does not hold.
        Assert.Equal(holds, UpdateGate.Blocks(ageSeconds is { } s ? now.AddSeconds(s) : null, now, running, afterUpdate));
    }

    [Fact]
    public void AppliedAt_is_null_when_the_note_is_missing_or_unreadable()
    {
        using var dir = new TempDir();
        Assert.Null(UpdateGate.AppliedAt(dir.Path));
        // An appliedAt given as a number rather than a time is unreadable, so the result is null,
        // as it is with no file.
        File.WriteAllText(Path.Combine(dir.Path, "update-rollback.json"), "{\"appliedAt\": 5}");
        Assert.Null(UpdateGate.AppliedAt(dir.Path));
    }
}
