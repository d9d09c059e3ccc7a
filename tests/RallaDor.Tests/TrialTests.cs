/*
 * Uses up the trial save allowance, checks that one more save writes nothing, and checks that a
 * newly created main window still shows the used-up status, so the count is kept outside the form.
 */
using System.IO;
using Xunit;

namespace RallaDor.Tests
{
    /// <summary>
    /// The name sorts this collection last under the name-based orderer, because every later save
    /// would be refused.
    /// </summary>
    [Collection("zz trial")]
    public class TrialTests
    {
        [Fact]
        public void SavingPastTheLimitIsRefusedAndTheCountSurvivesARestart()
        {
            Ui.Run(() =>
            {
                string dir = Ui.TempDir();
                Ui.Page(dir, "p.png");
                var f = Ui.Main();
                Ui.Call(f, "LoadFolder", dir);
                AppSettings.SaveDest = SaveDestMode.SiblingFolder;
                AppSettings.SaveName = SaveNameMode.SameName;
                AppSettings.SaveFormat = "png";
                AppSettings.BackupOverwritten = false;
                Ui.Call(f, "AddBubble");
                string saved = Path.Combine(dir + "_serif", "p.png");
                using (Ui.Answer())
                {
                    for (int i = 0; i < TrialLimits.MaxSaves; i++) Ui.Call(f, "SaveImage");
                    Assert.Contains("使い切り", TrialLimits.StatusText);
                    // Deleting the saved file lets the final File.Exists check show that the extra
                    // save wrote nothing.
                    File.Delete(saved);
                    Ui.Call(f, "SaveImage");
                }
                Assert.False(File.Exists(saved));
                Ui.Close(f);
                var again = Ui.Main();
                Assert.Contains("使い切り", Ui.Field<System.Windows.Forms.Label>(again, "_lblTrialStatus").Text);
                Ui.Close(again);
            });
        }
    }
}
