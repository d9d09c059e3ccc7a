/*
 * Two borderless popup pickers that open next to an anchor control: a color picker with a fixed
 * 32-color palette and a saved row of recorded colors, and a searchable string list picker. Each
 * static Pick builds the form, scales and lays it out, places it below the anchor (or above it,
 * kept inside the screen's working area), shows it modelessly and pumps messages until it closes.
 * A choice sets the picked value and _accepted before Close; Escape or losing focus closes without
 * _accepted, which Pick reports as null. Recorded colors live in AppSettings.CustomColors as hex
 * strings; every change saves the list and rebuilds the slots.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RallaDor
{
    /// <summary>お絵描きソフト風のパターンカラーピッカー（色見本クリックで選択／「その他の色...」で標準ダイアログ）。
    /// </summary>
    public class ColorPickerPopup : Form
    {
        /// <summary>
        /// Starts as the current color, but Pick returns it only when _accepted is true.
        /// </summary>
        public Color Picked { get; private set; }
        private Color _current;
        /// <summary>
        /// True while the standard ColorDialog is open, so the Deactivate caused by that dialog
        /// taking focus does not close the popup.
        /// </summary>
        private bool _inColorDialog;
        /// <summary>
        /// Set while a context menu or a drag is active, for the same reason as _inColorDialog; it
        /// is cleared later through BeginInvoke.
        /// </summary>
        private bool _suppressClose;
        /// <summary>
        /// Set only by a swatch click or by OK in the dialog, so closing by Escape or clicking
        /// elsewhere counts as a cancel.
        /// </summary>
        private bool _accepted;
        // 32パターン（8列×4行）。
        public static readonly Color[] Palette = new Color[]
        {
            C("#ffffff"), C("#f0f0f0"), C("#cccccc"), C("#999999"), C("#555555"), C("#222222"), C("#000000"), C("#ff0000"),
            C("#ff6600"), C("#ffaa00"), C("#ffee00"), C("#88cc00"), C("#00aa44"), C("#0066cc"), C("#5500cc"), C("#cc0077"),
            C("#ffbbbb"), C("#ffddbb"), C("#ffeeaa"), C("#ddfcaa"), C("#bbffdd"), C("#bbddff"), C("#ddbbff"), C("#ffbbee"),
            C("#8b0000"), C("#cc4400"), C("#886600"), C("#336600"), C("#004488"), C("#330088"), C("#660044"), C("#444444")
        };
        /// <summary>
        /// Swatch edge in pixels before UI scaling; Columns gives the palette grid (32 + 7) / 8 = 4
        /// rows.
        /// </summary>
        private const int SwatchSize = 22;
        private const int Columns = 8;
        /// <summary>
        /// Holds the recorded-color slots; RebuildCustomRow empties and refills it after every list
        /// change.
        /// </summary>
        private TableLayoutPanel _customRow;

        /// <summary>記録色（カスタム色）を削除。</summary>
        private void RemoveCustomAt(int index)
        {
            // An out-of-range index is ignored. The rebuild is needed because each slot's handlers
            // capture their slot index when created.
            var list = AppSettings.CustomColors;
            if (index < 0 || index >= list.Count) return;
            list.RemoveAt(index);
            AppSettings.Save();
            RebuildCustomRow();
        }

        /// <summary>記録色をドラッグで並べ替え。from=元スロット、to=挿入先スロット（0..Count、Count=末尾追加）。</summary>
        private void MoveCustom(int from, int to)
        {
            // The item is removed before `to` is clamped, so the clamp uses the shorter list.
            // Example: [A,B,C], from 0 to 2 removes A giving [B,C], then inserts at 2 giving
            // [B,C,A]; from 2 to 0 gives [C,A,B].
            var list = AppSettings.CustomColors;
            if (from < 0 || from >= list.Count || from == to) return;
            var item = list[from];
            list.RemoveAt(from);
            if (to < 0) to = 0;
            if (to > list.Count) to = list.Count;
            list.Insert(to, item);
            AppSettings.Save();
            RebuildCustomRow();
        }

        /// <summary>
        /// Private: the popup is only created and shown through Pick.
        /// </summary>
        private ColorPickerPopup(Color current)
        {
            _current = current;
            Picked = current;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            // KeyPreview lets the form's KeyDown see Escape even when a child control has focus.
            KeyPreview = true;
            BackColor = Color.FromArgb(42, 30, 0);
            ForeColor = Color.FromArgb(255, 248, 224);
            Font = new Font("Meiryo UI", 8.5f);
            Padding = new Padding(6);

            // RowCount is a ceiling division of the palette size by Columns.
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = Columns,
                RowCount = (Palette.Length + Columns - 1) / Columns,
                Margin = new Padding(0)
            };
            for (int c = 0; c < grid.ColumnCount; c++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int r = 0; r < grid.RowCount; r++) grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Index i goes to column i % 8, row i / 8; for example i = 9 lands in column 1, row 1.
            for (int i = 0; i < Palette.Length; i++)
                grid.Controls.Add(MakeSwatch(Palette[i], current), i % Columns, i / Columns);

            // お絵描きソフト風の記録パレット（カスタム色・最大16＝2行×8）
            int customCols = AppSettings.CustomColorColumns;
            // Same ceiling division, using the slot count and column count from AppSettings.
            _customRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = customCols,
                RowCount = (AppSettings.CustomColorSlots + customCols - 1) / customCols,
                Margin = new Padding(0, 6, 0, 0)
            };
            for (int c = 0; c < _customRow.ColumnCount; c++) _customRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int r = 0; r < _customRow.RowCount; r++) _customRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Runs after the column and row styles exist, so the slots lay out into the finished
            // table.
            RebuildCustomRow();

            var note = new Label
            {
                Text = "選んだ色（右クリック→削除／ドラッグで移動）",
                Dock = DockStyle.Top,
                AutoSize = true,
                Margin = new Padding(0, 6, 0, 2),
                ForeColor = Color.FromArgb(200, 190, 160)
            };

            var custom = new Button
            {
                Text = "その他の色...",
                Dock = DockStyle.Top,
                Height = 32,
                Margin = new Padding(0, 6, 0, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(58, 44, 0),
                ForeColor = Color.FromArgb(255, 248, 224)
            };
            custom.FlatAppearance.BorderColor = Color.FromArgb(90, 68, 0);
            custom.Click += (s, e) => ShowColorDialog();

            // A single column stacking, in order: palette, "more colors" button, hint label,
            // recorded-color slots.
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 4,
                Margin = new Padding(0)
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int r = 0; r < panel.RowCount; r++) panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.Controls.Add(grid, 0, 0);
            panel.Controls.Add(custom, 0, 1);
            panel.Controls.Add(note, 0, 2);
            panel.Controls.Add(_customRow, 0, 3);
            Controls.Add(panel);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // Clicking outside the popup closes it as a cancel, unless the system dialog, a menu
            // or a drag is in progress.
            Deactivate += (s, e) => { if (!_inColorDialog && !_suppressClose) Close(); };
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        }

        /// <summary>記録色スロット（16個）を再構築。</summary>
        private void RebuildCustomRow()
        {
            _customRow.SuspendLayout();
            // The controls are copied to a list first because removing them changes the Controls
            // collection being enumerated.
            foreach (Control c in _customRow.Controls.Cast<Control>().ToList())
            {
                _customRow.Controls.Remove(c);
                c.ContextMenuStrip?.Dispose();   // 「削除」メニューを解放
                c.Dispose();
            }
            int customCols = AppSettings.CustomColorColumns;
            // Every slot index gets a swatch, filled or empty, so the grid keeps a fixed shape.
            for (int i = 0; i < AppSettings.CustomColorSlots; i++)
                _customRow.Controls.Add(MakeCustomSwatch(i), i % customCols, i / customCols);
            _customRow.ResumeLayout();
        }

        /// <summary>カスタムパレットのスロット。色がなければ白のプレースホルダ。色があればクリック＝選択・右クリック＝削除・ドラッグ＝移動。</summary>
        private Panel MakeCustomSwatch(int slot)
        {
            // Slots past the end of the list are empty; a stored hex string that fails to parse
            // also shows as white.
            int count = AppSettings.CustomColors.Count;
            bool empty = slot >= count;
            var color = empty ? Color.White : HexToColorOr(AppSettings.CustomColors[slot], Color.White);
            var sw = new Panel
            {
                Width = SwatchSize,
                Height = SwatchSize,
                BackColor = color,
                Margin = new Padding(2),
                Cursor = Cursors.Hand,
                BorderStyle = BorderStyle.FixedSingle,
                AllowDrop = !empty
            };
            // The highlight compares RGB only, so alpha differences are ignored.
            if (!empty && SameColor(color, _current))
            {
                sw.Padding = new Padding(2);
                sw.Paint += (s, e) =>
                {
                    var p = (Panel)s;
                    using (var pen = new Pen(Color.FromArgb(255, 200, 0), 2f))
                        e.Graphics.DrawRectangle(pen, 1, 1, p.ClientSize.Width - 3, p.ClientSize.Height - 3);
                };
            }
            // One ToolTip per swatch, disposed together with the panel when the row is rebuilt.
            var tip = new ToolTip();
            tip.SetToolTip(sw, empty ? "（空き）" : ColorToHex(color));
            sw.Disposed += (s, e) => tip.Dispose();
            // Shared by Click and MouseMove, so the Click that follows a drag does not pick the
            // color.
            bool dragged = false;
            sw.Click += (s, e) => { if (dragged) return; Picked = color; _accepted = true; Close(); };   // ドラッグ後のクリック抑止
            if (empty) return sw;   // 空きスロットは見本のみ

            var menu = new ContextMenuStrip();
            // The slot index is fixed at creation; this holds because any change to the list
            // rebuilds every swatch.
            menu.Items.Add("削除", null, (s, e) => this.BeginInvoke(new Action(() => RemoveCustomAt(slot))));   // メニューが閉じてから削除
            // The menu taking activation would otherwise trigger Deactivate and close the popup.
            menu.Opening += (s, e) => { _suppressClose = true; };
            // Clearing is deferred so a Deactivate raised while the menu is closing still sees the
            // flag set.
            menu.Closed += (s, e) => { this.BeginInvoke(new Action(() => { _suppressClose = false; })); };
            sw.ContextMenuStrip = menu;
            // ドラッグで記録色の並べ替え（ドラッグ中は Deactivate での閉じをガード）
            var down = Point.Empty;
            bool armed = false;
            // Remembers the press point and arms the drag; only the left button starts one.
            sw.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { down = e.Location; armed = true; dragged = false; } };
            sw.MouseUp += (s, e) => { armed = false; };
            sw.MouseMove += (s, e) =>
            {
                if (!armed || e.Button != MouseButtons.Left) return;
                // Movement under 4 pixels on both axes is still treated as a click.
                if (Math.Abs(e.X - down.X) < 4 && Math.Abs(e.Y - down.Y) < 4) return;
                armed = false; dragged = true;
                _suppressClose = true;
                // DoDragDrop blocks until the drop ends and carries the slot index as an int
                // payload.
                var result = sw.DoDragDrop(slot, DragDropEffects.Move);
                // ポップアップ外にドロップされたら削除
                bool droppedOutside = result == DragDropEffects.None && !ClientRectangle.Contains(PointToClient(Cursor.Position));
                // ドロップ後にポップアップがフォーカスを取り戻す
                Activate();
                // Deferred until after the drag's activation messages, so the flag reset and any
                // removal happen outside this handler.
                this.BeginInvoke(new Action(() =>
                {
                    _suppressClose = false;
                    if (droppedOutside) RemoveCustomAt(slot);
                }));
            };
            // Only int payloads, which come from other slots, are accepted; empty slots have
            // AllowDrop off and accept no drops.
            sw.DragOver += (s, e) => { e.Effect = e.Data.GetDataPresent(typeof(int)) ? DragDropEffects.Move : DragDropEffects.None; };
            sw.DragDrop += (s, e) =>
            {
                if (!e.Data.GetDataPresent(typeof(int))) return;
                // MoveCustom is posted because the rebuild disposes this very panel, which must
                // not happen inside its own DragDrop handler.
                int from = (int)e.Data.GetData(typeof(int));
                this.BeginInvoke(new Action(() => MoveCustom(from, slot)));
            };
            return sw;
        }

        /// <summary>
        /// Palette swatch: the current color gets the yellow frame, and a click picks the color and
        /// closes.
        /// </summary>
        private Panel MakeSwatch(Color color, Color current)
        {
            var sw = new Panel
            {
                Width = SwatchSize,
                Height = SwatchSize,
                BackColor = color,
                Margin = new Padding(2),
                Cursor = Cursors.Hand,
                BorderStyle = BorderStyle.FixedSingle
            };
            if (SameColor(color, current)) { sw.Padding = new Padding(2); sw.Paint += (s, e) => DrawSelection(s, e); }
            var tip = new ToolTip();
            tip.SetToolTip(sw, ColorToHex(color));
            sw.Disposed += (s, e) => tip.Dispose();
            sw.Click += (s, e) => { Picked = color; _accepted = true; Close(); };
            return sw;
        }

        private void DrawSelection(object sender, PaintEventArgs e)
        {
            var sw = (Panel)sender;
            // The rectangle is inset and shrunk by 3 so the 2-pixel stroke stays inside the client
            // area.
            using (var pen = new Pen(Color.FromArgb(255, 200, 0), 2f))
                e.Graphics.DrawRectangle(pen, 1, 1, sw.ClientSize.Width - 3, sw.ClientSize.Height - 3);
        }

        private void ShowColorDialog()
        {
            _inColorDialog = true;
            try
            {
                // FullOpen shows the custom-color editor section straight away.
                using (var dlg = new ColorDialog { Color = _current, FullOpen = true })
                {
                    // ColorDialog stores custom colors as ints with red in the low byte; #FF8000
                    // becomes 0xFF | 0x80 << 8 = 0x80FF.
                    dlg.CustomColors = AppSettings.CustomColors.Select(h => { var col = HexToColorOr(h, Color.White); return col.R | (col.G << 8) | (col.B << 16); }).ToArray();
                    // On cancel the popup stays open; finally still clears the flag.
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    Picked = dlg.Color;
                    _accepted = true;
                    // The new color is recorded and saved before Close, so the next popup shows
                    // it.
                    AppSettings.AddCustomColor(dlg.Color);
                    AppSettings.Save();
                    Close();
                }
            }
            finally
            {
                _inColorDialog = false;
            }
        }

        /// <summary>
        /// A leading '#' is optional; a wrong length or non-hex digits (FormatException from
        /// Convert) return def, and alpha is always 255.
        /// </summary>
        private static Color HexToColorOr(string hex, Color def)
        {
            if (string.IsNullOrEmpty(hex)) return def;
            hex = hex.TrimStart('#');
            if (hex.Length != 6) return def;
            try
            {
                return Color.FromArgb(
                    Convert.ToInt32(hex.Substring(0, 2), 16),
                    Convert.ToInt32(hex.Substring(2, 2), 16),
                    Convert.ToInt32(hex.Substring(4, 2), 16));
            }
            catch { return def; }
        }

        public static Color? Pick(Control anchor, Color current)
        {
            // The using disposes the form after the loop below ends, once the result has been
            // read.
            using (var form = new ColorPickerPopup(current))
            {
                // UIスケール設定を適用
                UiScaler.ApplyCurrent(form);
                // Creating the handle and laying out first makes PreferredSize reflect the scaled
                // layout before the popup is placed.
                form.CreateControl();
                form.PerformLayout();
                var size = form.PreferredSize;
                // Default spot: 2 pixels below the anchor's bottom-left corner.
                var pt = anchor.PointToScreen(new Point(0, anchor.Height + 2));
                var screen = System.Windows.Forms.Screen.FromControl(anchor).WorkingArea;
                // Shift left when the right edge overflows; move above the anchor when the bottom
                // overflows.
                if (pt.X + size.Width > screen.Right) pt.X = screen.Right - size.Width;
                if (pt.Y + size.Height > screen.Bottom)
                {
                    var anchorTopLeft = anchor.PointToScreen(Point.Empty);
                    pt.Y = anchorTopLeft.Y - size.Height - 2;
                }
                // Checked last, so when the popup is larger than the screen its left and top edges
                // stay visible.
                if (pt.X < screen.Left) pt.X = screen.Left;
                if (pt.Y < screen.Top) pt.Y = screen.Top;
                form.Location = pt;

                // 呼び出し元を止めず、閉じるまでメッセージループだけ回す。
                bool closed = false;
                form.FormClosed += (s, e) => closed = true;
                // Owned by the anchor's form. The loop keeps the call from returning until
                // FormClosed fires, while DoEvents keeps the UI responding.
                form.Show(anchor.FindForm());
                while (!closed) System.Windows.Forms.Application.DoEvents();
                // Null means cancelled; any accepted choice returns a color.
                return form._accepted ? form.Picked : (Color?)null;
            }
        }

        /// <summary>
        /// RGB only; alpha is not compared.
        /// </summary>
        private static bool SameColor(Color a, Color b) => a.R == b.R && a.G == b.G && a.B == b.B;
        /// <summary>
        /// Uppercase "#RRGGBB", used for the tooltips.
        /// </summary>
        private static string ColorToHex(Color c) => string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
        /// <summary>
        /// Skips the first character and reads three hex pairs; it serves only the palette
        /// initializer, whose entries all follow "#RRGGBB".
        /// </summary>
        private static Color C(string hex) => Color.FromArgb(
            Convert.ToInt32(hex.Substring(1, 2), 16),
            Convert.ToInt32(hex.Substring(3, 2), 16),
            Convert.ToInt32(hex.Substring(5, 2), 16));
    }

    /// <summary>検索付きドロップダウンピッカー。
    /// 上段の検索欄に入力した文字でリストを絞り込む。クリックまたはEnterで選択、EscapeやPopup外クリックで破棄。</summary>
    public class TagPickerPopup : Form
    {
        /// <summary>
        /// Snapshot of every item; Filter always searches this, never the list box contents.
        /// </summary>
        private readonly string[] _allItems;
        /// <summary>
        /// Holds current until Accept; Pick returns it only when _accepted is true.
        /// </summary>
        private string _picked;
        private bool _accepted;
        private readonly TextBox _txtSearch;
        private readonly ListBox _lstItems;

        /// <param name="current">現在選択中の名前。</param>
        private TagPickerPopup(IEnumerable<string> items, string current, int width)
        {
            // A null sequence becomes an empty list, so Filter and Accept never see null.
            _allItems = items != null ? items.ToArray() : new string[0];
            _picked = current;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            KeyPreview = true;
            BackColor = Color.FromArgb(42, 30, 0);
            ForeColor = Color.FromArgb(255, 248, 224);
            Font = new Font("Meiryo UI", 8.5f);
            Padding = new Padding(4);

            // The search box and the list share the width chosen by Pick, which is at least 160.
            _txtSearch = new TextBox
            {
                Dock = DockStyle.Top,
                Width = width,
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Color.FromArgb(255, 248, 224),
                BorderStyle = BorderStyle.FixedSingle,
                ImeMode = ImeMode.Hiragana
            };
            _txtSearch.TextChanged += (s, e) => Filter();
            // Down moves focus into the list on its first item; Enter accepts the current
            // selection, which Filter has already set to the top match.
            _txtSearch.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Down && _lstItems.Items.Count > 0)
                {
                    _lstItems.Focus();
                    _lstItems.SelectedIndex = 0;
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.Return)
                {
                    Accept();
                    e.Handled = true;
                }
            };

            _lstItems = new ListBox
            {
                Dock = DockStyle.Top,
                Width = width,
                Height = 160,
                IntegralHeight = false,
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Color.FromArgb(255, 248, 224),
                BorderStyle = BorderStyle.FixedSingle
            };
            // A click accepts whatever item is selected after the click.
            _lstItems.Click += (s, e) => Accept();
            _lstItems.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) Accept();
            };

            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0)
            };
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.Controls.Add(_txtSearch, 0, 0);
            panel.Controls.Add(_lstItems, 0, 1);
            Controls.Add(panel);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // Unlike the color popup, nothing suppresses this, so any loss of focus cancels.
            Deactivate += (s, e) => Close();
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            // With an empty query this fills the list with every item.
            Filter();
            // Focus is set after Shown, once the form is visible and can take focus.
            Shown += (s, e) => _txtSearch.Focus();
        }

        private void Filter()
        {
            // Matching is a trimmed, case-insensitive ordinal substring test; " ab " matches "Tab"
            // and "ABC".
            var q = _txtSearch.Text.Trim();
            var items = string.IsNullOrEmpty(q)
                ? _allItems
                : _allItems.Where(n => n.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            _lstItems.Items.Clear();
            foreach (var n in items) _lstItems.Items.Add(n);
            // Selecting the first match lets Enter in the search box pick it straight away.
            if (_lstItems.Items.Count > 0) _lstItems.SelectedIndex = 0;
        }

        private void Accept()
        {
            // With no selection (for example an empty filtered list) nothing happens and the popup
            // stays open.
            if (!(_lstItems.SelectedItem is string name)) return;
            _picked = name;
            _accepted = true;
            Close();
        }

        /// <summary>選択結果。キャンセル時はnull。</summary>
        public static string Pick(Control anchor, IEnumerable<string> items, string current)
        {
            // At least as wide as the anchor, and never narrower than 160 pixels.
            var width = Math.Max(anchor.Width, 160);
            using (var form = new TagPickerPopup(items, current, width))
            {
                UiScaler.ApplyCurrent(form);
                form.CreateControl();
                form.PerformLayout();
                var size = form.PreferredSize;
                // Placed just like the color popup: below the anchor, shifted or flipped to stay
                // on the working area.
                var pt = anchor.PointToScreen(new Point(0, anchor.Height + 2));
                var screen = Screen.FromControl(anchor).WorkingArea;
                if (pt.X + size.Width > screen.Right) pt.X = screen.Right - size.Width;
                if (pt.Y + size.Height > screen.Bottom)
                {
                    var anchorTopLeft = anchor.PointToScreen(Point.Empty);
                    pt.Y = anchorTopLeft.Y - size.Height - 2;
                }
                if (pt.X < screen.Left) pt.X = screen.Left;
                if (pt.Y < screen.Top) pt.Y = screen.Top;
                form.Location = pt;

                // モードレスで表示し、閉じるまでメッセージループを回す
                bool closed = false;
                form.FormClosed += (s, e) => closed = true;
                // Shown modelessly; the loop below blocks the caller until FormClosed fires.
                form.Show(anchor.FindForm());
                while (!closed) System.Windows.Forms.Application.DoEvents();
                // Null when closed by Escape or by losing focus.
                return form._accepted ? form._picked : null;
            }
        }
    }
}
