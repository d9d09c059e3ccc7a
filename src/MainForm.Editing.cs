/*
 * Keeps the right-hand settings panel, the bubble list and the canvas's bubbles in step, writes
 * the composited image to disk, and routes keyboard shortcuts. Panel values reach a bubble through
 * ApplyPanelSettingsToBubble. A bubble's values go back to the panel through OnSelectionChanged
 * and ApplyBubbleToPanel, with _suppressPanelSync set so that OnBubblesChanged, which checks the
 * flag, does not echo those writes. Saving builds one output path with BuildSavePath, which the
 * overwrite warning also uses. It can copy an existing file aside first, encodes by the configured
 * format, then refreshes the folder list and thumbnail. OnKeyDown lets text fields keep their
 * keys, tries the reassignable plus keys first, then handles Ctrl shortcuts, Escape, Delete, F1,
 * F2, Return and arrow nudging or paging.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace RallaDor
{
    public partial class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Copies every setting control on the bubble panel onto b, the reverse of
        /// ApplyBubbleToPanel. Sliders are stored as they are, except spacing and padding, which
        /// are percent sliders divided by 100; for example, a character-spacing slider at 120
        /// becomes 1.2f.
        /// </summary>
        private void ApplyPanelSettingsToBubble(BubbleData b)
        {
            b.Shape          = GetSelectedShape();
            b.TailEnabled    = _chkTailEnabled.Checked;
            b.TailWidth      = _trkTailWidth.Value;
            // The tail type has no state of its own and is read back from the highlight colour
            // that ApplyBubbleToPanel puts on the normal-tail button, so this literal colour must
            // stay identical to the one used there.
            b.TailType       = _btnTailNormal.BackColor == Color.FromArgb(80, 60, 0) ? "normal" : "bubble";
            b.FillColor      = _btnFillColor.BackColor;
            b.FillOpacity    = _trkFillOpacity.Value;
            b.StrokeColor    = _btnStrokeColor.BackColor;
            b.StrokeWidth    = _trkStrokeWidth.Value;
            b.StrokeOutlineEnabled = _chkStrokeOutline.Checked;
            b.StrokeOutlineColor   = _btnStrokeOutlineColor.BackColor;
            b.StrokeOutlineWidth   = _trkStrokeOutlineWidth.Value;
            // ApplyBubbleToPanel applies the same ShapeUsesRotation rule when loading, so the
            // slider and the stored value both read 0 for those shapes.
            b.Rotation       = ShapeUsesRotation(b.Shape) ? _trkRotation.Value : 0; // 黒塗り／フキダシ無しは常に 0
            b.HandDrawn      = _chkHandDrawn.Checked;
            b.HandDrawnAmount = _trkHandDrawn.Value;
            b.SpikeDepth     = _trkSpikeDepth.Value;
            b.BurstAngular   = _trkBurstAngular.Value;
            b.BurstSpikeLen  = _trkBurstSpikeLen.Value;
            b.BurstSpikeCount = _trkBurstSpikeCount.Value;
            b.BurstSymmetric = _chkBurstSymmetric.Checked;
            b.BurstCornerCusp = _chkBurstCornerCusp.Checked;
            b.Text              = _txtSerifText.Text;
            b.FontFamily        = _cmbFont.Text;
            // Combo indexes map to fixed strings. Index 0 is vertical and anything else is
            // horizontal. For the alignments, 0 and 1 are top/left and middle/center, and every
            // other index, including -1 with nothing selected, falls to bottom/right.
            b.TextDirection     = _cmbDirection.SelectedIndex == 0 ? "vertical" : "horizontal";
            b.VerticalAlign     = _cmbVerticalAlign.SelectedIndex == 0 ? "top" : _cmbVerticalAlign.SelectedIndex == 1 ? "middle" : "bottom";
            b.HorizontalAlign   = _cmbHorizontalAlign.SelectedIndex == 0 ? "left" : _cmbHorizontalAlign.SelectedIndex == 1 ? "center" : "right";
            b.CenterText        = _chkCenterText.Checked;
            b.AutoFitText       = _chkAutoFitFont.Checked;
            b.FontSize          = _trkFontSize.Value;
            b.TextColor         = _btnTextColor.BackColor;
            b.OutlineColor      = _btnOutlineColor.BackColor;
            b.OutlineWidth      = _trkOutlineWidth.Value;
            b.OutlineEnabled    = _chkOutlineEnabled.Checked;
            // Spacing and padding are kept as fractions. ApplyBubbleToPanel multiplies them by 100
            // and clamps, so a PadX of 0.05f reappears as slider 5 with label 5%.
            b.CharSpacingV      = _trkCharSpacingV.Value / 100f;
            b.CharSpacingH      = _trkCharSpacingH.Value / 100f;
            b.LineSpacingV      = _trkLineSpacingV.Value / 100f;
            b.PadX              = _trkPadX.Value / 100f;
            b.PadY              = _trkPadY.Value / 100f;
        }

        // --- Bubble type sync ---
        private void OnSelectionChanged(object sender, EventArgs e)
        {
            // Canvas が発火することもあれば、リストの行選択が直に発火することもある（吹き出し
            // ボタンに移ったときなど）。どちらでもリストを引いたその場の _canvas.Bubbles に合わせ直す。
            UpdateBubbleList();
            // 選択が変わったら次のキー移動は新しい状態として記録したいので、矢印キー用の
            // 「まだ Undo を残していない」印を戻しておく。
            _nudgeUndoArmed = true;
            // With nothing selected, only the list and the nudge flag are refreshed, and the panel
            // keeps showing its last values.
            var b = _canvas.SelectedBubble;
            if (b == null) return;
            // Held for the whole load and cleared in finally, so an exception from a panel setter
            // cannot leave the flag on.
            _suppressPanelSync = true;
            try
            {
                // The branches are tested in order: pure material, bubble carrying a material,
                // stamp, then ordinary bubble. A bubble with a material therefore never reaches
                // the branch that loads its text.
                if (b.IsMaterial)
                {
                    // While _pastingMaterial is set, the tab and the material-list selection are
                    // left as they are.
                    if (!_pastingMaterial)
                    {
                        _tabRight.SelectedTab = _tabMaterial;
                        SelectMaterialInTab(b.MaterialPath);
                    }
                }
                else if (b.HasMaterial)
                {
                    // 素材付きフキダシ: 本文以外の吹き出し設定をパネルへ反映
                    ApplyBubbleToPanel(b, includeText: false);
                }
                else if (b.IsStamp)
                {
                    _tabRight.SelectedTab = _tabStamp;
                    SetColorBtn(_btnStampColor, b.StampColor);
                    // The size slider is clamped to its own range, but the label shows the raw
                    // StampSize. A size above the maximum therefore reads correctly while the
                    // slider sits at its end.
                    _trkStampSize.Value = Math.Max(_trkStampSize.Minimum, Math.Min(_trkStampSize.Maximum, b.StampSize));
                    _lblStampSizeVal.Text = FormatFontSize(b.StampSize);
                    _trkStampRotation.Value = Clamp(b.Rotation, _trkStampRotation.Minimum, _trkStampRotation.Maximum);
                    _lblStampRotationVal.Text = _trkStampRotation.Value + "°";
                    // Highlights the grid button whose Tag equals the stamp's character and dims
                    // every other one, using the same two colours as the tail-type buttons.
                    foreach (Button btn in _stampGrid.Controls)
                        btn.BackColor = (string)btn.Tag == b.StampChar ? Color.FromArgb(80, 60, 0) : Color.FromArgb(26, 18, 0);
                }
                else
                {
                    _tabRight.SelectedTab = _tabBubble;
                    // Only an ordinary bubble overwrites the text box with its own text.
                    ApplyBubbleToPanel(b, includeText: true);
                }
            }
            finally { _suppressPanelSync = false; }
        }

        /// <summary>
        /// Loads a bubble into the panel, clamping each value to hard-coded bounds before assigning
        /// it to a TrackBar, whose Value setter throws outside Minimum..Maximum. Several labels
        /// show the stored value rather than the clamped one; for example, a TailWidth of 100 puts
        /// the slider at 80 but formats 100 in the label. With includeText false the text box keeps
        /// whatever it held.
        /// </summary>
        private void ApplyBubbleToPanel(BubbleData b, bool includeText)
        {
            SetShapeButton(b.Shape);
            UpdateShapeUI(b.Shape);
            _chkTailEnabled.Checked     = b.TailEnabled;
            _trkTailWidth.Value         = Clamp(b.TailWidth, 5, 80);
            _lblTailWidthVal.Text       = FormatFontSize(b.TailWidth);
            _btnTailNormal.BackColor    = b.TailType == "normal" ? Color.FromArgb(80, 60, 0) : Color.FromArgb(26, 18, 0);
            _btnTailBubble.BackColor    = b.TailType == "bubble" ? Color.FromArgb(80, 60, 0) : Color.FromArgb(26, 18, 0);
            SetColorBtn(_btnFillColor, b.FillColor);
            _trkFillOpacity.Value       = Clamp(b.FillOpacity, 0, 100);
            _lblFillOpacityVal.Text     = b.FillOpacity + "%";
            SetColorBtn(_btnStrokeColor, b.StrokeColor);
            _trkStrokeWidth.Value       = Clamp(b.StrokeWidth, 1, 10);
            _lblStrokeWidthVal.Text     = FormatFontSize(b.StrokeWidth);
            _chkStrokeOutline.Checked   = b.StrokeOutlineEnabled;
            SetColorBtn(_btnStrokeOutlineColor, b.StrokeOutlineColor);
            _trkStrokeOutlineWidth.Value = Clamp(b.StrokeOutlineWidth, 1, 15);
            _lblStrokeOutlineWidthVal.Text = FormatFontSize(b.StrokeOutlineWidth);
            int r = ShapeUsesRotation(b.Shape) ? Clamp(b.Rotation, -180, 180) : 0;
            _trkRotation.Value           = r;
            _lblRotationVal.Text         = r + "°";
            _chkHandDrawn.Checked        = b.HandDrawn;
            _trkHandDrawn.Value          = Clamp(b.HandDrawnAmount, 0, 100);
            _lblHandDrawnVal.Text        = FormatFontSize(_trkHandDrawn.Value);
            _trkSpikeDepth.Value         = Clamp(b.SpikeDepth, 5, 60);
            _lblSpikeDepthVal.Text       = _trkSpikeDepth.Value + "%";
            _trkBurstAngular.Value       = Clamp(b.BurstAngular, 0, 100);
            _lblBurstAngularVal.Text     = _trkBurstAngular.Value + "%";
            _trkBurstSpikeLen.Value      = Clamp(b.BurstSpikeLen, 0, 100);
            _lblBurstSpikeLenVal.Text    = _trkBurstSpikeLen.Value + "%";
            _trkBurstSpikeCount.Value    = Clamp(b.BurstSpikeCount, 0, 24);
            // A spike count of 0 is labelled as automatic instead of as a number.
            _lblBurstSpikeCountVal.Text  = _trkBurstSpikeCount.Value == 0 ? "自動" : _trkBurstSpikeCount.Value.ToString();
            _chkBurstSymmetric.Checked   = b.BurstSymmetric;
            _chkBurstCornerCusp.Checked  = b.BurstCornerCusp;
            if (includeText) _txtSerifText.Text = b.Text ?? "";
            // If the stored font family is not in the combo's items, the previous selection is
            // kept.
            int idx = _cmbFont.Items.IndexOf(b.FontFamily);
            if (idx >= 0) _cmbFont.SelectedIndex = idx;
            // Any direction other than "vertical", and any alignment string that matches neither
            // listed value, maps to the last index, mirroring the fallbacks in
            // ApplyPanelSettingsToBubble.
            _cmbDirection.SelectedIndex   = b.TextDirection == "vertical" ? 0 : 1;
            _cmbVerticalAlign.SelectedIndex = b.VerticalAlign == "top" ? 0 : b.VerticalAlign == "middle" ? 1 : 2;
            _cmbHorizontalAlign.SelectedIndex = b.HorizontalAlign == "left" ? 0 : b.HorizontalAlign == "center" ? 1 : 2;
            _chkCenterText.Checked        = b.CenterText;
            _chkAutoFitFont.Checked       = b.AutoFitText;
            _trkFontSize.Value            = Clamp(b.FontSize, 5, 200);
            UpdateFontSizeLabel();
            SetColorBtn(_btnTextColor, b.TextColor);
            SetColorBtn(_btnOutlineColor, b.OutlineColor);
            _trkOutlineWidth.Value        = Clamp(b.OutlineWidth, 0, 10);
            _lblOutlineWidthVal.Text      = FormatFontSize(b.OutlineWidth);
            _chkOutlineEnabled.Checked    = b.OutlineEnabled;
            // Fractions are scaled to percent and truncated for the slider, so 1.5f gives 150,
            // while the label shows the fraction itself to two decimals.
            _trkCharSpacingV.Value        = Clamp((int)(b.CharSpacingV * 100f), 80, 200);
            _lblCharSpacingVVal.Text      = b.CharSpacingV.ToString("F2");
            _trkCharSpacingH.Value        = Clamp((int)(b.CharSpacingH * 100f), 80, 200);
            _lblCharSpacingHVal.Text      = b.CharSpacingH.ToString("F2");
            _trkLineSpacingV.Value        = Clamp((int)(b.LineSpacingV * 100f), 80, 300);
            _lblLineSpacingVVal.Text      = b.LineSpacingV.ToString("F2");
            // Padding is clamped to 0..30 for the slider, but the label shows the unclamped
            // percent.
            _trkPadX.Value                = Clamp((int)(b.PadX * 100f), 0, 30);
            _lblPadXVal.Text              = ((int)(b.PadX * 100f)) + "%";
            _trkPadY.Value                = Clamp((int)(b.PadY * 100f), 0, 30);
            _lblPadYVal.Text              = ((int)(b.PadY * 100f)) + "%";
            // Runs after the shape and every checkbox have been set, so the visible rows follow
            // the values just loaded.
            UpdateOptionalRows();
        }

        /// <summary>
        /// Marks the document dirty on every bubble change. For blackout or no-bubble shapes and
        /// for stamps, it copies only the rotation back to the panel, then refreshes the list,
        /// button states and font-size label.
        /// </summary>
        private void OnBubblesChanged(object sender, EventArgs e)
        {
            _isDirty = true;
            var selected = _canvas.SelectedBubble;
            // Skipped while _suppressPanelSync is set, so changes raised during a panel load are
            // not written back. The flag is then set around the slider write so that write is
            // flagged the same way as a load.
            if (selected != null && !_suppressPanelSync && selected.IsBubble && (selected.Shape == "blackout" || selected.Shape == "none"))
            {
                // 黒塗り／フキダシ無しは回転の値をパネルへ反映する
                _suppressPanelSync = true;
                try { _trkRotation.Value = Clamp(selected.Rotation, _trkRotation.Minimum, _trkRotation.Maximum); _lblRotationVal.Text = _trkRotation.Value + "°"; }
                finally { _suppressPanelSync = false; }
            }
            else if (selected != null && !_suppressPanelSync && selected.IsStamp)
            {
                _suppressPanelSync = true;
                try { _trkStampRotation.Value = Clamp(selected.Rotation, _trkStampRotation.Minimum, _trkStampRotation.Maximum); _lblStampRotationVal.Text = _trkStampRotation.Value + "°"; }
                finally { _suppressPanelSync = false; }
            }
            // The list is rebuilt on every change, whether or not anything is selected.
            UpdateBubbleList();
            UpdateButtonStates();
            UpdateFontSizeLabel();
        }

        // --- Bubble list ---
        private void UpdateBubbleList()
        {
            // Rebuilds the list from scratch with _suppressPanelSync set, so the SelectedIndex
            // assignment below is marked as programmatic rather than as a user pick.
            _suppressPanelSync = true;
            _listBubbles.SuspendLayout();
            _listBubbles.Items.Clear();
            var bubbles = _canvas.Bubbles;
            for (int i = 0; i < bubbles.Count; i++)
            {
                var b = bubbles[i];
                string label;
                // Rows are numbered from 1. A text bubble's label flattens line breaks, so
                // "a\r\nb" becomes "a b". Material rows show only the file name without extension,
                // and an empty name when MaterialPath is null.
                if (b.IsStamp)
                    label = $"{i + 1}. スタンプ [{b.StampChar}]";
                else if (b.IsMaterial)
                    label = $"{i + 1}. 素材 [{Path.GetFileNameWithoutExtension(b.MaterialPath ?? "")}]";
                else if (b.HasMaterial)
                    label = $"{i + 1}. 吹き出し＋素材 [{Path.GetFileNameWithoutExtension(b.MaterialPath ?? "")}]";
                else
                    label = $"{i + 1}. {(b.Text ?? "").Replace("\r", "").Replace("\n", " ")}";
                _listBubbles.Items.Add(label);
            }
            // The list selection follows the canvas only when SelectedIdx is a valid row;
            // otherwise the cleared list is left with nothing selected.
            if (_canvas.SelectedIdx >= 0 && _canvas.SelectedIdx < _listBubbles.Items.Count)
                _listBubbles.SelectedIndex = _canvas.SelectedIdx;
            _listBubbles.ResumeLayout();
            _suppressPanelSync = false;
        }

        // --- File ops ---
        // 出力先（保存先＋ファイル名）を現在の設定と元ファイルから組み立てる。
        private string BuildSavePath()
        {
            // Without a loaded file, the path falls back to the desktop folder and a fixed base
            // name.
            string dir  = string.IsNullOrEmpty(_currentFilePath) ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop) : Path.GetDirectoryName(_currentFilePath);
            string baseName = string.IsNullOrEmpty(_currentFilePath) ? "RallaDor" : Path.GetFileNameWithoutExtension(_currentFilePath);

            string saveDir;
            switch (AppSettings.SaveDest)
            {
                // Sibling mode places output in a folder beside the source folder, named after it
                // plus a suffix. A source in C:\work\ch1 with the default suffix gives
                // C:\work\ch1_serif. When dir has no parent, the combination is made against dir
                // itself.
                case SaveDestMode.SiblingFolder:
                    string suffix = string.IsNullOrWhiteSpace(AppSettings.FolderSuffix) ? "_serif" : AppSettings.FolderSuffix;
                    var parent = Directory.GetParent(dir);
                    saveDir = Path.Combine(parent != null ? parent.FullName : dir, new DirectoryInfo(dir).Name + suffix);
                    break;
                // Sub-folder mode nests a folder named after the source folder plus
                // SubFolderSuffix. A null suffix counts as empty, giving ch1\ch1.
                case SaveDestMode.SubFolder:
                    string sub = AppSettings.SubFolderSuffix ?? "";
                    saveDir = Path.Combine(dir, new DirectoryInfo(dir).Name + sub);
                    break;
                default: saveDir = dir; break;
            }
            string name;
            switch (AppSettings.SaveName)
            {
                case SaveNameMode.AppendSuffix:
                    name = baseName + (string.IsNullOrWhiteSpace(AppSettings.FileSuffix) ? "_serif" : AppSettings.FileSuffix);
                    break;
                // The timestamp comes from the current second, so two saves one second apart go to
                // different files, and a repeated BuildSavePath call may return a different name.
                case SaveNameMode.Timestamp:
                    name = baseName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    break;
                default: name = baseName; break;
            }
            string ext;
            // Any format other than jpg and webp, including null, yields .png. The encoder switch
            // in SaveImage follows the same rule, so extension and encoding agree.
            switch (AppSettings.SaveFormat)
            {
                case "jpg":  ext = ".jpg"; break;
                case "webp": ext = ".webp"; break;
                default:     ext = ".png"; break;
            }
            return Path.Combine(saveDir, name + ext);
        }

        // 出力先が元画像とかぶる＝上書きするケースか。
        private bool IsOverwriteRisk(out string reason)
        {
            // With no file loaded, this always returns false, even if the fallback desktop path
            // already exists.
            reason = null;
            if (string.IsNullOrEmpty(_currentFilePath)) return false;
            // 「元画像と同じフォルダ／同じファイル名」は確実に上書き
            if (AppSettings.SaveDest == SaveDestMode.SameFolder && AppSettings.SaveName == SaveNameMode.SameName)
            {
                reason = "設定が「元画像と同じフォルダ」＋「元のファイル名と同じ」のため、元画像を上書きします。";
                return true;
            }
            // Any exception from building the path or probing the file is caught and reported as
            // no risk.
            try
            {
                if (File.Exists(BuildSavePath()))
                {
                    reason = "出力先に同名のファイルが既にあるため、上書きします。";
                    return true;
                }
            }
            catch { }
            return false;
        }

        // ボトムバーの上書き警告を現在の設定・読込状態に合わせて更新する。
        private void UpdateSaveWarning()
        {
            string reason = null;
            // IsOverwriteRisk runs only when an image is loaded, because && short-circuits;
            // otherwise reason stays null and the label is hidden.
            bool show = _canvas.HasImage && IsOverwriteRisk(out reason);
            // The bottom bar is laid out again only when visibility actually changes.
            if (_lblOverwrite.Visible != show) { _lblOverwrite.Visible = show; PositionBottomBarControls(); }
            // The tooltip is rebuilt from a fresh BuildSavePath call and cleared to empty while
            // the warning is hidden.
            _tipBottom.SetToolTip(_lblOverwrite, show ? reason + "\r\n保存先: " + BuildSavePath() : "");
        }

        private void SaveImage()
        {
            // The guards run in order: an image must be loaded, then TrialLimits.CanSave must
            // pass. The composite is only built after both.
            if (!_canvas.HasImage) { ShowWarn("画像を読み込んでください"); return; }
            if (!TrialLimits.CanSave(this)) return;   // 保存の制限に掛かっていたら止める
            // The composited bitmap is disposed when the block exits, whether by success, a caught
            // exception or the null return.
            using (Bitmap bmp = _canvas.GetComposited())
            {
                if (bmp == null) return;
                string savePath = BuildSavePath();   // UI と同じ計算で出力先を決める
                // 上書きする場合は、吹き出し焼き込み済みの画像を上書きする前に退避する。
                string backedUpTo;
                // When a required backup fails, the save is abandoned before anything is written;
                // TryBackupBeforeOverwrite has already shown the error.
                if (!TryBackupBeforeOverwrite(savePath, out backedUpTo)) return;
                try
                {
                    string saveDirAbs = Path.GetDirectoryName(savePath);
                    // The sibling and sub-folder modes can point at folders that do not exist yet,
                    // so the folder is created before encoding. CreateDirectory does nothing when
                    // it already exists.
                    if (!string.IsNullOrEmpty(saveDirAbs)) Directory.CreateDirectory(saveDirAbs);
                    string fmt = AppSettings.SaveFormat;
                    switch (fmt)
                    {
                        case "jpg":
                            // JPEG goes through the GDI+ encoder with AppSettings.SaveQuality as
                            // the quality parameter. WebP passes the same quality to the WebP
                            // class, and PNG ignores quality.
                            var codec = GetEncoder(ImageFormat.Jpeg);
                            using (var encParams = new EncoderParameters(1))
                            {
                                encParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)AppSettings.SaveQuality);
                                bmp.Save(savePath, codec, encParams);
                            }
                            break;
                        case "webp":
                            using (var wp = new WebP()) wp.Save(bmp, savePath, AppSettings.SaveQuality);
                            break;
                        default:
                            bmp.Save(savePath, ImageFormat.Png);
                            break;
                    }
                    // The clean state, the save count and the status are updated only after the
                    // encoder returns without throwing. A failed write leaves _isDirty as it was
                    // and shows only the message box.
                    _isDirty = false;
                    AutoSaveEditState(1);   // 保存したら ★ を外す
                    TrialLimits.CountSave();
                    UpdateTrialStatus();
                    ShowStatus(backedUpTo == null
                        ? "保存しました: " + savePath
                        : "保存しました: " + savePath + "（上書き前のファイルは " + backedUpTo + " に残しました）");
                    UpdateSaveWarning();
                    // サムネイル＆一覧を保存結果に合わせる
                    SyncListAfterSave(savePath);
                }
                catch (Exception ex)
                {
                    // The message includes the full target path and the exception text.
                    MessageBox.Show(this, "保存に失敗しました。\n" + savePath + "\n" + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        // 上書き前のファイルを AppSettings.BackupFolder\yyyyMMdd\ にコピーする。
        // バックアップが出来なかったら保存中止（false を返す）。
        private bool TryBackupBeforeOverwrite(string savePath, out string backedUpTo)
        {
            // backedUpTo stays null on every early return, which SaveImage uses to choose the
            // plain status message.
            backedUpTo = null;
            if (!AppSettings.BackupOverwritten) return true;
            if (string.IsNullOrWhiteSpace(AppSettings.BackupFolder)) return true;   // 未設定はそのまま上書き
            // 同じ名前のファイルが出力先に無ければバックアップは不要。
            try
            {
                // A copy is made only when the target already exists, so a save to a new file
                // never touches the backup folder.
                if (!File.Exists(savePath)) return true;
                // Backups are grouped into one folder per day, taken from the local clock.
                string dayDir = Path.Combine(AppSettings.BackupFolder, DateTime.Now.ToString("yyyyMMdd"));
                Directory.CreateDirectory(dayDir);
                string baseName = Path.GetFileNameWithoutExtension(savePath), ext = Path.GetExtension(savePath);
                string backupFile = Path.Combine(dayDir, baseName + ext);
                // If report.png and report_2.png already exist in today's folder, the loop tries
                // report_2.png, finds it taken, and settles on report_3.png.
                for (int n = 2; File.Exists(backupFile); n++)       // 同じ名前があれば _2, _3…
                    backupFile = Path.Combine(dayDir, baseName + "_" + n + ext);
                // File.Copy without the overwrite flag throws if the name is taken, which the loop
                // above avoids. Any failure goes to the catch and aborts the save.
                File.Copy(savePath, backupFile);
                backedUpTo = backupFile;
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "上書き前のバックアップを作れなかったため、保存を中止しました。\n\n" +
                    "バックアップ先: " + AppSettings.BackupFolder + "\n" + ex.Message +
                    "\n\n「設定 > 保存」のバックアップ先を確認してください。",
                    "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private void UpdateTrialStatus()
        {
            if (_lblTrialStatus != null) _lblTrialStatus.Text = TrialLimits.StatusText;
        }

        private void OnAutoSaveToggled()
        {
            // Enabling auto-save with same-folder, same-name settings asks first. The default
            // button is No, and any answer but Yes unchecks the box and returns without changing
            // AppSettings.AutoSave.
            if (_chkAutoSave.Checked && AppSettings.SaveDest == SaveDestMode.SameFolder && AppSettings.SaveName == SaveNameMode.SameName)
            {
                if (MessageBox.Show(this,
                    "保存先が「同じフォルダ・元のファイル名と同じ」のため、\r\n画像を切り替えるたびに元画像が上書きされます。\r\n\r\nこのまま自動保存を有効にしますか？",
                    "自動保存の確認", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                { _chkAutoSave.Checked = false; return; }
            }
            // Reached both when turning auto-save off and when enabling it in a non-overwriting
            // setup; the setting is then persisted through ScheduleSettingsSave.
            AppSettings.AutoSave = _chkAutoSave.Checked;
            ShowStatus(_chkAutoSave.Checked ? "自動保存: ON（画像切り替え時に保存します）" : "自動保存: OFF");
            ScheduleSettingsSave();
        }

        private void SyncListAfterSave(string savedPath)
        {
            // Only a save into the currently listed folder affects the list, and the folder
            // comparison ignores case.
            if (string.IsNullOrEmpty(_currentFolder)) return;
            if (!string.Equals(Path.GetDirectoryName(savedPath), _currentFolder, StringComparison.OrdinalIgnoreCase)) return;
            // The cached thumbnail for the saved path is dropped, because the file on disk has
            // just changed.
            InvalidateThumbCache(savedPath);
            // A file new to the list, such as a suffixed or timestamped name, triggers a rebuild
            // from disk, filtered on the lower-cased extension and sorted by path. The current
            // index is then recomputed because the new file can sort before the current one.
            if (!_fileList.Contains(savedPath))
            {
                _fileList = Directory.GetFiles(_currentFolder)
                    .Where(f => SupportedExts.Contains(Path.GetExtension(f).ToLower()))
                    .OrderBy(f => f).ToList();
                _currentFileIdx = _fileList.IndexOf(_currentFilePath);
                // The position label is blanked when the current file is not found in the rebuilt
                // list.
                _lblIndex.Text = _currentFileIdx >= 0 ? $"{_currentFileIdx + 1} / {_fileList.Count}" : "";
                RefreshThumbnails(false);
                UpdateButtonStates();
            }
            else
                RefreshThumbnailFor(savedPath);
        }

        private void RefreshThumbnailFor(string cp)
        {
            // Locates the PictureBox whose Tag holds this file's list index. If the file is not
            // listed, nothing happens; if no box is found, all thumbnails are rebuilt instead.
            int ci = _fileList.IndexOf(cp);
            if (ci < 0) return;
            PictureBox target = null;
            foreach (Control ctrl in _thumbPanel.Controls)
                if (ctrl is PictureBox pb1 && pb1.Tag is int pi && pi == ci) { target = pb1; break; }
            if (target == null) { RefreshThumbnails(false); return; }
            // Size and generation are captured on the UI thread before the thumbnail is built on a
            // thread-pool thread.
            int size = _trkThumbSize.Value; int gen = _thumbGeneration;
            ThreadPool.QueueUserWorkItem(delegate {
                Bitmap th = MakeThumb(cp, size);
                if (th == null) return;
                // The bitmap is handed back through BeginInvoke. It is disposed instead of shown
                // if the thumbnails were regenerated meanwhile or the box was disposed, and also
                // if BeginInvoke throws, for example because the form's handle is gone.
                try { BeginInvoke((Action)(() => { if (gen != _thumbGeneration || target.IsDisposed) { th.Dispose(); return; } target.Image = th; })); }
                catch { th.Dispose(); }
            });
        }

        /// <summary>
        /// Forces a fresh thumbnail by dropping the cache entry before rebuilding it, then scales
        /// the result to size. RefreshThumbnailFor calls this off the UI thread.
        /// </summary>
        private Bitmap MakeThumb(string cp, int size) { InvalidateThumbCache(cp); EnsureCachedThumb(cp); return ScaleFromCache(cp, size); }

        /// <summary>
        /// Returns null when no installed encoder matches the format's GUID.
        /// </summary>
        private ImageCodecInfo GetEncoder(ImageFormat format) => ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == format.Guid);

        // --- Keyboard ---
        // 今フォーカスを持っているコントロール（無ければ null）。
        private static Control FindFocusedControl(Control parent)
        {
            // Depth-first search that returns the first control in the tree reporting Focused.
            // When nothing has focus, it visits every control and returns null.
            if (parent.Focused) return parent;
            foreach (Control child in parent.Controls)
            {
                Control f = FindFocusedControl(child);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>
        /// TextBoxBase covers both TextBox and RichTextBox, so focus in any text field counts.
        /// </summary>
        private bool IsTextInputFocused() => FindFocusedControl(this) is TextBoxBase;

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // 文字入力中はショートカットで邪魔しない（キー取られないようにする）
            if (IsTextInputFocused() && e.KeyCode != Keys.Escape) return;

            // プラスキー（吹き出し追加／スタンプ追加／素材を貼る／タグから貼る）。
            // 設定で割り当て直せるので、読み込んだ設定値と一致するキーを条件にしている。
            if (TryRunPlusShortcut(e.KeyCode | e.Modifiers)) { e.Handled = true; e.SuppressKeyPress = true; return; }

            // Ctrl shortcuts set Handled only for keys they act on. Ctrl+Shift+S is not handled
            // here, and Ctrl+A is handled only when the material list has focus.
            if (e.Control)
            {
                switch (e.KeyCode)
                {
                    case Keys.Z: _canvas.Undo(); e.Handled = true; break;
                    case Keys.S:
                        if (!e.Shift) { SaveImage(); e.Handled = true; }
                        break;
                    case Keys.C: CopySelectedBubble(); e.Handled = true; break;
                    case Keys.V: PasteClipboard(); e.Handled = true; break;
                    case Keys.D: DuplicateSelectedBubble(); e.Handled = true; break;
                    // Both the main-row 0 and the keypad 0 fit the image to the window.
                    case Keys.D0: case Keys.NumPad0: _canvas.FitToWindow(); e.Handled = true; break;
                    case Keys.A:
                        if (FindFocusedControl(this) == _materialList) { _materialList.SelectAll(); e.Handled = true; }
                        break;
                    // 注意: Ctrl+B (Bold) は TextBox 内でのみ有効（フォーム全体には絶対にバインドしない）
                }
            }
            else
            {
                switch (e.KeyCode)
                {
                    case Keys.Escape:
                        // 文字入力中の Esc は選択解除ではなくキャンバスへフォーカスを戻す。
                        if (IsTextInputFocused()) _canvas.Focus(); else _canvas.Deselect();
                        e.Handled = true;
                        break;
                    case Keys.Delete:
                        // With the material list focused, Delete removes the selected materials
                        // and never the selected bubble.
                        if (FindFocusedControl(this) == _materialList)
                        { DeleteSelectedMaterials(); e.Handled = true; break; }
                        if (_canvas.SelectedBubble != null) { _canvas.DeleteSelected(); e.Handled = true; }
                        break;
                    case Keys.F1: ShowShortcutHelp(); e.Handled = true; break;
                    case Keys.F2:
                        // F2 applies only to a plain bubble without material, putting focus in the
                        // text box with its text selected for retyping.
                        if (_canvas.SelectedBubble != null && _canvas.SelectedBubble.IsBubble && !_canvas.SelectedBubble.HasMaterial)
                        { _txtSerifText.Focus(); _txtSerifText.SelectAll(); e.Handled = true; }
                        break;
                    case Keys.Return:
                        // Return saves and advances only when the folder lists more than one file.
                        // On the last file it saves but stays, and the load passes true where
                        // arrow paging passes allowAutoSave false.
                        if (_fileList.Count > 1)
                        {
                            SaveImage();
                            if (_currentFileIdx < _fileList.Count - 1) LoadImageByIndex(_currentFileIdx + 1, true);
                            e.Handled = true;
                        }
                        break;
                    default:
                        // スライダーにフォーカスがある間は矢印キーに譲る（UI操作を優先）
                        bool arrow = e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Up || e.KeyCode == Keys.Down;
                        if (arrow && FindFocusedControl(this) is TrackBar) break;
                        if (_canvas.SelectedBubble != null && arrow)
                        {
                            var sel = _canvas.SelectedBubble;
                            // 1 長押しぶん（押しっぱなしは連続で発火する）で 1 回だけ Undo を残す。
                            // 押すたびに残すと、1 回押すごとに Ctrl+Z が要ることになってしまう。
                            if (_nudgeUndoArmed) { _canvas.SaveUndoState(); _nudgeUndoArmed = false; }
                            // Shift makes each press move 10 units instead of 1.
                            int step = e.Shift ? 10 : 1;
                            // The old position is kept so the tail tip moves by the actual delta.
                            // Moving from (100,50) right by 10 moves a tip at (140,120) to
                            // (150,120), while a Point.Empty tip counts as unset and stays.
                            int odx = sel.X, ody = sel.Y;
                            if (e.KeyCode == Keys.Left)  sel.X -= step;
                            if (e.KeyCode == Keys.Right) sel.X += step;
                            if (e.KeyCode == Keys.Up)    sel.Y -= step;
                            if (e.KeyCode == Keys.Down)  sel.Y += step;
                            // 吹き出しを動かしたら、しっぽの先も一緒についていくようにする。
                            if (sel.TailTip != Point.Empty)
                                sel.TailTip = new Point(sel.TailTip.X + (sel.X - odx), sel.TailTip.Y + (sel.Y - ody));
                            // The canvas is notified after the position and tail change, which
                            // raises the usual change path that marks the document dirty.
                            _canvas.NotifyBubbleUpdated();
                            e.Handled = true;
                        }
                        else if (_canvas.SelectedBubble == null && _fileList.Count > 1)
                        {
                            // With nothing selected, Left and Right page through files without
                            // auto-save, and do nothing at either end of the list.
                            if (e.KeyCode == Keys.Left && _currentFileIdx > 0) { LoadImageByIndex(_currentFileIdx - 1, allowAutoSave: false); e.Handled = true; }
                            else if (e.KeyCode == Keys.Right && _currentFileIdx < _fileList.Count - 1) { LoadImageByIndex(_currentFileIdx + 1, allowAutoSave: false); e.Handled = true; }
                        }
                        break;
                }
            }
        }

        // 設定で割り当てたプラスキーなら、対応する動作を実行して true。
        private bool TryRunPlusShortcut(Keys keys)
        {
            // A press of modifier keys alone has no key code and never matches any setting.
            if ((keys & Keys.KeyCode) == Keys.None) return false;
            Keys kBubble, kStamp, kMat, kTag;
            // Each setting is parsed again on every key press, and an empty or unparsable one
            // never matches. The checks run in the order bubble, stamp, material, tag, so if two
            // settings share a key only the first action runs.
            if (ShortcutKeys.TryParse(AppSettings.ShortcutAddBubble, out kBubble) && keys == kBubble) { AddBubble(); return true; }
            if (ShortcutKeys.TryParse(AppSettings.ShortcutAddStamp,  out kStamp)  && keys == kStamp)  { AddStamp();  return true; }
            if (ShortcutKeys.TryParse(AppSettings.ShortcutAddMaterial, out kMat)  && keys == kMat)    { PasteMaterial(_materialList.SelectedPath); return true; }
            if (ShortcutKeys.TryParse(AppSettings.ShortcutAddTag, out kTag)       && keys == kTag)    { PasteFromTag(); return true; }
            return false;
        }

        // プラスキーを変えたら、ボトムバーのツールチップも追従させる。
        private void RefreshPlusShortcutHints()
        {
            // The key is appended in full-width parentheses, and an empty key leaves the base
            // label alone.
            void Set(Button btn, string baseLabel, string key)
                => _tipBottom.SetToolTip(btn, string.IsNullOrEmpty(key) ? baseLabel : baseLabel + "（" + key + "）");
            Set(_btnAddBubble,   "吹き出しを追加",     AppSettings.ShortcutAddBubble);
            Set(_btnAddStamp,    "スタンプを追加",     AppSettings.ShortcutAddStamp);
            Set(_btnAddMaterial, "選択中の素材を貼る", AppSettings.ShortcutAddMaterial);
            Set(_btnAddTag,      "タグから貼る",       AppSettings.ShortcutAddTag);
        }

        /// <summary>
        /// The clipboard holds a clone taken at copy time, not the selected bubble itself.
        /// </summary>
        private void CopySelectedBubble() { if (_canvas.SelectedBubble != null) _clipboard = _canvas.SelectedBubble.Clone(); }
        private void PasteClipboard()
        {
            if (_clipboard == null) return;
            // Each paste clones the stored copy again and offsets it by 20 in X and Y from the
            // copied position. Repeated pastes therefore land on the same spot rather than
            // stepping further.
            var b = _clipboard.Clone(); b.X += 20; b.Y += 20;
            _canvas.AddBubble(b);
        }
        /// <summary>
        /// Duplicating goes through the clipboard, so it replaces whatever was copied before.
        /// </summary>
        private void DuplicateSelectedBubble() { if (_canvas.SelectedBubble != null) { CopySelectedBubble(); PasteClipboard(); } }
    }
}
