/*
 * Builds the launcher window's whole visual tree in code and runs the launcher from it. After the
 * first render it starts a two-second poll and, at the same time, the start-up sequence (signed
 * update manifest, self-update, signed lines) and the home page fetch. The lines that start-up
 * settles on are shared with the AccountMonitor, which every poll tick and launch use. Account
 * rows, wall cells and monitor entries are built in the same slot order, so index i in each refers
 * to the same account. Repair and locale fixes run their long work on worker threads and send
 * progress back to the UI through Post.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PeldeVo.Core;

namespace PeldeVo
{
    /// <summary>
    /// The launcher's main window: the start-up update and line check, and one page each for the
    /// home page, the saved accounts, the preview wall and the repairs. A two-second timer
    /// supervises the running games.
    /// </summary>
    public sealed class MainWindow : Window
    {
        /// <summary>
        /// Names both the server file and the local copy; the signature is kept beside it with a
        /// ".sig" suffix.
        /// </summary>
        private const string LinesFileName = "lines.json";

        private readonly string _clientRoot;
        private readonly string _baseUrl;
        /// <summary>
        /// One client shared by the start-up, self-update and repair downloads.
        /// </summary>
        private readonly SecureHttpClient _http = new SecureHttpClient();
        private readonly AccountVault _vault;
        private readonly AccountMonitor _monitor;
        /// <summary>
        /// Filled by BuildAccountsPage, one row per monitor entry in slot order; LaunchSlot and
        /// RefreshAccounts index it by slot.
        /// </summary>
        private readonly List<AccountRowView> _rows = new List<AccountRowView>();
        /// <summary>
        /// Filled by BuildWallPage in the same slot order; RefreshWall reads _monitor.Entries with
        /// the cell index and relies on both being built from the same entry count.
        /// </summary>
        private readonly List<DwmThumbnailSlotView> _wallCells = new List<DwmThumbnailSlotView>();
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so OnPollTick can touch controls directly; it
        /// is started only on the first render.
        /// </summary>
        private readonly DispatcherTimer _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };

        private readonly StackPanel _nav = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        private readonly Border _pageHost = new Border { Padding = new Thickness(8) };
        private readonly TextBlock _statusText = MakeText("正在啟動...", 12, AppTheme.BrushMuted);
        private readonly MarqueeTickerControl _ticker = new MarqueeTickerControl();

        private readonly TextBlock _onlineText = MakeText("讀取中...", 20, AppTheme.BrushBrassHi, true);
        private readonly TextBlock _levelCapText = MakeText("讀取中...", 20, AppTheme.BrushBrassHi, true);
        private readonly TextBlock _serverStatusText = MakeText("讀取中...", 20, AppTheme.BrushBrassHi, true);
        private readonly TextBlock _statusUpdatedText = MakeText("", 11, AppTheme.BrushMuted2);
        private readonly StackPanel _newsList = new StackPanel();
        private readonly TextBlock _promoTitle = MakeText("", 12, AppTheme.BrushMuted);
        private readonly Image _poster = new Image { Stretch = Stretch.Uniform };
        private readonly MediaElement _video = new MediaElement
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Manual,
            IsMuted = true,
            Stretch = Stretch.Uniform
        };
        private readonly StackPanel _whatsNewList = new StackPanel();
        /// <summary>
        /// Kept so RefreshWall can test whether the wall is the page on show.
        /// </summary>
        private readonly UIElement _wallPage;
        /// <summary>
        /// Assigned in BuildHomePage; ShowWhatsNewIfNeeded makes it visible, and it runs after
        /// construction, when the card already exists.
        /// </summary>
        private Border _whatsNewCard;

        private readonly ProgressBar _repairProgress = new ProgressBar
        {
            Height = 10,
            Maximum = 100,
            Margin = new Thickness(0, 10, 0, 6),
            Foreground = AppTheme.BrushBrass,
            Background = AppTheme.BrushInk2,
            BorderBrush = AppTheme.BrushLine
        };
        private readonly TextBlock _repairStatus = MakeText("尚未執行修復。", 12, AppTheme.BrushText);
        private readonly Button _repairButton = ActionButton("開始修復");
        private readonly TextBlock _localeStatus = MakeText("", 12, AppTheme.BrushText);
        private readonly Button _localeButton = ActionButton("修復語系與字型");

        /// <summary>
        /// Null until start-up fetches it; OnRepair fetches it itself while it is still null.
        /// </summary>
        private UpdateManifest _manifest;
        /// <summary>
        /// Null until StartUpAsync finishes, and the poll starts earlier, so the first ticks pass
        /// null lines to the supervisor.
        /// </summary>
        private LineManifest _lines;
        /// <summary>
        /// Stops polls from overlapping: a tick that arrives while the previous pass still waits on
        /// its worker returns at once.
        /// </summary>
        private bool _polling;

        /// <summary>Builds the window over <paramref name="clientRoot"/>, the launcher's directory.</summary>
        public MainWindow(string clientRoot)
        {
            _clientRoot = clientRoot;
            // Trimming and then adding one slash gives a base that file names can be appended to
            // directly; a missing or empty setting gives just "/".
            _baseUrl = (ConfigurationManager.AppSettings["UpdateBaseUrl"] ?? "").TrimEnd('/') + "/";
            _vault = AccountVault.Load(clientRoot);
            // BeforeLaunch gives the monitor the ini writer, so each launch points the game at its
            // line before the game starts.
            _monitor = new AccountMonitor(_vault) { BeforeLaunch = WriteWsEndpoint };

            Title = "不朽海盜王 · 登入器";
            Width = 1220;
            Height = 780;
            MinWidth = 1060;
            MinHeight = 640;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            AppTheme.ApplyTheme(this);
            // The theme background is kept when no asset brush is available.
            Background = (Brush)AssetHelper.CreateBackgroundBrush() ?? Background;

            // The home page is kept in a local so it can be shown as the start page; the wall page
            // goes into a field for the visibility checks.
            UIElement home = BuildHomePage();
            _wallPage = BuildWallPage();
            AddPage("首頁", home);
            AddPage("帳號管理", BuildAccountsPage());
            AddPage("監視牆", _wallPage);
            AddPage("遊戲修復", BuildRepairPage());
            // Fills the ticker before any news arrives; LoadHomeAsync feeds it again with the
            // fetched news.
            FeedTicker(null);

            var root = new DockPanel();
            AddDocked(root, BuildHeader(), Dock.Top);
            AddDocked(root, new Border
            {
                Background = AppTheme.BrushInk2,
                BorderBrush = AppTheme.BrushLineSoft,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = _ticker
            }, Dock.Top);
            root.Children.Add(_pageHost);
            Content = root;
            ShowPage(home);

            _pollTimer.Tick += OnPollTick;
            // Network work waits for the first render, so the window is on screen before start-up
            // begins.
            ContentRendered += OnFirstRender;
            // Resizing moves the wall cells, so the thumbnails are placed again.
            SizeChanged += (s, e) => RefreshWall();
            Closing += OnClosing;
        }

        private string LinesPath
        {
            get { return Path.Combine(_clientRoot, LinesFileName); }
        }

        // ---- start-up: update manifest, self-updates, lines ----

        private async void OnFirstRender(object sender, EventArgs e)
        {
            // Unsubscribes so the start-up runs once, even if the content is rendered again.
            ContentRendered -= OnFirstRender;
            // Supervision starts right away and does not wait for start-up to succeed.
            _pollTimer.Start();
            // Both run at the same time on the UI context; WhenAll waits until both have finished.
            await Task.WhenAll(StartUpAsync(), LoadHomeAsync());
        }

        /// <summary>
        /// Fetches the signed update manifest, runs the launcher and Core self-updates (the
        /// launcher exits when one was handed off) and fetches the signed lines. Offline, the
        /// local signed lines.json is used, else the built-in default line.
        /// </summary>
        private async Task StartUpAsync()
        {
            // Stays null on any failure, which selects the local fallback below.
            LineManifest fetched = null;
            try
            {
                _statusText.Text = "正在檢查更新...";
                _manifest = await FetchUpdateManifestAsync();
                // The launcher update is checked before the lines are fetched, so a launcher that
                // is about to be replaced does no more network work.
                if (await SelfUpdateAsync())
                {
                    Application.Current.Shutdown();
                    return;
                }
                fetched = await FetchLinesAsync();
                // The version is shown only after the lines have also arrived; a lines failure
                // lands in the offline branch even though _manifest is already set.
                _statusText.Text = "已連線更新伺服器 · 版本 " + _manifest.Version;
            }
            catch (Exception ex)
            {
                _statusText.Text = "離線模式：使用本機資料";
                ShowError("檢查更新失敗", "連線", ex,
                    "確認網路連線正常，並允許登入器通過防火牆。",
                    "登入器會以本機資料繼續運作，稍後重新開啟登入器即可再次檢查更新。");
            }

            LineManifest known = fetched ?? LoadLocalLines();
            try
            {
                // launch_lines.json is applied on top of the chosen manifest; a failure is
                // reported, and the manifest is still used as loaded up to that point.
                known.LoadLaunchLinesJson(Path.Combine(_clientRoot, "launch_lines.json"));
            }
            catch (Exception ex)
            {
                ShowError("線路設定讀取失敗", "線路", ex,
                    "刪除遊戲目錄下的 launch_lines.json 後重新開啟登入器。",
                    "或到「遊戲修復」頁執行修復。");
            }
            // The server's client limit is applied before the lines go to the monitor and the
            // rows.
            ClientLimit.ApplyServerLimit(known.MaxClients);
            _lines = known;
            _monitor.Lines = known;
            // Rows built before start-up finished receive their line choices only now.
            foreach (AccountRowView row in _rows) row.SetAvailableLines(known.Endpoints.Values);
        }

        private async Task<UpdateManifest> FetchUpdateManifestAsync()
        {
            // Each signed document has its own key domain and size cap; the lines and the file
            // list use theirs.
            SignedDocument signed = await _http.GetSignedAsync(_baseUrl + UpdateManifest.DefaultFileName,
                RsaKeyDomain.Update, UpdateManifest.MaxManifestBytes, null, CancellationToken.None);
            return UpdateManifest.VerifyAndParse(signed.Data, signed.Signature);
        }

        /// <summary>
        /// The signed lines.json from the server; a copy of it and its signature is kept in the
        /// client root for <see cref="LoadLocalLines"/>.
        /// </summary>
        private async Task<LineManifest> FetchLinesAsync()
        {
            SignedDocument signed = await _http.GetSignedAsync(_baseUrl + LinesFileName,
                RsaKeyDomain.Lines, LineManifest.MaxManifestBytes, null, CancellationToken.None);
            LineManifest fetched = LineManifest.ParseAndVerify(signed.Data, signed.Signature);
            // The copy and its signature are written only after ParseAndVerify has returned, so
            // LoadLocalLines can check the same pair again offline.
            File.WriteAllBytes(LinesPath, signed.Data);
            File.WriteAllBytes(LinesPath + ".sig", signed.Signature);
            return fetched;
        }

        private LineManifest LoadLocalLines()
        {
            try
            {
                return LineManifest.LoadAndVerify(LinesPath, LinesPath + ".sig");
            }
            catch (Exception)
            {
                // Any exception from loading or verifying selects the built-in default manifest.
                return LineManifest.FromJson(null);
            }
        }

        /// <summary>
        /// True when an update was handed off and the launcher must exit: first the launcher
        /// itself (swapped by a batch script that starts the new one), then Core and its shim.
        /// </summary>
        private async Task<bool> SelfUpdateAsync()
        {
            string exePath = LauncherSelfCheck.CurrentExePath();
            // RelaunchAfterSwap makes the handoff start the new launcher, which is why the caller
            // can shut this one down.
            var updater = new LauncherSelfUpdater(exePath, new SelfUpdateOptions { RelaunchAfterSwap = true });
            if (updater.Inspect(_manifest).NeedsUpdate)
            {
                _statusText.Text = "正在下載新版登入器...";
                await updater.StageAndVerifyAsync(_manifest, _http, CancellationToken.None);
                _statusText.Text = "正在安裝新版登入器，完成後會自動重新開啟...";
                // The handoff runs on a worker thread so the UI stays responsive while the swap is
                // prepared.
                await Task.Run(() => updater.ExecuteBatchSwapHandoff());
                return true;
            }
            // The backup and script of an earlier swap could not go while the old launcher ran.
            updater.CleanupAfterSwap();
            // Core and its shim are updated only when the launcher itself is current; status
            // callbacks are posted to the UI thread, so they may come from any thread.
            return await CoreCompat.TrySelfUpdateCoreAndShimAsync(_manifest, _http, _baseUrl, exePath, null,
                status => Post(() => _statusText.Text = status), CancellationToken.None);
        }

        /// <summary>
        /// Right before a game starts: the chosen line's WS URL becomes the ws_endpoint line of
        /// user/system.ini, which NetWatch reads back for the ports to watch. Runs on the
        /// monitor's thread. Latin-1 maps every byte to one character, so the other lines keep
        /// the bytes the game wrote, whatever their code page.
        /// </summary>
        private void WriteWsEndpoint(string lineId)
        {
            string iniPath = Path.Combine(_clientRoot, "user", "system.ini");
            Encoding bytesAsIs = Encoding.GetEncoding(28591);
            var iniLines = File.Exists(iniPath) ? File.ReadAllLines(iniPath, bytesAsIs).ToList() : new List<string>();
            // The URL comes from the monitor's lines, not _lines; start-up sets both to the same
            // manifest.
            string entry = "ws_endpoint=" + CoreCompat.GetEffectiveWsUrl(_monitor.Lines, lineId);
            // A key matches regardless of case and of spaces around it, so "  WS_Endpoint = x" is
            // replaced. A line without "=", or one that starts with "=", never matches.
            int at = iniLines.FindIndex(line =>
            {
                int eq = line.IndexOf('=');
                return eq > 0 && string.Equals(line.Substring(0, eq).Trim(), "ws_endpoint", StringComparison.OrdinalIgnoreCase);
            });
            // Only the first matching line is replaced; a missing key is added at the end.
            if (at >= 0) iniLines[at] = entry;
            else iniLines.Add(entry);
            // Creates the user folder on the first launch so that WriteAllLines has a place to
            // write.
            Directory.CreateDirectory(Path.GetDirectoryName(iniPath));
            File.WriteAllLines(iniPath, iniLines, bytesAsIs);
        }

        // ---- supervision ----

        private async void OnPollTick(object sender, EventArgs e)
        {
            if (_polling) return;
            _polling = true;
            try
            {
                // Read on the UI thread so the worker sees one manifest for the whole pass.
                LineManifest lines = _lines;
                // Supervision runs off the UI thread; the refresh after the await runs back on the
                // dispatcher.
                await Task.Run(() => CoreCompat.PollAndSuperviseCompat(_monitor, _clientRoot, lines));
            }
            finally
            {
                // Cleared in finally, so a failed pass does not block every later tick.
                _polling = false;
            }
            RefreshAccounts();
        }

        /// <summary>Rows, wall and keep-awake follow the monitor's entries.</summary>
        private void RefreshAccounts()
        {
            foreach (AccountRowView row in _rows) row.SyncFromMonitorEntry();
            RefreshWall();
            // Keep-awake is requested while at least one game runs and released when none does.
            KeepAwake.Update(_monitor.Entries.Any(entry => entry.IsRunning));
        }

        /// <summary>
        /// Binds each wall cell to its slot's running game, or empties it. Thumbnails are drawn
        /// over the window's content, so they are hidden while another page shows.
        /// </summary>
        private void RefreshWall()
        {
            // The handle is zero until the window has a native window; the cells receive it as it
            // is.
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            // A minimized window counts as hiding the wall, so no thumbnails are shown for it.
            bool wallVisible = _pageHost.Child == _wallPage && WindowState != WindowState.Minimized;
            for (int i = 0; i < _wallCells.Count; i++)
            {
                // Cell i shows entry i, since both were built from the same entry count.
                AccountProcessEntry entry = _monitor.Entries[i];
                DwmThumbnailSlotView cell = _wallCells[i];
                if (entry.IsRunning)
                    cell.BindProcess(this, hwnd, wallVisible, entry.Slot.Username, entry.StatusText, entry.LineId, entry.ProcessId);
                else
                    cell.BindEmpty();
                // Runs for every cell, running or empty, so unbinding reaches the thumbnail in the
                // same pass.
                cell.UpdateThumbnail(hwnd);
            }
        }

        /// <summary>Saves the row's fields, then starts the game off the UI thread (line probes block).</summary>
        private async void LaunchSlot(int slot)
        {
            try
            {
                // Runs on the UI thread before the worker starts, so a failure here skips the
                // launch and goes straight to the error dialog.
                _rows[slot].PushToSlot(_vault);
                await Task.Run(() => _monitor.Launch(slot, _clientRoot));
            }
            catch (Exception ex)
            {
                ShowError("無法啟動遊戲", "多開管理", ex,
                    "確認遊戲目錄可以寫入，必要時以系統管理員身分執行登入器。",
                    "到「遊戲修復」頁修復遊戲後再試。");
            }
            // Refreshes after success or failure alike, so the rows show the monitor's real state.
            RefreshAccounts();
        }

        /// <summary>Stops the slot's game; off the UI thread, since a launch may hold the monitor.</summary>
        private async void StopSlot(int slot)
        {
            try
            {
                await Task.Run(() => _monitor.Stop(slot));
            }
            catch (Exception ex)
            {
                ShowError("無法停止遊戲", "多開管理", ex,
                    "直接關閉該遊戲視窗。",
                    "若遊戲沒有回應，請用工作管理員結束它。");
            }
            RefreshAccounts();
        }

        private void FocusSlot(int slot)
        {
            int pid = _monitor.Entries[slot].ProcessId;
            // A pid of zero or less means no game in this slot, so nothing is focused.
            if (pid > 0) GameWindowHelper.Focus(GameWindowHelper.FindMain(pid, true));
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Stopping the timer first keeps a new tick from starting while the window closes.
            _pollTimer.Stop();
            try
            {
                // A save error is shown, but closing is never cancelled, because e.Cancel is left
                // unchanged.
                _vault.Save();
            }
            catch (Exception ex)
            {
                ShowError("帳號設定儲存失敗", "帳號管理", ex,
                    "確認遊戲目錄下的 .launcher 資料夾可以寫入。",
                    "下次開啟登入器後請重新確認帳號設定。");
            }
        }

        // ---- home: official site, news, promo, what's new ----

        private async Task LoadHomeAsync()
        {
            try
            {
                // What's new uses only local data and runs before the network fetch, so it appears
                // even when the fetch fails.
                ShowWhatsNewIfNeeded();
                OfficialSiteSnapshot snapshot = await OfficialSiteService.FetchSnapshotAsync();
                _onlineText.Text = snapshot.OnlinePlayersText;
                _levelCapText.Text = snapshot.LevelCapText;
                _serverStatusText.Text = snapshot.ServerStatusText;
                // Green for a normal server and red otherwise, whatever the status text says.
                _serverStatusText.Foreground = snapshot.ServerIsNormal ? AppTheme.BrushGreen : AppTheme.BrushRed;
                _statusUpdatedText.Text = string.IsNullOrEmpty(snapshot.StatusUpdatedAt) ? "" : "更新於 " + snapshot.StatusUpdatedAt;
                FeedTicker(snapshot.News);
                ShowNews(snapshot.News);
                // The promo is awaited last; its failure reaches the same error dialog after the
                // stats and news are already shown.
                await ShowPromoAsync(snapshot.PromoVideo);
            }
            catch (Exception ex)
            {
                ShowError("首頁資訊讀取失敗", "官網資訊", ex,
                    "確認網路連線正常後重新開啟登入器。",
                    "也可以直接前往官網查看最新公告。");
            }
        }

        private void FeedTicker(IEnumerable<NewsItem> news)
        {
            _ticker.SetText(NewsAndReleaseNotesService.FormatMarqueeTickerString(
                NewsAndReleaseNotesService.GetMarqueeTickerItems(news)));
        }

        private void ShowNews(IEnumerable<NewsItem> news)
        {
            // Cleared first, so a second call replaces the list instead of adding to it.
            _newsList.Children.Clear();
            foreach (NewsItem item in news)
            {
                var line = new DockPanel();
                // FromHex is given the muted brush as its fallback colour for the category badge.
                Border badge = AppTheme.CreateBadge(item.Category, AppTheme.FromHex(item.TagColor, AppTheme.BrushMuted2), AppTheme.BrushInk, 10.5);
                badge.Margin = new Thickness(0, 0, 8, 0);
                AddDocked(line, badge, Dock.Left);
                AddDocked(line, MakeText(item.Date, 11, AppTheme.BrushMuted2), Dock.Right);
                line.Children.Add(MakeText(item.Title, 12.5, AppTheme.BrushText));

                Button open = AppTheme.CreateGhostButton(null, 12.5);
                open.Content = line;
                open.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                open.Padding = new Thickness(8, 6, 8, 6);
                open.Margin = new Thickness(0, 0, 0, 4);
                // Empty content gives no tooltip at all rather than an empty one.
                open.ToolTip = string.IsNullOrEmpty(item.Content) ? null : item.Content;
                // Copied to a local, so each button's handler opens its own item's link.
                string url = item.Url;
                open.Click += (s, e) => OpenInBrowser(url);
                _newsList.Children.Add(open);
            }
        }

        /// <summary>Opens an https news link in the default browser; other links are ignored.</summary>
        private void OpenInBrowser(string url)
        {
            if (string.IsNullOrEmpty(url) || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                // UseShellExecute passes the URL to the shell, which opens it in the default
                // browser instead of running it as a program.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowError("無法開啟網頁", "官網資訊", ex, "請手動開啟瀏覽器前往官網。");
            }
        }

        /// <summary>Poster and video are cached on disk first and shown from there.</summary>
        private async Task ShowPromoAsync(PromoVideoInfo promo)
        {
            if (promo == null) return;
            _promoTitle.Text = promo.Title;
            // A null path skips the poster and leaves the image as it was.
            string posterPath = promo.HasPoster ? await OfficialSiteService.EnsureMediaCachedAsync(promo.PosterUrl) : null;
            if (posterPath != null)
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(posterPath, UriKind.Absolute);
                // OnLoad reads the whole file at EndInit, so the cached file is not kept open.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                // Freezing makes the bitmap immutable, so it can be used across threads.
                image.Freeze();
                _poster.Source = image;
            }
            string videoPath = promo.HasVideo ? await OfficialSiteService.EnsureMediaCachedAsync(promo.VideoUrl) : null;
            if (videoPath != null)
            {
                _video.Source = new Uri(videoPath, UriKind.Absolute);
                // When the element is not loaded yet, its Loaded handler starts playback instead.
                if (_video.IsLoaded) _video.Play();
            }
        }

        /// <summary>
        /// Shows the release notes once per launcher version; the last version shown is kept in
        /// .launcher/whatsnew.txt.
        /// </summary>
        private void ShowWhatsNewIfNeeded()
        {
            string path = Path.Combine(_clientRoot, AccountVault.DirectoryName, "whatsnew.txt");
            // Trimmed, so a trailing newline in the marker does not change the compared version.
            string lastShown = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8).Trim() : null;
            if (!NewsAndReleaseNotesService.ShouldShowWhatsNew(lastShown)) return;

            foreach (ReleaseNoteEntry note in NewsAndReleaseNotesService.GetDefaultReleaseNotes())
            {
                TextBlock version = MakeText("v" + note.Version + " · " + note.Date, 11, AppTheme.BrushMuted2);
                version.Margin = new Thickness(0, 6, 0, 0);
                _whatsNewList.Children.Add(version);
                _whatsNewList.Children.Add(MakeText(note.Title, 13, AppTheme.BrushBrassHi, true));
                foreach (string highlight in note.Highlights)
                    _whatsNewList.Children.Add(MakeText("• " + highlight, 12, AppTheme.BrushText));
            }
            _whatsNewCard.Visibility = Visibility.Visible;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The marker is written when the card is shown, not when it is dismissed, so the notes
            // appear once even if the user never clicks the dismiss button.
            File.WriteAllText(path, NewsAndReleaseNotesService.CurrentLauncherVersion, new UTF8Encoding(false));
        }

        // ---- repairs ----

        /// <summary>
        /// Repairs the client against the update manifest (fetched now if the start-up could not),
        /// checked at the end against the signed scripts/client.files of the manifest's version,
        /// fetched from the update server.
        /// </summary>
        private async void OnRepair(object sender, RoutedEventArgs e)
        {
            // Disabled for the whole run, so a second repair cannot start while one is running.
            _repairButton.IsEnabled = false;
            _repairProgress.Value = 0;
            try
            {
                _repairStatus.Text = "正在取得更新清單...";
                // A manifest fetched here is kept for later repairs as well.
                if (_manifest == null) _manifest = await FetchUpdateManifestAsync();
                // Copied to a local, so the worker lambda uses this manifest.
                UpdateManifest manifest = _manifest;
                SignedDocument list = await _http.GetSignedAsync(_baseUrl + ClientFilesManifest.DefaultRelativePath,
                    RsaKeyDomain.FileList, ClientFilesManifest.MaxListBytes, null, CancellationToken.None);
                // The file list is checked with the FileList key before the healer receives it.
                ClientFilesManifest clientFiles = ClientFilesManifest.VerifyAndParse(list.Data, list.Signature);
                var healer = new UpdateSelfHealer(new UpdateWorkspace(_clientRoot));
                _repairStatus.Text = "正在檢查遊戲檔案...";
                // HealAsync is started from a worker thread; each progress report is posted to the
                // UI thread for ShowHealProgress.
                UpdateSelfHealRunReport report = await Task.Run(() => healer.HealAsync(manifest, null, _http,
                    clientFiles, progress => Post(() => ShowHealProgress(progress)), CancellationToken.None));
                // Set to 100 at the end, whatever the last progress report showed.
                _repairProgress.Value = 100;
                _repairStatus.Text = string.Format(CultureInfo.InvariantCulture,
                    "修復完成：檢查 {0} 個檔案，修復 {1} 個，下載 {2}。",
                    report.Scan.TotalManifestFiles, report.HealedFileCount, UpdateSizes.Human(report.NetworkDownloadedBytes));
            }
            catch (Exception ex)
            {
                _repairStatus.Text = "修復未完成。";
                ShowError("遊戲修復失敗", "遊戲修復", ex,
                    "先關閉所有遊戲視窗，確認網路連線正常與磁碟空間足夠。",
                    "再按一次「開始修復」，已下載的部分會接續下載。");
            }
            finally
            {
                // Files may have changed even when the run failed part-way.
                ClientProtection.Invalidate(_clientRoot);
                // Re-enabled in finally, so a failed run still allows another try.
                _repairButton.IsEnabled = true;
            }
        }

        private void ShowHealProgress(UpdateHealProgress progress)
        {
            // The download phase counts bytes and any other phase counts files. For example, 30 of
            // 120 MB downloaded gives 25, and 10 of 40 files repaired also gives 25.
            bool download = progress.Phase == "download";
            double done = download ? progress.CompletedDownloadBytes : progress.ExtractedFiles;
            double total = download ? progress.TotalDownloadBytes : progress.TotalFilesToRepair;
            // A zero total shows 0 instead of dividing by zero.
            _repairProgress.Value = total > 0 ? 100.0 * done / total : 0;
            // The speed is cast to long, so any fraction of a byte per second is dropped before
            // formatting.
            _repairStatus.Text = download
                ? string.Format(CultureInfo.InvariantCulture, "下載修復檔 {0}/{1}：{2} / {3}（{4}/s）",
                    progress.CurrentPartIndex, progress.TotalParts, UpdateSizes.Human(progress.CompletedDownloadBytes),
                    UpdateSizes.Human(progress.TotalDownloadBytes), UpdateSizes.Human((long)progress.BytesPerSecond))
                : string.Format(CultureInfo.InvariantCulture, "修復檔案 {0}/{1}：{2}",
                    progress.ExtractedFiles, progress.TotalFilesToRepair, progress.CurrentFile);
        }

        /// <summary>
        /// Installs the Traditional Chinese fonts (elevated DISM) and then sets the zh-TW system
        /// locale; the font install goes first, so the restart the locale needs cannot cut it off.
        /// </summary>
        private async void OnLocaleFix(object sender, RoutedEventArgs e)
        {
            _localeButton.IsEnabled = false;
            try
            {
                if (LocaleFix.NeedsFont)
                {
                    _localeStatus.Text = "正在安裝繁體中文字型，請在系統提示中允許...";
                    // dism.exe is taken from the system directory and started with the runas verb,
                    // so Windows asks the user for elevation.
                    var dismStart = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "dism.exe"),
                        LocaleFix.BuildDismFontCommand())
                    {
                        Verb = "runas",
                        UseShellExecute = true
                    };
                    // Process.Start returns null when no new process was started; then there is
                    // nothing to wait for.
                    using (Process dism = Process.Start(dismStart))
                    {
                        // The wait runs on a worker, so the window stays responsive while DISM
                        // works.
                        if (dism != null) await Task.Run(() => dism.WaitForExit());
                    }
                }
                if (LocaleFix.NeedsLocale)
                {
                    _localeStatus.Text = "正在套用繁體中文系統語系...";
                    string staging = Path.Combine(_clientRoot, AccountVault.DirectoryName, "locale");
                    // ApplyLocale returns null on success or a message, which is raised as an
                    // exception so it reaches the shared error dialog.
                    string failure = await Task.Run(() => LocaleFix.ApplyLocale(staging));
                    if (failure != null) throw new InvalidOperationException(failure);
                    // The reboot is scheduled only if the user answers Yes.
                    if (MessageBox.Show(this, "已套用繁體中文系統語系，重新開機後才會生效。\n要在 30 秒後重新開機嗎？",
                            "語系修復", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        LocaleFix.ScheduleReboot();
                }
            }
            catch (Exception ex)
            {
                ShowError("語系修復失敗", "語系修復", ex,
                    "在系統提示出現時選擇「是」允許修復。",
                    "或到 Windows 設定 > 時間與語言，手動加入繁體中文並設定非 Unicode 程式的語言為中文（繁體，台灣）。");
            }
            finally
            {
                // Refreshed in finally, so the status shows the state after the attempt, whether
                // it succeeded or not.
                _localeStatus.Text = DescribeLocale();
                _localeButton.IsEnabled = true;
            }
        }

        private static string DescribeLocale()
        {
            // NeedsFix covers both checks; when it is false one all-clear line is shown, otherwise
            // the code page and the font are reported separately.
            if (!LocaleFix.NeedsFix) return "系統語系與繁體中文字型皆正常，無需修復。";
            return string.Format(CultureInfo.InvariantCulture, "系統字碼頁：{0}（{1}）　繁體中文字型：{2}",
                LocaleFix.CodePage, LocaleFix.NeedsLocale ? "需改為 950 繁體中文" : "正常",
                LocaleFix.NeedsFont ? "未安裝" : "已安裝");
        }

        // ---- page construction ----

        private UIElement BuildHeader()
        {
            var header = new DockPanel { Background = AppTheme.BrushInk2 };
            TextBlock brand = MakeText("不朽海盜王", 20, AppTheme.BrushBrassHi, true);
            brand.Margin = new Thickness(16, 10, 24, 10);
            AddDocked(header, brand, Dock.Left);
            _statusText.VerticalAlignment = VerticalAlignment.Center;
            _statusText.Margin = new Thickness(16, 0, 16, 0);
            AddDocked(header, _statusText, Dock.Right);
            // Added last and not docked, so the nav fills the space between the brand and the
            // status text.
            header.Children.Add(_nav);
            return header;
        }

        private UIElement BuildHomePage()
        {
            var stats = new UniformGrid { Columns = 3 };
            stats.Children.Add(SectionCard("線上人數", _onlineText));
            stats.Children.Add(SectionCard("等級上限", _levelCapText));
            stats.Children.Add(SectionCard("伺服器狀態", Stack(_serverStatusText, _statusUpdatedText)));

            // Playback follows the element's presence in the tree: switching pages unloads the
            // home page, which pauses the video, and coming back plays it again.
            _video.Loaded += (s, e) => _video.Play();
            _video.Unloaded += (s, e) => _video.Pause();
            // Loops the video by rewinding to zero and playing again.
            _video.MediaEnded += (s, e) =>
            {
                _video.Position = TimeSpan.Zero;
                _video.Play();
            };
            // The poster stays when the video cannot be played.
            _video.MediaFailed += (s, e) => _video.Visibility = Visibility.Collapsed;
            var media = new Grid { Height = 230 };
            media.Children.Add(_poster);
            // Added after the poster in the same cell, so the video draws over it.
            media.Children.Add(_video);

            Button dismiss = AppTheme.CreateGhostButton("知道了", 12);
            dismiss.HorizontalAlignment = HorizontalAlignment.Right;
            dismiss.Margin = new Thickness(0, 8, 0, 0);
            var whatsNew = new DockPanel();
            AddDocked(whatsNew, dismiss, Dock.Bottom);
            whatsNew.Children.Add(Scroll(_whatsNewList));
            _whatsNewCard = SectionCard("更新內容", whatsNew);
            // Hidden until ShowWhatsNewIfNeeded decides to show it.
            _whatsNewCard.Visibility = Visibility.Collapsed;
            dismiss.Click += (s, e) => _whatsNewCard.Visibility = Visibility.Collapsed;

            var side = new DockPanel { Width = 460 };
            AddDocked(side, SectionCard("官方宣傳影片", Stack(media, _promoTitle)), Dock.Top);
            side.Children.Add(_whatsNewCard);

            var page = new DockPanel();
            AddDocked(page, stats, Dock.Top);
            // Docked before the news card is added, so the news fills the remaining space.
            AddDocked(page, side, Dock.Right);
            page.Children.Add(SectionCard("最新公告", Scroll(_newsList)));
            return page;
        }

        private UIElement BuildAccountsPage()
        {
            var list = new StackPanel();
            for (int i = 0; i < _monitor.Entries.Count; i++)
            {
                // Copied on each pass, so every callback captures its own slot number.
                int slot = i;
                // Rows are built from the monitor entries, so row i and entry i are the same slot.
                var row = new AccountRowView(slot, _monitor.Entries[slot],
                    () => LaunchSlot(slot), () => StopSlot(slot), () => FocusSlot(slot));
                _rows.Add(row);
                list.Children.Add(row.RootElement);
            }
            TextBlock hint = MakeText("每個槽位保存一組帳號（密碼以 DPAPI 加密存於本機），啟動時自動選擇最佳線路；勾選自動重連可在斷線或閃退後自動重新登入。",
                12, AppTheme.BrushMuted);
            hint.Margin = new Thickness(0, 0, 0, 8);
            var panel = new DockPanel();
            AddDocked(panel, hint, Dock.Top);
            panel.Children.Add(Scroll(list));
            return SectionCard("帳號管理", panel);
        }

        private UIElement BuildWallPage()
        {
            // A fixed grid of two rows of five cells, filled in slot order.
            var grid = new UniformGrid { Rows = 2, Columns = 5 };
            for (int i = 0; i < _monitor.Entries.Count; i++)
            {
                // Each cell is given its slot index.
                var cell = new DwmThumbnailSlotView(i);
                _wallCells.Add(cell);
                grid.Children.Add(cell.RootElement);
            }
            return SectionCard("監視牆（點擊畫面切換到該遊戲）", grid);
        }

        private UIElement BuildRepairPage()
        {
            _repairButton.Click += OnRepair;
            _localeButton.Click += OnLocaleFix;
            // The locale state is read once when the page is built; OnLocaleFix reads it again
            // after each attempt.
            _localeStatus.Text = DescribeLocale();
            _localeStatus.Margin = new Thickness(0, 8, 0, 0);
            return Stack(
                SectionCard("遊戲修復", Stack(
                    MakeText("檢查全部遊戲檔案，下載並修復缺少或損毀的檔案。修復前請先關閉所有遊戲。", 12.5, AppTheme.BrushMuted),
                    _repairProgress, _repairStatus, _repairButton)),
                SectionCard("語系修復", Stack(
                    MakeText("遊戲需要繁體中文（字碼頁 950）系統語系與繁體中文字型，缺少時遊戲文字會變成亂碼。", 12.5, AppTheme.BrushMuted),
                    _localeStatus, _localeButton)));
        }

        private void AddPage(string title, UIElement page)
        {
            Button tab = AppTheme.CreateGhostButton(title, 13);
            // The Tag holds the tab's page, which ShowPage compares against to highlight the
            // active tab.
            tab.Tag = page;
            tab.Margin = new Thickness(0, 0, 6, 0);
            tab.Click += (s, e) => ShowPage(page);
            _nav.Children.Add(tab);
        }

        private void ShowPage(UIElement page)
        {
            _pageHost.Child = page;
            // Every child of _nav is a tab button added by AddPage, so the cast holds.
            foreach (Button tab in _nav.Children)
                tab.Foreground = tab.Tag == page ? AppTheme.BrushBrassHi : AppTheme.BrushText;
            // After layout, so the wall's thumbnails are placed on its cells or hidden.
            Dispatcher.BeginInvoke(new Action(RefreshWall), DispatcherPriority.Loaded);
        }

        // ---- helpers ----

        private void ShowError(string title, string category, Exception error, params string[] steps)
        {
            // Modal and owned by this window, so the caller waits until the dialog is closed.
            new FriendlyErrorWindow(FriendlyCard.FromException(title, category, error, steps)) { Owner = this }.ShowDialog();
        }

        /// <summary>Runs <paramref name="action"/> on the UI thread, for callbacks from worker threads.</summary>
        private void Post(Action action)
        {
            // BeginInvoke queues the action without waiting, so the worker thread carries on at
            // once.
            Dispatcher.BeginInvoke(action);
        }

        private static void AddDocked(DockPanel panel, UIElement child, Dock dock)
        {
            DockPanel.SetDock(child, dock);
            panel.Children.Add(child);
        }

        /// <summary>
        /// All text wraps and is centered vertically, so labels fit narrow cards.
        /// </summary>
        private static TextBlock MakeText(string text, double fontSize, Brush foreground, bool bold = false)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                Foreground = foreground,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        private static StackPanel Stack(params UIElement[] children)
        {
            var stack = new StackPanel();
            foreach (UIElement child in children) stack.Children.Add(child);
            return stack;
        }

        /// <summary>The main button of a repair section, under its status text.</summary>
        private static Button ActionButton(string text)
        {
            Button button = AppTheme.CreatePrimaryButton(text, 13);
            button.HorizontalAlignment = HorizontalAlignment.Left;
            button.Margin = new Thickness(0, 10, 0, 0);
            return button;
        }

        private static ScrollViewer Scroll(UIElement content)
        {
            return new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// <summary>A titled card: the surface panel every section of the pages sits in.</summary>
        private static Border SectionCard(string title, UIElement content)
        {
            var panel = new DockPanel();
            TextBlock heading = MakeText(title, 14, AppTheme.BrushBrassHi, true);
            heading.Margin = new Thickness(0, 0, 0, 8);
            AddDocked(panel, heading, Dock.Top);
            panel.Children.Add(content);
            return new Border
            {
                Background = AppTheme.BrushSurface,
                BorderBrush = AppTheme.BrushLineSoft,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12),
                Margin = new Thickness(6),
                Child = panel
            };
        }
    }
}
