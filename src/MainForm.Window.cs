/*
 * Restores and saves the main window's position, size, maximized state and per-monitor layout,
 * rescales the UI when the window's DPI changes, and shows status messages alongside small clamp,
 * font and color helpers. At startup, LoadSettings picks a saved placement whose monitor is still
 * connected and copies its layout values into AppSettings. It then clamps the window to that
 * monitor's working area, fills the controls and may reopen the last folder. While running,
 * WndProc tracks drag loops and WM_DPICHANGED; once a drag ends, SyncScaleToCurrentMonitor swaps
 * in the new monitor's stored layout and rescales through RescaleForDpi and ApplyScaleTarget. On
 * close, CaptureSettingsFromUi copies control state back into AppSettings and stores it per
 * monitor before AppSettings.Save, with _uiScale, _currentDpi, _currentDevice and the _rescaling,
 * _applyingLayout and _inMoveLoop flags shared across these paths.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RallaDor
{
    public partial class MainForm : Form
    {
        // ── settings ────────────────────────────────────────

        private void LoadSettings()
        {
            // フォームが最初に描画するフレームから保存位置を採用する。
            StartPosition = FormStartPosition.Manual;

            // ResolvePlacement returns null when nothing usable is saved; in that case
            // _currentDevice is not assigned here and no layout values are copied.
            WindowPlacement place = ResolvePlacement();
            if (place != null)
            {
                // A placement built from the legacy single-window fields has Device "", so
                // _currentDevice becomes empty and StoreLayoutForCurrentMonitor stores nothing
                // until SwitchMonitorLayout sets a real device name.
                _currentDevice = place.Device ?? "";
                // This runs before the controls below read ThumbnailSize and ShowThumbnailPanel,
                // so they pick up the per-monitor values rather than the global ones.
                ApplyPlacementLayout(place);
            }

            if (place != null && place.Size.Width > 0)
            {
                // Screen.FromPoint selects the monitor containing the saved top-left corner, so
                // clamping uses that monitor's working area.
                var wa = Screen.FromPoint(place.Location).WorkingArea;
                // 位置は作業領域内へ収め、サイズは作業領域に収まる最大値にする。
                int x = Math.Max(wa.Left, Math.Min(wa.Right - 200, place.Location.X));
                int y = Math.Max(wa.Top, Math.Min(wa.Bottom - 100, place.Location.Y));
                Location = new Point(x, y);
                // Each dimension is clipped separately, so a saved 2560x1440 on a 1920x1040
                // working area becomes 1920x1040.
                Size = new Size(Math.Min(place.Size.Width, wa.Width), Math.Min(place.Size.Height, wa.Height));
            }

            // 初回起動時はサイズが決まった後に最大化し、ちらつきを抑える。
            if ((place != null && place.Size.Width > 0 && place.Maximized) || AppSettings.IsFirstRun)
                Shown += (s, e) => { if (WindowState != FormWindowState.Maximized) WindowState = FormWindowState.Maximized; };

            _chkAutoSave.Checked = AppSettings.AutoSave;            
            // TrackBar.Value throws when assigned outside Minimum..Maximum, so a stale saved size
            // is clamped first.
            _trkThumbSize.Value = Clamp(AppSettings.ThumbnailSize, _trkThumbSize.Minimum, _trkThumbSize.Maximum);
            _lblThumbSize.Text = _trkThumbSize.Value.ToString();
            _splitMain.Panel1Collapsed = !AppSettings.ShowThumbnailPanel;
            UpdatePreviewButtonState();

            RefreshFontCombo();

            // The flag is cleared in finally, so it cannot stay set if ApplyBubbleToPanel throws.
            _suppressPanelSync = true;
            try { ApplyBubbleToPanel(AppSettings.LastBubble, false); }
            finally { _suppressPanelSync = false; }

            TemplateStore.Load();
            RefreshTemplateCombo(null);

            WordStore.Load();
            // NumericUpDown.Value also throws outside its range, so the saved count is clamped in
            // decimal before assignment.
            _numGenCount.Value = Math.Max(_numGenCount.Minimum, Math.Min(_numGenCount.Maximum, AppSettings.GenCount));
            RefreshSerifTab();
            RefreshSerifGenList();

            UpdateExternalAppButtons();
            UpdateFolderLabel(true);

            // 前回フォルダを自動で開く。起動時にファイルが指定された場合は行わない。
            string toOpen = null;
            // ImageBaseFolder takes priority over LastFolder, and each is used only if the
            // directory still exists.
            if (!string.IsNullOrEmpty(AppSettings.ImageBaseFolder) && Directory.Exists(AppSettings.ImageBaseFolder))
                toOpen = AppSettings.ImageBaseFolder;
            else if (!string.IsNullOrEmpty(AppSettings.LastFolder) && Directory.Exists(AppSettings.LastFolder))
                toOpen = AppSettings.LastFolder;
            if (toOpen != null && !HasStartupFileToOpen())
                LoadFolder(toOpen);
        }

        /// <summary>起動引数で画像・原稿が指定済みか。</summary>
        private bool HasStartupFileToOpen()
        {
            // The startup path must be non-empty and exist; SMM files are accepted by
            // SmmFile.IsSmm regardless of extension.
            if (string.IsNullOrEmpty(_startupFilePath) || !File.Exists(_startupFilePath)) return false;
            if (SmmFile.IsSmm(_startupFilePath)) return true;
            // Lowercasing makes the lookup case-insensitive, so a name ending in .JPG is compared
            // as ".jpg".
            string ext = Path.GetExtension(_startupFilePath).ToLower();
            return SupportedExts.Contains(ext);
        }

        /// <summary>現在の設定から起動時に使う配置を選ぶ。</summary>
        private WindowPlacement ResolvePlacement()
        {
            // Order of preference: the placement for the last used device if that monitor is
            // connected, then the first stored placement whose monitor is connected, then one
            // built from the legacy WindowSize fields, then null.
            var place = AppSettings.FindPlacement(AppSettings.LastWindowDevice);
            if (place != null && ScreenExists(place.Device)) return place;
            foreach (var p in AppSettings.WindowPlacements)
                if (ScreenExists(p.Device)) return p;

            // モニタ配置がまだ無い旧バージョンの設定を使う。
            if (AppSettings.WindowSize.Width > 0)
                return new WindowPlacement { Device = "", Location = AppSettings.WindowLocation,
                    Size = AppSettings.WindowSize, Maximized = AppSettings.WindowMaximized };
            // Null makes LoadSettings leave Location and Size as they are and skip
            // ApplyPlacementLayout.
            return null;
        }

        private static bool ScreenExists(string device)
        {
            // An empty device name never matches, so legacy placements with Device "" are not
            // found by the loop in ResolvePlacement.
            if (string.IsNullOrEmpty(device)) return false;
            foreach (var s in Screen.AllScreens)
                if (string.Equals(s.DeviceName, device, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>配置ごとに持つ表示用の値を設定へ反映する。</summary>
        private static void ApplyPlacementLayout(WindowPlacement place)
        {
            // Zero or negative values mean "not stored" and leave the current setting untouched;
            // ShowThumbnailPanel is always copied because a bool has no unset value.
            if (place == null) return;
            if (place.RightPanelWidth > 0) AppSettings.RightPanelWidth = place.RightPanelWidth;
            if (place.SplitterRatioMain > 0) AppSettings.SplitterRatioMain = place.SplitterRatioMain;
            if (place.ThumbnailSize > 0) AppSettings.ThumbnailSize = place.ThumbnailSize;
            AppSettings.ShowThumbnailPanel = place.ShowThumbnailPanel;
            // UiFollowDpi is copied only together with a positive UiScalePercent, so a placement
            // without a scale keeps both global values.
            if (place.UiScalePercent > 0)
            {
                AppSettings.UiScalePercent = place.UiScalePercent;
                AppSettings.UiFollowDpi = place.UiFollowDpi;
            }
        }

        /// <summary>現在のレイアウトを、属しているモニタの配置へ保存する。</summary>
        private void StoreLayoutForCurrentMonitor()
        {
            // Nothing is stored before the window handle exists or while no monitor device is
            // known.
            if (!IsHandleCreated || string.IsNullOrEmpty(_currentDevice)) return;
            AppSettings.StoreLayout(_currentDevice,
                AppSettings.RightPanelWidth, AppSettings.SplitterRatioMain,
                AppSettings.ThumbnailSize, AppSettings.ShowThumbnailPanel,
                AppSettings.UiScalePercent, AppSettings.UiFollowDpi);
        }

        /// <summary>ウィンドウが載ったモニタが変わったときに、そのモニタのレイアウトへ切り替える。</summary>
        private void SwitchMonitorLayout(string newDevice)
        {
            // SyncScaleToCurrentMonitor calls this after every drag, so the same-device case must
            // return immediately.
            if (string.IsNullOrEmpty(newDevice) || newDevice == _currentDevice) return;

            // 旧モニタの配置へ現状を書き戻してから入れ替える
            StoreLayoutForCurrentMonitor();
            // _currentDevice changes only after the old layout is stored, so the previous
            // monitor's entry receives the values from before the switch.
            _currentDevice = newDevice;

            var place = AppSettings.FindPlacement(newDevice);
            if (place == null) return;   // 保存配置が無い場合は直前の並びを維持する

            ApplyPlacementLayout(place);
            // The right panel width is set before the main splitter ratio and thumbnail size,
            // using the width just copied into AppSettings.
            ApplyRightPanelWidth();

            // 左右の割合を新配置へ合わせる
            int total = _splitMain.Width - _splitMain.SplitterWidth;
            // The ratio becomes pixels of the left pane; with total 1000 and ratio 0.25, left is
            // 250.
            if (total > 0 && AppSettings.SplitterRatioMain > 0)
            {
                int left = (int)Math.Round(total * AppSettings.SplitterRatioMain);
                // The result stays between Panel1MinSize and total minus Panel2MinSize, so
                // SplitterDistance is never given a value the panels cannot hold.
                left = Math.Max(_splitMain.Panel1MinSize, Math.Min(left, total - _splitMain.Panel2MinSize));
                if (left > 0)
                {
                    // _applyingLayout marks the splitter change as programmatic and is reset in
                    // finally.
                    _applyingLayout = true;
                    try { _splitMain.SplitterDistance = left; }
                    finally { _applyingLayout = false; }
                    _thumbPanel.PerformLayout();   // 一覧を横幅いっぱいに組み直す
                }
            }

            _splitMain.Panel1Collapsed = !AppSettings.ShowThumbnailPanel;
            UpdatePreviewButtonState();

            int t = Clamp(AppSettings.ThumbnailSize, _trkThumbSize.Minimum, _trkThumbSize.Maximum);
            // Thumbnails are resized only when the clamped size actually differs from the
            // trackbar, which avoids rebuilding every PictureBox on each monitor switch.
            if (t != _trkThumbSize.Value)
            {
                _trkThumbSize.Value = t;
                _lblThumbSize.Text = t.ToString();
                ResizeThumbnails(t);
            }
        }

        /// <summary>保存された右パネル幅を、現在の表示倍率に合わせて適用する。</summary>
        private void ApplyRightPanelWidth()
        {
            // A zero or negative total means the splitter has no usable width yet, so there is
            // nothing to position.
            int total = _splitRight.Width - _splitRight.SplitterWidth;
            if (total <= 0) return;

            // The default unscaled width (590) is used when none is saved; it is multiplied by the
            // UI scale, so 590 at 1.5 gives 885 pixels.
            int basePx = AppSettings.RightPanelWidth > 0 ? AppSettings.RightPanelWidth : AppSettings.DefaultRightPanelWidth;
            int width = (int)Math.Round(basePx * _uiScale);
            // The right panel is measured from the right edge; with total 1600 and width 885, the
            // splitter sits at 715.
            int distance = total - width;
            distance = Math.Max(_splitRight.Panel1MinSize,
                Math.Min(distance, total - _splitRight.Panel2MinSize));
            // If clamping leaves no positive distance, the splitter is left where it is.
            if (distance <= 0) return;

            _applyingLayout = true;
            try { _splitRight.SplitterDistance = distance; }
            finally { _applyingLayout = false; }
        }

        // ── モニタごとの表示サイズ（DPI 連動） ───────────────

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_ENTERSIZEMOVE:
                    _inMoveLoop = true;                 // ドラッグ中は自動倍率を抑止
                    break;

                case WM_EXITSIZEMOVE:
                    _inMoveLoop = false;                // ドロップ後に反映する
                    // BeginInvoke runs the sync after this message has been handled, so the move
                    // loop has fully ended when the monitor and DPI are checked.
                    BeginInvoke((Action)SyncScaleToCurrentMonitor);
                    break;

                case WM_DPICHANGED:
                    if (!_inMoveLoop)                   // ドラッグ中はドロップ後にまとめて反映する
                    {
                        // The low word of wParam carries the new DPI, and lParam points to the
                        // RECT of the suggested window bounds.
                        int newDpi = (short)(((long)m.WParam) & 0xFFFF);
                        RECT suggested = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));
                        // During a drag the change is ignored here; SyncScaleToCurrentMonitor
                        // reads the DPI afresh once WM_EXITSIZEMOVE arrives.
                        OnMonitorDpiChanged(newDpi, suggested);
                    }
                    break;
            }
            // The base handler runs for every message, including the three handled above.
            base.WndProc(ref m);
        }

        /// <summary>WM_DPICHANGED（モニタをまたいだ移動・設定変更）を反映する。</summary>
        private void OnMonitorDpiChanged(int newDpi, RECT suggested)
        {
            bool normal = WindowState == FormWindowState.Normal;
            // The suggested rectangle is applied only to a normal window; for maximized or
            // minimized states null is passed, so bounds are left unchanged.
            RescaleForDpi(newDpi, normal ? suggested : (RECT?)null);
        }

        /// <summary>移動後の現在モニタに合わせてレイアウトと表示サイズを切り替える。</summary>
        private void SyncScaleToCurrentMonitor()
        {
            // The guards skip the sync before the handle or splitters are ready, during a drag,
            // and while a rescale is already in progress.
            if (!IsHandleCreated || !_splitterReady || _inMoveLoop || _rescaling) return;

            // The monitor layout is switched first, so the ApplyRightPanelWidth call inside the
            // rescale uses the new monitor's panel width.
            SwitchMonitorLayout(Screen.FromHandle(Handle).DeviceName);

            int dpi = (int)UiScaler.DpiOfWindow(Handle);
            if (dpi <= 0 || dpi == _currentDpi) return;
            RescaleForDpi(dpi, null);
        }

        /// <summary>DPI に応じて表示サイズを作り直す。bounds が指定されたときはその位置・大きさへ合わせる。</summary>
        private void RescaleForDpi(int newDpi, RECT? bounds)
        {
            // _currentDpi is updated even when scaling is manual, so later changes are compared
            // against the real current DPI.
            if (newDpi <= 0 || _rescaling) return;
            int oldDpi = _currentDpi;
            _currentDpi = newDpi;

            // 手動指定のときは DPI で変えない（常に同サイズを保つ設定）
            if (!AppSettings.UiFollowDpi || oldDpi <= 0) return;

            // On the first recorded DPI (oldDpi 0) the code above only stores it, so no rescale
            // happens at startup.
            float target = UiScaler.ScaleForDpi((uint)newDpi);
            if (!ApplyScaleTarget(target, bounds)) return;
            // Dividing by 96 gives the monitor's percentage; a DPI of 144 shows as 150%.
            ShowStatus($"表示倍率を切り替えました（モニタ {newDpi * 100 / 96}% ／ 実際の倍率 {(int)(target * 100f)}%）");
        }

        /// <summary>倍率を target に変更する。作り直す必要が無い（差分が小さい）ときは false。</summary>
        private bool ApplyScaleTarget(float target, RECT? bounds)
        {
            float factor = target / _uiScale;
            // Changes under 1% skip the rebuild; for example, going from 1.5 to 1.5075 gives a
            // factor of 1.005, so only the baseline is updated.
            if (Math.Abs(factor - 1f) < 0.01f)
            {
                _uiScale = target;     // 作り直さず基準値だけ更新する
                return false;
            }

            // _rescaling blocks RescaleForDpi and SyncScaleToCurrentMonitor from re-entering while
            // resizing raises further window messages, and finally clears it.
            _rescaling = true;
            try
            {
                // 描き直しを止めたまま作り替え、終わってから一度だけ表示する（縮む途中を見せない）
                UiScaler.WithoutRedraw(this, () =>
                {
                    SuspendLayout();
                    try
                    {
                        // Apply receives the ratio between the new and current scale, not the
                        // target: going from 1.0 to 1.5 passes 1.5, and then from 1.5 to 1.25
                        // passes about 0.833.
                        UiScaler.Apply(this, factor);
                        _uiScale = target;
                        UiScaler.SetCurrentScale(target);   // 後から開くダイアログも同じ倍率にする
                        // Bounds are supplied only from WM_DPICHANGED, so the window lands on the
                        // rectangle the system suggested.
                        if (bounds != null)
                            SetBounds(bounds.Value.Left, bounds.Value.Top,
                                bounds.Value.Right - bounds.Value.Left,
                                bounds.Value.Bottom - bounds.Value.Top);
                    }
                    finally { ResumeLayout(true); }
                    // After ResumeLayout, these steps re-place the splitter, thumbnails, toolbar
                    // buttons and combo widths, still inside the no-redraw block.
                    ApplyRightPanelWidth();
                    RestoreThumbnailSizes();
                    PositionToolbarRightButtons();
                    PositionBottomBarControls();
                    FitSortComboWidth();
                });
            }
            finally { _rescaling = false; }
            return true;
        }

        /// <summary>ComboBox の SizeChanged で反映しきれない残像を、親の再描画で消す。</summary>
        private void WireComboResizeRepaint()
        {
            // Missing controls are skipped, and each handler invalidates the parent together with
            // its children.
            foreach (var c in new Control[] { _cmbMaterialFolder, _cmbMaterialTag, _cmbMaterialTagApply })
            {
                if (c != null)
                    c.SizeChanged += (s, e) =>
                    {
                        var p = ((Control)s).Parent;
                        if (p != null) p.Invalidate(true);
                    };
            }
        }

        /// <summary>ソート・絞り込み欄の横幅を中身（いちばん長い表示）に合わせ、検索欄は一定幅にする。</summary>
        private void FitSortComboWidth()
        {
            FitComboToItems(_cmbMaterialSort);
            FitComboToItems(_cmbMaterialLen);
            FitComboToItems(_cmbMaterialKind);
            FitComboToItems(_cmbMaterialNameMode);
            // The search box width comes from a fixed sample string plus padding scaled by
            // _uiScale, so it is independent of its contents.
            if (_txtMaterialNameHas != null)
                _txtMaterialNameHas.Width =
                    TextRenderer.MeasureText("あいうえおか", _txtMaterialNameHas.Font).Width
                    + (int)Math.Round(12f * _uiScale);
        }

        private void FitComboToItems(ComboBox cmb)
        {
            if (cmb == null || cmb.Items.Count == 0) return;
            int max = 0;
            foreach (var it in cmb.Items)
                max = Math.Max(max, TextRenderer.MeasureText(it.ToString(), cmb.Font).Width);
            // With the longest item at 120 px, a 17 px scroll bar and a scale of 1.5, the target
            // is 120 + 17 + 18 = 155.
            int target = max + SystemInformation.VerticalScrollBarWidth + (int)Math.Round(12f * _uiScale);
            // The width is assigned only when it changes, which avoids needless resize and layout
            // work.
            if (cmb.Width != target) cmb.Width = target;
        }

        /// <summary>作り替えで失われるサムネイルの大きさをトラックバーの値へ戻す。</summary>
        private void RestoreThumbnailSizes()
        {
            int t = _trkThumbSize.Value;
            // Thumbnails are square, with both sides equal to the trackbar value.
            foreach (Control c in _thumbPanel.Controls)
                if (c is PictureBox pb && (pb.Width != t || pb.Height != t))
                    pb.Size = new Size(t, t);
        }

        /// <summary>設定画面の倍率変更を反映する。</summary>
        private void ApplyUiScaleSetting()
        {
            // 表示倍率は設定（モニタの DPI に合わせるか・さらに拡大）から決める
            float target = UiScaler.ScaleForDpi((uint)_currentDpi);
            // ApplyScaleTarget returns false for changes under 1%, in which case no status message
            // appears.
            if (ApplyScaleTarget(target, null))
                ShowStatus($"表示倍率を変更しました（実際の倍率 {(int)(target * 100f)}%）");
        }

        private void SaveWindowState()
        {
            // In a minimized state only WindowMaximized becomes false, and the stored location and
            // size keep their earlier values.
            AppSettings.WindowMaximized = WindowState == FormWindowState.Maximized;
            if (WindowState == FormWindowState.Normal)
            {
                AppSettings.WindowLocation = Location;
                AppSettings.WindowSize = Size;
            }
            else if (WindowState == FormWindowState.Maximized)
            {
                // 最大化のまま閉じたとき、通常サイズに戻した際に作業領域の
                // 中央へ出るよう位置を整える。
                var wa = Screen.FromHandle(Handle).WorkingArea;
                // With a 1920x1040 working area at 0,0 and the 1280x800 fallback, the restore
                // position becomes (320, 120).
                Size s = AppSettings.WindowSize.Width > 0 ? AppSettings.WindowSize : new Size(1280, 800);
                AppSettings.WindowLocation = new Point(wa.Left + (wa.Width - s.Width) / 2,
                                                       wa.Top + (wa.Height - s.Height) / 2);
            }

            // 現在のフォームが載っているモニタの配置として保存する。
            if (IsHandleCreated)
                AppSettings.StorePlacement(Screen.FromHandle(Handle).DeviceName,
                    AppSettings.WindowLocation, AppSettings.WindowSize,
                    AppSettings.WindowMaximized);
        }

        private void CaptureSettingsFromUi()
        {
            // Window state is captured first; StoreLayoutForCurrentMonitor comes last, after
            // ThumbnailSize and ShowThumbnailPanel are refreshed from the controls.
            SaveWindowState();
            AppSettings.AutoSave = _chkAutoSave.Checked;            
            AppSettings.GenCount = (int)_numGenCount.Value;
            ApplyPanelSettingsToBubble(AppSettings.LastBubble);
            // The bubble style is kept while its text is cleared before saving.
            AppSettings.LastBubble.Text = "";   // lastBubble には本文を持たない
            AppSettings.ThumbnailSize = _trkThumbSize.Value;
            AppSettings.ShowThumbnailPanel = !_splitMain.Panel1Collapsed;
            StoreLayoutForCurrentMonitor();
        }

        private void ScheduleSettingsSave()
        {
            if (_settingsSaveTimer == null) return;
            // Stopping and restarting restarts the countdown, so a burst of calls ends in one tick
            // after the last call.
            _settingsSaveTimer.Stop();
            _settingsSaveTimer.Start();
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (_isDirty)
            {
                var r = MessageBox.Show(this, "保存していない変更があります。終了しますか？",
                    "確認", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                // Choosing No cancels the close and skips saving settings.
                if (r == DialogResult.No) { e.Cancel = true; return; }
            }
            // The pending timer is stopped so it cannot fire after the final save below.
            if (_settingsSaveTimer != null) _settingsSaveTimer.Stop();
            CaptureSettingsFromUi();
            AppSettings.Save();
            // WM_MOUSEWHEEL フィルターをアプリケーション全体から確実に除去する
            if (_thumbWheelFilter != null)
                Application.RemoveMessageFilter(_thumbWheelFilter);
        }

        // ── status ──────────────────────────────────────────

        /// <summary>種別を指定して状態表示を出す。エラー時はビープで気づかせる。</summary>
        private void SetStatus(string msg, StatusKind kind)
        {
            if (_lblStatus == null) return;
            _lblStatus.ForeColor = kind == StatusKind.Error ? StatusErrorColor
                                  : kind == StatusKind.Warn ? StatusWarnColor
                                  : StatusInfoColor;
            // 文言だけでも目立つように記号を添え、長い内容に備えてツールチップへも出す
            bool blank = kind != StatusKind.Info && !string.IsNullOrEmpty(msg);
            // The prefix is added only for Warn or Error with non-empty text; an empty message
            // stays empty.
            _lblStatus.Text = blank ? "⚠ " + msg : msg;
            UpdateStatusTooltip();
            // The beep sounds only for errors, not warnings.
            if (kind == StatusKind.Error) System.Media.SystemSounds.Hand.Play();
        }

        /// <summary>状態表示が欄に収まらないときだけ、全文をツールチップに出す。</summary>
        private void UpdateStatusTooltip()
        {
            if (_lblStatus == null || _tipBottom == null) return;
            string text = _lblStatus.Text ?? "";
            // The tooltip holds the full text only when it is wider than the label; otherwise it
            // is set to "", which clears it.
            bool fits = string.IsNullOrEmpty(text)
                || TextRenderer.MeasureText(text, _lblStatus.Font).Width <= _lblStatus.ClientSize.Width;
            _tipBottom.SetToolTip(_lblStatus, fits ? "" : text);
        }

        /// <summary>通常の状態表示。</summary>
        private void ShowStatus(string msg)
        {
            SetStatus(msg, StatusKind.Info);
        }

        /// <summary>操作が言われた通りに進められなかった案内（黄色で強調する）。</summary>
        private void ShowWarn(string msg)
        {
            SetStatus(msg, StatusKind.Warn);
        }

        /// <summary>入力値が不正で保存などができなかった案内（赤で強調し、ビープを鳴らす）。</summary>
        private void ShowError(string msg)
        {
            SetStatus(msg, StatusKind.Error);
        }

        /// <summary>状態表示を既定値へ戻す。</summary>
        private void RestoreStatus()
        {
            // Restoring clears the text, resets the color to the info color and clears the tooltip
            // through UpdateStatusTooltip.
            SetStatus("", StatusKind.Info);
        }

        private static int Clamp(int v, int lo, int hi)
        {
            // If lo exceeds hi, the result is lo.
            return Math.Max(lo, Math.Min(hi, v));
        }

        private static string FormatFontSize(int perMille)
        {
            // The value is in tenths of a percent: 125 becomes "12.5%", using the current
            // culture's decimal separator.
            return (perMille / 10.0).ToString("F1") + "%";
        }

        private void UpdateFontSizeLabel()
        {
            bool auto = _chkAutoFitFont.Checked;
            _trkFontSize.Enabled = !auto;
            var s = _canvas.SelectedBubble;
            // The fitted size is shown only when auto-fit is on and the selection is a bubble;
            // otherwise the trackbar value is shown.
            if (auto && s != null && s.IsBubble)
                _lblFontSizeVal.Text = "自動 " + FormatFontSize((int)Math.Round(_canvas.FitFontSizePerMille(s)));
            else
                _lblFontSizeVal.Text = FormatFontSize(_trkFontSize.Value);
        }

        private static bool IsFontInstalled(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // The FontFamily constructor throws ArgumentException for a family that is not
            // installed, and the instance is disposed right away.
            try { using (var f = new FontFamily(name)) return true; }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Only RGB is written, so alpha is dropped.
        /// </summary>
        private static string ColorToHex(Color c) { return string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B); }

        private static Color HexToColor(string hex)
        {
            try
            {
                // "#FF8000" parses to (255, 128, 0); characters after the sixth are ignored, and
                // any null, short or non-hex input falls back to white.
                hex = hex.TrimStart('#');
                return Color.FromArgb(
                    Convert.ToInt32(hex.Substring(0, 2), 16),
                    Convert.ToInt32(hex.Substring(2, 2), 16),
                    Convert.ToInt32(hex.Substring(4, 2), 16));
            }
            catch { return Color.White; }
        }

        private static bool IsLight(Color c)
        {
            // These are weighted luminance values: yellow (255, 255, 0) gives 225 and counts as
            // light, while blue (0, 0, 255) gives 29 and counts as dark.
            return (c.R * 299 + c.G * 587 + c.B * 114) / 1000 > 128;
        }

        // ── dispose ─────────────────────────────────────────

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }
    }
}
