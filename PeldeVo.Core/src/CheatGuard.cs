using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace PeldeVo.Core
{
    /// <summary>
    /// Known incompatible programs (cheat, memory-editing and packet tools). While one of them runs
    /// no game is started, and the account monitor may end them (killHack).
    /// </summary>
    public static class CheatGuard
    {
        /// <summary>
        /// Process names without ".exe", compared ignoring case.
        /// </summary>
        public static readonly HashSet<string> DefaultBlockedProcessNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "cheatengine", "cheatengine-i386", "cheatengine-x86_64", "cheatengine-x86_64-SSE4-AVX2",
            "artmoney", "tsearch", "gamecih", "speedgear",
            "wpe pro", "wpepro", "rpe", "ollydbg", "x32dbg", "x64dbg"
        };

        /// <summary>
        /// A separate mutable copy: edits here leave DefaultBlockedProcessNames unchanged.
        /// </summary>
        public static HashSet<string> BlockedProcessNames { get; } =
            new HashSet<string>(DefaultBlockedProcessNames, StringComparer.OrdinalIgnoreCase);

        public static bool IsBlocked
        {
            get
            {
                List<Process> found = FindBlockedProcesses();
                foreach (Process p in found) p.Dispose();
                return found.Count > 0;
            }
        }

        /// <summary>The running blocked programs. The caller disposes them.</summary>
        public static List<Process> FindBlockedProcesses()
        {
            var found = new List<Process>();
            foreach (Process p in Process.GetProcesses())
            {
                bool blocked = false;
                try { blocked = BlockedProcessNames.Contains(p.ProcessName); }
                catch (Exception) { }
                if (blocked) found.Add(p);
                else p.Dispose();
            }
            return found;
        }

        /// <summary>Ends every running blocked program and returns how many were ended.</summary>
        public static int KillBlocked()
        {
            int killed = 0;
            foreach (Process p in FindBlockedProcesses())
            {
                try
                {
                    p.Kill();
                    killed++;
                }
                catch (Exception)
                {
                    // Already gone, or not ours to end.
                }
                finally
                {
                    p.Dispose();
                }
            }
            return killed;
        }
    }
}
