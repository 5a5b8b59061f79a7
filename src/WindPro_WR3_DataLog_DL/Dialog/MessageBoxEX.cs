/*
 * Shows a modal dialog that works like MessageBox.Show, except that the caller supplies the button
 * labels, and returns the DialogResult of the button pressed. Show builds the form in code. It
 * stacks the message label above a row of buttons, using auto-sized flow panels. A static table
 * indexed by the MessageBoxButtons value gives the result for each button.
 */
using System.Windows.Forms;

namespace WindPro_WR3_DataLog_DL.Dialog
{
    /// <summary>
    /// A modal message box like MessageBox.Show, whose buttons carry the given titles.
    /// </summary>
    class MessageBoxEX : Form
    {
        /// <summary>
        /// The results of the buttons of each MessageBoxButtons value, indexed by that value.
        /// </summary>
        private static readonly DialogResult[][] ButtonResults = new DialogResult[][]
        {
            new DialogResult[] { DialogResult.OK },
            new DialogResult[] { DialogResult.OK, DialogResult.Cancel },
            new DialogResult[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore },
            new DialogResult[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel },
            new DialogResult[] { DialogResult.Yes, DialogResult.No },
            new DialogResult[] { DialogResult.Retry, DialogResult.Cancel }
        };

        /// <summary>
        /// Returns the DialogResult of the button pressed; buttonTitles[i] is the title of button i.
        /// </summary>
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, string[] buttonTitles)
        {
            using (MessageBoxEX box = new MessageBoxEX())
            {
                box.Text = caption;
                box.FormBorderStyle = FormBorderStyle.FixedDialog;
                box.StartPosition = FormStartPosition.CenterScreen;
                box.MinimizeBox = false;
                box.MaximizeBox = false;
                // GrowAndShrink lets the form fit its panels exactly, so no fixed size is ever
                // set.
                box.AutoSize = true;
                box.AutoSizeMode = AutoSizeMode.GrowAndShrink;

                FlowLayoutPanel layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(10) };
                // A maximum height of 0 leaves the height unlimited, so long text wraps at 400
                // pixels and grows downward.
                layout.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new System.Drawing.Size(400, 0), Margin = new Padding(3, 3, 3, 15) });
                FlowLayoutPanel buttonPanel = new FlowLayoutPanel { WrapContents = false, AutoSize = true };
                // The enum's integer value picks the row, e.g. YesNoCancel (3) gives Yes, No,
                // Cancel. buttonTitles needs at least that many entries, or buttonTitles[i] throws
                // IndexOutOfRangeException.
                DialogResult[] results = ButtonResults[(int)buttons];
                for (int i = 0; i < results.Length; i++)
                {
                    Button bt = new Button { Text = buttonTitles[i], DialogResult = results[i] };
                    buttonPanel.Controls.Add(bt);
                    // Escape maps to a button only when the set contains Cancel; the other sets
                    // leave CancelButton unset.
                    if (results[i] == DialogResult.Cancel)
                    {
                        box.CancelButton = bt;
                    }
                }
                layout.Controls.Add(buttonPanel);
                box.Controls.Add(layout);
                // ShowDialog blocks until a button's DialogResult closes the form, and the using
                // block disposes the form after the result is taken.
                return box.ShowDialog();
            }
        }
    }
}
