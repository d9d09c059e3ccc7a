/*
 * Builds the main window: a toolbar laid out left to right with right-anchored add buttons, a
 * trial banner, a bottom bar, and nested split panes for thumbnails, canvas and edit tabs.
 * PositionBottomBarControls walks BottomBarItems in order, skips hidden controls, and runs again
 * on every bottom-bar resize.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RallaDor
{
    public partial class MainForm : Form
    {
        private void InitializeComponent()
        {
            Text            = "RallaDor [体験版]";
            try { Icon      = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Size            = new Size(1400, 900);
            MinimumSize     = new Size(900, 600);
            BackColor       = Color.FromArgb(26, 18, 0);
            ForeColor       = Color.FromArgb(255, 248, 224);
            AutoScaleMode   = AutoScaleMode.None;
            Font            = new Font("Meiryo UI", 9f);

            // ── トップツールバー ──
            _toolbar = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 44,
                BackColor = Color.FromArgb(42, 30, 0),
                Padding   = new Padding(6, 4, 6, 4),
            };

            _btnPreview = MakeToolBtn("👁 プレビュー", Color.FromArgb(80, 60, 0));
            _btnSettings = MakeToolBtn("⚙ 設定", Color.FromArgb(58, 46, 10));
            _radFileMode = new RadioButton
            {
                Text = "ファイル",
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 248, 224),
            };
            _radFolderMode = new RadioButton
            {
                Text = "フォルダ",
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 248, 224),
                Checked = true,
            };
            _btnOpenFolder = MakeToolBtn("📂 フォルダ", Color.FromArgb(58, 46, 10));

            _btnAddBubble   = MakeToolBtn("＋ 吹き出し",  Color.FromArgb(80, 60, 0));
            _btnAddStamp    = MakeToolBtn("＋ スタンプ",  Color.FromArgb(80, 60, 0));
            _btnAddMaterial = MakeToolBtn("＋ 素材",      Color.FromArgb(80, 60, 0));
            _btnAddTag      = MakeToolBtn("＋ タグ",      Color.FromArgb(80, 60, 0));
            _btnPrev        = MakeToolBtn("◀ 前へ",              Color.FromArgb(50, 40, 0));
            _btnNext        = MakeToolBtn("次へ ▶",              Color.FromArgb(50, 40, 0));
            _btnUndo        = MakeToolBtn("↩ 元に戻す",         Color.FromArgb(50, 40, 0));
            _btnClearAll    = MakeToolBtn("🗑 全クリア",          ClearBtnColor);
            _btnSave        = MakeToolBtn("💾 保存",             SaveBtnColor);
            _btnSaveState   = MakeToolBtn("編集状態を保存",         SaveStateBtnColor);
            _chkAutoSave    = new CheckBox
            {
                Text = "自動保存",
                Checked = false,
                AutoSize = true,
                ForeColor = Color.FromArgb(200, 168, 74),
            };
            for (int i = 0; i < _btnExternalApp.Length; i++)
            {
                var btn = new Button
                {
                    Text       = $"外部アプリ{i + 1}",
                    Height     = 32,
                    FlatStyle = FlatStyle.Flat,
                    Cursor     = Cursors.Hand,
                    TabStop    = false,
                    BackColor  = ExternalApp.DefaultColor,
                    ForeColor  = Color.FromArgb(255, 248, 224),
                    Font = new Font("Meiryo UI", 9f, FontStyle.Bold),
                    Visible = false,
                    Enabled = false,
                    Tag        = i,
                };
                btn.FlatAppearance.BorderColor = Color.FromArgb(90, 68, 0);
                _btnExternalApp[i] = btn;
            }

            int lx = 6;
            foreach (var btn in new[] { _btnPreview, _btnSettings })
            {
                btn.Left = lx; btn.Top = 4;
                _toolbar.Controls.Add(btn);
                lx += btn.Width + 4;
            }
            int modeLabelH = 20;
            int modeY = 4 + (32 - modeLabelH) / 2;
            _radFileMode.Left = lx;
            _radFileMode.Top = modeY;
            _radFileMode.Height = modeLabelH;
            _toolbar.Controls.Add(_radFileMode);
            lx += _radFileMode.Width + 6;
            _radFolderMode.Left = lx;
            _radFolderMode.Top = modeY;
            _radFolderMode.Height = modeLabelH;
            _toolbar.Controls.Add(_radFolderMode);
            lx += _radFolderMode.Width + 10;
            _btnOpenFolder.Left = lx; _btnOpenFolder.Top = 4;
            _toolbar.Controls.Add(_btnOpenFolder);
            lx += _btnOpenFolder.Width + 4;
            _lblFolderName = new Label
            {
                Text = "—", ForeColor = Color.FromArgb(180, 200, 255),
                Font      = new Font("Meiryo UI", 8.5f),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoSize  = false,
                Top       = 4,
                Height    = 32,
                Width     = 120,
                Left      = lx,
            };
            _toolbar.Controls.Add(_lblFolderName);
            lx += _lblFolderName.Width + 4;
            _cmbSubFolder = new ComboBox
            {
                TabStop = false,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor     = Color.FromArgb(26, 18, 0),
                ForeColor     = Color.FromArgb(200, 200, 200),
                Font          = new Font("Meiryo UI", 8f),
                FlatStyle     = FlatStyle.Flat,
                Width = 180, Left = lx,
            };
            _cmbSubFolder.MouseWheel += (s, e) => ((HandledMouseEventArgs)e).Handled = true;
            _cmbSubFolder.KeyDown += (s, e) => { if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down) e.Handled = true; };
            _cmbSubFolder.PreviewKeyDown += (s, e) => { if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down) e.IsInputKey = false; };
            _cmbSubFolder.Top = 4 + (32 - _cmbSubFolder.PreferredHeight) / 2;
            _toolbar.Controls.Add(_cmbSubFolder);
            lx += _cmbSubFolder.Width + 4;

            // 右端ボタン
            _btnAddBubble.Top = 4;   _btnAddBubble.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnAddStamp.Top = 4;    _btnAddStamp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnAddMaterial.Top = 4; _btnAddMaterial.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnAddTag.Top = 4;      _btnAddTag.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _toolbar.Controls.Add(_btnAddBubble); _toolbar.Controls.Add(_btnAddStamp);
            _toolbar.Controls.Add(_btnAddMaterial); _toolbar.Controls.Add(_btnAddTag);
            _toolbar.Resize += (s, e) => PositionToolbarRightButtons();
            PositionToolbarRightButtons();

            _lblIndex = new Label()
            {
                Text      = "",
                AutoSize  = false,
                Width     = 72,
                Height    = 23,
                ForeColor = Color.FromArgb(200, 168, 74),
                TextAlign = ContentAlignment.MiddleCenter
            };
            _lblOverwrite = new Label()
            {
                Text      = "⚠ 上書き",
                AutoSize  = true,
                ForeColor = Color.FromArgb(255, 140, 60),
                Visible   = false
            };
            _lblStatus = new Label()
            {
                Text      = "",
                AutoSize  = false,
                Width     = 420,
                Height    = 23,
                AutoEllipsis = true,
                ForeColor = StatusInfoColor,
                TextAlign = ContentAlignment.MiddleRight
            };
            _lblFileName = new Label()
            {
                Text = "", AutoSize = false, Height = 32, Top = 4,
                ForeColor = Color.FromArgb(255, 248, 224),
                TextAlign = ContentAlignment.MiddleCenter,
            };
            _tipBottom = new ToolTip();
            _bottomBar = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 44,
                BackColor = Color.FromArgb(42, 30, 0),
            };
            foreach (var control in BottomBarItems())
                _bottomBar.Controls.Add(control);
            _bottomBar.Resize += (s, e) => PositionBottomBarControls();
            _lblStatus.Left = 0;
            _bottomBar.Controls.Add(_lblStatus);
            _lblTrialStatus = new Label()
            {
                Dock = DockStyle.Fill, Text = TrialLimits.StatusText, AutoSize = false,
                ForeColor = Color.FromArgb(255, 96, 84), TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Meiryo UI", 9f, FontStyle.Bold),
            };
            _pnlTrialBanner = new Panel
            {
                Dock = DockStyle.Top, Height = 26,
                BackColor = Color.FromArgb(58, 14, 10),
            };
            _pnlTrialBanner.Controls.Add(_lblTrialStatus);
            _toolbar.Controls.Add(_lblFileName);
            PositionToolbarRightButtons();

            // ── 左ペイン：キャンバス ──
            _canvas = new ImageCanvas { Dock = DockStyle.Fill };

            // ── 左ペイン下部：サムネイルパネル ──
            _thumbPanel = new FlowLayoutPanel
            {
                Dock          = DockStyle.Fill,
                AutoScroll    = true,
                BackColor     = Color.FromArgb(20, 14, 0),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents  = true,
                Padding       = new Padding(4),
            };
            _trkThumbSize = new TrackBar
            {
                AutoSize      = false,
                Minimum       = 60,
                Maximum       = 200,
                Value         = 120,
                Width         = 110,
                Height        = 28,
                TickFrequency = 10,
                BackColor     = Color.FromArgb(30, 22, 0),
            };
            _lblThumbSize = new Label
            {
                Text = "120",
                AutoSize = true,
                ForeColor = Color.FromArgb(200, 168, 74),
                TextAlign = ContentAlignment.MiddleLeft,
            };
            _thumbControl = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 34,
                BackColor = Color.FromArgb(30, 22, 0),
            };

            var lblThumb = new Label
            {
                Text = "サイズ:",
                AutoSize = true,
                Margin = new Padding(0, 6, 6, 0),
                ForeColor = Color.FromArgb(200, 168, 74),
            };
            var thumbFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(4, 3, 0, 0),
                BackColor = Color.FromArgb(30, 22, 0),
            };
            _trkThumbSize.Margin = new Padding(0, 0, 6, 0);
            _lblThumbSize.Margin = new Padding(0, 6, 0, 0);
            thumbFlow.Controls.AddRange(new Control[] { lblThumb, _trkThumbSize, _lblThumbSize });
            _thumbControl.Controls.Add(thumbFlow);

            var leftBottom = new Panel { Dock = DockStyle.Fill };
            leftBottom.Controls.Add(_thumbPanel);
            leftBottom.Controls.Add(_thumbControl);

            // ── 右ペイン：編集ツール ──
            _rightPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(42, 30, 0) };
            _tabRight = new TabControl { Dock = DockStyle.Fill };
            ThemedTab.Apply(_tabRight, 96, 26);

            _tabBubble   = new TabPage { Text = "吹き出し",  BackColor = Color.FromArgb(42, 30, 0) };
            _tabStamp    = new TabPage { Text = "スタンプ",  BackColor = Color.FromArgb(42, 30, 0) };
            _tabMaterial = new TabPage { Text = "素材",      BackColor = Color.FromArgb(42, 30, 0) };
            _tabTag      = new TabPage { Text = "タグ",      BackColor = Color.FromArgb(42, 30, 0) };
            _tabList     = new TabPage { Text = "リスト",     BackColor = Color.FromArgb(42, 30, 0) };
            _tabSerif    = new TabPage { Text = "セリフ",     BackColor = Color.FromArgb(42, 30, 0) };

            BuildBubbleTab();
            BuildStampTab();
            BuildMaterialTab();
            BuildTagTab();
            BuildListTab();
            BuildSerifTab();

            _tabRight.TabPages.AddRange(new[] { _tabBubble, _tabSerif, _tabMaterial, _tabStamp, _tabTag, _tabList });
            _rightPanel.Controls.Add(_tabRight);
            _splitRight = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                Panel1MinSize = 0,
                Panel2MinSize = 0,
                BackColor = Color.FromArgb(26, 18, 0),
                FixedPanel = FixedPanel.Panel2,
            };
            _splitRight.Panel1.Controls.Add(_canvas);
            _splitRight.Panel2.Controls.Add(_rightPanel);

            // ── SplitContainer：左右 ──
            _splitMain = new SplitContainer
            {
                Dock         = DockStyle.Fill,
                Orientation  = Orientation.Vertical,
                Panel1MinSize = 0,
                Panel2MinSize = 0,
                BackColor    = Color.FromArgb(26, 18, 0),
            };
            _splitMain.Panel1.Controls.Add(leftBottom);
            _splitMain.Panel2.Controls.Add(_splitRight);

            Controls.Add(_splitMain);
            Controls.Add(_bottomBar);
            Controls.Add(_pnlTrialBanner);
            Controls.Add(_toolbar);
            PositionBottomBarControls();
        }

        private Control[] BottomBarItems()
        {
            return new Control[]
            {
                _btnPrev, _btnNext, _lblIndex, _btnUndo, _btnClearAll, _btnSave,
                _btnSaveState, _chkAutoSave, _lblOverwrite,
                _btnExternalApp[0], _btnExternalApp[1], _btnExternalApp[2],
            };
        }

        private bool IsGroupEnd(Control c)
        {
            return c == _lblIndex || c == _btnClearAll || c == _lblOverwrite;
        }

        private void PositionBottomBarControls()
        {
            if (_bottomBar == null) return;
            // Gaps scale with _uiScale, and IsGroupEnd controls get the wider gap.
            int spacing = (int)(10 * _uiScale);
            int groupGap = (int)(24 * _uiScale);
            int barHeight = _bottomBar.ClientSize.Height;
            int statusTextGap = (int)(8 * _uiScale);
            int x = statusTextGap;
            foreach (var control in BottomBarItems())
            {
                if (!control.Visible) continue;
                control.Left = x;
                control.Top = Math.Max(0, (barHeight - control.Height) / 2);
                x += control.Width + (IsGroupEnd(control) ? groupGap : spacing);
            }
            if (_lblStatus != null)
            {
                // The status label takes the width left after the items, minus 12 scaled units, up
                // to 760, and is right-aligned. For example, a 1400-wide bar, x = 900 and scale 1
                // give a width of 488.
                int available = _bottomBar.ClientSize.Width - x - (int)(12 * _uiScale);
                _lblStatus.Width = Math.Max(0, Math.Min((int)(760 * _uiScale), available));
                _lblStatus.Left = _bottomBar.ClientSize.Width - (int)(6 * _uiScale) - _lblStatus.Width;
                _lblStatus.Top = Math.Max(0, (barHeight - _lblStatus.Height) / 2);
                UpdateStatusTooltip();
            }
        }
    }
}
