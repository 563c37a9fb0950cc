/*
 * Makes SQLCipher (the SQLite build that encrypts whole files) the engine under Microsoft.Data.Sqlite,
 * once, before the first connection: Debian's libsqlcipher0 (libsqlcipher.so.0) on Linux, sqlcipher.dll
 * beside the program on Windows. BookCrypto's PRAGMA key, ATTACH ... KEY and sqlcipher_export need it.
 */
using System.Runtime.InteropServices;

namespace Renvivo.GarroTo.Desktop;

internal static class SqlCipher
{
    private static readonly Lazy<bool> Loaded = new(() =>
    {
        var lib = NativeLibrary.Load(OperatingSystem.IsWindows() ? "sqlcipher" : "libsqlcipher.so.0");
        SQLitePCL.SQLite3Provider_dynamic_cdecl.Setup("sqlcipher", new Exports(lib));
        SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_dynamic_cdecl());
        return true;
    });

    /// <summary>Loads the engine on the first call; later calls do nothing.</summary>
    internal static void Load() => _ = Loaded.Value;

    private sealed class Exports(IntPtr lib) : SQLitePCL.IGetFunctionPointer
    {
        public IntPtr GetFunctionPointer(string name) => NativeLibrary.TryGetExport(lib, name, out var p) ? p : IntPtr.Zero;
    }
}
