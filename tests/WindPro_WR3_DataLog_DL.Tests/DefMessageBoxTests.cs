/*
 * Tests DefMessageBox.ShowExcelExtension by pressing one of its buttons from a Windows Forms
 * timer. The dialog's modal loop blocks the test thread but keeps dispatching Tick events. The
 * test then checks the returned choice, the caption and that the pressed button lies inside the
 * box.
 */
using System.Linq;
using System.Windows.Forms;
using WindPro_WR3_DataLog_DL.Dialog;
using Xunit;

namespace WindPro_WR3_DataLog_DL.Tests
{
    public class DefMessageBoxTests
    {
        [Theory]
        // The button's title is also the name of the ExcelChoiceRes it must answer.
        [InlineData("xlsx")]
        [InlineData("xls")]
        [InlineData("Cancel")]
        public void ShowExcelExtensionAnswersThePressedButton(string pressed)
        {
            string caption = null;
            bool inside = false;
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // Until the modal box opens, this returns and the timer keeps ticking.
                Form box = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
                if (box == null)
                {
                    return;
                }
                // Stopping before the click ensures that only one button is ever pressed.
                timer.Stop();
                caption = box.Text;
                Button button = FindButton(box, pressed);
                // Maps the button's bounds to screen coordinates and then into the box's client
                // coordinates, so both rectangles share one origin.
                inside = box.ClientRectangle.Contains(box.RectangleToClient(button.RectangleToScreen(button.ClientRectangle)));
                button.PerformClick();
            };
            timer.Start();

            DefMessageBox.ExcelChoiceRes res = new DefMessageBox().ShowExcelExtension("Export", "Choose a format", new[] { "xlsx", "xls", "Cancel" });

            timer.Dispose();
            Assert.Equal(pressed, res.ToString());
            Assert.Equal("Export", caption);
            Assert.True(inside, pressed + " lies outside the box");
        }

        /// <summary>
        /// Searches the control tree depth first, because buttons may sit inside panels. Returns
        /// null when no button anywhere has the text.
        /// </summary>
        private static Button FindButton(Control parent, string text)
        {
            foreach (Control c in parent.Controls)
            {
                Button found = c as Button;
                if (found == null || found.Text != text)
                {
                    found = FindButton(c, text);
                }
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
