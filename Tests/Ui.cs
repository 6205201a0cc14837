using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace DORMEVEL.Tests
{
    /// <summary>
    /// One UI thread with a message loop for every window of the test run, as the program has one.
    /// Message boxes the code shows are answered (Yes, else OK) and their texts kept in Dialogs.
    /// </summary>
    static class Ui
    {
        static Form _host;
        public static readonly List<string> Dialogs = new List<string>();
        /// <summary>What the UI thread threw: each would have ended the program.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();
        /// <summary>The button pressed on the program's own message dialogs (DynamicMessageBox).</summary>
        public static string DynamicAnswer = "OK";
        /// <summary>While set, the program's message boxes stay open, as with a user who has not read them yet.</summary>
        public static volatile bool Hold;
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        static Ui()
        {
            var ready = new ManualResetEventSlim();
            Form host = null;
            var thread = new Thread(() =>
            {
                // Reported here rather than in Mono's modal error dialog, which would stop the UI thread.
                Application.ThreadException += (s, e) =>
                {
                    if (e.Exception is ThreadAbortException) return;
                    Console.WriteLine("UI thread: " + e.Exception);
                    lock (Errors) Errors.Add(e.Exception);
                };
                host = new Form { ShowInTaskbar = false };
                _ = host.Handle;
                var closer = new System.Windows.Forms.Timer { Interval = 100 };
                closer.Tick += (s, e) => AnswerMessageBoxes();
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
        /// <summary>For actions that open a modal dialog: runs them without waiting.</summary>
        public static void Post(Action a) => _host.BeginInvoke(a);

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

        public static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>A user's click: the control's MouseClick and Click events.</summary>
        public static void Click(Control c)
        {
            typeof(Control).GetMethod("OnMouseClick", Any).Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0) });
            c.GetType().GetMethod("OnClick", Any).Invoke(c, new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// A user's click through the X server (xdotool), at a point of the control (its middle
        /// unless given), taking the toolkit's own mouse path; then the pointer moves away.
        /// </summary>
        public static void XClick(Control c, Point? at = null)
        {
            var p = Run(() => { c.FindForm().Activate(); return c.PointToScreen(at ?? new Point(c.Width / 2, c.Height / 2)); });
            Thread.Sleep(300);
            Xdotool($"mousemove {p.X} {p.Y} sleep 0.2 click 1 sleep 0.5 mousemove 0 0");
            Thread.Sleep(500);
        }

        /// <summary>How many windows with this title are mapped (shown) on the X screen.</summary>
        public static int Mapped(string title) => Xdotool($"search --onlyvisible --name \"{title}\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;

        static string Xdotool(string args)
        {
            using var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        /// <summary>Waits for an open window of type T (a dialog the code shows).</summary>
        public static T WaitForForm<T>(Func<T, bool> match = null) where T : Form
        {
            T form = null;
            Until(() => (form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (match == null || match(f)))) != null, typeof(T).Name);
            return form;
        }

        /// <summary>Answers the open file or folder dialog with a path, as a user choosing it and pressing OK.</summary>
        public static void ChooseFile(string path)
        {
            var form = WaitForForm<Form>(f => f.GetType().Name == "DialogForm");
            Thread.Sleep(1000); // Mono's file view fills itself on a thread; closing before that hangs the dialog
            Run(() =>
            {
                var dialog = form.GetType().GetField("owner", Any).GetValue(form);
                if (dialog is FolderBrowserDialog folders)
                {
                    folders.SelectedPath = path;
                    ((Button)typeof(FolderBrowserDialog).GetField("okButton", Any).GetValue(folders)).PerformClick();
                    return;
                }
                ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Any).GetValue(dialog)).Text = path;
                ((Button)typeof(FileDialog).GetField("openSaveButton", Any).GetValue(dialog)).PerformClick();
            });
        }

        static void AnswerMessageBoxes()
        {
            if (Hold) return;
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (f is EltavikAV.Win.DynamicMessageBox box && f.Visible)
                {
                    var button = All(box).OfType<Button>().FirstOrDefault(b => b.Text == DynamicAnswer || b.Text == "OK");
                    if (button == null) continue;
                    lock (Dialogs) Dialogs.Add(box.Text + ": " + string.Join(" ", All(box).OfType<Label>().Select(l => l.Text)));
                    button.PerformClick();
                    continue;
                }
                if (f.GetType().FullName != "System.Windows.Forms.MessageBox+MessageBoxForm" || !f.Visible) continue;
                lock (Dialogs) Dialogs.Add(f.Text + ": " + f.GetType().GetField("msgbox_text", Any).GetValue(f));
                var buttons = (Button[])f.GetType().GetField("buttons", Any).GetValue(f);
                var answer = buttons?.FirstOrDefault(b => b != null && b.Text.Replace("&", "") == "Yes")
                          ?? buttons?.FirstOrDefault(b => b != null && b.Text.Replace("&", "") == "OK");
                if (answer != null) answer.PerformClick(); else f.Close();
            }
        }

        public static bool Shown(string text)
        {
            lock (Dialogs) return Dialogs.Any(d => d.Contains(text));
        }
    }
}
