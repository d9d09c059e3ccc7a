/*
 * Tests ImageCanvas drawing, saving, edit-state round trips, undo, font fitting, material scaling
 * and hit testing. Drawing tests read pixels of the composited or saved image against fixed
 * red-channel bands: page background 195–225, white fill above 240 and ink below 90. Darkest lets
 * a stroke that misses the exact pixel still pass. Some tests set the shared static AppSettings,
 * and hit and drag checks convert image points to client points through the canvas's _view.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace RallaDor.Tests
{
    public class CanvasTests
    {
        /// <summary>The darkest red value in a small square around (x, y).</summary>
        static int Darkest(Bitmap bmp, int x, int y, int r = 3)
        {
            // Starts at 255, so a square lying wholly off the bitmap reads as white. With r = 3 it
            // scans a 7×7 square, clipped at the edges.
            int min = 255;
            for (int i = x - r; i <= x + r; i++)
                for (int j = y - r; j <= y + r; j++)
                    if (i >= 0 && j >= 0 && i < bmp.Width && j < bmp.Height) min = Math.Min(min, bmp.GetPixel(i, j).R);
            return min;
        }

        [Fact]
        public void DefaultBubbleIsBurnedIntoEachSavedFormatWithOutlineTailAndText()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out string page, 1000, 700);
                string dir = Path.GetDirectoryName(page);
                // These settings give a fixed output path, the folder name plus "_serif" holding
                // p.<format>, which is checked inside the loop.
                AppSettings.SaveDest = SaveDestMode.SiblingFolder;
                AppSettings.SaveName = SaveNameMode.SameName;
                AppSettings.BackupOverwritten = false;
                Ui.Click(Ui.Field<System.Windows.Forms.Button>(f, "_btnShapeEllipse"));
                Ui.Click(Ui.Field<System.Windows.Forms.Button>(f, "_btnTailNormal"));
                Ui.Field<System.Windows.Forms.CheckBox>(f, "_chkTailEnabled").Checked = true;
                Ui.Field<System.Windows.Forms.TextBox>(f, "_txtSerifText").Text = "テスト";
                Ui.Call(f, "AddBubble");
                var b = Ui.Canvas(f).SelectedBubble;
                Assert.Equal("ellipse", b.Shape);
                Point tip = b.GetTailTip();
                // The same bubble is saved as PNG, JPEG and WebP. The WebP output is read back
                // with WebP rather than Bitmap.
                foreach (var fmt in new[] { "png", "jpg", "webp" })
                {
                    AppSettings.SaveFormat = fmt;
                    Ui.Call(f, "SaveImage");
                    string saved = Path.Combine(dir + "_serif", "p." + fmt);
                    Assert.True(File.Exists(saved), fmt);
                    using (var bmp = fmt == "webp" ? new WebP().Decode(File.ReadAllBytes(saved)) : new Bitmap(saved))
                    {
                        Assert.Equal(new Size(1000, 700), bmp.Size);
                        // The white fill replaces the grey page inside the frame, the outline lies
                        // just outside its top edge, the tail reaches its tip, and the text is inked.
                        Color c = bmp.GetPixel(b.X + b.W / 2, b.Y + 10 + b.H / 8);
                        Assert.True(c.R > 240 && c.G > 240, fmt + " " + c);
                        // The top-left corner is expected to show the page background, and the
                        // band allows for JPEG and WebP loss.
                        Assert.InRange(bmp.GetPixel(2, 2).R, 195, 225);
                        Assert.True(Darkest(bmp, b.X + b.W / 2, b.Y - 2) < 90, fmt + " outline");
                        Assert.True(Darkest(bmp, tip.X, tip.Y) < 90, fmt + " tail");
                        // Text is searched in a square of half-width H/5 around the centre, since
                        // glyph strokes need not cross the centre pixel.
                        Assert.True(Darkest(bmp, b.X + b.W / 2, b.Y + b.H / 2, b.H / 5) < 90, fmt + " text");
                    }
                }
                Ui.Close(f);
            });
        }

        [Fact]
        public void RoundRectButtonDrawsARoundedFrameWithItsTail()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _, 1000, 700);
                Ui.Click(Ui.Field<System.Windows.Forms.Button>(f, "_btnShapeRoundRect"));
                Ui.Field<System.Windows.Forms.CheckBox>(f, "_chkTailEnabled").Checked = true;
                Ui.Call(f, "AddBubble");
                var b = Ui.Canvas(f).SelectedBubble;
                // Corner probes scale with the shorter side m. For m = 200, background must show 5
                // pixels in from the corner and white fill 20 pixels in. An ellipse would still
                // leave background at 20 pixels.
                int m = Math.Min(b.W, b.H);
                using (var bmp = Ui.Canvas(f).GetComposited())
                {
                    // The corner is cut round, but less than an ellipse would cut it.
                    Assert.InRange(bmp.GetPixel(b.X + m / 40, b.Y + m / 40).R, 195, 225);
                    Assert.True(bmp.GetPixel(b.X + m / 10, b.Y + m / 10).R > 240);
                    Point tip = b.GetTailTip();
                    Assert.True(Darkest(bmp, tip.X, tip.Y) < 90);
                }
                Ui.Close(f);
            });
        }

        [Fact]
        public void HorizontalLineInkIsCentredInItsBubble()
        {
            Ui.Run(() =>
            {
                var c = new ImageCanvas();
                c.LoadImage(Ui.Page(Ui.TempDir(), "h.png", 1000, 500));
                // With shape none, a fixed font size and no tail, only text is drawn. So any pixel
                // below 100 in x 100–699 is ink from the line, and the frame spans y 132–332 with
                // its centre at 232.
                c.AddBubble(new BubbleData { Shape = "none", TextDirection = "horizontal", Text = "横書きのセリフ", AutoFitText = false, FontSize = 40, X = 100, Y = 132, W = 600, H = 200, TailEnabled = false });
                using (var bmp = c.GetComposited())
                {
                    var inked = Enumerable.Range(0, bmp.Height).Where(y => Enumerable.Range(100, 600).Any(x => bmp.GetPixel(x, y).R < 100)).ToList();
                    Assert.NotEmpty(inked);
                    // The midpoint of the first and last inked rows must lie within 3 pixels of
                    // 232. For example, ink from row 212 to row 252 gives 232.
                    Assert.InRange((inked.First() + inked.Last()) / 2.0, 232 - 3, 232 + 3);
                }
            });
        }

        [Fact]
        public void EditStateRoundTripRestoresTheSameItems()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out string page);
                string dir = Path.GetDirectoryName(page);
                var c = Ui.Canvas(f);
                // Three item types carrying multi-line text, seeds, rotation, colours and a
                // material path cover many fields. Equal serialized strings before and after show
                // that nothing was lost or reordered.
                c.AddBubble(new BubbleData { X = 10, Y = 20, W = 120, H = 90, Text = "一行目\r\n二行目", Shape = "burst", Seed = 7, TailTip = new Point(5, 200) });
                c.AddBubble(new BubbleData { Type = "stamp", StampChar = "♠Q", X = 200, Y = 30, W = 60, H = 60, Rotation = 30, StampColor = Color.Red });
                c.AddBubble(new BubbleData { Type = "material", MaterialPath = page, X = 250, Y = 150, W = 80, H = 60, MaterialWobble = 40, MaterialColor = Color.Blue, Seed = 3 });
                string before = c.SerializeState();
                Ui.Call(f, "SaveEditState");
                Assert.True(File.Exists(SmmFile.PathFor(page)));
                Ui.SetField(f, "_isDirty", false);
                c.ClearImage();
                Ui.Call(f, "OpenEditState", SmmFile.PathFor(page));
                Assert.Equal(3, c.Bubbles.Count);
                Assert.Equal(before, c.SerializeState());
                Assert.Equal("一行目\r\n二行目", c.Bubbles[0].Text);
                Ui.Close(f);
            });
        }

        [Fact]
        public void RestoreSkipsABadEntryInsteadOfThrowing()
        {
            Ui.Run(() =>
            {
                var c = new ImageCanvas();
                // The first entry's X is not a number, so that entry is dropped. The second
                // becomes a stamp, leaving one item. Text that is not XML then leaves the list
                // empty instead of throwing.
                c.RestoreState("<bubbles><bubble><X>notanumber</X></bubble><bubble><X>5</X><Type>stamp</Type></bubble></bubbles>");
                Assert.Single(c.Bubbles);
                Assert.True(c.Bubbles[0].IsStamp);
                c.RestoreState("not xml");
                Assert.Empty(c.Bubbles);
            });
        }

        [Fact]
        public void UndoRestoresTheStateBeforeADelete()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _);
                var c = Ui.Canvas(f);
                Ui.Call(f, "AddBubble");
                int x = c.SelectedBubble.X;
                c.DeleteSelected();
                Assert.Empty(c.Bubbles);
                Assert.True(c.CanUndo);
                // Ctrl+Z goes through the form's OnKeyDown. Undo must restore both the bubble's
                // position and its selection at index 0.
                Ui.Call(f, "OnKeyDown", f, new System.Windows.Forms.KeyEventArgs(System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Z));
                Assert.Single(c.Bubbles);
                Assert.Equal(x, c.Bubbles[0].X);
                Assert.Equal(0, c.SelectedIdx);
                Ui.Close(f);
            });
        }

        [Fact]
        public void AutoFitSizeShrinksForLongerTextAndGrowsWithTheFrame()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _);
                var c = Ui.Canvas(f);
                var shortText = new BubbleData { X = 0, Y = 0, W = 100, H = 200, Text = "あい" };
                var longText = new BubbleData { X = 0, Y = 0, W = 100, H = 200, Text = "あいうえおかきくけこ" };
                var bigger = new BubbleData { X = 0, Y = 0, W = 200, H = 400, Text = "あいうえおかきくけこ" };
                Assert.True(c.FitFontSizePerMille(longText) < c.FitFontSizePerMille(shortText));
                // Doubling both sides of the frame doubles the fitted value to three decimal
                // places. A bubble with AutoFitText off returns its FontSize unchanged.
                Assert.Equal(2 * c.FitFontSizePerMille(longText), c.FitFontSizePerMille(bigger), 3);
                var fixedSize = new BubbleData { AutoFitText = false, FontSize = 50 };
                Assert.Equal(50, c.FitFontSizePerMille(fixedSize), 3);
                Ui.Close(f);
            });
        }

        [Fact]
        public void MaterialScaleIsInscribedAtZeroPaddingAndShrinksWithNegativePadding()
        {
            var rect = new BubbleData { Shape = "rect", MaterialPath = "m.png" };
            var ellipse = new BubbleData { Shape = "ellipse", MaterialPath = "m.png" };
            // A rectangle gives 1.0 and an ellipse gives √2 ≈ 1.414 per axis at zero padding. A
            // negative MaterialPadX lowers only the X factor below √2, and a bubble without
            // MaterialPath gives 1.
            Assert.Equal(1.0, ImageCanvas.MaterialScaleX(rect), 6);
            Assert.Equal(Math.Sqrt(2), ImageCanvas.MaterialScaleY(ellipse), 6);
            ellipse.MaterialPadX = -20;
            Assert.True(ImageCanvas.MaterialScaleX(ellipse) < Math.Sqrt(2));
            Assert.Equal(Math.Sqrt(2), ImageCanvas.MaterialScaleY(ellipse), 6);
            Assert.Equal(1.0, ImageCanvas.MaterialScaleX(new BubbleData { Shape = "ellipse" }));
        }

        [Fact]
        public void HitTestFollowsRotationAndTail()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _);
                var c = Ui.Canvas(f);
                c.ClearAll();
                // A long bar turned 90 degrees stands upright around its centre (200,150).
                c.AddBubble(new BubbleData { Shape = "blackout", X = 100, Y = 140, W = 200, H = 20, Rotation = 90 });
                c.AddBubble(new BubbleData { Shape = "ellipse", X = 300, Y = 10, W = 80, H = 60, TailWidth = 80, TailTip = new Point(340, 250) });
                Func<int, int, int> hit = (x, y) =>
                {
                    var r = Ui.Canvas(f);
                    var view = Ui.Field<MaterialView>(r, "_view");
                    PointF p = view.ToClient(new PointF(x, y));
                    // HitTestCtrl takes client points, so the image point is converted through the
                    // view and rounded first.
                    return r.HitTestCtrl(Point.Round(p));
                };
                Assert.Equal(0, hit(200, 70));
                Assert.Equal(-1, hit(120, 150));
                // The ellipse body spans y 10–70, so (340,150) lies only on its tail towards
                // (340,250) and still hits index 1. (20,280) is on no item.
                Assert.Equal(1, hit(340, 150));
                Assert.Equal(-1, hit(20, 280));
                Ui.Close(f);
            });
        }
    }
}
