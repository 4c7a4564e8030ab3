/*
 * Starts the Windows Forms app with its default configuration and runs MainForm until that window
 * closes.
 */
using System;
using System.Windows.Forms;

namespace ERWebWatcher
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
        }
    }
}
