using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Renvivo.GarroTo.Desktop
{
    /// <summary>One progress tick. <paramref name="File"/> is the current book file.</summary>
    public sealed record BackupProgress(int Done, int Total, string Company, string Year,
                                        IReadOnlyList<string> Where, string File = "");

    /// <summary>What a Close-time auto-backup did. <paramref name="Reason"/> is non-null when it did nothing.</summary>
    public sealed record AutoBackupOutcome(bool Ran, string? Reason, IReadOnlyList<string> Files, string? Error)
    {
        public static AutoBackupOutcome Skipped(string reason) => new(false, reason, Array.Empty<string>(), null);
        // The scopes the run covered and the locations written to.
        public IReadOnlyList<BackupScope> Scopes    { get; init; } = Array.Empty<BackupScope>();
        public IReadOnlyList<string>      Locations { get; init; } = Array.Empty<string>();
        public string                     When      { get; init; } = "close";
    }
}
