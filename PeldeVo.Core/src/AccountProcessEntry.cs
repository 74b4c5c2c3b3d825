using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace PeldeVo.Core
{
    /// <summary>
    /// The monitor's view of one account slot: its state for the launcher's rows, and the game it
    /// runs with the watchdog state kept for that game.
    /// </summary>
    public sealed class AccountProcessEntry
    {
        internal AccountProcessEntry(int slotIndex, AccountSlot slot)
        {
            SlotIndex = slotIndex;
            Slot = slot;
            State = AccountProcessState.Idle;
            StatusText = "";
        }

        public int SlotIndex { get; private set; }
        public AccountSlot Slot { get; private set; }
        public AccountProcessState State { get; internal set; }
        public string StatusText { get; internal set; }
        /// <summary>The running game's pid, 0 when none runs.</summary>
        public int ProcessId { get; internal set; }
        /// <summary>The line the running game was started on.</summary>
        public string LineId { get; internal set; }
        public DateTime StartedAtUtc { get; internal set; }

        public bool IsRunning
        {
            get
            {
                Process process = Process;
                try { return process != null && !process.HasExited; }
                catch (Exception) { return false; }
            }
        }

        internal Process Process;
        internal ClientSlot ClientSlot;
        /// <summary>The player asked this slot to run; relaunches happen only while it is set.</summary>
        internal bool Wanted;
        /// <summary>The line of the previous game, kept as the sticky line for the next pick.</summary>
        internal string LastLineId;
        internal bool Connected;
        internal bool EverConnected;
        internal DateTime ConnectedSinceUtc;
        internal DateTime DisconnectedSinceUtc;
        internal DateTime DialogSinceUtc;
        internal DateTime HungSinceUtc;
        /// <summary>When the connection was lost soon after it was made (頂號 detection).</summary>
        internal readonly List<DateTime> QuickDropsUtc = new List<DateTime>();
        internal int Failures;
        internal DateTime NextTryUtc;
    }
}
