/*
 * Places and sizes the folder-browser dialog by finding its native window after it opens.
 * ShowDialog records the visible #32770 windows on this thread, then a timer polls every 10 ms for
 * a new one. Once it is found, Place moves it inside the owner's monitor work area, and the timer
 * slows to 100 ms to track its size. When the dialog returns, a changed size is converted to
 * 96-DPI units by SaveSize and stored in AppSettings for the next call. ScaleAt supplies the DPI
 * factor in both directions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace RallaDor
{
    /// <summary>フォルダ選択ダイアログを、owner のモニターの作業領域に収まるよう置く。
    /// 大きさは、最後に使われたものを覚えておいて次に使う。</summary>
    public static class FolderDialogPlacer
    {
        private const int FindTickMs = 10;      // 表示 → 見つけて動かすまでの間隔
        private const int WatchTickMs = 100;    // 見つけた後、大きさを測り直す間隔
        private const int TimeoutMs = 3000;     // 見つからないときの打ち切り
        /// <summary>
        /// SetWindowPos flags so the move neither changes the z-order nor activates the dialog.
        /// </summary>
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumThreadWindows(uint threadId, EnumWindowsProc callback, IntPtr lParam);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder name, int maxCount);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after,
            int x, int y, int cx, int cy, uint flags);

        /// <summary>フォルダ選択ダイアログを開き、現れしだい位置と大きさを入れる。
        /// 閉じたとき大きさが変わっていれば、それを覚える。</summary>
        public static DialogResult ShowDialog(FolderBrowserDialog dlg, Form owner)
        {
            // Dialogs already visible before opening are excluded, so only a window that appears
            // afterwards is taken as this one.
            var before = new HashSet<IntPtr>(FindDialogs());
            IntPtr found = IntPtr.Zero;
            Rectangle placed = Rectangle.Empty;
            Rectangle last = Rectangle.Empty;
            int elapsed = 0;

            // A WinForms Timer ticks on this UI thread through the message loop that the modal
            // ShowDialog runs, so the handler works while that call blocks.
            var timer = new Timer { Interval = FindTickMs };
            timer.Tick += delegate
            {
                if (found == IntPtr.Zero)
                {
                    // elapsed counts nominal ticks, not real time; 300 ticks of 10 ms reach the
                    // 3000 ms limit.
                    elapsed += FindTickMs;
                    // The first new dialog is taken and any further ones are ignored.
                    foreach (IntPtr h in FindDialogs())
                    {
                        if (before.Contains(h)) continue;       // 前からあった別のダイアログ
                        found = h;
                        placed = Place(h, owner);
                        last = placed;
                        timer.Interval = WatchTickMs;
                        return;
                    }
                    if (elapsed >= TimeoutMs) timer.Stop();     // 見つからなければ普通に開く
                    return;
                }

                if (!IsWindowVisible(found)) return;            // 閉じる動きなど。覚えた大きさは触らない
                RECT rc;
                // last keeps the latest rectangle seen while visible, which becomes the size
                // compared on close.
                if (GetWindowRect(found, out rc))
                    last = Rectangle.FromLTRB(rc.Left, rc.Top, rc.Right, rc.Bottom);
            };
            timer.Start();
            try
            {
                return dlg.ShowDialog(owner);
            }
            finally
            {
                // Stopping first ensures no tick changes last during the size check below.
                timer.Stop();
                timer.Dispose();

                // 置けていて、しかも大きさが変わっていたときだけ記録する
                if (placed != Rectangle.Empty && last.Size != placed.Size) SaveSize(last);
            }
        }

        /// <summary>自スレッドのウィンドウのうち、表示中の #32770 を列挙する。</summary>
        private static List<IntPtr> FindDialogs()
        {
            var list = new List<IntPtr>();
            var sb = new StringBuilder(32);
            // The delegate is called for each top-level window of the current thread; returning
            // true keeps the enumeration going.
            EnumThreadWindows(GetCurrentThreadId(), delegate(IntPtr h, IntPtr l)
            {
                if (!IsWindowVisible(h)) return true;
                sb.Length = 0;
                // The builder is cleared for each window; a class name longer than its capacity is
                // cut off and cannot equal "#32770".
                GetClassName(h, sb, sb.Capacity);
                if (sb.ToString() == "#32770") list.Add(h);
                return true;
            }, IntPtr.Zero);
            return list;
        }

        /// <summary>覚えた大きさがあればそれを使い、owner が乗っているモニターの
        /// 作業領域に収まるよう置いて、置いた矩形を返す。</summary>
        private static Rectangle Place(IntPtr h, Form owner)
        {
            // Empty means nothing was placed, and ShowDialog then saves no size.
            if (owner == null || !owner.IsHandleCreated) return Rectangle.Empty;
            RECT rc;
            if (!GetWindowRect(h, out rc)) return Rectangle.Empty;

            Rectangle work = Screen.FromHandle(owner.Handle).WorkingArea;
            int width = rc.Right - rc.Left;
            int height = rc.Bottom - rc.Top;

            // A stored size is in 96-DPI units and is scaled to this monitor, e.g. 600x400 at
            // scale 1.5 becomes 900x600; with none stored, the dialog keeps its own size.
            Size want = AppSettings.FolderDialogSize;
            if (want.Width > 0 && want.Height > 0)
            {
                float scale = ScaleAt(work);
                width = (int)Math.Round(want.Width * scale);
                height = (int)Math.Round(want.Height * scale);
            }
            // Clamping the size first lets the position clamps below always fit it.
            width = Math.Min(width, work.Width);
            height = Math.Min(height, work.Height);

            // The top follows the owner's top edge and the left keeps the dialog's own; each is
            // pushed back inside the work area.
            int top = owner.Top;
            if (top + height > work.Bottom) top = work.Bottom - height;
            if (top < work.Top) top = work.Top;

            int left = rc.Left;
            if (left + width > work.Right) left = work.Right - width;
            if (left < work.Left) left = work.Left;

            SetWindowPos(h, IntPtr.Zero, left, top, width, height, SWP_NOZORDER | SWP_NOACTIVATE);
            return new Rectangle(left, top, width, height);
        }

        /// <summary>大きさを記録する。このDPIで測った大きさを96DPI相当に戻して覚える。</summary>
        private static void SaveSize(Rectangle rect)
        {
            if (rect.Width <= 0 || rect.Height <= 0) return;
            // Uses the DPI of the monitor the dialog ended on, so 900x600 at 1.5 is stored as
            // 600x400.
            float scale = ScaleAt(Screen.FromRectangle(rect).WorkingArea);
            AppSettings.FolderDialogSize = new Size(
                (int)Math.Round(rect.Width / scale), (int)Math.Round(rect.Height / scale));
            AppSettings.Save();
        }

        /// <summary>その位置のモニターのDPIを、ダイアログ配置用の倍率（1.0 = 96DPI）に直す。
        /// DPIが取れなければ 1.0。</summary>
        private static float ScaleAt(Rectangle work)
        {
            // The DPI is sampled at the centre of the work area.
            uint dpi = UiScaler.DpiAt(new Point(work.Left + work.Width / 2, work.Top + work.Height / 2));
            return dpi == 0 ? 1f : dpi / 96f;
        }
    }
}
