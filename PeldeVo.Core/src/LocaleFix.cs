/*
 * Checks whether Windows is set up to show Traditional Chinese and applies the settings when it is
 * not. It compares the active ANSI code page with 950 and searches the font folder and registry
 * for Traditional Chinese fonts; NeedsFix combines both checks. ApplyLocale writes an unattend XML
 * that sets the zh-TW system locale and passes it to the regional settings control panel.
 * BuildDismFontCommand produces DISM arguments to add the font capability, and ScheduleReboot
 * queues a restart with a notice telling the user the language setting was applied.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace PeldeVo.Core
{
    /// <summary>
    /// ANSIコードページ / TW_Locale.xml 生成 / intl.cpl 適用。
    /// </summary>
    public static class LocaleFix
    {
        /// <summary>
        /// Sets the system locale to zh-TW and copies the current user's settings to the default
        /// user account and the system account.
        /// </summary>
        public const string UnattendXmlContent =
            "<gs:GlobalizationServices xmlns:gs=\"urn:longhornGlobalizationUnattend\">\r\n" +
            "  <gs:UserList>\r\n" +
            "    <gs:User UserID=\"Current\" CopySettingsToDefaultUserAcct=\"true\" CopySettingsToSystemAcct=\"true\"/>\r\n" +
            "  </gs:UserList>\r\n" +
            "  <gs:SystemLocale Name=\"zh-TW\"/>\r\n" +
            "</gs:GlobalizationServices>\r\n";

        public const string FontCapability = "Language.Fonts.Hant~~~und-HANT~0.0.1.0";
        public const int Big5CodePage = 950;

        [DllImport("kernel32.dll")]
        private static extern uint GetACP();

        public static uint CodePage
        {
            get
            {
                // A failed call returns 0, which NeedsLocale then treats as needing the fix.
                try { return GetACP(); } catch { return 0; }
            }
        }

        public static bool IsBig5Supported
        {
            get
            {
                try
                {
                    // GetEncoding throws when code page 950 is not available to the runtime, and
                    // that case reports false.
                    var enc = Encoding.GetEncoding(Big5CodePage);
                    return enc != null && enc.CodePage == Big5CodePage;
                }
                catch { return false; }
            }
        }

        public static bool NeedsLocale => CodePage != Big5CodePage;

        public static bool HasTcFont()
        {
            try
            {
                string fontsDir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                // The font files are checked first; the registry's installed-font names are
                // searched only when none of these files exist.
                if (File.Exists(Path.Combine(fontsDir, "mingliu.ttc")) ||
                    File.Exists(Path.Combine(fontsDir, "msjh.ttc")) ||
                    File.Exists(Path.Combine(fontsDir, "msjhl.ttc")))
                    return true;

                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts"))
                {
                    if (key != null)
                    {
                        foreach (string n in key.GetValueNames())
                        {
                            if (n.IndexOf("PMingLiU", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                n.IndexOf("MingLiU", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                n.IndexOf("新細明體", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                n.IndexOf("微軟正黑體", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                n.IndexOf("Microsoft JhengHei", StringComparison.OrdinalIgnoreCase) >= 0)
                                return true;
                        }
                    }
                }
            }
            catch { }
            // Reached when neither check finds a font or when either check throws, so any error
            // leads NeedsFont to report that the font is needed.
            return false;
        }

        public static bool NeedsFont => !HasTcFont();
        public static bool NeedsFix => NeedsLocale || NeedsFont;

        public static string WriteUnattendXml(string targetDirectory)
        {
            Directory.CreateDirectory(targetDirectory);
            string filePath = Path.Combine(targetDirectory, "TW_Locale.xml");
            // Written as UTF-8 without a byte order mark, replacing any earlier file at the same
            // path.
            File.WriteAllText(filePath, UnattendXmlContent, new UTF8Encoding(false));
            return filePath;
        }

        public static string ApplyLocale(string stagingDir, bool executeControl = true)
        {
            try
            {
                string xml = WriteUnattendXml(stagingDir);
                // With executeControl false, only the file is written. A null return means no
                // error on both paths.
                if (!executeControl) return null;

                var psi = new ProcessStartInfo(
                    Path.Combine(Environment.SystemDirectory, "control.exe"),
                    "intl.cpl,,/f:\"" + xml + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var proc = Process.Start(psi))
                {
                    // Waits at most 60 seconds; on timeout it returns a message and does not stop
                    // the control panel process.
                    if (proc != null && !proc.WaitForExit(60000))
                        return "區域語言設定程式沒有在預期時間內回應。";
                }
                return null;
            }
            catch (Exception ex)
            {
                // Failures come back as text instead of being thrown, so callers must check for a
                // non-null result.
                return "套用語言設定失敗: " + ex.Message;
            }
        }

        public static string BuildDismFontCommand(bool queryOnly = false)
        {
            // Returns only the DISM arguments. queryOnly asks for capability information instead
            // of installing, and /NoRestart keeps DISM from restarting the machine itself.
            return queryOnly
                ? "/Online /Get-CapabilityInfo /CapabilityName:" + FontCapability + " /English"
                : "/Online /Add-Capability /CapabilityName:" + FontCapability + " /NoRestart /English";
        }

        public static void ScheduleReboot(int seconds = 30)
        {
            try
            {
                // Runs shutdown.exe to restart after the given delay and shows the user a notice.
                // Any failure to start it is ignored.
                Process.Start(new ProcessStartInfo(
                    Path.Combine(Environment.SystemDirectory, "shutdown.exe"),
                    $"/r /t {seconds} /c \"PeldeVo 2.0: 已套用繁體中文語言設定，{seconds} 秒後將重新開機\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
            catch { }
        }
    }
}
