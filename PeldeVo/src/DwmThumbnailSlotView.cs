/*
 * Builds one preview card for a game client: a header with title and line text, a host Border over
 * which a DWM thumbnail of the game window is drawn, and a footer with status and a focus button.
 * BindProcess takes the owning window, its handle and a process id, finds that process's main
 * window through GameWindowHelper.FindMain, registers a DwmThumb from the owner handle to the game
 * window, and places it over the host in device pixels. The bound pid, game window handle and
 * thumbnail are kept between calls, so repeated calls reuse the thumbnail until the pid or window
 * changes. BindEmpty resets the card, and clicking the host or the button brings the game window
 * forward.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PeldeVo.Core;

namespace PeldeVo
{
    /// <summary>
    /// DWM 預覽格位視圖，每個格位擁有自己的 UI 構件樹。
    /// </summary>
    public sealed class DwmThumbnailSlotView
    {
        private TextBlock _titleText;
        private TextBlock _lineText;
        private TextBlock _statusText;
        private TextBlock _placeholder;
        private DwmThumb _dwmThumb;

        /// <summary>
        /// Record which process and window the current _dwmThumb was made for; zero means nothing
        /// is bound.
        /// </summary>
        private int _boundPid;
        private IntPtr _boundGameHwnd;

        public int SlotIndex { get; private set; }
        public Border RootElement { get; private set; }
        public Border ThumbnailHost { get; private set; }
        public DwmThumb Thumb => _dwmThumb;

        /// <summary>
        /// 允許外部推送已存在的 DWM 預覽控制項。
        /// </summary>
        public void AttachThumb(DwmThumb thumb)
        {
            // Only replaces the thumbnail reference; the bound pid and window handle are left as
            // they were.
            _dwmThumb = thumb;
        }

        public DwmThumbnailSlotView(int slotIndex)
        {
            SlotIndex = slotIndex;
            BuildUI();
        }

        private void BuildUI()
        {
            RootElement = new Border
            {
                Background = AppTheme.BrushSurface,
                BorderBrush = AppTheme.BrushLineSoft,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(4),
                Padding = new Thickness(6)
            };

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(24) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(24) });

            // 標題列
            var headerGrid = new Grid();
            // SlotIndex is zero-based here, so slot 0 is titled 視窗 #1.
            _titleText = new TextBlock
            {
                Text = $"視窗 #{SlotIndex + 1}",
                Foreground = AppTheme.BrushBrassHi,
                FontSize = 11.5,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            headerGrid.Children.Add(_titleText);

            _lineText = new TextBlock
            {
                Text = "--",
                Foreground = AppTheme.BrushMuted2,
                FontSize = 10.5,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            headerGrid.Children.Add(_lineText);
            Grid.SetRow(headerGrid, 0);
            grid.Children.Add(headerGrid);

            // 預覽區宿主
            ThumbnailHost = new Border
            {
                Background = AppTheme.BrushInk,
                BorderBrush = AppTheme.BrushLine,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 3, 0, 3),
                Cursor = Cursors.Hand
            };
            
            // Clicking anywhere on the preview area focuses the game window, the same as the 切換
            // button.
            ThumbnailHost.MouseLeftButtonDown += (s, e) => FocusClientWindow();

            var placeholderGrid = new Grid();
            _placeholder = new TextBlock
            {
                Text = "等待遊戲啟動...",
                Foreground = AppTheme.BrushMuted2,
                FontSize = 11,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            placeholderGrid.Children.Add(_placeholder);
            // The thumbnail is not a WPF element, so the host always keeps this placeholder as its
            // child and BindProcess only toggles its visibility.
            ThumbnailHost.Child = placeholderGrid;

            Grid.SetRow(ThumbnailHost, 1);
            grid.Children.Add(ThumbnailHost);

            // 底部狀態與操作
            var footerGrid = new Grid();
            _statusText = new TextBlock
            {
                Text = "○ 未啟動",
                Foreground = AppTheme.BrushMuted2,
                FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            footerGrid.Children.Add(_statusText);

            var focusBtn = AppTheme.CreateGhostButton("切換", 10);
            focusBtn.Padding = new Thickness(6, 1, 6, 1);
            focusBtn.HorizontalAlignment = HorizontalAlignment.Right;
            focusBtn.Click += (s, e) => FocusClientWindow();
            footerGrid.Children.Add(focusBtn);

            Grid.SetRow(footerGrid, 2);
            grid.Children.Add(footerGrid);

            RootElement.Child = grid;
        }

        public void DisposeThumb()
        {
            if (_dwmThumb != null)
            {
                _dwmThumb.Dispose();
                _dwmThumb = null;
            }
            // Clearing the pid and handle makes the next BindProcess treat its process as new and
            // look up its window again.
            _boundGameHwnd = IntPtr.Zero;
            _boundPid = 0;
        }

        public void BindEmpty()
        {
            DisposeThumb();
            _titleText.Text = $"視窗 #{SlotIndex + 1}";
            _lineText.Text = "--";
            _lineText.Foreground = AppTheme.BrushMuted2;
            _statusText.Text = "○ 未啟動";
            _statusText.Foreground = AppTheme.BrushMuted2;
            _placeholder.Text = "等待遊戲啟動...";
            _placeholder.Visibility = Visibility.Visible;
        }

        public void BindProcess(Window parentWin, IntPtr destHwnd, bool wallVisible, string name, string stateText, string lineText, int pid)
        {
            // An empty name falls back to the pid, such as PID 4312; null lineText and stateText
            // fall back to 主線路 and 運行中.
            _titleText.Text = string.IsNullOrEmpty(name) ? "PID " + pid : name;
            _lineText.Text = lineText ?? "主線路";
            _lineText.Foreground = AppTheme.BrushGreen;
            _statusText.Text = "● " + (stateText ?? "運行中");
            _statusText.Foreground = AppTheme.BrushGreen;

            // A different pid discards the thumbnail and handle from the previous process.
            if (_boundPid != pid)
            {
                DisposeThumb();
                _boundPid = pid;
            }

            // Re-checks the process's main window on each call; if it changed or vanished
            // (FindMain returns zero), the old thumbnail has the wrong source and is dropped.
            if (_boundGameHwnd == IntPtr.Zero || !_boundGameHwnd.Equals(GameWindowHelper.FindMain(pid)))
            {
                IntPtr src = GameWindowHelper.FindMain(pid);
                if (src != _boundGameHwnd)
                {
                    _dwmThumb?.Dispose();
                    _dwmThumb = null;
                    _boundGameHwnd = src;
                }
            }

            // A thumbnail is registered only once both windows are known; one that reports not Ok
            // is not kept, so the next call tries again.
            if (_boundGameHwnd != IntPtr.Zero && destHwnd != IntPtr.Zero && _dwmThumb == null)
            {
                var t = new DwmThumb(destHwnd, _boundGameHwnd);
                if (t.Ok) _dwmThumb = t;
            }

            if (_dwmThumb != null && _dwmThumb.Ok)
            {
                // The thumbnail is hidden rather than disposed when the wall is not visible or the
                // host is under 8 DIP wide or high, such as before layout when ActualWidth is 0.
                if (!wallVisible || ThumbnailHost.ActualWidth < 8 || ThumbnailHost.ActualHeight < 8)
                {
                    _dwmThumb.Place(0, 0, 0, 0, false);
                }
                else
                {
                    // Any exception in the coordinate conversion, for example when the host is not
                    // inside parentWin, is swallowed and falls through to the placeholder below.
                    try
                    {
                        var presentationSource = PresentationSource.FromVisual(parentWin);
                        if (presentationSource?.CompositionTarget != null)
                        {
                            Matrix m = presentationSource.CompositionTarget.TransformToDevice;
                            // The host rectangle is inset by 1 DIP so its border stays visible,
                            // mapped into parent-window coordinates, then into device pixels
                            // through the composition target's transform.
                            Rect local = new Rect(1, 1, Math.Max(4, ThumbnailHost.ActualWidth - 2), Math.Max(4, ThumbnailHost.ActualHeight - 2));
                            Rect inParent = ThumbnailHost.TransformToAncestor(parentWin).TransformBounds(local);
                            Point tl = m.Transform(inParent.TopLeft);
                            Point br = m.Transform(inParent.BottomRight);
                            // Ceiling on the top-left and Floor on the bottom-right keep the
                            // thumbnail inside the host: at 150% scaling a host at (10,20) sized
                            // 200x100 gives device corners (16.5,31.5) and (313.5,178.5), so L=17,
                            // T=32, w=296, h=146.
                            int L = (int)Math.Ceiling(tl.X), T = (int)Math.Ceiling(tl.Y);
                            int w = Math.Max(4, (int)Math.Floor(br.X) - L), h = Math.Max(4, (int)Math.Floor(br.Y) - T);
                            _dwmThumb.Place(L, T, w, h, visible: true);
                            _placeholder.Visibility = Visibility.Collapsed;
                            // Returning here skips the placeholder reset below.
                            return;
                        }
                    }
                    catch { }
                }
            }

            // Reached whenever no thumbnail is on screen: 遊戲視窗載入中 while no game window has been
            // found, otherwise a hint that the window exists but is not being previewed.
            _placeholder.Text = _boundGameHwnd == IntPtr.Zero ? "遊戲視窗載入中..." : "🎮 點擊預覽遊戲畫面";
            _placeholder.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Only drops a thumbnail that reports it is no longer valid; it never creates or moves
        /// one.
        /// </summary>
        public void UpdateThumbnail(IntPtr destHwnd)
        {
            if (_dwmThumb != null && !_dwmThumb.Ok)
            {
                // 縮圖失效時釋放，待下次綁定時重新註冊
                _dwmThumb.Dispose();
                _dwmThumb = null;
            }
        }

        /// <summary>
        /// Tries the bound window first, then a fresh lookup by pid that also accepts hidden
        /// windows, and last the thumbnail's own source window; with none of these the click does
        /// nothing.
        /// </summary>
        private void FocusClientWindow()
        {
            if (_boundGameHwnd != IntPtr.Zero)
            {
                GameWindowHelper.Focus(_boundGameHwnd);
                return;
            }
            if (_boundPid > 0)
            {
                IntPtr h = GameWindowHelper.FindMain(_boundPid, includeHidden: true);
                if (h != IntPtr.Zero) GameWindowHelper.Focus(h);
                return;
            }
            if (_dwmThumb != null && _dwmThumb.Ok)
            {
                _dwmThumb.FocusSourceWindow();
            }
        }
    }
}
