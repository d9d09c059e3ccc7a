/*
 * Scales whole forms to a display factor: the monitor DPI over 96 (when following DPI is enabled),
 * times the user's percentage. Apply enlarges fonts that controls hold themselves and fixed tab
 * item sizes, then sizes and positions through Control.Scale. CurrentScale is kept so that dialogs
 * opened later can be scaled with ApplyCurrent. FitToScreen and WithoutRedraw keep the result on
 * screen and hide the layout while it is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RallaDor
{
    /// <summary>
    /// 表示倍率（モニタのDPI × さらに拡大）に合わせてフォーム全体を拡大する。
    /// DPI は画面の Graphics から取り、取れなければ 96 とする。
    /// </summary>
    public static class UiScaler
    {
        /// <summary>後から開くダイアログに使う今の倍率（保存はしない）。</summary>
        public static float CurrentScale { get; private set; } = 1f;

        public static void SetCurrentScale(float scale) { CurrentScale = scale; }

        public static uint DpiAt(Point screenPt) => DpiOfWindow(IntPtr.Zero);

        public static uint DpiOfWindow(IntPtr hwnd)
        {
            try
            {
                using (var g = Graphics.FromHwnd(hwnd))
                    return g.DpiX > 0 ? (uint)Math.Round(g.DpiX) : 96u;
            }
            catch (Exception) { return 96u; }
        }

        public static float ScaleForDpi(uint dpi)
        {
            if (dpi == 0) dpi = 96;
            // For example, 144 DPI with following on and 125 percent gives 1.5 × 125 / 100 =
            // 1.875. With following off it gives 1.25.
            return (AppSettings.UiFollowDpi ? dpi / 96f : 1f) * AppSettings.UiScalePercent / 100f;
        }

        public static float ScaleFor(Point screenPt) => ScaleForDpi(DpiAt(screenPt));

        public static void ApplyCurrent(Control c) { Apply(c, CurrentScale); }

        /// <summary>フォントと大きさ・位置を factor 倍にする（factor は今の大きさに対する倍率）。</summary>
        public static void Apply(Control root, float factor)
        {
            // Factors within 0.01 of 1 and non-positive factors change nothing.
            if (root == null || factor <= 0f || Math.Abs(factor - 1f) < 0.01f) return;
            // 親から受け継いだフォントは親と一緒に変わるので、自分で持つものだけ拡大する
            var own = new List<Control>();
            var tabs = new List<TabControl>();
            Collect(root, own, tabs);
            foreach (var c in own)
                c.Font = new Font(c.Font.FontFamily, c.Font.Size * factor, c.Font.Style, c.Font.Unit);
            foreach (var t in tabs)
                if (t.SizeMode == TabSizeMode.Fixed)
                    t.ItemSize = new Size((int)Math.Round(t.ItemSize.Width * factor), (int)Math.Round(t.ItemSize.Height * factor));
            root.Scale(new SizeF(factor, factor));
        }

        static void Collect(Control c, List<Control> own, List<TabControl> tabs)
        {
            // Compares object identity: a control holding the very Font object of its parent is
            // treated as inheriting it. A control with no parent always counts as having its own
            // font.
            if (c.Parent == null || !ReferenceEquals(c.Font, c.Parent.Font)) own.Add(c);
            if (c is TabControl t) tabs.Add(t);
            foreach (Control child in c.Controls) Collect(child, own, tabs);
        }

        /// <summary>フォームを、今いる画面の作業領域に収める。</summary>
        public static void FitToScreen(Form f)
        {
            Rectangle wa = Screen.FromControl(f).WorkingArea;
            // The size is clamped to the working area but never below MinimumSize, so a form whose
            // minimum exceeds the area stays larger than it.
            int w = Math.Max(f.MinimumSize.Width, Math.Min(f.Width, wa.Width));
            int h = Math.Max(f.MinimumSize.Height, Math.Min(f.Height, wa.Height));
            // The form is moved left or up until its right and bottom edges fit, but never past
            // the area's left or top edge. For example, with an area 0–1920 wide, width 800 and
            // Left 1500, x becomes 1120.
            int x = Math.Max(wa.Left, Math.Min(f.Left, wa.Right - w));
            int y = Math.Max(wa.Top, Math.Min(f.Top, wa.Bottom - h));
            f.SetBounds(x, y, w, h);
        }

        /// <summary>作り替えの途中を見せず、終わってから一度だけ描き直す。</summary>
        public static void WithoutRedraw(Control target, Action action)
        {
            if (target == null) { action(); return; }
            target.SuspendLayout();
            try { action(); }
            finally
            {
                // Runs even when action throws: layout resumes, the whole tree is invalidated and
                // then painted at once.
                target.ResumeLayout(true);
                target.Invalidate(true);
                target.Update();
            }
        }
    }
}
