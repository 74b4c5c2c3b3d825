using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace PeldeVo.Core
{
    /// <summary>
    /// Caps how many game clients may be open at a time. The limit defaults to 10 and can be
    /// changed to the server's concurrentClientCap.
    /// <para>游戏窗口数限制</para>
    /// </summary>
    public static class ClientLimit
    {
        public const int DefaultMaxClients = 10;

        private static int _maxClients = DefaultMaxClients;
        public static int MaxClients
        {
            get { return _maxClients; }
            // A zero or negative value resets the limit to 10 rather than blocking every launch.
            set { _maxClients = value > 0 ? value : DefaultMaxClients; }
        }

        /// <summary>
        /// Adopts the server's concurrentClientCap as MaxClients when it is positive.
        /// </summary>
        public static void ApplyServerLimit(int fromServer)
        {
            // Zero or negative server values are ignored, and the current limit stays.
            if (fromServer > 0 && fromServer != _maxClients)
                _maxClients = fromServer;
        }

        public static string Message(int running)
        {
            return string.Format("已開 {0} 個遊戲，最多 {1} 個，關掉一個才能再開。", running, MaxClients);
        }

        /// <summary>
        /// How many game clients are running. When gameDir is given, counts only the client whose
        /// executable is exactly &lt;gameDir&gt;\<paramref name="gameExe"/>. gameExe's LEAF is the process name (system\Game.exe -> "Game").
        ///
        /// The paths are compared as paths, not as file names, so clients installed in other folders
        /// are not counted. A process whose MainModule cannot be read is assumed to belong to this client.
        /// <para>最大客戶端數量</para>
        /// </summary>
        public static int CountRunning(string gameDir = null, string gameExe = @"system\Game.exe")
        {
            // Only the leaf name is used: "system\Game.exe" gives "Game"; a null gameExe gives
            // "Game".
            string processName = Path.GetFileNameWithoutExtension(gameExe ?? "Game.exe");
            int count = 0;
            Process[] all = Process.GetProcessesByName(processName);
            string exePath = null;
            if (!string.IsNullOrEmpty(gameDir))
            {
                // If the path cannot be built, exePath stays null and every process with that name
                // is counted.
                try { exePath = Path.GetFullPath(Path.Combine(gameDir, gameExe ?? @"system\Game.exe")); } catch { }
            }
            foreach (Process p in all)
            {
                try
                {
                    if (exePath != null)
                    {
                        // Reading MainModule can throw, for example when access is denied; the
                        // catch below then counts the process.
                        if (string.Equals(p.MainModule?.FileName, exePath, StringComparison.OrdinalIgnoreCase)) count++;
                    }
                    else
                    {
                        count++;
                    }
                }
                catch { count++; } // Cannot tell - assume it's this client.
                finally { p.Dispose(); }
            }
            return count;
        }

        /// <summary>Takes one free "開啟一個遊戲" slot, or throws when all MaxClients are in use.</summary>
        public static ClientSlot AcquireSlot(int maxCap = -1)
        {
            // A negative maxCap means MaxClients. A cap of 0 tries no slot and throws at once.
            int cap = maxCap >= 0 ? maxCap : MaxClients;
            for (int i = 0; i < cap; i++)
            {
                string name = string.Format(@"Local\FenvotixClient_Slot_{0}", i);
                Mutex m = null;
                try
                {
                    bool created;
                    // created is false when another holder already has this name; this call then
                    // owns nothing and only closes its handle.
                    m = new Mutex(true, name, out created);
                    if (created)
                    {
                        // This call created the mutex, so the slot belongs to the caller until it is disposed.
                        return new ClientSlot(i, name, m);
                    }
                    m.Dispose();
                }
                catch
                {
                    // The mutex could not be taken; try the next slot.
                    if (m != null) m.Dispose();
                }
            }
            throw new ClientLimitExceededException(cap, cap, @"system\Game.exe");
        }

        /// <summary>
        /// Pre-check: counts running clients first, then checks that at least one slot mutex
        /// does not exist yet. No slot is taken.
        /// <para>启动前检查</para>
        /// </summary>
        public static void CheckCanLaunch(string gameDir = null, string gameExe = @"system\Game.exe", int maxCap = -1)
        {
            int cap = maxCap >= 0 ? maxCap : MaxClients;
            int running = CountRunning(gameDir, gameExe);
            // With a cap of 0 this always throws, since running is never negative.
            if (running >= cap)
                throw new ClientLimitExceededException(running, cap, gameExe);

            bool anyFree = false;
            for (int i = 0; i < cap; i++)
            {
                string name = string.Format(@"Local\FenvotixClient_Slot_{0}", i);
                try
                {
                    Mutex existing;
                    // If the mutex exists, some process holds that slot.
                    if (Mutex.TryOpenExisting(name, out existing))
                        existing.Dispose(); // Slot is held; try the next one.
                    else
                    {
                        anyFree = true;
                        break;
                    }
                }
                catch
                {
                    // Could not probe the slot; treat it as free.
                    anyFree = true;
                    break;
                }
            }
            // cap > 0 always holds here, because a cap of 0 already threw above.
            if (!anyFree && cap > 0)
                throw new ClientLimitExceededException(cap, cap, gameExe);
        }
    }
}
