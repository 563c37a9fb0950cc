/*
 * This computer's device id, which stamps every write to the books. It is made once, at random, and
 * kept in device-id.txt in the data folder, so it stays the same across restarts; it is read again
 * on each call rather than held in memory.
 */
namespace Renvivo.GarroTo.Desktop;

public static class DeviceIdentity
{
    private const string FileName = "device-id.txt";
    private static readonly object Gate = new();

    public static string Current(string appDataDir)
    {
        var path = Path.Combine(appDataDir, FileName);
        lock (Gate)
        {
            if (File.Exists(path))
            {
                var id = File.ReadAllText(path).Trim();
                if (id.Length > 0) return id;
            }
            var fresh = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(appDataDir);
            File.WriteAllText(path, fresh);
            return fresh;
        }
    }
}
