/*
 * Google Drive backup's rules that need no Google: the .env reading, cleanup planning, when to ask
 * for space, a copy's day, PKCE and when a copy is due.
 */
using System.Security.Cryptography;
using System.Text;
using Renvivo.GarroTo.Desktop;
using static Renvivo.GarroTo.Desktop.GoogleDriveBackup;

namespace GarroTo.Desktop.Tests;

/// <summary>
/// Checks the backup rules by calling GoogleDriveBackup's static members directly, with the day
/// passed in rather than read from the clock. Only the IsDue test touches disk: before each check
/// it writes a State into a throw-away folder. It also sets the static ClientOverride, which stays
/// set for later tests in the same run.
/// </summary>
public class GoogleDriveBackupTests
{
    [Fact]
    public void ParseEnv_reads_the_client_pair_and_nothing_less()
    {
        // The byte-order mark, the comment line, spaces round '=', the quotes and the mixed line
        // endings are all tolerated, and unknown keys are skipped. The secret keeps its second
        // '=', so a line is split only on the first one.
        Assert.Equal(new ClientInfo("id-1", "s=2"),
            ParseEnv("\uFEFF# the app\r\nGOOGLE_CLIENT_ID = \"id-1\"\r\nOTHER=x\nGOOGLE_CLIENT_SECRET=s=2\n"));
        // A commented-out secret does not count, so with only the id present the result is null.
        Assert.Null(ParseEnv("GOOGLE_CLIENT_ID=id-1\n#GOOGLE_CLIENT_SECRET=s"));
        Assert.Null(ParseEnv(null));
    }

    [Fact]
    public void PlanCleanup_keeps_recent_copies_one_a_month_and_the_newest()
    {
        var today = new DateTime(2025, 6, 30);
        var copies = new[]
        {
            new Copy("recent", "2025-05-01", 1), new Copy("mar-early", "2025-03-02", 1), new Copy("mar-late", "2025-03-20", 1),
            new Copy("feb", "2025-02-10", 1), new Copy("jan-a", "2025-01-05", 1), new Copy("jan-b", "2025-01-05", 1),
            new Copy("undated", "", 1),
        };
        // March keeps its later copy, and the two copies of one January day keep just one. The
        // lone February copy stays, and a copy with no readable day is never planned for deletion.
        Assert.Equal(["mar-early", "jan-a"], PlanCleanup(copies, today).Select(c => c.Id));
        // Unlike the January pair above, y survives too, because every copy of the newest day is
        // kept.
        Assert.Equal(["old"], PlanCleanup([new Copy("x", "2020-01-02", 1), new Copy("y", "2020-01-02", 1), new Copy("old", "2020-01-01", 1)], today)
            .Select(c => c.Id));                                                    // x stays: it is of the newest day
    }

    [Theory]
    [InlineData(95, "2099-01-01", true)]     // nearly full: ask regardless
    [InlineData(75, "2099-01-01", false)]    // snoozed
    [InlineData(75, "2020-01-01", true)]
    [InlineData(50, "", false)]
    public void ShouldAsk_when_space_runs_short_and_not_snoozed(long usedPercent, string snoozedUntil, bool ask)
    {
        // With LimitBytes at 100, UsedBytes reads as a percentage. At 95 it asks even inside a
        // snooze, at 75 only once the snooze day has passed, and at 50 never.
        var st = new State { RefreshTokenProtected = "x", UsedBytes = usedPercent, LimitBytes = 100, AskSnoozedUntil = snoozedUntil };
        Assert.Equal(ask, ShouldAsk(st, new DateTime(2025, 6, 1)));
        // An empty refresh token means not connected, and then nothing asks, however full the
        // space is.
        st.RefreshTokenProtected = "";
        Assert.False(ShouldAsk(st, new DateTime(2025, 6, 1)));
    }

    [Theory]
    [InlineData("garroto-2025-03-04.bak", "2025-03-04")]
    [InlineData("notes.txt", "")]
    public void DayFromName_reads_the_day_in_a_copy_name(string name, string day) => Assert.Equal(day, DayFromName(name));

    [Fact]
    public void Pkce_challenge_is_the_url_safe_sha256_of_the_verifier()
    {
        var (verifier, challenge) = NewPkce();
        Assert.Equal(64, verifier.Length);
        // The challenge must be the unpadded base64url form of the SHA-256 of the verifier's ASCII
        // bytes.
        Assert.Equal(Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))), challenge);
        Assert.DoesNotContain(verifier + challenge, c => c is '=' or '+' or '/');
        Assert.Contains("&code_challenge=" + challenge + "&code_challenge_method=S256",
            AuthorizeUrl(new ClientInfo("id", "s"), "http://127.0.0.1:1/", "st", challenge));
    }

    [Fact]
    public void IsDue_once_a_day_and_only_for_books_newer_than_the_last_copy()
    {
        using var dir = new TempDir();
        ClientOverride = new ClientInfo("id", "secret");
        var now = new DateTime(2025, 6, 2, 12, 0, 0, DateTimeKind.Utc);
        var written = now.AddHours(-1);

        Assert.False(IsDue(dir.Path, now, written));                                  // not connected
        Write(dir.Path, new State { RefreshTokenProtected = "x" });
        Assert.True(IsDue(dir.Path, now, written));                                   // never copied
        Assert.False(IsDue(dir.Path, now, null));

        // The last copy was made the day before and covered books up to five hours ago. Books
        // written one hour ago are newer, so a copy is due.
        Write(dir.Path, new State { RefreshTokenProtected = "x", Uploads = [new Upload { Day = "2025-06-01", BooksUpTo = now.AddHours(-5).ToString("o") }] });
        Assert.True(IsDue(dir.Path, now, written));
        // Books last written six hours ago are already in that copy, so nothing is due.
        Assert.False(IsDue(dir.Path, now, now.AddHours(-6)));

        Write(dir.Path, new State { RefreshTokenProtected = "x", Uploads = [new Upload { Day = "2025-06-02", BooksUpTo = now.AddHours(-5).ToString("o") }] });
        Assert.False(IsDue(dir.Path, now, written));                                  // already copied today
    }
}
