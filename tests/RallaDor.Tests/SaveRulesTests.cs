/*
 * Checks how the main window turns the static AppSettings save options into a target path, when it
 * warns about and backs up an overwrite of the page itself, and that only the Next button
 * auto-saves. Each test makes a temp folder of gray PNG pages, loads it into a shown MainForm on
 * the shared UI thread and reaches private members by reflection. Settings are static and carry
 * over, so a value set earlier, such as the jpg format, still applies to later assertions.
 */
using System;
using System.IO;
using Xunit;

namespace RallaDor.Tests
{
    public class SaveRulesTests
    {
        [Fact]
        public void SavePathFollowsDestinationAndNameSettings()
        {
            Ui.Run(() =>
            {
                string dir = Ui.TempDir();
                string page = Ui.Page(dir, "p.png");
                var f = Ui.Main();
                Ui.Call(f, "LoadFolder", dir);
                string name = new DirectoryInfo(dir).Name;
                AppSettings.SaveFormat = "jpg";
                // AppendSuffix adds FileSuffix to the base name, and the extension comes from
                // SaveFormat rather than from the page, so p.png becomes p_done.jpg in the page's
                // own folder.
                AppSettings.SaveDest = SaveDestMode.SameFolder; AppSettings.SaveName = SaveNameMode.AppendSuffix; AppSettings.FileSuffix = "_done";
                Assert.Equal(Path.Combine(dir, "p_done.jpg"), Ui.Call(f, "BuildSavePath"));
                AppSettings.SaveDest = SaveDestMode.SubFolder; AppSettings.SubFolderSuffix = "_out"; AppSettings.SaveName = SaveNameMode.SameName;
                // SubFolder nests a folder named after the page folder plus SubFolderSuffix inside
                // that folder, giving dir/<name>_out/p.jpg.
                Assert.Equal(Path.Combine(dir, name + "_out", "p.jpg"), Ui.Call(f, "BuildSavePath"));
                // A suffix of only a space is expected to fall back to _serif, so the output goes
                // to a sibling of the page folder named <name>_serif.
                AppSettings.SaveDest = SaveDestMode.SiblingFolder; AppSettings.FolderSuffix = " ";
                Assert.Equal(Path.Combine(Path.GetDirectoryName(dir), name + "_serif", "p.jpg"), Ui.Call(f, "BuildSavePath"));
                AppSettings.SaveName = SaveNameMode.Timestamp; AppSettings.SaveFormat = "webp";
                // The timestamp is matched only by its shape, because the clock value changes: p_,
                // then eight digits, an underscore and six digits.
                Assert.Matches(@"p_\d{8}_\d{6}\.webp$", (string)Ui.Call(f, "BuildSavePath"));
                Ui.Close(f);
            });
        }

        [Fact]
        public void OverwritingTheOriginalWarnsAndBacksUpFirst()
        {
            Ui.Run(() =>
            {
                string dir = Ui.TempDir();
                string page = Ui.Page(dir, "p.png");
                string backup = Ui.TempDir();
                var f = Ui.Main();
                Ui.Call(f, "LoadFolder", dir);
                AppSettings.SaveDest = SaveDestMode.SameFolder; AppSettings.SaveName = SaveNameMode.SameName; AppSettings.SaveFormat = "png";
                // The single null slot receives the method's out argument, the warning text that
                // the next assertion checks.
                object[] args = { null };
                Assert.True((bool)typeof(MainForm).GetMethod("IsOverwriteRisk", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(f, args));
                Assert.Contains("上書き", (string)args[0]);
                AppSettings.BackupOverwritten = true; AppSettings.BackupFolder = backup;
                // Backing up the same page twice must succeed both times, and the second copy is
                // named p_2.png beside p.png in today's yyyyMMdd folder under BackupFolder.
                var tryArgs = new object[] { page, null };
                Assert.True((bool)typeof(MainForm).GetMethod("TryBackupBeforeOverwrite", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(f, tryArgs));
                Assert.True((bool)typeof(MainForm).GetMethod("TryBackupBeforeOverwrite", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(f, tryArgs));
                string day = Path.Combine(backup, DateTime.Now.ToString("yyyyMMdd"));
                Assert.True(File.Exists(Path.Combine(day, "p.png")));
                Assert.True(File.Exists(Path.Combine(day, "p_2.png")));
                // Reset because AppSettings is static and the following tests run in the same
                // process.
                AppSettings.BackupOverwritten = false;
                Ui.Close(f);
            });
        }

        [Fact]
        public void NextImageAutoSavesButArrowBrowsingDoesNot()
        {
            Ui.Run(() =>
            {
                string dir = Ui.TempDir();
                Ui.Page(dir, "a.png"); Ui.Page(dir, "b.png");
                var f = Ui.Main();
                Ui.Call(f, "LoadFolder", dir);
                AppSettings.SaveDest = SaveDestMode.SiblingFolder; AppSettings.SaveName = SaveNameMode.SameName; AppSettings.SaveFormat = "png";
                AppSettings.FolderSuffix = "_serif"; AppSettings.BackupOverwritten = false;
                Ui.Field<System.Windows.Forms.CheckBox>(f, "_chkAutoSave").Checked = true;
                string outDir = dir + "_serif";
                Ui.Call(f, "AddBubble");
                Ui.Canvas(f).Deselect();
                // Any question the Right key raises is answered No, and browsing with the arrow
                // must not write a.png into the sibling folder.
                using (Ui.Answer("No")) Ui.Call(f, "OnKeyDown", f, new System.Windows.Forms.KeyEventArgs(System.Windows.Forms.Keys.Right));
                Assert.False(File.Exists(Path.Combine(outDir, "a.png")));
                // With auto-save on, Next writes a.png to dir_serif and moves to the second page,
                // index 1.
                Ui.Field<System.Windows.Forms.Button>(f, "_btnNext").PerformClick();
                Assert.True(File.Exists(Path.Combine(outDir, "a.png")));
                Assert.Equal(1, Ui.Field<int>(f, "_currentFileIdx"));
                Ui.Field<System.Windows.Forms.CheckBox>(f, "_chkAutoSave").Checked = false;
                Ui.Close(f);
            });
        }
    }
}
