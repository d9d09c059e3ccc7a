/*
 * Reads the text in an image with the Windows OCR engine and returns only the text, never
 * positions. IsAvailable creates one engine from the user profile languages on first use and
 * remembers both the engine and the fact that the check happened. RecognizeAsync relies on that to
 * get the engine. It then pads the image with a white border into a temporary PNG, decodes it
 * through the WinRT storage and imaging APIs and runs recognition. Finally it removes spaces and
 * deletes the temporary files, and any failure gives an empty string.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;

namespace RallaDor
{
    /// <summary>
    /// OCR（画像内の文字を読み取る機能）を行うクラス。
    /// 位置情報は返さず、読み取った文字だけを返す。
    ///
    /// 使うのは Windows の OCR 機能。外部ソフトをインストールする必要はない。
    /// OCR が使えない環境では空文字を返す。
    /// </summary>
    public static class OcrHelper
    {
        /// <summary>
        /// Null when no profile language is supported or creation threw; it is assigned only inside
        /// IsAvailable.
        /// </summary>
        private static OcrEngine _engine;
        /// <summary>
        /// Once true, a failed creation is not retried for the life of the process.
        /// </summary>
        private static bool _engineChecked;

        /// <summary>
        /// OCR機能が使えるかどうか。最初の1回だけ確かめて覚えておく。
        /// 覚えておくと2回目以降はすぐ返ってくる（毎回 Windows に聞き直さない）。
        /// </summary>
        public static bool IsAvailable
        {
            get
            {
                if (!_engineChecked)
                {
                    try { _engine = OcrEngine.TryCreateFromUserProfileLanguages(); }
                    catch (Exception) { _engine = null; }
                    _engineChecked = true;
                }
                return _engine != null;
            }
        }

        /// <summary>
        /// 画像から文字を読み取る。失敗しても例外を投げず空文字を返す
        /// （読めなくても、切り抜きの作成は続けられるほうがいいため）。
        ///
        /// 画像の周りに白い余白を足してから OCR にかける。削りすぎた切り抜き
        /// （吹き出しの文字が途中で切れているもの）でも、足りなかった分の余白を
        /// 補って読めるようにするため。元の画像は変えず、一時ファイルを使う。
        /// </summary>
        public static async Task<string> RecognizeAsync(string imagePath)
        {
            // This check also creates the engine that the recognition call below uses.
            if (!IsAvailable) return "";

            // 縦か横のどちらか長いほうの15%ぶん、たりない余白を足す（最低でも30ピクセル）
            string tempBase = Path.GetTempFileName();
            // GetTempFileName creates an empty file at tempBase, and the padded image goes to a
            // separate name with .png appended; the finally block deletes both.
            string padded = tempBase + ".png";
            try
            {
                using (Bitmap src = new Bitmap(imagePath))
                {
                    // For 200×80, 15% of 200 is 30, so the pad is 30 and the canvas is 260×140.
                    // For 50×20, 15% gives 7, so the 30-pixel minimum applies.
                    int pad = Math.Max(30, (int)(Math.Max(src.Width, src.Height) * 0.15));
                    int w = src.Width + pad * 2;
                    int h = src.Height + pad * 2;
                    // The white fill shows through any transparent parts of the source, and the
                    // 24-bit format stores no alpha.
                    using (Bitmap big = new Bitmap(w, h, PixelFormat.Format24bppRgb))
                    {
                        using (Graphics g = Graphics.FromImage(big))
                        {
                            g.Clear(Color.White);
                            g.DrawImage(src, pad, pad, src.Width, src.Height);
                        }
                        // The padded file is fully written and closed before the WinRT APIs open
                        // it below.
                        big.Save(padded, ImageFormat.Png);
                    }
                }

                StorageFile file = await StorageFile.GetFileFromPathAsync(padded);
                using (IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.Read))
                {
                    BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
                    using (SoftwareBitmap bmp = await decoder.GetSoftwareBitmapAsync())
                    {
                        OcrResult result = await _engine.RecognizeAsync(bmp);
                        // A null Text is treated as empty before the spaces are stripped.
                        string text = result.Text ?? "";
                        // 日本語は単語の間に空白を入れないことが多いので、
                        // 空白と全角スペースを取り除く
                        return text.Replace(" ", "").Replace("\u3000", "");
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, including an image that cannot be read, ends in an empty string.
                return "";
            }
            finally
            {
                // The finally block runs after every return, and errors while deleting are
                // ignored.
                try { File.Delete(padded); } catch (Exception) { }
                try { File.Delete(tempBase); } catch (Exception) { }
            }
        }
    }
}
