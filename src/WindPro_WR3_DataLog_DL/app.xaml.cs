/*
 * Sets up startup and handles unhandled dispatcher exceptions. Startup clears the Alt+Left back
 * gesture and sets the main window. The exception handler shows the error, appends it to a log
 * beside the executable, then marks it handled so the process keeps running.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace WindPro_WR3_DataLog_DL
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            //消除浏览器后退 Alt+Left
            NavigationCommands.BrowseBack.InputGestures.Clear();
            StartupUri = new System.Uri("MainWindow.xaml", UriKind.Relative);
            base.OnStartup(e);
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show("Unhandled exception occurred: \n" + e.Exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            //LOG
            using (StreamWriter outputFile = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Error_Log.txt"), true))
            {
                outputFile.WriteLine($"{DateTime.Now}-----\nException：{e.Exception.Source}\n-----Message:{e.Exception.Message}\n");
            };
            e.Handled = true; //设置为true程序不会crash
        }
    }
}
