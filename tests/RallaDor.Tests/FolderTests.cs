/*
 * Checks folder loading. Only image files get thumbnails and the first image opens on the canvas.
 * A thumbnail size change made while a load is still running must leave exactly one thumbnail per
 * image, at the new size.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RallaDor.Tests
{
    public class FolderTests
    {
        [Fact]
        public void OpeningAFolderListsItsImagesAsThumbnailsAndShowsTheFirst()
        {
            Ui.Run(() =>
            {
                string dir = Ui.TempDir();
                Ui.Page(dir, "a.png"); Ui.Page(dir, "b.jpg"); Ui.Page(dir, "c.bmp");
                File.WriteAllText(Path.Combine(dir, "note.txt"), "x");
                var f = Ui.Main();
                Ui.Call(f, "LoadFolder", dir);
                var thumbs = Ui.Field<FlowLayoutPanel>(f, "_thumbPanel");
                // Thumbnails fill in over time, so the count of boxes that have an image is
                // polled; note.txt must not add a fourth.
                Assert.True(Ui.Pump(() => thumbs.Controls.OfType<PictureBox>().Count(p => p.Image != null) == 3));
                Assert.True(Ui.Canvas(f).HasImage);
                Assert.Equal(Path.Combine(dir, "a.png"), Ui.Field<string>(f, "_currentFilePath"));

                // The size slider moved while a folder is still loading: one box per image, at the new size.
                string more = Ui.TempDir();
                for (int i = 0; i < 6; i++) Ui.Page(more, i + ".png");
                Ui.Call(f, "LoadFolder", more);
                var slider = Ui.Field<TrackBar>(f, "_trkThumbSize");
                // The new size always differs from the current value (91 if the slider is already
                // at 90), so the change is real; the old value is restored at the end.
                int size = slider.Value == 90 ? 91 : 90, was = slider.Value;
                slider.Value = size;
                Assert.True(Ui.Pump(() => !Ui.Field<bool>(f, "_thumbLoading")));
                // A further pass with a condition that never holds gives late thumbnail work a
                // chance to run before the boxes are counted.
                Ui.Pump(() => false, 300);
                var boxes = thumbs.Controls.OfType<PictureBox>().ToList();
                Assert.Equal(6, boxes.Count);
                Assert.All(boxes, b => Assert.True(b.Image != null && b.Width == size));
                slider.Value = was;
                Ui.Close(f);
            });
        }
    }
}
