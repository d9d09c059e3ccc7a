/*
 * Tests side-panel actions: adding a material tag, refusing the reserved uncategorized category,
 * saving a template with its size per thousand page pixels, user shortcuts including the plus key,
 * F1 help, and external app buttons.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RallaDor.Tests
{
    public class PanelTests
    {
        [Fact]
        public void NewMaterialTagIsAppliedToTheSelectedMaterial()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _);
                string root = Ui.TempDir();
                string mat = Ui.Page(root, "m.png", 30, 30);
                AppSettings.MaterialFolder = root;
                AppSettings.MaterialSubFolder = "";
                Ui.Call(f, "RefreshMaterialList");
                var list = Ui.Field<MaterialLibraryView>(f, "_materialList");
                Assert.True(Ui.Pump(() => { list.SelectPath(mat); return list.SelectedPath == mat; }));
                // Index 0 of the tag target combo aims the new tag at materials, so the name from
                // NewTag goes to the selected material.
                Ui.Field<ComboBox>(f, "_cmbTagTarget").SelectedIndex = 0;
                // The answer supplies OK and the name 顔 to the name prompt.
                using (Ui.Answer("OK", "顔")) Ui.Call(f, "NewTag");
                Assert.Contains("顔", MaterialTagStore.Load(root).TagsOf(mat));
                Ui.Close(f);
            });
        }

        [Fact]
        public void ReservedUncategorizedNameIsRefusedAsACategory()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _);
                // Index 2 aims the new tag at word categories, where UncategorizedName is reserved
                // and must not become a category.
                Ui.Field<ComboBox>(f, "_cmbTagTarget").SelectedIndex = 2;
                using (Ui.Answer("OK", WordStore.UncategorizedName)) Ui.Call(f, "NewTag");
                Assert.DoesNotContain(WordStore.AllCategories(), kv => kv.Key == WordStore.UncategorizedName);
                Ui.Close(f);
            });
        }

        [Fact]
        public void SavedTemplateKeepsTheStyleAndSizePerThousandPixels()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _);
                Ui.Call(f, "AddBubble");
                var b = Ui.Canvas(f).SelectedBubble;
                b.W = 200; b.Shape = "wave";
                string name = "型" + System.Guid.NewGuid().ToString("N").Substring(0, 4);
                using (Ui.Answer("OK", name)) Ui.Call(f, "SaveCurrentAsTemplate");
                var t = TemplateStore.Find(name);
                Assert.NotNull(t);
                // A width of 200 on a 400-pixel-wide page is stored as 200 * 1000 / 400 = 500 per
                // thousand pixels, checked to one decimal place.
                Assert.Equal(200 * 1000f / 400, t.SizeW, 1);
                TemplateStore.Remove(name);
                // Remove followed by Save keeps the test's entry out of the template file.
                TemplateStore.Save();
                Ui.Close(f);
            });
        }

        [Fact]
        public void PlusShortcutKeysAddItems()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _);
                AppSettings.ShortcutAddBubble = "Ctrl+F";
                AppSettings.ShortcutAddStamp = "Ctrl+P";
                // With Ctrl+F bound to add bubble and Ctrl+P to add stamp, the two keys add a
                // bubble and then a stamp.
                Ui.Call(f, "OnKeyDown", f, new KeyEventArgs(Keys.Control | Keys.F));
                Ui.Call(f, "OnKeyDown", f, new KeyEventArgs(Keys.Control | Keys.P));
                var c = Ui.Canvas(f);
                Assert.Equal(2, c.Bubbles.Count);
                Assert.True(c.Bubbles[0].IsBubble);
                Assert.True(c.Bubbles[1].IsStamp);
                AppSettings.ShortcutAddBubble = "Ctrl++";   // the plus key as the settings dialog writes it
                Ui.Call(f, "OnKeyDown", f, new KeyEventArgs(Keys.Control | Keys.Oemplus));
                // Ctrl+F is restored before the count is checked, so the setting is back even if
                // the assertion fails.
                AppSettings.ShortcutAddBubble = "Ctrl+F";
                Assert.Equal(3, c.Bubbles.Count);
                Ui.Close(f);
            });
        }

        [Fact]
        public void F1OpensTheShortcutList()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _);
                bool seen = false;
                // A timer tick finds the open ShortcutHelpForm, closes it and records that it was
                // shown.
                var t = new Timer { Interval = 300 };
                t.Tick += delegate
                {
                    var help = Application.OpenForms.OfType<ShortcutHelpForm>().FirstOrDefault();
                    if (help != null) { seen = true; help.Close(); }
                };
                t.Start();
                Ui.Call(f, "OnKeyDown", f, new KeyEventArgs(Keys.F1));
                t.Dispose();
                Assert.True(seen);
                Ui.Close(f);
            });
        }

        [Fact]
        public void ExternalAppButtonShowsWhenAPathIsSetAndOpensTheImage()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _);
                string script = Path.Combine(Ui.TempDir(), "app.sh");
                string mark = script + ".out";
                // The script writes its first argument to the .out file, so that file shows which
                // path the app was given. chmod makes the script executable, which needs a
                // Unix-like system.
                File.WriteAllText(script, "#!/bin/sh\necho \"$1\" > " + mark + "\n");
                System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
                AppSettings.ExternalApps[0].Name = "加工";
                AppSettings.ExternalApps[0].Path = script;
                Ui.Call(f, "UpdateExternalAppButtons");
                // The first button takes the configured app's name as its text.
                var btn = Ui.Field<Button[]>(f, "_btnExternalApp")[0];
                Assert.Equal("加工", btn.Text);
                Ui.Call(f, "ExternalApp_Click", btn, System.EventArgs.Empty);
                // The app runs as a separate process, so the test polls until the mark file
                // appears, then checks that it names the open page, p.png.
                Assert.True(Ui.Pump(() => File.Exists(mark)));
                Assert.Contains("p.png", File.ReadAllText(mark));
                // Clearing the name and path leaves no external app configured for later tests.
                AppSettings.ExternalApps[0].Path = "";
                AppSettings.ExternalApps[0].Name = "";
                Ui.Close(f);
            });
        }
    }
}
