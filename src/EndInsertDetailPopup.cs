/*
 * A modal window edits two lists of insert items that WordStore holds: one for word ends and one
 * for sentence ends. It also saves, renames, deletes and recalls named presets that cover both
 * lists together. Each row control writes straight into its EndInsertItem and calls
 * WordStore.Save, so nothing waits for the window to close. RefreshItems rebuilds a section's rows
 * from its current list after any add, delete or preset apply. RefreshPresetCombo refills the
 * dropdown while _suppressPresetApply is set, so only a user's selection goes on to
 * ApplySelectedPreset. The constructor is private, so the static Show is the entry point.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RallaDor
{
    /// <summary>
    /// セリフ生成設定の「詳細設定」ボタンから開く設定窓。
    /// 独立した窓なので、項目を削除しても窓は閉じない。
    /// ここで行った変更は、操作のたびに即 WordStore.Save() で保存する。
    ///
    /// 項目は1行1つで、1つの行はチェックボックス・文字欄・スライダー・%表示・削除ボタンを
    /// 横に並べたひとかたまり。各区画の末尾には「項目を追加」ボタンを置く。
    /// </summary>
    public class EndInsertDetailPopup : Form
    {
        // ---- 選択メニューで呼び出す「組み合わせプリセット」 ----
        // 「単語末に挿入」と「文末に挿入」の中味だけをまとめて名前で呼び出す機能。

        /// <summary>先頭の「何も選んでいない」項目の表示名。</summary>
        private const string PresetPlaceholder = "（選択して呼び出し）";

        /// <summary>プルダウンの値が合成変更で動いたときの適用を止めるフラグ。</summary>
        private bool _suppressPresetApply;

        /// <summary>
        /// Index 0 always holds PresetPlaceholder, and preset names follow from index 1.
        /// </summary>
        private System.Windows.Forms.ComboBox _cmbPreset;
        private System.Windows.Forms.Button _btnPresetSave;
        private System.Windows.Forms.Button _btnPresetRename;
        private System.Windows.Forms.Button _btnPresetDelete;

        /// <summary>一覧の表示方式は単語末挿入と文末挿入で同じなので、共通処理を Section で受ける。</summary>
        private class Section
        {
            public FlowLayoutPanel Panel;
            /// <summary>
            /// Panel is assigned in BuildSectionArea, so it stays null until the constructor builds
            /// the section areas.
            /// </summary>
            public Func<System.Collections.Generic.List<EndInsertItem>> GetList;
        }

        private readonly Section _wordSection = new Section();
        private readonly Section _sentenceSection = new Section();

        private EndInsertDetailPopup()
        {
            Text = "セリフ生成の詳細設定";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(42, 30, 0);
            ForeColor = Color.FromArgb(255, 248, 224);
            Font = new Font("Meiryo UI", 8.5f);
            Padding = new Padding(10);

            // The lambdas read the WordStore property on every call, so a section always works on
            // whatever list WordStore holds at that moment instead of one captured here.
            _wordSection.GetList = () => WordStore.WordEndInsertItems;
            _sentenceSection.GetList = () => WordStore.SentenceEndInsertItems;

            FlowLayoutPanel top = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Margin = new Padding(0)
            };
            // Rows stack top to bottom in this order: preset row, word-end section, sentence-end
            // section, close button.
            top.Controls.Add(BuildPresetRow());
            top.Controls.Add(BuildSectionArea("単語末に挿入", _wordSection));
            top.Controls.Add(BuildSectionArea("文末に挿入", _sentenceSection));
            top.Controls.Add(BuildCloseRow());
            Controls.Add(top);

            // The form grows and shrinks with its row count, and MinimumSize keeps its width at
            // 520 or more.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            MinimumSize = new Size(520, 0);

            // The dropdown starts on the preset whose name WordStore reports as matching, or on
            // the placeholder if that name is not in the list. Because of the suppress flag, this
            // selection does not apply the preset.
            RefreshPresetCombo(WordStore.FindMatchingEndInsertPresetName());
            RefreshItems(_wordSection);
            RefreshItems(_sentenceSection);
        }

        /// <summary>窓の下端右寄せ「閉じる」ボタン（Esc でも閉じる）。</summary>
        private Control BuildCloseRow()
        {
            FlowLayoutPanel row = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
                Margin = new Padding(0, 10, 0, 0)
            };
            Button close = new Button
            {
                Text = "閉じる", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(88, 30),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(58, 44, 0),
                ForeColor = Color.FromArgb(255, 248, 224)
            };
            close.FlatAppearance.BorderColor = Color.FromArgb(90, 68, 0);
            close.Click += (s, e) => Close();
            row.Controls.Add(close);
            // Setting CancelButton makes Esc click this button.
            CancelButton = close;
            return row;
        }

        /// <summary>見出し＋項目一覧＋「項目を追加」ボタンを1区画にする。</summary>
        private Control BuildSectionArea(string caption, Section sec)
        {
            FlowLayoutPanel area = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Margin = new Padding(0, 4, 0, 0)
            };
            area.Controls.Add(MakeCaption(caption));

            // 項目一覧: 1行=1かたまりを縦に積む。
            sec.Panel = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Margin = new Padding(0)
            };
            area.Controls.Add(sec.Panel);

            Button add = new Button
            {
                Text = "＋ 項目を追加",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Height = 28,
                Margin = new Padding(0, 3, 0, 0),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(58, 44, 0), ForeColor = Color.FromArgb(255, 248, 224)
            };
            add.FlatAppearance.BorderColor = Color.FromArgb(90, 68, 0);
            add.Click += (s, e) => AddItem(sec);
            area.Controls.Add(add);

            return area;
        }

        // ---- 一覧の構築 ----

        /// <summary>
        /// 一覧を（保存済みの項目数に合わせて）作り直す。項目を追加・削除したときも
        /// 同じ処理で組み立て直す。行数次第で窓の寸法が変わるので、
        /// 最後に親窓の中央へ置き直す。
        /// </summary>
        private void RefreshItems(Section sec)
        {
            // The old rows are copied out before Clear so they can still be disposed afterwards.
            sec.Panel.SuspendLayout();
            var old = new Control[sec.Panel.Controls.Count];
            sec.Panel.Controls.CopyTo(old, 0);
            sec.Panel.Controls.Clear();
            // 外した行は、押された削除ボタンの処理が終わってから解放する
            if (old.Length > 0) BeginInvoke((Action)(() => { foreach (Control c in old) c.Dispose(); }));
            foreach (EndInsertItem item in sec.GetList())
                sec.Panel.Controls.Add(BuildItemRow(sec, item));
            sec.Panel.ResumeLayout(true);
            // The form's layout runs here so its AutoSize Width and Height are current before
            // RecenterOnOwner reads them.
            PerformLayout();
            RecenterOnOwner();
        }

        /// <summary>窓を Owner の中央へ置き直す（項目の行数で寸法が変わる分の調整）。</summary>
        private void RecenterOnOwner()
        {
            // Nothing happens during construction because there is no owner or handle yet;
            // CenterParent handles the first placement.
            if (Owner == null || !IsHandleCreated) return;
            Rectangle ob = Owner.Bounds;
            // For example, an owner at (100,100) sized 800x600 and a window sized 520x300 give a
            // location of (240,250).
            Location = new Point(
                ob.Left + (ob.Width - Width) / 2,
                ob.Top + (ob.Height - Height) / 2);
        }

        /// <summary>
        /// 1項目のかたまり: [チェック][文字欄][%トラックバー][%値][削除]。
        /// フォントは親のものをそのまま継承する。
        /// </summary>
        private Control BuildItemRow(Section sec, EndInsertItem item)
        {
            FlowLayoutPanel row = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
                Margin = new Padding(0, 1, 0, 1)
            };

            CheckBox chk = new CheckBox
            {
                Checked = item.Enabled, AutoSize = false, Width = 20, Height = 24,
                Margin = new Padding(0, 0, 4, 0)
            };
            // Each toggle saves at once.
            chk.CheckedChanged += (s, e) => { item.Enabled = chk.Checked; WordStore.Save(); };
            row.Controls.Add(chk);

            TextBox txt = new TextBox
            {
                Text = item.Text, Width = 90,
                Margin = new Padding(0, 2, 8, 0),
                BackColor = Color.FromArgb(26, 18, 0), ForeColor = Color.FromArgb(255, 248, 224),
                BorderStyle = BorderStyle.FixedSingle, ImeMode = ImeMode.Hiragana
            };
            // The text is stored only when focus leaves the box, not on each keystroke, and
            // surrounding spaces are trimmed.
            txt.Leave += (s, e) => { item.Text = txt.Text.Trim(); WordStore.Save(); };
            row.Controls.Add(txt);

            // 0〜100% のスライダー。動かすたびに確率と%表示を更新して保存する。
            TrackBar trk = new TrackBar
            {
                Minimum = 0, Maximum = 100, TickStyle = TickStyle.None,
                Value = Math.Max(0, Math.Min(100, item.Chance)),
                AutoSize = false, Width = 130, Height = 24,
                Margin = new Padding(0, 0, 4, 0)
            };
            Label lblPct = new Label
            {
                Text = item.Chance.ToString() + "%",
                AutoSize = false, Width = 38, Height = 24, TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 2, 8, 0)
            };
            // The handler is attached after Value was set in the initializer, so building a row
            // neither changes Chance nor saves.
            trk.ValueChanged += (s, e) =>
            {
                item.Chance = trk.Value;
                lblPct.Text = trk.Value.ToString() + "%";
                WordStore.Save();
            };
            row.Controls.Add(trk);
            row.Controls.Add(lblPct);

            Button btnDel = new Button
            {
                Text = "削除", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Height = 24,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(58, 44, 0), ForeColor = Color.FromArgb(255, 120, 110)
            };
            btnDel.Click += (s, e) =>
            {
                // An empty item is named "（空欄）" in the prompt.
                string name = string.IsNullOrEmpty(item.Text) ? "（空欄）" : item.Text;
                if (!Confirm("項目「" + name + "」を削除しますか？")) return;
                // The item is removed by reference from the section's current list.
                sec.GetList().Remove(item);
                WordStore.Save();
                // The rebuild removes this very row, and RefreshItems defers its disposal.
                RefreshItems(sec);
            };
            row.Controls.Add(btnDel);

            return row;
        }

        private void AddItem(Section sec)
        {
            // A new item has empty text, a 50% chance and is enabled.
            sec.GetList().Add(new EndInsertItem { Text = "", Chance = 50, Enabled = true });
            WordStore.Save();
            RefreshItems(sec);
        }

        // ---- 組み合わせプリセットの操作 ----

        /// <summary>プルダウン・保存・編集・削除の行を1つ作る。</summary>
        private Control BuildPresetRow()
        {
            // The four auto-size columns hold the dropdown, save, rename and delete, in that
            // order.
            TableLayoutPanel row = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 4, RowCount = 1,
                Margin = new Padding(0, 0, 0, 6),
                ColumnStyles = { new ColumnStyle(SizeType.AutoSize), new ColumnStyle(SizeType.AutoSize),
                                 new ColumnStyle(SizeType.AutoSize), new ColumnStyle(SizeType.AutoSize) }
            };

            _cmbPreset = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(26, 18, 0), ForeColor = Color.FromArgb(255, 248, 224), Width = 210,
                Margin = new Padding(0, 0, 4, 0)
            };
            // This event also fires when code sets SelectedIndex, which is why ApplySelectedPreset
            // checks _suppressPresetApply.
            _cmbPreset.SelectedIndexChanged += (s, e) => ApplySelectedPreset();
            _btnPresetSave = MakeSmallBtn("保存...");
            _btnPresetRename = MakeSmallBtn("編集...");
            _btnPresetDelete = MakeSmallBtn("削除");
            _btnPresetDelete.ForeColor = Color.FromArgb(255, 120, 110);
            _btnPresetSave.Click += (s, e) => SaveAsPreset();
            _btnPresetRename.Click += (s, e) => RenamePreset();
            _btnPresetDelete.Click += (s, e) => DeletePreset();

            row.Controls.Add(_cmbPreset, 0, 0);
            row.Controls.Add(_btnPresetSave, 1, 0);
            row.Controls.Add(_btnPresetRename, 2, 0);
            row.Controls.Add(_btnPresetDelete, 3, 0);
            return row;
        }

        /// <summary>プルダウンの中身をプリセット一覧で作り直し、選択状態を合わせる（適用はしない）。</summary>
        private void RefreshPresetCombo(string selectName = null)
        {
            // The flag is cleared in finally, so an exception while filling cannot leave presets
            // permanently unappliable.
            _suppressPresetApply = true;
            try
            {
                _cmbPreset.Items.Clear();
                _cmbPreset.Items.Add(PresetPlaceholder);
                foreach (EndInsertPreset p in WordStore.EndInsertPresets)
                    _cmbPreset.Items.Add(p.Name);
                // For example, if selectName "A" is the second preset, it sits at index 2 and is
                // selected. A null, empty or missing name falls back to index 0.
                int idx = string.IsNullOrEmpty(selectName) ? -1 : _cmbPreset.Items.IndexOf(selectName);
                _cmbPreset.SelectedIndex = idx >= 0 ? idx : 0;
            }
            finally { _suppressPresetApply = false; }
        }

        /// <summary>選んでいるプリセット名。プレースホルダー（先頭項目）のときは null。</summary>
        private string SelectedPresetName()
        {
            // Index 0 (the placeholder) and -1 (no selection) both give null.
            return _cmbPreset.SelectedIndex > 0 ? _cmbPreset.SelectedItem as string : null;
        }

        private void ApplySelectedPreset()
        {
            // The guards skip refills, the placeholder and names WordStore no longer finds.
            if (_suppressPresetApply) return;
            string name = SelectedPresetName();
            if (name == null) return;
            if (WordStore.FindEndInsertPreset(name) == null) return;

            // Applying a preset affects both lists, so both sections are rebuilt after saving.
            WordStore.ApplyEndInsertPreset(name);
            WordStore.Save();
            RefreshItems(_wordSection);
            RefreshItems(_sentenceSection);
        }

        private void SaveAsPreset()
        {
            // The name box starts with the selected preset's name, or empty when the placeholder
            // is selected.
            string current = SelectedPresetName() ?? "";
            string name = AskName("プリセットの保存", "単語末挿入・文末挿入の組み合わせを保存します。名前を入力してください。", current);
            // A null result from AskName ends the operation without changes.
            if (name == null) return;
            if (WordStore.FindEndInsertPreset(name) != null)
            {
                // Overwriting an existing name needs confirmation.
                if (!Confirm("「" + name + "」は既にあります。上書きしますか？")) return;
            }
            WordStore.SaveEndInsertPreset(name);
            WordStore.Save();
            // The combo is refilled with the saved name selected, and the suppress flag keeps that
            // selection from reapplying the preset.
            RefreshPresetCombo(name);
        }

        private void RenamePreset()
        {
            string current = SelectedPresetName();
            if (current == null) return;
            string name = AskName("プリセットの名前を変える", "新しい名前", current);
            if (name == null) return;
            name = name.Trim();
            // Comparison is ordinal, so a change of case alone still counts as a rename.
            if (name.Length == 0 || string.Equals(name, current, StringComparison.Ordinal)) return;
            if (WordStore.FindEndInsertPreset(name) != null)
            {
                // If the new name already exists, the user must confirm before
                // RenameEndInsertPreset receives both names.
                if (!Confirm("「" + name + "」は既にあります。統合しますか？")) return;
            }
            WordStore.RenameEndInsertPreset(current, name);
            WordStore.Save();
            RefreshPresetCombo(name);
        }

        private void DeletePreset()
        {
            string name = SelectedPresetName();
            if (name == null) return;
            if (!Confirm("プリセット「" + name + "」を削除しますか？")) return;
            WordStore.RemoveEndInsertPreset(name);
            WordStore.Save();
            // After a deletion the dropdown goes back to the placeholder.
            RefreshPresetCombo(null);
        }

        /// <summary>名前入力ダイアログ（共通の InputDialog。プリセット保存・編集から共用）。</summary>
        private string AskName(string title, string caption, string initial)
        {
            return InputDialog.Ask(this, title, caption, initial);
        }

        private bool Confirm(string message)
        {
            // Button2 is the default, so pressing Enter answers No.
            return MessageBox.Show(this, message, "確認",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        // ---- 部品 ----

        private static Button MakeSmallBtn(string text)
        {
            return new Button
            {
                Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Height = 26,
                Margin = new Padding(0, 0, 4, 0),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(58, 44, 0),
                ForeColor = Color.FromArgb(255, 248, 224)
            };
        }

        private static Label MakeCaption(string text)
        {
            return new Label
            {
                Text = text, AutoSize = true, ForeColor = Color.FromArgb(200, 168, 74),
                Margin = new Padding(0, 2, 0, 2)
            };
        }

        /// <summary>親窓の中央に詳細設定窓を出す。</summary>
        public static void Show(Control anchor)
        {
            // The using block disposes the window once the modal loop returns.
            using (EndInsertDetailPopup dlg = new EndInsertDetailPopup())
            {
                // Scaling is applied before the window is shown.
                UiScaler.ApplyCurrent(dlg);
                // FindForm supplies the owner, which gives RecenterOnOwner a window to center on.
                dlg.ShowDialog(anchor.FindForm());
            }
        }
    }
}
