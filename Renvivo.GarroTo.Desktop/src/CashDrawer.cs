namespace Renvivo.GarroTo.Desktop
{
    /// <summary>
    /// Opens the cash drawer by sending the ONE byte sequence a drawer is looking for, through the
    /// receipt printer it is plugged into.
    ///
    /// If no receipt printer is chosen, nothing is sent and a message saying so is returned.
    /// </summary>
    public static class CashDrawer
    {
        /// <summary>The drawer kick-out pulse (ESC p).</summary>
        public static byte[] PulseBytes(bool pin5 = false) => new byte[] { 0x1B, 0x70, (byte)(pin5 ? 1 : 0), 25, 250 };

        /// <summary>Sends the pulse to the receipt printer and returns what the printer path reported.</summary>
        /// <param name="receiptPrinter">The printer to send it to, or an empty/null string.</param>
        /// <param name="pin5">Pulse the second drawer pin instead of the first.</param>
        public static string Open(string receiptPrinter, bool pin5 = false)
        {
            if (string.IsNullOrWhiteSpace(receiptPrinter))
                return "No receipt printer is chosen. The drawer opens through the receipt printer it is plugged into - choose it in Settings, Printers.";

            return RawPrinter.Send(receiptPrinter.Trim(), PulseBytes(pin5), "GarroTo - cash drawer");
        }
    }
}
