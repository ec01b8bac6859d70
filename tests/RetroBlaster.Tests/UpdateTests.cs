using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RetroBlaster.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// The update server's stand-in: a copy of stubs/updates (with one file's text replaced
        /// where asked) served by python's static HTTP server at the address that the tests'
        /// App.config gives the program's updateServer setting.
        /// </summary>
        private sealed class UpdateServer : IDisposable
        {
            public readonly string Folder = Path.Combine(Path.GetTempPath(), "rbupdates-" + Guid.NewGuid().ToString("N"));
            private readonly Process server;
            private readonly StringBuilder log = new StringBuilder();

            public UpdateServer(string file = null, string text = null)
            {
                Directory.CreateDirectory(Folder);
                foreach (string served in Directory.GetFiles(Path.Combine(StandIn.Root, "stubs", "updates")))
                {
                    File.Copy(served, Path.Combine(Folder, Path.GetFileName(served)));
                }
                if (file != null)
                {
                    File.WriteAllText(Path.Combine(Folder, file), text);
                }
                server = Process.Start(new ProcessStartInfo("python3", $"-u -m http.server 48217 --bind 127.0.0.1 --directory {Folder}")
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                });
                server.ErrorDataReceived += (sender, e) => { lock (log) { log.AppendLine(e.Data); } };
                server.BeginErrorReadLine();
                server.BeginOutputReadLine();
                for (int i = 0; i < 100; i++)
                {
                    try
                    {
                        new TcpClient("127.0.0.1", 48217).Close();
                        break;
                    }
                    catch (SocketException)
                    {
                        Thread.Sleep(50);
                    }
                }
            }

            public static byte[] Stub(string file) => File.ReadAllBytes(Path.Combine(StandIn.Root, "stubs", "updates", file));

            public bool Served(string file)
            {
                lock (log)
                {
                    return log.ToString().Contains("\"GET /" + file + " ");
                }
            }

            public void Dispose()
            {
                server.Kill();
                server.WaitForExit();
                Directory.Delete(Folder, true);
            }
        }

        /// <summary>Answers the open and save file dialogs with the given paths, in turn.</summary>
        private sealed class FileDialogs : IDisposable
        {
            private readonly Queue<string> paths;
            private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };

            public FileDialogs(params string[] paths)
            {
                this.paths = new Queue<string>(paths);
                timer.Tick += (sender, e) => Answer();
                timer.Start();
            }

            private static IEnumerable<Control> All(Control parent) =>
                parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

            private void Answer()
            {
                foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                {
                    ComboBox name = All(open).OfType<ComboBox>().FirstOrDefault(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown);
                    Button button = All(open).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == "Open" || b.Text.Replace("&", "") == "Save");
                    if (open.Modal && open.Visible && name != null && button != null && paths.Count > 0)
                    {
                        name.Text = paths.Dequeue();
                        button.PerformClick();
                    }
                }
            }

            public void Dispose() => timer.Dispose();
        }

        /// <summary>Lets the form's queued work run (the update check's awaits, the workers' reports) until done or the time is up.</summary>
        private static string Seen(RetroBlaster2._0._1.RetroBlaster form, Dialogs dialogs) =>
            string.Join(" | ", dialogs.Shown) + " || " + form.Status();

        private static bool Until(Func<bool> done, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        /// <summary>A Mini firmware image of size bytes: erased flash but for the version text.</summary>
        private static byte[] Firmware(string version, int size)
        {
            byte[] image = Enumerable.Repeat((byte)0xFF, size).ToArray();
            if (version != null)
            {
                byte[] text = Encoding.ASCII.GetBytes("RetroBlaster Mini - Firmware version " + version + "\r\n");
                Array.Copy(text, 0, image, 0x100, text.Length);
            }
            return image;
        }

        [Fact]
        public void UpdateFirmwareWritesTheImageThatTheMiniThenRuns()
        {
            using (new StandIn("mini"))
            using (var form = FormAccess.New())
            using (var dialogs = new Dialogs())
            {
                // What the click handler does after its dialogs, for a Mini.
                form.Connect();
                form.Set("busy", true);
                form.Set("fileName", "fw.bin");
                form.Set("n64game", Firmware("1.20", 32768));
                form.Set("isUpdate", true);
                form.Work("writeRomBackground_DoWork");
                Assert.True(dialogs.Shown.Count > 0, Seen(form, dialogs));
                Assert.StartsWith("Update Completed Successfully!", dialogs.Shown[0]);
                Assert.False(form.Get<bool>("busy"));
                Assert.False(form.Get<bool>("isUpdate"));
                form.Call("versionToolStripMenuItem_Click", null, EventArgs.Empty);
                Assert.Contains("RetroBlaster Mini - Firmware version 1.20", dialogs.Shown[1]);
            }
        }

        [Theory]
        [InlineData("mini", null, 40000, "This file doesn't appear to be a valid RetroBlaster update file.")]
        [InlineData("mini", "1.20", 32767, "File size was too small, aborted update.")]
        [InlineData("2.0", "1.20", 32768, "This feature is not available for your RetroBlaster model (RetroBlaster 2.0)")]
        public void UpdateFirmwareRefusesWhatItCannotWrite(string model, string version, int size, string message)
        {
            using (var standIn = new StandIn(model))
            using (var form = FormAccess.New())
            using (var dialogs = new Dialogs("Yes"))
            using (new FileDialogs(standIn.OutFile("fw.bin")))
            {
                File.WriteAllBytes(standIn.OutFile("fw.bin"), Firmware(version, size));
                form.Call("updateFirmwareToolStripMenuItem_Click", null, EventArgs.Empty);
                Assert.True(Until(() => !form.Get<bool>("busy") && (form.Status() + string.Concat(dialogs.Shown)).Contains(message), 10), Seen(form, dialogs));
                SerialPort port = form.Get<SerialPort>("myport");
                Assert.True(port == null || !port.IsOpen);
                form.Call("versionToolStripMenuItem_Click", null, EventArgs.Empty);
                Assert.Contains("Firmware version", dialogs.Shown.Last());
            }
        }

        [Fact]
        public void UpdateCheckOnA20OffersTheNewSoftwareAndSavesIt()
        {
            using (new UpdateServer())
            using (var standIn = new StandIn("2.0"))
            using (var form = FormAccess.New())
            using (var dialogs = new Dialogs("Yes"))
            using (new FileDialogs(standIn.OutFile("new.zip")))
            {
                // The download ends with Application.Exit, which this keeps from closing the test's forms.
                FormClosingEventHandler stay = (sender, e) => e.Cancel = true;
                form.Show();
                form.FormClosing += stay;
                form.Call("checkVersionToolStripMenuItem_Click", null, EventArgs.Empty);
                Assert.True(Until(() => dialogs.Shown.Any(m => m.StartsWith("Download complete!"))), Seen(form, dialogs));
                form.FormClosing -= stay;
                Assert.Equal("A new version is available! Would you like to update?", dialogs.Shown[1]);
                Assert.Equal(UpdateServer.Stub("update.zip"), File.ReadAllBytes(standIn.OutFile("new.zip")));
            }
        }

        [Fact]
        public void UpdateCheckOnAMiniSavesTheNewFirmwareAndWritesIt()
        {
            using (new UpdateServer())
            using (var standIn = new StandIn("mini"))
            using (var form = FormAccess.New())
            using (var dialogs = new Dialogs("Yes", "Yes"))
            using (new FileDialogs(standIn.OutFile("fw.bin"), standIn.OutFile("fw.bin")))
            {
                form.Call("checkVersionToolStripMenuItem_Click", null, EventArgs.Empty);
                // Till the worker has finished, so that it closes this test's port and no later one's.
                Assert.True(Until(() => dialogs.Shown.Any(m => m.StartsWith("Update Completed Successfully!")) && !form.Get<bool>("busy")), Seen(form, dialogs));
                Assert.Equal("A firmware update is available for your RetroBlaster Mini! Would you like to download the update?", dialogs.Shown[1]);
                Assert.Equal(UpdateServer.Stub("fwupdate.bin"), File.ReadAllBytes(standIn.OutFile("fw.bin")));
                Assert.Contains("RetroBlaster Mini - Firmware version 1.20", dialogs.Shown.Last());
            }
        }

        [Theory]
        [InlineData("2.0", "softversion.txt", "227")]
        [InlineData("mini", "firmversion.txt", "1.10")]
        public void UpdateCheckOffersNothingAtTheSameVersion(string model, string file, string version)
        {
            using (var server = new UpdateServer(file, version))
            using (new StandIn(model))
            using (var form = FormAccess.New())
            using (var dialogs = new Dialogs("No"))
            {
                form.Call("checkVersionToolStripMenuItem_Click", null, EventArgs.Empty);
                Assert.True(Until(() => server.Served(file), 10), Seen(form, dialogs));
                Until(() => false, 1);
                Assert.Single(dialogs.Shown);
            }
        }

        [Fact]
        public void UpdateCheckWithTheServerDownSaysSo()
        {
            using (new StandIn("2.0"))
            using (var form = FormAccess.New())
            using (var dialogs = new Dialogs())
            {
                form.Call("checkVersionToolStripMenuItem_Click", null, EventArgs.Empty);
                Assert.True(Until(() => dialogs.Shown.Count == 2, 20), Seen(form, dialogs));
                Assert.Equal("Unable to reach server to check for updates.", dialogs.Shown[1]);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AutoUpdateChecksAtStartOnlyWhenTicked(bool ticked)
        {
            using (var server = new UpdateServer())
            using (var dialogs = new Dialogs("No"))
            using (var form = FormAccess.New(ticked))
            {
                // The start, as the form's Load event runs it.
                form.Call("RetroBlaster_Load", null, EventArgs.Empty);
                Assert.Equal(ticked, Until(() => dialogs.Shown.Count > 0, ticked ? 20 : 3));
                Assert.Equal(ticked, server.Served("softversion.txt"));
            }
        }
    }
}
