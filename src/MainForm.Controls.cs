/*
 * Builds WinForms controls that share one dark amber palette: small buttons, captions, value
 * labels, track bars, color swatch buttons and read-only combo boxes. It also holds static
 * constants, small item classes whose ToString supplies list text, and a Win32 RECT layout.
 * ThumbWheelFilter sees mouse-wheel messages at the application level while its owner form is
 * active. It hands the wheel to the image canvas when the cursor is over it, otherwise scrolls the
 * thumbnail panel when the cursor is there, and leaves every other message alone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;

namespace RallaDor
{
    public partial class MainForm : Form
    {
        // ============================================
        // ボタン作成
        // ============================================
        private Button MakeSmallBtn(string text)
        {
            // 幅はテキストに合わせて自動拡張する（MinimumSize で最低幅、左右パディングで余白確保）。
            return new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(72, 32),
                Padding = new Padding(8, 0, 8, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Color.FromArgb(255, 248, 224),
                Font = new Font("Meiryo UI", 8.5f),
                FlatAppearance = { BorderColor = Color.FromArgb(90, 68, 0) }
            };
        }

        // ============================================
        // ラベル作成
        // ============================================
        private Label MakeCaption(string text)
        {
            // No Font is set, so the caption uses its parent's font.
            return new Label
            {
                Text = text,
                AutoSize = true,
                ForeColor = Color.FromArgb(200, 168, 74),
                BackColor = Color.FromArgb(58, 44, 0)
            };
        }

        private Label MakeValLabel(string text)
        {
            // No BackColor is set, so the label takes its parent's background.
            return new Label
            {
                Text = text,
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 153, 0),
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        // ============================================
        // トラックバー作成
        // ============================================
        private TrackBar MakeTrackBar(int min, int max, int val)
        {
            // Value is set after Minimum and Maximum so it is checked against the new range, and a
            // val outside min..max throws. TickFrequency gives about ten ticks with a floor of
            // one: 0..100 gives 10, while 0..5 gives 0, which becomes 1.
            return new TrackBar
            {
                AutoSize = false,
                Width = 200,
                Height = 30,
                Minimum = min,
                Maximum = max,
                Value = val,
                TickFrequency = Math.Max(1, (max - min) / 10),
                BackColor = Color.FromArgb(42, 30, 0)
            };
        }

        // ============================================
        // カラーボタン
        // ============================================
        // 文字色は黒/白の判定で見やすくする。
        private Button MakeColorBtn(Color color)
        {
            // The button shows the color's hex text from ColorToHex and fills with the color
            // itself, so its width follows the length of that text.
            return new Button
            {
                // 候補色の名称に合わせて幅を自動拡張する（MinimumSize で最低幅）。
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(120, 30),
                Padding = new Padding(6, 2, 6, 2),
                BackColor = color,
                FlatStyle = FlatStyle.Flat,
                Text = ColorToHex(color),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = IsLight(color) ? Color.Black : Color.White,
                Font = new Font("Meiryo UI", 8.0f),
                FlatAppearance = { BorderColor = Color.FromArgb(90, 68, 0) }
            };
        }

        // ============================================
        // コンボボックス
        // ============================================
        private ComboBox MakeCombo(string[] items)
        {
            // DropDownList stops typed text, so only listed items can be chosen.
            ComboBox cb = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Color.FromArgb(255, 248, 224)
            };
            cb.Items.AddRange(items);
            // The first item is selected when any exist; an empty array leaves SelectedIndex at
            // -1.
            if (cb.Items.Count > 0) cb.SelectedIndex = 0;
            return cb;
        }

        /// <summary>
        /// Extensions are lowercase and include the leading dot.
        /// </summary>
        private static readonly string[] SupportedExts = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp" };
        /// <summary>
        /// Matches an underscore and digits at the very end: "photo_012" matches "_012", but
        /// "photo_a1" and "photo_12x" do not.
        /// </summary>
        private static readonly Regex SeqSuffixPattern =
            new Regex(@"_\d+$", RegexOptions.Compiled);
        private static readonly Color SaveBtnColor      = Color.FromArgb(30, 100, 50);
        private static readonly Color SaveStateBtnColor   = Color.FromArgb(50, 40, 0);
        private static readonly Color ClearBtnColor       = Color.FromArgb(140, 40, 40);
        /// <summary>
        /// One Random instance is shared by every MainForm.
        /// </summary>
        private static readonly Random _seedSource = new Random();
        private static readonly Color StatusInfoColor  = Color.FromArgb(160, 140, 80);
        private static readonly Color StatusWarnColor  = Color.FromArgb(255, 140, 60);
        private static readonly Color StatusErrorColor = Color.FromArgb(255, 90, 80);

        /// <summary>
        /// ToString returns Display, so a ComboBox shows Display while Tag keeps the underlying
        /// value.
        /// </summary>
        private class TagFilterItem { public string Tag; public string Display; public override string ToString() { return Display; } }

        // 資材タグ管理ダイアログ
        private class TagItem   { public string Name; public string Label; public override string ToString() { return Label; } }
        /// <summary>
        /// ToString returns Text, so list controls show the word itself.
        /// </summary>
        private class WordItem  { public string Text; public override string ToString() { return Text; } }
        private enum TagSortMode { Name, Count, Manual }
        private enum TagTarget { Material, SerifTag, SerifCategory }

        // ── セリフ カテゴリ ドロップダウン項目 ──
        private class SerifCategoryItem { public string Category; public string Display; public override string ToString() { return Display; } }

        // ── セリフ 属性絞り込みドロップダウン項目 ──
        private class SerifTagFilterItem { public string Tag; public string Display; public override string ToString() { return Display; } }

        private enum StatusKind { Info, Warn, Error }

        /// <summary>
        /// Fields follow the Win32 RECT order, and the default sequential struct layout lets it be
        /// marshaled as that type.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        // ============================================
        // ホイール + ドラッグ フィルター
        // ============================================
        private sealed class ThumbWheelFilter : IMessageFilter
        {
            /// <summary>
            /// Win32 WM_MOUSEWHEEL message id.
            /// </summary>
            private const int WM_MOUSEWHEEL = 0x020A;
            private readonly FlowLayoutPanel _panel;
            private readonly ImageCanvas     _canvas;
            private readonly Form            _owner;

            public ThumbWheelFilter(FlowLayoutPanel panel, ImageCanvas canvas, Form owner)
            {
                _panel  = panel;
                _canvas = canvas;
                _owner  = owner;
            }

            /// <summary>
            /// Returning true consumes the message, so the control under the cursor does not also
            /// handle the wheel; false lets normal dispatch go on.
            /// </summary>
            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg != WM_MOUSEWHEEL) return false;
                // Wheel input is ignored while another form, such as a dialog, is active.
                if (Form.ActiveForm != _owner) return false;

                // HiWordをshortにキャスト（負値が正しく扱えるように）
                int wheelDelta = (short)(((long)m.WParam >> 16) & 0xFFFF);

                // ① キャンバス上
                Point cursorOnCanvas = _canvas.PointToClient(Control.MousePosition);
                // The canvas is checked first, so it takes the wheel whenever the cursor is over
                // it, even if the panel's area would also contain the point.
                if (_canvas.ClientRectangle.Contains(cursorOnCanvas))
                {
                    // A MouseEventArgs is built in canvas client coordinates carrying the raw
                    // signed delta.
                    MouseEventArgs e = new MouseEventArgs(MouseButtons.None, 0, cursorOnCanvas.X, cursorOnCanvas.Y, wheelDelta);
                    _canvas.HandleMouseWheel(e);
                    return true;
                }

                // ② サムネイル列
                Point cursorOnThumb = _panel.PointToClient(Control.MousePosition);
                // The cursor is over neither control, so the message passes on unchanged.
                if (!_panel.ClientRectangle.Contains(cursorOnThumb)) return false;

                int lines       = SystemInformation.MouseWheelScrollLines;
                // Each 120 delta notch moves lines times 20 pixels, against the wheel direction:
                // delta 120 with 3 lines gives -60, and -240 gives +120. Integer division makes
                // any delta below 120 in size scroll nothing.
                int scrollDelta = -(wheelDelta / 120) * lines * 20;

                int minV = _panel.VerticalScroll.Minimum;
                int maxV = _panel.VerticalScroll.Maximum;
                // Clamped to the scroll bar's Minimum..Maximum, since assigning Value outside that
                // range throws.
                int newVal = Math.Max(minV, Math.Min(maxV, _panel.VerticalScroll.Value + scrollDelta));
                _panel.VerticalScroll.Value = newVal;
                // Makes the panel lay out its children again after the scroll position changes.
                _panel.PerformLayout();
                return true;
            }
        }
    }
}
