/*
 * Shared test plumbing: Ui runs every test body on one STA thread and pumps its messages, Priv
 * reaches private members by reflection, ModalAnswerer closes modal boxes on a timer, and Harness
 * opens and closes MainForm with the environment set up for it. Test parallelism is off for the
 * whole assembly because the tests share environment variables, static program state, the state
 * folder and the registry. Harness's static constructor runs once before its first use; it removes
 * the USB registry key and clears the update and loc files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Azylee.WinformSkin.FormUI.Toast;
using FastCat.Views.MainViews;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FastCat.Tests
{
    /// <summary>Runs test bodies on one UI thread, as the program runs on one.</summary>
    static class Ui
    {
        /// <summary>
        /// Queue of test bodies that the single UI thread takes one at a time, in order.
        /// </summary>
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        static Ui()
        {
            // The thread never ends on its own; as a background thread it does not keep the test
            // process alive.
            var thread = new Thread(() => { foreach (var a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action body)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                // The body's exception is caught on the UI thread so that thread keeps serving
                // later tests, and done is set in every case so Wait cannot hang.
                work.Add(() => { try { body(); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
                done.Wait();
            }
            // Rethrown on the test's own thread so xUnit reports the failure, with the original as
            // the inner exception.
            if (error != null) throw new Exception(error.Message, error);
        }

        /// <summary>Pumps the UI thread's messages until the condition holds.</summary>
        public static void PumpUntil(Func<bool> condition, int timeoutMs = 10000, string what = "condition")
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("timed out waiting for " + what);
                // DoEvents lets timers, ModalAnswerer's among them, and posted callbacks run while
                // waiting; the sleep keeps the loop from spinning.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// The extra second keeps PumpUntil's own timeout from firing before the wait is over.
        /// </summary>
        public static void Pump(int ms) { var until = DateTime.UtcNow.AddMilliseconds(ms); PumpUntil(() => DateTime.UtcNow > until, ms + 1000); }
    }

    /// <summary>Reads and calls the program's private members.</summary>
    static class Priv
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        static FieldInfo Field(Type t, string name)
        {
            // Walks up the base types, because GetField does not return private fields declared on
            // a base class.
            for (; t != null; t = t.BaseType) { var f = t.GetField(name, All); if (f != null) return f; }
            throw new MissingFieldException(name);
        }

        public static T Get<T>(object target, string name) => (T)Field(target.GetType(), name).GetValue(target);
        public static T Static<T>(Type type, string name) => (T)Field(type, name).GetValue(null);
        public static void Set(object target, string name, object value) => Field(target.GetType(), name).SetValue(target, value);

        public static object Call(object target, string name, params object[] args) => CallOn(target.GetType(), target, name, args);
        public static object CallStatic(Type type, string name, params object[] args) => CallOn(type, null, name, args);

        static object CallOn(Type type, object target, string name, object[] args)
        {
            // Takes the first method with this name and argument count, so overloads with the same
            // count are not told apart by their types.
            var method = type.GetMethods(All).First(m => m.Name == name && m.GetParameters().Length == args.Length);
            try { return method.Invoke(target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }
    }

    /// <summary>Answers the modal boxes that the program shows, and keeps what they said.</summary>
    sealed class ModalAnswerer : IDisposable
    {
        public readonly List<string> Seen = new List<string>();
        /// <summary>
        /// A Windows Forms timer ticks on the thread that pumps messages, so it still fires while a
        /// modal loop runs on the UI thread.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };

        public ModalAnswerer(DialogResult answer, Func<Form, bool> handle = null)
        {
            timer.Tick += delegate
            {
                // ToList copies the open forms, so closing one during the loop does not change the
                // collection being enumerated.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!form.Modal || form.IsDisposed || !form.Visible) continue;
                    // A form is recorded on every tick while it stays open, so a dialog a handler
                    // keeps open appears in Seen more than once.
                    Seen.Add(form.Text + "|" + MessageText(form));
                    // Setting DialogResult on a modal form closes it; a handler that returns true
                    // has dealt with the form itself.
                    if (handle == null || !handle(form)) form.DialogResult = answer;
                }
            };
            timer.Start();
        }

        static string MessageText(Form form)
        {
            // The message is read from a private msgbox_text field when the form type has one;
            // other forms give an empty message.
            var field = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return field == null ? "" : Convert.ToString(field.GetValue(form));
        }

        public void Dispose() { timer.Stop(); timer.Dispose(); }
    }

    /// <summary>The program as Program.Main starts it, against the stand-ins on this machine.</summary>
    static class Harness
    {
        /// <summary>
        /// Folder of named state files that the local servers read; an environment variable
        /// overrides the default under the temp folder.
        /// </summary>
        public static readonly string State = Environment.GetEnvironmentVariable("FASTCAT_STANDIN_STATE") ?? Path.Combine(Path.GetTempPath(), "fastcat-standin");

        /// <summary>
        /// Registry path of the USB device entry with this vendor and product id.
        /// </summary>
        public static readonly string AppleUsbKey = @"SYSTEM\CurrentControlSet\Enum\USB\VID_05AC&PID_12A8";

        static Harness()
        {
            // Removes any entry for that device; false means no exception when the key is absent.
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(AppleUsbKey, false);
            // Every form the tests open keeps its driver watcher on a pool thread, as the one
            // form of the program does; enough threads keep later forms' work from queueing.
            ThreadPool.SetMinThreads(64, 64);
            Reset();
            WriteState("update", null);
            WriteState("loc", null);
        }

        /// <summary>No USB device and no core script unless a test plays one.</summary>
        static void Reset()
        {
            // An empty temp folder as the USB sysfs root means no device is found.
            Environment.SetEnvironmentVariable("FASTCAT_USB_SYSFS", TempDir());
            Environment.SetEnvironmentVariable("FASTCAT_CORE_SCRIPT", null);
        }

        /// <summary>Plugs in Android phones (Google's vendor id) with these serials.</summary>
        public static string PlugAndroid(params string[] serials)
        {
            string sysfs = TempDir();
            // Device folders are named 1-1, 1-2 and so on, one per serial, all with the same
            // vendor and product ids.
            for (int i = 0; i < serials.Length; i++) AddUsbDevice(sysfs, "1-" + (i + 1), "18d1", "4ee7", serials[i]);
            Environment.SetEnvironmentVariable("FASTCAT_USB_SYSFS", sysfs);
            return sysfs;
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fastcat-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A USB device folder as sysfs shows it.</summary>
        public static string AddUsbDevice(string sysfs, string name, string vid, string pid, string serial)
        {
            string dir = Path.Combine(sysfs, name);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "idVendor"), vid + "\n");
            File.WriteAllText(Path.Combine(dir, "idProduct"), pid + "\n");
            // A null serial leaves out the serial file, as for a device without one.
            if (serial != null) File.WriteAllText(Path.Combine(dir, "serial"), serial + "\n");
            return dir;
        }

        public static void WriteState(string name, string text)
        {
            Directory.CreateDirectory(State);
            string path = Path.Combine(State, name);
            // Null deletes the file; File.Delete does nothing when the file is absent.
            if (text == null) File.Delete(path); else File.WriteAllText(path, text);
        }

        public static MainForm OpenMainForm()
        {
            var form = new MainForm();
            // Sets the form and a toast, shared across tests, on AppState, where the program's
            // other code looks for them.
            AppState.MainUI = form;
            AppState.Toast = AppState.Toast ?? new ToastForm();
            form.Show();
            // Waits until the form's startup update gate is no longer pending, so tests start from
            // the state after that check.
            Ui.PumpUntil(() => !Priv.Get<bool>(form, "_startupUpdateGatePending"), 15000, "the startup update gate");
            return form;
        }

        public static void Close(MainForm form)
        {
            // Set first so Close really closes instead of hiding to the tray.
            Priv.Set(form, "_reallyExit", true);
            form.Close();
            form.Dispose();
            Application.DoEvents();
            // Restores the no-device, no-script environment for the next test.
            Reset();
        }

        public static void WithMainForm(Action<MainForm> body)
        {
            Ui.Run(() =>
            {
                var form = OpenMainForm();
                try { body(form); }
                finally { Close(form); }
            });
        }

        public static string Pill(MainForm form) => Priv.Get<Label>(form, "lblStatusPill").Text;

        public static ToolStripMenuItem MenuItem(MainForm form, string top, string text)
        {
            var menu = Priv.Get<MenuStrip>(form, "MSMain");
            var topItem = menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == top);
            // A missing item gives null, which tests can assert on; a missing top-level menu
            // throws instead.
            return topItem.DropDownItems.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Text == text);
        }

        /// <summary>Plays core lines through FastCatCore into the form, as the core hands them over.</summary>
        public static void PlayCore(MainForm form, params string[] lines)
        {
            // Writes the lines to a script file that the core reads through an environment
            // variable, and sets the interval variable to 10 ms.
            string script = Path.Combine(Path.GetTempPath(), "fastcat-core-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllLines(script, lines);
            Environment.SetEnvironmentVariable("FASTCAT_CORE_SCRIPT", script);
            Environment.SetEnvironmentVariable("FASTCAT_CORE_INTERVAL_MS", "10");
            // Stops the core before Init so the new callback and script take effect when USB
            // starts again.
            FastCatCore.StopAll();
            FastCatCore.Init((tag, line) => Priv.Call(form, "OnCoreLine", tag, line));
            FastCatCore.StartUsb();
        }
    }
}
