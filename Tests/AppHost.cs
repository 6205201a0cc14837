using System;
using System.Windows.Forms;
using DORMEVEL.WinForms;

namespace DORMEVEL.Tests
{
    /// <summary>
    /// Run as a program, the desktop program past the licence check as Program.Main goes on after
    /// activation, for the job that ends the process (the app update exits it).
    /// </summary>
    static class AppHost
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Program.LoadConfig();
            QuarantineDatabase.Initialize();
            Application.Run(new MainForm());
        }
    }
}
