/*
 * Covers panel sliders, remembering the last bubble style, when edit-state .smm files are written,
 * reloading after an external app saves the open image, confirmed word deletion, the subfolder
 * combo and shortcut capture. Some tests put shared AppSettings values back at the end so later
 * tests start from the usual values.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RallaDor.Tests
{
    public class MoreJobTests
    {
        [Fact]
        public void PanelSlidersChangeTheSelectedBubbleAndStamp()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _);
                var c = Ui.Canvas(f);
                Ui.Field<Button>(f, "_btnShapeSpiky").PerformClick();
                Ui.Call(f, "AddBubble");
                // Setting a slider's value writes straight through to the selected item; no extra
                // call follows.
                Ui.Field<TrackBar>(f, "_trkSpikeDepth").Value = 50;
                Assert.Equal(50, c.SelectedBubble.SpikeDepth);
                Ui.Call(f, "AddStamp");
                Ui.Field<TrackBar>(f, "_trkStampSize").Value = 200;
                Assert.Equal(200, c.SelectedBubble.StampSize);
                // A stamp size of 200 is relative, so the stamp's width must equal
                // RelToImagePixels(200).
                Assert.Equal(c.RelToImagePixels(200), c.SelectedBubble.W);
                Ui.Close(f);
            });
        }

        [Fact]
        public void LastBubbleStyleIsRememberedAcrossARestart()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _);
                Ui.Field<Button>(f, "_btnShapeWave").PerformClick();
                // Closing the form stores the current style in AppSettings.LastBubble, and a new
                // form starts from it.
                Ui.Close(f);
                var again = Ui.Main();
                Assert.Equal("wave", AppSettings.LastBubble.Shape);
                Assert.Equal("wave", Ui.Call(again, "GetSelectedShape"));
                // Clicking ellipse leaves the stored style at ellipse rather than wave for later
                // tests.
                Ui.Field<Button>(again, "_btnShapeEllipse").PerformClick();
                Ui.Close(again);
            });
        }

        [Fact]
        public void EditStateIsWrittenOnSaveOrOnSwitchAsSet()
        {
            Ui.Run(() =>
            {
                string dir = Ui.TempDir();
                string a = Ui.Page(dir, "a.png"), b = Ui.Page(dir, "b.png");
                var f = Ui.Main();
                Ui.Call(f, "LoadFolder", dir);
                // These settings fix where and how SaveImage writes, with no backup of overwritten
                // files.
                AppSettings.SaveDest = SaveDestMode.SiblingFolder; AppSettings.SaveName = SaveNameMode.SameName;
                AppSettings.SaveFormat = "png"; AppSettings.BackupOverwritten = false;
                // SmmAutoSave 0 writes no .smm when switching pages, 2 writes one on a page
                // switch, and 1 writes one on save. Each step adds a bubble so there is edit state
                // to write.
                AppSettings.SmmAutoSave = 0;
                Ui.Call(f, "AddBubble");
                Ui.Call(f, "LoadImageByIndex", 1, true, true);
                // With mode 0, switching from a to b must leave no .smm beside a.
                Assert.False(File.Exists(SmmFile.PathFor(a)));
                AppSettings.SmmAutoSave = 2;
                Ui.Call(f, "AddBubble");
                Ui.Call(f, "LoadImageByIndex", 0, true, true);
                // With mode 2, leaving b for a writes b's .smm.
                Assert.True(File.Exists(SmmFile.PathFor(b)));
                AppSettings.SmmAutoSave = 1;
                Ui.Call(f, "AddBubble");
                Ui.Call(f, "SaveImage");
                // With mode 1, saving a writes a's .smm.
                Assert.True(File.Exists(SmmFile.PathFor(a)));
                AppSettings.SmmAutoSave = 0;
                Ui.Close(f);
            });
        }

        [Fact]
        public void ExternalSaveOfTheOpenImageIsReloadedOnRequestWithItsThumbnail()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out string page);
                Ui.Call(f, "AddBubble");
                // The thumbnail for page 0 is the PictureBox whose Tag is the int 0.
                Func<System.Drawing.Bitmap> thumb = () => Ui.Field<FlowLayoutPanel>(f, "_thumbPanel").Controls.OfType<PictureBox>()
                    .Where(p => p.Tag is int i && i == 0).Select(p => p.Image as System.Drawing.Bitmap).FirstOrDefault();
                Assert.True(Ui.Pump(() => thumb() != null));
                // Recording the page and its current write time sets up the state the form keeps
                // while an external app edits the image.
                Ui.SetField(f, "_externalWatchPath", page);
                Ui.SetField(f, "_externalWatchWriteTimeUtc", File.GetLastWriteTimeUtc(page));
                // The external app paints the page red.
                using (var red = new System.Drawing.Bitmap(400, 300))
                {
                    using (var g = System.Drawing.Graphics.FromImage(red)) g.Clear(System.Drawing.Color.Red);
                    red.Save(page, System.Drawing.Imaging.ImageFormat.Png);
                }
                // Pushing the write time a minute ahead makes the file clearly newer than the
                // recorded time, whatever the clock resolution.
                File.SetLastWriteTimeUtc(page, DateTime.UtcNow.AddMinutes(1));
                // Answering Yes reloads the page: the bubbles go and the image stays.
                using (Ui.Answer("Yes")) Ui.Call(f, "CheckExternalAppUpdate");
                Assert.Empty(Ui.Canvas(f).Bubbles);
                Assert.True(Ui.Canvas(f).HasImage);
                // A pure red image has a green value of 0, so green below 80 at the thumbnail
                // centre shows the thumbnail was rebuilt from the new file.
                Assert.True(Ui.Pump(() => { var t = thumb(); return t != null && t.GetPixel(t.Width / 2, t.Height / 2).G < 80; }));
                Ui.Close(f);
            });
        }

        [Fact]
        public void DeletingWordsNeedsTheRunButton()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _);
                string word = "消す" + Guid.NewGuid().ToString("N").Substring(0, 4);
                Ui.Field<TextBox>(f, "_txtNewWord").Text = word;
                Ui.Call(f, "AddWordFromInput");
                var list = Ui.Field<ListBox>(f, "_lstWords");
                // ClearSelected runs first so that only this word is selected before each delete.
                Action select = () => { list.ClearSelected(); list.SelectedIndex = list.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == word); };
                select();
                // Cancel keeps the word; only the run answer deletes it.
                using (Ui.Answer("キャンセル")) Ui.Call(f, "DeleteSelectedWords");
                Assert.NotNull(WordStore.Find(word));
                select();
                using (Ui.Answer("実行")) Ui.Call(f, "DeleteSelectedWords");
                Assert.Null(WordStore.Find(word));
                Ui.Close(f);
            });
        }

        [Fact]
        public void SubfolderComboOpensTheChosenChild()
        {
            Ui.Run(() =>
            {
                string root = Ui.TempDir();
                Ui.Page(root, "top.png");
                string child = Path.Combine(root, "第2話");
                Directory.CreateDirectory(child);
                Ui.Page(child, "c.png");
                var f = Ui.Main();
                AppSettings.ImageBaseFolder = root;
                Ui.Call(f, "UpdateFolderLabel", true);
                Ui.Call(f, "LoadFolder", root);
                var combo = Ui.Field<ComboBox>(f, "_cmbSubFolder");
                // Choosing the entry that contains 第2話 opens that child folder and its first
                // image, c.png.
                combo.SelectedIndex = combo.Items.Cast<object>().ToList().FindIndex(i => i.ToString().Contains("第2話"));
                Assert.Equal(child, Ui.Field<string>(f, "_currentFolder"));
                Assert.Equal(Path.Combine(child, "c.png"), Ui.Field<string>(f, "_currentFilePath"));
                Ui.Close(f);
            });
        }

        [Fact]
        public void ShortcutCaptureNeedsAModifierAndRefusesReservedKeys()
        {
            Ui.Run(() =>
            {
                using (var dlg = new SettingsForm())
                using (Ui.Answer())
                {
                    var box = Ui.Field<TextBox[]>(dlg, "_txtShortcut")[0];
                    // Ctrl+K has a modifier, so it is accepted and shown as Ctrl+K.
                    Ui.Call(dlg, "CaptureShortcut", 0, new KeyEventArgs(Keys.Control | Keys.K));
                    Assert.Equal("Ctrl+K", box.Text);
                    // J alone has no modifier and Ctrl+Z is reserved. Both are refused, and the
                    // box keeps Ctrl+K.
                    Ui.Call(dlg, "CaptureShortcut", 0, new KeyEventArgs(Keys.J));
                    Ui.Call(dlg, "CaptureShortcut", 0, new KeyEventArgs(Keys.Control | Keys.Z));
                    Assert.Equal("Ctrl+K", box.Text);
                    // Back clears the shortcut, leaving the box empty.
                    Ui.Call(dlg, "CaptureShortcut", 0, new KeyEventArgs(Keys.Back));
                    Assert.Equal("", box.Text);
                }
            });
        }
    }
}
