/*
 * Wraps two message boxes in a Form subclass: a three-button box with custom captions whose result
 * is cast to ExcelChoiceRes, and a plain pass-through to the WPF MessageBox.
 */
using System.Windows.Forms;

namespace WindPro_WR3_DataLog_DL.Dialog
{
    class DefMessageBox : Form
    {
        public enum ExcelChoiceRes {None,OK, Cancel, Abort, Retry, Ignore, xlsx, xls};

        public DefMessageBox()
        {
        }
         public ExcelChoiceRes ShowExcelExtension(string Title, string Msg, string[] buttonArr)
        {
            // The cast works by number, and ExcelChoiceRes follows the numbering of DialogResult.
            // If the result is a DialogResult, Yes (6) becomes xlsx, No (7) becomes xls and Cancel
            // (2) stays Cancel.
            return ((ExcelChoiceRes)MessageBoxEX.Show(Msg,Title, MessageBoxButtons.YesNoCancel, buttonArr));
        }
        public System.Windows.MessageBoxResult ShowCommonDialog(string Title, string Msg, System.Windows.MessageBoxButton mBt_Type, System.Windows.MessageBoxImage mIcon)
        {
            return System.Windows.MessageBox.Show(Msg, Title, mBt_Type, mIcon);
        }
    }
}
