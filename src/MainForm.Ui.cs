/*
 * Builds the controls of two editor tabs in code: a speech-bubble tab and a stamp tab. Each method
 * creates section panels with MakeSection and fills the row table handed back through its out
 * parameter using AddRow, AddTrackRow and similar helpers. The controls are kept in fields of the
 * partial class. Many defaults are written twice, once as a track's starting value and once as the
 * starting text of its value label, so the two must be changed together. Each tab ends by placing
 * an auto-sized grid inside a scrolling panel that fills the tab page.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RallaDor {
  public partial class MainForm {
    /// <summary>
    /// Lays out the bubble tab. Template and shape sections run across the top, then a left column
    /// of stacked setting panels sits beside the text settings. _tabBubble must already exist,
    /// since the last step adds into it.
    /// </summary>
    void BuildBubbleTab() {
      // 形状ボタンは 6 列×2 行のグリッドに配置する
      TableLayoutPanel row;
      _pnlShape = MakeSection("形状", out row);
      _btnShapeEllipse   = MakeShapeBtn("楕円", "ellipse");
      _btnShapeRoundRect = MakeShapeBtn("角丸", "round-rect");
      _btnShapeRect      = MakeShapeBtn("四角", "rect");
      _btnShapeWave      = MakeShapeBtn("波",   "wave");
      _btnShapeCloud     = MakeShapeBtn("雲",   "cloud");
      _btnShapeBeam      = MakeShapeBtn("電子音", "beam");
      _btnShapeSpiky     = MakeShapeBtn("ギザギザ", "spiky");
      _btnShapeBurst     = MakeShapeBtn("爆発", "burst");
      _btnShapeFlash     = MakeShapeBtn("フラッシュ", "flash");
      _btnShapeUniflash  = MakeShapeBtn("ウニフラ", "uniflash");
      _btnShapeNone      = MakeShapeBtn("枠なし", "none");
      _btnShapeBlackout  = MakeShapeBtn("ノリ", "blackout");
      // Array order decides each button's grid cell and must list each shape button once; the
      // twelve buttons fill the 6×2 grid exactly.
      _shapeButtons = new Button[] {
        _btnShapeEllipse, _btnShapeRoundRect, _btnShapeRect, _btnShapeWave, _btnShapeCloud, _btnShapeBeam,
        _btnShapeSpiky, _btnShapeBurst, _btnShapeFlash, _btnShapeUniflash, _btnShapeNone, _btnShapeBlackout
      };

      var shapeGrid = new TableLayoutPanel {
        Dock        = DockStyle.Top,
        AutoSize    = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        ColumnCount = 6,
        RowCount    = 2,
        BackColor   = Color.FromArgb(58, 44, 0),
        Margin      = new Padding(0)
      };
      // Six equal percent columns of 100/6 ≈ 16.7% each, so the buttons share the width evenly as
      // the tab resizes.
      for (int c = 0; c < 6; c++) shapeGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 6f));
      shapeGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      shapeGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

      for (int i = 0; i < _shapeButtons.Length; i++) {
        var btn = _shapeButtons[i];
        btn.Dock   = DockStyle.Fill;
        btn.Margin = new Padding(0, 0, 3, 3);
        // The index maps to a cell by i % 6 and i / 6. For example, i = 7 (_btnShapeBurst) lands
        // in column 1, row 1, the second cell of the lower row.
        shapeGrid.Controls.Add(btn, i % 6, i / 6);
      }
      AddWrapRow(row, shapeGrid);
      // The same 80,60,0 shade marks the starting choice among the tail buttons and in the stamp
      // grid.
      _btnShapeEllipse.BackColor = Color.FromArgb(80, 60, 0);   // 初期選択の「楕円」を強調表示する

      // ---- 回転 ----
      _pnlRotation = MakeSection("回転角度", out row);
      // Range −180..180 degrees with 0 as default, matching the "0°" starting label text.
      _trkRotation = MakeTrackBar(-180, 180, 0);
      _lblRotationVal = MakeValLabel("0°");
      AddTrackRow(row, _trkRotation, _lblRotationVal);
      _btnRotationReset = MakeSmallBtn("リセット");
      // Assigning Value raises the track's ValueChanged event when the value differs, so a reset
      // takes the same path as dragging the slider back to zero.
      _btnRotationReset.Click += (s, e) => { _trkRotation.Value = 0; };
      AddRow(row, _btnRotationReset, false);
      // A hidden Dock=Top panel in the lower stack takes no space, so the stack closes up around
      // it until it is shown.
      _pnlRotation.Visible = false; // 初期状態では非表示

      // ---- しっぽ ----
      _pnlTail = MakeSection("しっぽ", out row);
      _chkTailEnabled = new CheckBox { Text = "しっぽを表示", Checked = true, AutoSize = true, ForeColor = Color.FromArgb(255, 248, 224), BackColor = Color.FromArgb(58, 44, 0) };
      AddRow(row, _chkTailEnabled, false);
      // This caption is kept in a field, as is the width caption below, while plain captions
      // elsewhere are created and left unnamed.
      _lblTailTypeCap = AddRow(row, MakeCaption("種類"), false);
      // Tail types reuse MakeShapeBtn, and "通常" starts with the selection shade.
      _btnTailNormal = MakeShapeBtn("通常", "normal"); _btnTailNormal.BackColor = Color.FromArgb(80, 60, 0);
      _btnTailBubble = MakeShapeBtn("思考中", "bubble");
      AddInlineRow(row, _btnTailNormal, _btnTailBubble);
      _lblTailWidthCap = AddRow(row, MakeCaption("しっぽの太さ"), false);
      // Track values are tenths of a percent: the default 15 reads 1.5%, and the range 5..80 spans
      // 0.5% to 8.0%.
      _trkTailWidth = MakeTrackBar(5, 80, 15);
      _lblTailWidthVal = MakeValLabel("1.5%");
      AddTrackRow(row, _trkTailWidth, _lblTailWidthVal);

      // ---- 塗り ----
      _pnlFill = MakeSection("塗り", out row);
      AddRow(row, MakeCaption("塗り色"), false);
      _btnFillColor = AddRow(row, MakeColorBtn(Color.White), false);
      AddRow(row, MakeCaption("透明度"), false);
      // Opacity is in whole percent, so the default 100 reads 100%.
      _trkFillOpacity = MakeTrackBar(0, 100, 100);
      _lblFillOpacityVal = MakeValLabel("100%");
      AddTrackRow(row, _trkFillOpacity, _lblFillOpacityVal);

      // ---- 枠線 ----
      _pnlStroke = MakeSection("枠線", out row);
      AddRow(row, MakeCaption("枠線色"), false);
      _btnStrokeColor = AddRow(row, MakeColorBtn(Color.Black), false);
      AddRow(row, MakeCaption("太さ"), false);
      // Stroke width also uses tenths of a percent: 1..10 spans 0.1%..1.0%, and the default 3
      // reads 0.3%.
      _trkStrokeWidth = MakeTrackBar(1, 10, 3);
      _lblStrokeWidthVal = MakeValLabel("0.3%");
      AddTrackRow(row, _trkStrokeWidth, _lblStrokeWidthVal);
      _chkStrokeOutline = new CheckBox { Text = "枠線フチどり", AutoSize = true, ForeColor = Color.FromArgb(255, 248, 224), BackColor = Color.FromArgb(58, 44, 0) };
      AddRow(row, _chkStrokeOutline, false);
      _lblStrokeOutlineWidthCap = AddRow(row, MakeCaption("フチの太さ"), false);
      // The outline ring uses the same scale: 1..15 spans 0.1%..1.5%, and the default 4 reads
      // 0.4%.
      _trkStrokeOutlineWidth = MakeTrackBar(1, 15, 4);
      _lblStrokeOutlineWidthVal = MakeValLabel("0.4%");
      AddTrackRow(row, _trkStrokeOutlineWidth, _lblStrokeOutlineWidthVal);
      _lblStrokeOutlineColorCap = AddRow(row, MakeCaption("フチ色"), false);
      _btnStrokeOutlineColor = AddRow(row, MakeColorBtn(Color.White), false);

      // ---- テキスト ----
      _pnlText = MakeSection("テキスト設定", out row);
      AddRow(row, MakeCaption("セリフ"), false);
      // ImeMode.Hiragana switches the IME to hiragana input when the box gets focus, so dialogue
      // can be typed in Japanese without toggling. The box is multiline at a fixed 72 px with a
      // vertical scroll bar.
      _txtSerifText = new TextBox {
        Multiline = true,
        Height = 72,
        ScrollBars = ScrollBars.Vertical,
        BackColor = Color.FromArgb(26, 18, 0),
        ForeColor = Color.FromArgb(255, 248, 224),
        ImeMode = ImeMode.Hiragana,
      };
      AddRow(row, _txtSerifText, true);

      // セリフ生成行。中身は BuildSerifGenerationRow。
      BuildSerifGenerationRow(row);
      AddRow(row, MakeCaption("フォント"), false);
      _cmbFont = AddRow(row, MakeCombo(new[] { "Meiryo UI", "Yu Gothic", "MS Gothic", "HGP創英角ポップ体", "Yu Mincho", "MS Mincho" }), true);
      AddRow(row, MakeCaption("向き"), false);
      _cmbDirection = AddRow(row, MakeCombo(new[] { "縦書き", "横書き" }), true);
      // 文字色・フチ色のボタンとフチ有効チェックを 2×2 のセルにまとめる
      _btnTextColor = MakeColorBtn(Color.Black);
      _btnOutlineColor = MakeColorBtn(Color.White);
      _chkOutlineEnabled = new CheckBox { Text = "有効", Checked = true, AutoSize = true, ForeColor = Color.FromArgb(255, 248, 224), BackColor = Color.FromArgb(58, 44, 0), Margin = new Padding(0) };
      // WrapContents = false keeps the caption and its checkbox on one line, so the heading never
      // splits.
      var outlineHead = new FlowLayoutPanel {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        FlowDirection = FlowDirection.LeftToRight,
        WrapContents = false,
        BackColor = Color.FromArgb(58, 44, 0),
        Margin = new Padding(0)
      };
      var lblOutlineCaption = MakeCaption("フチ色");
      lblOutlineCaption.Margin = new Padding(0, 3, 10, 0);
      outlineHead.Controls.Add(lblOutlineCaption);
      outlineHead.Controls.Add(_chkOutlineEnabled);

      // Row 0 holds the two headings and row 1 the buttons under them. Column 0 is the text color
      // and column 1 the outline color.
      var textColors = new TableLayoutPanel {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        ColumnCount = 2,
        RowCount = 2,
        BackColor = Color.FromArgb(58, 44, 0),
        Margin = new Padding(0)
      };
      textColors.Controls.Add(MakeCaption("文字色"), 0, 0);
      textColors.Controls.Add(outlineHead, 1, 0);
      textColors.Controls.Add(_btnTextColor, 0, 1);
      textColors.Controls.Add(_btnOutlineColor, 1, 1);
      AddRow(row, textColors, false);

      _lblOutlineWidthCap = AddRow(row, MakeCaption("フチの太さ"), false);
      // Unlike the stroke width, this track starts at 0, so the text outline width can go down to
      // 0.0%.
      _trkOutlineWidth = MakeTrackBar(0, 10, 3);
      _lblOutlineWidthVal = MakeValLabel("0.3%");
      AddTrackRow(row, _trkOutlineWidth, _lblOutlineWidthVal);

      // 横書き用の文字間隔トラックは初期状態では非表示
      _lblCharSpacing = AddRow(row, MakeCaption("文字間隔"), false);
      // Spacing tracks store hundredths: 140 reads 1.40, and 80..200 covers 0.80..2.00. The
      // vertical and horizontal tracks share the single caption above, and only the vertical pair
      // starts visible.
      _trkCharSpacingV = MakeTrackBar(80, 200, 140);
      _lblCharSpacingVVal = MakeValLabel("1.40");
      AddTrackRow(row, _trkCharSpacingV, _lblCharSpacingVVal);
      _trkCharSpacingH = MakeTrackBar(80, 200, 135);
      _lblCharSpacingHVal = MakeValLabel("1.35");
      AddTrackRow(row, _trkCharSpacingH, _lblCharSpacingHVal);
      _trkCharSpacingH.Visible = false;
      _lblCharSpacingHVal.Visible = false;

      _lblLineSpacingV = AddRow(row, MakeCaption("行間"), false);
      // Line spacing uses the same hundredths: 80..300 reads 0.80..3.00, and the default 120 reads
      // 1.20.
      _trkLineSpacingV = MakeTrackBar(80, 300, 120);
      _lblLineSpacingVVal = MakeValLabel("1.20");
      AddTrackRow(row, _trkLineSpacingV, _lblLineSpacingVVal);

      _chkAutoFitFont = new CheckBox { Text = "自動調整", Checked = true, AutoSize = true, ForeColor = Color.FromArgb(255, 248, 224), BackColor = Color.FromArgb(58, 44, 0), Margin = new Padding(0) };
      var sizeHead = new FlowLayoutPanel {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        FlowDirection = FlowDirection.LeftToRight,
        WrapContents = false,
        BackColor = Color.FromArgb(58, 44, 0),
        Margin = new Padding(0)
      };
      var lblSizeCaption = MakeCaption("フォントサイズ");
      lblSizeCaption.Margin = new Padding(0, 3, 10, 0);
      sizeHead.Controls.Add(lblSizeCaption);
      sizeHead.Controls.Add(_chkAutoFitFont);
      AddRow(row, sizeHead, false);
      // Font size is in tenths of a percent: 5..200 spans 0.5%..20.0%, and the default 35 reads
      // 3.5%. The auto-fit checkbox sits on the caption line through sizeHead.
      _trkFontSize = MakeTrackBar(5, 200, 35);
      _lblFontSizeVal = MakeValLabel("3.5%");
      AddTrackRow(row, _trkFontSize, _lblFontSizeVal);
      _chkCenterText = new CheckBox { Text = "セリフを枠の中央に置く", Checked = true, AutoSize = true, ForeColor = Color.FromArgb(255, 248, 224), BackColor = Color.FromArgb(58, 44, 0) };
      AddRow(row, _chkCenterText, false);
      _lblVerticalAlign = AddRow(row, MakeCaption("縦書き揃え"), false);
      _cmbVerticalAlign = AddRow(row, MakeCombo(new[] { "上揃え", "中央揃え", "下揃え" }), true);
      _lblHorizontalAlign = AddRow(row, MakeCaption("横書き揃え"), false);
      _cmbHorizontalAlign = AddRow(row, MakeCombo(new[] { "左揃え", "中央揃え", "右揃え" }), true);
      // Index 1 is the middle of the three items. It is set even though the pair is hidden just
      // below, so the combo already holds a selection; the vertical combo gets no explicit index
      // here.
      _cmbHorizontalAlign.SelectedIndex = 1; // 初期値は「中央揃え」
      _lblHorizontalAlign.Visible = false;
      _cmbHorizontalAlign.Visible = false;
      _lblPad = AddRow(row, MakeCaption("上下パディング"), false);
      // Padding tracks are in whole percent, 0..30, with a default of 6. The one caption above
      // serves both the Y and the X track.
      _trkPadY = MakeTrackBar(0, 30, 6);
      _lblPadYVal = MakeValLabel("6%");
      AddTrackRow(row, _trkPadY, _lblPadYVal);
      _trkPadX = MakeTrackBar(0, 30, 6);
      _lblPadXVal = MakeValLabel("6%");
      AddTrackRow(row, _trkPadX, _lblPadXVal);
      // 左右パディングのトラックは初期状態では非表示
      _trkPadX.Visible = false;
      _lblPadXVal.Visible = false;

      // ---- テンプレート ----
      _pnlTemplate = MakeSection("テンプレート", out row);
      // The combo starts with no items; nothing fills it in this method.
      _cmbTemplate = MakeCombo(new string[0]);
      // Dock is reset to None and the combo is anchored left and right, so it stretches across the
      // 100% column while the buttons keep their natural widths.
      _cmbTemplate.Dock = DockStyle.None; _cmbTemplate.Anchor = AnchorStyles.Left | AnchorStyles.Right;
      _cmbTemplate.Margin = new Padding(0, 0, 4, 0);
      _btnTemplateSave = MakeSmallBtn("保存..."); _btnTemplateSave.Margin = new Padding(0, 0, 4, 0);
      _btnTemplateRename = MakeSmallBtn("編集..."); _btnTemplateRename.Margin = new Padding(0, 0, 4, 0);
      // Only the delete button gets the reddish text color.
      _btnTemplateDelete = MakeSmallBtn("削除"); _btnTemplateDelete.Margin = new Padding(0); _btnTemplateDelete.ForeColor = Color.FromArgb(255, 120, 110);

      // テンプレート行は [コンボ] [保存][編集][削除] を横に並べる
      var templateRow = new TableLayoutPanel {
        Dock        = DockStyle.Top,
        AutoSize    = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        ColumnCount = 4,
        RowCount    = 1,
        BackColor   = Color.FromArgb(58, 44, 0),
        Margin      = new Padding(0),
      };
      // Column 0 takes all leftover width; the next three columns size to their buttons.
      templateRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      templateRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      templateRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      templateRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      templateRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      templateRow.Controls.Add(_cmbTemplate,      0, 0);
      templateRow.Controls.Add(_btnTemplateSave,  1, 0);
      templateRow.Controls.Add(_btnTemplateRename, 2, 0);
      templateRow.Controls.Add(_btnTemplateDelete, 3, 0);
      AddRow(row, templateRow, true);

      // ---- 手描き感 ----
      _pnlHandDrawn = MakeSection("手描き感", out row);
      _chkHandDrawn = new CheckBox { Text = "手描き感", AutoSize = true, ForeColor = Color.FromArgb(255, 248, 224), BackColor = Color.FromArgb(58, 44, 0) };
      _btnReseed = MakeSmallBtn("振り直し");
      AddInlineRow(row, _chkHandDrawn, _btnReseed);
      _lblHandDrawnCaption = MakeCaption("ゆがみ");
      // Distortion is in tenths of a percent: the default 30 reads 3.0%, and the maximum 100 reads
      // 10.0%.
      _trkHandDrawn = MakeTrackBar(0, 100, 30);
      _lblHandDrawnVal = MakeValLabel("3.0%");

      // キャプション・トラック・値ラベルを 3 列に並べ、値ラベルの幅（40）を固定してトラックを広げる
      _rowHandDrawn = new TableLayoutPanel {
        Dock = DockStyle.Top,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        ColumnCount = 3,
        RowCount = 1,
        BackColor = Color.FromArgb(58, 44, 0),
        Margin = new Padding(0)
      };
      _rowHandDrawn.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      _rowHandDrawn.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      _rowHandDrawn.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      // The 6 px top margin on the caption and value label lowers them to sit level with the
      // track.
      _lblHandDrawnCaption.Margin = new Padding(0, 6, 6, 0);
      _lblHandDrawnCaption.Anchor = AnchorStyles.Left;
      _trkHandDrawn.Margin = new Padding(0, 0, 6, 0);
      _trkHandDrawn.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      // A 40 px minimum width keeps the value label from shrinking as its text changes, so the
      // track's width in the percent column stays steady.
      _lblHandDrawnVal.MinimumSize = new Size(40, 0);
      _lblHandDrawnVal.Margin = new Padding(0, 6, 0, 0);
      _lblHandDrawnVal.Anchor = AnchorStyles.Left;
      _rowHandDrawn.Controls.Add(_lblHandDrawnCaption, 0, 0);
      _rowHandDrawn.Controls.Add(_trkHandDrawn, 1, 0);
      _rowHandDrawn.Controls.Add(_lblHandDrawnVal, 2, 0);
      AddRow(row, _rowHandDrawn, true);

      // ---- ギザギザ型の深さ ----
      _pnlSpikeDepth = MakeSection("ギザの深さ", out row);
      // Spike depth is in whole percent, 5..60, with a default of 30.
      _trkSpikeDepth = MakeTrackBar(5, 60, 30);
      _lblSpikeDepthVal = MakeValLabel("30%");
      AddTrackRow(row, _trkSpikeDepth, _lblSpikeDepthVal);

      // ---- 爆発型 ----
      _pnlBurst = MakeSection("爆発フキダシ", out row);
      _trkBurstAngular = MakeTrackBar(0, 100, 50);
      _lblBurstAngularVal = MakeValLabel("50%");
      AddCapTrackRow(row, "角ばり", _trkBurstAngular, _lblBurstAngularVal);
      _trkBurstSpikeLen = MakeTrackBar(0, 100, 35);
      _lblBurstSpikeLenVal = MakeValLabel("35%");
      AddCapTrackRow(row, "トゲの長さ", _trkBurstSpikeLen, _lblBurstSpikeLenVal);
      // For the default 0 the starting label shows the automatic text instead of a number.
      _trkBurstSpikeCount = MakeTrackBar(0, 24, 0);
      _lblBurstSpikeCountVal = MakeValLabel("自動");
      AddCapTrackRow(row, "トゲの数", _trkBurstSpikeCount, _lblBurstSpikeCountVal);

      _chkBurstSymmetric = new CheckBox { Text = "左右対称", AutoSize = true, ForeColor = Color.FromArgb(255, 248, 224), BackColor = Color.FromArgb(58, 44, 0) };
      _chkBurstCornerCusp = new CheckBox { Text = "四隅を尖らせる", AutoSize = true, ForeColor = Color.FromArgb(255, 248, 224), BackColor = Color.FromArgb(58, 44, 0) };
      AddRow(row, _chkBurstSymmetric, false);
      AddRow(row, _chkBurstCornerCusp, false);

      // 下段は左に各設定パネルを縦に積み、右にテキスト設定を置く（列は 50/50）
      var lower = new Panel {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        BackColor = Color.FromArgb(42, 30, 0),
        Margin = new Padding(0)
      };

      // Dock=Top children are laid out in reverse of their order in Controls, and Add appends. The
      // last one added, _pnlHandDrawn, therefore ends up on top and _pnlStroke, added first, at
      // the bottom. To change the visible stack, reorder these Add calls.
      lower.Controls.Add(_pnlStroke);
      lower.Controls.Add(_pnlFill);
      lower.Controls.Add(_pnlRotation);
      lower.Controls.Add(_pnlTail);
      lower.Controls.Add(_pnlBurst);
      lower.Controls.Add(_pnlSpikeDepth);
      lower.Controls.Add(_pnlHandDrawn);

      // 積み上げる各パネルは Dock=Top にして縦に並べる
      _pnlTail.Dock = DockStyle.Top;
      _pnlTail.Margin = new Padding(0, 0, 0, 2);
      _pnlRotation.Dock = DockStyle.Top;
      _pnlRotation.Margin = new Padding(0, 0, 0, 2);
      _pnlFill.Dock = DockStyle.Top;
      _pnlFill.Margin = new Padding(0, 0, 0, 2);
      _pnlStroke.Dock = DockStyle.Top;
      _pnlStroke.Margin = new Padding(0, 0, 0, 2);
      _pnlHandDrawn.Dock = DockStyle.Top;
      _pnlHandDrawn.Margin = new Padding(0, 0, 0, 2);
      _pnlSpikeDepth.Dock = DockStyle.Top;
      _pnlSpikeDepth.Margin = new Padding(0, 0, 0, 2);
      _pnlBurst.Dock = DockStyle.Top;
      _pnlBurst.Margin = new Padding(0, 0, 0, 2);

      // Three auto-size rows sit in two 50% columns.
      var grid = new TableLayoutPanel {
        Dock = DockStyle.Top,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        ColumnCount = 2,
        RowCount = 3,
        BackColor = Color.FromArgb(42, 30, 0),
        Padding = new Padding(2)
      };
      grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
      grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
      for (int i = 0; i < 3; i++) grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

      // The column span of 2 stretches the template and shape sections across both columns. The
      // lower stack and the text section then share row 2 side by side.
      AddPanelCell(grid, _pnlTemplate, 0, 0, 2, 1);
      AddPanelCell(grid, _pnlShape, 0, 1, 2, 1);
      AddPanelCell(grid, lower, 0, 2, 1, 1);
      AddPanelCell(grid, _pnlText, 1, 2, 1, 1);

      // The grid is auto-sized and docked to the top, so it grows to its full height. This
      // AutoScroll panel provides the scroll bar when the tab is shorter.
      var bubbleStack = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(42, 30, 0) };
      bubbleStack.Controls.Add(grid);
      _tabBubble.Controls.Add(bubbleStack);
    }

    /// <summary>
    /// Builds the stamp tab: one section with a wrapping grid of symbol buttons, a color button,
    /// and size and rotation tracks. It uses the same scrolling arrangement as the bubble tab.
    /// </summary>
    void BuildStampTab() {
      TableLayoutPanel row;
      _pnlStamp = MakeSection("スタンプ", out row);

      AddRow(row, MakeCaption("種類"), false);
      // WrapContents = true lets the 52×48 buttons flow into as many rows as the width allows.
      _stampGrid = new FlowLayoutPanel {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        FlowDirection = FlowDirection.LeftToRight,
        WrapContents = true,
        BackColor = Color.FromArgb(58, 44, 0),
        Margin = new Padding(0),
      };
      // スタンプの記号とツールチップ用の説明
      var symbols = new[] {
        "◯", "□", "△", "★", "❤", "♠", "♠Q", "♦", "♣", "●", "▲", "▼", "■", "✦", "✳", "✺", "✻", "✼", "✽", "❃", "❉", "❊", "❋", "❀", "❧", "❦", "☘", "⬅", "⬆", "☞", "♪", "♫", "♬",
        "※", "〆", "〒", "〠", "〄", "✕", "⛔", "☢", "☣", "☀", "☁", "☂", "❄", "☎", "⚓", "☺", "♀", "♂", "⚥", "⚽", "⚾",
        "🀀", "🀁", "🀂", "🀃",
        "🀄", "🀅", "🀆", "🀇",
        "🀏", "🀐", "🀙", "🀡",
      };
      // labels[i] is the tooltip for symbols[i]. Both arrays hold 66 entries in the same order; a
      // shorter labels array would throw IndexOutOfRangeException in the loop.
      var labels = new[] {
        "白丸", "白四角", "白三角", "黒星", "ハート", "スペード", "スペードＱ", "ダイヤ", "クラブ", "黒丸", "黒三角", "下向き黒三角", "黒四角",
        "四方星", "アスタリスク", "十六芒アスタリスク", "雫形アスタリスク", "雫形アスタリスク(中空)", "雫形アスタリスク(太)", "風車アスタリスク(太)",
        "バルーンアスタリスク", "プロペラアスタリスク", "プロペラアスタリスク(太)", "花形", "葉飾り", "花唐草ハート", "クローバー", "左矢印", "上矢印",
        "指差し", "音符", "連桁八分音符", "連桁十六分音符", "米印", "シメ", "郵便マーク", "郵便マーク(顔)", "JISマーク", "バツ", "進入禁止", "放射能",
        "バイオハザード", "太陽", "雲", "傘", "雪の結晶", "電話", "イカリ", "笑顔", "女性記号", "男性記号", "男女記号", "サッカーボール", "野球ボール",
        "麻雀牌 東", "麻雀牌 南", "麻雀牌 西", "麻雀牌 北", "麻雀牌 中", "麻雀牌 發", "麻雀牌 白", "麻雀牌 一萬", "麻雀牌 九萬", "麻雀牌 一索",
        "麻雀牌 一筒", "麻雀牌 九筒",
      };
      // A single ToolTip instance serves every button.
      var tips = new ToolTip();
      for (int i = 0; i < symbols.Length; i++) {
        // Tag keeps the symbol even when the visible text is cleared below, so the symbol can
        // still be read from the button.
        var btn = new Button {
          Text = symbols[i], Tag = symbols[i],
          Size = new Size(52, 48), Margin = new Padding(0, 2, 4, 2),
          FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(26, 18, 0), ForeColor = Color.FromArgb(255, 248, 224),
          Font = new Font("Meiryo UI", 16f)
        };
        btn.FlatAppearance.BorderColor = Color.FromArgb(90, 68, 0);
        // This two-character entry has its text emptied and is drawn by StampSpadeQButton_Paint
        // instead.
        if (symbols[i] == "♠Q") {
          btn.Text = "";
          btn.Paint += StampSpadeQButton_Paint;
        } else if (ImageCanvas.IsMahjongTile(symbols[i])) {
          // Symbols that ImageCanvas.IsMahjongTile accepts get Segoe UI Symbol in place of Meiryo
          // UI.
          btn.Font = new Font("Segoe UI Symbol", 16f);
        }
        tips.SetToolTip(btn, labels[i]);
        _stampGrid.Controls.Add(btn);
      }

      // Controls[0] is the fallback when no button is tagged "★"; with an empty symbols array this
      // index would throw.
      Button initial = (Button)_stampGrid.Controls[0];
      // The casts hold because only Buttons are added to _stampGrid above.
      foreach (Button b in _stampGrid.Controls) if ((string)b.Tag == "★") { initial = b; break; }
      initial.BackColor = Color.FromArgb(80, 60, 0);
      AddWrapRow(row, _stampGrid);

      AddRow(row, MakeCaption("色"), false);
      _btnStampColor = AddRow(row, MakeColorBtn(Color.FromArgb(245, 196, 0)), false);

      AddRow(row, MakeCaption("サイズ"), false);
      // Size is in tenths of a percent: 20..300 spans 2.0%..30.0%, and the default 80 reads 8.0%.
      _trkStampSize = MakeTrackBar(20, 300, 80);
      _lblStampSizeVal = MakeValLabel("8.0%");
      AddTrackRow(row, _trkStampSize, _lblStampSizeVal);

      AddRow(row, MakeCaption("回転"), false);
      _trkStampRotation = MakeTrackBar(-180, 180, 0);
      _lblStampRotationVal = MakeValLabel("0°");
      AddTrackRow(row, _trkStampRotation, _lblStampRotationVal);
      _btnStampRotationReset = MakeSmallBtn("リセット");
      // As with the bubble rotation reset, assigning 0 raises ValueChanged when the value differs,
      // just as a drag back to zero would.
      _btnStampRotationReset.Click += (s, e) => { _trkStampRotation.Value = 0; };
      AddRow(row, _btnStampRotationReset, false);

      // 吹き出しタブと同じく、グリッドをスクロール可能なパネルに入れる
      var grid = new TableLayoutPanel {
        Dock = DockStyle.Top,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        ColumnCount = 1,
        RowCount = 1,
        BackColor = Color.FromArgb(42, 30, 0),
        Padding = new Padding(2)
      };
      grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      // A single full-width column holds only the stamp section, so it widens with the tab.
      AddPanelCell(grid, _pnlStamp, 0, 0, 1, 1);

      var stampScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(42, 30, 0) };
      stampScroll.Controls.Add(grid);
      _tabStamp.Controls.Add(stampScroll);
    }
  }
}
