/*
 * The program's start. Watchdog's task starts it with BackgroundFlag (then Watchdog.Flag), so it
 * opens in the tray without a window.
 */
namespace Renvivo.GarroTo.Desktop;

public static partial class Program
{
    /// <summary>Start in the tray, without a window.</summary>
    public const string BackgroundFlag = "--background";
}
