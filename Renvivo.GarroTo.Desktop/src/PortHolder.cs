/*
 * Gives the executable path of the process listening on a TCP port, falling back to its process
 * name, or an empty string when no owner is found or any step throws.
 */
using System.Runtime.InteropServices;

namespace Renvivo.GarroTo.Desktop;

// Who is listening on a TCP port, by process path or name (iphlpapi). If the query fails the caller gets an empty string.
public static partial class PortHolder
{
    private const int AF_INET = 2;
    private const int TCP_TABLE_OWNER_PID_LISTENER = 3;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(nint table, ref int size, bool order, int af, int tableClass, uint reserved);

    public static string Of(int port)
    {
        try
        {
            int pid = ListenerPid(port);
            if (pid <= 0) return "";
            using var p = System.Diagnostics.Process.GetProcessById(pid);
            // MainModule can throw for processes the app may not inspect, and the process name is
            // used in that case.
            try { return p.MainModule?.FileName ?? p.ProcessName; } catch { return p.ProcessName; }
        }
        catch { return ""; }
    }
}
