/*
 * Tests the material library: pasting keeps the image's aspect ratio, the random pick draws only
 * from the filtered list, delete moves files to the trash folder, and rename carries tags along.
 * WithMaterials builds the shared setup for each test.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RallaDor.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Builds a temporary material root holding one 60 by 40 PNG named ハート.png, then opens a
        /// one-page folder so pastes have a canvas. It points the settings at the root with no
        /// subfolder and refreshes the list; both paths come back through out parameters.
        /// </summary>
        static MainForm WithMaterials(out string root, out string mat)
        {
            root = Ui.TempDir();
            mat = Path.Combine(root, "ハート.png");
            using (var b = new Bitmap(60, 40)) { using (var g = Graphics.FromImage(b)) g.FillEllipse(Brushes.Black, 0, 0, 60, 40); b.Save(mat); }
            string pages = Ui.TempDir();
            Ui.Page(pages, "p.png");
            var f = Ui.Main();
            Ui.Call(f, "LoadFolder", pages);
            AppSettings.MaterialFolder = root;
            AppSettings.MaterialSubFolder = "";
            Ui.Call(f, "RefreshMaterialList");
            return f;
        }

        [Fact]
        public void SelectedMaterialIsPastedKeepingItsAspect()
        {
            Ui.Run(() =>
            {
                var f = WithMaterials(out string root, out string mat);
                var list = Ui.Field<MaterialLibraryView>(f, "_materialList");
                // The list fills over time, so selection is retried until the path is actually
                // selected.
                Assert.True(Ui.Pump(() => { list.SelectPath(mat); return list.SelectedPath == mat; }));
                Ui.Call(f, "PasteMaterial", list.SelectedPath);
                var b = Ui.Canvas(f).SelectedBubble;
                Assert.True(b.IsMaterial);
                Assert.Equal(mat, b.MaterialPath);
                // The pasted item must keep the ratio 40 / 60, about 0.67, which is checked to one
                // decimal place.
                Assert.Equal(40.0 / 60.0, (double)b.H / b.W, 1);
                Ui.Close(f);
            });
        }

        [Fact]
        public void GachaSelectsOnlyFromTheListedMaterials()
        {
            Ui.Run(() =>
            {
                var f = WithMaterials(out string root, out string mat);
                // ほし.png is an untagged copy and ゴミ.png sits in the trash folder. With subfolders
                // included, the 記号 filter must still leave only ハート.png, which the count of 1
                // confirms.
                File.Copy(mat, Path.Combine(root, "ほし.png"));
                Directory.CreateDirectory(Path.Combine(root, MaterialTrash.FolderName));
                File.Copy(mat, Path.Combine(root, MaterialTrash.FolderName, "ゴミ.png"));
                var tags = MaterialTagStore.Load(root);
                tags.Add(mat, "記号");
                tags.Save();
                AppSettings.MaterialIncludeSubfolders = true;
                Ui.Call(f, "RefreshMaterialList");
                var tagCombo = Ui.Field<ComboBox>(f, "_cmbMaterialTag");
                tagCombo.SelectedItem = tagCombo.Items.Cast<object>().First(x => x.ToString().Contains("記号"));
                var list = Ui.Field<MaterialLibraryView>(f, "_materialList");
                Assert.True(Ui.Pump(() => list.AllPaths.Count == 1));
                var status = Ui.Field<Label>(f, "_lblStatus");
                // With a single candidate, each of the twelve picks must name ハート in the status
                // label and select its path.
                for (int i = 0; i < 12; i++)
                {
                    Ui.Call(f, "GachaSelectMaterial");
                    Assert.Contains("ハート", status.Text);
                    Assert.Equal(mat, list.SelectedPath);
                }
                Ui.Close(f);
            });
        }

        [Fact]
        public void DeletedMaterialGoesToTheTrash()
        {
            Ui.Run(() =>
            {
                var f = WithMaterials(out string root, out string mat);
                var list = Ui.Field<MaterialLibraryView>(f, "_materialList");
                Assert.True(Ui.Pump(() => { list.SelectPath(mat); return list.SelectedPath == mat; }));
                // The Yes answer confirms the deletion: the file leaves the root and appears under
                // the same name in the trash folder.
                using (Ui.Answer("Yes")) Ui.Call(f, "DeleteSelectedMaterials");
                Assert.False(File.Exists(mat));
                Assert.True(File.Exists(Path.Combine(root, MaterialTrash.FolderName, "ハート.png")));
                Ui.Close(f);
            });
        }

        [Fact]
        public void RenameMovesTheFileAndKeepsItsTags()
        {
            Ui.Run(() =>
            {
                var f = WithMaterials(out string root, out string mat);
                var tags = MaterialTagStore.Load(root);
                tags.Add(mat, "記号");
                tags.Save();
                Ui.Call(f, "RefreshMaterialList");
                var list = Ui.Field<MaterialLibraryView>(f, "_materialList");
                Assert.True(Ui.Pump(() => { list.SelectPath(mat); return list.SelectedPath == mat; }));
                Ui.Field<TextBox>(f, "_txtMaterialRename").Text = "ほし";
                // The new name is given without an extension and the file keeps .png. Reloading
                // the tag store shows the tag now filed under the renamed path.
                Ui.Call(f, "RenameSelectedMaterial");
                string renamed = Path.Combine(root, "ほし.png");
                Assert.True(File.Exists(renamed));
                Assert.Contains("記号", MaterialTagStore.Load(root).TagsOf(renamed));
                Ui.Close(f);
            });
        }
    }
}
