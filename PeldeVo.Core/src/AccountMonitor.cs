using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;

namespace PeldeVo.Core
{
    /// <summary>
    /// Runs and supervises one game per saved account: line picking and launch per slot, queueing
    /// at the client limit, and on each poll the disconnect, login and hang watchdogs, auto-relogin
    /// and the 頂號 (logged in elsewhere) stop. All work happens under one lock; a launch probes the
    /// lines and may block for the probe timeout, so callers run it off the UI thread.
    /// </summary>
    public sealed class AccountMonitor
    {
        /// <summary>Consecutive failed starts after which a slot waits NetWatch.SlowRetrySeconds.</summary>
        public const int MaxQuickFailures = 3;

        private readonly object sync = new object();
        private readonly List<AccountProcessEntry> entries = new List<AccountProcessEntry>();

        public AccountMonitor(AccountVault vault)
        {
            if (vault == null) throw new ArgumentNullException("vault");
            for (int i = 0; i < vault.Slots.Count; i++) entries.Add(new AccountProcessEntry(i, vault.Slots[i]));
            Usage = new LineUsage();
        }

        public IReadOnlyList<AccountProcessEntry> Entries { get { return entries; } }

        /// <summary>The line manifest to pick from; null means the built-in default line.</summary>
        public LineManifest Lines { get; set; }

        /// <summary>Running games per line, as counted against the per-PC caps.</summary>
        public LineUsage Usage { get; private set; }

        /// <summary>Called with the chosen line id right before a game of that line is started.</summary>
        public Action<string> BeforeLaunch { get; set; }

        /// <summary>The player's 啟動: picks a line and starts the slot's game.</summary>
        public void Launch(int slotIndex, string clientRoot, string gameExe = @"system\Game.exe")
        {
            lock (sync)
            {
                AccountProcessEntry entry = entries[slotIndex];
                if (entry.IsRunning) return;
                ReleaseGame(entry);
                entry.Wanted = true;
                entry.Failures = 0;
                TryLaunch(entry, clientRoot, gameExe, DateTime.UtcNow);
            }
        }

        /// <summary>The player's 停止: ends the slot's game and stops relaunching it.</summary>
        public void Stop(int slotIndex)
        {
            lock (sync)
            {
                AccountProcessEntry entry = entries[slotIndex];
                entry.Wanted = false;
                EndGame(entry);
                entry.State = AccountProcessState.Idle;
                entry.StatusText = "已停止";
            }
        }

        public void PollAndSupervise(string clientRoot, string gameExe, bool autoKick, bool killHack,
            HashSet<int> whitelist, DateTime? gracePeriodUntilUtc)
        {
            PollAndSupervise(clientRoot, gameExe, autoKick, killHack, whitelist, gracePeriodUntilUtc, null);
        }

        /// <summary>
        /// One supervision pass. Exited games are released; the connection query tells which games
        /// are online (a failed query skips the connection checks); with <paramref name="autoKick"/>
        /// a game that never connects within NetWatch.LoginGraceSeconds, stays disconnected for
        /// NetWatch.InGameDisconnectGraceSeconds, or that GameWatch finds stuck, is ended; a pid in
        /// <paramref name="whitelist"/> is never ended, and nothing is ended before
        /// <paramref name="gracePeriodUntilUtc"/>. With <paramref name="killHack"/> the programs
        /// CheatGuard blocks are ended. Wanted slots are then relaunched or retried.
        /// </summary>
        public void PollAndSupervise(string clientRoot, string gameExe, bool autoKick, bool killHack,
            HashSet<int> whitelist, DateTime? gracePeriodUntilUtc, IEnumerable<int> monitoredPorts)
        {
            lock (sync)
            {
                DateTime now = DateTime.UtcNow;
                bool mayEnd = !gracePeriodUntilUtc.HasValue || now >= gracePeriodUntilUtc.Value;
                if (killHack && mayEnd) CheatGuard.KillBlocked();

                HashSet<int> established = null;
                if (entries.Exists(e => e.Process != null))
                    established = NetWatch.GetEstablishedPids(monitoredPorts ?? NetWatch.ResolveMonitoredPorts(clientRoot, Lines));

                foreach (AccountProcessEntry entry in entries)
                {
                    if (entry.Process == null) continue;
                    if (!entry.IsRunning)
                    {
                        // A game that exits right after its connection was cut counts as a drop too.
                        bool kicked = entry.Connected && NoteDrop(entry, now);
                        ReleaseGame(entry);
                        if (kicked) StopKicked(entry);
                        else MarkEnded(entry, "遊戲已結束", now);
                        continue;
                    }
                    bool mayEndThis = autoKick && mayEnd && (whitelist == null || !whitelist.Contains(entry.ProcessId));
                    if (established != null && SuperviseConnection(entry, established.Contains(entry.ProcessId), mayEndThis, now))
                        continue;
                    if (mayEndThis)
                    {
                        string killed = GameWatch.Check(entry.Process, entry.StartedAtUtc, ref entry.DialogSinceUtc, ref entry.HungSinceUtc);
                        if (killed != null)
                        {
                            ReleaseGame(entry);
                            MarkEnded(entry, killed, now);
                        }
                    }
                }

                foreach (AccountProcessEntry entry in entries)
                {
                    if (entry.Process == null && entry.Wanted && now >= entry.NextTryUtc)
                        TryLaunch(entry, clientRoot, gameExe, now);
                }
            }
        }

        /// <summary>
        /// Applies the connection state of one running game. Returns true when the game was ended
        /// or its slot stopped, so no further checks apply to it in this pass.
        /// </summary>
        private bool SuperviseConnection(AccountProcessEntry entry, bool connected, bool mayEnd, DateTime now)
        {
            if (connected)
            {
                if (!entry.Connected) entry.ConnectedSinceUtc = now;
                entry.Connected = true;
                entry.EverConnected = true;
                entry.DisconnectedSinceUtc = DateTime.MinValue;
                entry.Failures = 0;
                entry.State = AccountProcessState.Running;
                entry.StatusText = "運行中";
                return false;
            }
            if (entry.Connected)
            {
                entry.Connected = false;
                entry.DisconnectedSinceUtc = now;
                entry.StatusText = "連線中斷";
                if (NoteDrop(entry, now))
                {
                    if (mayEnd) EndGame(entry);
                    StopKicked(entry);
                    return true;
                }
            }
            if (!mayEnd) return false;
            string reason = null;
            if (!entry.EverConnected && (now - entry.StartedAtUtc).TotalSeconds >= NetWatch.LoginGraceSeconds)
                reason = string.Format(CultureInfo.InvariantCulture, "登入逾時：{0} 秒內未連上伺服器", NetWatch.LoginGraceSeconds);
            else if (entry.EverConnected && (now - entry.DisconnectedSinceUtc).TotalSeconds >= NetWatch.InGameDisconnectGraceSeconds)
                reason = string.Format(CultureInfo.InvariantCulture, "斷線超過 {0} 秒", NetWatch.InGameDisconnectGraceSeconds);
            if (reason == null) return false;
            EndGame(entry);
            MarkEnded(entry, reason, now);
            return true;
        }

        private void TryLaunch(AccountProcessEntry entry, string clientRoot, string gameExe, DateTime now)
        {
            AccountSlot slot = entry.Slot;
            if (string.IsNullOrWhiteSpace(slot.Username))
            {
                entry.Wanted = false;
                entry.State = AccountProcessState.Failed;
                entry.StatusText = "請先輸入帳號與密碼";
                return;
            }

            entry.State = AccountProcessState.Launching;
            entry.StatusText = "正在選擇線路...";
            LineManifest lines = Lines ?? LineManifest.FromJson(null);
            var endpoints = new List<LineEndpoint>(lines.Endpoints.Values);
            // Run on the pool so no caller's synchronization context can deadlock the wait.
            Dictionary<string, LineProbeResult> probes = Task.Run(() => LinePicker.ProbeAllAsync(endpoints)).GetAwaiter().GetResult();
            LinePickResult pick = LinePicker.SelectBestLine(slot.LineId, lines, Usage, probes, endpoints, entry.LastLineId);
            string lineId = pick.SelectedLineId;
            // With no healthy line the picker falls back to the first one; when that is full too,
            // every usable line is at its per-PC cap.
            if (LineQuota.IsLineFull(lineId, lines, Usage))
            {
                entry.State = AccountProcessState.LinesExhausted;
                entry.StatusText = "所有線路皆已達單機上限，稍後再試";
                entry.NextTryUtc = now.AddSeconds(NetWatch.SlowRetrySeconds);
                return;
            }

            entry.StatusText = "正在啟動遊戲（" + pick.SelectedEndpoint + "）...";
            Process process = null;
            try
            {
                if (BeforeLaunch != null) BeforeLaunch(lineId);
                process = GameLauncher.Start(clientRoot, gameExe, slot.Username, slot.GetPassword(null), lineId,
                    slot.AutoLoginCharacterIndex.ToString(CultureInfo.InvariantCulture));
                if (process == null) throw new InvalidOperationException("無法啟動遊戲進程");
                // Start only checked that a slot is free; the slot is taken now and held while
                // the game runs.
                entry.ClientSlot = ClientLimit.AcquireSlot();
            }
            catch (Exception ex)
            {
                if (process != null)
                {
                    try { process.Kill(); } catch (Exception) { }
                    process.Dispose();
                }
                if (ex is ClientLimitExceededException)
                {
                    entry.State = AccountProcessState.Queuing;
                    entry.StatusText = "排隊中：" + ex.Message;
                    return;
                }
                entry.Failures++;
                entry.State = AccountProcessState.Failed;
                entry.StatusText = "啟動失敗：" + ex.Message;
                entry.NextTryUtc = entry.Failures >= MaxQuickFailures ? now.AddSeconds(NetWatch.SlowRetrySeconds) : now;
                if (!slot.AutoRelogin) entry.Wanted = false;
                return;
            }

            entry.Process = process;
            entry.ProcessId = process.Id;
            entry.LineId = lineId;
            entry.LastLineId = lineId;
            Usage.Increment(lineId);
            entry.StartedAtUtc = DateTime.UtcNow;
            entry.Connected = false;
            entry.EverConnected = false;
            entry.DisconnectedSinceUtc = DateTime.MinValue;
            entry.DialogSinceUtc = DateTime.MinValue;
            entry.HungSinceUtc = DateTime.MinValue;
            entry.State = AccountProcessState.Launched;
            entry.StatusText = "已啟動，等待連線";
        }

        /// <summary>
        /// Records a lost connection. A connection lost soon after it was made, NetWatch.KickCount
        /// times within NetWatch.KickWindowSeconds, is another login taking this account (頂號):
        /// returns true then.
        /// </summary>
        private static bool NoteDrop(AccountProcessEntry entry, DateTime now)
        {
            if ((now - entry.ConnectedSinceUtc).TotalSeconds >= NetWatch.KickMaxConnectedSeconds) return false;
            entry.QuickDropsUtc.Add(now);
            entry.QuickDropsUtc.RemoveAll(t => (now - t).TotalSeconds > NetWatch.KickWindowSeconds);
            if (entry.QuickDropsUtc.Count < NetWatch.KickCount) return false;
            entry.QuickDropsUtc.Clear();
            return true;
        }

        /// <summary>Stops the slot for good, so two launchers never kick each other in turn.</summary>
        private static void StopKicked(AccountProcessEntry entry)
        {
            entry.Wanted = false;
            entry.State = AccountProcessState.Stopped;
            entry.StatusText = "帳號已在其他地方登入（頂號），已停止自動重連";
        }

        /// <summary>
        /// After a game ended: with auto-relogin the slot stays wanted and is relaunched; a game that
        /// never connected counts as a failed start.
        /// </summary>
        private static void MarkEnded(AccountProcessEntry entry, string reason, DateTime now)
        {
            entry.State = AccountProcessState.Stopped;
            entry.StatusText = reason;
            if (!entry.Slot.AutoRelogin)
            {
                entry.Wanted = false;
                return;
            }
            if (!entry.EverConnected) entry.Failures++;
            entry.NextTryUtc = entry.Failures >= MaxQuickFailures ? now.AddSeconds(NetWatch.SlowRetrySeconds) : now;
        }

        private void EndGame(AccountProcessEntry entry)
        {
            if (entry.Process == null) return;
            try
            {
                if (!entry.Process.HasExited) entry.Process.Kill();
            }
            catch (Exception)
            {
                // It may have exited meanwhile.
            }
            ReleaseGame(entry);
        }

        /// <summary>Gives back the game's client-limit slot and its count on the line.</summary>
        private void ReleaseGame(AccountProcessEntry entry)
        {
            if (entry.ClientSlot != null) entry.ClientSlot.Dispose();
            entry.ClientSlot = null;
            if (!string.IsNullOrEmpty(entry.LineId)) Usage.Decrement(entry.LineId);
            entry.LineId = null;
            if (entry.Process != null) entry.Process.Dispose();
            entry.Process = null;
            entry.ProcessId = 0;
            entry.Connected = false;
        }
    }
}
