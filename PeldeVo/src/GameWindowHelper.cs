/*
 * Finds a process's main top-level window and brings a window to the foreground through user32
 * calls. FindMain enumerates top-level windows and keeps the largest one of the process that is
 * unowned, titled and not a dialog, optionally skipping invisible ones, while Focus restores and
 * activates a handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PeldeVo
{
    /// <summary>
    /// Process 窗口搜索與前置輔助類。
    /// </summary>
    internal static class GameWindowHelper
    {
        /// <summary>
        /// GetWindow command returning a window's owner; FindMain skips any window that has one.
        /// </summary>
        private const uint GW_OWNER = 0x0004;
        /// <summary>
        /// ShowWindow command that restores a minimized window before it is activated.
        /// </summary>
        private const int SW_RESTORE = 9;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int L, T, R, B; }

        /// <summary>
        /// Enumeration continues for as long as the callback returns true.
        /// </summary>
        private delegate bool EnumProc(IntPtr h, IntPtr l);

        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        private static extern bool EnumWindows(EnumProc cb, IntPtr l);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        private static extern bool IsWindowVisible(IntPtr h);

        [DllImport("user32.dll", EntryPoint = "IsWindow")]
        internal static extern bool IsWindow(IntPtr h);

        [DllImport("user32.dll", EntryPoint = "GetWindow")]
        private static extern IntPtr GetWindow(IntPtr h, uint cmd);

        [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr h, StringBuilder s, int n);

        [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr h, StringBuilder s, int n);

        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool GetWindowRect(IntPtr h, out RECT r);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr h, int cmd);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr h);

        /// <summary>尋找主視窗 (可設置 includeHidden 以包含隱藏視窗)</summary>
        public static IntPtr FindMain(int pid, bool includeHidden = false)
        {
            IntPtr best = IntPtr.Zero;
            // Starting at -1 lets even a zero-area window be chosen when it is the only match.
            long bestArea = -1;
            try
            {
                EnumWindows((h, l) =>
                {
                    GetWindowThreadProcessId(h, out uint wp);
                    if ((int)wp != pid) return true;
                    if (!includeHidden && !IsWindowVisible(h)) return true;
                    if (GetWindow(h, GW_OWNER) != IntPtr.Zero) return true;

                    var cls = new StringBuilder(64);
                    GetClassName(h, cls, 64);
                    // #32770 is the standard Windows dialog class, so the process's dialogs and
                    // message boxes are skipped.
                    if (cls.ToString() == "#32770") return true;

                    var ttl = new StringBuilder(128);
                    GetWindowText(h, ttl, 128);
                    // Untitled windows are skipped; the 128-character buffer only matters for this
                    // emptiness test.
                    if (ttl.Length == 0) return true;

                    if (!GetWindowRect(h, out RECT rc)) return true;
                    // Computed as a long with negative sizes clamped to 0, so a 1280x720 window
                    // scores 921600.
                    long area = (long)Math.Max(0, rc.R - rc.L) * Math.Max(0, rc.B - rc.T);
                    // Strict > keeps the first of equally large windows in enumeration order.
                    if (area > bestArea) { bestArea = area; best = h; }
                    return true;
                }, IntPtr.Zero);
            }
            catch { }
            // Zero when nothing matched or the enumeration threw.
            return best;
        }

        public static void Focus(IntPtr hwnd)
        {
            // Zero or already destroyed handles are ignored.
            if (hwnd == IntPtr.Zero || !IsWindow(hwnd)) return;
            ShowWindow(hwnd, SW_RESTORE);
            SetForegroundWindow(hwnd);
        }
    }
}
