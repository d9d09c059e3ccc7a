/*
 * Checks that importing a page writes a PNG with the same base name into the material root and
 * records the page's hash as visited. When the name clashes and the chosen answer is given, the
 * import writes a numbered copy instead.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace RallaDor.Tests
{
    public class MaterialImportTests
    {
        [Fact]
        public void ImportWritesPngsMarksThePageAndRenamesOnAClash()
        {
            Ui.Run(() =>
            {
                string root = Ui.TempDir();
                string page = Ui.Page(Ui.TempDir(), "page.jpg");
                var f = Ui.Main();
                AppSettings.MaterialFolder = root;
                AppSettings.MaterialSubFolder = "";
                using (var dlg = new MaterialImportForm(f))
                {
                    Ui.Call(dlg, "ImportPages", new List<string> { page }, false);
                    Assert.True(File.Exists(Path.Combine(root, "page.png")));
                    Assert.True(ImportHistoryStore.Load(root).IsVisited(ImportHistoryStore.ComputeHash(page)));
                    // The second import of the same page clashes with page.png. The chosen answer
                    // keeps the old file and writes page_2.png beside it.
                    using (Ui.Answer("別名で取り込む")) Ui.Call(dlg, "ImportPages", new List<string> { page }, false);
                    Assert.True(File.Exists(Path.Combine(root, "page_2.png")));
                    Assert.True(File.Exists(Path.Combine(root, "page.png")));
                }
                Ui.Close(f);
            });
        }
    }
}
