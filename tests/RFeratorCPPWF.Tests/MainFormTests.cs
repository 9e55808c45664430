/*
 * Drives the real MainForm: it clicks the first Start button, which belongs to the dongle row, and
 * waits for the dongle's display text to appear.
 */
using System.Diagnostics;
using System.Windows.Forms;
using RFeratorCPPWF;
using Xunit;

namespace RFeratorCPPWF.Tests
{
    public class MainFormTests
    {
        // The first control, depth first, whose text starts with the given text.
        private static Control Find(Control parent, string text)
        {
            foreach (Control c in parent.Controls)
            {
                if (c.Text.StartsWith(text))
                    return c;
                Control inner = Find(c, text);
                if (inner != null)
                    return inner;
            }
            return null;
        }

        [Fact]
        public void StartButton_ShowsTheConnectedDongle()
        {
            using (Rig rig = new Rig())
            using (MainForm form = new MainForm())
            {
                rig.Plug(Rig.Dongle);
                form.Show();
                ((Button)Find(form, "Start")).PerformClick();
                Stopwatch waited = Stopwatch.StartNew();
                // State texts reach the form through BeginInvoke from other threads, so the loop
                // pumps messages with DoEvents for at most 10 seconds.
                while (Find(form, "RF Dongle Connected: Serial Num D4100107") == null && waited.ElapsedMilliseconds < 10000)
                    Application.DoEvents();
                // Controls[0] is the page panel, and its first child is the dongle state label.
                Assert.Equal("RF Dongle Connected: Serial Num D4100107", form.Controls[0].Controls[0].Text);
                form.Close();
            }
        }
    }
}
