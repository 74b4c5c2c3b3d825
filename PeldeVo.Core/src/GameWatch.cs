/*
 * Watches a running game process through Win32 window enumeration and kills it when a plain
 * message box stays open, or its window stops responding, for too long. Check is meant to be
 * polled repeatedly by a caller that owns two DateTime values passed by ref; DateTime.MinValue in
 * either means that timer is not running. FindVisiblePlainDialog combines EnumWindows, class-name
 * matching, GetChildClasses and IsPlainMessageBox, while IsHung relies on Process.Responding.
 * Native errors are swallowed and read as nothing found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace PeldeVo.Core
{
    public static class GameWatch
    {
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        /// <summary>
        /// Collects the distinct class names of the dialog's child windows. Names are read into a
        /// 64-character buffer, so longer names are truncated.
        /// </summary>
        public static string[] GetChildClasses(IntPtr dialog)
        {
            List<string> classes = new List<string>();
            try
            {
                EnumChildWindows(dialog, delegate (IntPtr h, IntPtr l)
                {
                    StringBuilder sb = new StringBuilder(64);
                    GetClassName(h, sb, sb.Capacity);
                    string cls = sb.ToString();
                    if (!string.IsNullOrEmpty(cls) && !classes.Contains(cls))
                        classes.Add(cls);
                    return true;
                }, IntPtr.Zero);
            }
            catch { }
            return classes.ToArray();
        }

        private static readonly string[] PlainDialogClasses = { "Static", "Button" };

        /// <summary>
        /// True only when every child is a Static or Button control: {Static, Button} passes, but
        /// {Static, Edit, Button} fails. A null or empty list counts as not plain, so a dialog with
        /// no children is ignored.
        /// </summary>
        public static bool IsPlainMessageBox(string[] childClasses)
        {
            if (childClasses == null || childClasses.Length == 0) return false;
            foreach (string cls in childClasses)
            {
                if (Array.IndexOf(PlainDialogClasses, cls) < 0) return false;
            }
            return true;
        }

        public static string FindVisiblePlainDialog(int pid)
        {
            string found = null;
            try
            {
                EnumWindows(delegate (IntPtr h, IntPtr l)
                {
                    uint windowPid;
                    GetWindowThreadProcessId(h, out windowPid);
                    // Returning true continues the enumeration. The callback skips windows of
                    // other processes, hidden windows, windows whose class is not "#32770", and
                    // dialogs that hold other controls.
                    if ((int)windowPid != pid) return true;
                    if (!IsWindowVisible(h)) return true;
                    StringBuilder cls = new StringBuilder(64);
                    GetClassName(h, cls, cls.Capacity);
                    if (!string.Equals(cls.ToString(), "#32770", StringComparison.Ordinal)) return true;
                    if (!IsPlainMessageBox(GetChildClasses(h))) return true;
                    StringBuilder text = new StringBuilder(256);
                    GetWindowText(h, text, text.Capacity);
                    // An untitled dialog still counts as found and gets a fixed label. Returning
                    // false stops the enumeration at the first match.
                    found = text.Length > 0 ? text.ToString() : "系統提示視窗";
                    return false;
                }, IntPtr.Zero);
            }
            catch { }
            return found;
        }

        public static bool IsHung(Process process)
        {
            if (process == null) return false;
            try
            {
                // Refresh drops cached process data so Responding and MainWindowHandle reflect the
                // current state. A process with no main window is never reported as hung.
                process.Refresh();
                return !process.HasExited
                    && process.MainWindowHandle != IntPtr.Zero
                    && !process.Responding;
            }
            catch { return false; }
        }

        public const int DialogGraceSeconds = 20;
        public const int HungSeconds = 60;
        public const int HungMinUptimeSeconds = 120;

        public static string Check(Process process, DateTime startedAtUtc,
            ref DateTime dialogSinceUtc, ref DateTime hungSinceUtc, bool autoCloseDialogs = true)
        {
            if (process == null) return null;
            try { if (process.HasExited) return null; }
            catch { return null; }
            DateTime now = DateTime.UtcNow;

            if (autoCloseDialogs)
            {
                string dialog = FindVisiblePlainDialog(process.Id);
                if (dialog != null)
                {
                    // The first sighting only starts the timer. The kill happens on a later call
                    // once dialogs have been seen continuously for 20 seconds, e.g. first seen at
                    // 0s and checked again at 21s. Any call that finds no dialog resets the timer.
                    if (dialogSinceUtc == DateTime.MinValue) dialogSinceUtc = now;
                    else if ((now - dialogSinceUtc).TotalSeconds >= DialogGraceSeconds)
                    {
                        dialogSinceUtc = DateTime.MinValue;
                        return KillProcess(process, "錯誤視窗停滯：" + dialog);
                    }
                }
                else
                {
                    dialogSinceUtc = DateTime.MinValue;
                }
            }

            // Hang detection starts only after 120 seconds of uptime and then needs 60 seconds of
            // continuous unresponsiveness. Example: started at 0s and hung from 130s, the process
            // is killed on the first check at or after 190s.
            if ((now - startedAtUtc).TotalSeconds >= HungMinUptimeSeconds && IsHung(process))
            {
                if (hungSinceUtc == DateTime.MinValue) hungSinceUtc = now;
                else if ((now - hungSinceUtc).TotalSeconds >= HungSeconds)
                {
                    hungSinceUtc = DateTime.MinValue;
                    return KillProcess(process, "遊戲畫面無回應超過 " + HungSeconds + " 秒");
                }
            }
            else
            {
                hungSinceUtc = DateTime.MinValue;
            }
            return null;
        }

        /// <summary>
        /// Returns the reason only when Kill succeeds; otherwise it returns null. Because Check has
        /// already reset the timer, the countdown then starts over.
        /// </summary>
        private static string KillProcess(Process process, string reason)
        {
            try { process.Kill(); return reason; }
            catch { return null; }
        }
    }
}
