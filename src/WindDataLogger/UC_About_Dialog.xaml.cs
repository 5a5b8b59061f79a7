/*
 * Backs an about window whose buttons report back through a delegate the owner supplies: OK and
 * the close handler pass true, and Cancel passes false.
 */
using System.Windows;
using System.Windows.Controls;

namespace WindDataLogger
{
    /// <summary>
    /// UC_About_Dialog.xaml 的交互逻辑
    /// </summary>
    public partial class UC_About_Dialog : Window
    {
        /// <summary>
        /// Dialog 关闭时传递 DialogResult 到 MainWindow
        /// </summary>
        /// <param name="IsInterrupt"></param>
        public delegate void UC_About_Dialog_DialogCloseEvent(bool IsInterrupt);
        /// <summary>
        /// Each of the three handlers calls this delegate without a null check, so the owner must
        /// assign it before the window can raise them.
        /// </summary>
        public UC_About_Dialog_DialogCloseEvent mUC_About_Dialog_DialogCloseEvent;
        public UC_About_Dialog()
        {
            InitializeComponent();
        }

        private void Cancel_BT_Click(object sender, RoutedEventArgs e)
        {
            mUC_About_Dialog_DialogCloseEvent(false);
        }

        private void OK_BT_Click(object sender, RoutedEventArgs e)
        {
            mUC_About_Dialog_DialogCloseEvent(true);
        }

        private void OnAboutDialogCloseEvent(object sender, RoutedEventArgs e)
        {
            mUC_About_Dialog_DialogCloseEvent(true);
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Starts a process for the fixed address, and the window does not wait for it or track
            // it.
            System.Diagnostics.Process.Start("https://vendor.example");
        }

        public delegate void SendMessage(string value);
        public SendMessage sendMessage;
    }
}
