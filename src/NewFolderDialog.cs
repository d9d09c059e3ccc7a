/*
 * Modal form that asks where and under what name to create a material folder, relative to a base
 * folder. The user chooses either inside the selected folder or beside it in its parent.
 * ResultRelative combines that choice with the sanitized name, and a label shows the resulting
 * path live as the radio buttons or the text change. The caller reads Sibling and ResultRelative
 * after the form closes; no folder is created here.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RallaDor
{
    /// <summary>素材フォルダを作るときの小画面。下に作るか同じ階層に作るかと、名前を受け取る。</summary>
    public class NewFolderDialog : Form
    {
        private readonly string _selRel;                        // 選択中のフォルダ（相対表記・空なら基準）
        private readonly TextBox _txt;
        private readonly RadioButton _rdoChild;                 // その下に作る
        private readonly RadioButton _rdoSibling;               // 同じ階層に作る
        private readonly Label _lblResult;

        /// <summary>
        /// Colour for the two section headings.
        /// </summary>
        private static readonly Color Accent = Color.FromArgb(200, 168, 74);

        /// <summary>同じ階層に作るなら true。</summary>
        public bool Sibling { get { return _rdoSibling.Checked; } }

        /// <summary>作るフォルダの相対表記。名前が空なら null。</summary>
        public string ResultRelative
        {
            get
            {
                // A blank or whitespace-only name gives null, which the preview turns into a
                // prompt.
                if (string.IsNullOrWhiteSpace(_txt.Text)) return null;
                // With _selRel a\b, sibling with name c gives a\c and child gives a\b\c; an empty
                // base yields just the name.
                string baseRel = Sibling ? ParentOf(_selRel) : _selRel;
                // The name is trimmed before it is passed to MaterialPage.SanitizeFileName.
                string name = MaterialPage.SanitizeFileName(_txt.Text.Trim());
                return string.IsNullOrEmpty(baseRel) ? name : Path.Combine(baseRel, name);
            }
        }

        public NewFolderDialog(string selectedRel, string initialName, bool sibling)
        {
            // A null selection is stored as empty, meaning the base folder, so later code never
            // meets null.
            _selRel = selectedRel ?? "";
            string here = DisplayName(_selRel);

            Text = "フォルダの作成";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(460, 232);
            Padding = new Padding(12, 12, 12, 0);
            BackColor = Color.FromArgb(42, 30, 0);
            ForeColor = Color.FromArgb(255, 248, 224);
            Font = new Font("Meiryo UI", 9);

            Label lblPlace = new Label
            {
                Text = "作る場所", Dock = DockStyle.Top, AutoSize = false, Height = 24,
                ForeColor = Accent
            };
            _rdoChild = new RadioButton
            {
                Text = here + " の下", Dock = DockStyle.Top, Height = 26, AutoEllipsis = true
            };
            _rdoSibling = new RadioButton
            {
                Text = here + " と同じ階層", Dock = DockStyle.Top, Height = 26, AutoEllipsis = true
            };
            // With the base selected there is no level above it, so the sibling option is disabled
            // and the child option is checked even if sibling was asked for.
            bool haveTarget = _selRel.Length > 0;
            _rdoSibling.Enabled = haveTarget;
            if (sibling && haveTarget) _rdoSibling.Checked = true; else _rdoChild.Checked = true;

            Label lblName = new Label
            {
                Text = "名前", Dock = DockStyle.Top, AutoSize = false, Height = 24,
                ForeColor = Accent, Padding = new Padding(0, 4, 0, 0)
            };
            _txt = new TextBox
            {
                Text = initialName ?? "", Dock = DockStyle.Top,
                BackColor = Color.FromArgb(26, 18, 0), ForeColor = Color.FromArgb(255, 248, 224),
                BorderStyle = BorderStyle.FixedSingle, ImeMode = ImeMode.Hiragana
            };

            _lblResult = new Label
            {
                Dock = DockStyle.Top, AutoSize = false, Height = 28, AutoEllipsis = true,
                Padding = new Padding(0, 6, 0, 0)
            };

            Button bOk = new Button
            {
                Text = "OK", DialogResult = DialogResult.OK, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(88, 30),
                Margin = new Padding(4, 0, 4, 0),
                BackColor = Color.FromArgb(30, 100, 50), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Meiryo UI", 9, FontStyle.Bold)
            };
            bOk.FlatAppearance.BorderColor = Color.FromArgb(20, 70, 35);
            Button bCancel = new Button
            {
                Text = "キャンセル", DialogResult = DialogResult.Cancel, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(88, 30),
                Margin = new Padding(4, 0, 4, 0),
                BackColor = Color.FromArgb(58, 44, 0), ForeColor = Color.FromArgb(255, 248, 224),
                FlatStyle = FlatStyle.Flat
            };
            bCancel.FlatAppearance.BorderColor = Color.FromArgb(90, 68, 0);
            FlowLayoutPanel flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 8, 0, 8), WrapContents = false
            };
            flow.Controls.Add(bCancel);
            flow.Controls.Add(bOk);

            // Dockは後から足したものほど外側に付く。上に並べたいものほど後に足す
            Controls.Add(_lblResult);
            Controls.Add(_txt);
            Controls.Add(lblName);
            Controls.Add(_rdoSibling);
            Controls.Add(_rdoChild);
            Controls.Add(lblPlace);
            // flow is added last, so it takes the bottom strip before the top-docked controls
            // stack downward.
            Controls.Add(flow);

            // Each of the three inputs refreshes the preview; the call after them fills it for the
            // initial values.
            _rdoChild.CheckedChanged += delegate { UpdateResult(); };
            _rdoSibling.CheckedChanged += delegate { UpdateResult(); };
            _txt.TextChanged += delegate { UpdateResult(); };
            UpdateResult();

            AcceptButton = bOk;
            CancelButton = bCancel;

            UiScaler.ApplyCurrent(this);
            UiScaler.FitToScreen(this);
            // Focus waits for Shown so the window is visible, and the prefilled name is selected
            // so typing replaces it.
            Shown += delegate { _txt.Focus(); _txt.SelectAll(); };
        }

        private void UpdateResult()
        {
            string r = ResultRelative;
            _lblResult.Text = r == null ? "名前を入れてください" : "→ " + DisplayName(r) + " を作ります";
        }

        /// <summary>
        /// Path.GetDirectoryName gives empty for a one-part name such as a, and null for a root;
        /// both mean the base folder.
        /// </summary>
        private static string ParentOf(string rel)
        {
            if (string.IsNullOrEmpty(rel)) return "";
            return Path.GetDirectoryName(rel) ?? "";
        }

        /// <summary>
        /// The base folder shows as (基準) in the radio labels and in the preview.
        /// </summary>
        private static string DisplayName(string rel)
        {
            return string.IsNullOrEmpty(rel) ? "(基準)" : rel;
        }
    }
}
