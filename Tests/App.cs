using System;
using System.IO;
using DORMEVEL.WinForms;

namespace DORMEVEL.Tests
{
    /// <summary>
    /// The desktop program as Program.Main joins it after activation: the quarantine table, then one
    /// MainForm shown, shared by the tests that run behind the licence check. The heartbeat is not
    /// started: the licence server always answers expired, which locks protection down.
    /// </summary>
    static class App
    {
        static MainForm _main;

        public static MainForm Main
        {
            get
            {
                if (_main == null)
                {
                    QuarantineDatabase.Initialize();
                    _main = Ui.Run(() => { var f = new MainForm(); f.Show(); return f; });
                    Ui.Until(() => MainForm.Instance == _main, "the main window to load");
                    // The tray icon goes before the display does; finalised later it hangs the runner's unload.
                    var tray = (System.Windows.Forms.NotifyIcon)typeof(MainForm).GetField("_tray", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(_main);
                    AppDomain.CurrentDomain.DomainUnload += (s, e) => { try { Ui.Run(() => tray.Dispose()); } catch { } };
                }
                return _main;
            }
        }
    }
}
