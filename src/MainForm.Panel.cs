/*
 * Drives the main form's right-hand settings panel. It shows or hides rows and sub-panels based on
 * writing direction, the enabled options and the chosen bubble shape. Panel values reach the
 * selected bubble through PanelControl_Changed, and _suppressPanelSync is raised around
 * programmatic updates so those updates are not pushed back. It also restores material settings
 * and the splitter layout on load, opens a file passed at startup, and launches external apps on
 * the current image while watching its write time. The template combo boxes apply, save, delete
 * and edit stored templates. The chosen shape is kept only as the highlight color of its button,
 * so GetSelectedShape reads it back from the buttons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
namespace RallaDor
{
    public partial class MainForm
    {
        // ====================================================
        //  切替ボタンのアクティブ状態
        // ====================================================
        void SetBottomBtn(Button btn, bool on, Color activeBack)
        {
            // Every inactive button shares one dark background, while an active one takes the
            // caller's color.
            var back = on ? activeBack : Color.FromArgb(42, 36, 22);
            // When both the enabled state and the background already match, the property writes
            // are skipped, so repeated calls do not restyle the button.
            if (btn.Enabled == on && btn.BackColor == back) return;
            btn.Enabled = on;
            btn.BackColor = back;
            btn.ForeColor = on ? Color.FromArgb(255, 248, 224) : Color.FromArgb(120, 106, 80);
            btn.FlatAppearance.BorderColor = on ? Color.FromArgb(90, 68, 0) : Color.FromArgb(64, 54, 34);
        }

        void TogglePreviewPanel()
        {
            // Collapsing the left pane hides thumbnails, so the stored setting is the inverse of
            // Panel1Collapsed; the button and a deferred settings save follow.
            _splitMain.Panel1Collapsed = !_splitMain.Panel1Collapsed;
            AppSettings.ShowThumbnailPanel = !_splitMain.Panel1Collapsed;
            UpdatePreviewButtonState();
            ScheduleSettingsSave();
        }

        void UpdatePreviewButtonState()
        {
            // 切替ボタンはフォルダモードでのみ有効
            SetBottomBtn(_btnPreview, IsFileMode == false,
                _splitMain.Panel1Collapsed ? Color.FromArgb(50, 40, 0) : Color.FromArgb(80, 60, 0));
        }

        // ====================================================
        //  方向UI切替
        // ====================================================
        void UpdateDirectionUI()
        {
            // Index 0 of the direction combo is vertical writing; ShapeBtn_Click selects index 1
            // for horizontal.
            bool vertical = _cmbDirection.SelectedIndex == 0;
            // モノローグ
            bool noBubble = _chkCenterText.Checked;
            // 縦書き・枠あり: オートパディング（上/下揃え）
            bool vertAutoPad = vertical && !noBubble;
            // 横書き・枠あり: オートパディング（左/右揃え）
            bool horzAutoPad = !vertical && !noBubble;

            // The vertical alignment and Y padding rows appear only for vertical text inside a
            // bubble. When center text is checked, neither axis shows its alignment row.
            _lblVerticalAlign.Visible = vertAutoPad;
            _cmbVerticalAlign.Visible = vertAutoPad;
            _trkPadY.Visible = vertAutoPad;
            _lblPadYVal.Visible = vertAutoPad;

            _lblHorizontalAlign.Visible = horzAutoPad;
            _cmbHorizontalAlign.Visible = horzAutoPad;
            _trkPadX.Visible = horzAutoPad;
            _lblPadXVal.Visible = horzAutoPad;

            // The padding caption is shared by both axes and hidden entirely for center text; its
            // wording is switched at the end of the method.
            _lblPad.Visible = !noBubble;
            _trkCharSpacingV.Visible = vertical;
            _lblCharSpacingVVal.Visible = vertical;
            _trkCharSpacingH.Visible = !vertical;
            _lblCharSpacingHVal.Visible = !vertical;

            _lblLineSpacingV.Visible = vertical;
            _trkLineSpacingV.Visible = vertical;
            _lblLineSpacingVVal.Visible = vertical;

            // One label serves both directions, so its caption is swapped instead of toggling two
            // labels.
            _lblCharSpacing.Text = vertical ? "文字間隔" : "行間隔";
            _lblPad.Text = vertical ? "上下パディング" : "左右パディング";
        }

        void UpdateOptionalRows()
        {
            // 吹き出しタブ表示中は再描画を止めて一括で切り替える
            UiScaler.WithoutRedraw(BubbleRedrawTarget(), UpdateOptionalRowsCore);
        }

        Control BubbleRedrawTarget()
        {
            // Returns null when the tabs are not built yet or another tab is shown, so redraw is
            // only held back on the bubble tab while the user can see it.
            return (_tabRight == null || _tabRight.SelectedTab != _tabBubble) ? null : (Control)_tabBubble;
        }

        void UpdateOptionalRowsCore()
        {
            // Each option row below is tied to its checkbox: unchecked hides the row's color,
            // width and type controls.
            bool outlineOn = _chkOutlineEnabled.Checked;
            _btnOutlineColor.Visible = outlineOn;
            _lblOutlineWidthCap.Visible = outlineOn;
            _trkOutlineWidth.Visible = outlineOn;
            _lblOutlineWidthVal.Visible = outlineOn;

            bool innerOn = _chkStrokeOutline.Checked;
            _lblStrokeOutlineWidthCap.Visible = innerOn;
            _trkStrokeOutlineWidth.Visible = innerOn;
            _lblStrokeOutlineWidthVal.Visible = innerOn;
            _lblStrokeOutlineColorCap.Visible = innerOn;
            _btnStrokeOutlineColor.Visible = innerOn;

            bool tailOn = _chkTailEnabled.Checked;
            _lblTailTypeCap.Visible = tailOn;
            _btnTailNormal.Visible = tailOn;
            _btnTailBubble.Visible = tailOn;
            _lblTailWidthCap.Visible = tailOn;
            _trkTailWidth.Visible = tailOn;
            _lblTailWidthVal.Visible = tailOn;

            // 手描き感の行は有効時のみ表示
            bool handOn = _chkHandDrawn.Checked;
            // The reseed button and the hand-drawn detail row share the hand-drawn checkbox.
            _btnReseed.Visible = handOn;
            _rowHandDrawn.Visible = handOn;

            // Called last because the alignment and padding rows also depend on direction and the
            // center-text option, not only on these checkboxes.
            UpdateDirectionUI();
        }

        // ====================================================
        //  吹き出し形状
        // ====================================================
        void UpdateShapeUI(string shape)
        {
            // 吹き出しタブ表示中は再描画を止めて一括で切り替える
            UiScaler.WithoutRedraw(BubbleRedrawTarget(), delegate { UpdateShapeUICore(shape); });
        }

        void UpdateShapeUICore(string shape)
        {
            // Shape keys are compared as exact strings. A key that matches none of these shows the
            // tail, fill, stroke and hand-drawn panels and hides rotation, spike depth and burst.
            bool isBlackout = shape == "blackout";
            bool noneShape = shape == "none";
            bool isSpiky = shape == "spiky";
            bool isBurst = shape == "burst";

            // 形に該当しない設定欄は隠す
            bool isFlash = shape == "flash" || shape == "uniflash";
            // Tail settings show only for shapes outside this list; for example "ellipse" shows
            // them and "spiky" hides them.
            _pnlTail.Visible = !isBlackout && !noneShape && !isSpiky && !isBurst && !isFlash;
            _pnlFill.Visible = !noneShape;
            _pnlStroke.Visible = !noneShape && !isBlackout;
            // Rotation appears for the same two shapes that ShapeUsesRotation accepts.
            _pnlRotation.Visible = isBlackout || noneShape;
            _pnlSpikeDepth.Visible = isSpiky;
            _pnlBurst.Visible = isBurst;
            _pnlHandDrawn.Visible = !noneShape && !isBlackout;
        }

        void SetShapeButton(string shape)
        {
            // The highlight color (80,60,0) marks the selected shape, and GetSelectedShape depends
            // on this exact value.
            foreach (Button btn in _shapeButtons)
                btn.BackColor = ((string)btn.Tag == shape) ? Color.FromArgb(80, 60, 0) : Color.FromArgb(26, 18, 0);
        }

        static bool ShapeUsesRotation(string shape)
        {
            return shape == "blackout" || shape == "none";
        }

        string GetSelectedShape()
        {
            // Returns the tag of the first highlighted button, falling back to "ellipse" when none
            // is highlighted.
            foreach (Button btn in _shapeButtons)
                if (btn.BackColor == Color.FromArgb(80, 60, 0)) return (string)btn.Tag;
            return "ellipse";
        }

        void SetColorBtn(Button btn, Color color)
        {
            btn.BackColor = color;
            // The button shows the color's hex code, with black or white text picked by IsLight
            // for contrast.
            btn.Text = ColorToHex(color);
            btn.ForeColor = IsLight(color) ? Color.Black : Color.White;
        }

        void ShapeBtn_Click(object sender, EventArgs e)
        {
            // The sender's Tag carries the shape key.
            Button btn = (Button)sender;
            // 切替前の形の塗り色を記録（形間で塗り色を共有しない）
            _shapeFillColor[GetSelectedShape()] = _btnFillColor.BackColor;
            foreach (Button b in _shapeButtons)
                b.BackColor = Color.FromArgb(26, 18, 0);
            btn.BackColor = Color.FromArgb(80, 60, 0);
            string shape = (string)btn.Tag;
            UpdateShapeUI(shape);
            // The flag is held only around the programmatic fill change, so handlers that check it
            // do not push a half-updated panel to the bubble.
            _suppressPanelSync = true;
            // Restores the fill remembered for the new shape, or its default from
            // GetShapeFillColor.
            SetColorBtn(_btnFillColor, GetShapeFillColor(shape));
            _suppressPanelSync = false;

            // ブラックアウトは白セリフ・黒枠・不透明・横書きを流し込む
            if (shape == "blackout")
            {
                // Blackout presets white text, black outline, full opacity and horizontal writing.
                // UpdateDirectionUI runs here because changing the combo index alone is relied on
                // to refresh the rows.
                _suppressPanelSync = true;
                SetColorBtn(_btnTextColor, Color.White);
                SetColorBtn(_btnOutlineColor, Color.Black);
                _trkFillOpacity.Value = 100;
                _cmbDirection.SelectedIndex = 1; // 横書き
                UpdateDirectionUI();
                _suppressPanelSync = false;
            }
            // 光オブジェクトは白セリフ・黒枠が既定
            else if (shape == "uniflash")
            {
                // Uniflash gets the same text, outline and opacity presets as blackout but keeps
                // the current direction.
                _suppressPanelSync = true;
                SetColorBtn(_btnTextColor, Color.White);
                SetColorBtn(_btnOutlineColor, Color.Black);
                _trkFillOpacity.Value = 100;
                _suppressPanelSync = false;
            }

            // 選択中の吹き出しに即座に反映（モノローグ含む）
            if (_canvas.SelectedBubble != null && _canvas.SelectedBubble.IsBubble)
                PanelControl_Changed(sender, e);
        }

        Color GetShapeFillColor(string shape)
        {
            Color c;
            // A remembered fill wins; otherwise blackout and uniflash default to black and every
            // other shape to white.
            if (_shapeFillColor.TryGetValue(shape, out c)) return c;
            return (shape == "blackout" || shape == "uniflash") ? Color.Black : Color.White;
        }

        void TailTypeBtn_Click(object sender, EventArgs e)
        {
            // The two tail type buttons are exclusive: both are reset and only the clicked one is
            // highlighted.
            _btnTailNormal.BackColor = Color.FromArgb(26, 18, 0);
            _btnTailBubble.BackColor = Color.FromArgb(26, 18, 0);
            ((Button)sender).BackColor = Color.FromArgb(80, 60, 0);

            // This syncs whenever anything is selected, without the IsBubble check that
            // ShapeBtn_Click uses.
            if (_canvas.SelectedBubble != null)
                PanelControl_Changed(sender, e);
        }

        // スペードQスタンプボタンの描画
        void StampSpadeQButton_Paint(object sender, PaintEventArgs e)
        {
            Button btn = (Button)sender;
            // 背景はボタンの色で塗る
            Color back = btn.BackColor;
            // Fills the client area inset by one pixel on each side, leaving the outer pixel ring
            // unpainted.
            using (var bg = new SolidBrush(back))
                e.Graphics.FillRectangle(bg, 1, 1, btn.Width - 2, btn.Height - 2);
            // The glyph takes the smaller side minus 6; for example a 40x32 button gives a size of
            // 26, centered at (20,16).
            float size = Math.Min(btn.Width, btn.Height) - 6f;
            ImageCanvas.DrawSpadeQGlyph(e.Graphics,
                btn.Width / 2f, btn.Height / 2f, size,
                Color.FromArgb(255, 248, 224), btn.BackColor, true);
        }

        void StampBtn_Click(object sender, EventArgs e)
        {
            // Every child of the stamp grid is cast to Button, so the grid must hold only buttons.
            foreach (Control c in _stampGrid.Controls)
                ((Button)c).BackColor = Color.FromArgb(26, 18, 0);
            ((Button)sender).BackColor = Color.FromArgb(80, 60, 0);

            // 選択中のスタンプにも即時反映
            if (_canvas.SelectedBubble != null && _canvas.SelectedBubble.Type == "stamp")
            {
                // The clicked button's Tag holds the stamp character, which is copied only onto a
                // selected item of type "stamp".
                _canvas.SelectedBubble.StampChar = (string)((Button)sender).Tag;
                _canvas.NotifyBubbleUpdated();
            }
        }

        // ====================================================
        //  初期化
        // ====================================================
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // 左ペイン・右パネルの最小幅（表示倍率に合わせる）
            _splitMain.Panel1MinSize = (int)(80f * _uiScale);
            _splitMain.Panel2MinSize = (int)(100f * _uiScale);
            _splitRight.Panel1MinSize = (int)(300f * _uiScale);
            _splitRight.Panel2MinSize = (int)(240f * _uiScale);

            // 色ボタンクリックイベント
            Button[] colorBtns = { _btnFillColor, _btnStrokeColor, _btnStrokeOutlineColor,
                                   _btnTextColor, _btnOutlineColor, _btnStampColor,
                                   _btnMaterialColor, _btnMaterialOutlineColor };
            foreach (Button cbtn in colorBtns)
                cbtn.Click += ColorBtn_Click;

            // スタンプ専用の色を復元
            SetColorBtn(_btnStampColor, AppSettings.StampColor);
            // 素材の見た目は永続化して次回起動時に復元する
            _trkMaterialSize.Value = Math.Max(_trkMaterialSize.Minimum, Math.Min(_trkMaterialSize.Maximum, AppSettings.MaterialSizePercent));
            {
                _lblMaterialSizeVal.Text = _trkMaterialSize.Value + "%";
                SetColorBtn(_btnMaterialColor, AppSettings.MaterialColor);
                SetColorBtn(_btnMaterialOutlineColor, AppSettings.MaterialOutlineColor);
                _chkMaterialOutline.Checked = AppSettings.MaterialOutline;
                SetTrack(_trkMaterialOutlineWidth, _lblMaterialOutlineWidthVal, AppSettings.MaterialOutlineWidth);
                SetTrack(_trkMaterialRotation, _lblMaterialRotationVal, AppSettings.MaterialRotation);
                // The label is rewritten after the trackbar is set, to add the degree suffix.
                _lblMaterialRotationVal.Text = _trkMaterialRotation.Value + "°";
                SetTrack(_trkMaterialWobble, _lblMaterialWobbleVal, AppSettings.MaterialWobble);
                // The saved sort index is clamped to the combo's items, so a stale value selects
                // the nearest end.
                _cmbMaterialSort.SelectedIndex = Math.Max(0, Math.Min(_cmbMaterialSort.Items.Count - 1, AppSettings.MaterialSortMode));

                SetTrack(_trkMaterialTiltRandom, _lblMaterialTiltRandomVal, AppSettings.MaterialTiltRandom);
                _lblMaterialTiltRandomVal.Text = "±" + _trkMaterialTiltRandom.Value;
                SetTrack(_trkMaterialSizeRandom, _lblMaterialSizeRandomVal, AppSettings.MaterialSizeRandom);
                _lblMaterialSizeRandomVal.Text = "±" + _trkMaterialSizeRandom.Value + "%";

                // 吹き出し一体
                _chkMaterialBubble.Checked = AppSettings.MaterialBubbleEnabled;
                SetTrack(_trkMaterialPadX, _lblMaterialPadXVal, AppSettings.MaterialBubblePadX);
                SetTrack(_trkMaterialPadY, _lblMaterialPadYVal, AppSettings.MaterialBubblePadY);
                _lblMaterialPadXVal.Text = _trkMaterialPadX.Value + "%";
                _lblMaterialPadYVal.Text = _trkMaterialPadY.Value + "%";
                UpdateMaterialBubbleVisible();

                // サムネイルサイズ（素材一覧のタイルの大きさと連動）
                _trkMaterialThumb.Value = Math.Max(_trkMaterialThumb.Minimum, Math.Min(_trkMaterialThumb.Maximum, AppSettings.MaterialThumbSize));
                _lblMaterialThumbVal.Text = _trkMaterialThumb.Value.ToString();
                _materialList.TileSize = _trkMaterialThumb.Value;
                // The handler is attached only after the initial value is set, so restoring the
                // saved size does not trigger a save.
                _trkMaterialThumb.ValueChanged += delegate {
                    _materialList.TileSize = _trkMaterialThumb.Value;
                    _lblMaterialThumbVal.Text = _trkMaterialThumb.Value.ToString();
                    AppSettings.MaterialThumbSize = _trkMaterialThumb.Value;
                    ScheduleSettingsSave();
                };

                _tipBottom.SetToolTip(_trkMaterialThumb, "素材一覧のサムネイルの大きさ");
                _tipBottom.SetToolTip(_trkMaterialSize, "100%で、縦横比を保ったまま画像いっぱいの大きさになります");
                _tipBottom.SetToolTip(_trkMaterialSizeRandom, "貼るたび・振り直しのたびに、大きさをこの割合で振ります");
                _tipBottom.SetToolTip(_trkMaterialTiltRandom, "貼るたび・振り直しのたびに、傾きをこの角度で振ります");
                _tipBottom.SetToolTip(_trkMaterialWobble, "四隅をずらして形を崩します。崩し方は素材ごとに固定されます");
                _tipBottom.SetToolTip(_chkMaterialBubble, "素材を吹き出しに載せた状態で貼ります。まとめて1個の要素として動かせます");
                _tipBottom.SetToolTip(_cmbMaterialBubbleTemplate, "吹き出しの設定。先頭を選ぶと吹き出しタブの今の設定を使います");
                _tipBottom.SetToolTip(_trkMaterialPadX, "左右の余白。0で素材が輪郭にちょうど内接、マイナスで輪郭へ食い込みます");
                _tipBottom.SetToolTip(_trkMaterialPadY, "上下の余白。0で素材が輪郭にちょうど内接、マイナスで輪郭へ食い込みます");

                RefreshMaterialList();

                // 開いた直後に、保存されたスプリッタ比で左ペインの幅を決める
                Shown += delegate {
                    BeginInvoke(new Action(delegate {
                        try {
                            // Worked example: width 1000 with a 4-pixel splitter gives 996, and
                            // ratio 0.2 gives 199. That value is clamped to 80..896, and when the
                            // pane is too narrow the 80 floor wins.
                            int totalMain = _splitMain.Width - _splitMain.SplitterWidth;
                            double ratioMain = AppSettings.SplitterRatioMain > 0 ? AppSettings.SplitterRatioMain : AppSettings.DefaultSplitterRatioMain;
                            int mainDist = (int)Math.Round(totalMain * ratioMain);
                            mainDist = Math.Max(80, Math.Min(mainDist, totalMain - 100));
                            _splitMain.SplitterDistance = mainDist;

                            _thumbPanel.PerformLayout();

                            ApplyRightPanelWidth();
                            PositionBottomBarControls();
                        } catch { }
                        _splitterReady = true;

                        // 自動サイズのパネルを測り直す
                        foreach (Panel p in new Panel[] { _pnlShape, _pnlTail, _pnlRotation, _pnlFill, _pnlStroke, _pnlText, _pnlStamp })
                        {
                            if (p != null)
                            {
                                // Turning AutoSize off and on makes each panel measure its
                                // contents again now that the final layout exists.
                                p.AutoSize = false;
                                p.AutoSize = true;
                            }
                        }
                        _tabBubble.Invalidate(true);
                        _tabStamp.Invalidate(true);
                        _tabMaterial.Invalidate(true);

                        // The update check runs last, after the window is laid out, and only when
                        // the setting allows it.
                        if (AppSettings.CheckUpdateOnStartup)
                            UpdateChecker.CheckForUpdateAsync(this, false);
                    }));
                };
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // _startupHandled makes the startup logic run once even if OnShown fires again.
            if (_startupHandled) return;
            _startupHandled = true;
            // Without a startup file nothing happens here; the folder fallback runs only when a
            // startup file was given but could not be opened.
            if (!HasStartupFileToOpen()) return;

            // 起動時に渡されたファイルを開く。開けなければ既定のフォルダを読み込む
            BeginInvoke(new Action(delegate {
                // On failure, ImageBaseFolder is tried first, then LastFolder, each only if that
                // directory exists.
                if (OpenStartupFile(_startupFilePath)) return;
                string folder = null;
                if (!string.IsNullOrEmpty(AppSettings.ImageBaseFolder) && Directory.Exists(AppSettings.ImageBaseFolder))
                    folder = AppSettings.ImageBaseFolder;
                else if (!string.IsNullOrEmpty(AppSettings.LastFolder) && Directory.Exists(AppSettings.LastFolder))
                    folder = AppSettings.LastFolder;
                if (folder != null) LoadFolder(folder);
            }));
        }

        bool OpenStartupFile(string path)
        {
            try
            {
                // Success is judged by whether the canvas holds an image afterward, not by the
                // open call itself.
                if (!File.Exists(path)) return false;
                if (SmmFile.IsSmm(path))
                {
                    OpenEditState(path, true);
                    return _canvas.HasImage;
                }
                // The lowercased extension is matched against SupportedExts, and the form is
                // switched into file mode first if it is in folder mode.
                if (SupportedExts.Contains(Path.GetExtension(path).ToLower()))
                {
                    if (!IsFileMode)
                    {
                        SetModeRadio(true);
                        ApplyModeReset();
                    }
                    OpenFileInFileMode(path);
                    return _canvas.HasImage;
                }
            }
            catch (Exception ex)
            {
                // An exception shows a warning and falls through to false, so the caller then
                // tries the folder fallback.
                MessageBox.Show(this, "ファイルを開けませんでした。\n\n" + ex.Message,
                    "RallaDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return false;
        }

        void ColorBtn_Click(object sender, EventArgs e)
        {
            Button btn = (Button)sender;
            // A null result means the picker was dismissed, and nothing changes.
            Color? picked = ColorPickerPopup.Pick(btn, btn.BackColor);
            if (picked == null) return;
            SetColorBtn(btn, picked.Value);

            // スタンプ専用の色は設定として記憶する
            if (btn == _btnStampColor)
            {
                AppSettings.StampColor = picked.Value;
                ScheduleSettingsSave();
            }

            // 外部から値をセットする際は無効
            if (!_suppressPanelSync)
                PanelControl_Changed(sender, e);
        }

        // ====================================================
        //  手描き感（揺らぎ）ユーティリティ
        // ====================================================
        // 吹き出しごとの揺らぎの種を振る

        static int NextSeed()
        {
            // The shared Random is locked because Random is not thread-safe. The range 1 to
            // int.MaxValue minus 1 means a seed is never 0.
            lock (_seedSource) return _seedSource.Next(1, int.MaxValue);
        }

        void ReseedSelectedBubble()
        {
            BubbleData b = _canvas.SelectedBubble;
            // Reseeding needs a selected bubble with hand-drawn enabled; otherwise a warning is
            // shown and the seed is kept.
            if (b == null || !b.IsBubble) { ShowWarn("吹き出しを選択してください"); return; }
            if (!b.HandDrawn) { ShowWarn("「手描き感」を有効にしてください"); return; }
            b.Seed = NextSeed();
            _canvas.NotifyBubbleUpdated();
            ShowStatus("ゆがみ方を振り直しました");
        }

        // ====================================================
        //  外部アプリ起動
        // ====================================================
        void UpdateExternalAppButtons()
        {
            // Buttons and ExternalApps share the index i, so ExternalApps must have at least as
            // many entries as there are buttons.
            for (int i = 0; i < _btnExternalApp.Length; i++)
            {
                ExternalApp app = AppSettings.ExternalApps[i];
                Button b = _btnExternalApp[i];
                b.Visible = app.IsConfigured;
                // An unnamed app gets a numbered caption; index 0 becomes "外部アプリ1".
                b.Text = string.IsNullOrWhiteSpace(app.Name) ? "外部アプリ" + (i + 1) : app.Name;
                // 下段に収まるように、ボタンによって幅を切り替える（今の文言幅＋余白）
                b.Width = TextRenderer.MeasureText(b.Text, b.Font).Width + 20;
                _tipBottom.SetToolTip(b, app.IsConfigured ? app.Path : "");
            }
            UpdateButtonStates();
            PositionBottomBarControls();
        }

        void ExternalApp_Click(object sender, EventArgs e)
        {
            Button btn = sender as Button;
            // The button's Tag must be an int index into ExternalApps; otherwise the click is
            // ignored.
            if (btn == null || !(btn.Tag is int)) return;
            ExternalApp app = AppSettings.ExternalApps[(int)btn.Tag];
            if (!app.IsConfigured) return;

            // Needs both a loaded image and a current file path, because the app is started on the
            // file on disk.
            if (!_canvas.HasImage || string.IsNullOrEmpty(_currentFilePath)) { ShowWarn("先に画像を読み込んでください"); return; }
            if (!File.Exists(app.Path))
            {
                MessageBox.Show(this, "実行ファイルが見つかりません。\n" + app.Path,
                    "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                UpdateButtonStates();
                return;
            }
            // 外部アプリで開くのは保存したファイル
            if (_isDirty)
            {
                DialogResult r = MessageBox.Show(this,
                    "保存していない変更があります。保存してから外部アプリで開きますか？",
                    "確認", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (r == DialogResult.Cancel) return;
                // Yes saves first; No launches on the file as it was last saved; Cancel aborts.
                if (r == DialogResult.Yes) SaveImage();
            }
            try
            {
                // The path is quoted so spaces in it reach the app as a single argument.
                Process.Start(app.Path, "\"" + _currentFilePath + "\"");
                ShowStatus("外部アプリで開きました: " + Path.GetFileName(app.Path));
                // The path and its write time are recorded for CheckExternalAppUpdate. If the file
                // is missing, MinValue means any later write counts as newer.
                _externalWatchPath = _currentFilePath;
                _externalWatchWriteTimeUtc = File.Exists(_currentFilePath) ? File.GetLastWriteTimeUtc(_currentFilePath) : DateTime.MinValue;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "外部アプリの起動に失敗しました。\n" + app.Path + "\n" + ex.Message,
                    "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // 外部アプリで開いた画像がその後に上書き保存されていないか調べる
        void CheckExternalAppUpdate()
        {
            // Watching applies only while the watched file is still the current one, compared
            // case-insensitively. If the file disappears, the watch is dropped.
            if (string.IsNullOrEmpty(_externalWatchPath)) return;
            if (!string.Equals(_currentFilePath, _externalWatchPath, StringComparison.OrdinalIgnoreCase)) return;
            if (!File.Exists(_externalWatchPath)) { _externalWatchPath = null; return; }

            DateTime now = File.GetLastWriteTimeUtc(_externalWatchPath);
            // Only a strictly newer UTC write time counts as a change.
            if (now <= _externalWatchWriteTimeUtc) return; // 変化なし

            string path = _externalWatchPath;
            // The watch is cleared before prompting, so one change prompts once whatever the
            // answer.
            _externalWatchPath = null;
            // The stronger warning appears only when there are unsaved edits and placed bubbles,
            // since reloading drops them.
            string msg = _isDirty && _canvas.Bubbles.Count > 0
                ? "外部アプリで保存されたようです。ただし、こちらにも未保存の変更があります。\r\n読み込むと配置済みの吹き出しは失われます。最新の内容を読み込みますか？"
                : "外部アプリで保存されたようです。最新の内容を読み込みますか？";
            // No is the default button, so pressing Enter keeps the current state.
            DialogResult r = MessageBox.Show(this, msg, "外部アプリでの更新",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            Activate();
            if (r != DialogResult.Yes) return;

            // Reloading replaces the canvas image and clears the dirty flag, then refreshes the
            // thumbnail, list, buttons and save warning.
            _canvas.LoadImage(path);
            _isDirty = false;
            RefreshThumbnailFor(path);
            UpdateBubbleList();
            UpdateButtonStates();
            UpdateSaveWarning();
            ShowStatus("外部アプリでの更新内容を読み込みました");
        }

        // ====================================================
        //  テンプレート機能
        //   一覧の先頭には常に「テンプレート」を置き、未選択扱いとする
        // ====================================================

        void RefreshTemplateCombo(string selectName = null)
        {
            // The flag stops ApplySelectedTemplate from running while the items are rebuilt and
            // reselected; finally clears it even on error.
            _suppressTemplateApply = true;
            try
            {
                _cmbTemplate.Items.Clear();
                _cmbTemplate.Items.Add(TemplatePlaceholder);
                foreach (BubbleTemplate t in TemplateStore.Items)
                    _cmbTemplate.Items.Add(t.Name);

                // A missing or unknown name makes IndexOf return -1, which falls back to the
                // placeholder at index 0.
                int idx = string.IsNullOrEmpty(selectName) ? 0 : _cmbTemplate.Items.IndexOf(selectName);
                _cmbTemplate.SelectedIndex = idx >= 0 ? idx : 0;
            }
            finally { _suppressTemplateApply = false; }
            // The material template combo is rebuilt from the same store so both lists stay in
            // step.
            RefreshMaterialBubbleTemplateCombo();
        }

        // 素材貼り付けの吹き出しテンプレート
        void RefreshMaterialBubbleTemplateCombo()
        {
            if (_cmbMaterialBubbleTemplate == null) return;
            // 先頭以外を選んでいればそれを、なければ保存値を選び直す
            string prev = _cmbMaterialBubbleTemplate.SelectedIndex > 0
                ? _cmbMaterialBubbleTemplate.SelectedItem as string
                : AppSettings.MaterialBubbleTemplate;
            _suppressMaterialBubbleTemplate = true;
            try
            {
                _cmbMaterialBubbleTemplate.Items.Clear();
                _cmbMaterialBubbleTemplate.Items.Add(MaterialBubbleTemplatePlaceholder);
                foreach (BubbleTemplate t in TemplateStore.Items)
                    _cmbMaterialBubbleTemplate.Items.Add(t.Name);

                int idx = string.IsNullOrEmpty(prev) ? 0 : _cmbMaterialBubbleTemplate.Items.IndexOf(prev);
                _cmbMaterialBubbleTemplate.SelectedIndex = idx >= 0 ? idx : 0;
            }
            finally { _suppressMaterialBubbleTemplate = false; }
        }

        string SelectedMaterialBubbleTemplateName()
        {
            if (_cmbMaterialBubbleTemplate == null) return null;
            // Index 0 is the placeholder, meaning the bubble tab's current settings, so null is
            // returned for it.
            if (_cmbMaterialBubbleTemplate.SelectedIndex <= 0) return null; // 先頭＝専用設定
            return _cmbMaterialBubbleTemplate.SelectedItem as string;
        }

        void UpdateMaterialBubbleVisible()
        {
            bool on = _chkMaterialBubble.Checked;
            _cmbMaterialBubbleTemplate.Visible = on;
            // The padding row collapses while bubble mode is off.
            _rowMaterialPad.Visible = on; // 未有効の間は畳んで詰める
        }

        // テンプレートの大きさ（画像幅1000あたり）を吹き出しに当てる。
        // 中心を保ち、画像内に収める。
        void ResizeBubble(BubbleData b, float sizeW, float sizeH)
        {
            Size img = _canvas.ImageSize;
            if (img.Width <= 0) return;

            // Sizes are per 1000 pixels of image width, and both axes use the width. For example,
            // sizeW 200 on a 2500-wide image gives 500, with a floor of 20.
            int w = Math.Max(20, (int)Math.Round(sizeW * img.Width / 1000f));
            int h = Math.Max(20, (int)Math.Round(sizeH * img.Width / 1000f));

            // The center is taken before resizing and kept, so the box grows or shrinks around it.
            int cx = b.X + b.W / 2;
            int cy = b.Y + b.H / 2;
            int oldX = b.X, oldY = b.Y;
            b.W = w; b.H = h;
            b.X = cx - w / 2;
            b.Y = cy - h / 2;

            // 画像外へ出ないよう寄せる
            b.X = Math.Max(0, Math.Min(b.X, Math.Max(0, img.Width - b.W)));
            b.Y = Math.Max(0, Math.Min(b.Y, Math.Max(0, img.Height - b.H)));

            // 尻尾の先は吹き出しと一緒に動かす
            if (b.TailTip != Point.Empty)
                b.TailTip = new Point(b.TailTip.X + (b.X - oldX), b.TailTip.Y + (b.Y - oldY));
        }

        string SelectedTemplateName()
        {
            if (_cmbTemplate.SelectedIndex <= 0) return null;   // 先頭＝未選択扱い
            return _cmbTemplate.SelectedItem as string;
        }

        // 選ぶと、その吹き出しの設定だけをパネルへ当てる（セリフは触らない）。
        // すでに選んである吹き出しがあれば、その場でも反映する。
        void ApplySelectedTemplate()
        {
            // Ignored during combo rebuilds and when the placeholder or an unknown name is
            // selected.
            if (_suppressTemplateApply) return;
            string name = SelectedTemplateName();
            if (name == null) return;
            BubbleTemplate t = TemplateStore.Find(name);
            if (t == null) return;

            _suppressPanelSync = true;
            try { ApplyBubbleToPanel(t.Values, false); }
            finally { _suppressPanelSync = false; }

            // The template size is kept in fields even when no bubble is selected.
            _templateSizeW = t.SizeW;
            _templateSizeH = t.SizeH;

            // 選択中の吹き出しがあればその場でも反映。セリフは残す
            BubbleData sel = _canvas.SelectedBubble;
            if (sel != null && sel.IsBubble)
            {
                // ApplyPanelSettingsToBubble may overwrite the text, so it is saved before and
                // restored after, leaving the dialogue untouched.
                string before = sel.Text;
                ApplyPanelSettingsToBubble(sel);
                sel.Text = before;
                // Resizing happens only when the template recorded a size.
                if (t.HasSize) ResizeBubble(sel, t.SizeW, t.SizeH);
                _canvas.NotifyBubbleUpdated();
            }

            ShowStatus("テンプレートを適用しました: " + name);
        }

        void SaveCurrentAsTemplate()
        {
            // The selected template name is offered as the default, so saving again overwrites it
            // after confirmation. A null answer means cancel.
            string current = SelectedTemplateName() ?? "";
            string name = InputDialog.Ask(this, "テンプレートの保存",
                "セリフ以外の設定一式を保存します。名前を入力してください。", current);
            if (name == null) return;

            if (TemplateStore.Find(name) != null)
            {
                if (MessageBox.Show(this, "「" + name + "」は既にあります。上書きしますか？", "確認",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }

            // パネルの設定を見本の吹き出しに写す
            BubbleData sample = new BubbleData();
            // A fresh BubbleData carries the panel settings, so nothing from the canvas leaks in
            // except the size below.
            ApplyPanelSettingsToBubble(sample);

            // 選択中の吹き出しがあれば、その大きさを画像幅1000あたりの比で記録する
            float sizeW = 0, sizeH = 0;
            BubbleData sel = _canvas.SelectedBubble;
            Size img = _canvas.ImageSize;
            if (sel != null && sel.IsBubble && img.Width > 0)
            {
                // This is the inverse of ResizeBubble: a 500-wide bubble on a 2500-wide image
                // records 200.
                sizeW = sel.W * 1000f / img.Width;
                sizeH = sel.H * 1000f / img.Width;
            }
            TemplateStore.AddOrReplace(name, sample, sizeW, sizeH);
            RefreshTemplateCombo(name);
            ShowStatus("テンプレートを保存しました: " + name);
            // A zero width means no bubble was selected, so the user is told the size was not
            // stored.
            if (sizeW <= 0)
                MessageBox.Show(this,
                    "テンプレートを保存しました。\n\nただし大きさは記録されていません。\n" +
                    "吹き出しを選択してから保存すると、大きさも一緒に記録されます。",
                    "RallaDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void DeleteSelectedTemplate()
        {
            string name = SelectedTemplateName();
            if (name == null) { ShowWarn("削除するテンプレートを選んでください"); return; }
            if (MessageBox.Show(this, "テンプレート「" + name + "」を削除しますか？", "確認",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            TemplateStore.Remove(name);
            RefreshTemplateCombo();
            ShowStatus("テンプレートを削除しました: " + name);
        }

        void EditTemplates()
        {
            // The editor is opened only when at least one template exists.
            if (TemplateStore.Items.Count == 0)
            {
                ShowWarn("テンプレートがまだありません");
                return;
            }
            string before = SelectedTemplateName();
            // The editor returns the name to select afterward; if it is null or missing, the combo
            // falls back to the placeholder.
            string selected = TemplateEditForm.Edit(this, before);
            RefreshTemplateCombo(selected);
            ShowStatus("テンプレートを編集しました");
        }

        // ====================================================
        //  ウィンドウ位置の復元
        // ====================================================

        // 保存された配置がなければ既定の位置
        Point PlannedWindowLocation()
        {
            WindowPlacement pl = ResolvePlacement();
            // Without a resolved placement, the window opens at (100,100).
            return pl != null ? pl.Location : new Point(100, 100);
        }
    }
}
