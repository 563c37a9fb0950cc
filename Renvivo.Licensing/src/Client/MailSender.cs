using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;

namespace Renvivo.Licensing.Client;

/// <summary>
/// Sends a mail through the account the admin has set up - the school's own
/// SMTP server.
///
/// It does not send quietly and do nothing, and it does not pretend a refusal
/// was a success. A failure is a distinct, ordinary result with one short
/// sentence saying what went wrong, so the admin sees it in the panel and
/// knows there is nothing to find in the mailbox.
/// </summary>
public static class MailSender
{
    /// <summary>The account to send through - the school's own SMTP server.</summary>
    public sealed record Account(
        /// <summary>The SMTP server name. Needed to send at all.</summary>
        string Host,
        /// <summary>The port - usually 25, 587 or 465.</summary>
        int Port,
        /// <summary>Whether to encrypt the connection.</summary>
        bool Ssl,
        /// <summary>The login name. Blank falls back to From.</summary>
        string User,
        /// <summary>The password.</summary>
        string Password,
        /// <summary>The address the message appears to be from.</summary>
        string From);

    /// <summary>One message to send.</summary>
    public sealed record Message(
        /// <summary>Who it goes to. One address.</summary>
        string To,
        /// <summary>The subject line.</summary>
        string Subject,
        /// <summary>The plain-text body.</summary>
        string Body,
        /// <summary>Optional file paths to attach.</summary>
        IReadOnlyList<string>? Attachments = null);

    /// <summary>
    /// Send one message. Returns an empty string on success and a short,
    /// ordinary sentence on failure. Nothing here throws out at the caller -
    /// a refused login is expected and is reported, not treated as a crash.
    /// </summary>
    /// <param name="timeoutMs">
    /// How long to wait before giving up. 0 (the default) sizes the wait from
    /// the attachments - see TimeoutFor.
    /// </param>
    public static string Send(Account account, Message message, int timeoutMs = 0)
        => SendWithDetail(account, message, timeoutMs).error;

    /// <summary>
    /// How long to wait for a send, sized from the message rather than fixed.
    /// Base64 adds a third to the bytes, so the wait is 30 seconds, plus a
    /// second for every 40 KB of the encoded message, capped at 20 minutes.
    /// </summary>
    public static int TimeoutFor(long attachmentBytes)
    {
        var bytes = Math.Max(0, attachmentBytes) * 4 / 3;
        var milliseconds = 30_000L + bytes * 1_000 / 40_000;
        return (int)Math.Min(1_200_000, milliseconds);
    }

    /// <summary>
    /// Send, and say BOTH what the school should read (a short sentence) and
    /// what it means (the real exception chain). Nothing here throws out at the
    /// caller - a refused login is expected and reported, not treated as a
    /// crash.
    /// </summary>
    public static (string error, string detail) SendWithDetail(
        Account account, Message message, int timeoutMs = 0)
    {
        if (account == null) return ("No mail account is set up.", "");
        if (string.IsNullOrWhiteSpace(account.Host)) return ("No mail server is set.", "");
        if (string.IsNullOrWhiteSpace(message?.To)) return ("No address to send to.", "");

        if (timeoutMs <= 0)
        {
            long total = 0;
            foreach (var path in message.Attachments ?? Array.Empty<string>())
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    total += new FileInfo(path).Length;
            timeoutMs = TimeoutFor(total);
        }

        try
        {
            using var mail = new MailMessage
            {
                From = new MailAddress(string.IsNullOrWhiteSpace(account.From)
                    ? account.User : account.From),
                Subject = message.Subject ?? "",
                Body = message.Body ?? "",
            };
            mail.To.Add(message.To);

            foreach (var path in message.Attachments ?? Array.Empty<string>())
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    mail.Attachments.Add(new Attachment(path));

            using var client = new SmtpClient(account.Host, account.Port)
            {
                EnableSsl = account.Ssl,
                Credentials = new NetworkCredential(
                    string.IsNullOrWhiteSpace(account.User) ? account.From : account.User,
                    account.Password),
                Timeout = timeoutMs,
            };

            client.Send(mail);
            return ("", "");
        }
        catch (Exception ex)
        {
            return (Explain(ex), Describe(ex));
        }
    }

    /// <summary>
    /// What went wrong, walking the INNER exceptions (at most five), so the
    /// detail shows more than the outermost message.
    /// </summary>
    public static string Describe(Exception ex)
    {
        var parts = new List<string>();
        for (Exception? inner = ex; inner != null && parts.Count < 5; inner = inner.InnerException)
            parts.Add(inner.GetType().Name + ": " + inner.Message);
        return string.Join(" <- ", parts);
    }

    private static bool TimedOut(Exception ex)
    {
        for (Exception? inner = ex; inner != null; inner = inner.InnerException)
        {
            if (inner is TimeoutException) return true;
            if (inner is SocketException se && se.SocketErrorCode == SocketError.TimedOut) return true;
            if (inner.Message.Contains("timed out", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// One short sentence, in plain words. Never the exception itself - that
    /// lands in a panel the school reads.
    /// </summary>
    public static string Explain(Exception ex)
    {
        var text = ex?.Message ?? "";

        if (ex is SmtpFailedRecipientException)
            return "That address was refused. Check it and try again.";

        // A timeout is not a wrong server name, so it gets its own sentence
        // rather than "check the server name".
        if (TimedOut(ex))
            return "The mail server was reached, but sending took too long - the " +
                   "internet here is slow for a file this size. It will try again; " +
                   "the pen drive copy does not depend on the internet.";

        if (ex is SmtpException se)
        {
            if (se.StatusCode == SmtpStatusCode.MailboxBusy ||
                se.StatusCode == SmtpStatusCode.MailboxUnavailable)
                return "The mail server refused the message. Check the address.";

            if (text.Contains("5.7", StringComparison.Ordinal) ||
                text.Contains("authenticat", StringComparison.OrdinalIgnoreCase))
                return "The mail server would not accept that password. If this is " +
                       "Gmail, you need an app password rather than your ordinary one.";

            return "Could not reach the mail server. Check the server name and port.";
        }

        if (ex is SocketException)
            return "Could not reach the mail server. Check the internet connection, " +
                   "the server name and the port.";

        return "Could not send: " + text;
    }
}
