/*
 * The disposed-object guard the book store calls on every entry.
 */
namespace Renvivo.GarroTo.Desktop;

internal static class Net6Compat
{
    /// <summary>Throws ObjectDisposedException for <paramref name="instance"/> once it is disposed.</summary>
    internal static void ThrowIfDisposed(bool disposed, object instance) => ObjectDisposedException.ThrowIf(disposed, instance);
}
