/*
 * Builds a modal settings dialog over the static AppSettings store. It copies stored values into
 * controls on five tabs, lets the user edit them, and on OK writes every value back and calls
 * AppSettings.Save; Cancel writes nothing. The constructor builds the control tree and scales it,
 * then attaches handlers, then loads settings, because the handlers and the loader both use
 * controls that InitializeComponent creates. The Update* methods keep enabled and visible states
 * in step with the radio and check choices. On first show the window height is fitted to the save
 * tab and only then placed inside the screen's working area.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RallaDor
{
    /// <summary>
    /// 環境設定ダイアログ
    /// </summary>
    public class SettingsForm : Form
    {
        /// <summary>
        /// Container for disposable components, released in Dispose when it is non-null.
        /// </summary>
        private System.ComponentModel.IContainer components;

        // ---- コントロール ----
        private TabControl _tabMain;
        private Button _btnOk;
        private Button _btnCancel;

        // 保存タブ
        private TabPage _tabSave;
        /// <summary>
        /// Its three entries are indexed 0 to 2, and that index is stored directly as the auto-save
        /// mode, so the item order is part of the saved value.
        /// </summary>
        private ComboBox _cmbSmmAuto;   // 編集状態（smm）の自動保存
        private GroupBox _grpSmm;
        private GroupBox _grpSaveDest;
        /// <summary>
        /// The three destination radios share one parent table, and WinForms groups radios by
        /// parent, so that is what makes them mutually exclusive; moving one into another container
        /// would split the group.
        /// </summary>
        private RadioButton _radSameFolder;
        private RadioButton _radSiblingFolder;
        private RadioButton _radSubFolder;
        private Label _lblFolderSuffix;
        private TextBox _txtFolderSuffix;
        private Label _lblSubFolderSuffix;
        private TextBox _txtSubFolderSuffix;

        private GroupBox _grpSaveName;
        private RadioButton _radSameName;
        private RadioButton _radAppendSuffix;
        private RadioButton _radTimestamp;
        private Label _lblFileSuffix;
        private TextBox _txtFileSuffix;
        /// <summary>
        /// Shown only when same folder and same name are both chosen, since that pair writes over
        /// the source image.
        /// </summary>
        private Label _lblOverwriteWarn;

        private GroupBox _grpFormat;
        private RadioButton _radFmtPng;
        private RadioButton _radFmtJpg;
        private RadioButton _radFmtWebp;
        private Label _lblQuality;
        /// <summary>
        /// Range 10 to 100; LoadFromSettings clamps the stored quality into this range before
        /// assigning, because a TrackBar throws on an out-of-range Value.
        /// </summary>
        private TrackBar _trkQuality;
        private Label _lblQualityVal;

        // 上書き時のバックアップ（保存タブ）
        private GroupBox _grpWorkFolder;
        private TextBox _txtWorkFolder;
        private Button _btnBrowseWorkFolder;

        private GroupBox _grpBackup;
        private CheckBox _chkBackupOverwritten;
        private TextBox _txtBackupFolder;
        private Button _btnBrowseBackupFolder;

        // フォントタブ
        private TabPage _tabFont;
        /// <summary>
        /// Holds favourite font names as plain strings; ApplyToSettings casts every item to string,
        /// so only strings may be added here.
        /// </summary>
        private ListBox _lstFonts;
        private Button _btnFontAdd;
        private Button _btnFontDelete;
        private Button _btnFontUp;
        private Button _btnFontDown;
        /// <summary>
        /// Lists installed families filtered by the search text and is rebuilt on every change of
        /// that text.
        /// </summary>
        private ListBox _lstAllFonts;
        private TextBox _txtFontSearch;
        private Label _lblFontSearch;

        // 外部連携タブ
        private TabPage _tabLink;
        /// <summary>
        /// Parallel arrays of three slots, one per external app; index i in each array belongs to
        /// AppSettings.ExternalApps[i].
        /// </summary>
        private TextBox[] _txtAppName = new TextBox[3];
        private TextBox[] _txtAppPath = new TextBox[3];
        private Button[] _btnAppBrowse = new Button[3];
        private Button[] _btnAppColor = new Button[3];

        // アップデート確認（v2.34／連携タブ）
        private CheckBox _chkCheckUpdate;
        private Button _btnCheckUpdateNow;

        // ショートカットタブ（+ボタンの定型ショートカットキー）
        private TabPage _tabKeys;
        /// <summary>
        /// Four slots in fixed order (bubble, stamp, material, tag), matching the ShortcutAdd*
        /// settings read and written by index 0 to 3.
        /// </summary>
        private TextBox[] _txtShortcut = new TextBox[4];
        private Button[] _btnShortcutClear = new Button[4];

        // 表示タブ（v2.33: UIスケール設定）
        private TabPage _tabView;
        /// <summary>
        /// Decides whether the monitor percent enters the product shown in the scale preview.
        /// </summary>
        private CheckBox _chkFollowDpi;
        /// <summary>
        /// Items are 100% to 200% in 25% steps, so index n stands for 100 + 25n percent; loading,
        /// saving and the preview all rely on this mapping.
        /// </summary>
        private ComboBox _cmbUiScale;
        private Label _lblUiScaleNow;

        /// <summary>
        /// Set only by ApplyToSettings, so it stays null when the dialog is cancelled; after OK it
        /// holds the same list instance just stored in AppSettings.FavoriteFonts.
        /// </summary>
        public List<string> ResultFavoriteFonts { get; private set; }

        public SettingsForm()
        {
            // Order matters: InitializeComponent creates every control, WireEvents then attaches
            // handlers to them and would throw on null fields if run first, and LoadFromSettings
            // runs last with the full UI in place.
            InitializeComponent();
            // v2.33: 起動中のUIスケールにダイアログ側も合わせる
            UiScaler.ApplyCurrent(this);
            WireEvents();
            LoadFromSettings();
        }
        private void WireEvents()
        {
            // Settings are written and saved before closing; if ApplyToSettings throws,
            // DialogResult is never set and the dialog stays open.
            _btnOk.Click += (s, e) =>
            {
                ApplyToSettings();
                DialogResult = DialogResult.OK;
                Close();
            };
            _btnCancel.Click += (s, e) =>
            {
                // Cancel only closes, so nothing edited in the dialog reaches AppSettings.
                DialogResult = DialogResult.Cancel;
                Close();
            };

            // 保存先ラジオ
            _radSameFolder.CheckedChanged += (s, e) => UpdateSaveDestUI();
            // CheckedChanged fires both for the radio being cleared and for the one being set, so
            // each switch runs the update twice; the updates only read current state, so the
            // repeat has no further effect.
            _radSiblingFolder.CheckedChanged += (s, e) => UpdateSaveDestUI();
            _radSubFolder.CheckedChanged += (s, e) => UpdateSaveDestUI();

            // ファイル名ラジオ
            _radSameName.CheckedChanged += (s, e) => UpdateSaveNameUI();
            _radAppendSuffix.CheckedChanged += (s, e) => UpdateSaveNameUI();
            _radTimestamp.CheckedChanged += (s, e) => UpdateSaveNameUI();

            // 保存形式ラジオ
            _radFmtPng.CheckedChanged += (s, e) => UpdateFormatUI();
            _radFmtJpg.CheckedChanged += (s, e) => UpdateFormatUI();
            _radFmtWebp.CheckedChanged += (s, e) => UpdateFormatUI();

            // 表示タブ（v2.33）
            _chkFollowDpi.CheckedChanged += (s, e) => UpdateUiScaleInfo();
            _cmbUiScale.SelectedIndexChanged += (s, e) => UpdateUiScaleInfo();

            // Keeps the numeric readout in step with the slider, including when LoadFromSettings
            // assigns the stored value.
            _trkQuality.ValueChanged += (s, e) =>
            {
                _lblQualityVal.Text = _trkQuality.Value.ToString();
            };

            // アップデート確認（v2.34）
            _btnCheckUpdateNow.Click += (s, e) =>
                UpdateChecker.CheckForUpdateAsync(this, true);

            // 作業フォルダ参照
            _btnBrowseWorkFolder.Click += (s, e) =>
            {
                // The browser opens at the current text so the user starts from the existing
                // folder; the text box changes only when the dialog returns OK.
                using (var dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "作業フォルダを選択";
                    dlg.SelectedPath = _txtWorkFolder.Text;
                    if (FolderDialogPlacer.ShowDialog(dlg, this) == DialogResult.OK)
                        _txtWorkFolder.Text = dlg.SelectedPath;
                }
            };

            // バックアップ先フォルダ参照（v2.28）
            _btnBrowseBackupFolder.Click += (s, e) =>
            {
                using (var dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "バックアップ先フォルダを選択";
                    dlg.SelectedPath = _txtBackupFolder.Text;
                    if (FolderDialogPlacer.ShowDialog(dlg, this) == DialogResult.OK)
                        _txtBackupFolder.Text = dlg.SelectedPath;
                }
            };

            // 外部アプリ参照・色ボタン
            for (int i = 0; i < 3; i++)
            {
                // A copy of the loop variable is needed because a C# for loop shares one variable
                // across iterations; without it every handler would see i == 3 and index past the
                // arrays.
                int idx = i;
                _btnAppBrowse[idx].Click += (s, e) =>
                {
                    using (var ofd = new OpenFileDialog())
                    {
                        ofd.Title = $"外部アプリ {idx + 1} の実行ファイルを選択";
                        ofd.Filter = "実行ファイル|*.exe|すべてのファイル|*.*";
                        ofd.FileName = _txtAppPath[idx].Text;
                        if (ofd.ShowDialog() == DialogResult.OK)
                        {
                            _txtAppPath[idx].Text = ofd.FileName;
                            // A blank name is filled from the chosen file, for example
                            // tools\viewer.exe gives viewer; a name the user already typed is
                            // kept.
                            if (string.IsNullOrWhiteSpace(_txtAppName[idx].Text))
                                _txtAppName[idx].Text = System.IO.Path.GetFileNameWithoutExtension(ofd.FileName);
                        }
                    }
                };
                _btnAppColor[idx].Click += (s, e) =>
                {
                    // Pick returns a nullable color and only a value is applied, so cancelling the
                    // picker leaves the button color, which ApplyToSettings saves, unchanged.
                    Color? picked = ColorPickerPopup.Pick(_btnAppColor[idx], _btnAppColor[idx].BackColor);
                    if (picked.HasValue) SetAppColorBtn(_btnAppColor[idx], picked.Value);
                };
            }

            // フォント検索
            _txtFontSearch.TextChanged += (s, e) => FilterAllFonts(_txtFontSearch.Text);

            // フォント追加
            _btnFontAdd.Click += (s, e) => AddSelectedFont();
            // Double-click on the installed list is a second route to the same add, so the
            // duplicate check in AddSelectedFont covers both.
            _lstAllFonts.DoubleClick += (s, e) => AddSelectedFont();

            // フォント削除
            _btnFontDelete.Click += (s, e) => DeleteSelectedFont();
            _lstFonts.DoubleClick += (s, e) => DeleteSelectedFont();

            // フォント順序移動
            _btnFontUp.Click += (s, e) => MoveFontUp();
            _btnFontDown.Click += (s, e) => MoveFontDown();

            // ショートカットキー欄（キー入力でキーを割り当てる／v2.40）
            for (int i = 0; i < 4; i++)
            {
                // Same per-iteration copy as above, for the four shortcut slots.
                int idx = i;
                _txtShortcut[idx].KeyDown += (s, e) => CaptureShortcut(idx, e);
                // Clearing empties the slot, and ApplyToSettings then saves an empty string for
                // that shortcut.
                _btnShortcutClear[idx].Click += (s, e) => { _txtShortcut[idx].Text = ""; };
            }

            // フォント登録リスト選択→ボタン有効化
            _lstFonts.SelectedIndexChanged += (s, e) => UpdateFontButtons();

            // 全フォントリスト選択→追加ボタン有効化
            _lstAllFonts.SelectedIndexChanged += (s, e) => _btnFontAdd.Enabled = _lstAllFonts.SelectedIndex >= 0;

            // フォント登録リストのオーナードロー（v2.26: 未インストールを淡色で表示）
            _lstFonts.DrawMode = DrawMode.OwnerDrawFixed;
            // Owner draw with fixed height needs ItemHeight set explicitly, here the font height
            // plus four pixels; this runs after InitializeComponent because the list must already
            // exist.
            _lstFonts.ItemHeight = _lstFonts.Font.Height + 4;
            _lstFonts.DrawItem += LstFonts_DrawItem;
        }

        // ============================================================
        // 設定→UI
        // ============================================================
        private void LoadFromSettings()
        {
            // 保存先
            switch (AppSettings.SaveDest)
            {
                // Each stored mode checks its radio; a maintainer adding a mode must extend both
                // this switch and the if/else chain in ApplyToSettings, or no radio is checked
                // here.
                case SaveDestMode.SameFolder:     _radSameFolder.Checked = true; break;
                case SaveDestMode.SiblingFolder:  _radSiblingFolder.Checked = true; break;
                case SaveDestMode.SubFolder:      _radSubFolder.Checked = true; break;
            }
            _txtFolderSuffix.Text = AppSettings.FolderSuffix;
            _txtSubFolderSuffix.Text = AppSettings.SubFolderSuffix;

            // ファイル名
            switch (AppSettings.SaveName)
            {
                case SaveNameMode.SameName:     _radSameName.Checked = true; break;
                case SaveNameMode.AppendSuffix: _radAppendSuffix.Checked = true; break;
                case SaveNameMode.Timestamp:    _radTimestamp.Checked = true; break;
            }
            _txtFileSuffix.Text = AppSettings.FileSuffix;

            // 保存形式
            if (AppSettings.SaveFormat == "jpg") _radFmtJpg.Checked = true;
            else if (AppSettings.SaveFormat == "webp") _radFmtWebp.Checked = true;
            else _radFmtPng.Checked = true;

            // Clamped into the slider's 10 to 100 range, for example 5 becomes 10 and 120 becomes
            // 100, because assigning an out-of-range Value throws.
            _trkQuality.Value = Math.Max(10, Math.Min(100, AppSettings.SaveQuality));
            _lblQualityVal.Text = _trkQuality.Value.ToString();

            // 編集状態（smm）の自動保存
            _cmbSmmAuto.SelectedIndex = Math.Max(0, Math.Min(2, AppSettings.SmmAutoSave));

            // 表示タブ（v2.33: UIスケール）
            _chkFollowDpi.Checked = AppSettings.UiFollowDpi;
            // Reverses 100 + 25n: 150 gives (150 - 100) / 25 = 2. Integer division truncates
            // toward zero, so 90 gives 0 and Max keeps it at 0; 300 gives 8, which the next line
            // caps at the last index, 4.
            int scaleIdx = Math.Max(0, (AppSettings.UiScalePercent - 100) / 25);
            _cmbUiScale.SelectedIndex = Math.Min(scaleIdx, _cmbUiScale.Items.Count - 1);
            // Called directly because the handlers do not fire when the check box and the combo
            // already hold the loaded values, for example a stored 100% leaves the index at its
            // initial 0.
            UpdateUiScaleInfo();

            // 連携タブ（v2.34: アップデート確認）
            _chkCheckUpdate.Checked = AppSettings.CheckUpdateOnStartup;
            _txtWorkFolder.Text = AppSettings.WorkFolder;
            _chkBackupOverwritten.Checked = AppSettings.BackupOverwritten;
            _txtBackupFolder.Text = AppSettings.BackupFolder;

            // 外部アプリ
            for (int i = 0; i < 3; i++)
            {
                // Reads ExternalApps by index 0 to 2, so the collection must hold at least three
                // entries.
                _txtAppName[i].Text = AppSettings.ExternalApps[i].Name;
                _txtAppPath[i].Text = AppSettings.ExternalApps[i].Path;
                SetAppColorBtn(_btnAppColor[i], AppSettings.ExternalApps[i].Color);
            }

            // ショートカットタブ（v2.40）
            _txtShortcut[0].Text = AppSettings.ShortcutAddBubble ?? "";
            // A null shortcut shows as an empty box, the same as no key assigned.
            _txtShortcut[1].Text = AppSettings.ShortcutAddStamp ?? "";
            _txtShortcut[2].Text = AppSettings.ShortcutAddMaterial ?? "";
            _txtShortcut[3].Text = AppSettings.ShortcutAddTag ?? "";

            // Called explicitly because a radio that was already in the loaded state raises no
            // CheckedChanged, so the dependent enabled and visible states would otherwise keep
            // their construction-time values.
            UpdateSaveDestUI();
            UpdateSaveNameUI();
            UpdateFormatUI();

            // フォントタブ
            LoadFavoriteFonts();
            // An empty filter lists every installed family.
            LoadAllFonts("");
            UpdateFontButtons();
        }

        private void ApplyToSettings()
        {
            // 保存先
            if (_radSameFolder.Checked) AppSettings.SaveDest = SaveDestMode.SameFolder;
            else if (_radSiblingFolder.Checked) AppSettings.SaveDest = SaveDestMode.SiblingFolder;
            else AppSettings.SaveDest = SaveDestMode.SubFolder;
            // The suffix texts are stored as typed, without trimming, unlike the backup folder,
            // app fields and shortcuts below.
            AppSettings.FolderSuffix = _txtFolderSuffix.Text;
            AppSettings.SubFolderSuffix = _txtSubFolderSuffix.Text;

            // ファイル名
            if (_radAppendSuffix.Checked) AppSettings.SaveName = SaveNameMode.AppendSuffix;
            else if (_radTimestamp.Checked) AppSettings.SaveName = SaveNameMode.Timestamp;
            else AppSettings.SaveName = SaveNameMode.SameName;
            AppSettings.FileSuffix = _txtFileSuffix.Text;

            // 保存形式
            AppSettings.SaveFormat = _radFmtJpg.Checked ? "jpg" : (_radFmtWebp.Checked ? "webp" : "png");
            // Stored even for PNG, where the slider is disabled, so a later switch back to JPG or
            // WebP restores it.
            AppSettings.SaveQuality = _trkQuality.Value;

            // 編集状態（smm）の自動保存
            AppSettings.SmmAutoSave = Math.Max(0, _cmbSmmAuto.SelectedIndex);

            // 表示タブ（v2.33: UIスケール）
            AppSettings.UiFollowDpi = _chkFollowDpi.Checked;
            // Inverse of the mapping in LoadFromSettings: index 3 is stored as 175.
            AppSettings.UiScalePercent = 100 + _cmbUiScale.SelectedIndex * 25;

            // 連携タブ（v2.34: アップデート確認）
            AppSettings.CheckUpdateOnStartup = _chkCheckUpdate.Checked;
            AppSettings.WorkFolder = _txtWorkFolder.Text;
            AppSettings.BackupOverwritten = _chkBackupOverwritten.Checked;
            AppSettings.BackupFolder = _txtBackupFolder.Text.Trim();

            for (int i = 0; i < 3; i++)
            {
                // The app color is read from the button's back color, which SetAppColorBtn and the
                // picker handler keep up to date.
                AppSettings.ExternalApps[i].Name = _txtAppName[i].Text.Trim();
                AppSettings.ExternalApps[i].Path = _txtAppPath[i].Text.Trim();
                AppSettings.ExternalApps[i].Color = _btnAppColor[i].BackColor;
            }

            // フォントタブ
            AppSettings.FavoriteFonts = _lstFonts.Items.Cast<string>().ToList();
            // Exposes the list just saved so the caller can pick up the new favourites and their
            // order after OK.
            ResultFavoriteFonts = AppSettings.FavoriteFonts;

            // ショートカットタブ（v2.40）
            AppSettings.ShortcutAddBubble = _txtShortcut[0].Text.Trim();
            AppSettings.ShortcutAddStamp = _txtShortcut[1].Text.Trim();
            AppSettings.ShortcutAddMaterial = _txtShortcut[2].Text.Trim();
            AppSettings.ShortcutAddTag = _txtShortcut[3].Text.Trim();

            // Every value above is persisted in this one call; nothing is saved earlier, and
            // Cancel never reaches it.
            AppSettings.Save();
        }

        // ============================================================
        // ショートカットキー入力（v2.40: キー操作で割り当て。BackSpace/Delete で無しに戻す）
        // ============================================================
        private void CaptureShortcut(int idx, KeyEventArgs e)
        {
            // Suppressing the key press and marking it handled keeps the typed character out of
            // the box, so the slot text is set only by this method or the clear button.
            e.SuppressKeyPress = true;
            e.Handled = true;
            var tb = _txtShortcut[idx];

            // KeyCode excludes modifiers, so Ctrl+Back or Shift+Delete also clear the slot.
            if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete)
            {
                tb.Text = "";
                return;
            }
            // Key and modifiers are OR-ed into one Keys value, for example Ctrl+B becomes
            // Keys.Control | Keys.B, which is the form ShortcutKeys checks and formats.
            Keys combined = e.KeyCode | e.Modifiers;
            string reason;
            if (!ShortcutKeys.IsAssignable(combined, out reason))
            {
                // 修飾キーだけを押している途中は何も言わない
                Keys keyOnly = combined & Keys.KeyCode;
                // While only a modifier is held, the key part is ControlKey, ShiftKey or Menu and
                // the combination is still incomplete, so no message is shown; any other rejected
                // key reports the reason.
                if (keyOnly != Keys.None && keyOnly != Keys.ControlKey
                    && keyOnly != Keys.ShiftKey && keyOnly != Keys.Menu)
                    ShowKeyMsg(reason);
                return;
            }
            // Checks run in order: assignable, then not reserved by a built-in command, then not
            // used by another slot; the first failure shows a message and leaves this slot as it
            // was.
            if (ShortcutKeys.IsReserved(combined))
            {
                ShowKeyMsg(ShortcutKeys.Format(combined) + " は内蔵ショートカットで使用中です。");
                return;
            }
            string text = ShortcutKeys.Format(combined);
            for (int i = 0; i < 4; i++)
            {
                // Compares the formatted text with the other three slots, ignoring case, and skips
                // this slot so pressing its own key again is accepted.
                if (i != idx && string.Equals(_txtShortcut[i].Text, text, StringComparison.OrdinalIgnoreCase))
                {
                    ShowKeyMsg(text + " は他の＋ボタンに割り当て済みです。");
                    return;
                }
            }
            tb.Text = text;
        }

        private void ShowKeyMsg(string m)
        {
            MessageBox.Show(this, m, "ショートカット", MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        // ============================================================
        // 保存タブのUI更新
        // ============================================================
        private void UpdateSaveDestUI()
        {
            // Each suffix box is editable only when its destination is chosen; the name UI is
            // refreshed too because the overwrite warning depends on the same-folder radio.
            _txtFolderSuffix.Enabled = _radSiblingFolder.Checked;
            _txtSubFolderSuffix.Enabled = _radSubFolder.Checked;
            UpdateSaveNameUI();
        }

        private void UpdateSaveNameUI()
        {
            _txtFileSuffix.Enabled = _radAppendSuffix.Checked;
            // Same folder plus same name is the only pair that writes over the source. Resizing
            // waits until the window is shown, since the handle does not exist during
            // LoadFromSettings and OnShown does the first fit; FitToContent only grows, so hiding
            // the warning later never shrinks the window.
            _lblOverwriteWarn.Visible = _radSameFolder.Checked && _radSameName.Checked;

            // v2.25修正4: 表示内容にぴったり合わせる（警告出入りで押し出されずに見えるよう拡張）
            if (IsHandleCreated && Visible)
                FitToContent();
        }

        /// <summary>v2.33: モニタの拡大率と選択値から、実際の倍率の目安を表示する</summary>
        private void UpdateUiScaleInfo()
        {
            // Returns early if the preview label has not been created yet.
            if (_lblUiScaleNow == null) return;
            // Converts the window DPI to a percent of 96, for example 144 DPI gives 150; reading
            // Handle creates the window handle if it does not exist yet.
            int mon = (int)((UiScaler.DpiOfWindow(Handle) * 100) / 96);
            // No selection counts as 100%; otherwise index n gives 100 + 25n.
            int sel = 100 + (_cmbUiScale.SelectedIndex < 0 ? 0 : _cmbUiScale.SelectedIndex * 25);
            bool follow = _chkFollowDpi.Checked;
            // With follow on, the two factors multiply in integer math: monitor 150 and extra 125
            // give 150 * 125 / 100 = 187, the fraction dropped. With follow off, only the chosen
            // percent applies.
            int eff = follow ? (mon * sel / 100) : sel;
            _lblUiScaleNow.Text = follow
                ? $"現在のモニタ: {mon}% × さらに拡大 {sel}% ＝ 実際の倍率 {eff}%"
                : $"モニタの拡大率に合わせないため、実際の倍率は {eff}%";
        }

        private void UpdateFormatUI()
        {
            // Quality applies only to the lossy formats, so PNG greys out the label, slider and
            // readout together.
            bool useQuality = _radFmtJpg.Checked || _radFmtWebp.Checked;
            _lblQuality.Enabled = useQuality;
            _trkQuality.Enabled = useQuality;
            _lblQualityVal.Enabled = useQuality;
        }

        /// <summary>
        /// 保存タブの表示内容が収まるようにウィンドウの高さを伸ばす
        /// （画面の作業領域を超えない）。上と左の位置は変えない。
        /// </summary>
        private void FitToContent()
        {
            // Expects the save tab's only child to be the scrolling table from BuildSaveTab, and
            // measures the lowest bottom edge among its visible children.
            if (_tabSave.Controls.Count == 0) return;
            var content = _tabSave.Controls[0];

            int contentBottom = 0;
            foreach (Control c in content.Controls)
                if (c.Visible && c.Bottom > contentBottom) contentBottom = c.Bottom;
            // No visible child means there is nothing to fit.
            if (contentBottom == 0) return;
            // Adds the table's bottom padding plus 8 pixels of room.
            contentBottom += content.Padding.Bottom + 8;

            // Example: a content bottom of 714 against a tab client height of 650 needs 64 more
            // pixels, so an 800-pixel window grows to 864, or to the working-area height minus 40
            // if that is smaller (any area under 904).
            int needed = contentBottom - _tabSave.ClientSize.Height;
            // Never shrinks: a window that is already tall enough is left alone.
            if (needed <= 0) return;

            var work = Screen.FromControl(this).WorkingArea;
            // Only Height changes and the top and left stay put, which is why OnShown places the
            // window afterwards.
            Height = Math.Min(Height + needed, work.Height - 40);
        }

        /// <summary>
        /// 作業領域の横中央・上から1/4の位置に置き、画面内に収める。
        /// 何度呼んでも同じ値（冪等）にしてある。
        /// </summary>
        private void PlaceOnScreen()
        {
            // Centres horizontally and puts the top a quarter of the spare height down: in a 1920
            // x 1040 working area at the origin, a 700 x 900 window lands at left 610, top 35.
            var work = Screen.FromControl(this).WorkingArea;
            int left = work.Left + Math.Max(0, (work.Width - Width) / 2);
            int top = work.Top + Math.Max(0, (work.Height - Height) / 4);
            // A window wider or taller than the area gets a negative spare size, which Max turns
            // into 0, so its left or top edge stays at the area's edge instead of going off
            // screen.
            if (left + Width > work.Right) left = Math.Max(work.Left, work.Right - Width);
            if (top + Height > work.Bottom) top = Math.Max(work.Top, work.Bottom - Height);
            StartPosition = FormStartPosition.Manual;
            Location = new Point(left, top);
        }

        /// <summary>
        /// コンボボックスは最長項目に幅を合わせる。
        /// </summary>
        private void FitComboToItems(ComboBox cmb)
        {
            // A missing or empty combo is left as it is.
            if (cmb == null || cmb.Items.Count == 0) return;
            int max = 0;
            foreach (object it in cmb.Items)
                max = Math.Max(max, TextRenderer.MeasureText(it.ToString(), cmb.Font).Width);
            // Adds the scroll-bar width as room for the drop-down arrow plus 12 pixels; the combo
            // is only ever widened, never narrowed.
            int need = max + SystemInformation.VerticalScrollBarWidth + 12;
            if (cmb.Width < need) cmb.Width = need;
        }

        /// <summary>
        /// First-show layout: refresh the scale preview now that the window is real, widen the two
        /// combos to their longest items, fit the height to the save tab, and only then place on
        /// screen, because placing first could leave the grown window past the working area.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            UpdateUiScaleInfo();   // v2.33: 実際の倍率の目安
            FitComboToItems(_cmbSmmAuto);   // v2.35
            FitComboToItems(_cmbUiScale);
            // v2.25修正4: 使わないタブに引っ張られず「保存」タブだけに合わせる
            FitToContent();
            // 背を伸ばしたあとに画面内へ収める（順序が大事）
            PlaceOnScreen();
        }

        // ============================================================
        // フォントタブ
        // ============================================================
        private void UpdateFontButtons()
        {
            // Delete needs a selection, up needs one below the top and down needs one above the
            // bottom; with no selection (-1) all three are off.
            int selIdx = _lstFonts.SelectedIndex;
            int count = _lstFonts.Items.Count;
            _btnFontDelete.Enabled = selIdx >= 0;
            _btnFontUp.Enabled = selIdx > 0;
            _btnFontDown.Enabled = selIdx >= 0 && selIdx < count - 1;
        }

        /// <summary>
        /// Rebuilds the favourites list from AppSettings in stored order, so its item order becomes
        /// the order saved on OK.
        /// </summary>
        private void LoadFavoriteFonts()
        {
            _lstFonts.Items.Clear();
            foreach (var f in AppSettings.FavoriteFonts)
                _lstFonts.Items.Add(f);
        }

        /// <summary>
        /// フォント名が実際にインストールされているか調べる（v2.26）。
        /// 存在しない名前を new FontFamily() すると ArgumentException になるので握りつぶす。
        /// </summary>
        private static bool IsFontInstalled(string name)
        {
            // Null or empty names count as not installed without trying to construct a family.
            if (string.IsNullOrEmpty(name)) return false;
            try
            {
                // Constructing the family is the test itself; it is disposed at once because only
                // success matters.
                using (var ff = new FontFamily(name))
                    return true;
            }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// お気に入り一覧の描画（v2.26）。
        /// このPCにないフォントは "（未インストール）" を付け、淡い色で出す。
        /// </summary>
        private void LstFonts_DrawItem(object sender, DrawItemEventArgs e)
        {
            // The index is -1 when the list is empty but still asked to paint, so nothing is
            // drawn.
            if (e.Index < 0) return;
            e.DrawBackground();
            string name = (string)_lstFonts.Items[e.Index];
            // The lookup runs on every paint of every row, so the shown state follows the machine
            // without reloading the list.
            bool avail = IsFontInstalled(name);
            // A missing font gets a suffix and a muted color only when drawn; the stored item
            // keeps the plain name, so saving writes the name unchanged.
            string text = avail ? name : (name + "（未インストール）");
            using (var br = new SolidBrush(avail ? _lstFonts.ForeColor
                                                 : Color.FromArgb(150, 130, 90)))
            {
                e.Graphics.DrawString(text, e.Font, br, e.Bounds);
            }
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Rebuilds the installed list on every call; BeginUpdate and EndUpdate stop the list from
        /// redrawing for each added name.
        /// </summary>
        private void LoadAllFonts(string filter = "")
        {
            _lstAllFonts.BeginUpdate();
            _lstAllFonts.Items.Clear();
            // The font collection is disposed once the names are copied out as strings.
            using (var coll = new System.Drawing.Text.InstalledFontCollection())
            {
                // Keeps names containing the filter at any position, ignoring case, so a filter of
                // "go" matches "Go" or "GO" anywhere in a name; the result is sorted with the
                // default string comparer.
                var names = coll.Families.Select(f => f.Name)
                    .Where(name => string.IsNullOrEmpty(filter) ||
                                   name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(name => name)
                    .ToList();
                foreach (var n in names)
                    _lstAllFonts.Items.Add(n);
            }
            _lstAllFonts.EndUpdate();
        }

        /// <summary>
        /// Each keystroke in the search box re-runs the full enumeration with the new text.
        /// </summary>
        private void FilterAllFonts(string filter)
        {
            LoadAllFonts(filter);
        }

        private void AddSelectedFont()
        {
            // Nothing happens without a selection in the installed list.
            if (_lstAllFonts.SelectedItem == null) return;
            string fontName = (string)_lstAllFonts.SelectedItem;
            // Contains uses string equality, so a name that differs only in case is not a
            // duplicate; an exact duplicate gets a message and is not added.
            if (_lstFonts.Items.Contains(fontName))
            {
                ShowInfo($"「{fontName}」は既に登録されています。");
                return;
            }
            _lstFonts.Items.Add(fontName);
            // Selects the new last entry so the move and delete buttons act on it at once.
            _lstFonts.SelectedIndex = _lstFonts.Items.Count - 1;
            UpdateFontButtons();
        }

        private void DeleteSelectedFont()
        {
            // After removal the selection stays at the same position or moves to the new last
            // entry: deleting index 2 of 3 selects index 1. An emptied list keeps no selection.
            int idx = _lstFonts.SelectedIndex;
            if (idx < 0) return;
            _lstFonts.Items.RemoveAt(idx);
            if (_lstFonts.Items.Count > 0)
                _lstFonts.SelectedIndex = Math.Min(idx, _lstFonts.Items.Count - 1);
            UpdateFontButtons();
        }

        private void MoveFontUp()
        {
            // Removing and reinserting moves the item one place up; the selection is restored by
            // index, and setting SelectedIndex raises SelectedIndexChanged, which refreshes the
            // buttons.
            int idx = _lstFonts.SelectedIndex;
            if (idx <= 0) return;
            var item = _lstFonts.Items[idx];
            _lstFonts.Items.RemoveAt(idx);
            _lstFonts.Items.Insert(idx - 1, item);
            _lstFonts.SelectedIndex = idx - 1;
        }

        private void MoveFontDown()
        {
            // Mirror of MoveFontUp one place down; the bottom row or no selection does nothing.
            int idx = _lstFonts.SelectedIndex;
            if (idx < 0 || idx >= _lstFonts.Items.Count - 1) return;
            var item = _lstFonts.Items[idx];
            _lstFonts.Items.RemoveAt(idx);
            _lstFonts.Items.Insert(idx + 1, item);
            _lstFonts.SelectedIndex = idx + 1;
        }

        // ============================================================
        // ヘルパー
        // ============================================================
        private void ShowInfo(string msg)
        {
            MessageBox.Show(this, msg, "情報", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static void SetAppColorBtn(Button btn, Color bg)
        {
            btn.BackColor = bg;
            // Perceived brightness from channel weights of 299, 587 and 114 per thousand in
            // integer math: white gives 255, pure red gives 76. Above 128 the text turns dark,
            // otherwise light, so the caption stays readable on any chosen color.
            int br = (bg.R * 299 + bg.G * 587 + bg.B * 114) / 1000;
            btn.ForeColor = (br > 128)
                ? Color.FromArgb(26, 18, 0)
                : Color.FromArgb(255, 248, 224);
        }

        protected override void Dispose(bool disposing)
        {
            // The component container is disposed only on explicit disposal; the base form then
            // releases its controls.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        // ============================================================
        // UI構築（v2.33: 固定座標の配置をTableLayoutPanelによる配置に置き換え）
        //   文字サイズを大きくしても見切れないよう、各行は自動で伸び、
        //   収まらない場合はスクロールバーを出します。
        // ============================================================
        private void InitializeComponent()
        {
            Text = "設定";
            ClientSize = new Size(660, 760);
            MinimumSize = new Size(560, 620);
            Padding = new Padding(8, 8, 8, 0);
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(42, 30, 0);
            ForeColor = Color.FromArgb(255, 248, 224);
            AutoScaleMode = AutoScaleMode.None;
            // v2.28修正2: フォントをフォームのDPIに任せて肥大化させない
            Font = new Font("Meiryo UI", 9f);

            _tabMain = new TabControl { Dock = DockStyle.Fill };
            // タブの字を読みやすく（v2.25修正1／v2.33: 24→28）
            ThemedTab.Apply(_tabMain, 110, 28);
            _tabSave = new TabPage("保存") { BackColor = Color.FromArgb(42, 30, 0) };
            _tabFont = new TabPage("フォント") { BackColor = Color.FromArgb(42, 30, 0) };
            _tabLink = new TabPage("連携") { BackColor = Color.FromArgb(42, 30, 0) };
            _tabKeys = new TabPage("ショートカット") { BackColor = Color.FromArgb(42, 30, 0) };
            _tabView = new TabPage("表示") { BackColor = Color.FromArgb(42, 30, 0) };
            _tabMain.TabPages.AddRange(new[] { _tabSave, _tabFont, _tabLink, _tabKeys, _tabView });

            BuildSaveTab();
            BuildFontTab();
            BuildLinkTab();
            BuildKeysTab();
            BuildViewTab();

            // ---- OKボタン・キャンセルボタン（v2.33: 余白を加えて分かりやすく）
            _btnOk = new Button
            {
                Text = "OK",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(88, 30),
                Padding = new Padding(10, 0, 10, 0),
                Margin = new Padding(4, 0, 4, 0),
                BackColor = Color.FromArgb(30, 100, 50),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Meiryo UI", 9f, FontStyle.Bold)
            };
            _btnOk.FlatAppearance.BorderColor = Color.FromArgb(20, 70, 35);

            _btnCancel = new Button
            {
                Text = "キャンセル",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(88, 30),
                Padding = new Padding(10, 0, 10, 0),
                Margin = new Padding(4, 0, 4, 0),
                BackColor = Color.FromArgb(58, 44, 0),
                ForeColor = Color.FromArgb(255, 248, 224),
                FlatStyle = FlatStyle.Flat
            };
            _btnCancel.FlatAppearance.BorderColor = Color.FromArgb(90, 68, 0);

            var btnPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 46,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 8, 4, 8),
                BackColor = Color.FromArgb(42, 30, 0),
                WrapContents = false
            };
            btnPanel.Controls.Add(_btnCancel);
            btnPanel.Controls.Add(_btnOk);

            Controls.AddRange(new Control[] { _tabMain, btnPanel });
        }

        /// <summary>保存タブ（v2.33: TableLayoutPanelで自動配置）</summary>
        private void BuildSaveTab()
        {
            // 保存先
            _radSameFolder = MakeRadio("元画像と同じフォルダ（ファイル名が同じなら上書き）");
            // Creates the six save-tab groups, each an auto-sizing GroupBox around a table, and
            // stacks them in one scrolling column.
            _radSiblingFolder = MakeRadio("同じ階層に末尾ワード付きフォルダを作成");
            _lblFolderSuffix = MakeLabel("フォルダ末尾ワード:");
            // The suffix boxes start with default texts, which LoadFromSettings replaces with the
            // stored values.
            _txtFolderSuffix = MakeTextBox(140, "_serif");
            _radSubFolder = MakeRadio("元フォルダのサブフォルダ");
            _lblSubFolderSuffix = MakeLabel("サブフォルダ末尾ワード:");
            _txtSubFolderSuffix = MakeTextBox(140, "");
            var noteSub = MakeLabel("※空欄＝フォルダ名と同名");
            noteSub.ForeColor = Color.FromArgb(160, 140, 80);

            // Rows are appended top to bottom in call order; each Add* helper takes the next row
            // index from RowCount.
            var destTable = MakeRowTable();
            AddSpanRow(destTable, _radSameFolder);
            AddSpanRow(destTable, _radSiblingFolder);
            AddPairRow(destTable, _lblFolderSuffix, _txtFolderSuffix);
            AddSpanRow(destTable, _radSubFolder);
            // The sub-folder box and its note sit side by side in one flow panel that fills the
            // input column.
            AddPairRow(destTable, _lblSubFolderSuffix,
                InlineRow(_txtSubFolderSuffix, noteSub));
            _grpSaveDest = MakeAutoGroup("保存先", destTable);

            // ファイル名
            _radSameName = MakeRadio("元のファイル名と同じ");
            _radAppendSuffix = MakeRadio("末尾にワードを付ける");
            _lblFileSuffix = MakeLabel("ファイル末尾ワード:");
            _txtFileSuffix = MakeTextBox(140, "_serif");
            _radTimestamp = MakeRadio("末尾に日時を付ける（例: 元名_20260819_143000）");
            // Visibility is set by UpdateSaveNameUI from the loaded radios, so the initial state
            // here does not last.
            _lblOverwriteWarn = MakeLabel("⚠ この組み合わせは元画像を上書きします");
            _lblOverwriteWarn.ForeColor = Color.FromArgb(255, 140, 60);

            var nameTable = MakeRowTable();
            AddSpanRow(nameTable, _radSameName);
            AddSpanRow(nameTable, _radAppendSuffix);
            AddPairRow(nameTable, _lblFileSuffix, _txtFileSuffix);
            AddSpanRow(nameTable, _radTimestamp);
            AddSpanRow(nameTable, _lblOverwriteWarn);
            _grpSaveName = MakeAutoGroup("ファイル名", nameTable);

            // 上書き時のバックアップ（v2.28）
            _chkBackupOverwritten = new CheckBox
            {
                Text = "上書きになるとき、上書きされる側のファイルをコピーして残す",
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 248, 224)
            };
            _txtBackupFolder = new TextBox
            {
                Width = 360,
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Color.FromArgb(255, 248, 224),
                BorderStyle = BorderStyle.FixedSingle
            };
            _btnBrowseBackupFolder = MakeButton("参照...");
            // Two columns: the first takes all spare width so the folder box stretches, the second
            // fits the browse button.
            var backupTable = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2
            };
            backupTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            backupTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            backupTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _chkBackupOverwritten.Margin = new Padding(3, 4, 3, 4);
            _chkBackupOverwritten.Anchor = AnchorStyles.Left;
            // Adding at RowCount and then incrementing appends a row; the check box spans both
            // columns.
            backupTable.Controls.Add(_chkBackupOverwritten, 0, backupTable.RowCount);
            backupTable.SetColumnSpan(_chkBackupOverwritten, 2);
            backupTable.RowCount++;
            backupTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _txtBackupFolder.Margin = new Padding(3, 7, 6, 6);
            _btnBrowseBackupFolder.Margin = new Padding(3, 4, 3, 4);
            backupTable.Controls.Add(_txtBackupFolder, 0, backupTable.RowCount);
            backupTable.Controls.Add(_btnBrowseBackupFolder, 1, backupTable.RowCount);
            backupTable.RowCount++;
            // Each note line gets its own auto-sized row spanning both columns.
            foreach (string txt in new[]
            {
                "指定フォルダの下に日付（例: 20260920）のフォルダを作ります。",
                "同じ日に同名が重なったら _2 _3 … を付けます。",
                "コピーなので、元のファイルは消えません。"
            })
            {
                var note = MakeLabel(txt);
                note.ForeColor = Color.FromArgb(160, 140, 80);
                note.Margin = new Padding(3, 2, 3, 2);
                note.Anchor = AnchorStyles.Left;
                backupTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                backupTable.Controls.Add(note, 0, backupTable.RowCount);
                backupTable.SetColumnSpan(note, 2);
                backupTable.RowCount++;
            }
            _grpBackup = MakeAutoGroup("上書き時のバックアップ", backupTable);

            // 保存形式
            _radFmtPng = MakeRadio("PNG（可逆・品質設定なし）");
            _radFmtJpg = MakeRadio("JPG");
            _radFmtWebp = MakeRadio("WebP");
            _lblQuality = MakeLabel("品質:");
            // Starts at 90 within 10 to 100; the readout below starts with the same text, so the
            // two agree before any load.
            _trkQuality = new TrackBar
            {
                AutoSize = false, Width = 210, Height = 34,
                Minimum = 10, Maximum = 100, Value = 90,
                TickFrequency = 10,
                BackColor = Color.FromArgb(42, 30, 0)
            };
            _lblQualityVal = new Label
            {
                Text = "90", AutoSize = false, Width = 60, Height = 23,
                ForeColor = Color.FromArgb(255, 153, 0),
                TextAlign = ContentAlignment.MiddleLeft
            };

            var fmtTable = MakeRowTable();
            // The three format radios share one flow panel, which makes them one exclusive group
            // apart from the other radios on this tab.
            AddSpanRow(fmtTable, InlineRow(_radFmtPng, _radFmtJpg, _radFmtWebp));
            AddPairRow(fmtTable, _lblQuality, InlineRow(_trkQuality, _lblQualityVal));
            _grpFormat = MakeAutoGroup("保存形式", fmtTable);

            // 編集状態（.smm）の保存（v2.29）
            _cmbSmmAuto = new ComboBox
            {
                Width = 300,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Color.FromArgb(255, 248, 224)
            };
            // Item order fixes the stored auto-save values 0, 1 and 2.
            _cmbSmmAuto.Items.AddRange(new object[]
            {
                "手動のみ（「編集状態を保存」を押したときだけ）",
                "画像を保存したときに一緒に保存",
                "画像を切り替えるたびに保存"
            });
            var smmTable = MakeRowTable();
            AddSpanRow(smmTable, _cmbSmmAuto);
            AddSpanRow(smmTable,
                MakeLabel("吹き出しを置いたままの状態を、画像の隣に <画像名>.smm で保存します。"));
            AddSpanRow(smmTable,
                MakeLabel("画像を開くと、隣に .smm があれば自動で読み込みます。"));
            _grpSmm = MakeAutoGroup("編集状態（.smm）の保存", smmTable);

            // 作業フォルダ（v2.30）
            _txtWorkFolder = new TextBox
            {
                Width = 360,
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Color.FromArgb(255, 248, 224),
                BorderStyle = BorderStyle.FixedSingle
            };
            _btnBrowseWorkFolder = MakeButton("参照...");
            var workTable = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1
            };
            workTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            workTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            workTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _txtWorkFolder.Margin = new Padding(3, 7, 6, 6);
            _btnBrowseWorkFolder.Margin = new Padding(3, 4, 3, 4);
            workTable.Controls.Add(_txtWorkFolder, 0, 0);
            workTable.Controls.Add(_btnBrowseWorkFolder, 1, 0);
            _grpWorkFolder = MakeAutoGroup("作業フォルダ（フォルダ参照時のデフォルト位置）", workTable);

            // 保存タブ内の各グループ
            var saveInner = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                AutoScroll = true,
                Padding = new Padding(6)
            };
            saveInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Group order here is the top-to-bottom order on the tab; each group fills its row's
            // width.
            foreach (var g in new[] { _grpSaveDest, _grpSaveName, _grpBackup, _grpFormat, _grpSmm, _grpWorkFolder })
            {
                g.Dock = DockStyle.Fill;
                g.Margin = new Padding(0, 0, 0, 8);
                saveInner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                // RowCount++ both supplies the row index and grows the table.
                saveInner.Controls.Add(g, 0, saveInner.RowCount++);
            }
            // 残りの高さは最後の行で受ける
            saveInner.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // A final percent row absorbs leftover height so the auto-sized groups stay packed at
            // the top.
            saveInner.RowCount++;
            // This must stay the tab's only child, since FitToContent measures Controls[0].
            _tabSave.Controls.Add(saveInner);
        }

        /// <summary>フォントタブ（v2.33: TableLayoutPanelで自動配置）</summary>
        private void BuildFontTab()
        {
            // Lays out two columns at 48 and 52 percent: the registered favourites with delete and
            // move buttons on the left, the installed fonts with search and add on the right.
            var lblReg = MakeLabel("登録済みフォント（セリフ入れで使用）");
            lblReg.Dock = DockStyle.Top;
            lblReg.Margin = new Padding(0, 0, 0, 6);

            _lstFonts = new ListBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Color.FromArgb(255, 248, 224),
                BorderStyle = BorderStyle.FixedSingle,
                IntegralHeight = false
            };

            _btnFontDelete = MakeButton("削除");
            _btnFontDelete.ForeColor = Color.FromArgb(255, 120, 110);
            _btnFontUp = MakeButton("↑");
            _btnFontDown = MakeButton("↓");
            var regBtns = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 6, 0, 0)
            };
            foreach (var b in new[] { _btnFontDelete, _btnFontUp, _btnFontDown })
            {
                b.Margin = new Padding(0, 0, 6, 0);
                b.MinimumSize = new Size(56, 32);
                regBtns.Controls.Add(b);
            }

            // 左カラム（登録済み）
            var regHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 10, 0) };
            // Docking is laid out in reverse order of adding, so the label, added last, takes the
            // top, the buttons take the bottom, and the list, added first, fills what remains.
            regHost.Controls.Add(_lstFonts);
            regHost.Controls.Add(regBtns);
            regHost.Controls.Add(lblReg);

            // 右カラム（インストール済み＋検索）
            _lblFontSearch = MakeLabel("検索:");
            _lblFontSearch.Anchor = AnchorStyles.Left;
            _lblFontSearch.Margin = new Padding(0, 6, 6, 0);
            // Hiragana IME mode switches Japanese input on when the box gets focus.
            _txtFontSearch = new TextBox
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Color.FromArgb(255, 248, 224),
                BorderStyle = BorderStyle.FixedSingle,
                ImeMode = System.Windows.Forms.ImeMode.Hiragana
            };
            var srchRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 0, 0, 8)
            };
            srchRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            srchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            srchRow.Controls.Add(_lblFontSearch, 0, 0);
            srchRow.Controls.Add(_txtFontSearch, 1, 0);

            var lblAll = MakeLabel("インストール済みフォント");
            lblAll.Dock = DockStyle.Top;
            lblAll.Margin = new Padding(0, 0, 0, 6);

            _lstAllFonts = new ListBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Color.FromArgb(255, 248, 224),
                BorderStyle = BorderStyle.FixedSingle,
                IntegralHeight = false
            };
            // 追加ボタンはリストの下に固定して、小さい画面でも見えるようにする
            _btnFontAdd = MakeButton("← 追加");
            _btnFontAdd.MinimumSize = new Size(96, 32);
            var addBtns = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 6, 0, 0)
            };
            addBtns.Controls.Add(_btnFontAdd);

            var allHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 0, 0, 0) };
            // Same reverse docking: the search row docks at the very top, the label below it, the
            // add button at the bottom, and the list fills the middle.
            allHost.Controls.Add(_lstAllFonts);
            allHost.Controls.Add(addBtns);
            allHost.Controls.Add(lblAll);
            allHost.Controls.Add(srchRow);

            var fontInner = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(6)
            };
            fontInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48f));
            fontInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52f));
            fontInner.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            fontInner.Controls.Add(regHost, 0, 0);
            fontInner.Controls.Add(allHost, 1, 0);
            _tabFont.Controls.Add(fontInner);
        }

        /// <summary>外部連携タブ（v2.34: アップデート確認欄を追加／v2.33: 自動配置）</summary>
        private void BuildLinkTab()
        {
            // Stacks three identical external-app groups, an update-check group and a note in one
            // scrolling column.
            var linkInner = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                AutoScroll = true,
                Padding = new Padding(6)
            };
            linkInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            // Loop index i fills slot i of each parallel array that WireEvents and
            // LoadFromSettings later use.
            for (int i = 0; i < 3; i++)
            {
                var t = new TableLayoutPanel
                {
                    Dock = DockStyle.Top,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    ColumnCount = 3
                };
                t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

                _txtAppName[i] = MakeTextBox(200, "");
                _txtAppName[i].ImeMode = System.Windows.Forms.ImeMode.Hiragana;
                _txtAppPath[i] = MakeTextBox(300, "");
                _btnAppBrowse[i] = MakeButton("参照...");
                // Starts with the default app color; LoadFromSettings then recolors it through
                // SetAppColorBtn, which also picks a readable text color.
                _btnAppColor[i] = new Button
                {
                    Text = "色",
                    Width = 60, Height = 32,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = ExternalApp.DefaultColor,
                    ForeColor = Color.FromArgb(255, 248, 224),
                    Margin = new Padding(3, 4, 3, 4)
                };
                _btnAppColor[i].FlatAppearance.BorderColor = Color.FromArgb(90, 68, 0);
                _txtAppPath[i].Anchor = AnchorStyles.Left | AnchorStyles.Right;

                AddLinkRow(t, MakeLabel("ボタン名:"), _txtAppName[i], _btnAppColor[i]);
                AddLinkRow(t, MakeLabel("パス:"), _txtAppPath[i], _btnAppBrowse[i]);

                var grp = MakeAutoGroup($"外部アプリ {i + 1}", t);
                grp.Dock = DockStyle.Fill;
                grp.Margin = new Padding(0, 0, 0, 8);
                linkInner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                linkInner.Controls.Add(grp, 0, linkInner.RowCount++);
            }

            // アップデート確認（v2.34）
            var updT = MakeRowTable();
            _chkCheckUpdate = new CheckBox
            {
                Text = "起動時に新しいバージョンがないか確認する",
                AutoSize = true, ForeColor = Color.FromArgb(255, 248, 224)
            };
            AddSpanRow(updT, _chkCheckUpdate);
            _btnCheckUpdateNow = MakeButton("今すぐ確認");
            AddSpanRow(updT, _btnCheckUpdateNow);
            // The note shows the running version taken from UpdateChecker.
            var updNote = MakeLabel("（現在のバージョン: " + UpdateChecker.CurrentVersion
                + "\r\n　DLsite版は自動でお知らせメールが届くため対象外です）");
            updNote.ForeColor = Color.FromArgb(160, 140, 80);
            AddSpanRow(updT, updNote);
            var grpUpd = MakeAutoGroup("アップデート確認", updT);
            grpUpd.Dock = DockStyle.Fill;
            grpUpd.Margin = new Padding(0, 0, 0, 8);
            linkInner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            linkInner.Controls.Add(grpUpd, 0, linkInner.RowCount++);

            var noteLink = MakeLabel("※ ボタン名が空のときは「外部アプリ1〜3」と表示します。\r\n※ 起動時は現在の画像のパスを引数で渡します。\r\n※ アップデート確認のときだけ、配布ページを読みにいきます（他の通信は行いません）。");
            noteLink.ForeColor = Color.FromArgb(160, 140, 80);
            noteLink.Margin = new Padding(4, 4, 4, 4);
            linkInner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            linkInner.Controls.Add(noteLink, 0, linkInner.RowCount++);
            // 残りの高さは最後の行で受ける
            linkInner.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            linkInner.RowCount++;

            _tabLink.Controls.Add(linkInner);
        }

        /// <summary>
        /// ショートカットタブ（v2.40）: ＋ボタンの定型ショートカットキーを
        /// 入力欄でのキー操作で割り当てる。
        /// BackSpace／Delete または「クリア」で解除する。
        /// </summary>
        private void BuildKeysTab()
        {
            // Label order matches slots 0 to 3, which LoadFromSettings and ApplyToSettings map to
            // the four shortcut settings.
            string[] labels = { "吹き出しを追加", "スタンプを追加", "素材を貼る", "タグから貼る" };
            var t = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3
            };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int i = 0; i < 4; i++)
            {
                // Read-only with ShortcutsEnabled off, so typing and clipboard shortcuts cannot
                // edit the text; keys still reach CaptureShortcut through KeyDown.
                _txtShortcut[i] = new TextBox
                {
                    Width = 200,
                    MinimumSize = new Size(200, 26),
                    ReadOnly = true,
                    ShortcutsEnabled = false,
                    TextAlign = HorizontalAlignment.Center,
                    BackColor = Color.FromArgb(60, 46, 8),
                    ForeColor = Color.FromArgb(255, 248, 224),
                    BorderStyle = BorderStyle.FixedSingle,
                    Cursor = Cursors.Hand,
                    Font = new Font("Meiryo UI", 9.5f)
                };
                _btnShortcutClear[i] = MakeButton("クリア");
                var lbl = MakeLabel(labels[i] + ":");
                // Takes the next row index and grows the table in one step.
                int row = t.RowCount++;
                t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                lbl.Margin = new Padding(4, 9, 8, 6);
                lbl.Anchor = AnchorStyles.Left;
                _txtShortcut[i].Margin = new Padding(3, 5, 10, 5);
                _txtShortcut[i].Anchor = AnchorStyles.Left;
                _btnShortcutClear[i].Margin = new Padding(3, 4, 3, 4);
                t.Controls.Add(lbl, 0, row);
                t.Controls.Add(_txtShortcut[i], 1, row);
                t.Controls.Add(_btnShortcutClear[i], 2, row);
            }

            var grp = MakeAutoGroup("右上の＋ボタンのショートカットキー", t);
            grp.Dock = DockStyle.Fill;
            grp.Margin = new Padding(0, 0, 0, 8);

            var note = MakeLabel("※ 入力欄をクリックしてキーを押すと割り当てられます（Ctrl か Alt を含めてください）。\r\n※ BackSpace / Delete または「クリア」で解除できます。\r\n※ 内蔵ショートカット（Ctrl+S 保存 / Ctrl+Z 元に戻す / Ctrl+C・V・D など）や\r\n　 他の＋ボタンと重複するキーは登録できません。");
            note.ForeColor = Color.FromArgb(160, 140, 80);
            note.Margin = new Padding(4, 4, 4, 4);

            var inner = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                AutoScroll = true,
                Padding = new Padding(6)
            };
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            inner.Controls.Add(grp, 0, 0);
            inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            inner.Controls.Add(note, 0, 1);
            inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // Three rows: the group, the note, and a percent row that holds the spare height.
            inner.RowCount = 3;
            _tabKeys.Controls.Add(inner);
        }

        /// <summary>表示タブ（v2.33: UIスケール設定）</summary>
        private void BuildViewTab()
        {
            // Builds the follow-DPI check box, the extra-scale combo and a preview label whose
            // text UpdateUiScaleInfo writes.
            var t = MakeRowTable();
            _chkFollowDpi = new CheckBox
            {
                Text = "モニタの拡大率に合わせる（推奨）",
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 248, 224)
            };
            AddSpanRow(t, _chkFollowDpi);
            _cmbUiScale = new ComboBox
            {
                Width = 120,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Color.FromArgb(255, 248, 224)
            };
            // Five entries, 100 to 200 in steps of 25; changing them needs matching changes to the
            // index formulas in LoadFromSettings, ApplyToSettings and UpdateUiScaleInfo.
            _cmbUiScale.Items.AddRange(new object[] { "100%", "125%", "150%", "175%", "200%" });
            // Starts at 100% so the selection is not -1 before the stored value loads.
            _cmbUiScale.SelectedIndex = 0;
            AddPairRow(t, MakeLabel("さらに拡大:"), _cmbUiScale);
            _cmbUiScale.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            // Starts empty; UpdateUiScaleInfo fills it.
            _lblUiScaleNow = MakeLabel("");
            _lblUiScaleNow.ForeColor = Color.FromArgb(160, 140, 80);
            AddSpanRow(t, _lblUiScaleNow);
            var note = MakeLabel(
                "※ この設定はモニタごとに記憶します（4Kは等倍、FHDは拡大、など）。\r\n" +
                "※ ウィンドウの位置・大きさ・パネルの分け方もモニタごとです。");
            note.ForeColor = Color.FromArgb(160, 140, 80);

            var grp = MakeAutoGroup("画面の大きさ", t);
            grp.Dock = DockStyle.Fill;
            grp.Margin = new Padding(0, 0, 0, 8);

            var inner = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                AutoScroll = true,
                Padding = new Padding(6)
            };
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            inner.Controls.Add(grp, 0, 0);
            inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            note.Margin = new Padding(4, 4, 4, 4);
            inner.Controls.Add(note, 0, 1);
            inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            inner.RowCount = 3;
            _tabView.Controls.Add(inner);
        }

        // ---- レイアウト補助（v2.33） ----
        /// <summary>外部連携タブの1行（ラベル／入力欄／ボタン）</summary>
        private void AddLinkRow(TableLayoutPanel t, Control label, Control input, Control button)
        {
            // Appends one auto-sized row: label in column 0, input in the stretching column 1,
            // button in column 2.
            int row = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            label.Margin = new Padding(4, 7, 6, 6);
            label.Anchor = AnchorStyles.Left;
            input.Margin = new Padding(3, 4, 6, 4);
            button.Margin = new Padding(3, 4, 3, 4);
            t.Controls.Add(label, 0, row);
            t.Controls.Add(input, 1, row);
            t.Controls.Add(button, 2, row);
        }

        // ---- v2.33 ヘルパー: レイアウト ----
        private RadioButton MakeRadio(string text)
        {
            return new RadioButton
            {
                Text = text, AutoSize = true,
                ForeColor = Color.FromArgb(255, 248, 224)
            };
        }
        private Label MakeLabel(string text)
        {
            return new Label
            {
                Text = text, AutoSize = true,
                ForeColor = Color.FromArgb(200, 168, 74)
            };
        }
        private TextBox MakeTextBox(int width, string text)
        {
            return new TextBox
            {
                Width = width, Text = text,
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Color.FromArgb(255, 248, 224),
                BorderStyle = BorderStyle.FixedSingle
            };
        }
        /// <summary>
        /// The FlatAppearance initializer sets the border color on the button's existing
        /// FlatAppearance object instead of assigning a new one; the minimum size keeps short
        /// captions at a usable width.
        /// </summary>
        private Button MakeButton(string text)
        {
            return new Button
            {
                Text = text, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(80, 32),
                Padding = new Padding(8, 0, 8, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(58, 44, 0),
                ForeColor = Color.FromArgb(255, 248, 224),
                FlatAppearance = { BorderColor = Color.FromArgb(90, 68, 0) }
            };
        }
        /// <summary>中身の高さ＋見出しに応じてグループ枠が伸びる（縦に自動で伸びる）</summary>
        private GroupBox MakeAutoGroup(string title, Control content)
        {
            // Controls = { content } adds the content through a collection initializer; with the
            // content docked at the top and the group auto-sized, the frame's height follows the
            // content.
            return new GroupBox
            {
                Text = title,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8, 4, 8, 8),
                ForeColor = Color.FromArgb(245, 196, 0),
                Font = new Font("Meiryo UI", 8.5f),
                Controls = { content }
            };
        }
        /// <summary>見出し列＋入力列のラベル付きパネル（グループの中身用）</summary>
        private TableLayoutPanel MakeRowTable()
        {
            // Column 0 auto-fits the widest label and column 1 takes the rest, so the inputs of
            // all pair rows line up.
            return new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.AutoSize),
                    new ColumnStyle(SizeType.Percent, 100f)
                }
            };
        }
        /// <summary>2列にまたがる1行（ラジオボタンやラベル）</summary>
        private void AddSpanRow(TableLayoutPanel t, Control c)
        {
            // Spans both columns so long radio or label text is not squeezed into the label
            // column.
            int row = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            c.Margin = new Padding(3, 4, 3, 4);
            c.Anchor = AnchorStyles.Left;
            t.Controls.Add(c, 0, row);
            t.SetColumnSpan(c, 2);
        }
        /// <summary>見出し列＋入力の1行（- [ ラベル ][入力欄] - の形）</summary>
        private void AddPairRow(TableLayoutPanel t, Control label, Control input)
        {
            int row = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The 22-pixel left margin, against 3 for span rows, indents the labelled input under
            // the row above it.
            label.Margin = new Padding(22, 7, 6, 6);
            label.Anchor = AnchorStyles.Left;
            input.Margin = new Padding(3, 3, 3, 3);
            input.Anchor = AnchorStyles.Left;
            t.Controls.Add(label, 0, row);
            t.Controls.Add(input, 1, row);
        }
        /// <summary>複数の部品を横に並べる（ラジオボタン3つ など）</summary>
        private Control InlineRow(params Control[] items)
        {
            // A non-wrapping left-to-right flow keeps the items on one line; the panel has no
            // margin, and each item's margin is overwritten with 10 pixels of room on its right.
            var panel = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0)
            };
            foreach (var c in items)
            {
                c.Margin = new Padding(3, 4, 10, 4);
                panel.Controls.Add(c);
            }
            return panel;
        }
    }
}
