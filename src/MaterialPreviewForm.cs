/*
 * Shows an image file in a modal window sized to the image but limited to part of the screen, and
 * closes it on a click or key press. Show owns the loaded image and disposes it after the window
 * closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RallaDor
{
    /// <summary>
    /// 素材画像を別ウィンドウで大きく確認するためのフォーム。
    /// 背景は白。クリックかキー入力で閉じる。
    /// </summary>
    public class MaterialPreviewForm : Form
    {
        private MaterialPreviewForm(Image img, string title)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            // KeyPreview lets KeyDown reach the form even when a child control has focus.
            KeyPreview = true;

            // 画像サイズに合わせる。ただしモニタ作業領域の幅 7割・高さ 8割を上限にする。
            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            int maxW = (int)(wa.Width * 0.7);
            int maxH = (int)(wa.Height * 0.8);
            // The scale is capped at 1.0, so small images are never enlarged. For example, a
            // 2000x1000 image in a 1920x1080 work area gives maxW 1344 and maxH 864, a scale of
            // 0.672, and a 1344x672 client area.
            double scale = Math.Min(1.0,
                Math.Min((double)maxW / img.Width, (double)maxH / img.Height));
            // Math.Max keeps each side at least 1 pixel.
            int cw = Math.Max(1, (int)(img.Width * scale));
            int ch = Math.Max(1, (int)(img.Height * scale));
            ClientSize = new Size(cw, ch);

            PictureBox pb = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = img,
                BackColor = Color.White,
                Cursor = Cursors.Hand
            };
            // クリック / キー入力で閉じる（PictureBox 上のクリックはフォーム側が拾えない
            // ため、PictureBox にも同じハンドラを登録する）。
            pb.Click += (s, e) => Close();
            Controls.Add(pb);
            Click += (s, e) => Close();
            KeyDown += (s, e) => Close();
        }

        /// <summary> 指定ファイルを別ウィンドウで開く（開けなければ何もしない）。</summary>
        public static void Show(Control owner, string imagePath)
        {
            Image img;
            try
            {
                img = Image.FromFile(imagePath);
            }
            catch (Exception)
            {
                // Any load failure ends quietly with no window shown.
                return;
            }
            try
            {
                using (MaterialPreviewForm f = new MaterialPreviewForm(img, Path.GetFileNameWithoutExtension(imagePath)))
                {
                    UiScaler.ApplyCurrent(f);
                    UiScaler.FitToScreen(f); // 拡大表示でプレビュー窓がモニタ外へはみ出さないようにする
                    f.ShowDialog(owner.FindForm());
                }
            }
            finally
            {
                // The image is disposed after the dialog closes, even when showing it throws.
                img.Dispose();
            }
        }
    }
}
