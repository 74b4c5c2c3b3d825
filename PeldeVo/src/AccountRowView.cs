/*
 * Builds one account row as a WPF Border holding an eight-column Grid: slot label, username,
 * password, character choice, line choice, auto-relogin checkbox, status badge and three action
 * buttons. Initial values come from the optional AccountProcessEntry's Slot, and without an entry
 * the row starts blank with auto-relogin on. Edits stay in the controls until PushToSlot copies
 * them into an AccountVault, except the checkbox, which writes Slot.AutoRelogin as soon as it
 * changes. SetAvailableLines refills the line list, and SyncFromMonitorEntry recolours the badge
 * from the entry's process state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PeldeVo.Core;

namespace PeldeVo
{
    /// <summary>
    /// 帳號列視圖對象。
    /// </summary>
    public sealed class AccountRowView
    {
        /// <summary>
        /// May be null; every method here that touches it checks for null first, so a row can exist
        /// without a backing entry.
        /// </summary>
        private readonly AccountProcessEntry _entry;
        /// <summary>
        /// Callbacks run by the 啟動, 停止 and 切換 buttons; any of them may be null, in which case its
        /// button does nothing.
        /// </summary>
        private readonly Action _onLaunch;
        private readonly Action _onStop;
        private readonly Action _onFocus;

        /// <summary>
        /// Created once in BuildUI and later read by PushToSlot and SyncFromMonitorEntry; they are
        /// never replaced after construction.
        /// </summary>
        private TextBlock _stateBadge;
        private TextBox _userBox;
        private PasswordBox _pwdBox;
        private ComboBox _charCombo;
        private ComboBox _lineCombo;
        private CheckBox _autoReloginChk;

        /// <summary>
        /// Passed unchanged to AccountVault.UpdateSlot and shown as-is in the label, so slot 0
        /// reads 槽位 0.
        /// </summary>
        public int SlotIndex { get; private set; }
        public Border RootElement { get; private set; }

        public AccountRowView(
            int slotIndex,
            AccountProcessEntry entry = null,
            Action onLaunch = null,
            Action onStop = null,
            Action onFocus = null)
        {
            SlotIndex = slotIndex;
            _entry = entry;
            _onLaunch = onLaunch;
            _onStop = onStop;
            _onFocus = onFocus;

            // All controls exist once the constructor returns, which SetState depends on because
            // it does not null-check _stateBadge.
            BuildUI();
        }

        private void BuildUI()
        {
            RootElement = new Border
            {
                Background = AppTheme.BrushSurface,
                BorderBrush = AppTheme.BrushLineSoft,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 2, 0, 2)
            };

            var grid = new Grid();
            // Seven fixed widths (56+145+125+116+160+90+115 = 807 DIP) put each row's controls at
            // the same offsets; the final star column takes whatever width is left for the
            // right-aligned buttons.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(145) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(125) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(116) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(115) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var tbSlot = new TextBlock
            {
                Text = $"槽位 {SlotIndex}",
                Foreground = AppTheme.BrushBrassHi,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(tbSlot, 0);
            grid.Children.Add(tbSlot);

            // Without an entry both strings are empty, which makes the badge start as 未設定.
            string user = _entry?.Slot.Username ?? "";
            string pwd = _entry?.Slot.GetPassword(null) ?? "";
            // Only 0, 1 and 2 are accepted because the character combo has exactly three items; a
            // stored -1 or 5 falls back to 0, the first character.
            int charIdx = _entry != null && _entry.Slot.AutoLoginCharacterIndex >= 0 && _entry.Slot.AutoLoginCharacterIndex <= 2
                ? _entry.Slot.AutoLoginCharacterIndex
                : 0;

            _userBox = new TextBox
            {
                Text = user,
                ToolTip = "輸入遊戲登入帳號",
                Background = AppTheme.BrushInk2,
                Foreground = AppTheme.BrushText,
                BorderBrush = AppTheme.BrushLine,
                Height = 26,
                FontSize = 12,
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(_userBox, 1);
            grid.Children.Add(_userBox);

            _pwdBox = new PasswordBox
            {
                Password = pwd,
                Background = AppTheme.BrushInk2,
                Foreground = AppTheme.BrushText,
                BorderBrush = AppTheme.BrushLine,
                Height = 26,
                FontSize = 12,
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "輸入遊戲密碼（DPAPI 加密保存於本機）"
            };
            Grid.SetColumn(_pwdBox, 2);
            grid.Children.Add(_pwdBox);

            _charCombo = new ComboBox
            {
                Background = AppTheme.BrushInk2,
                Foreground = AppTheme.BrushText,
                BorderBrush = AppTheme.BrushLine,
                Height = 26,
                FontSize = 11.5,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            _charCombo.Items.Add("第 1 格角色");
            _charCombo.Items.Add("第 2 格角色");
            _charCombo.Items.Add("第 3 格角色");
            _charCombo.SelectedIndex = charIdx;
            Grid.SetColumn(_charCombo, 3);
            grid.Children.Add(_charCombo);

            _lineCombo = new ComboBox
            {
                Background = AppTheme.BrushInk2,
                Foreground = AppTheme.BrushText,
                BorderBrush = AppTheme.BrushLine,
                Height = 26,
                FontSize = 11.5,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Until SetAvailableLines runs, the only item is a display-name string rather than a
            // LineEndpoint, so PushToSlot cannot read a LineId from it and saves line1.
            _lineCombo.Items.Add(LineEndpoint.PrimaryLineDisplayName);
            _lineCombo.SelectedIndex = 0;
            Grid.SetColumn(_lineCombo, 4);
            grid.Children.Add(_lineCombo);

            _autoReloginChk = new CheckBox
            {
                Content = "自動重連",
                Foreground = AppTheme.BrushText,
                FontSize = 11.5,
                IsChecked = _entry?.Slot.AutoRelogin ?? true,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "意外斷線或閃退時自動重新登入（頂號時會自動停止）"
            };
            
            // 點擊勾選時直接寫回設定
            _autoReloginChk.Checked += (s, e) => { if (_entry != null) _entry.Slot.AutoRelogin = true; };
            // These handlers fire on any change of IsChecked, including the one made by
            // SetAutoRelogin, not only on user clicks.
            _autoReloginChk.Unchecked += (s, e) => { if (_entry != null) _entry.Slot.AutoRelogin = false; };
            
            Grid.SetColumn(_autoReloginChk, 5);
            grid.Children.Add(_autoReloginChk);

            // The username needs a non-space character while the password only has to be
            // non-empty, so a password of spaces counts; PushToSlot and SyncFromMonitorEntry apply
            // the same rule.
            bool isCompleted = !string.IsNullOrWhiteSpace(user) && !string.IsNullOrEmpty(pwd);
            _stateBadge = new TextBlock
            {
                Text = isCompleted ? "準備就緒" : "未設定",
                Foreground = isCompleted ? AppTheme.BrushMuted : AppTheme.BrushMuted2,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(_stateBadge, 6);
            grid.Children.Add(_stateBadge);

            var actionsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            var btnLaunch = AppTheme.CreateGhostButton("啟動", 11);
            btnLaunch.Click += (s, e) => _onLaunch?.Invoke();
            actionsPanel.Children.Add(btnLaunch);

            var btnStop = AppTheme.CreateGhostButton("停止", 11);
            btnStop.Margin = new Thickness(4, 0, 0, 0);
            btnStop.Click += (s, e) => _onStop?.Invoke();
            actionsPanel.Children.Add(btnStop);

            var btnFocus = AppTheme.CreateGhostButton("切換", 11);
            btnFocus.Margin = new Thickness(4, 0, 0, 0);
            btnFocus.Click += (s, e) => _onFocus?.Invoke();
            actionsPanel.Children.Add(btnFocus);

            Grid.SetColumn(actionsPanel, 7);
            grid.Children.Add(actionsPanel);

            RootElement.Child = grid;
        }

        /// <summary>
        /// Replaces all items with the given endpoints and keeps the earlier choice by matching
        /// LineId case-insensitively; if nothing matches, or the earlier item was not a
        /// LineEndpoint, the first endpoint is selected. A null argument leaves the list untouched,
        /// while an empty sequence leaves it empty with nothing selected.
        /// </summary>
        public void SetAvailableLines(System.Collections.Generic.IEnumerable<LineEndpoint> endpoints)
        {
            if (_lineCombo == null || endpoints == null) return;
            // Captured before Clear, because clearing the items drops the selection.
            string prev = (_lineCombo.SelectedItem as LineEndpoint)?.LineId;
            _lineCombo.Items.Clear();
            int sel = 0, i = 0;
            foreach (var ep in endpoints)
            {
                _lineCombo.Items.Add(ep);
                // With duplicate LineIds the last match wins, since sel is overwritten on each
                // hit.
                if (!string.IsNullOrEmpty(prev) && string.Equals(ep.LineId, prev, StringComparison.OrdinalIgnoreCase))
                    sel = i;
                i++;
            }
            if (_lineCombo.Items.Count > 0) _lineCombo.SelectedIndex = sel;
        }

        /// <summary>
        /// Collects the current control values and hands them to vault.UpdateSlot for SlotIndex,
        /// with completed decided by the same rule as the initial badge.
        /// </summary>
        public void PushToSlot(AccountVault vault)
        {
            // The username is trimmed but the password is kept exactly as typed, so leading or
            // trailing spaces stay part of it.
            string user = (_userBox?.Text ?? "").Trim();
            string pwd = _pwdBox?.Password ?? "";
            // SelectedIndex is -1 when nothing is selected, which is saved as character 0.
            int charIdx = _charCombo != null && _charCombo.SelectedIndex >= 0 ? _charCombo.SelectedIndex : 0;
            // A null IsChecked counts as off.
            bool autoRelogin = _autoReloginChk?.IsChecked ?? false;
            var selectedLine = _lineCombo?.SelectedItem as LineEndpoint;
            // Falls back to line1 when the selection is the initial display-name string, nothing
            // is selected, or the endpoint has an empty LineId.
            string line = selectedLine != null && !string.IsNullOrEmpty(selectedLine.LineId) ? selectedLine.LineId : "line1";

            // Nothing is saved when vault is null, and fenvotixAccount is always passed as null here.
            vault?.UpdateSlot(
                SlotIndex,
                username: user,
                password: pwd,
                lineId: line,
                charIdx: charIdx,
                fenvotixAccount: null,
                completed: !string.IsNullOrWhiteSpace(user) && !string.IsNullOrEmpty(pwd),
                autoRelogin: autoRelogin
            );
        }

        /// <summary>設置自動重連複選框勾選狀態並同步到當前對象。</summary>
        public void SetAutoRelogin(bool enabled)
        {
            // Setting IsChecked triggers the Checked or Unchecked handler, which already writes
            // the slot; the next line writes it anyway so the slot is updated even when the
            // checkbox already showed this value and no event fires.
            if (_autoReloginChk != null) _autoReloginChk.IsChecked = enabled;
            if (_entry != null) _entry.Slot.AutoRelogin = enabled;
        }

        public void SyncFromMonitorEntry()
        {
            // Without an entry the badge keeps whatever text was last set.
            if (_entry == null) return;

            // An idle entry with no running process shows readiness from what is currently typed
            // in the boxes, not from saved data, so the badge reflects unsaved edits.
            if (!_entry.IsRunning && _entry.State == AccountProcessState.Idle)
            {
                bool hasUser = !string.IsNullOrWhiteSpace(_userBox?.Text);
                bool hasPwd = !string.IsNullOrEmpty(_pwdBox?.Password);
                bool ready = hasUser && hasPwd;
                SetState(ready ? "準備就緒" : "未設定", ready ? AppTheme.BrushMuted : AppTheme.BrushMuted2);
                return;
            }

            // Any state not listed below, including Idle while IsRunning is true, keeps this muted
            // brush and shows StatusText or 準備就緒.
            var brush = AppTheme.BrushMuted;
            string text = _entry.StatusText ?? "準備就緒";
            switch (_entry.State)
            {
                case AccountProcessState.Launching:
                    brush = AppTheme.BrushBrassHi;
                    break;
                case AccountProcessState.Launched:
                case AccountProcessState.Running:
                    brush = AppTheme.BrushGreen;
                    // For a live process the PID replaces StatusText, so ProcessId 4312 gives 運行中
                    // #4312; with ProcessId 0 the StatusText stays.
                    if (_entry.ProcessId > 0) text = "運行中 #" + _entry.ProcessId;
                    break;
                case AccountProcessState.Queuing:
                    brush = AppTheme.BrushBrassHi;
                    break;
                case AccountProcessState.Failed:
                case AccountProcessState.LinesExhausted:
                case AccountProcessState.Stopped:
                    brush = AppTheme.BrushRed;
                    break;
            }
            SetState(text, brush);
        }

        /// <summary>
        /// Can show any text and colour, but a later SyncFromMonitorEntry overwrites it when the
        /// row has an entry.
        /// </summary>
        public void SetState(string state, SolidColorBrush brush)
        {
            _stateBadge.Text = state;
            _stateBadge.Foreground = brush;
        }
    }
}
