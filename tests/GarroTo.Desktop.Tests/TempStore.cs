/*
 * Shared test helper: a LocalStore over a fresh temporary folder, which is removed afterwards.
 */
using Renvivo.GarroTo.Desktop;

namespace GarroTo.Desktop.Tests;

internal sealed class TempStore : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("garroto-books-").FullName;
    private LocalStore? _store;

    public LocalStore Store => _store ??= new LocalStore(Dir);

    /// <summary>Closes the store and opens a new one on the same folder.</summary>
    public LocalStore Reopen()
    {
        _store?.Dispose();
        return _store = new LocalStore(Dir);
    }

    public void Dispose()
    {
        _store?.Dispose();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
