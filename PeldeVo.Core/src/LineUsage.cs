/*
 * Counts active connections per line ID, matched case-insensitively, behind a single lock so
 * several threads can change and read the counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PeldeVo.Core
{
    /// <summary>
    /// 線別連線カウンター。PC全体の接続状況を線別に管理。
    /// Thread-safe。
    /// </summary>
    public sealed class LineUsage
    {
        /// <summary>
        /// Counts never go negative: SetCount clamps at zero and Decrement stops at zero.
        /// </summary>
        private readonly Dictionary<string, int> _byLine = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new object();

        public int Total
        {
            get
            {
                lock (_lock) { return _byLine.Values.Sum(); }
            }
        }

        public int GetCount(string lineId)
        {
            // Every method ignores an empty ID, and reading one returns zero.
            if (string.IsNullOrEmpty(lineId)) return 0;
            lock (_lock)
            {
                return _byLine.TryGetValue(lineId, out var v) ? v : 0;
            }
        }

        public void SetCount(string lineId, int count)
        {
            if (string.IsNullOrEmpty(lineId)) return;
            lock (_lock) { _byLine[lineId] = Math.Max(0, count); }
        }

        public void Increment(string lineId)
        {
            if (string.IsNullOrEmpty(lineId)) return;
            lock (_lock)
            {
                // A missing key leaves v at 0, so the first Increment stores 1.
                _byLine.TryGetValue(lineId, out var v);
                _byLine[lineId] = v + 1;
            }
        }

        public void Decrement(string lineId)
        {
            if (string.IsNullOrEmpty(lineId)) return;
            lock (_lock)
            {
                if (_byLine.TryGetValue(lineId, out var v) && v > 0)
                    _byLine[lineId] = v - 1;
            }
        }

        public void Clear()
        {
            lock (_lock) { _byLine.Clear(); }
        }

        public Dictionary<string, int> ToDictionary()
        {
            // Returns a copy, so callers can iterate over it while other threads keep updating the
            // counts.
            lock (_lock) { return new Dictionary<string, int>(_byLine, StringComparer.OrdinalIgnoreCase); }
        }

        public override string ToString()
        {
            lock (_lock)
            {
                if (_byLine.Count == 0) return "無執行中的連線";
                // Total takes the same lock again, which the C# lock statement allows for the
                // thread that already holds it.
                return string.Join("、", _byLine.Select(kv => kv.Key + "=" + kv.Value)) + "、共 " + Total;
            }
        }
    }
}
