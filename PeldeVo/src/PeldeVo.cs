/*
 * Provides launcher UI and update helpers. AssetHelper loads images from embedded pack resources
 * or from an Assets folder beside the executable. CoreCompat probes PeldeVo.Core once through
 * reflection and calls whichever optional members it finds, using fixed defaults when they are
 * absent. Its self-update path compares manifest hashes, downloads a verified PeldeVo.Core.dll
 * (and the launcher shim when that differs too), and stages both as .new files. It then writes and
 * starts a batch helper that waits for this process to exit, swaps the files and restarts the
 * launcher. FriendlyErrorWindow renders a FriendlyCard as a borderless themed dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PeldeVo.Core;

namespace PeldeVo
{
    /// <summary>
    /// Stateless helpers; each call builds a new image or brush, and callers must handle a null
    /// result when neither load route succeeds.
    /// </summary>
    public static class AssetHelper
    {
        /// <summary>
        /// Leading slashes and backslashes are trimmed, so "/bg.jpg" and "bg.jpg" both resolve to
        /// Assets/bg.jpg. A null relativePath throws inside both try blocks and ends as a null
        /// return.
        /// </summary>
        public static ImageSource LoadImage(string relativePath)
        {
            // pack:// URI string first, then the Assets folder next to the executable
            try
            {
                // If building the image from the pack URI throws, control moves to the file-system
                // route below.
                var uri = "pack://application:,,,/Assets/" + relativePath.TrimStart('/', '\\');
                return new BitmapImage(new Uri(uri, UriKind.Absolute));
            }
            catch
            {
                try
                {
                    // BaseDirectory is the executable's folder, so the fallback looks in an Assets
                    // folder beside it.
                    string local = Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory, "Assets", relativePath.TrimStart('/', '\\'));
                    if (File.Exists(local))
                    {
                        var img = new BitmapImage();
                        img.BeginInit();
                        img.UriSource = new Uri(local, UriKind.Absolute);
                        // OnLoad decodes the whole file during EndInit, so the file is not kept
                        // open afterwards; Freeze then makes the image immutable and usable from
                        // any thread.
                        img.CacheOption = BitmapCacheOption.OnLoad;
                        img.EndInit();
                        img.Freeze();
                        return img;
                    }
                }
                catch
                {
                    // gentle failure: returns null
                }
                // Reached when the file is missing or loading it threw.
                return null;
            }
        }

        /// <summary>
        /// Returns null when bg.jpg cannot be loaded by either route in LoadImage, so the caller
        /// decides the fallback background.
        /// </summary>
        public static ImageBrush CreateBackgroundBrush()
        {
            var src = LoadImage("bg.jpg");
            if (src != null)
            {
                // UniformToFill keeps the aspect ratio and covers the whole area, cropping the
                // overflow evenly around the centre.
                var brush = new ImageBrush(src)
                {
                    Stretch = Stretch.UniformToFill,
                    AlignmentX = AlignmentX.Center,
                    AlignmentY = AlignmentY.Center
                };
                // Frozen so the brush can be shared across elements and threads without further
                // changes.
                brush.Freeze();
                return brush;
            }
            return null;
        }
    }

    // -------------------------------------------------------------------------
    // Late-bound calls into PeldeVo.Core, so newer Core members are used
    // when present and older Core builds keep working, plus the Core
    // self-update (PeldeVo.Core.dll and the launcher shim).
    // -------------------------------------------------------------------------
    internal static class CoreCompat
    {
        /// <summary>
        /// Guards the one-time reflection probe in EnsureProbed.
        /// </summary>
        private static readonly object SyncLock = new object();
        /// <summary>
        /// Set only after every lookup has been attempted, and read without the lock as a fast
        /// path.
        /// </summary>
        private static bool _probed;
        /// <summary>
        /// Each cached MethodInfo stays null when the loaded Core lacks a member with that exact
        /// signature; callers test for null before invoking.
        /// </summary>
        private static System.Reflection.MethodInfo _miGetEffectiveWsUrl;
        private static System.Reflection.MethodInfo _miResolveMonitoredPorts;
        private static System.Reflection.MethodInfo _miPoll7;
        private static System.Reflection.MethodInfo _miPoll6;

        /// <summary>
        /// Double-checked, one-time probe. The first two lookups have their own try blocks, while
        /// the two PollAndSupervise lookups share one, so an exception in the first leaves the
        /// second unset.
        /// </summary>
        private static void EnsureProbed()
        {
            if (_probed) return;
            lock (SyncLock)
            {
                // Re-checked under the lock because another thread may have finished probing while
                // this one waited.
                if (_probed) return;
                try
                {
                    // Matches only a public instance overload that takes exactly one string.
                    _miGetEffectiveWsUrl = typeof(LineManifest).GetMethod(
                        "GetEffectiveWsUrl",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                        null, new Type[] { typeof(string) }, null);
                }
                catch { }
                try
                {
                    // Looks for a public static overload taking (string, LineManifest,
                    // IEnumerable<int>).
                    _miResolveMonitoredPorts = typeof(NetWatch).GetMethod(
                        "ResolveMonitoredPorts",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                        null,
                        new Type[] { typeof(string), typeof(LineManifest), typeof(IEnumerable<int>) },
                        null);
                }
                catch { }
                try
                {
                    // The seven-argument form is the six-argument signature plus a trailing
                    // IEnumerable<int>.
                    _miPoll7 = typeof(AccountMonitor).GetMethod(
                        "PollAndSupervise",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                        null,
                        new Type[] { typeof(string), typeof(string), typeof(bool), typeof(bool),
                                     typeof(HashSet<int>), typeof(DateTime?), typeof(IEnumerable<int>) },
                        null);
                    _miPoll6 = typeof(AccountMonitor).GetMethod(
                        "PollAndSupervise",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                        null,
                        new Type[] { typeof(string), typeof(string), typeof(bool), typeof(bool),
                                     typeof(HashSet<int>), typeof(DateTime?) },
                        null);
                }
                catch { }
                // Marked as probed even when nothing was found, so absent members are not searched
                // for again on each call.
                _probed = true;
            }
        }

        /// <summary>
        /// Returns Core's URL for lineId when the method exists and yields a non-empty string;
        /// otherwise it returns the fixed URL below.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string GetEffectiveWsUrl(LineManifest manifest, string lineId)
        {
            EnsureProbed();
            if (manifest != null && _miGetEffectiveWsUrl != null)
            {
                try
                {
                    // The "as string" cast turns a non-string result into null, which then takes
                    // the fallback.
                    var r = _miGetEffectiveWsUrl.Invoke(manifest, new object[] { lineId }) as string;
                    if (!string.IsNullOrEmpty(r)) return r;
                }
                catch { }
            }
            // Used when the manifest is null, the method is missing, the call throws or the result
            // is null or empty.
            return "wss://launcher.example/ws";
        }

        /// <summary>
        /// Uses the 7-arg PollAndSupervise with resolved ports when Core exposes it;
        /// otherwise falls back to the 6-arg PollAndSupervise.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void PollAndSuperviseCompat(
            AccountMonitor monitor,
            string clientRoot,
            LineManifest manifest)
        {
            // A null monitor does nothing, and not even the probe runs.
            if (monitor == null) return;
            EnsureProbed();

            // Both members are required, because the resolved ports feed the seven-argument call.
            if (_miResolveMonitoredPorts != null && _miPoll7 != null)
            {
                try
                {
                    // Static call, so the target is null; the third argument, the port list, is
                    // passed as null.
                    var ports = _miResolveMonitoredPorts.Invoke(null,
                        new object[] { clientRoot, manifest, null });
                    // If the resolver returned something other than IEnumerable<int>, the cast
                    // gives null and that null is passed on.
                    _miPoll7.Invoke(monitor, new object[] {
                        clientRoot,
                        "system\\Game.exe",
                        true,      // autoKick
                        true,      // killHack
                        null,      // whitelist
                        null,      // gracePeriodUntilUtc
                        ports as IEnumerable<int>
                    });
                    // Returning here means the six-argument form runs only when the seven-argument
                    // route is unavailable or threw.
                    return;
                }
                catch { }
            }

            // Also reached after the seven-argument invoke threw, including an exception raised
            // inside Core, so in that case a second poll runs through the six-argument form.
            if (_miPoll6 != null)
            {
                try
                {
                    // Exceptions from this call are swallowed and nothing is reported to the
                    // caller.
                    _miPoll6.Invoke(monitor, new object[] {
                        clientRoot,
                        "system\\Game.exe",
                        true,
                        true,
                        null,
                        null
                    });
                }
                catch { }
            }
        }

        // ---- Core self-update: core + launcher shim pair ----

        private static UpdateFileEntry FindFileEntry(UpdateManifest manifest, string relativePath)
        {
            // Returns the first non-null entry whose Path equals relativePath ignoring case, so
            // "peldevo.core.dll" matches "PeldeVo.Core.dll". Returns null for a null manifest, a
            // null Files list or no match.
            if (manifest == null || manifest.Files == null) return null;
            foreach (var e in manifest.Files)
            {
                if (e == null) continue;
                if (string.Equals(e.Path, relativePath, StringComparison.OrdinalIgnoreCase))
                    return e;
            }
            return null;
        }

        /// <summary>
        /// Produces lowercase hex, 64 characters for the 32-byte hash; comparisons elsewhere ignore
        /// case, so upper-case manifest hashes also match.
        /// </summary>
        private static string ComputeSha256Hex(byte[] data)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var h = sha.ComputeHash(data);
                var sb = new System.Text.StringBuilder(h.Length * 2);
                for (int i = 0; i < h.Length; i++)
                    sb.Append(h[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// False means "needs updating": there is no expected hash, the file is absent, hashing
        /// threw, or FenvotixHash.FileHex differs from the expected value.
        /// </summary>
        private static bool IsLocalFileMatching(string path, string expectedSha256)
        {
            if (string.IsNullOrEmpty(expectedSha256) || !File.Exists(path)) return false;
            try
            {
                var local = FenvotixHash.FileHex(path);
                return string.Equals(local, expectedSha256, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Tries the single-file URL first, then the launcher zip. It returns bytes only when their
        /// length equals entry.Size and their SHA-256 equals entry.Sha256, and returns null when
        /// both routes fail. Cancellation is rethrown from either route.
        /// </summary>
        private static async System.Threading.Tasks.Task<byte[]> DownloadVerifiedFileAsync(
            SecureHttpClient http,
            string baseUrl,
            string fileName,
            UpdateFileEntry entry,
            System.Threading.CancellationToken ct)
        {
            // For example, a Size of 1,000,000 gives 1,065,536. This sits outside the try, so an
            // OverflowException from checked reaches the caller.
            var maxRaw = checked(entry.Size + 65536L);
            // Any failure here other than cancellation, including a size or hash mismatch, falls
            // through to the zip route.
            try
            {
                var url = UpdateManifest.CombineUrl(baseUrl, fileName);
                var data = await http.GetBytesAsync(url, maxRaw, null, ct).ConfigureAwait(false);
                if (data != null && data.Length == entry.Size &&
                    string.Equals(ComputeSha256Hex(data), entry.Sha256, StringComparison.OrdinalIgnoreCase))
                    return data;
            }
            catch (OperationCanceledException) { throw; }
            catch { }

            // Fallback: full zip may still carry the file when the file route failed
            try
            {
                // The archive name is fixed; 16L * 1024 * 1024 is 16,777,216.
                var zipUrl = UpdateManifest.CombineUrl(baseUrl, "BelraTor_Launcher.zip");
                var zipBytes = await http.GetBytesAsync(zipUrl, 16L * 1024 * 1024, null, ct).ConfigureAwait(false);
                // A null download makes the MemoryStream constructor throw, which the catch below
                // turns into a null return.
                using (var ms = new MemoryStream(zipBytes))
                using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Read))
                {
                    foreach (var ze in zip.Entries)
                    {
                        // An entry matches when its full path, with backslashes turned into
                        // forward slashes, or its bare name equals fileName;
                        // "bin/PeldeVo.Core.dll" matches through Name. Entries that fail
                        // verification are skipped and the search continues.
                        if (!string.Equals(ze.FullName.Replace('\\', '/'), fileName, StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(ze.Name, fileName, StringComparison.OrdinalIgnoreCase))
                            continue;
                        using (var es = ze.Open())
                        using (var eb = new MemoryStream())
                        {
                            es.CopyTo(eb);
                            var data = eb.ToArray();
                            if (data.Length == entry.Size && string.Equals(
                                ComputeSha256Hex(data), entry.Sha256, StringComparison.OrdinalIgnoreCase))
                                return data;
                        }
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { }

            return null;
        }

        /// <summary>
        /// Returns true only once the helper script has been started; the script then waits for
        /// this process to exit before swapping files. False means nothing was started: bad
        /// arguments, no core entry, the core already matches, or the core download failed.
        /// Exceptions from file writes or Process.Start propagate.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> TrySelfUpdateCoreAndShimAsync(
            UpdateManifest manifest,
            SecureHttpClient http,
            string baseUrl,
            string currentExePath,
            string restartArgs,
            Action<string> onStatus,
            System.Threading.CancellationToken ct)
        {
            if (manifest == null || http == null || string.IsNullOrEmpty(currentExePath)) return false;
            // All staged, live and backup files sit in the executable's folder.
            var launcherDir = Path.GetDirectoryName(currentExePath);
            if (string.IsNullOrEmpty(launcherDir)) return false;

            // Looked up in lower case, which FindFileEntry matches ignoring case.
            var coreEntry = FindFileEntry(manifest, "peldevo.core.dll");
            if (coreEntry == null) return false;

            var liveCore = Path.Combine(launcherDir, "PeldeVo.Core.dll");
            // When the core already matches, the method returns at once and the shim is not
            // checked, so the shim only updates together with the core.
            if (IsLocalFileMatching(liveCore, coreEntry.Sha256)) return false;

            // Runs before the first await, so the callback is called on the caller's thread.
            if (onStatus != null)
                onStatus("正在同步登入器核心元件 (v" + manifest.Version + ")...");

            var coreBytes = await DownloadVerifiedFileAsync(
                http, baseUrl, "PeldeVo.Core.dll", coreEntry, ct).ConfigureAwait(false);
            if (coreBytes == null) return false;

            // The live core is left untouched here; the helper script replaces it after this
            // process exits.
            var newCore = Path.Combine(launcherDir, "PeldeVo.Core.new.dll");
            var oldCore = Path.Combine(launcherDir, "PeldeVo.Core.old.dll");
            File.WriteAllBytes(newCore, coreBytes);

            var liveShim = Path.Combine(launcherDir, "BelraTor Launcher.exe");
            var newShim = Path.Combine(launcherDir, "BelraTor Launcher.new.exe");
            bool stagedShim = false;
            // The shim is optional: a missing entry or failed download does not stop the core
            // update, and stagedShim decides whether the script moves it.
            var shimEntry = FindFileEntry(manifest, "belrator launcher.exe");
            if (shimEntry != null && !IsLocalFileMatching(liveShim, shimEntry.Sha256))
            {
                var shimBytes = await DownloadVerifiedFileAsync(
                    http, baseUrl, "BelraTor Launcher.exe", shimEntry, ct).ConfigureAwait(false);
                if (shimBytes != null)
                {
                    File.WriteAllBytes(newShim, shimBytes);
                    stagedShim = true;
                }
            }

            // Embedded in the script so it can wait for this exact process to end.
            int pid = Process.GetCurrentProcess().Id;
            var helper = Path.Combine(launcherDir, "PeldeVo.coreupdate.bat");
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("@echo off");
            // cmd reads a script in the console's code page; from here on it reads UTF-8, so a
            // launcher folder with non-ASCII characters keeps its paths.
            sb.AppendLine("chcp 65001 >NUL");
            sb.AppendLine("setlocal EnableExtensions");
            // Double quotes are stripped from paths so each set "NAME=value" line stays
            // well-formed.
            sb.AppendLine("set \"LIVE_EXE=" + currentExePath.Replace("\"", "") + "\"");
            sb.AppendLine("set \"LIVE_CORE=" + liveCore.Replace("\"", "") + "\"");
            sb.AppendLine("set \"NEW_CORE=" + newCore.Replace("\"", "") + "\"");
            sb.AppendLine("set \"OLD_CORE=" + oldCore.Replace("\"", "") + "\"");
            // Up to 40 checks: tasklist filtered by the PID is piped to find, which sets
            // errorlevel 1 when the PID is no longer listed. Pinging localhost with -n 2 waits
            // about a second between checks. After 40 checks the script continues anyway.
            sb.AppendLine("for /L %%I in (1,1,40) do (");
            sb.AppendLine("  tasklist /FI \"PID eq " + pid.ToString(CultureInfo.InvariantCulture) +
                "\" 2>NUL | find /I \"" + pid.ToString(CultureInfo.InvariantCulture) + "\" >NUL");
            sb.AppendLine("  if errorlevel 1 goto :pid_gone");
            sb.AppendLine("  ping -n 2 127.0.0.1 >NUL");
            sb.AppendLine(")");
            sb.AppendLine(":pid_gone");
            // Exit code 2 when the staged core has gone missing.
            sb.AppendLine("if not exist \"%NEW_CORE%\" exit /b 2");
            // Rotation: the old backup is deleted, the live core becomes the backup, and the new
            // core becomes live. If that last move fails, the backup is moved back and the script
            // exits with code 3.
            sb.AppendLine("if exist \"%OLD_CORE%\" del /f /q \"%OLD_CORE%\"");
            sb.AppendLine("if exist \"%LIVE_CORE%\" move /y \"%LIVE_CORE%\" \"%OLD_CORE%\" >NUL");
            sb.AppendLine("move /y \"%NEW_CORE%\" \"%LIVE_CORE%\" >NUL");
            sb.AppendLine("if errorlevel 1 (");
            sb.AppendLine("  if exist \"%OLD_CORE%\" move /y \"%OLD_CORE%\" \"%LIVE_CORE%\" >NUL");
            sb.AppendLine("  exit /b 3");
            sb.AppendLine(")");
            // The shim is moved only after the core swap succeeds, and it has no backup or
            // rollback step.
            if (stagedShim)
            {
                sb.AppendLine("set \"LIVE_SHIM=" + liveShim.Replace("\"", "") + "\"");
                sb.AppendLine("set \"NEW_SHIM=" + newShim.Replace("\"", "") + "\"");
                sb.AppendLine("if exist \"%NEW_SHIM%\" move /y \"%NEW_SHIM%\" \"%LIVE_SHIM%\" >NUL");
            }
            // restartArgs is appended verbatim after one space.
            var argTail = string.IsNullOrWhiteSpace(restartArgs) ? string.Empty : " " + restartArgs;
            // The empty quoted string is needed because start treats its first quoted argument as
            // a window title.
            sb.AppendLine("start \"\" \"%LIVE_EXE%\"" + argTail);
            sb.AppendLine("exit /b 0");
            // UTF-8 without a BOM, since a BOM would precede @echo off and corrupt the first
            // command; the chcp line above makes cmd read the rest as UTF-8.
            File.WriteAllBytes(helper, new System.Text.UTF8Encoding(false).GetBytes(sb.ToString()));

            // UseShellExecute must be false for CreateNoWindow to take effect; the script's path
            // is quoted for /c.
            var psi = new ProcessStartInfo("cmd.exe", "/c \"" + helper + "\"")
            {
                WorkingDirectory = launcherDir,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false
            };
            Process.Start(psi);
            // The caller should let this process exit, because the script waits for the PID before
            // touching the files.
            return true;
        }
    }

    // -------------------------------------------------------------------------
    // FriendlyErrorWindow
    // -------------------------------------------------------------------------
    public sealed class FriendlyErrorWindow : Window
    {
        /// <summary>
        /// Never null after construction, because a null card is replaced by a generic one.
        /// </summary>
        public FriendlyCard Card { get; private set; }

        /// <summary>
        /// The whole visual tree is built in code inside a red border. Its grid has three rows: a
        /// 48-pixel header, a body that takes the remaining height, and a 56-pixel footer.
        /// </summary>
        public FriendlyErrorWindow(FriendlyCard card)
        {
            Card = card ?? new FriendlyCard
            {
                Title = "發生問題",
                Summary = "操作未能完成。"
            };

            Title = "不朽海盜王 · " + Card.Title;
            Width = 580;
            Height = 440;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // With no system chrome, the header below provides dragging and the close button.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Background = AppTheme.BrushInk;
            AppTheme.ApplyTheme(this);

            var border = new Border
            {
                BorderBrush = AppTheme.BrushRed,
                BorderThickness = new Thickness(1.5),
                Background = AppTheme.BrushInk
            };

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(56) });

            // Header / drag bar + close
            var header = new Border
            {
                Background = AppTheme.BrushInk2,
                BorderBrush = AppTheme.BrushLine,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(16, 0, 16, 0)
            };
            header.MouseLeftButtonDown += (s, e) =>
            {
                // DragMove throws when the left button is not actually pressed; that case is
                // ignored.
                try { DragMove(); } catch { }
            };
            var headerGrid = new Grid();
            var titleStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            var iconTb = new TextBlock
            {
                Text = "⚠️ " + Card.Title,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = AppTheme.BrushBrassHi,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A null Category falls back to the default badge text.
            var badge = AppTheme.CreateBadge(Card.Category ?? "系統防護",
                AppTheme.BrushRed, AppTheme.BrushText, 11);
            badge.Margin = new Thickness(10, 0, 0, 0);
            titleStack.Children.Add(iconTb);
            titleStack.Children.Add(badge);
            headerGrid.Children.Add(titleStack);

            var closeBtn = AppTheme.CreateGhostButton("✕", 14);
            closeBtn.Padding = new Thickness(8, 2, 8, 2);
            closeBtn.HorizontalAlignment = HorizontalAlignment.Right;
            closeBtn.VerticalAlignment = VerticalAlignment.Center;
            closeBtn.Click += (s, e) => Close();
            headerGrid.Children.Add(closeBtn);
            header.Child = headerGrid;
            Grid.SetRow(header, 0);
            grid.Children.Add(header);

            // Body: explanation + steps
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(20, 16, 20, 16)
            };
            var bodyStack = new StackPanel();

            var explBorder = new Border
            {
                Background = AppTheme.BrushSurface,
                BorderBrush = AppTheme.BrushLine,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 14)
            };
            var explTb = new TextBlock
            {
                Text = Card.Summary,
                Foreground = AppTheme.BrushText,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20
            };
            explBorder.Child = explTb;
            bodyStack.Children.Add(explBorder);

            var stepsTitle = new TextBlock
            {
                Text = "💡 建議排除步驟：",
                Foreground = AppTheme.BrushBrassHi,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 8)
            };
            bodyStack.Children.Add(stepsTitle);

            // Steps are numbered from 1, so index 0 shows "1. ".
            for (int i = 0; i < Card.ActionSteps.Count; i++)
            {
                var stepPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(6, 3, 0, 3)
                };
                var num = new TextBlock
                {
                    Text = string.Format("{0}. ", i + 1),
                    Foreground = AppTheme.BrushBrass,
                    FontSize = 12.5,
                    FontWeight = FontWeights.Bold
                };
                // The fixed width makes the text wrap; a horizontal StackPanel would otherwise
                // give it unlimited width.
                var stepTb = new TextBlock
                {
                    Text = Card.ActionSteps[i],
                    Foreground = AppTheme.BrushText,
                    FontSize = 12.5,
                    TextWrapping = TextWrapping.Wrap,
                    Width = 460
                };
                stepPanel.Children.Add(num);
                stepPanel.Children.Add(stepTb);
                bodyStack.Children.Add(stepPanel);
            }

            // The diagnostics section appears only when DiagnosticCode is non-empty.
            if (!string.IsNullOrEmpty(Card.DiagnosticCode))
            {
                var diagTitle = new TextBlock
                {
                    Text = "📋 回報診斷資訊 (客服/Discord)：",
                    Foreground = AppTheme.BrushMuted2,
                    FontSize = 11,
                    Margin = new Thickness(0, 14, 0, 4)
                };
                bodyStack.Children.Add(diagTitle);

                // A read-only TextBox rather than a TextBlock, so the user can select and copy the
                // code by hand.
                var diagBox = new TextBox
                {
                    Text = Card.DiagnosticCode,
                    IsReadOnly = true,
                    Background = AppTheme.BrushInk2,
                    Foreground = AppTheme.BrushMuted,
                    BorderBrush = AppTheme.BrushLineSoft,
                    FontSize = 11,
                    FontFamily = new FontFamily("Consolas, Courier New"),
                    Padding = new Thickness(6, 4, 6, 4)
                };
                bodyStack.Children.Add(diagBox);
            }

            scroll.Content = bodyStack;
            Grid.SetRow(scroll, 1);
            grid.Children.Add(scroll);

            // Footer: copy + confirm
            var footer = new Border
            {
                Background = AppTheme.BrushInk2,
                BorderBrush = AppTheme.BrushLine,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(16, 8, 16, 8)
            };
            var footerGrid = new Grid();
            var copyBtn = AppTheme.CreateGhostButton("📋 複製診斷資訊", 12);
            copyBtn.HorizontalAlignment = HorizontalAlignment.Left;
            copyBtn.Click += (s, e) =>
            {
                try
                {
                    // Copies the card's formatted text rather than only DiagnosticCode.
                    // Clipboard.SetText can throw when another process holds the clipboard, and
                    // then the button label stays unchanged.
                    Clipboard.SetText(Card.FormatCardText());
                    copyBtn.Content = "✓ 已複製到剪貼簿";
                }
                catch { }
            };
            footerGrid.Children.Add(copyBtn);

            var okBtn = AppTheme.CreatePrimaryButton("確定", 13);
            okBtn.HorizontalAlignment = HorizontalAlignment.Right;
            okBtn.Padding = new Thickness(24, 4, 24, 4);
            // Both buttons only close the window; no DialogResult is set.
            okBtn.Click += (s, e) => Close();
            footerGrid.Children.Add(okBtn);
            footer.Child = footerGrid;
            Grid.SetRow(footer, 2);
            grid.Children.Add(footer);

            border.Child = grid;
            Content = border;
        }
    }
}
