/*
 * Builds the game's command line, runs launch preconditions, starts the game with a launch ticket
 * appended, and waits for the ticket's handshake before returning the process. Start drives the
 * flow: it calls BuildArgs, which passes every value through Clean, then logs through
 * RedactPassword so the password never reaches Log. The static StartOverride and Log hooks are
 * shared state. A non-null StartOverride replaces the whole launch, including every check.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
namespace PeldeVo.Core
{
    public static class GameLauncher
    {
        public static Func<string, string, string, string, string, bool, Process> StartOverride;
        public static Action<string> Log;

        /// <summary>
        /// Strips double quotes and line breaks so a value cannot close its quoted argument or
        /// start a new line; null or empty gives an empty string.
        /// </summary>
        public static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return new string(s.Where(c => c != '"' && c != '\r' && c != '\n').ToArray());
        }

        /// <summary>
        /// Example: user "a", pwd "b", line "1", character "c", bot true gives -startgame
        /// -autologin user="a" pwd="b" serverzone="" serverline="1" usercha="c" neigua="1". With no
        /// user but a line, only serverline is added; with neither, the result is just -startgame.
        /// </summary>
        public static string BuildArgs(string user, string pwd, string line, string character, bool bot)
        {
            string args = "-startgame";
            if (!string.IsNullOrWhiteSpace(user))
                args += $" -autologin user=\"{Clean(user)}\" pwd=\"{Clean(pwd)}\" serverzone=\"\" serverline=\"{Clean(line)}\" usercha=\"{Clean(character)}\" neigua=\"{(bot?1:0)}\"";
            else if (!string.IsNullOrWhiteSpace(line))
                args += $" serverline=\"{Clean(line)}\"";
            return args;
        }

        public static string RedactPassword(string args)
        {
            if (string.IsNullOrEmpty(args)) return "";
            int pIdx = args.IndexOf("pwd=\"", StringComparison.OrdinalIgnoreCase);
            if (pIdx >= 0)
            {
                // Skips the five characters of pwd=" before searching for the closing quote. If
                // none is found, e is -1 and the text is returned unchanged. Only the first match
                // is masked, e.g. x pwd="b" y becomes x pwd=*** y.
                int s = pIdx + 5;
                int e = args.IndexOf('"', s);
                if (e > pIdx)
                    return args.Substring(0, pIdx) + "pwd=***" + args.Substring(e + 1);
            }
            return args;
        }

        public static bool IsElevated()
        {
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        public static Process Start(string gameDir, string gameExe = @"system\Game.exe", string user = null, string pwd = null, string line = null, string character = null, bool bot = false, bool waitForHandshake = true, TimeSpan? handshakeTimeout = null)
        {
            if (StartOverride != null) return StartOverride(gameDir, user, pwd, line, character, bot);
            if (string.IsNullOrEmpty(gameDir)) throw new ArgumentNullException("gameDir");
            // These checks all run before the ticket exists, so a throw from any of them leaves
            // nothing to dispose.
            if (CheatGuard.IsBlocked)
                throw new InvalidOperationException("偵測到不相容的程式，請關閉後再開遊戲");
            ClientLimit.CheckCanLaunch(gameDir, gameExe);
            ClientProtection.VerifyForLaunch(gameDir);
            string exe = Path.GetFullPath(Path.Combine(gameDir, gameExe ?? @"system\Game.exe"));
            if (!File.Exists(exe)) throw new FileNotFoundException("找不到遊戲主程式：" + exe);

            // The ticket must exist before the process so its argument can go on the command line.
            // It is disposed here when the start throws or no process came back.
            LaunchTicket ticket = LaunchTicketManager.CreateTicket();
            string args = BuildArgs(user, pwd, line, character, bot) + " " + ticket.Argument;
            string redacted = RedactPassword(args);
            if (Log != null) Log($"啟動遊戲: {gameExe} {redacted}");
            ProcessStartInfo psi = new ProcessStartInfo(exe, args) { WorkingDirectory = Path.GetFullPath(gameDir), UseShellExecute = false };
            Process p;
            try
            {
                p = Process.Start(psi);
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 740)
            {
                // On native error 740 the start is retried through the shell with the runas verb,
                // which needs UseShellExecute set to true. If that second start also throws, the
                // ticket is disposed before rethrowing.
                if (Log != null) Log("登入器未以系統管理員身分執行，改以 UAC 提權方式啟動遊戲");
                ProcessStartInfo psiElevated = new ProcessStartInfo(exe, args) { WorkingDirectory = Path.GetFullPath(gameDir), UseShellExecute = true, Verb = "runas" };
                try { p = Process.Start(psiElevated); }
                catch { ticket.Dispose(); throw; }
            }
            catch
            {
                ticket.Dispose();
                throw;
            }
            // With shell execution Process.Start can return null instead of throwing, so this case
            // gets its own cleanup.
            if (p == null)
            {
                ticket.Dispose();
                throw new InvalidOperationException("無法啟動遊戲進程：" + exe);
            }

            if (waitForHandshake)
            {
                TimeSpan timeout = handshakeTimeout ?? LaunchTicketManager.DefaultHandshakeTimeout;
                if (!ticket.WaitForHandshake(timeout))
                {
                    // The process may already have exited or refuse to be killed. Those errors are
                    // ignored so that the handshake exception is what the caller sees.
                    try { if (!p.HasExited) p.Kill(); } catch { }
                    p.Dispose();
                    throw new LaunchHandshakeException(
                        $"遊戲啟動握手逾時或失敗 ({(int)timeout.TotalSeconds}s)，進程已終止", ticket.Token);
                }
            }
            return p;
        }
    }
}
