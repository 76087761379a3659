/*
 * Turns off the Expect: 100-continue handshake process-wide, then runs the WPF application until
 * MainWindow closes.
 */
using System;
using System.Windows;

namespace GatherLinkWindows
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            System.Net.ServicePointManager.Expect100Continue = false;
            var application = new Application();
            application.ShutdownMode = ShutdownMode.OnMainWindowClose;
            application.Run(new MainWindow());
        }
    }
}
