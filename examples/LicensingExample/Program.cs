/*
 * A caller's part with the licensing library, printing each result: a key pair, a licence issued for a
 * new sale and signed, the licence written as an envelope file and read back and verified, the support
 * ladder on a given date, the licence letter printed and mailed through a local SMTP server, this
 * computer's machine code, and an activation asked of the licence server (its stand-in always refuses).
 *
 * Options (each falls back to the env var or default shown):
 *   --date yyyy-MM-dd       the day the ladder is evaluated on (today; the sale is made today)
 *   --customer NAME --shop NAME --email ADDRESS --edition Lite|Basic|Silver|Gold
 *   --smtp-port N           RENVIVO_SMTP_PORT, 2525
 *   --licence-url URL       RENVIVO_LICENCE_URL, http://127.0.0.1:5071/
 */
using Renvivo.Licensing.Client;
using Renvivo.Licensing.Domain;

string Opt(string name, string? fallback) { var i = Array.IndexOf(args, "--" + name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback ?? ""; }

var today = DateOnly.FromDateTime(DateTime.Today);
var onDate = DateOnly.Parse(Opt("date", today.ToString("yyyy-MM-dd")));
var customer = Opt("customer", "Asha Rao");
var shop = Opt("shop", "Rao Stores");
var email = Opt("email", "asha@shop.test");
var edition = Enum.Parse<Edition>(Opt("edition", "Silver"), ignoreCase: true);
var smtpPort = int.Parse(Opt("smtp-port", Environment.GetEnvironmentVariable("RENVIVO_SMTP_PORT") ?? "2525"));
var licenceUrl = Opt("licence-url", Environment.GetEnvironmentVariable("RENVIVO_LICENCE_URL") ?? "http://127.0.0.1:5071/");
var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "renvivo-licensing-example")).FullName;

// 1. A key pair: the private half signs (vendor side), the public half verifies.
var (privatePem, publicPem) = LicenceSigner.GenerateKeyPair();
Console.WriteLine($"1. Key pair: {privatePem.Length}-char private PEM, public key {publicPem.Split('\n')[1][..24]}...");

// 2. A licence for a new sale, signed.
var licenceId = LicenceIdentifiers.NewLicenceId(edition);
var secret = LicenceIdentifiers.NewActivationSecret();
var sale = LicencePayload.ForNewSale(licenceId, edition, customer, shop, today) with { Email = email };
var signed = new LicenceSigner(privatePem).Sign(sale);
Console.WriteLine($"2. Issued {licenceId} ({edition}, activation code {secret}) to {customer}, {shop}; " +
                  $"support to {sale.SupportExpiresOn:dd MMM yyyy}; signed with key {signed.KeyId}");

// 3. Written as an envelope file, read back and verified.
var licPath = Path.Combine(dir, "license.lic");
LicenceEnvelope.WriteFile(licPath, signed);
var readBack = LicenceEnvelope.ReadFile(licPath);
var verdict = new LicenceVerifier(new() { [signed.KeyId] = publicPem }).Verify(readBack, out var verified);
Console.WriteLine($"3. Envelope {licPath} ({new FileInfo(licPath).Length} bytes) read back: {verdict}, licence {verified?.LicenceId}");

// 4. The support ladder on the given date.
var status = LicencePolicy.Evaluate(verified!, onDate);
Console.WriteLine($"4. On {onDate:dd MMM yyyy}: {status.SupportState}, stage {status.Stage}, billing {(status.CanCreateEntries ? "open" : "stopped")}, " +
                  $"corrections {(status.CanEditOrDelete ? "open" : "stopped")}\n   {status.CustomerMessage}");

// 5. The licence letter, printed and sent with the licence file attached.
Console.WriteLine($"5. Letter: {LicenceLetter.Subject(sale)}\n{LicenceLetter.Body(sale)}");
var error = MailSender.Send(new MailSender.Account("127.0.0.1", smtpPort, false, "", "", "licences@renvivo.test"),
    new MailSender.Message(email, LicenceLetter.Subject(sale), LicenceLetter.Body(sale), [licPath]));
Console.WriteLine(error == "" ? $"   Sent to {email} through 127.0.0.1:{smtpPort}." : $"   Not sent: {error}");

// 6. This computer's machine code, from its hardware signals.
var hw = MachineFingerprint.Collect();
var code = MachineCode.Build(new Dictionary<string, string>
{
    ["mb"] = hw.MotherboardSerial ?? "", ["disk"] = hw.DiskSerial ?? "", ["mac"] = hw.MacAddress ?? "", ["cpu"] = hw.CpuId ?? ""
});
Console.WriteLine($"6. Machine code of {hw.MachineName}: {MachineCode.Format(code)} ({MachineCode.SignalsPresent(code)} of 4 signals read)");

// 7. Activation asked of the licence server.
var service = new LicenceService(dir, new HttpClient { BaseAddress = new Uri(licenceUrl) });
var (activated, reason) = await service.ActivateAsync(licenceId, secret, "1.0.0");
Console.WriteLine(activated ? $"7. Activated at {licenceUrl}." : $"7. Activation refused by {licenceUrl}: {reason}");
