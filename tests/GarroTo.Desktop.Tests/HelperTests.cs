/*
 * The smaller helpers: the firewall decision, the wrong-code guard, the phone scan drop, phone
 * receipt lines, Munim questions (sent to the update server's stand-in) and window fitting.
 */
using System.Net;
using System.Text.Json;
using Renvivo.GarroTo.Desktop;

namespace GarroTo.Desktop.Tests;

/// <summary>
/// Feeds fixed inputs to the desktop's static helpers and compares exact results. Firewall rows are
/// built by Rule, CodeGuard gets explicit times rather than the clock, and PhoneScanDrop works in a
/// throw-away folder. Only the Munim send test uses the network: it posts over HTTPS through
/// UpdateStub's certificate-pinned client, then reads the batch file the server writes.
/// </summary>
public class HelperTests
{
    const string Exe = "/opt/GarroTo/GarroTo.exe";

    /// <summary>
    /// The defaults make a rule that applies: this exe, inbound, enabled, TCP, profile value 2 and
    /// no port list. Each row overrides only the fields it tests.
    /// </summary>
    static FwRule Rule(bool allow, string app = Exe, string ports = "", bool enabled = true, bool inbound = true,
        int profiles = 2, int protocol = FirewallCheck.ProtoTcp) => new(app, inbound, enabled, allow, profiles, protocol, ports);

    /// <summary>
    /// The first value is the enforcing profile passed to Decide, and 0 lets everything through. A
    /// rule counts only when it is inbound, enabled, shares that profile (4 does not share 2) and
    /// is TCP or any protocol.
    /// </summary>
    public static TheoryData<int, FwRule[], FwVerdict> FirewallCases => new()
    {
        { 0, [Rule(allow: false)], FwVerdict.Allowed },                                  // no enforcing profile
        { 2, [Rule(allow: true)], FwVerdict.Allowed },
        { 2, [Rule(allow: true), Rule(allow: false, app: "", ports: "5000-5100")], FwVerdict.Blocked },  // a block wins
        { 2, [Rule(allow: true, app: "", ports: "80,5050")], FwVerdict.Allowed },
        { 2, [Rule(allow: true, app: "/other.exe", ports: "5050")], FwVerdict.NoRule }, // a port only counts for any-program rules
        { 2, [Rule(true, enabled: false), Rule(true, inbound: false), Rule(true, profiles: 4), Rule(true, protocol: 17)], FwVerdict.NoRule },
        { 2, [Rule(allow: true, protocol: FirewallCheck.ProtoAny)], FwVerdict.Allowed },
    };

    [Theory]
    [MemberData(nameof(FirewallCases))]
    public void Firewall_decides_block_over_allow_over_nothing(int profiles, FwRule[] rules, FwVerdict verdict)
        => Assert.Equal(verdict, FirewallCheck.Decide(profiles, rules, Exe, 5050));

    [Fact]
    public void Firewall_matches_the_same_exe_however_the_rule_spells_it()
    {
        var home = Environment.GetEnvironmentVariable("HOME")!;
        // Quotes and outer spaces are stripped and %HOME% is expanded from the environment, so
        // HOME must be set; case is ignored.
        Assert.True(FirewallCheck.SameExe(" \"%HOME%/GarroTo.exe\" ", Path.Combine(home, "GarroTo.exe")));
        Assert.True(FirewallCheck.SameExe("/OPT/garroto/GARROTO.EXE", Exe));
        Assert.False(FirewallCheck.SameExe("/opt/GarroTo/Other.exe", Exe));
        Assert.False(FirewallCheck.SameExe("", Exe));
    }

    /// <summary>
    /// '*' takes any port, and entries may carry spaces and inclusive ranges. A reversed range, a
    /// service name or an empty list matches nothing.
    /// </summary>
    [Theory]
    [InlineData("*", 1, true)]
    [InlineData(" 80, 5000-5100 ,9000", 5050, true)]
    [InlineData("80,9000", 5050, false)]
    [InlineData("5100-5000", 5050, false)]
    [InlineData("http", 80, false)]
    [InlineData("", 80, false)]
    public void Firewall_reads_local_port_lists(string ports, int port, bool inside)
        => Assert.Equal(inside, FirewallCheck.PortIn(ports, port));

    [Fact]
    public void CodeGuard_blocks_after_20_distinct_wrong_codes_for_15_minutes()
    {
        var guard = new CodeGuard();
        var t = new DateTime(2025, 1, 1, 10, 0, 0, DateTimeKind.Utc);
        for (var i = 0; i < 19; i++) Assert.False(guard.Failed("p", "code" + i, t));
        for (var i = 0; i < 5; i++) Assert.False(guard.Failed("p", "code0", t));   // repeats are not counted
        Assert.False(guard.IsBlocked("p", t));

        // The twentieth distinct code returns true and blocks p alone. The block holds through
        // minute 14 and is gone at exactly 15.
        Assert.True(guard.Failed("p", "code19", t));
        Assert.True(guard.IsBlocked("p", t.AddMinutes(14)));
        Assert.False(guard.IsBlocked("q", t));
        Assert.False(guard.IsBlocked("p", t.AddMinutes(15)));
        Assert.False(guard.Failed("", "x", t));                                 // an unattributed caller is never counted
    }

    [Fact]
    public void CodeGuard_starts_over_when_the_window_rolls_or_the_code_is_right()
    {
        var guard = new CodeGuard();
        var t = new DateTime(2025, 1, 1, 10, 0, 0, DateTimeKind.Utc);
        for (var i = 0; i < 19; i++) guard.Failed("p", "a" + i, t);
        // Eleven minutes on, the nineteen earlier failures have left the window, so this one
        // counts as the first, not the twentieth.
        Assert.False(guard.Failed("p", "late", t.AddMinutes(11)));
        for (var i = 0; i < 18; i++) Assert.False(guard.Failed("p", "b" + i, t.AddMinutes(12)));
        Assert.True(guard.Failed("p", "b18", t.AddMinutes(12)));             // the 20th since the roll-over
        guard.Succeeded("p");
        Assert.False(guard.IsBlocked("p", t.AddMinutes(12)));
    }

    /// <summary>
    /// Headers are read only for a loopback caller. The last forwarded entry gets a 'fwd:' prefix,
    /// the third argument wins when given, and IPv4-mapped addresses come out as plain IPv4. With
    /// no header the caller is empty.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1", "203.0.113.9, 198.51.100.7", null, "fwd:198.51.100.7")]  // the nearest proxy's entry
    [InlineData("::1", "203.0.113.9", "::ffff:192.0.2.1", "fwd:192.0.2.1")]
    [InlineData("127.0.0.1", null, null, "")]
    [InlineData("::ffff:10.0.0.5", "203.0.113.9", null, "10.0.0.5")]                   // a direct caller's forwarded header is ignored
    public void CodeGuard_counts_the_forwarded_caller_only_behind_a_loopback_proxy(string remote, string? fwd, string? cf, string caller)
        => Assert.Equal(caller, CodeGuard.CallerOf(IPAddress.Parse(remote), fwd, cf));

    [Theory]
    [InlineData(new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2D, 0x31 }, "pdf")]
    [InlineData(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, "png")]
    [InlineData(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }, "jpg")]
    public void PhoneScanDrop_keeps_a_bill_until_its_token_is_discarded(byte[] bytes, string type)
    {
        using var dir = new TempDir();
        // Save decodes the base64, sniffs the type from the bytes and returns a token ending in
        // that type, with an empty error.
        var (token, error) = PhoneScanDrop.Save(dir.Path, Convert.ToBase64String(bytes));

        Assert.Equal("", error);
        Assert.EndsWith("." + type, token);
        Assert.Equal(bytes, File.ReadAllBytes(PhoneScanDrop.Resolve(dir.Path, token)!));
        PhoneScanDrop.Discard(dir.Path, token);
        Assert.Null(PhoneScanDrop.Resolve(dir.Path, token));
        Assert.Empty(Directory.GetFiles(dir.Path));
    }

    [Fact]
    public void PhoneScanDrop_refuses_other_bytes_oversize_and_names_it_did_not_give()
    {
        using var dir = new TempDir();
        Assert.Null(PhoneScanDrop.Save(dir.Path, Convert.ToBase64String("hello, not a bill"u8.ToArray())).Token);
        Assert.Null(PhoneScanDrop.Save(dir.Path, "not base64!").Token);
        Assert.Null(PhoneScanDrop.Save(dir.Path, "").Token);
        // Forty million base64 characters decode to 30,000,000 bytes, which is over the limit.
        Assert.Contains("28 MB", PhoneScanDrop.Save(dir.Path, new string('A', 40_000_000)).Error);
        // The marker is found after 1000 leading bytes but not after 1100, so only the head of the
        // file is searched.
        Assert.Equal("pdf", PhoneScanDrop.Sniff([.. new byte[1000], .. "%PDF-1.7"u8]));
        Assert.Null(PhoneScanDrop.Sniff([.. new byte[1100], .. "%PDF-1.7"u8]));

        var hex = new string('a', 32);
        File.WriteAllText(Path.Combine(dir.Path, hex + ".PDF"), "x");
        File.WriteAllText(Path.Combine(dir.Path, "bill.pdf"), "x");
        // Resolve gives null for anything it did not issue: an upper-case extension, a plain name,
        // a path with '../', a well-formed name with no such file, and null.
        foreach (var token in new[] { hex + ".PDF", "bill.pdf", "../" + hex + ".pdf", hex + ".pdf", null })
            Assert.Null(PhoneScanDrop.Resolve(dir.Path, token));
    }

    /// <summary>
    /// Runs of whitespace collapse to one space and the ends are trimmed. Max counts text elements,
    /// so 'ab cd' at 3 ends as 'ab' without its trailing space.
    /// </summary>
    [Theory]
    [InlineData("  a \t\n b ", 40, "a b")]
    [InlineData("ab cd", 3, "ab")]
    [InlineData("pay\u202Eusd\u200D", 40, "payusd")]          // no direction or joiner tricks
    [InlineData("e\u0301tude", 1, "e\u0301")]                 // a combined letter is one element
    public void PhoneLabel_text_is_one_clean_bounded_line(string raw, int max, string line)
        => Assert.Equal(line, PhoneLabel.Text(raw, max));

    /// <summary>
    /// A +91 or leading 0 is dropped, along with spaces, dashes, dots and brackets, and ten digits
    /// must remain. A number starting with 5, any letter or an inner plus gives an empty string.
    /// </summary>
    [Theory]
    [InlineData("+91 98765-43210", "9876543210")]
    [InlineData("09876543210", "9876543210")]
    [InlineData("(987) 654.3210", "9876543210")]
    [InlineData("5123456789", "")]
    [InlineData("98765x43210", "")]
    [InlineData("9+876543210", "")]
    public void PhoneLabel_mobile_is_ten_dialable_digits_or_nothing(string raw, string mobile)
        => Assert.Equal(mobile, PhoneLabel.Mobile(raw));

    [Fact]
    public void PhoneLabel_holder_is_the_clean_line_in_capitals() => Assert.Equal("RAM KUMAR", PhoneLabel.Holder(" ram\tkumar "));

    [Fact]
    public void MunimQuestions_parse_a_doubly_encoded_result_clipping_and_capping()
    {
        var items = new List<object> { new { t = new string('q', 300), k = "gst", at = "2025-01-01" }, 5, new { t = 7 } };
        items.AddRange(Enumerable.Repeat<object>(new { t = "x" }, 300));
        // The list is serialised twice, so Parse gets a JSON string holding the array.
        var lines = MunimQuestions.Parse(JsonSerializer.Serialize(JsonSerializer.Serialize(items)));

        Assert.Equal(MunimQuestions.MaxLines, lines.Count);
        // A 300-character question is clipped to 200, a bare number becomes an all-empty line, and
        // a non-text t becomes empty. The 300 repeats are cut off at MaxLines.
        Assert.Equal((200, "gst", "2025-01-01"), (lines[0].T.Length, lines[0].K, lines[0].At));
        Assert.Equal(new MunimQuestions.Line("", "", "", "", ""), lines[1]);
        Assert.Equal("", lines[2].T);
        Assert.Empty(MunimQuestions.Parse("[{\"t\":\"not a string first\"}]"));
        Assert.Empty(MunimQuestions.Parse("null"));
    }

    /// <summary>
    /// A six-digit count is fine. A phone number split by spaces and a dash, an email or a
    /// lower-case GST id makes a line unsafe, and so does blank text.
    /// </summary>
    [Theory]
    [InlineData("how do I print a bill of 123456 items", true)]
    [InlineData("call 98 765-43 21", false)]
    [InlineData("mail me at a@b.in", false)]
    [InlineData("my gst is 27aapfu0939f1zv ok", false)]
    [InlineData(" ", false)]
    public void MunimQuestions_never_send_a_phone_email_or_gst_id(string text, bool safe)
        => Assert.Equal(safe, MunimQuestions.Safe(text));

    [Fact]
    public async Task MunimQuestions_send_only_the_safe_lines_to_the_server()
    {
        using var http = UpdateStub.Client(new Uri(UpdateStub.ManifestUrl, "/"));
        var licence = "L-" + Guid.NewGuid().ToString("N");
        var lines = new[] { new MunimQuestions.Line("how to add gst", "gst", "", "", "2025-01-01"),
                            new MunimQuestions.Line("ring 9876543210", "", "", "", "") };

        Assert.Equal(2, await MunimQuestions.SendAsync(http, licence, "M-1", lines));
        var taken = File.ReadAllLines(Path.Combine(UpdateStub.Folder, "munim-questions.jsonl")).Where(l => l.Contains(licence)).ToList();
        // SendAsync counted both lines as handled, but only the safe question reached the server
        // for this licence.
        Assert.Contains("how to add gst", taken.Single());

        Assert.Equal(0, await MunimQuestions.SendAsync(http, "", "M-1", lines));   // refused: nothing counts as handled
        Assert.Equal(1, await MunimQuestions.SendAsync(http, licence, "M-1", [lines[1]])); // nothing safe: handled without a call
    }

    /// <summary>
    /// Each side that is too large becomes the work area less 24, so 1366 by 728 gives 1342 by 704.
    /// A floor of 320 by 300 applies, and a NaN area leaves the size alone.
    /// </summary>
    [Theory]
    [InlineData(800, 600, 1920, 1080, 800, 600)]
    [InlineData(2000, 1500, 1366, 728, 1342, 704)]
    [InlineData(2000, 1500, 200, 100, 320, 300)]
    [InlineData(800, 600, double.NaN, 1080, 800, 600)]
    public void WindowFit_shrinks_only_what_does_not_fit(double w, double h, double ww, double wh, double fw, double fh)
        => Assert.Equal((fw, fh), WindowFit.Fit(w, h, ww, wh));

    /// <summary>
    /// With the 800 by 600 window in a 1920 by 1080 area, 1900,900 is pulled back to 1920-800 =
    /// 1120 and 1080-600 = 480, and negatives go to 0.
    /// </summary>
    [Theory]
    [InlineData(100, 100, 100, 100)]
    [InlineData(1900, 900, 1120, 480)]
    [InlineData(-50, -10, 0, 0)]
    public void WindowFit_clamps_a_window_back_onto_the_work_area(double l, double t, double cl, double ct)
        => Assert.Equal((cl, ct), WindowFit.Clamp(l, t, 800, 600, 0, 0, 1920, 1080));
}
