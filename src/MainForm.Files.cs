/*
 * Connects the editing-panel controls to a shared change handler and to their value labels, and
 * handles how images are opened: a whole folder, one file, a dropped file, or a saved .smm edit
 * state. Folder loading builds a sorted list of supported files in `_fileList` and opens entries
 * by index through LoadImageByIndex, which loads the canvas and then restores any matching .smm.
 * `_currentFolder`, `_currentFilePath`, `_fileList`, `_currentFileIdx` and `_isDirty` are shared
 * across these paths. A mode switch must first set the radios silently with SetModeRadio and then
 * call ApplyModeReset, which clears that state and shows or hides the folder-only controls.
 */
using System;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RallaDor
{
    public partial class MainForm : Form
    {
        // ================================================================
        // パネルのイベント配線
        // ================================================================
        private void WirePanelSync()
        {
            // Every slider listed here raises PanelControl_Changed. Several also get a label
            // handler further down; delegates run in the order they were added, so
            // PanelControl_Changed runs before the label text is refreshed.
            foreach (var trk in new[] {
                _trkFillOpacity, _trkStrokeWidth, _trkStrokeOutlineWidth, _trkTailWidth, _trkRotation,
                _trkFontSize, _trkOutlineWidth,
                _trkCharSpacingV, _trkCharSpacingH, _trkLineSpacingV, _trkPadX, _trkPadY,
                _trkHandDrawn, _trkSpikeDepth,
                _trkBurstAngular, _trkBurstSpikeLen, _trkBurstSpikeCount })
                trk.ValueChanged += (s, e) => PanelControl_Changed(s, e);

            // チェックボックスは全て即時反映
            var checks = new[] { _chkTailEnabled, _chkStrokeOutline, _chkOutlineEnabled, _chkHandDrawn, _chkCenterText, _chkAutoFitFont };
            // The same `checks` array is subscribed again just below, so each of these checkboxes
            // first runs PanelControl_Changed and then UpdateOptionalRows.
            foreach (var chk in checks) chk.CheckedChanged += (s, e) => PanelControl_Changed(s, e);

            // 関連行の表示切り替え（ネストしたチェック群）
            foreach (var chk in checks)
                chk.CheckedChanged += (s, e) => UpdateOptionalRows();

            // スライダーのラベル更新
            _chkAutoFitFont.CheckedChanged += (s, e) => UpdateFontSizeLabel();

            // The two burst checkboxes are kept out of `checks`, so toggling them refreshes the
            // panel but never calls UpdateOptionalRows.
            _chkBurstSymmetric.CheckedChanged += (s, e) => PanelControl_Changed(s, e);
            _chkBurstCornerCusp.CheckedChanged += (s, e) => PanelControl_Changed(s, e);

            // コンボボックス・テキストボックス
            foreach (var cmb in new[] { _cmbFont, _cmbDirection, _cmbVerticalAlign, _cmbHorizontalAlign })
                cmb.SelectedIndexChanged += (s, e) => PanelControl_Changed(s, e);
            // Raised on every keystroke, so each edit to the text goes through
            // PanelControl_Changed at once.
            _txtSerifText.TextChanged += (s, e) => PanelControl_Changed(s, e);

            // 素材（スタンプ）タブ
            _trkStampSize.ValueChanged += (s, e) => PanelControl_Changed(s, e);
            _trkStampRotation.ValueChanged += (s, e) => PanelControl_Changed(s, e);

            // 素材（絵文字）タブ
            foreach (var trk in new[] { _trkMaterialSize, _trkMaterialOutlineWidth, _trkMaterialRotation, _trkMaterialWobble })
                trk.ValueChanged += (s, e) => PanelControl_Changed(s, e);
            // The material tilt/size randomness sliders subscribed next do not call
            // PanelControl_Changed; they only store defaults and schedule a settings save.
            _chkMaterialOutline.CheckedChanged += (s, e) => PanelControl_Changed(s, e);
            // 独自パラメータ（配置ランダム・吹き出し素材）のデフォルトはグローバル設定へ
            foreach (var trk in new[] { _trkMaterialTiltRandom, _trkMaterialSizeRandom })
                trk.ValueChanged += (s, e) => { StoreMaterialDefaults(); ScheduleSettingsSave(); };

            // Label updaters only format text. Size and pads show "%", rotations show "°", and the
            // random ranges add a "±" prefix.
            _trkMaterialSize.ValueChanged += (s, e) => _lblMaterialSizeVal.Text = _trkMaterialSize.Value + "%";
            _trkMaterialOutlineWidth.ValueChanged += (s, e) => _lblMaterialOutlineWidthVal.Text = _trkMaterialOutlineWidth.Value.ToString();
            _trkMaterialRotation.ValueChanged += (s, e) => _lblMaterialRotationVal.Text = _trkMaterialRotation.Value + "°";
            _trkMaterialWobble.ValueChanged += (s, e) => _lblMaterialWobbleVal.Text = _trkMaterialWobble.Value.ToString();
            _trkMaterialTiltRandom.ValueChanged += (s, e) => _lblMaterialTiltRandomVal.Text = "±" + _trkMaterialTiltRandom.Value;
            _trkMaterialSizeRandom.ValueChanged += (s, e) => _lblMaterialSizeRandomVal.Text = "±" + _trkMaterialSizeRandom.Value + "%";
            // The bubble checkbox does not go through PanelControl_Changed. It shows or hides the
            // bubble options and stores the new default.
            _chkMaterialBubble.CheckedChanged += (s, e) => { UpdateMaterialBubbleVisible(); StoreMaterialDefaults(); ScheduleSettingsSave(); };
            // 吹き出し素材の形は既定値に記憶し、新しく置くときにも引き継ぐ
            _cmbMaterialBubbleTemplate.SelectedIndexChanged += (s, e) =>
            {
                // While `_suppressMaterialBubbleTemplate` is set, selection changes neither store
                // defaults nor schedule a save.
                if (!_suppressMaterialBubbleTemplate) { StoreMaterialDefaults(); ScheduleSettingsSave(); }
            };
            // Each pad slider gets two handlers, and they run in this order: the defaults are
            // stored and a save is scheduled first, then the panel change is applied.
            foreach (var trk in new[] { _trkMaterialPadX, _trkMaterialPadY })
            {
                trk.ValueChanged += (s, e) => { StoreMaterialDefaults(); ScheduleSettingsSave(); };
                trk.ValueChanged += (s, e) => PanelControl_Changed(s, e);  // 吹き出し素材の余白は描画中の素材へも反映
            }
            _trkMaterialPadX.ValueChanged += (s, e) => _lblMaterialPadXVal.Text = _trkMaterialPadX.Value + "%";
            _trkMaterialPadY.ValueChanged += (s, e) => _lblMaterialPadYVal.Text = _trkMaterialPadY.Value + "%";
            _trkFillOpacity.ValueChanged += (s, e) => _lblFillOpacityVal.Text = _trkFillOpacity.Value + "%";
            // FormatFontSize is reused for the stroke, tail, hand-drawn, outline and stamp-size
            // labels, so all of them share one number format.
            _trkStrokeWidth.ValueChanged += (s, e) => _lblStrokeWidthVal.Text = FormatFontSize(_trkStrokeWidth.Value);
            _trkStrokeOutlineWidth.ValueChanged += (s, e) => _lblStrokeOutlineWidthVal.Text = FormatFontSize(_trkStrokeOutlineWidth.Value);
            _trkTailWidth.ValueChanged += (s, e) => _lblTailWidthVal.Text = FormatFontSize(_trkTailWidth.Value);
            _trkRotation.ValueChanged += (s, e) => _lblRotationVal.Text = _trkRotation.Value + "°";
            _trkHandDrawn.ValueChanged += (s, e) => _lblHandDrawnVal.Text = FormatFontSize(_trkHandDrawn.Value);
            _trkSpikeDepth.ValueChanged += (s, e) => _lblSpikeDepthVal.Text = _trkSpikeDepth.Value + "%";
            _trkBurstAngular.ValueChanged += (s, e) => _lblBurstAngularVal.Text = _trkBurstAngular.Value + "%";
            _trkBurstSpikeLen.ValueChanged += (s, e) => _lblBurstSpikeLenVal.Text = _trkBurstSpikeLen.Value + "%";
            // A spike count of 0 shows the automatic label instead of a number.
            _trkBurstSpikeCount.ValueChanged += (s, e) => _lblBurstSpikeCountVal.Text = _trkBurstSpikeCount.Value == 0 ? "自動" : _trkBurstSpikeCount.Value.ToString();
            _trkFontSize.ValueChanged += (s, e) => UpdateFontSizeLabel();
            _trkOutlineWidth.ValueChanged += (s, e) => _lblOutlineWidthVal.Text = FormatFontSize(_trkOutlineWidth.Value);
            // Spacing sliders hold hundredths. A value of 125 displays as "1.25".
            _trkCharSpacingV.ValueChanged += (s, e) => _lblCharSpacingVVal.Text = (_trkCharSpacingV.Value / 100.0).ToString("F2");
            _trkCharSpacingH.ValueChanged += (s, e) => _lblCharSpacingHVal.Text = (_trkCharSpacingH.Value / 100.0).ToString("F2");
            _trkLineSpacingV.ValueChanged += (s, e) => _lblLineSpacingVVal.Text = (_trkLineSpacingV.Value / 100.0).ToString("F2");
            _trkPadX.ValueChanged += (s, e) => _lblPadXVal.Text = _trkPadX.Value + "%";
            _trkPadY.ValueChanged += (s, e) => _lblPadYVal.Text = _trkPadY.Value + "%";
            _trkStampSize.ValueChanged += (s, e) => _lblStampSizeVal.Text = FormatFontSize(_trkStampSize.Value);
            _trkStampRotation.ValueChanged += (s, e) => _lblStampRotationVal.Text = _trkStampRotation.Value + "°";

            // The direction combo already raised PanelControl_Changed through the combo loop
            // above; this second handler then updates the direction-specific UI.
            _cmbDirection.SelectedIndexChanged += (s, e) => UpdateDirectionUI();
        }


        /// <summary>
        /// Lets the user pick a folder, stores it as the base folder for sub-folder navigation, and
        /// loads its images.
        /// </summary>
        private void OpenFolder()
        {
            // The dialog starts at the folder currently loaded, which is empty in file mode.
            using (var dlg = new FolderBrowserDialog { Description = "フォルダを選択", SelectedPath = _currentFolder })
            {
                // On cancel, nothing changes: not the base folder, the settings, nor the loaded
                // list.
                if (FolderDialogPlacer.ShowDialog(dlg, this) != DialogResult.OK) return;
                // 基本フォルダを更新（サブフォルダ移動はこの基本フォルダ起点で計算される）
                AppSettings.ImageBaseFolder = dlg.SelectedPath;
                // The base folder is saved right away instead of through ScheduleSettingsSave.
                AppSettings.Save();
                // The label and sub-folder combo are rebuilt before LoadFolder, so
                // SyncSubFolderCombo inside LoadFolder finds the new entries.
                UpdateFolderLabel();
                LoadFolder(dlg.SelectedPath);
            }
        }

        // ----------------------------------------------------------------
        // フォルダ・ファイル操作
        // ----------------------------------------------------------------
        private void LoadFolder(string folder)
        {
            // Switches the UI back from file mode first, because the rest of this method fills
            // folder-mode state.
            EnsureFolderModeUi();
            _currentFolder = folder;
            // Only files directly in the folder are listed, not those in sub-folders. The
            // extension is lowered before the lookup, so ".PNG" matches ".png". The order is by
            // full path, which fixes the numbering shown as "n / total".
            _fileList = Directory.GetFiles(folder)
                .Where(f => SupportedExts.Contains(Path.GetExtension(f).ToLower()))
                .OrderBy(f => f)
                .ToList();

            // The folder goes into the history and the settings save is scheduled, not written
            // immediately.
            AppSettings.AddFolderHistory(folder);
            ScheduleSettingsSave();
            // Thumbnails are rebuilt from the new `_fileList` before the first image is opened.
            RefreshThumbnails(false);
            SyncSubFolderCombo(folder);
            // With at least one image, the first one opens through LoadImageByIndex, which also
            // handles auto-save and the unsaved-changes prompt. With none, the file labels are
            // cleared and a warning names the folder.
            if (_fileList.Count > 0) LoadImageByIndex(0);
            else { _lblFileName.Text = ""; _lblIndex.Text = ""; ShowWarn("画像がありません: " + Path.GetFileName(folder)); }
        }

        /// <summary>
        /// `refreshSubFolders` lets a caller update only the label and tooltip without rebuilding
        /// the combo.
        /// </summary>
        private void UpdateFolderLabel(bool refreshSubFolders = true)
        {
            // ラベルは表示幅が狭いので短い名前だけ。基本フォルダのフルパスはツールチップで見せる
            string p = AppSettings.ImageBaseFolder;
            // Trailing separators are trimmed before Path.GetFileName. For example, "D:\Pics\"
            // becomes "D:\Pics" and shows "Pics"; without the trim the name would be empty. A
            // missing or unset folder shows "—".
            _lblFolderName.Text = (!string.IsNullOrEmpty(p) && Directory.Exists(p))
                ? Path.GetFileName(p.TrimEnd(Path.DirectorySeparatorChar)) : "—";
            // The tooltip keeps the full path even when the folder no longer exists; only an unset
            // path clears it.
            _tipBottom.SetToolTip(_lblFolderName, string.IsNullOrEmpty(p) ? "" : "基本フォルダ: " + p);
            if (refreshSubFolders) RefreshSubFolderCombo();
        }

        /// <summary>基本フォルダ直下のサブフォルダを一覧化（先頭は自分自身）</summary>
        private void RefreshSubFolderCombo()
        {
            // The flag keeps the SelectedIndex change below from reaching
            // CmbSubFolder_SelectedIndexChanged, which would otherwise reload the folder.
            _subFolderUpdating = true;
            // Items are cleared in both branches, so an unset base folder leaves the combo empty.
            _cmbSubFolder.Items.Clear();
            string baseFolder = AppSettings.ImageBaseFolder;
            if (!string.IsNullOrEmpty(baseFolder) && Directory.Exists(baseFolder))
            {
                // The empty entry stands for the base folder itself;
                // CmbSubFolder_SelectedIndexChanged maps "" back to the base path.
                _cmbSubFolder.Items.Add("");   // 先頭＝基本フォルダそのもの
                // Only the names of direct sub-folders are added, sorted by full path.
                foreach (string d in Directory.GetDirectories(baseFolder).OrderBy(d => d))
                    _cmbSubFolder.Items.Add(Path.GetFileName(d));
                _cmbSubFolder.SelectedIndex = 0;
                // With only the base entry there is nothing to switch to, so the combo is
                // disabled.
                _cmbSubFolder.Enabled = _cmbSubFolder.Items.Count > 1;
            }
            else
            {
                // 基本フォルダが未設定 → 押すと「先に設定してください」が出るよう有効化しておく
                _cmbSubFolder.Enabled = true;
            }
            // The flag must be cleared on every path, or later user selections would be ignored.
            _subFolderUpdating = false;
        }

        /// <summary>
        /// 基本フォルダ未設定でもクリックに反応する（無反応に見えるのが紛らわしい）
        /// </summary>
        private void CmbSubFolder_DropDown(object sender, EventArgs e)
        {
            // A valid base folder lets the dropdown open normally; only the unset or missing case
            // goes on to the message.
            string baseFolder = AppSettings.ImageBaseFolder;
            if (!string.IsNullOrEmpty(baseFolder) && Directory.Exists(baseFolder)) return;

            // ドロップダウンが開き直らないよう、閉じてからメッセージを出す
            BeginInvoke(new Action(() =>
            {
                // This runs through BeginInvoke after the dropdown has opened. It closes the list
                // first so the message box does not sit behind an open dropdown.
                _cmbSubFolder.DroppedDown = false;
                MessageBox.Show(this,
                    "基本フォルダが未設定です。\n\n" +
                    "上部ツールバーの「📂 フォルダ」から画像のあるフォルダを開くと、\n" +
                    "ここでサブフォルダを切り替えられるようになります。",
                    "RallaDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }));
        }

        /// <summary>プレビュー表示中でも使えるサブフォルダ移動</summary>
        private void CmbSubFolder_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Ignores changes made by RefreshSubFolderCombo or SyncSubFolderCombo, which set this
            // flag.
            if (_subFolderUpdating) return;
            string baseFolder = AppSettings.ImageBaseFolder;
            string sub = _cmbSubFolder.SelectedItem as string;
            // An empty entry means the base folder; any other entry is joined to it. For example,
            // "A" under "D:\Pics" gives "D:\Pics\A".
            string target = string.IsNullOrEmpty(sub) ? baseFolder : Path.Combine(baseFolder, sub);
            // A sub-folder deleted after the combo was filled fails this check, and the selection
            // is then ignored.
            if (!string.IsNullOrEmpty(target) && Directory.Exists(target))
                LoadFolder(target);
        }

        /// <summary>読み込んだフォルダの位置をコンボへ反映する（サブフォルダ操作への移行用）</summary>
        private void SyncSubFolderCombo(string folderPath)
        {
            // Without a valid base folder or a target path there is nothing to match.
            string baseFolder = AppSettings.ImageBaseFolder;
            if (string.IsNullOrEmpty(baseFolder) || !Directory.Exists(baseFolder) || string.IsNullOrEmpty(folderPath))
                return;
            // Both paths lose trailing separators of either kind so that "D:\Pics\" and "D:\Pics"
            // compare as equal.
            string full = folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string baseFull = baseFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string sub = null;
            // The comparison ignores case. With base "D:\Pics", "D:\pics" selects the base entry
            // and "D:\Pics\A" selects "A". "D:\Pics\A\B" matches neither, so the combo keeps its
            // current selection.
            if (string.Equals(full, baseFull, StringComparison.OrdinalIgnoreCase))
                sub = "";
            else if (string.Equals(Path.GetDirectoryName(full), baseFull, StringComparison.OrdinalIgnoreCase))
                sub = Path.GetFileName(full);      // 直下のサブフォルダ
            if (sub == null) return;               // 配下の外から来たフォルダ等はそのまま
            // The flag stops this selection change from calling LoadFolder again while LoadFolder
            // is still running.
            _subFolderUpdating = true;
            // A sub-folder created after the combo was built is not in Items, so IndexOf gives -1
            // and the selection stays as it is.
            int idx = _cmbSubFolder.Items.IndexOf(sub);
            if (idx >= 0) _cmbSubFolder.SelectedIndex = idx;
            _subFolderUpdating = false;
        }

        /// <summary>
        /// Shows one file dialog for both images and .smm files, and routes the choice by type.
        /// </summary>
        private void OpenFile()
        {
            // The initial folder is the loaded folder if there is one, otherwise LastFolder if it
            // still exists, otherwise the dialog's default.
            using (var dlg = new OpenFileDialog
            {
                Title = "画像を開く",
                Filter = "画像・編集状態|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp;*.smm" +
                         "|画像ファイル|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp" +
                         "|編集状態|*.smm" +
                         "|すべてのファイル|*.*",
                InitialDirectory = !string.IsNullOrEmpty(_currentFolder) ? _currentFolder
                                 : (!string.IsNullOrEmpty(AppSettings.LastFolder) && Directory.Exists(AppSettings.LastFolder) ? AppSettings.LastFolder : "")
            })
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;

                // An .smm goes through the folder-based overload, which loads the image's whole
                // folder. Any other file is opened in single-file mode.
                if (SmmFile.IsSmm(dlg.FileName))
                {
                    OpenEditState(dlg.FileName);
                }
                else
                {
                    // 単一ファイルモードで開く
                    OpenFileInFileMode(dlg.FileName);
                }
            }
        }

        // ----------------------------------------------------------------
        // モード切り替え
        // ----------------------------------------------------------------
        private void SetModeRadio(bool fileMode)
        {
            // Both handlers are detached before either Checked value is set. Otherwise each
            // assignment would raise RadMode_CheckedChanged, which would prompt and reset in the
            // middle of a programmatic change.
            _radFileMode.CheckedChanged -= RadMode_CheckedChanged;
            _radFolderMode.CheckedChanged -= RadMode_CheckedChanged;
            _radFileMode.Checked = fileMode;
            _radFolderMode.Checked = !fileMode;
            // The handlers are attached again so that later clicks by the user are handled.
            _radFileMode.CheckedChanged += RadMode_CheckedChanged;
            _radFolderMode.CheckedChanged += RadMode_CheckedChanged;
        }

        private void UpdateOpenButtonForMode()
        {
            // The same button opens a file in file mode and a folder in folder mode.
            _btnOpenFolder.Text = IsFileMode ? "🖼 ファイル" : "📂 フォルダ";
        }

        /// <summary>ファイルモードのままフォルダを読み込むとき、UIをフォルダモードへ戻す</summary>
        private void EnsureFolderModeUi()
        {
            // Already in folder mode, nothing changes. Unlike ApplyModeReset, this only restores
            // the UI and clears no loaded state.
            if (!IsFileMode) return;
            SetModeRadio(false);
            UpdateOpenButtonForMode();
            _lblFolderName.Visible = true;
            _cmbSubFolder.Visible = true;
            // The thumbnail panel follows the user's setting again, because file mode always
            // collapses it.
            _splitMain.Panel1Collapsed = !AppSettings.ShowThumbnailPanel;
            UpdatePreviewButtonState();
            PositionToolbarRightButtons();
        }

        /// <summary>
        /// Handles a click on either mode radio: asks about unsaved changes, then resets to the new
        /// mode.
        /// </summary>
        private void RadMode_CheckedChanged(object sender, EventArgs e)
        {
            // Both radios raise CheckedChanged on one switch. The one being unchecked returns
            // here, so the prompt and reset run only once.
            var radio = sender as RadioButton;
            if (radio != null && !radio.Checked) return;

            // 未保存変更があれば確認
            if (_isDirty &&
                MessageBox.Show(this, "変更が保存されていません。モードを切り替えますか？",
                    "RallaDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                // The user cancelled, so this puts the radios back to the mode that was left,
                // without raising events. The mode stays as it was.
                SetModeRadio(!IsFileMode);   // 元に戻す
                // Returning here skips ApplyModeReset, so the canvas and edits are kept.
                return;
            }

            // Runs only after the user confirmed, or when there were no unsaved changes.
            ApplyModeReset();
        }

        /// <summary>
        /// Drops the image, edits and file list without asking, so every caller handles the
        /// unsaved-changes prompt first. It also clears `_isDirty`, so a load that follows does not
        /// prompt again.
        /// </summary>
        private void ApplyModeReset()
        {
            _canvas.ClearImage();
            _isDirty = false;
            _currentFilePath = "";
            _currentFolder = "";
            _fileList.Clear();
            // -1 marks that no list entry is open; LoadImageByIndex sets it again.
            _currentFileIdx = -1;
            _lblFileName.Text = "";
            _lblIndex.Text = "";
            RefreshThumbnails(false);
            UpdateButtonStates();
            ShowStatus("準備完了");

            // The radios have already flipped at this point, so IsFileMode gives the mode now
            // selected. Folder-only controls are shown only in folder mode.
            bool folderMode = !IsFileMode;
            UpdateOpenButtonForMode();
            _lblFolderName.Visible = folderMode;
            _cmbSubFolder.Visible = folderMode;
            // In file mode the thumbnail panel is always collapsed. In folder mode it follows
            // ShowThumbnailPanel.
            _splitMain.Panel1Collapsed = !folderMode || !AppSettings.ShowThumbnailPanel;
            UpdatePreviewButtonState();
            PositionToolbarRightButtons();

            if (folderMode)
            {
                // フォルダモードに戻ったら直近フォルダを再読み込み
                UpdateFolderLabel();
                // The base folder is preferred and LastFolder is the fallback. If neither exists,
                // folder mode starts empty.
                string restore = null;
                if (!string.IsNullOrEmpty(AppSettings.ImageBaseFolder) && Directory.Exists(AppSettings.ImageBaseFolder))
                    restore = AppSettings.ImageBaseFolder;
                else if (!string.IsNullOrEmpty(AppSettings.LastFolder) && Directory.Exists(AppSettings.LastFolder))
                    restore = AppSettings.LastFolder;
                // LoadFolder also opens the folder's first image.
                if (restore != null) LoadFolder(restore);
            }
        }

        // ----------------------------------------------------------------
        // ファイル操作
        // ----------------------------------------------------------------
        private void OpenFileInFileMode(string path)
        {
            // A missing file returns without a message. An unsupported extension shows a warning.
            if (!File.Exists(path)) return;
            if (!SupportedExts.Contains(Path.GetExtension(path).ToLower())) { MessageBox.Show(this, "対応していないファイル形式です。", "RallaDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            // The default button is No, so pressing Enter keeps the current edits.
            if (_isDirty && MessageBox.Show(this, "変更が保存されていません。このファイルを破棄しますか？",
                "RallaDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            _currentFilePath = path;
            // Clearing the folder and list leaves no index to step through while one file is open.
            _currentFolder = "";
            _fileList.Clear();
            _currentFileIdx = -1;

            // TryRestoreEditState runs after the image load because it places the saved bubbles
            // onto the canvas that now holds the image.
            _canvas.LoadImage(path);
            TryRestoreEditState(path);
            // Reset after the restore, so a restored .smm does not count as an unsaved change.
            _isDirty = false;
            _lblFileName.Text = Path.GetFileName(path);
            _lblIndex.Text = "";
            ShowStatus("準備完了");
            UpdateButtonStates();
        }

        // ----------------------------------------------------------------
        // Drag & Drop
        // ----------------------------------------------------------------
        private void HandleDroppedFile(string path)
        {
            // .smm files are checked first and go to OpenEditState, which reports a read failure
            // itself. Other missing or unsupported files are ignored without a message.
            if (SmmFile.IsSmm(path)) { OpenEditState(path); return; }   // 編集状態を復元
            if (!File.Exists(path)) return;
            if (!SupportedExts.Contains(Path.GetExtension(path).ToLower())) return;

            // ファイルモードに切り替えて読み込む
            if (!IsFileMode)
            {
                // Prompts here because ApplyModeReset discards the edits without asking. If the
                // user agrees, `_isDirty` ends up false, so OpenFileInFileMode does not ask a
                // second time.
                if (_isDirty && MessageBox.Show(this, "変更が保存されていません。ファイルモードに切り替えますか？",
                    "RallaDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

                SetModeRadio(true);
                ApplyModeReset();
            }

            // Already in file mode, the unsaved-changes prompt comes from OpenFileInFileMode.
            OpenFileInFileMode(path);
        }


        // ----------------------------------------------------------------
        // 編集状態の保存・復元（.smm）
        // ----------------------------------------------------------------

        /// <summary>設定に応じて編集状態を自動保存する（エラーは表示しない）</summary>
        private void AutoSaveEditState(int whenLevel)
        {
            // Runs only when the configured level is at least `whenLevel`. For example, a setting
            // of 1 with `whenLevel` 2 writes nothing.
            if (AppSettings.SmmAutoSave < whenLevel) return;
            if (!_canvas.HasImage || string.IsNullOrEmpty(_currentFilePath)) return;
            // With no bubbles nothing is written, so an existing .smm is left unchanged.
            if (_canvas.Bubbles.Count == 0) return;
            // Any exception is swallowed, so a failed state write never blocks moving between
            // images.
            try { SmmFile.Save(SmmFile.PathFor(_currentFilePath), _currentFilePath, _canvas.SerializeState()); }
            catch (Exception) { /* 状態ファイルの保存失敗で作業を止めない */ }
        }

        /// <summary>今の編集状態を .smm に保存する（明示的に押したとき）</summary>
        private void SaveEditState()
        {
            // Without an image or its path, no .smm location can be derived.
            if (!_canvas.HasImage || string.IsNullOrEmpty(_currentFilePath))
            {
                ShowWarn("先に画像を読み込んでください");
                return;
            }
            // The target comes from PathFor, which is the same location TryRestoreEditState reads,
            // so this save is picked up the next time the image opens.
            string path = SmmFile.PathFor(_currentFilePath);
            try
            {
                SmmFile.Save(path, _currentFilePath, _canvas.SerializeState());
            }
            catch (Exception ex)
            {
                // Unlike AutoSaveEditState, an explicit save reports its error and skips the
                // status message.
                MessageBox.Show(this, "編集状態を保存できませんでした。\n\n" + ex.Message,
                    "RallaDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ShowStatus("編集状態を保存しました: " + Path.GetFileName(path));
        }

        // ----------------------------------------------------------------
        // 共通ユーティリティ
        // ----------------------------------------------------------------

        /// <summary>画像と同じ場所に .smm があれば読み込む（あれば自由に動かせる状態から再開）</summary>
        private void TryRestoreEditState(string imagePath)
        {
            // Returns without a message when there is no derived path or no file there.
            string smmPath = SmmFile.PathFor(imagePath);
            if (smmPath == null || !File.Exists(smmPath)) return;
            string srcImagePath, stateXml;
            // On a read failure the image stays loaded without bubbles and an error is shown.
            if (!SmmFile.Load(smmPath, out srcImagePath, out stateXml))
            {
                ShowError("編集状態を読めませんでした: " + Path.GetFileName(smmPath));
                return;
            }
            // The source path stored in the file is not checked here; the .smm is matched only by
            // where PathFor puts it.
            _canvas.RestoreState(stateXml);
            _isDirty = false;
            UpdateBubbleList();
            UpdateButtonStates();
            // The status reports how many bubbles were restored.
            ShowStatus(string.Format("編集状態を読み込みました（{0}個）", _canvas.Bubbles.Count));
        }

        /// <summary>編集状態ファイル（.smm）を開いて編集を再開する</summary>
        private void OpenEditState(string smmPath) { OpenEditState(smmPath, false); }
        /// <summary>
        /// `fileMode` chooses between opening the image alone and opening it within its folder
        /// list.
        /// </summary>
        private void OpenEditState(string smmPath, bool fileMode)
        {
            string srcImagePath, stateXml;
            if (!SmmFile.Load(smmPath, out srcImagePath, out stateXml))
            {
                MessageBox.Show(this, "編集状態のファイルを読めませんでした。",
                    "RallaDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // 元画像を探す：① .smm と同じフォルダ（持ち運び先で最も一致）② 保存時の場所
            string imagePath = ResolveImageForSmm(smmPath, srcImagePath);
            // Without a resolvable image the state cannot be shown. The message includes the
            // stored path when there is one.
            if (imagePath == null)
            {
                MessageBox.Show(this,
                    "元の画像が見つかりません。\n\nこの .smm と同じフォルダに元画像（同じ名前）を置くと開けます。" +
                    (string.IsNullOrEmpty(srcImagePath) ? "" : "\n\n保存時の画像: " + srcImagePath),
                    "RallaDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (fileMode)
            {
                // Switches mode silently and resets before opening; ApplyModeReset discards any
                // current edits without asking.
                if (!IsFileMode)
                {
                    SetModeRadio(true);
                    ApplyModeReset();
                }
                OpenFileInFileMode(imagePath);
            }
            else
            {
                // LoadImageFile loads the image's folder into the list and selects the image
                // there.
                LoadImageFile(imagePath);
            }
            // Both load paths already call TryRestoreEditState for the .smm at PathFor(imagePath).
            // When that is this same file, it is not applied twice. Otherwise, such as an .smm
            // opened from another folder, its state is applied here over the loaded image.
            if (!SamePath(SmmFile.PathFor(imagePath), smmPath))
            {
                _canvas.RestoreState(stateXml);
                _isDirty = false;
                UpdateBubbleList();
                UpdateButtonStates();
                ShowStatus(string.Format("編集状態を読み込みました（{0}個）", _canvas.Bubbles.Count));
            }
        }

        /// <summary>.smm から元画像を探す（同じフォルダ → 保存時のパス）</summary>
        private static string ResolveImageForSmm(string smmPath, string storedImagePath)
        {
            // Path.GetFullPath can throw on a malformed path; the directory is then treated as
            // unknown and only the stored path is tried.
            string dir;
            try { dir = Path.GetDirectoryName(Path.GetFullPath(smmPath)); } catch { dir = null; }
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                string baseName = Path.GetFileNameWithoutExtension(smmPath);
                // Order of candidates for "E:\w\page1.smm" saved from "C:\img\p1.png":
                // E:\w\p1.png, then E:\w\page1.png, then E:\w\page1 with each supported extension,
                // then C:\img\p1.png itself.
                if (!string.IsNullOrEmpty(storedImagePath))
                {
                    string sameName = Path.Combine(dir, Path.GetFileName(storedImagePath));
                    if (File.Exists(sameName)) return sameName;
                    string ext = Path.GetExtension(storedImagePath);
                    if (!string.IsNullOrEmpty(ext))
                    {
                        string sameBase = Path.Combine(dir, baseName + ext);
                        if (File.Exists(sameBase)) return sameBase;
                    }
                }
                // Extensions are tried in SupportedExts order, and the first existing file wins.
                foreach (string ext in SupportedExts)
                {
                    string candidate = Path.Combine(dir, baseName + ext);
                    if (File.Exists(candidate)) return candidate;
                }
            }
            // Only an absolute stored path is used, so a relative one is never resolved against
            // the process's current directory. A stored .smm path is refused.
            if (!string.IsNullOrEmpty(storedImagePath) && Path.IsPathRooted(storedImagePath)
                && !SmmFile.IsSmm(storedImagePath) && File.Exists(storedImagePath))
                return storedImagePath;
            return null;
        }

        /// <summary>
        /// Null or empty never matches. Full paths are compared ignoring case, so "dir\..\a.smm"
        /// and "A.smm" can match. If normalizing throws, the raw strings are compared instead.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        private void LoadImageFile(string path)
        {
            // .smm files are passed to OpenEditState, which calls back into this method with the
            // resolved image.
            if (SmmFile.IsSmm(path)) { OpenEditState(path); return; }
            // Missing or unsupported files are ignored without a message.
            if (!File.Exists(path)) return;
            if (!SupportedExts.Contains(Path.GetExtension(path).ToLower())) return;

            // フォルダ一覧にも登録
            string folder = Path.GetDirectoryName(path);
            // This is an exact, case-sensitive string comparison, so the same folder written
            // another way is loaded again. LoadFolder opens the first image before the requested
            // one is selected below.
            if (folder != _currentFolder) LoadFolder(folder);

            // リスト内インデックスを探す
            int idx = _fileList.IndexOf(path);
            // IndexOf needs the exact string from Directory.GetFiles. If the path is not found,
            // the image is opened without a list position and the index label stays blank.
            if (idx >= 0)
                LoadImageByIndex(idx);
            else
            {
                _currentFilePath = path;
                _canvas.LoadImage(path);
                TryRestoreEditState(path);
                _isDirty = false;
                UpdateButtonStates();
                _lblFileName.Text = Path.GetFileName(path);
                _lblIndex.Text = "";
            }
        }

        /// <summary>
        /// Opens list entry `idx`. An out-of-range index does nothing. `skipDirtyCheck` suppresses
        /// the prompt, and `allowAutoSave` suppresses saving the image first.
        /// </summary>
        private void LoadImageByIndex(int idx, bool skipDirtyCheck = false, bool allowAutoSave = true)
        {
            if (idx < 0 || idx >= _fileList.Count) return;

            // 🔁 自動保存ON＆未保存の吹き出しがあれば、移動前に自動で保存
            // （保存しないまま次へ進むと注釈が画像に入らない事故をここで防ぐ）
            if (allowAutoSave && _chkAutoSave.Checked && _isDirty && _canvas.HasImage && _canvas.Bubbles.Count > 0)
            {
                // The target path is kept because the list may change during the save; the index
                // is then looked up again from that path.
                string targetPath = _fileList[idx];
                SaveImage();
                idx = _fileList.IndexOf(targetPath);    // 保存でファイル名が変わる場合がある
                // If the target is no longer in the list, navigation stops.
                if (idx < 0) return;
            }

            // 編集中の吹き出しを .smm に残す（戻ったときに自分で動かせる状態から再開できる）
            AutoSaveEditState(2);

            // Dirty edits with no bubbles move on without a prompt.
            if (!skipDirtyCheck && _isDirty && _canvas.Bubbles.Count > 0)
            {
                // ここまで来る＝上の自動保存が走らなかっただけ（OFF か 吹き出しが空）
                if (MessageBox.Show(this, "保存していない変更があります。移動しますか？",
                    "RallaDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            }

            // State changes only after all checks and prompts passed, so a cancelled move leaves
            // the current image untouched.
            _currentFileIdx = idx;
            _currentFilePath = _fileList[idx];
            _canvas.LoadImage(_currentFilePath);
            TryRestoreEditState(_currentFilePath);
            _isDirty = false;
            UpdateButtonStates();
            HighlightThumbnail(idx);
            // The index label is 1-based; for example, entry 0 of 12 files shows "1 / 12".
            _lblIndex.Text = string.Format("{0} / {1}", idx + 1, _fileList.Count);
            _lblFileName.Text = Path.GetFileName(_currentFilePath);
            UpdateSaveWarning();
        }
    }
}
