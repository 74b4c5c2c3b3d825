using System;
using System.Windows;
using PeldeVo.Core;

namespace PeldeVo
{
    /// <summary>
    /// The launcher's start: the self-check of the running executable, then the main window over
    /// the client root (the launcher's own directory).
    /// </summary>
    public static class App
    {
        /// <summary>
        /// Returns <see cref="LauncherSelfCheck.FailureExitCode"/> after showing why the self-check
        /// failed; otherwise runs the main window until it closes.
        /// </summary>
        [STAThread]
        public static int Main()
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            try
            {
                LauncherSelfCheck.SelfCheckRunningLauncher(new SelfCheckOptions { Domain = RsaKeyDomain.Update });
            }
            catch (SelfCheckException ex)
            {
                app.Run(new FriendlyErrorWindow(FriendlyCard.FromException("登入器安全檢查未通過", "系統防護", ex,
                    "請勿執行來路不明的登入器，並用防毒軟體掃描電腦。",
                    "從官方網站重新下載並安裝完整的登入器。",
                    "若問題持續，請複製診斷資訊並聯絡客服。")));
                return LauncherSelfCheck.FailureExitCode;
            }
            return app.Run(new MainWindow(AppDomain.CurrentDomain.BaseDirectory));
        }
    }
}
