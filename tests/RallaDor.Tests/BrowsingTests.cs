/*
 * UI tests for how pages get opened: from a startup argument, from a dropped edit-state file, and
 * by switching between folder and file mode. Each builds a MainForm, acts on it through its named
 * private fields and methods, and checks the canvas and controls afterwards. The thumbnail toggle
 * test puts the shared static setting back the way it found it.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace RallaDor.Tests
{
    public class BrowsingTests
    {
        [Fact]
        public void StartupArgumentOpensTheImageInFileMode()
        {
            Ui.Run(() =>
            {
                string page = Ui.Page(Ui.TempDir(), "start.png");
                var f = Ui.Main(page);
                Assert.True(Ui.Pump(() => Ui.Canvas(f).HasImage));
                Assert.True(Ui.Field<RadioButton>(f, "_radFileMode").Checked);
                Assert.Equal(page, Ui.Field<string>(f, "_currentFilePath"));
                Ui.Close(f);
            });
        }

        [Fact]
        public void DroppedEditStateReopensItsImageWithTheItems()
        {
            Ui.Run(() =>
            {
                string dir = Ui.TempDir();
                string page = Ui.Page(dir, "d.png");
                var state = new ImageCanvas();
                state.AddBubble(new BubbleData { X = 5, Y = 5, W = 70, H = 70, Text = "落とした" });
                SmmFile.Save(SmmFile.PathFor(page), page, state.SerializeState());
                var f = Ui.Main();
                // The dropped file is the edit state, not the image, so HasImage shows that the
                // page was reopened from the state saved above.
                Ui.Call(f, "HandleDroppedFile", SmmFile.PathFor(page));
                var c = Ui.Canvas(f);
                Assert.True(c.HasImage);
                Assert.Single(c.Bubbles);
                Assert.Equal("落とした", c.Bubbles[0].Text);
                Ui.Close(f);

                // Dropped while another page of the folder has items: each page keeps its own state.
                string other = Ui.Page(dir, "c.png");
                f = Ui.Main();
                Ui.Call(f, "LoadFolder", dir);
                Ui.Call(f, "AddBubble");
                Ui.Call(f, "AddBubble");
                // SmmAutoSave is set to 2 only around the drop and reset to 0 afterwards. The
                // File.Exists check on c.png's edit-state path then shows that the bubbles of the
                // page left behind were written out.
                Ui.SetField(f, "_isDirty", false);
                AppSettings.SmmAutoSave = 2;
                Ui.Call(f, "HandleDroppedFile", SmmFile.PathFor(page));
                AppSettings.SmmAutoSave = 0;
                c = Ui.Canvas(f);
                Assert.Equal(page, Ui.Field<string>(f, "_currentFilePath"));
                Assert.Equal("落とした", Assert.Single(c.Bubbles).Text);
                Assert.True(File.Exists(SmmFile.PathFor(other)));
                Ui.Close(f);
            });
        }

        [Fact]
        public void SwitchingToFileModeClearsThePageAndPreviewToggleHidesThumbnails()
        {
            Ui.Run(() =>
            {
                string dir = Ui.TempDir();
                Ui.Page(dir, "a.png");
                var f = Ui.Main();
                Ui.Call(f, "LoadFolder", dir);
                Assert.True(Ui.Canvas(f).HasImage);
                var preview = Ui.Field<Button>(f, "_btnPreview");
                // The toggle is checked against the starting value, and the second click restores
                // it, so the static setting is unchanged for other tests.
                bool shown = AppSettings.ShowThumbnailPanel;
                Ui.Click(preview);
                Assert.Equal(!shown, AppSettings.ShowThumbnailPanel);
                // Panel1 is collapsed exactly when the old setting was on, so one click on a shown
                // panel hides it.
                Assert.Equal(shown, Ui.Field<SplitContainer>(f, "_splitMain").Panel1Collapsed);
                Ui.Click(preview);
                Ui.Call(f, "SetModeRadio", true);
                // The handler is called directly after the radio is set. The asserts then expect
                // no page on the canvas and a disabled preview button.
                Ui.Call(f, "RadMode_CheckedChanged", Ui.Field<RadioButton>(f, "_radFileMode"), System.EventArgs.Empty);
                Assert.False(Ui.Canvas(f).HasImage);
                Assert.False(preview.Enabled);

                // Leaving file mode with unsaved changes asks first; "No" keeps the page in file mode.
                Ui.Call(f, "OpenFileInFileMode", Path.Combine(dir, "a.png"));
                Ui.Call(f, "AddBubble");
                // Checking the folder radio with a bubble unsaved triggers the question. After
                // "No", the file-mode radio is checked again and the bubble is still there.
                using (Ui.Answer("No")) Ui.Field<RadioButton>(f, "_radFolderMode").Checked = true;
                Assert.True(Ui.Field<RadioButton>(f, "_radFileMode").Checked);
                Assert.Single(Ui.Canvas(f).Bubbles);
                Ui.Close(f);
            });
        }
    }
}
