/*
 * Builds the controls for the tag, list and serif tabs and the serif generation rows, places the
 * toolbar's right-hand buttons, and supplies the factories and row helpers that the section
 * layouts share. Each tab nests a section panel inside an inner padded panel, and each section
 * stacks Top-docked rows above one Fill control, so the order of the Controls.Add calls decides
 * the vertical order. Section bodies come from MakeSection as two-column TableLayoutPanels: a 100%
 * column and an AutoSize column. AddRow, AddWrapRow, AddTrackRow, AddCapTrackRow and AddInlineRow
 * grow that grid one AutoSize row at a time by incrementing RowCount.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RallaDor
{
    public partial class MainForm
    {
        // ══════════════════════════════════════════════════
        //  タグ管理タブ
        // ══════════════════════════════════════════════════
        private void BuildTagTab()
        {
            // Shared spacing for this tab; it is used only as the left margin that separates the
            // sort combo from the target combo.
            const int gap = 4;
            _cmbTagTarget = MakeCombo(new[] { "素材タグ", "セリフタグ", "セリフのカテゴリ" });
            // Dock is cleared so that the Left|Right anchor stretches the target combo across the
            // 100% column of pnlTargetRow, while the sort combo keeps its fixed 142 px in the
            // AutoSize column.
            _cmbTagTarget.Dock = DockStyle.None;
            _cmbTagTarget.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _cmbTagTarget.Margin = new Padding(0);
            _cmbTagSort = MakeCombo(new[] { "並び：名前順", "並び：件数順", "並び：手動" });
            _cmbTagSort.Width = 142;
            _cmbTagSort.Margin = new Padding(gap, 0, 0, 0);
            // One-row grid that holds the target combo in column 0 and the sort combo in column 1.
            // AutoSize with GrowAndShrink lets its height follow the taller combo.
            TableLayoutPanel pnlTargetRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.FromArgb(0x3A, 0x2C, 0x00),
                Margin = new Padding(0, 2, 0, 2),
                Padding = new Padding(0),
            };
            // The AutoSize column is sized first and the Percent column takes what is left. With a
            // 300 px row and a 142 px sort combo plus its 4 px left margin, the target combo gets
            // about 154 px.
            pnlTargetRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            pnlTargetRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            pnlTargetRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            pnlTargetRow.Controls.Add(_cmbTagTarget, 0, 0);
            pnlTargetRow.Controls.Add(_cmbTagSort, 1, 0);

            _lblTagTarget = new Label
            {
                Dock = DockStyle.Top,
                AutoEllipsis = true,
                Text = "素材への付け外しは素材タブで行います",
                ForeColor = Color.FromArgb(0xC8, 0xA8, 0x4A),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(2, 0, 0, 0),
            };
            // The label is docked Top without AutoSize, so its height is fixed here to one line of
            // text plus 6 px. Text that is too long is cut with an ellipsis instead of wrapping.
            _lblTagTarget.Height = _lblTagTarget.PreferredHeight + 6;

            _btnTagNew = MakeMaterialBtn("新しいタグ...", true);
            _btnTagRename = MakeMaterialBtn("名前を変える...", false);
            _btnTagDelete = MakeMaterialBtn("削除", false);
            _btnTagDelete.ForeColor = Color.FromArgb(0xFF, 0x78, 0x6E);

            // WrapContents lets the three buttons move onto extra lines when the tab is narrow,
            // and AutoSize grows the panel's height to match, which pushes the list below it down.
            FlowLayoutPanel pnlTagBtns = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                BackColor = Color.FromArgb(0x3A, 0x2C, 0x00),
                Margin = new Padding(0),
                Padding = new Padding(0, 2, 0, 2),
            };
            pnlTagBtns.Controls.Add(_btnTagNew);
            pnlTagBtns.Controls.Add(_btnTagRename);
            pnlTagBtns.Controls.Add(_btnTagDelete);

            // AllowDrop lets the list raise drag-and-drop events. IntegralHeight is off so the
            // Fill dock can give the list any height instead of snapping it to whole items.
            _lstTags = new ListBox
            {
                Dock = DockStyle.Fill, IntegralHeight = false,
                BackColor = Color.FromArgb(0x1A, 0x12, 0x00),
                ForeColor = Color.FromArgb(0xFF, 0xF8, 0xE0),
                BorderStyle = BorderStyle.FixedSingle, AllowDrop = true,
            };

            Panel pnlTags = new Panel
            {
                Dock = DockStyle.Fill, BackColor = Color.FromArgb(0x3A, 0x2C, 0x00),
                BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(4, 0, 4, 4),
            };
            // WinForms docks controls in reverse order of addition. The title, added last, ends up
            // at the very top, and the list, added first, fills whatever is left. The result from
            // top to bottom is title, target row, hint label, buttons, list. Changing the order of
            // these Add calls changes the stack.
            pnlTags.Controls.Add(_lstTags);                 // Fill
            pnlTags.Controls.Add(pnlTagBtns);               // Top
            pnlTags.Controls.Add(_lblTagTarget);            // Top
            pnlTags.Controls.Add(pnlTargetRow);             // Top
            pnlTags.Controls.Add(MakeSectionTitle("タグ"));  // Top

            Panel inner = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(0x2A, 0x1E, 0x00),
                Padding = new Padding(4),
            };
            inner.Controls.Add(pnlTags);
            // inner adds a 4 px darker frame around the bordered section before the section is
            // placed on the tag tab page.
            _tabTag.Controls.Add(inner);
        }

        // ══════════════════════════════════════════════════
        //  一覧タブ（一覧のみ・下部ボタンは持たない）
        // ══════════════════════════════════════════════════
        private void BuildListTab()
        {
            // The list tab holds only this list and its title, with no buttons under it. Because
            // IntegralHeight is off, the list fills the tab exactly.
            _listBubbles = new ListBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(0x1A, 0x12, 0x00),
                ForeColor = Color.FromArgb(0xFF, 0xF8, 0xE0),
                BorderStyle = BorderStyle.FixedSingle,
                IntegralHeight = false,
            };

            Panel listWrap = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(0x3A, 0x2C, 0x00),
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(4, 0, 4, 4),
            };
            listWrap.Controls.Add(_listBubbles);
            // The title is added after the list, so it is docked first and appears above the Fill
            // list.
            listWrap.Controls.Add(MakeSectionTitle("使用中の吹き出し・スタンプ一覧"));

            Panel inner = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(0x2A, 0x1E, 0x00),
                Padding = new Padding(4),
            };
            inner.Controls.Add(listWrap);
            _tabList.Controls.Add(inner);
        }

        // ══════════════════════════════════════════════════
        //  セリフ生成パネル
        //  2行構成: 上段=対象+選択、下段=個数+詳細/ガチャ
        // ══════════════════════════════════════════════════
        private void BuildSerifGenerationRow(TableLayoutPanel body)
        {
            // ── 上段：左に対象、右に選択ボタン ──
            _cmbGenTarget = MakeCombo(new[] { "カテゴリ", "タグ" });
            // Dock None with a Left anchor keeps the target combo at its own width in the AutoSize
            // column 0, and the right margin of 4 px separates it from the pick button.
            _cmbGenTarget.Dock = DockStyle.None;
            _cmbGenTarget.Anchor = AnchorStyles.Left;
            _cmbGenTarget.Margin = new Padding(0, 0, 4, 0);
            // The pick button takes the 100% column. AutoEllipsis shortens long text inside the
            // fixed 32 px height, and the left text alignment makes it look like a drop-down
            // field.
            _btnGenPick = new Button
            {
                Text = "タグを選ぶ  ▾", TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true, Height = 32, FlatStyle = FlatStyle.Flat,
                Padding = new Padding(6, 0, 4, 0),
                BackColor = Color.FromArgb(0x1A, 0x12, 0x00),
                ForeColor = Color.FromArgb(0xFF, 0xF8, 0xE0),
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Margin = new Padding(0),
            };
            _btnGenPick.FlatAppearance.BorderColor = Color.FromArgb(0x5A, 0x44, 0x00);

            TableLayoutPanel pickRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2, RowCount = 1, BackColor = Color.FromArgb(0x3A, 0x2C, 0x00),
                Margin = new Padding(0),
            };
            // The column order is the reverse of the tag tab's target row: here the combo is
            // auto-sized on the left and the button stretches on the right.
            pickRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            pickRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            pickRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            pickRow.Controls.Add(_cmbGenTarget, 0, 0);
            pickRow.Controls.Add(_btnGenPick, 1, 0);
            // stretch makes AddRow anchor pickRow Left|Right so it spans the whole two-column
            // body.
            AddRow(body, pickRow, stretch: true);

            // ── 下段：個数＋詳細/ガチャ ──
            _numGenCount = new NumericUpDown
            {
                Minimum = 1, Maximum = 20, Value = 3, Width = 50,
                BackColor = Color.FromArgb(0x1A, 0x12, 0x00),
                ForeColor = Color.FromArgb(0xFF, 0xF8, 0xE0),
            };
            Label lblUnit = MakeCaption("個");
            _btnGenDetail = MakeSmallBtn("詳細");
            _btnGenApply = MakeSmallBtn("ガチャ");
            ApplyGoldGachaStyle(_btnGenApply);
            // AddInlineRow overwrites the margins and anchors of all four controls, so any margin
            // set on them before this call is lost.
            AddInlineRow(body, _numGenCount, lblUnit, _btnGenDetail, _btnGenApply);
        }

        // ══════════════════════════════════════════════════
        //  セリフタブ（単語登録 + タグ + ガチャ用カテゴリ）
        // ══════════════════════════════════════════════════
        private void BuildSerifTab()
        {
            // innerGap is the right margin between the word text box and the Add button, and
            // between the tag Add and Remove buttons.
            const int innerGap = 4;
            _txtNewWord = new TextBox
            {
                Width = 140, Margin = new Padding(0, 0, innerGap, 0),
                BackColor = Color.FromArgb(0x1A, 0x12, 0x00),
                ForeColor = Color.FromArgb(0xFF, 0xF8, 0xE0),
                BorderStyle = BorderStyle.FixedSingle,
                ImeMode = ImeMode.Hiragana,
            };
            _btnWordAdd = MakeMaterialBtn("追加", true);
            _btnWordEdit = MakeMaterialBtn("編集", false);
            _btnWordMove = MakeMaterialBtn("移動...", false);
            _btnWordDelete = MakeMaterialBtn("削除", false);
            _btnWordDelete.ForeColor = Color.FromArgb(0xFF, 0x78, 0x6E);

            // Five columns: the text box takes the 100% column and the four buttons sit in
            // AutoSize columns, so widening the tab widens only the text box.
            TableLayoutPanel addRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 5,
                RowCount = 1,
                BackColor = Color.FromArgb(0x3A, 0x2C, 0x00),
                Margin = new Padding(0),
                Padding = new Padding(2, 2, 2, 2),
            };
            addRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            addRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            addRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            addRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            addRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            addRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Dock is cleared before the control is placed so that the Left|Right anchor stretches
            // the text box across its Percent cell.
            _txtNewWord.Dock = DockStyle.None;
            _txtNewWord.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            addRow.Controls.Add(_txtNewWord, 0, 0);
            addRow.Controls.Add(_btnWordAdd, 1, 0);
            addRow.Controls.Add(_btnWordEdit, 2, 0);
            addRow.Controls.Add(_btnWordMove, 3, 0);
            addRow.Controls.Add(_btnWordDelete, 4, 0);

            _cmbSerifTagFilter = new ComboBox
            {
                Width = 150, Margin = new Padding(0, 0, 6, 0),
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0x1A, 0x12, 0x00),
                ForeColor = Color.FromArgb(0xFF, 0xF8, 0xE0),
            };
            _cmbSerifTagApply = new ComboBox
            {
                Width = 150, Margin = new Padding(0, 0, 6, 0),
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0x1A, 0x12, 0x00),
                ForeColor = Color.FromArgb(0xFF, 0xF8, 0xE0),
            };
            _btnSerifTagAdd = MakeMaterialBtn("付ける", false);
            _btnSerifTagRemove = MakeMaterialBtn("外す", false);
            _btnSerifTagRemove.ForeColor = Color.FromArgb(0xFF, 0x78, 0x6E);

            TableLayoutPanel tagRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = Color.FromArgb(0x3A, 0x2C, 0x00),
                Margin = new Padding(0),
                Padding = new Padding(2, 2, 2, 2),
            };
            // The filter and apply combos split the width left after the two AutoSize buttons
            // evenly. For example, 300 px left over gives each combo 150 px, minus its 6 px right
            // margin.
            tagRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tagRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tagRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tagRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tagRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // This loop sets the same 6 px right margin as the initializers and adds the
            // Left|Right anchor, so both combos stretch with their 50% columns.
            foreach (Control c in new Control[] { _cmbSerifTagFilter, _cmbSerifTagApply })
            {
                c.Margin = new Padding(0, 0, 6, 0);
                c.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            }
            _btnSerifTagAdd.Margin = new Padding(0, 0, innerGap, 0);
            // The last button has no right margin, so it lines up with the row's 2 px padding
            // edge.
            _btnSerifTagRemove.Margin = new Padding(0, 0, 0, 0);
            _btnSerifTagAdd.Anchor = AnchorStyles.Left;
            _btnSerifTagRemove.Anchor = AnchorStyles.Left;
            tagRow.Controls.Add(_cmbSerifTagFilter, 0, 0);
            tagRow.Controls.Add(_cmbSerifTagApply, 1, 0);
            tagRow.Controls.Add(_btnSerifTagAdd, 2, 0);
            tagRow.Controls.Add(_btnSerifTagRemove, 3, 0);
            // カテゴリ選択＋並び替え
            _cmbSerifCategory = new ComboBox
            {
                Dock = DockStyle.None, Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Margin = new Padding(0),
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0x1A, 0x12, 0x00),
                ForeColor = Color.FromArgb(0xFF, 0xF8, 0xE0),
            };
            _cmbSerifSort = new ComboBox
            {
                Width = 142, Margin = new Padding(innerGap, 0, 0, 0),
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0x1A, 0x12, 0x00),
                ForeColor = Color.FromArgb(0xFF, 0xF8, 0xE0),
            };
            // Only two orders are offered here, and index 0 is selected so that the sort combo
            // never starts with no value.
            _cmbSerifSort.Items.AddRange(new object[] { "並び：名前順", "並び：使用順" });
            _cmbSerifSort.SelectedIndex = 0;
            TableLayoutPanel catRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2, RowCount = 1, BackColor = Color.FromArgb(0x3A, 0x2C, 0x00),
                Margin = new Padding(0), Padding = new Padding(2, 2, 2, 2),
            };
            catRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            catRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            catRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            catRow.Controls.Add(_cmbSerifCategory, 0, 0);
            catRow.Controls.Add(_cmbSerifSort, 1, 0);

            // MultiExtended allows Shift and Ctrl range selection, so any code that reads the
            // selection has to handle several words at once.
            _lstWords = new ListBox
            {
                Dock = DockStyle.Fill, IntegralHeight = false,
                BackColor = Color.FromArgb(0x1A, 0x12, 0x00),
                ForeColor = Color.FromArgb(0xFF, 0xF8, 0xE0),
                BorderStyle = BorderStyle.FixedSingle,
                SelectionMode = SelectionMode.MultiExtended,
            };

            Panel wordsWrap = new Panel
            {
                Dock = DockStyle.Fill, BackColor = Color.FromArgb(0x3A, 0x2C, 0x00),
                BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(4, 0, 4, 4),
            };
            // These are docked in reverse of addition: title, category row, add row, tag row, and
            // then the word list filling the rest.
            wordsWrap.Controls.Add(_lstWords);               // Fill
            wordsWrap.Controls.Add(tagRow);                  // Top
            wordsWrap.Controls.Add(addRow);                  // Top
            wordsWrap.Controls.Add(catRow);                  // Top
            wordsWrap.Controls.Add(MakeSectionTitle("セリフ（登録単語）"));

            Panel inner = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(0x2A, 0x1E, 0x00),
                Padding = new Padding(4),
            };
            inner.Controls.Add(wordsWrap);
            // The serif tab page receives the whole stack through the padded inner panel, the same
            // nesting as the tag and list tabs.
            _tabSerif.Controls.Add(inner);
        }

        // ══════════════════════════════════════════════════
        //  ツールバー右上ボタン
        // ══════════════════════════════════════════════════
        /// <summary>
        /// 右側4ボタンを右端から並べ、ファイル名ラベルの位置と横幅を決める。
        /// </summary>
        private void PositionToolbarRightButtons()
        {
            // Layout runs from right to left, with a 6 px edge margin and 4 px between buttons.
            // For a toolbar 800 px wide and an add-tag button 60 px wide, that button's Left is
            // 734 and the next button ends at 730. Every button must already have its final width,
            // and the method has to run again whenever the toolbar width changes.
            int right = _toolbar.ClientSize.Width - 6;
            right -= _btnAddTag.Width;
            _btnAddTag.Left = right;
            right -= 4;
            right -= _btnAddStamp.Width;
            _btnAddStamp.Left = right;
            right -= 4;
            right -= _btnAddMaterial.Width;
            _btnAddMaterial.Left = right;
            right -= 4;
            right -= _btnAddBubble.Width;
            _btnAddBubble.Left = right;

            // ファイル名ラベルは左隣のコントロールから右側ボタンの手前まで広げる。
            if (_lblFileName != null && _btnOpenFolder != null)
            {
                // コンボ表示中はその右からラベルを始める。
                int labelLeft = (_cmbSubFolder != null && _cmbSubFolder.Visible)
                    ? _cmbSubFolder.Right + 12
                    : _btnOpenFolder.Right + 12;
                // The 12 px gaps on both sides keep the label clear of its neighbours. For
                // example, with labelLeft at 200 and the bubble button at 520, the label gets a
                // width of 308.
                int labelRight = _btnAddBubble.Left - 12;
                _lblFileName.Left = labelLeft;
                // Math.Max clamps the width at 0 when the toolbar is too narrow for the label to
                // fit between its neighbours.
                _lblFileName.Width = Math.Max(0, labelRight - labelLeft);
            }
        }

        /// <summary>
        /// 高さ32のツールバーボタンを作る。横幅は文字列幅＋20px。
        /// </summary>
        private Button MakeToolBtn(string text, Color back)
        {
            // The width is measured with the form's Font, not with the bold Meiryo UI font the
            // button is given. The extra 20 px is added to that measurement.
            return new Button
            {
                Text = text, Height = 32,
                Width = TextRenderer.MeasureText(text, Font).Width + 20,
                FlatStyle = FlatStyle.Flat, BackColor = back,
                ForeColor = Color.FromArgb(0xFF, 0xF8, 0xE0),
                Font = new Font("Meiryo UI", 9F, FontStyle.Bold),
                FlatAppearance = { BorderColor = Color.FromArgb(0x5A, 0x44, 0x00) },
            };
        }

        /// <summary>形選択用の小ボタン（Tag に形の識別子を持つ）。</summary>
        private Button MakeShapeBtn(string label, string tag)
        {
            // Shape buttons have a fixed size of 76×30 whatever their label, and Tag carries the
            // shape identifier string, so click handlers can read the shape from the sender
            // instead of from the text.
            return new Button
            {
                Text = label, Tag = tag, Size = new Size(76, 30),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(0x1A,0x12,0x00),
                ForeColor = Color.FromArgb(0xFF,0xF8,0xE0), Font = new Font("Meiryo UI",8.5F),
                FlatAppearance = { BorderColor = Color.FromArgb(0x5A,0x44,0x00) },
            };
        }

        // ══════════════════════════════════════════════════
        //  セクション（タイトル行＋内容グリッド）
        //  body は AddRow で行追加できる TableLayoutPanel。
        // ══════════════════════════════════════════════════
        private Panel MakeSection(string title, out TableLayoutPanel body)
        {
            // The section has no Dock of its own, so the caller decides where it goes. AutoSize
            // with GrowAndShrink makes it shrink to its title plus the body's rows.
            Panel sec = new Panel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.FromArgb(0x3A, 0x2C, 0x00),
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(4, 0, 4, 3),
            };
            // RowCount is left at its default of 0; rows exist only as AddRow and the other
            // helpers increment it. Column 0 takes all spare width, and column 1 fits trailing
            // values such as slider readouts.
            body = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                BackColor = Color.FromArgb(0x3A, 0x2C, 0x00),
                Padding = new Padding(0, 1, 0, 0),   // タイトルとの距離
            };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            sec.Controls.Add(body);
            sec.Controls.Add(MakeSectionTitle(title));   // Top なので body の上に出る
            return sec;
        }

        /// <summary>
        /// Every section and tab uses this 18 px bold strip as its heading. Because it is docked
        /// Top, it has to be added after the content for it to appear above it.
        /// </summary>
        private Label MakeSectionTitle(string title)
        {
            return new Label
            {
                Text = title, Dock = DockStyle.Top, Height = 18,
                Font = new Font("Meiryo UI", 8F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0xF5, 0xC4, 0x00),
                BackColor = Color.FromArgb(0x50, 0x3C, 0x00),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(4, 0, 0, 0),
            };
        }

        // ══════════════════════════════════════════════════
        //  セクション内コントロール用ヘルパー
        // ══════════════════════════════════════════════════
        private T AddRow<T>(TableLayoutPanel t, T c, bool stretch = false) where T : Control
        {
            // The post-increment returns the old count as the index for the new row. For example,
            // an empty body gives row 0 and RowCount becomes 1, and the next call gets row 1.
            int row = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // コントロールの種類で上下のあきを変える
            if (c is Label) c.Margin = new Padding(0, 4, 0, 1);
            else if (c is ComboBox) c.Margin = new Padding(0, 1, 0, 3);
            else c.Margin = new Padding(0, 1, 0, 1);
            // stretch 指定時は横幅いっぱいに広げる
            c.Anchor = stretch
                ? (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right)
                : (AnchorStyles.Top | AnchorStyles.Left);
            // The control starts in column 0 and spans both columns, so it can use the full width
            // of the 100% and AutoSize columns together.
            t.Controls.Add(c, 0, row);
            t.SetColumnSpan(c, 2);
            return c;
        }

        /// <summary>
        /// Dock=Top で横幅いっぱいに置く AddRow（長いラベルの折り返し用）。
        /// </summary>
        private T AddWrapRow<T>(TableLayoutPanel t, T c) where T : Control
        {
            // This uses the same row growth as AddRow, but a Top dock replaces the anchor, so the
            // control always takes the full cell width, and a label with a fixed width can then
            // wrap inside it.
            int row = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            c.Margin = new Padding(0, 1, 0, 1);
            c.Dock = DockStyle.Top;
            t.Controls.Add(c, 0, row);
            t.SetColumnSpan(c, 2);
            return c;
        }

        /// <summary>
        /// Builds a three-column sub-grid (caption, slider, value) and adds it as one stretched
        /// row, so the slider gets all the width the caption and value leave free.
        /// </summary>
        private void AddCapTrackRow(TableLayoutPanel body, string cap, TrackBar trk, Label val)
        {
            // キャプション・スライダー・値を1行のグリッドにまとめる
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3, RowCount = 1, BackColor = Color.FromArgb(0x3A, 0x2C, 0x00),
                Margin = new Padding(0),
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Label capLbl = MakeCaption(cap);
            // The 6 px top margin on the caption and value labels lowers them to roughly line up
            // with the middle of the slider track.
            capLbl.Margin = new Padding(0, 6, 6, 0);
            capLbl.Anchor = AnchorStyles.Left;
            trk.Margin = new Padding(0, 0, 6, 0);
            trk.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // 値欄の幅が文字列で変わらないよう最小幅を固定する
            val.MinimumSize = new Size(40, 0);
            val.Margin = new Padding(0, 6, 0, 0);
            val.Anchor = AnchorStyles.Left;
            grid.Controls.Add(capLbl, 0, 0);
            grid.Controls.Add(trk, 1, 0);
            grid.Controls.Add(val, 2, 0);
            AddRow(body, grid, stretch: true);
        }

        /// <summary>
        /// Unlike AddCapTrackRow, this writes directly into the body's two columns with no span:
        /// the slider goes in the 100% column and the value in the AutoSize column. It therefore
        /// assumes the MakeSection column layout.
        /// </summary>
        private void AddTrackRow(TableLayoutPanel t, TrackBar trk, Label val)
        {
            int row = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // 値欄(AutoSize Label)を広げないためスライダーは Percent 列に横幅を渡す
            trk.Margin = new Padding(0, 0, 6, 0);
            trk.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            val.Margin = new Padding(0, 6, 0, 0);
            val.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            t.Controls.Add(trk, 0, row);
            t.Controls.Add(val, 1, row);
        }

        /// <summary>
        /// The six columns hold two caption, slider and value triples. The two Percent columns at
        /// 50% each make both sliders equally wide. RowCount starts at 0 and grows through
        /// AddDualTrackGridRow.
        /// </summary>
        private TableLayoutPanel MakeDualTrackGrid()
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 6, BackColor = Color.FromArgb(0x3A, 0x2C, 0x00),
                Margin = new Padding(0),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.AutoSize),     // cap1
                    new ColumnStyle(SizeType.Percent, 50F), // trk1
                    new ColumnStyle(SizeType.AutoSize),     // val1
                    new ColumnStyle(SizeType.AutoSize),     // cap2
                    new ColumnStyle(SizeType.Percent, 50F), // trk2
                    new ColumnStyle(SizeType.AutoSize),     // val2
                },
            };
        }

        private void AddDualTrackGridRow(TableLayoutPanel t,
            string cap1, TrackBar trk1, Label val1,
            string cap2, TrackBar trk2, Label val2)
        {
            // The row index comes from the same post-increment pattern as AddRow, with one
            // AutoSize style added per row.
            int row = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The cell array index is the column number. A null caption gives a null entry, so
            // that column stays empty while the other cells keep their positions.
            Control[] cells = new Control[]
            {
                cap1 != null ? MakeCaption(cap1) : null,
                trk1, val1,
                cap2 != null ? MakeCaption(cap2) : null,
                trk2, val2,
            };
            for (int col = 0; col < cells.Length; col++)
            {
                Control c = cells[col];
                // Null cells are skipped, which leaves that grid cell empty; a null slider or
                // value label is skipped the same way.
                if (c == null) continue;
                bool stretch = c is TrackBar;
                // Columns 2 and 5 are the two value labels. Only those get the 56 px minimum
                // width, wider than the 40 px used in AddCapTrackRow.
                if (col == 2 || col == 5)
                {
                    // 値欄は数値の桁数で幅が変わり AutoSize 列を壊すため最小幅を固定
                    c.MinimumSize = new Size(56, 0);
                }
                c.Margin = new Padding(0, 1, 6, 1);
                // Only sliders stretch to fill their 50% columns. Captions and values stay
                // left-aligned at their own size.
                c.Anchor = stretch
                    ? (AnchorStyles.Left | AnchorStyles.Right)
                    : AnchorStyles.Left;
                t.Controls.Add(c, col, row);
            }
        }

        /// <summary>
        /// 複数のコントロールを1行に横並びで置く。
        /// </summary>
        private void AddInlineRow(TableLayoutPanel t, params Control[] items)
        {
            // Wrapping is turned off, so the items always stay on one line and the panel widens to
            // fit them instead.
            FlowLayoutPanel flow = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                BackColor = Color.FromArgb(0x3A, 0x2C, 0x00),
                Margin = new Padding(0),
            };
            foreach (Control c in items)
            {
                c.Margin = new Padding(0, 1, 6, 1);
                // Anchor None centers each item vertically within the flow line, so controls of
                // different heights line up on their middles.
                c.Anchor = AnchorStyles.None;
                flow.Controls.Add(c);
            }
            // AddRow is called without stretch, so the flow stays left-aligned at its natural
            // width. Because the flow is neither a Label nor a ComboBox, AddRow replaces its zero
            // margin with 1 px above and below.
            AddRow(t, flow);
        }

        /// <summary>
        /// Unlike AddRow, the caller chooses the cell and spans here, and the grid's RowCount and
        /// RowStyles are left unchanged.
        /// </summary>
        private void AddPanelCell(TableLayoutPanel t, Panel p, int col, int row,
            int colSpan = 1, int rowSpan = 1)
        {
            // セル内で横幅いっぱいに広げて配置する
            p.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            p.Margin = new Padding(2, 1, 2, 3);
            t.Controls.Add(p, col, row);
            // Spans are set only when they are greater than 1, so the grid's default span of 1
            // applies otherwise.
            if (colSpan > 1) t.SetColumnSpan(p, colSpan);
            if (rowSpan > 1) t.SetRowSpan(p, rowSpan);
        }
    }
}
