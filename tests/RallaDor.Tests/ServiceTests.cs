/*
 * Exercises the update check against a local HTTP stub and the OCR step of the batch material
 * curation form. Check points the program's config file at a given update URL, runs
 * CheckForUpdateAsync on the UI thread while closing any dialog it opens, and then restores the
 * config. The update test swaps the version text the stub serves between calls, and the OCR test
 * draws Japanese text into an image and reads it back.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace RallaDor.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Only the empty UpdatePageUrl entry in the config beside the built assembly is rewritten,
        /// and the finally block puts the original text back even when an assertion fails.
        /// </summary>
        static string Check(string url)
        {
            string config = Path.Combine(Path.GetDirectoryName(typeof(UpdateChecker).Assembly.Location), "RallaDor.exe.config");
            string original = File.ReadAllText(config);
            File.WriteAllText(config, original.Replace("key=\"UpdatePageUrl\" value=\"\"", "key=\"UpdatePageUrl\" value=\"" + url + "\""));
            try
            {
                string result = null;
                Ui.Run(() =>
                {
                    var owner = new System.Windows.Forms.Form();
                    using (Ui.Answer())
                    {
                        // Ui.Answer() with no button text closes each modal box the check shows,
                        // while Pump keeps messages flowing for up to 15 seconds until the task
                        // ends.
                        Task<string> t = UpdateChecker.CheckForUpdateAsync(owner, true);
                        Assert.True(Ui.Pump(() => t.IsCompleted, 15000));
                        result = t.Result;
                    }
                });
                return result;
            }
            finally { File.WriteAllText(config, original); }
        }

        [Fact]
        public void UpdateCheckReportsNewerSameOrUnreachable()
        {
            string stubPage = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "update", "index.html"));
            string page = stubPage;
            var listener = new HttpListener();
            int port = new Random().Next(20000, 40000);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // Each request gets whatever page holds at that moment, so reassigning page changes
            // the next response. Exceptions are swallowed so that Stop, which makes GetContext
            // throw, simply ends the loop once IsListening is false.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var ctx = listener.GetContext();
                        byte[] body = Encoding.UTF8.GetBytes(page);
                        ctx.Response.KeepAlive = false;
                        ctx.Response.ContentLength64 = body.Length;
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                    catch (Exception) { }
                }
            });
            try
            {
                string url = "http://127.0.0.1:" + port + "/";
                Assert.Contains("新しいバージョン v2.41", Check(url));
                // Putting the program's own version in place of v2.41 makes the stub report the
                // same version.
                page = stubPage.Replace("v2.41", UpdateChecker.CurrentVersion);
                Assert.Contains("最新", Check(url));
                // An empty URL leaves the entry as it is in the config, which is the unreachable
                // case.
                Assert.Contains("確認できませんでした", Check(""));
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void BatchCurationOcrOffersTheWordsOfTheMaterial()
        {
            string dir = Ui.TempDir();
            string path = Path.Combine(dir, "ocr.png");
            // The OCR reads a 700 by 200 white image with large black CJK text, drawn
            // anti-aliased.
            using (var bmp = new Bitmap(700, 200))
            {
                using (var g = Graphics.FromImage(bmp))
                using (var font = new Font("Noto Sans CJK JP", 72f, GraphicsUnit.Pixel))
                {
                    g.Clear(Color.White);
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    g.DrawString("日本語文字", font, Brushes.Black, 20, 40);
                }
                bmp.Save(path);
            }
            Ui.Run(() =>
            {
                string next = Ui.Page(dir, "tsugi.png");
                using (var form = new MaterialBatchCurationForm(new System.Collections.Generic.List<string> { path, next }, MaterialTagStore.Load(dir)))
                {
                    form.Show();
                    var run = (Task)Ui.Call(form, "RunOcrAsync");
                    Assert.True(Ui.Pump(() => run.IsCompleted, 20000));
                    var box = Ui.Field<System.Windows.Forms.TextBox>(form, "_txtRename");
                    Assert.Contains("日本語", box.Text);

                    // Moving on to the next row while the reading runs: its text stays out of that row.
                    box.Text = Ui.Field<string>(form, "_renameBaseline");
                    run = (Task)Ui.Call(form, "RunOcrAsync");
                    Ui.Call(form, "MoveNext");
                    Assert.True(Ui.Pump(() => run.IsCompleted, 20000));
                    Assert.Equal(next, form.CurrentPath);
                    Assert.DoesNotContain("日本語", box.Text);
                }
            });
        }
    }
}
