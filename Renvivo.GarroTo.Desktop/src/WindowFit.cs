namespace Renvivo.GarroTo.Desktop;

/// <summary>
/// Fitting one of this app's windows to the screen it is going to appear on.
///
/// The size (<see cref="Fit"/>) and the position (<see cref="Clamp"/>) are worked out from
/// the work area and set in DIPs before the window is shown. Pure arithmetic with no Window:
/// a size that fits is not changed, and a position is kept until it leaves the screen.
/// </summary>
public static class WindowFit
{
    public static (double Width, double Height) Fit(double desiredWidth, double desiredHeight,
        double workWidth, double workHeight, double minWidth = 320, double minHeight = 300, double margin = 24)
    {
        if (!IsUsable(workWidth) || !IsUsable(workHeight)) return (desiredWidth, desiredHeight);
        var width = Math.Min(desiredWidth, Math.Max(minWidth, workWidth - margin));
        var height = Math.Min(desiredHeight, Math.Max(minHeight, workHeight - margin));
        return (width, height);
    }

    /// Puts a window of this width and height somewhere that is on the work area - where
    /// it was last left, clamped onto the monitor it is going to appear on. A position that
    /// is still on the work area is returned as it was.
    public static (double Left, double Top) Clamp(
        double left, double top, double width, double height,
        double workLeft, double workTop, double workWidth, double workHeight)
    {
        if (!IsUsable(workWidth) || !IsUsable(workHeight)) return (left, top);
        var l = left;
        var t = top;
        var maxLeft = workLeft + Math.Max(0, workWidth - width);
        var maxTop = workTop + Math.Max(0, workHeight - height);
        if (l > maxLeft) l = maxLeft;
        if (t > maxTop) t = maxTop;
        if (l < workLeft) l = workLeft;
        if (t < workTop) t = workTop;
        return (l, t);
    }

    static bool IsUsable(double v) => !double.IsNaN(v) && !double.IsInfinity(v) && v > 1;
}
