using System.Collections.Generic;

namespace Renvivo.Licensing.Client;

/// <summary>
/// The raw hardware identifiers read from this computer. Any of them may be
/// missing; only the ones present take part in the fingerprint.
/// </summary>
public sealed record HardwareSignals(
    string? MotherboardSerial,
    string? DiskSerial,
    string? MacAddress,
    string? CpuId,
    string MachineName)
{
    /// <summary>
    /// The identifiers that were actually read, each with its short key.
    /// The machine name is not part of the fingerprint.
    /// </summary>
    public IEnumerable<(string kind, string value)> Present()
    {
        if (!string.IsNullOrWhiteSpace(MotherboardSerial)) yield return ("mb", MotherboardSerial);
        if (!string.IsNullOrWhiteSpace(DiskSerial)) yield return ("disk", DiskSerial);
        if (!string.IsNullOrWhiteSpace(MacAddress)) yield return ("mac", MacAddress);
        if (!string.IsNullOrWhiteSpace(CpuId)) yield return ("cpu", CpuId);
    }
}
