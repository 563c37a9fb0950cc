/*
 * Machine codes (the code a shop reads out) and the fingerprint's same-machine rule.
 */
using Renvivo.Licensing.Client;
using Renvivo.Licensing.Domain;

/// <summary>
/// Tests machine codes and hardware fingerprints. A machine code is built from up to four hardware
/// signals, and the tests check its length, self-checksum, grouping, and how typed look-alikes are
/// read. They also check how many signals two codes share. MachineFingerprint hashes a
/// HardwareSignals reading per licence id and decides whether a later reading is the same machine.
/// </summary>
public class MachineTests
{
    /// <summary>
    /// The four signals are keyed mb, disk, mac and cpu.
    /// </summary>
    static readonly Dictionary<string, string> Pc = new() { ["mb"] = "MB-123", ["disk"] = "WD 99x", ["mac"] = "02FC00000001", ["cpu"] = "BFEBFBFF000906EA" };

    [Fact]
    public void A_machine_code_is_built_from_the_four_signals_and_checks_itself()
    {
        var code = MachineCode.Build(Pc);
        // A code is 24 characters long, and its first character is the version.
        Assert.Equal(24, code.Length);
        Assert.Equal(MachineCode.Version, code[0]);
        Assert.True(MachineCode.IsValid(code));
        // "wd-99X" builds the same code as "WD 99x", so case, spaces and dashes in a signal do not
        // change the code.
        Assert.Equal(code, MachineCode.Build(new Dictionary<string, string>(Pc) { ["disk"] = "wd-99X" }));
        Assert.Equal(4, MachineCode.SignalsPresent(code));
        // A signal that was not supplied reads back as Absent after Parse.
        Assert.Equal(MachineCode.Absent, MachineCode.Parse(MachineCode.Build(new Dictionary<string, string> { ["mb"] = "X" }))!["cpu"]);
    }

    [Fact]
    public void Look_alike_letters_dashes_and_case_read_as_the_same_code()
    {
        var code = MachineCode.Build(Pc);
        // A shop may type the code in lower case, with o for 0, l for 1 and u for v. Canonical
        // must map all of these back.
        var typed = MachineCode.Format(code).ToLowerInvariant().Replace('0', 'o').Replace('1', 'l').Replace('v', 'u');
        Assert.Equal(code, MachineCode.Canonical(typed));
    }

    [Fact]
    public void Format_groups_the_code_in_fours()
    {
        var formatted = MachineCode.Format(MachineCode.Build(Pc));
        // The result is a leading group of four that starts with K, then five dash-separated
        // groups of four.
        Assert.Matches("^K[0-9A-Z]{3}(-[0-9A-Z]{4}){5}$", formatted);
    }

    [Fact]
    public void A_code_with_a_bad_checksum_is_not_valid()
    {
        var code = MachineCode.Build(Pc).ToCharArray();
        // Changes only the last character, so the checksum no longer fits and Parse returns null.
        code[^1] = code[^1] == 'A' ? 'B' : 'A';
        Assert.False(MachineCode.IsValid(new string(code)));
        Assert.Null(MachineCode.Parse(new string(code)));
        Assert.False(MachineCode.IsValid("K123"));
    }

    [Fact]
    public void Matches_count_only_signals_present_on_both_codes()
    {
        var issued = MachineCode.Build(Pc);
        Assert.Equal(4, MachineCode.CountMatches(issued, issued));
        Assert.Equal(3, MachineCode.CountMatches(issued, MachineCode.Build(new Dictionary<string, string>(Pc) { ["disk"] = "NEW DISK" })));
        // Blanked disk and cpu count as absent, so they neither match nor mismatch. That gives 2
        // matches. A string that is not a code gives 0.
        Assert.Equal(2, MachineCode.CountMatches(issued, MachineCode.Build(new Dictionary<string, string>(Pc) { ["disk"] = "", ["cpu"] = "" })));
        Assert.Equal(0, MachineCode.CountMatches(issued, "not a code"));
    }

    [Fact]
    public void The_fingerprint_counts_the_same_machine_when_enough_parts_match()
    {
        var before = new HardwareSignals("MB-123", "WD99", "02FC00000001", "CPU1", "SHOP-PC");
        // Hashes are salted with the licence id. Five fields go in and four hashes come out, so
        // the computer name is not among them.
        var stored = MachineFingerprint.Hashes(before, "AND-SLV-2025-ABC123");
        Assert.Equal(4, stored.Count);

        // Two of four parts changed still counts as the same machine. Three changed does not.
        Assert.True(MachineFingerprint.IsSameMachine(stored, MachineFingerprint.Hashes(before with { DiskSerial = "NEW", MacAddress = "NEW" }, "AND-SLV-2025-ABC123")));
        Assert.False(MachineFingerprint.IsSameMachine(stored, MachineFingerprint.Hashes(before with { DiskSerial = "NEW", MacAddress = "NEW", CpuId = "NEW" }, "AND-SLV-2025-ABC123")));
        // The same hardware under another licence id does not count as the same machine.
        Assert.False(MachineFingerprint.IsSameMachine(stored, MachineFingerprint.Hashes(before, "AND-GLD-2025-FFFFFF")));

        // Only one part readable on the new reading: one match is enough, none is not.
        var onlyMb = new HardwareSignals("mb 123", null, null, null, "SHOP-PC");
        // "mb 123" matches the stored "MB-123", so the fingerprint normalises case and separators
        // before hashing.
        Assert.True(MachineFingerprint.IsSameMachine(stored, MachineFingerprint.Hashes(onlyMb, "AND-SLV-2025-ABC123")));
        Assert.False(MachineFingerprint.IsSameMachine(stored, MachineFingerprint.Hashes(onlyMb with { MotherboardSerial = "X" }, "AND-SLV-2025-ABC123")));
    }
}
