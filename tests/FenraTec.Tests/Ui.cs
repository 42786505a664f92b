using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenraTec.Tests
{
    /// <summary>
    /// Runs every test body on one UI thread, pumps its messages, and answers the modal windows
    /// (message boxes, dialogs) that the program opens, so that no test waits on a click.
    /// </summary>
    internal static class Ui
    {
        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        /// <summary>Texts of the message boxes shown, in order.</summary>
        public static readonly List<string> Messages = new List<string>();

        static Ui()
        {
            // Settings, the session and Mono's registry go to a folder of the test run's own.
            string config = Path.Combine(Path.GetTempPath(), "FenraTec.Tests." + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(config);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(config, "registry"));

            Thread thread = new Thread(delegate()
            {
                foreach (Action action in work.GetConsumingEnumerable())
                    action();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static string ConfigDir
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "FenraTec"); }
        }

        public static void Run(Action body)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                work.Add(delegate
                {
                    try { body(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static bool Pump(Func<bool> until, int timeoutMs = 20000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!until())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>
        /// Runs body while each modal window that comes to the top is handed to answer. A message
        /// box's text is added to Messages first. Answers must not block: clicks are posted. A
        /// window left unanswered for 20 s is closed, and the test fails.
        /// </summary>
        public static void WithDialogs(Action<Form> answer, Action body)
        {
            Form last = null;
            Stopwatch since = Stopwatch.StartNew();
            string stuck = null;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                Form top = null;
                foreach (Form form in Application.OpenForms)
                    if (form.Modal && form.Visible)
                        top = form;
                if (top == null || top == last)
                {
                    if (top != null && since.ElapsedMilliseconds > 20000)
                    {
                        stuck = top.Text + " " + MessageText(top);
                        top.Close();
                    }
                    return;
                }
                last = top;
                since.Restart();
                string text = MessageText(top);
                if (text != null)
                    Messages.Add(text);
                answer(top);
            };
            Messages.Clear();
            timer.Start();
            try
            {
                body();
            }
            finally
            {
                timer.Stop();
                timer.Dispose();
            }
            Assert.True(stuck == null, "unanswered window: " + stuck);
        }

        public static string MessageText(Form form)
        {
            FieldInfo field = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return field == null ? null : (string)field.GetValue(form);
        }

        public static void Reply(Form form, DialogResult result)
        {
            form.BeginInvoke((Action)delegate { form.DialogResult = result; });
        }

        public static void Click(Control root, string buttonName)
        {
            Button button = (Button)Find<Control>(root, buttonName);
            root.BeginInvoke((Action)button.PerformClick);
        }

        public static T Find<T>(Control root, string name) where T : Control
        {
            Control[] found = root.Controls.Find(name, true);
            Assert.True(found.Length > 0, "no control " + name);
            return (T)found[0];
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static object Call(object owner, string method, params object[] args)
        {
            return owner.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);
        }

        /// <summary>Holds Shift down, or lets it go, in Mono's X11 keyboard state.</summary>
        public static void Shift(bool down)
        {
            object keyboard = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11")
                .GetField("Keyboard", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Field<byte[]>(keyboard, "key_state_table")[(int)Keys.ShiftKey] = (byte)(down ? 0x80 : 0);
        }

        [DllImport("libc")]
        private static extern int setfsuid(int uid);

        /// <summary>
        /// Runs body with this thread's file access checked as user nobody, so that a folder with
        /// no rights for others can't be read, also when the tests run as root.
        /// </summary>
        public static void AsNobody(Action body)
        {
            setfsuid(65534);
            try { body(); }
            finally { setfsuid(0); }
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "FenraTec.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
