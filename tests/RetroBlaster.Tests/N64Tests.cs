using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Xunit;

namespace RetroBlaster.Tests
{
    public class N64Tests
    {
        /// <summary>
        /// A game in .z64 order: random bytes under a header of the right first word, the game id
        /// at 0x3B-0x3E and the given version byte at 0x3F.
        /// </summary>
        private static byte[] Game(string id, int length, int seed = 64, byte version = 0)
        {
            byte[] image = new byte[length];
            new Random(seed).NextBytes(image);
            new byte[] { 0x80, 0x37, 0x12, 0x40 }.CopyTo(image, 0);
            System.Text.Encoding.ASCII.GetBytes(id).CopyTo(image, 0x3B);
            image[0x3F] = version;
            return image;
        }

        private static byte[] Random(int length, int seed)
        {
            byte[] data = new byte[length];
            new Random(seed).NextBytes(data);
            return data;
        }

        /// <summary>Each byte pair swapped, as the .v64 order and the program's .n64 dumps are.</summary>
        private static byte[] PairSwapped(byte[] data)
        {
            byte[] swapped = new byte[data.Length];
            for (int i = 0; i < data.Length; i += 2)
            {
                swapped[i] = data[i + 1];
                swapped[i + 1] = data[i];
            }
            return swapped;
        }

        /// <summary>Opens the port as the click handlers do and sets busy and the flag they set.</summary>
        private static RetroBlaster2._0._1.RetroBlaster Start(string flag)
        {
            var form = FormAccess.New();
            form.Connect();
            form.Set("busy", true);
            form.Set(flag, true);
            return form;
        }

        /// <summary>A dump handler's settings after its dialog: the chosen file, deleted if there.</summary>
        private static RetroBlaster2._0._1.RetroBlaster StartDump(string flag, string file)
        {
            var form = Start(flag);
            form.Set("fileName", file);
            form.Set("filePath", file);
            return form;
        }

        /// <summary>A write handler's settings after its dialog: the file's bytes in n64game.</summary>
        private static RetroBlaster2._0._1.RetroBlaster StartWrite(string flag, byte[] file)
        {
            var form = Start(flag);
            form.Set("fileName", "file");
            form.Set("n64game", file);
            return form;
        }

        private static void AssertFinished(RetroBlaster2._0._1.RetroBlaster form, string flag)
        {
            Assert.False(form.Get<SerialPort>("myport").IsOpen);
            Assert.False(form.Get<bool>("busy"));
            Assert.False(form.Get<bool>(flag));
        }

        /// <summary>Gives the stand-in up to 10 s to take the last bytes sent before the port closed.</summary>
        private static void Settle(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        [Theory]
        [InlineData("mini", "game.z64")]
        [InlineData("2.0", "game.n64")]
        public void DumpsRomOfListedSize(string model, string name)
        {
            // NSME is listed as 8 MB; the cartridge holds more, which the dump leaves out.
            byte[] game = Game("NSME", 9 * 1024 * 1024);
            using (var standIn = new StandIn(model, game, null, "retail"))
            using (var form = StartDump("isN64ROM", standIn.OutFile(name)))
            {
                form.Set("little_endian", name.Contains(".n64"));
                form.Work("dumpRomBackground_DoWork");

                Assert.Contains("completed successfully", form.Status());
                AssertFinished(form, "isN64ROM");
                byte[] listed = game.Take(8 * 1024 * 1024).ToArray();
                Assert.Equal(name.Contains(".n64") ? PairSwapped(listed) : listed, File.ReadAllBytes(standIn.OutFile(name)));
            }
        }

        /// <summary>The worker a flag's job runs in: the ROM and GameShark dumps, or the save dumps.</summary>
        private static string DumpWorker(string flag) =>
            flag == "isN64ROM" || flag == "isN64GameShark" ? "dumpRomBackground_DoWork" : "dumpSaveBackground_DoWork";

        [Theory]
        // Manual ROM Dump ticked: the typed size, not the listed 8 MB.
        [InlineData("isN64ROM", "2.0", "manulN64ROMsize", "NSME", "1", 1024 * 1024)]
        // An id the list does not hold: the code's message, then the typed size.
        [InlineData("isN64ROM", "mini", null, "ZZZE", "1", 1024 * 1024)]
        // Manual Save Dump ticked: 16 Kbit typed where the list says 4 Kbit.
        [InlineData("isN64EEPROM", "2.0", "manualN64SaveType", "NSME", "16", 2048)]
        [InlineData("isN64EEPROM", "mini", null, "ZZZE", "4", 512)]
        public void DumpsTypedSize(string flag, string model, string box, string id, string answer, int length)
        {
            byte[] game = Game(id, 2 * 1024 * 1024);
            byte[] save = Random(2048, 5);
            using (var standIn = new StandIn(model, game, save, "retail"))
            using (var dialogs = new Dialogs(answer))
            using (var form = StartDump(flag, standIn.OutFile("dump")))
            {
                if (box != null)
                {
                    form.Get<System.Windows.Forms.CheckBox>(box).Checked = true;
                }
                form.Work(DumpWorker(flag));

                Assert.Contains("completed successfully", form.Status());
                AssertFinished(form, flag);
                Assert.Equal((flag == "isN64ROM" ? game : save).Take(length), File.ReadAllBytes(standIn.OutFile("dump")));
                Assert.Equal(box == null, dialogs.Shown.Any(m => m.StartsWith("Game header not recognized")));
            }
        }

        [Theory]
        [InlineData("isN64SRAM", "mini", "NSME", null, "This game uses 4K EEPROM saves. Please use the 'Dump EEPROM' button.")]
        [InlineData("isN64EEPROM", "2.0", "NZLE", null, "This game uses SRAM saves. Please use the 'Dump SRAM' button.")]
        [InlineData("isN64FlashRAM", "2.0", "NDOE", null, "This game uses 16K EEPROM saves. Please use the 'Dump EEPROM' button.")]
        // Manual ROM Dump ticked and no size typed.
        [InlineData("isN64ROM", "mini", "NSME", "manulN64ROMsize", "Must enter a dump size first.")]
        public void RefusesDump(string flag, string model, string id, string box, string message)
        {
            using (var standIn = new StandIn(model, Game(id, 4096), Random(0x20000, 6), "retail"))
            using (var dialogs = new Dialogs(""))
            using (var form = StartDump(flag, standIn.OutFile("dump")))
            {
                if (box != null)
                {
                    form.Get<System.Windows.Forms.CheckBox>(box).Checked = true;
                }
                form.Work(DumpWorker(flag));

                Assert.Equal(new[] { message }, dialogs.Shown);
                AssertFinished(form, flag);
                Assert.False(File.Exists(standIn.OutFile("dump")));
            }
        }

        [Theory]
        [InlineData("isN64SRAM", "mini", "retail", "NZLE", 0x8000)]
        // On a Blaster the EEPROM is read and written through the Blaster's commands.
        [InlineData("isN64EEPROM", "2.0", null, "NSME", 512)]
        [InlineData("isN64EEPROM", "mini", "retail", "NDOE", 2048)]
        [InlineData("isN64FlashRAM", "2.0", "retail", "NZSE", 0x20000)]
        public void DumpsAndWritesSave(string flag, string model, string board, string id, int length)
        {
            byte[] save = Random(length, 7);
            byte[] written = Random(length, 8);
            using (var standIn = new StandIn(model, Game(id, 4096), save, board))
            using (new Dialogs())
            {
                using (var form = StartDump(flag, standIn.OutFile("dump")))
                {
                    form.Work("dumpSaveBackground_DoWork");

                    Assert.Contains("completed successfully", form.Status());
                    AssertFinished(form, flag);
                    Assert.Equal(save, File.ReadAllBytes(standIn.OutFile("dump")));
                }
                using (var form = StartWrite(flag, written))
                {
                    form.Work("writeSaveBackground_DoWork");

                    Assert.Contains("Write completed successfully!", form.Status());
                    AssertFinished(form, flag);
                    Settle(() => standIn.Save.SequenceEqual(written));
                    Assert.Equal(written, standIn.Save);
                }
            }
        }
    }
}
