/*
 * Opens the main window on the UI thread, checks that it is shown with the trial-marked title,
 * then closes and disposes it.
 */
using System.Windows.Forms;
using Xunit;

namespace RallaDor.Tests
{
    public class StartupTests
    {
        [Fact]
        public void MainWindowOpensAndCloses()
        {
            Ui.Run(() =>
            {
                var f = Ui.Main();
                Assert.True(f.Visible);
                Assert.Equal("RallaDor [体験版]", f.Text);
                f.Close();
                f.Dispose();
            });
        }
    }
}
