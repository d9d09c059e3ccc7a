/*
 * Drives the main form and the static word, template, settings and backup stores end to end, then
 * checks both what shows on screen and what lands on disk. Several tests change shared files such
 * as the word store, settings and templates, so they restore or remove what they added, and random
 * suffixes keep added words apart from earlier runs.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace RallaDor.Tests
{
    public class DataTests
    {
        [Fact]
        public void AddedWordIsStoredAndDoubleClickAppendsItToTheBubble()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _);
                // A four-hex-digit suffix from a new Guid makes the word unique, so Contains on
                // the store file cannot pass on a leftover from another run.
                string word = "テスト語" + System.Guid.NewGuid().ToString("N").Substring(0, 4);
                Ui.Field<TextBox>(f, "_txtNewWord").Text = word;
                Ui.Call(f, "AddWordFromInput");
                Assert.Contains(word, File.ReadAllText(WordStore.StorePath));
                Ui.Call(f, "AddBubble");
                // Clearing the text box first means the inserted word becomes the whole bubble
                // text, which the Equal check below relies on.
                Ui.Field<TextBox>(f, "_txtSerifText").Text = "";
                var list = Ui.Field<ListBox>(f, "_lstWords");
                list.SelectedIndex = list.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == word);
                Ui.Call(f, "InsertWordFromList");
                Assert.Equal(word, Ui.Canvas(f).SelectedBubble.Text);
                Ui.Close(f);

                // A save that can't be written says so and leaves the file as it was.
                string kept = File.ReadAllText(WordStore.StorePath);
                // The test relies on a directory at the .tmp path to make the save fail; the
                // directory is deleted right after the save so later saves can work.
                Directory.CreateDirectory(WordStore.StorePath + ".tmp");
                bool told = false;
                // The failed save shows a modal message and blocks, so the check runs from a timer
                // that ticks inside that modal loop, closes any modal form titled RallaDor and
                // records that one appeared.
                using (var t = new Timer { Interval = 200 })
                {
                    t.Tick += delegate
                    {
                        foreach (Form m in Application.OpenForms.Cast<Form>().ToList())
                            if (m.Modal && m.Text == "RallaDor") { told = true; m.Close(); }
                    };
                    t.Start();
                    // Declaring a new tag gives the save something new to write.
                    WordStore.DeclareTag("書けない");
                    WordStore.Save();
                }
                Directory.Delete(WordStore.StorePath + ".tmp");
                Assert.True(told);
                Assert.Equal(kept, File.ReadAllText(WordStore.StorePath));

                // A date that can't be read costs only that date; an unreadable file goes to the backup folder before it is written over.
                File.WriteAllText(WordStore.StorePath, "<words><w text=\"一\" used=\"きのう\" /><w text=\"二\" /></words>");
                WordStore.Load();
                // Sorting with an ordinal comparer keeps the check independent of the order Load
                // keeps words in; the word with the bad used date must still be among them.
                Assert.Equal(new[] { "一", "二" }, WordStore.Words.Select(w => w.Text).OrderBy(x => x, System.StringComparer.Ordinal));
                File.WriteAllText(WordStore.StorePath, "<words><w text=");
                WordStore.Load();
                // By the time this save runs, the truncated file must already be in the backup
                // folder, which is searched in every subfolder for a words.xml with exactly the
                // broken content.
                WordStore.Save();
                Assert.Contains(Directory.GetFiles(Path.Combine(Application.StartupPath, DataBackup.FolderName), "words.xml", SearchOption.AllDirectories),
                    p => File.ReadAllText(p) == "<words><w text=");
                // Writing the earlier content back and reloading leaves the store as it was for
                // other tests.
                File.WriteAllText(WordStore.StorePath, kept);
                WordStore.Load();
            });
        }

        [Fact]
        public void GenerationDrawsWordsFromTheChosenCategory()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _);
                string cat = "生成" + System.Guid.NewGuid().ToString("N").Substring(0, 4);
                WordStore.AddOrGet(cat + "いち", cat); WordStore.AddOrGet(cat + "にい", cat);
                WordStore.Save();
                Ui.SetField(f, "_genSelectedName", cat);
                Ui.Field<NumericUpDown>(f, "_numGenCount").Value = 5;
                Ui.Call(f, "ApplySerifGeneration");
                string text = Ui.Canvas(f).SelectedBubble.Text;
                Assert.Contains(cat + "いち", text);
                Assert.Contains(cat + "にい", text);
                Ui.Close(f);
            });
        }

        [Fact]
        public void TemplateRestylesTheSelectedBubbleAndScalesItsSize()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _);
                var style = new BubbleData { Shape = "rect", StrokeWidth = 7 };
                // Template sizes are per thousand pixels of page width: 250 on a 400-pixel-wide
                // page gives the width of 100 checked below. The height is not checked.
                TemplateStore.AddOrReplace("テスト型", style, 250f, 100f);
                Ui.Call(f, "RefreshTemplateCombo", new object[] { null });
                Ui.Call(f, "AddBubble");
                var combo = Ui.Field<ComboBox>(f, "_cmbTemplate");
                // Selecting the template in the combo is what applies it to the bubble just added;
                // no separate apply call follows.
                combo.SelectedIndex = combo.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "テスト型");
                var b = Ui.Canvas(f).SelectedBubble;
                Assert.Equal("rect", b.Shape);
                Assert.Equal(7, b.StrokeWidth);
                Assert.Equal(100, b.W);
                // The template is removed again so it does not appear in other tests' combos.
                TemplateStore.Remove("テスト型");
                Ui.Close(f);
            });
        }

        [Fact]
        public void SettingsDialogOkStoresTheSaveChoices()
        {
            Ui.Run(() =>
            {
                using (var dlg = new SettingsForm())
                {
                    // Each radio button sets one choice: destination, file name and format. The
                    // dialog stores them only when OK is clicked.
                    Ui.Field<RadioButton>(dlg, "_radSubFolder").Checked = true;
                    Ui.Field<RadioButton>(dlg, "_radTimestamp").Checked = true;
                    Ui.Field<RadioButton>(dlg, "_radFmtWebp").Checked = true;
                    Ui.Click(Ui.Field<Button>(dlg, "_btnOk"));
                }
                // SaveName is checked in memory only, while the destination and format are read
                // back from the settings XML file.
                Assert.Equal(SaveDestMode.SubFolder, AppSettings.SaveDest);
                Assert.Equal(SaveNameMode.Timestamp, AppSettings.SaveName);
                var xml = XDocument.Load(AppSettings.SettingsPath).Root;
                Assert.Equal("SubFolder", (string)xml.Element("SaveDest"));
                Assert.Equal("webp", (string)xml.Element("SaveFormat"));
            });
        }

        [Fact]
        public void DataBackupCopiesTheDataFiles()
        {
            // Saving settings first makes sure settings.xml exists to be copied. If Run fails, its
            // error text becomes the assertion message.
            AppSettings.Save();
            Assert.True(DataBackup.Run(out string dest, out string error), error);
            Assert.True(File.Exists(Path.Combine(dest, "settings.xml")));
        }
    }
}
