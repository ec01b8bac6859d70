using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RetroBlaster.Tests
{
    /// <summary>
    /// The programmer's stand-in (stubs/Programmer) behind a pty at /dev/ttyACM0, with a cartridge
    /// image and a save image in a fresh folder. The tests run with stubs/ptyshim preloaded.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public const string Port = "/dev/ttyACM0";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "rbtest-" + Guid.NewGuid().ToString("N"));
        private readonly Process socat;

        /// <param name="board">A fourth argument for the stand-in (the board kind), or none.</param>
        public StandIn(string model, byte[] cart = null, byte[] save = null, string board = null)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(CartPath, cart ?? new byte[0]);
            File.WriteAllBytes(SavePath, save ?? new byte[0]);
            File.Delete(Port);
            string dll = Path.Combine(Root, "stubs", "Programmer", "bin", "Debug", "net10.0", "Programmer.dll");
            socat = Process.Start(new ProcessStartInfo("socat",
                $"PTY,link={Port},raw,echo=0 \"EXEC:dotnet {dll} {model} {CartPath} {SavePath}{(board == null ? "" : " " + board)}\"") { UseShellExecute = false });
            for (int i = 0; i < 100 && !File.Exists(Port); i++)
            {
                Thread.Sleep(50);
            }
            Thread.Sleep(300);
        }

        public static string Root
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs")))
                {
                    dir = Path.GetDirectoryName(dir);
                }
                return dir;
            }
        }

        public string CartPath => Path.Combine(Folder, "cart.bin");
        public string SavePath => Path.Combine(Folder, "save.bin");
        public byte[] Cart => File.ReadAllBytes(CartPath);
        public byte[] Save => File.ReadAllBytes(SavePath);
        public string OutFile(string name) => Path.Combine(Folder, name);

        /// <summary>
        /// The port closes as soon as the last bytes are sent; gives the stand-in up to 10 s to
        /// take them into its image (a read that meets the image while the stand-in rewrites it
        /// counts as not done).
        /// </summary>
        public static void Settle(Func<bool> done)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    if (done())
                    {
                        return;
                    }
                }
                catch (IOException)
                {
                }
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // SIGTERM, so that socat removes its link.
            Process.Start("kill", socat.Id.ToString()).WaitForExit();
            socat.WaitForExit(2000);
            for (int i = 0; i < 40 && File.Exists(Port); i++)
            {
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>Reaches the form's private members as its own handlers do.</summary>
    public static class FormAccess
    {
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// A new form, loaded. It checks for updates at start only when autoUpdate is set (null: as
        /// the saved setting says), and it asks the update server's stand-in that UpdateTests
        /// starts on 127.0.0.1, never the real one.
        /// </summary>
        public static RetroBlaster2._0._1.RetroBlaster New(bool? autoUpdate = false)
        {
            var settings = (System.Configuration.ApplicationSettingsBase)typeof(RetroBlaster2._0._1.RetroBlaster).Assembly
                .GetType("RetroBlaster2._0._1.Properties.Settings").GetProperty("Default").GetValue(null);
            if (autoUpdate.HasValue)
            {
                settings["autoUpdate"] = autoUpdate.Value;
            }
            settings["updateServer"] = "http://127.0.0.1:48217/";
            var form = new RetroBlaster2._0._1.RetroBlaster();
            form.CreateControl();
            IntPtr handle = form.Handle;
            return form;
        }

        public static object Call(this RetroBlaster2._0._1.RetroBlaster form, string name, params object[] args)
        {
            try
            {
                return typeof(RetroBlaster2._0._1.RetroBlaster).GetMethod(name, All).Invoke(form, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        public static T Get<T>(this RetroBlaster2._0._1.RetroBlaster form, string name) =>
            (T)typeof(RetroBlaster2._0._1.RetroBlaster).GetField(name, All).GetValue(form);

        public static void Set(this RetroBlaster2._0._1.RetroBlaster form, string name, object value) =>
            typeof(RetroBlaster2._0._1.RetroBlaster).GetField(name, All).SetValue(form, value);

        /// <summary>Opens the port as every click handler does: Init(AutodetectRetroBlaster()), Open.</summary>
        public static System.IO.Ports.SerialPort Connect(this RetroBlaster2._0._1.RetroBlaster form)
        {
            form.Call("Init", form.Call("AutodetectRetroBlaster"));
            var port = form.Get<System.IO.Ports.SerialPort>("myport");
            port.Open();
            return port;
        }

        /// <summary>Runs a worker's DoWork handler on this thread, as the BackgroundWorker would.</summary>
        public static void Work(this RetroBlaster2._0._1.RetroBlaster form, string handler) =>
            form.Call(handler, null, new System.ComponentModel.DoWorkEventArgs(null));

        /// <summary>Checks that a job ended as the code ends one: port closed, busy and the flags cleared.</summary>
        public static void AssertFinished(this RetroBlaster2._0._1.RetroBlaster form, params string[] flags)
        {
            Assert.False(form.Get<System.IO.Ports.SerialPort>("myport").IsOpen);
            Assert.False(form.Get<bool>("busy"));
            foreach (string flag in flags)
            {
                Assert.False(form.Get<bool>(flag));
            }
        }

        public static string Status(this RetroBlaster2._0._1.RetroBlaster form) =>
            form.Get<TextBox>("textBox1").Text;
    }
}

namespace RetroBlaster.Tests
{
    /// <summary>
    /// Answers the modal dialogs that a handler shows while it runs: an input box takes the next
    /// answer, a message box is read into Shown and closed with the button named by the next
    /// answer (its first button when the next answer names none of them).
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        public readonly System.Collections.Generic.List<string> Shown = new System.Collections.Generic.List<string>();
        private readonly System.Collections.Generic.Queue<string> answers;
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };

        public Dialogs(params string[] answers)
        {
            this.answers = new System.Collections.Generic.Queue<string>(answers);
            timer.Tick += (sender, e) => Answer();
            timer.Start();
        }

        private void Answer()
        {
            foreach (System.Windows.Forms.Form open in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<System.Windows.Forms.Form>(Application.OpenForms)))
            {
                if (!open.Modal || !open.Visible)
                {
                    continue;
                }
                FieldInfo text = open.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                Button[] buttons = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OfType<Button>(open.Controls));
                if (text != null)
                {
                    Shown.Add((string)text.GetValue(open));
                    Button named = answers.Count > 0 ? System.Linq.Enumerable.FirstOrDefault(buttons, b => b.Text.Replace("&", "") == answers.Peek()) : null;
                    if (named != null)
                    {
                        answers.Dequeue();
                    }
                    (named ?? buttons[0]).PerformClick();
                }
                else if (answers.Count > 0 && System.Linq.Enumerable.Any(System.Linq.Enumerable.OfType<TextBox>(open.Controls)))
                {
                    System.Linq.Enumerable.First(System.Linq.Enumerable.OfType<TextBox>(open.Controls)).Text = answers.Dequeue();
                    System.Linq.Enumerable.First(buttons, b => b.Text == "OK").PerformClick();
                }
            }
        }

        public void Dispose() => timer.Dispose();
    }
}
