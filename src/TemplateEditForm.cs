/*
 * Modal list of template names from TemplateStore, with buttons to move the selected one up or
 * down and to rename it. Each change goes to the store at once through TemplateStore.Move or
 * Rename. Reload then rebuilds the list from the store and reselects the affected name, so the
 * list mirrors the store and holds no copy of its own. The constructor is private, so the form
 * opens through Edit, which returns the name selected at close so the caller can keep its
 * selection in step.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RallaDor
{
    /// <summary>テンプレートの並び替えと名前変更を行う小画面。
    /// 並びはそのままテンプレートの並び順として保存される。</summary>
    public class TemplateEditForm : Form
    {
        private readonly ListBox _list;

        /// <summary>編集を終えた後の選択状態（直前に見ていたテンプレート名）。</summary>
        public string SelectedName
        {
            // null when the list is empty or nothing is selected.
            get { return _list.SelectedItem as string; }
        }

        /// <summary>選択されていた名前を渡して開く。終了後の選択名を返す。</summary>
        public static string Edit(IWin32Window owner, string selectName)
        {
            using (TemplateEditForm f = new TemplateEditForm(selectName))
            {
                // The dialog result is ignored: the close button, Escape and the close box all
                // lead to the same SelectedName.
                f.ShowDialog(owner);
                // Read before the using block disposes the form.
                return f.SelectedName;
            }
        }

        private TemplateEditForm(string selectName)
        {
            Text = "テンプレートの編集";
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = BackDark;
            ClientSize = new Size(470, 380);
            MinimumSize = new Size(380, 260);

            _list = new ListBox
            {
                Dock = DockStyle.Fill,
                BackColor = ListBack,
                ForeColor = Fore,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Meiryo UI", 9),
                IntegralHeight = false
            };
            // Double-click is a shortcut for the rename button.
            _list.DoubleClick += delegate { RenameSelected(); };

            Button up = MakeButton("▲ 上へ");
            Button down = MakeButton("▼ 下へ");
            Button ren = MakeButton("名前を変更...");
            up.Click += delegate { MoveSelected(-1); };
            down.Click += delegate { MoveSelected(1); };
            ren.Click += delegate { RenameSelected(); };

            FlowLayoutPanel col = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = BackDark,
                Margin = new Padding(8, 0, 0, 0)
            };
            col.Controls.Add(up);
            col.Controls.Add(down);
            col.Controls.Add(ren);

            TableLayoutPanel body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = BackDark,
                Padding = new Padding(10, 10, 10, 4)
            };
            // The list takes all spare width, and the button column is only as wide as it needs.
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            body.Controls.Add(_list, 0, 0);
            body.Controls.Add(col, 1, 0);

            Button close = MakeButton("閉じる");
            close.DialogResult = DialogResult.OK;

            FlowLayoutPanel bottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                BackColor = BackDark,
                Padding = new Padding(0, 4, 10, 10)
            };
            bottom.Controls.Add(close);
            // One button serves for both Enter and Escape, because every change is already applied
            // to the store and there is nothing to cancel.
            AcceptButton = close;
            CancelButton = close;

            // Later-added controls dock outside earlier ones, so bottom takes its strip first and
            // body fills the rest.
            Controls.Add(body);
            Controls.Add(bottom);

            Reload(selectName);
        }

        private void Reload(string selectName)
        {
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (BubbleTemplate t in TemplateStore.Items) _list.Items.Add(t.Name);
            _list.EndUpdate();

            // A null or missing name falls back to the first item; an empty list leaves nothing
            // selected.
            int idx = string.IsNullOrEmpty(selectName) ? -1 : _list.Items.IndexOf(selectName);
            if (idx < 0 && _list.Items.Count > 0) idx = 0;
            if (idx >= 0) _list.SelectedIndex = idx;
        }

        private void MoveSelected(int delta)
        {
            string name = _list.SelectedItem as string;
            if (name == null) return;
            if (!TemplateStore.Move(name, delta)) return;          // 端に来たら何もしない
            Reload(name);                                           // 動かした項目を選び直す
        }

        private void RenameSelected()
        {
            string old = _list.SelectedItem as string;
            if (old == null) return;
            string input = InputDialog.Ask(this, "テンプレートの名前を変える", "新しい名前", old);
            // A null answer is treated as a cancel.
            if (input == null) return;
            input = input.Trim();
            // Blank and unchanged names are ignored; the comparison is ordinal, so a change of
            // letter case alone counts as a rename.
            if (input.Length == 0 || string.Equals(input, old, StringComparison.Ordinal)) return;
            // An existing name needs confirmation to merge; any answer but Yes leaves everything
            // unchanged.
            if (TemplateStore.Find(input) != null &&
                MessageBox.Show(this, "「" + input + "」は既にあります。統合しますか？", "確認",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            TemplateStore.Rename(old, input);
            // Reselects under the new name so the caller receives it through SelectedName.
            Reload(input);
        }

        /// <summary>
        /// Dark colour scheme shared by the form, list and buttons; ListBack and BtnFace are the
        /// same shade.
        /// </summary>
        private static readonly Color BackDark = Color.FromArgb(42, 30, 0);
        private static readonly Color Fore = Color.FromArgb(255, 248, 224);
        private static readonly Color ListBack = Color.FromArgb(26, 18, 0);
        private static readonly Color BtnFace = Color.FromArgb(26, 18, 0);
        private static readonly Color BtnBorder = Color.FromArgb(120, 96, 40);

        private static Button MakeButton(string text)
        {
            // Buttons grow with their text but never shrink below 112x32, and the bottom margin
            // spaces them in the column.
            return new Button
            {
                Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(112, 32), Margin = new Padding(0, 0, 0, 6),
                FlatStyle = FlatStyle.Flat,
                BackColor = BtnFace, ForeColor = Fore, Font = new Font("Meiryo UI", 9),
                FlatAppearance = { BorderColor = BtnBorder }
            };
        }
    }
}
