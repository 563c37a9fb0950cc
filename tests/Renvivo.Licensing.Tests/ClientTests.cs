/*
 * The client side: the licence letter, MailSender against the local SMTP server test.sh starts, and
 * LicenceService with its shipped keys against the licence server's stand-in (which always refuses).
 */
using System.Net;
using System.Net.Sockets;
using Renvivo.Licensing.Client;
using Renvivo.Licensing.Domain;

/// <summary>
/// Tests the client side of licensing. It checks the text LicenceLetter builds from a sale and
/// MailSender against a live local SMTP server and against a closed port. It also checks
/// LicenceService with no licence, with a file signed by a key it does not ship, and with an
/// activation that the licence server at Kit.LicenceUrl refuses. Each service test gets a fresh
/// Kit.TempDir so no licence file carries over.
/// </summary>
public class ClientTests
{
    [Fact]
    public void The_licence_letter_describes_what_was_sold()
    {
        var gold = Kit.Sale(Edition.Gold);
        // The subject ends with the licence id.
        Assert.Equal("Your GarroTo licence — AND-SLV-2025-ABC123", LicenceLetter.Subject(gold));
        // The with-expression overrides extra users and the registered company on a copy of the
        // Gold sale.
        var body = LicenceLetter.Body(gold with { ExtraUsers = 30, RegisteredCompanyName = "Rao Stores Pvt Ltd" });
        // The body is compared after ReplaceLineEndings("\n") so the checks hold on any platform.
        // The "1 computer\n" entry shows nothing follows the count on that line.
        foreach (var line in new[] { "Dear Asha Rao,", "Edition          Gold", "Registered to    Rao Stores Pvt Ltd",
                     "GSTIN            29ABCDE1234F1Z5", "Companies        50", "Runs on          1 computer\n", "Extra counters   30 (",
                     "Support until    01 Apr 2026", "Renewal is required for this edition" })
            Assert.Contains(line, body.ReplaceLineEndings("\n"));

        // A blank customer name falls back to "Dear customer,". The registered name falls back to
        // the shop name. A null GSTIN removes the GSTIN line altogether.
        var lite = LicenceLetter.Body(Kit.Sale(Edition.Lite) with { CustomerName = " ", Gstin = null });
        foreach (var line in new[] { "Dear customer,", "Registered to    Rao Stores", "Extra counters   none", "This licence is perpetual." })
            Assert.Contains(line, lite);
        Assert.DoesNotContain("GSTIN", lite);
    }

    /// <summary>
    /// A loopback account with empty credentials and a fixed sender address.
    /// </summary>
    static MailSender.Account Smtp(int port) => new("127.0.0.1", port, false, "", "", "licences@renvivo.test");

    [Fact]
    public void MailSender_sends_the_letter_with_its_licence_file_to_a_real_smtp_server()
    {
        var sale = Kit.Sale();
        var file = Path.Combine(Kit.TempDir(), "license.lic");
        LicenceEnvelope.WriteFile(file, Kit.Sign(sale));
        var (error, detail) = MailSender.SendWithDetail(Smtp(Kit.SmtpPort),
            new MailSender.Message("asha@shop.test", LicenceLetter.Subject(sale), LicenceLetter.Body(sale), [file]));
        // Success is reported as two empty strings.
        Assert.Equal(("", ""), (error, detail));
    }

    [Fact]
    public void MailSender_says_in_one_sentence_when_the_server_refuses_the_connection()
    {
        // Port 0 lets the OS pick a free port. Stopping the listener leaves that port closed, so
        // the connection is actively refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var (error, detail) = MailSender.SendWithDetail(Smtp(closedPort), new MailSender.Message("asha@shop.test", "s", "b"), 5_000);
        Assert.Equal("Could not reach the mail server. Check the server name and port.", error);
        Assert.Contains("SocketException", detail);
        // A blank host gets its own message from Send rather than the connection error.
        Assert.Equal("No mail server is set.", MailSender.Send(Smtp(1) with { Host = " " }, new MailSender.Message("a@b.test", "s", "b")));
    }

    [Fact]
    public async Task LicenceService_with_no_licence_file_is_unlicensed()
    {
        // The empty folder holds no licence file.
        var service = new LicenceService(Kit.TempDir(), new HttpClient());
        Assert.Null(await service.LoadAsync());
        Assert.False(service.IsLicensed);
        Assert.False(service.CanCreateEntries);
        Assert.Equal("UNLICENSED COPY — not for commercial use", service.InvoiceLicenceFooter());
    }

    [Fact]
    public async Task LicenceService_refuses_a_licence_file_its_shipped_keys_cannot_verify()
    {
        var dir = Kit.TempDir();
        // Signed with Kit's generated key, not the shipped keys, so the signature cannot verify.
        var foreign = new LicenceSigner(Kit.Keys.Private).Sign(Kit.Sale());   // claims the shipped key id v2
        LicenceEnvelope.WriteFile(Path.Combine(dir, "license.lic"), foreign);
        // The file is written under both names, so whichever name the service loads, it meets the
        // foreign licence.
        LicenceEnvelope.WriteFile(Path.Combine(dir, "renvivo.lic"), foreign);

        var service = new LicenceService(dir, new HttpClient());
        Assert.Equal(LicenceVerifyResult.BadSignature, service.VerifyFile(foreign, out _));
        Assert.Null(await service.LoadAsync());
        Assert.False(service.IsLicensed);
        // Nothing was accepted, so there are no current file bytes to hand out.
        Assert.Null(service.CurrentFileBytes());
    }

    [Fact]
    public async Task LicenceService_activation_is_refused_by_the_licence_server_with_its_reason()
    {
        var dir = Kit.TempDir();
        var service = new LicenceService(dir, new HttpClient { BaseAddress = new Uri(Kit.LicenceUrl) });
        var (ok, reason) = await service.ActivateAsync("AND-SLV-2025-ABC123", LicenceIdentifiers.NewActivationSecret(), "1.0.0");
        Assert.False(ok);
        Assert.False(string.IsNullOrWhiteSpace(reason));
        // The reason must not be the unreachable message, so the refusal came from the server and
        // not from the network.
        Assert.DoesNotContain("Could not reach", reason);
        Assert.False(service.IsLicensed);
        // A refused activation writes no licence file.
        Assert.False(File.Exists(Path.Combine(dir, "license.lic")));
    }
}
