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
                Assert.True(Ui.Pump(() => thumbs.Controls.OfType<PictureBox>().Count(p => p.Image != null) == 3));
                Assert.True(Ui.Canvas(f).HasImage);
                Assert.Equal(Path.Combine(dir, "a.png"), Ui.Field<string>(f, "_currentFilePath"));
                Ui.Close(f);
            });
        }
    }
}
