/*
 * Asks Windows to keep the system awake while wanted, calling SetThreadExecutionState with
 * ES_CONTINUOUS so each setting lasts until it is replaced. The last flags sent and the active
 * state are recorded for callers to read.
 */
using System.Runtime.InteropServices;

namespace PeldeVo.Core
{
    public static class KeepAwake
    {
        public const uint ES_SYSTEM_REQUIRED = 0x00000001u;
        public const uint ES_DISPLAY_REQUIRED = 0x00000002u;
        public const uint ES_AWAYMODE_REQUIRED = 0x00000040u;
        public const uint ES_CONTINUOUS = 0x80000000u;

        public const uint FarmingFlags = ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_AWAYMODE_REQUIRED;
        public const uint NormalFlags = ES_CONTINUOUS;

        static bool _active;
        static uint _lastFlags;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint SetThreadExecutionState(uint esFlags);

        public static bool Active { get { return _active; } }
        public static uint LastFlags { get { return _lastFlags; } }

        public static bool Update(bool want, bool awayMode = true)
        {
            try
            {
                // Enabling with away mode sends the same value as FarmingFlags. Disabling sends
                // ES_CONTINUOUS alone, which clears the earlier requirements.
                uint flags = want
                    ? NormalFlags | ES_SYSTEM_REQUIRED | (awayMode ? ES_AWAYMODE_REQUIRED : 0u)
                    : NormalFlags;
                uint prev = SetThreadExecutionState(flags);
                _lastFlags = flags;
                _active = want;
                // The API returns the previous state, or 0 on failure. A false result therefore
                // means the call failed, even though _lastFlags and _active were already updated.
                return prev != 0;
            }
            catch { return false; }
        }

        public static bool Enable(bool awayMode = true) { return Update(true, awayMode); }
        public static bool Disable() { return Update(false); }
    }
}
