using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Renvivo.GarroTo.Desktop
{
    /// <summary>
    /// Counts distinct wrong codes per caller and refuses after 20 in 10 minutes, for 15.
    ///
    /// This class never compares two codes: the number of DISTINCT wrong codes is what is counted,
    /// so the cap does not depend on the verifier.
    /// </summary>
    public sealed class CodeGuard
    {
        public const int Limit = 20;
        public const int MaxCallers = 4096;
        public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
        public static readonly TimeSpan Block = TimeSpan.FromMinutes(15);

        private readonly ConcurrentDictionary<string, Tally> _seen = new(StringComparer.Ordinal);

        /// <summary>
        /// Who a request is counted against. Behind a loopback peer the forwarded address is used;
        /// an empty result means the caller could not be attributed.
        /// </summary>
        public static string CallerOf(IPAddress? remote, string? forwardedFor, string? cfConnectingIp)
        {
            if (remote is null) return "";
            if (!IPAddress.IsLoopback(remote))
                return (remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote).ToString();

            string fwd = (cfConnectingIp ?? "").Trim();
            // The nearest proxy appends the peer it saw, so the last entry is the one it vouches for.
            fwd = (fwd.Length > 0 ? fwd
                                  : (forwardedFor ?? "").Split(',').LastOrDefault() ?? "")
                  .Trim();
            if (IPAddress.TryParse(fwd, out var ip))
                fwd = (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();

            int n = fwd.Length;
            return n is > 0 and <= 64 ? "fwd:" + fwd : "";
        }

        private sealed class Tally
        {
            public DateTime First;
            public DateTime? Until;
            public readonly HashSet<string> Codes = new(StringComparer.Ordinal);
        }

        /// <summary>
        /// Reports whether a caller is currently barred.
        /// </summary>
        public bool IsBlocked(string caller, DateTime utcNow)
        {
            if (caller.Length == 0 || !_seen.TryGetValue(caller, out var t)) return false;

            lock (t)
            {
                return t.Until is { } until && utcNow < until;
            }
        }

        /// <summary>
        /// Records a wrong-code result for a caller. Returns true when this try starts a block.
        /// </summary>
        public bool Failed(string caller, string wrongCode, DateTime utcNow)
        {
            if (caller.Length == 0) return false;   // never count what we could not attribute

            if (_seen.Count >= MaxCallers && !_seen.ContainsKey(caller))
                Trim(utcNow);

            var t = _seen.GetOrAdd(caller, _ => new Tally { First = utcNow });

            lock (t)
            {
                if (t.Until is { } until)
                {
                    if (utcNow < until) return false;
                    t.Codes.Clear(); t.First = utcNow;
                    t.Until = null;
                }
                else if (utcNow - t.First > Window || utcNow < t.First)
                {
                    t.Codes.Clear(); t.First = utcNow;      // window rolled over
                }

                string stamp = Convert.ToHexString(
                    SHA256.HashData(Encoding.UTF8.GetBytes(wrongCode ?? ""))).Substring(0, 16);
                if (t.Codes.Count < Limit) t.Codes.Add(stamp);

                int left = Limit - t.Codes.Count;
                if (left > 0) return false;

                t.Until = utcNow + Block;
                return true;
            }
        }

        public void Succeeded(string caller)
        {
            if (caller.Length > 0) _seen.TryRemove(caller, out _);
        }

        private void Trim(DateTime utcNow)
        {
            foreach (var kv in _seen)
            {
                lock (kv.Value)
                {
                    bool expired = kv.Value.Until is { } until
                        ? utcNow >= until
                        : utcNow - kv.Value.First > Window;
                    if (expired) _seen.TryRemove(kv.Key, out _);
                }
            }

            // Still over the cap after dropping the expired ones: drop the oldest.
            if (_seen.Count < MaxCallers) return;
            foreach (string stale in _seen.OrderBy(kv => kv.Value.First).Take(1024)
                                          .Select(kv => kv.Key).ToList())
                _seen.TryRemove(stale, out _);
        }
    }
}
