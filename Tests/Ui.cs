using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace DORMEVEL.Tests
{
    /// <summary>
    /// One UI thread with a message loop for every window of the test run, as the program has one.
    /// Message boxes the code shows are closed and their texts kept in Dialogs.
    /// </summary>
    static class Ui
    {
        static Form _host;
        public static readonly List<string> Dialogs = new List<string>();
        public static readonly List<Exception> Errors = new List<Exception>();

        static Ui()
        {
            var ready = new ManualResetEventSlim();
            Form host = null;
            var thread = new Thread(() =>
            {
                Application.ThreadException += (s, e) => { if (e.Exception is ThreadAbortException) return; lock (Errors) Errors.Add(e.Exception); Console.WriteLine("UI thread: " + e.Exception); };
                host = new Form { ShowInTaskbar = false };
                _ = host.Handle;
                var closer = new System.Windows.Forms.Timer { Interval = 100 };
                closer.Tick += (s, e) => CloseMessageBoxes();
                closer.Start();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            _host = host;
        }

        public static T Run<T>(Func<T> f) => (T)_host.Invoke(f);
        public static void Run(Action a) => _host.Invoke(a);

        /// <summary>Waits until the condition, checked on the UI thread, holds.</summary>
        public static void Until(Func<bool> condition, string what, int timeoutMs = 30000)
        {
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!Run(condition))
            {
                if (DateTime.Now > end) throw new TimeoutException("waiting for " + what);
                Thread.Sleep(100);
            }
        }

        public static T Find<T>(Control root, string name) where T : Control =>
            (T)root.Controls.Find(name, true).First();

        static void CloseMessageBoxes()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (f.GetType().FullName.Contains("MessageBox"))
                {
                    lock (Dialogs) Dialogs.Add(f.Text + ": " + string.Join(" ", Texts(f)));
                    f.Close();
                }
            }
        }

        static IEnumerable<string> Texts(Control c) =>
            new[] { c.Text }.Concat(c.Controls.Cast<Control>().SelectMany(Texts)).Where(t => !string.IsNullOrEmpty(t));
    }
}
