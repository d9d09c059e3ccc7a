/*
 * Builds the material library tab as one framed panel: a wrapping filter toolbar, a
 * folder/sort/gacha row, a tag row, a thumbnail-size row, the material list, a "素材の設定" appearance
 * section and a rename/edit/move/delete row. BuildMaterialTab stores nearly every interactive
 * control in MainForm fields, so other parts of the partial class can read their values and hook
 * their events. In this method only the rotation reset button gets a handler. MakeMaterialBtn and
 * MakeInlineRow give the buttons and flow rows a shared look. ApplyGoldGachaStyle attaches
 * PaintGoldCoinButton, which repaints the gacha button as a gold coin-style face.
 */
namespace RallaDor
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Linq;
    using System.Windows.Forms;

    public partial class MainForm : Form
    {
        /// <summary>
        /// Material（素材）ライブラリ画面を構築する。
        /// </summary>
        private void BuildMaterialTab()
        {
            // Every toolbar button is built unbolded through MakeMaterialBtn, so they share its
            // height, margin and colors until a later line overrides them.
            _btnMaterialImport = MakeMaterialBtn("取り込む...", false);
            _btnMaterialReload = MakeMaterialBtn("更新", false);
            _btnMaterialMove = MakeMaterialBtn("移動...", false);
            _btnMaterialDelete = MakeMaterialBtn("削除", false);
            // The reddish foreground marks the destructive action. The tag remove button at the
            // tag row gets the same color.
            _btnMaterialDelete.ForeColor = Color.FromArgb(255, 120, 110);
            _btnMaterialRename = MakeMaterialBtn("変更", false);
            _btnMaterialEdit = MakeMaterialBtn("編集...", false);
            _btnMaterialGacha = MakeMaterialBtn("ガチャ", false);
            // Replaces the colors, border and font that MakeMaterialBtn just set, and adds a Paint
            // handler that draws over the whole button.
            ApplyGoldGachaStyle(_btnMaterialGacha);
            _btnMaterialBatch = MakeMaterialBtn("一括整理...", false);
            // ImeMode.Hiragana makes the IME start in hiragana input when this box takes focus.
            // The same applies to the name filter box below.
            _txtMaterialRename = new TextBox
            {
                Margin = new Padding(0, 0, 4, 0),
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Color.FromArgb(255, 248, 224),
                BorderStyle = BorderStyle.FixedSingle,
                ImeMode = ImeMode.Hiragana
            };
            // Dock Top is set here but reset to None and anchored further down, because the combo
            // ends up in a TableLayoutPanel cell rather than docked.
            _cmbMaterialFolder = new ComboBox
            {
                Dock = DockStyle.Top,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Color.FromArgb(255, 248, 224),
                FlatStyle = FlatStyle.Flat
            };
            _chkMaterialSub = new CheckBox
            {
                Text = "配下も表示",
                AutoSize = true,
                Margin = new Padding(4, 8, 0, 0),
                ForeColor = Color.FromArgb(255, 248, 224)
            };
            _chkMaterialSeqOnly = new CheckBox
            {
                Text = "連番のみ",
                AutoSize = true,
                Margin = new Padding(12, 8, 0, 0),
                ForeColor = Color.FromArgb(255, 248, 224)
            };

            TableLayoutPanel tlayAppear;
            // MakeSection returns the outer panel and hands back its inner layout through the out
            // parameter. Every appearance row below is added to tlayAppear, not to the panel
            // itself.
            Panel sectionAppear = MakeSection("素材の設定", out tlayAppear);
            sectionAppear.Dock = DockStyle.Bottom;
            _btnMaterialColor = MakeColorBtn(Color.Black);
            _chkMaterialOutline = new CheckBox
            {
                Text = "フチどり",
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 248, 224)
            };
            _btnMaterialOutlineColor = MakeColorBtn(Color.White);
            // The outline width slider runs from 1 to 40 and starts at 8. Its label is seeded with
            // the same "8" by hand, so changing the default means changing both.
            _trkMaterialOutlineWidth = MakeTrackBar(1, 40, 8);
            _trkMaterialOutlineWidth.Width = 90;
            _lblMaterialOutlineWidthVal = MakeValLabel("8");
            _btnMaterialRotationReset = MakeSmallBtn("リセット");

            // The rotation reset button sits in this first inline row, although the rotation
            // slider it resets is placed in the grid on the next row.
            AddInlineRow(tlayAppear, new Control[]
            {
                MakeCaption("色"), _btnMaterialColor, _chkMaterialOutline,
                _btnMaterialOutlineColor, _trkMaterialOutlineWidth,
                _lblMaterialOutlineWidthVal, _btnMaterialRotationReset
            });

            // Ranges and defaults: size 2–100 starting at 20, rotation −45–45 starting at 0,
            // wobble 0–100, random tilt 0–45 and random size 0–50, all starting at 0. Each label's
            // text is typed to match its slider's initial value.
            _trkMaterialSize = MakeTrackBar(2, 100, 20);
            _lblMaterialSizeVal = MakeValLabel("20");
            _trkMaterialRotation = MakeTrackBar(-45, 45, 0);
            _lblMaterialRotationVal = MakeValLabel("0");
            _trkMaterialWobble = MakeTrackBar(0, 100, 0);
            _lblMaterialWobbleVal = MakeValLabel("0");
            _trkMaterialTiltRandom = MakeTrackBar(0, 45, 0);
            _lblMaterialTiltRandomVal = MakeValLabel("0");
            _trkMaterialSizeRandom = MakeTrackBar(0, 50, 0);
            _lblMaterialSizeRandomVal = MakeValLabel("0");

            // Assigning Value raises the TrackBar's ValueChanged when the value actually changes,
            // so any listener reacts as it would to a drag. At 0 already, nothing fires.
            _btnMaterialRotationReset.Click += (s, e) => _trkMaterialRotation.Value = 0;
            // Size and rotation share one grid row, label and value pairs side by side.
            TableLayoutPanel gridAppear1 = MakeDualTrackGrid();
            AddDualTrackGridRow(gridAppear1, "大きさ", _trkMaterialSize, _lblMaterialSizeVal,
                "傾き", _trkMaterialRotation, _lblMaterialRotationVal);
            AddWrapRow(tlayAppear, gridAppear1);

            _chkMaterialBubble = new CheckBox
            {
                Text = "吹き出しも付ける",
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 248, 224),
                BackColor = Color.FromArgb(58, 44, 0),
                Margin = new Padding(0, 6, 8, 0)
            };
            _cmbMaterialBubbleTemplate = new ComboBox
            {
                Margin = new Padding(0, 3, 0, 3),
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Color.FromArgb(255, 248, 224),
                Anchor = AnchorStyles.Left | AnchorStyles.Right
            };
            // Column 0 is AutoSize for the checkbox. Column 1 takes the remaining 100% so the
            // left-right anchored template combo stretches to the strip's right edge.
            TableLayoutPanel bubbleStrip = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.FromArgb(58, 44, 0),
                Margin = new Padding(0)
            };
            bubbleStrip.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bubbleStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            bubbleStrip.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            bubbleStrip.Controls.Add(_chkMaterialBubble, 0, 0);
            bubbleStrip.Controls.Add(_cmbMaterialBubbleTemplate, 1, 0);
            AddWrapRow(tlayAppear, bubbleStrip);

            // Both padding sliders allow −50 up to 200, so padding can be negative. Unlike the
            // other grids, this one is kept in the _rowMaterialPad field, so it stays reachable
            // after this method returns.
            _trkMaterialPadX = MakeTrackBar(-50, 200, 0);
            _lblMaterialPadXVal = MakeValLabel("0");
            _trkMaterialPadY = MakeTrackBar(-50, 200, 0);
            _lblMaterialPadYVal = MakeValLabel("0");

            _rowMaterialPad = MakeDualTrackGrid();
            AddDualTrackGridRow(_rowMaterialPad, "余白横", _trkMaterialPadX, _lblMaterialPadXVal,
                "余白縦", _trkMaterialPadY, _lblMaterialPadYVal);
            AddWrapRow(tlayAppear, _rowMaterialPad);

            Label randomCap = MakeCaption("ランダム設定");
            // AutoSize is turned off so the label can be wider than its text and TextAlign can
            // center it. The height is fixed at the text's preferred height plus 2 pixels.
            randomCap.AutoSize = false;
            randomCap.TextAlign = ContentAlignment.MiddleCenter;
            randomCap.ForeColor = Color.FromArgb(255, 248, 224);
            randomCap.Height = randomCap.PreferredHeight + 2;
            AddRow(tlayAppear, randomCap, true);
            TableLayoutPanel gridAppear2 = MakeDualTrackGrid();
            AddDualTrackGridRow(gridAppear2, "ゆらぎ", _trkMaterialWobble, _lblMaterialWobbleVal,
                "傾き", _trkMaterialTiltRandom, _lblMaterialTiltRandomVal);
            // The second random row fills only its left pair; passing null for the right caption,
            // slider and label leaves those cells free.
            AddDualTrackGridRow(gridAppear2, "大きさ", _trkMaterialSizeRandom, _lblMaterialSizeRandomVal,
                null, null, null);
            _btnMaterialReseed = MakeMaterialBtn("ランダム再生成", false);
            _btnMaterialReseed.Margin = new Padding(0, 1, 6, 1);
            _btnMaterialReseed.Anchor = AnchorStyles.Right;
            // Puts the reseed button at column 3 of the grid's last row (index RowCount − 1) and
            // lets it span three columns. Anchor Right then pins it to the right edge of that
            // span.
            gridAppear2.Controls.Add(_btnMaterialReseed, 3, gridAppear2.RowCount - 1);
            gridAppear2.SetColumnSpan(_btnMaterialReseed, 3);
            AddWrapRow(tlayAppear, gridAppear2);

            // WrapContents lets the filter toolbar break onto extra lines when the tab is narrow.
            // AutoSize with GrowAndShrink makes its docked height follow the number of lines.
            FlowLayoutPanel tlayMaterialToolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                BackColor = Color.FromArgb(42, 30, 0),
                Margin = new Padding(0),
                Padding = new Padding(0, 2, 0, 2)
            };
            tlayMaterialToolbar.Controls.Add(_btnMaterialImport);
            tlayMaterialToolbar.Controls.Add(_btnMaterialReload);
            tlayMaterialToolbar.Controls.Add(_chkMaterialSub);
            tlayMaterialToolbar.Controls.Add(_chkMaterialSeqOnly);

            _cmbMaterialLen = new ComboBox
            {
                Margin = new Padding(12, 2, 2, 2),
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Color.FromArgb(255, 248, 224)
            };
            // DropDownList allows no free text, so the selection is always one of these four
            // entries. SelectedIndex 0 starts it on the "all" entry instead of a blank box.
            _cmbMaterialLen.Items.AddRange(new object[]
            {
                "字数：すべて", "〜6字", "7〜15字", "16字〜"
            });
            _cmbMaterialLen.SelectedIndex = 0;
            _cmbMaterialKind = new ComboBox
            {
                Margin = new Padding(2, 2, 2, 2),
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Color.FromArgb(255, 248, 224)
            };
            // Same pattern as the length filter: eight fixed kind entries, with index 0 selected
            // so the combo opens unfiltered.
            _cmbMaterialKind.Items.AddRange(new object[]
            {
                "種類：すべて", "濁点あり", "記号のみ", "（白）（黒）",
                "あ行", "は行", "ん", "その他の頭音"
            });
            _cmbMaterialKind.SelectedIndex = 0;
            tlayMaterialToolbar.Controls.Add(_cmbMaterialLen);
            tlayMaterialToolbar.Controls.Add(_cmbMaterialKind);
            tlayMaterialToolbar.Controls.Add(new Label
            {
                Text = "名前",
                AutoSize = true,
                Margin = new Padding(8, 8, 0, 0),
                ForeColor = Color.FromArgb(255, 248, 224)
            });
            _cmbMaterialNameMode = new ComboBox
            {
                Margin = new Padding(2, 2, 2, 2),
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Color.FromArgb(255, 248, 224)
            };
            // The name match mode is either prefix ("先頭") or contains ("含む"), starting on prefix.
            // The text box that follows holds the name to match.
            _cmbMaterialNameMode.Items.AddRange(new object[] { "先頭", "含む" });
            _cmbMaterialNameMode.SelectedIndex = 0;
            tlayMaterialToolbar.Controls.Add(_cmbMaterialNameMode);
            _txtMaterialNameHas = new TextBox
            {
                Margin = new Padding(2, 4, 2, 2),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Color.FromArgb(255, 248, 224),
                ImeMode = ImeMode.Hiragana
            };
            tlayMaterialToolbar.Controls.Add(_txtMaterialNameHas);
            // The count label starts at "0件" and is drawn in the accent yellow so it stands out
            // from the cream text around it.
            _lblMaterialCount = new Label
            {
                Text = "0件",
                AutoSize = true,
                Margin = new Padding(12, 8, 4, 0),
                ForeColor = Color.FromArgb(245, 196, 0)
            };
            tlayMaterialToolbar.Controls.Add(_lblMaterialCount);

            TableLayoutPanel tlayMaterialNameRow = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 5,
                RowCount = 1,
                BackColor = Color.FromArgb(58, 44, 0),
                Margin = new Padding(0),
                Padding = new Padding(2, 2, 2, 2)
            };
            // Column 0 takes 100% of the width left after the four AutoSize button columns, so the
            // anchored rename box stretches while the buttons keep their natural widths.
            tlayMaterialNameRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlayMaterialNameRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlayMaterialNameRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlayMaterialNameRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlayMaterialNameRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlayMaterialNameRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _txtMaterialRename.Dock = DockStyle.None;
            _txtMaterialRename.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            // The extra 12-pixel left margin separates Delete from the Rename, Edit and Move
            // buttons in the same row.
            _btnMaterialDelete.Margin = new Padding(12, 2, 4, 2);
            tlayMaterialNameRow.Controls.Add(_txtMaterialRename, 0, 0);
            tlayMaterialNameRow.Controls.Add(_btnMaterialRename, 1, 0);
            tlayMaterialNameRow.Controls.Add(_btnMaterialEdit, 2, 0);
            tlayMaterialNameRow.Controls.Add(_btnMaterialMove, 3, 0);
            tlayMaterialNameRow.Controls.Add(_btnMaterialDelete, 4, 0);

            // The width of 150 here and on the apply combo is overridden in effect by the loop
            // below. That loop anchors both left and right, so each one follows its 50% column
            // instead.
            _cmbMaterialTag = new ComboBox
            {
                Width = 150,
                Margin = new Padding(0, 4, 6, 0),
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Color.FromArgb(255, 248, 224)
            };

            TableLayoutPanel tlayMaterialTagRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = Color.FromArgb(58, 44, 0),
                Margin = new Padding(0),
                Padding = new Padding(2, 2, 2, 2)
            };
            // The two tag combos split the width left after the Add and Remove buttons' AutoSize
            // columns equally. For example, 400 pixels of leftover width gives each combo column
            // 200.
            tlayMaterialTagRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tlayMaterialTagRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tlayMaterialTagRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlayMaterialTagRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlayMaterialTagRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _cmbMaterialSort = new ComboBox
            {
                Width = 164,
                Margin = new Padding(4, 0, 0, 0),
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Color.FromArgb(255, 248, 224),
                Anchor = AnchorStyles.Left
            };
            // Three fixed sort choices: name ascending, name descending and usage order. Index 0
            // is selected so a sort is always chosen.
            _cmbMaterialSort.Items.AddRange(new object[]
            {
                "並び：名前順（昇順）",
                "並び：名前順（降順）",
                "並び：使用順"
            });
            _cmbMaterialSort.SelectedIndex = 0;
            _cmbMaterialTagApply = new ComboBox
            {
                Width = 150,
                Margin = new Padding(4, 0, 6, 0),
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Color.FromArgb(255, 248, 224)
            };
            foreach (Control cmb in new Control[] { _cmbMaterialTag, _cmbMaterialTagApply })
            {
                // The margin set in each combo's initializer is replaced here. The anchor makes
                // both combos stretch with their cells.
                cmb.Margin = new Padding(0, 0, 6, 0);
                cmb.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            }
            _btnMaterialTagAdd = MakeMaterialBtn("付ける", false);
            _btnMaterialTagRemove = MakeMaterialBtn("外す", false);
            _btnMaterialTagRemove.ForeColor = Color.FromArgb(255, 120, 110);
            _btnMaterialTagAdd.Margin = new Padding(0, 0, 4, 0);
            _btnMaterialTagRemove.Margin = new Padding(0, 0, 0, 0);
            _btnMaterialTagAdd.Anchor = AnchorStyles.Left;
            _btnMaterialTagRemove.Anchor = AnchorStyles.Left;
            tlayMaterialTagRow.Controls.Add(_cmbMaterialTag, 0, 0);
            tlayMaterialTagRow.Controls.Add(_cmbMaterialTagApply, 1, 0);
            tlayMaterialTagRow.Controls.Add(_btnMaterialTagAdd, 2, 0);
            tlayMaterialTagRow.Controls.Add(_btnMaterialTagRemove, 3, 0);

            TableLayoutPanel tlayMaterialFolderRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Color.FromArgb(58, 44, 0),
                Margin = new Padding(0),
                Padding = new Padding(2, 2, 2, 2)
            };
            tlayMaterialFolderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlayMaterialFolderRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlayMaterialFolderRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlayMaterialFolderRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Dock is cleared so the cell's anchoring controls the folder combo. The combo then
            // fills column 0, while the sort combo and the gacha button keep AutoSize columns on
            // the right.
            _cmbMaterialFolder.Dock = DockStyle.None;
            _cmbMaterialFolder.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _cmbMaterialFolder.Margin = new Padding(0, 0, 0, 0);
            _btnMaterialGacha.Margin = new Padding(4, 0, 0, 0);
            _btnMaterialGacha.Anchor = AnchorStyles.Left;
            tlayMaterialFolderRow.Controls.Add(_cmbMaterialFolder, 0, 0);
            tlayMaterialFolderRow.Controls.Add(_cmbMaterialSort, 1, 0);
            tlayMaterialFolderRow.Controls.Add(_btnMaterialGacha, 2, 0);

            // Fill docking gives the list whatever space is left after all the Top and Bottom
            // docked rows in the frame are placed.
            _materialList = new MaterialLibraryView
            {
                Dock = DockStyle.Fill
            };

            // Local factory for the thumbnail-size slider. AutoSize is off so the fixed 28-pixel
            // height applies. The range is 48–200 with a default of 84 and a tick every 16 units.
            TrackBar MakeThumbTrack()
            {
                return new TrackBar
                {
                    AutoSize = false,
                    Width = 110,
                    Height = 28,
                    Minimum = 48,
                    Maximum = 200,
                    Value = 84,
                    TickFrequency = 16,
                    BackColor = Color.FromArgb(42, 30, 0)
                };
            }
            _trkMaterialThumb = MakeThumbTrack();
            // The label is seeded from the slider's own Value, so it matches even if
            // MakeThumbTrack's default changes.
            _lblMaterialThumbVal = MakeValLabel(
                _trkMaterialThumb.Value.ToString());
            _btnMaterialTop = MakeMaterialBtn("▲", false);
            _btnMaterialBottom = MakeMaterialBtn("▼", false);
            foreach (Button reorderBtn in new Button[]
                        { _btnMaterialTop, _btnMaterialBottom })
            {
                // A minimum of 34 by 32 pixels keeps the single-glyph arrow buttons from shrinking
                // to the width of their text.
                reorderBtn.MinimumSize = new Size(34, 32);
                reorderBtn.Margin = new Padding(8, 2, 0, 2);
            }

            // MakeInlineRow's ControlAdded handler rewrites the top and bottom margins of
            // everything added here. For example, the reorder buttons' margin of 8, 2, 0, 2
            // becomes 8, 3, 0, 3.
            FlowLayoutPanel tlayThumbRow = MakeInlineRow();
            tlayThumbRow.Controls.Add(
                MakeCaption("一覧の大きさ"));
            tlayThumbRow.Controls.Add(_trkMaterialThumb);
            tlayThumbRow.Controls.Add(_lblMaterialThumbVal);
            tlayThumbRow.Controls.Add(_btnMaterialTop);
            tlayThumbRow.Controls.Add(_btnMaterialBottom);
            // After the Add call on the next line, the row's handler replaces only the vertical
            // parts of this margin. The batch button ends up at 12, 3, 0, 3, keeping its 12-pixel
            // gap from the arrows.
            _btnMaterialBatch.Margin = new Padding(12, 2, 0, 2);
            tlayThumbRow.Controls.Add(_btnMaterialBatch);

            Panel materialTableFrame = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(58, 44, 0),
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(4, 0, 4, 4)
            };
            // WinForms docks children in reverse order of addition, so the last added docks first.
            // That order is: toolbar at top, then folder row, then name row at bottom, then
            // appearance section above it, then tag row and thumbnail row under the folder row.
            // The list fills the rest. Reordering these Add calls changes the stacking.
            materialTableFrame.Controls.Add(_materialList);
            materialTableFrame.Controls.Add(tlayThumbRow);
            materialTableFrame.Controls.Add(tlayMaterialTagRow);
            materialTableFrame.Controls.Add(sectionAppear);
            materialTableFrame.Controls.Add(tlayMaterialNameRow);
            materialTableFrame.Controls.Add(tlayMaterialFolderRow);
            materialTableFrame.Controls.Add(tlayMaterialToolbar);

            Panel materialBody = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(42, 30, 0),
                Padding = new Padding(4)
            };
            materialBody.Controls.Add(materialTableFrame);
            // _tabMaterial must already exist when this runs, or this line throws a
            // NullReferenceException.
            _tabMaterial.Controls.Add(materialBody);
        }

        /// <summary>
        /// Creates a wrapping left-to-right row with the shared dark-gold background and sizes its
        /// height to its contents.
        /// </summary>
        private FlowLayoutPanel MakeInlineRow()
        {
            FlowLayoutPanel row = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                BackColor = Color.FromArgb(58, 44, 0),
                Margin = new Padding(0),
                Padding = new Padding(2, 2, 2, 2)
            };
            // Runs for each control added after this point and normalizes its top and bottom
            // margins to 3 pixels while keeping the left and right margins. With Anchor None, the
            // flow panel centers each control vertically within its line, so sliders, labels and
            // buttons of different heights line up.
            row.ControlAdded += (s, e) =>
            {
                Padding m = e.Control.Margin;
                e.Control.Margin = new Padding(m.Left, 3, m.Right, 3);
                e.Control.Anchor = AnchorStyles.None;
            };
            return row;
        }

        /// <summary>
        /// AutoSize with GrowAndShrink sizes the width to the text. MinimumSize keeps every button
        /// at least 32 pixels tall, and each call creates its own Meiryo UI 9pt font, bold only
        /// when the flag is set; every call in this method passes false.
        /// </summary>
        private Button MakeMaterialBtn(string text, bool bold)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(0, 32),
                Margin = new Padding(0, 2, 4, 2),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Color.FromArgb(255, 248, 224),
                Font = new Font("Meiryo UI", 9.0f, bold ? FontStyle.Bold : FontStyle.Regular),
                FlatAppearance = { BorderColor = Color.FromArgb(90, 68, 0) }
            };
        }

        /// <summary>
        /// ガチャボタンを金ボタン風に装飾する。
        /// WinForms 単体では金貨は絵文字にしにくいのでグラデ＋光沢＋太字で表現する。
        /// </summary>
        private static void ApplyGoldGachaStyle(Button btn)
        {
            // Border size 0 removes the flat border, because the Paint handler draws its own rim.
            // The bold font is derived from the button's current font, so its family and size
            // carry over.
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.BackColor = Color.FromArgb(255, 200, 40);
            btn.ForeColor = Color.FromArgb(80, 40, 0);
            btn.Font = new Font(btn.Font, FontStyle.Bold);
            // The handler is static and takes its button from the sender, so the one method can
            // serve any number of buttons styled this way.
            btn.Paint += PaintGoldCoinButton;
        }

        private static void PaintGoldCoinButton(object sender, PaintEventArgs e)
        {
            // Paint runs after the button's own drawing, so the gradient below covers the standard
            // background and text completely. The cast assumes the handler is attached only to
            // Buttons.
            Button btn = (Button)sender;
            Rectangle bounds = btn.ClientRectangle;
            // Returns early for an empty client area, where a LinearGradientBrush cannot be built
            // from a zero-width or zero-height rectangle.
            if (bounds.Width <= 0 || bounds.Height <= 0) return;
            // The fill runs from a pale gold to a deep amber at a 60-degree angle, so the top-left
            // reads lighter than the bottom-right.
            using (LinearGradientBrush fill = new LinearGradientBrush(
                bounds,
                Color.FromArgb(255, 236, 140),
                Color.FromArgb(230, 150, 10),
                60f))
            {
                e.Graphics.FillRectangle(fill, bounds);
            }
            using (SolidBrush sheen = new SolidBrush(
                Color.FromArgb(110, 255, 255, 255)))
            {
                // A slanted band of semi-transparent white (alpha 110). For a 100 by 30 button,
                // the corners are (20,0), (40,0), (20,30) and (0,30): a parallelogram leaning left
                // across the left side.
                Point[] highlight = {
                    new Point(bounds.Width / 5, 0),
                    new Point(bounds.Width * 2 / 5, 0),
                    new Point(bounds.Width / 5, bounds.Height),
                    new Point(0, bounds.Height)
                };
                e.Graphics.FillPolygon(sheen, highlight);
            }
            using (Pen rim = new Pen(Color.FromArgb(150, 90, 0), 2f))
            {
                // A 2-pixel pen is centered on its path, so starting at (1,1) with size width − 3
                // by height − 3 keeps the stroke inside the client area. For example, 100 by 30
                // draws a 97 by 27 rectangle. Math.Max keeps the size at least 1 for very small
                // buttons.
                e.Graphics.DrawRectangle(rim,
                    1, 1,
                    Math.Max(1, bounds.Width - 3),
                    Math.Max(1, bounds.Height - 3));
            }
            // The text is redrawn because the fill covered the button's own text. It is centered
            // in the button's ForeColor and bold font with TextRenderer, which matches the GDI
            // text rendering of standard WinForms controls.
            TextRenderer.DrawText(
                e.Graphics,
                btn.Text,
                btn.Font,
                bounds,
                btn.ForeColor,
                TextFormatFlags.HorizontalCenter
                    | TextFormatFlags.VerticalCenter);
        }
    }
}
