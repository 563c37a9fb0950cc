/*
 * Builds the subject line and plain-text body of the letter that goes out with a licence, both
 * from one LicencePayload. Body adds the edition's catalog entry for the company count and the
 * extra-seat floor, then returns everything as one string. Nothing is stored between calls.
 */
using System.Text;
using Renvivo.Licensing.Domain;

namespace Renvivo.Licensing.Client
{
    /// <summary>
    /// The plain-text letter that accompanies an AEDBK-LIC-v2 licence, so the
    /// customer never has to read registration codes or licence numbers out of
    /// a chat window.
    /// </summary>
    public static class LicenceLetter
    {
        public static string Subject(LicencePayload p)
            => $"Your GarroTo licence — {p.LicenceId}";

        public static string Body(LicencePayload p)
        {
            // A blank or whitespace-only name falls back to the generic "customer" greeting.
            var who = string.IsNullOrWhiteSpace(p.CustomerName) ? "customer" : p.CustomerName;
            // The shop name is used only when the registered company name is null; an empty
            // company name is printed as it is.
            var co  = p.RegisteredCompanyName ?? p.ShopName;
            var spec = EditionCatalog.Get(p.Edition);
            // The catalog is the PER-SEAT floor; a licence may carry MORE on
            // top of it, and the letter describes what was actually supplied.
            var extraSeat = Math.Max(spec.ExtraUsers, p.ExtraUsers);

            var sb = new StringBuilder();
            sb.AppendLine($"Dear {who},");
            sb.AppendLine();
            sb.AppendLine("Your GarroTo licence is attached to this message.");
            sb.AppendLine();
            sb.AppendLine("WHAT YOU HAVE");
            sb.AppendLine($"  Licence number   {p.LicenceId}");
            sb.AppendLine($"  Edition          {p.Edition}");
            sb.AppendLine($"  Registered to    {co}");
            // The GSTIN row appears only when a non-blank value is present.
            if (!string.IsNullOrWhiteSpace(p.Gstin))
                sb.AppendLine($"  GSTIN            {p.Gstin}");
            sb.AppendLine($"  Companies        {Words(spec.MaxCompanies)}");
            // Singular only for exactly one: 1 gives "1 computer", while 0 or 3 give "0 computers"
            // and "3 computers".
            sb.AppendLine($"  Runs on          {p.MaxActivations} computer{(p.MaxActivations == 1 ? "" : "s")}");
            // For example, a catalog floor of 2 with 5 on the licence prints 5, and a floor of 2
            // with 0 on the licence still prints 2.
            if (extraSeat > 0)
                sb.AppendLine($"  Extra counters   {extraSeat} (sharing one shop's books over your own network)");
            else
                sb.AppendLine("  Extra counters   none");
            sb.AppendLine("  Logins           unlimited");
            sb.AppendLine($"  Support until    {p.SupportExpiresOn:dd MMM yyyy}");
            sb.AppendLine();
            // AmcMandatory alone picks which of the two renewal paragraphs the customer reads.
            sb.AppendLine(p.AmcMandatory
                ? "Renewal is required for this edition — updates, support and use continue while support is current."
                : "This licence is perpetual. Billing NEVER stops, even after support lapses — you keep invoicing, printing and exporting for as long as you use the software.");
            sb.AppendLine();
            sb.AppendLine("HOW TO PUT IT IN");
            sb.AppendLine("  1. Save the attached file somewhere you can find it.");
            sb.AppendLine("  2. Open GarroTo, then Help > Registration.");
            sb.AppendLine("  3. Choose \"I have a licence file\" and pick it.");
            sb.AppendLine();
            sb.AppendLine("This licence is tied to the computer whose registration code you sent us,");
            sb.AppendLine("so it will only open on that machine. If you change the computer, write to");
            sb.AppendLine("us and we will reissue it.");
            sb.AppendLine();
            sb.AppendLine("RENVIVO TECHNOLOGY LLP");
            sb.AppendLine("info@bookvendor.example  ·  https://bookvendor.example");

            return sb.ToString();
        }

        /// <summary>
        /// int.MaxValue marks no limit, so it prints "unlimited"; any other count, such as 3,
        /// prints as digits.
        /// </summary>
        private static string Words(int n) => n == int.MaxValue ? "unlimited" : n.ToString();
    }

}
