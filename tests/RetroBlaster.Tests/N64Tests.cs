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
                form.AssertFinished("isN64ROM");
                byte[] listed = game.Take(8 * 1024 * 1024).ToArray();
                Assert.Equal(name.Contains(".n64") ? PairSwapped(listed) : listed, File.ReadAllBytes(standIn.OutFile(name)));
            }
        }

        /// <summary>The worker a flag's job runs in: the ROM and GameShark dumps, or the save dumps.</summary>
        private static string DumpWorker(string flag) =>
            flag == "isN64ROM" || flag == "isN64GameShark" ? "dumpRomBackground_DoWork" : "dumpSaveBackground_DoWork";

        [Theory]
        // Manual ROM Dump ticked: the typed size, not the listed 8 MB.
        [InlineData("isN64ROM", "2.0", "manualN64ROMsize", "NSME", "1", 1024 * 1024)]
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
                form.AssertFinished(flag);
                Assert.Equal((flag == "isN64ROM" ? game : save).Take(length), File.ReadAllBytes(standIn.OutFile("dump")));
                Assert.Equal(box == null, dialogs.Shown.Any(m => m.StartsWith("Game header not recognized")));
            }
        }

        [Theory]
        [InlineData("isN64SRAM", "mini", "NSME", null, "This game uses 4K EEPROM saves. Please use the 'Dump EEPROM' button.")]
        [InlineData("isN64EEPROM", "2.0", "NZLE", null, "This game uses SRAM saves. Please use the 'Dump SRAM' button.")]
        [InlineData("isN64FlashRAM", "2.0", "NDOE", null, "This game uses 16K EEPROM saves. Please use the 'Dump EEPROM' button.")]
        // Manual ROM Dump ticked and no size typed.
        [InlineData("isN64ROM", "mini", "NSME", "manualN64ROMsize", "Must enter a dump size first.")]
        // Manual Save Dump or Manual ROM Dump ticked and a size typed that is no number, or one
        // whose megabytes do not fit an int of bytes.
        [InlineData("isN64EEPROM", "2.0", "NSME", "manualN64SaveType", "You need to enter a EEPROM size.", "four")]
        [InlineData("isN64ROM", "mini", "NSME", "manualN64ROMsize", "Must enter a dump size first.", "eight")]
        [InlineData("isN64ROM", "2.0", "NSME", "manualN64ROMsize", "Must enter a dump size first.", "2048")]
        public void RefusesDump(string flag, string model, string id, string box, string message, string answer = "")
        {
            using (var standIn = new StandIn(model, Game(id, 4096), Random(0x20000, 6), "retail"))
            using (var dialogs = new Dialogs(answer))
            using (var form = StartDump(flag, standIn.OutFile("dump")))
            {
                if (box != null)
                {
                    form.Get<System.Windows.Forms.CheckBox>(box).Checked = true;
                }
                form.Work(DumpWorker(flag));

                Assert.Equal(new[] { message }, dialogs.Shown);
                form.AssertFinished(flag);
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
                    form.AssertFinished(flag);
                    Assert.Equal(save, File.ReadAllBytes(standIn.OutFile("dump")));
                }
                using (var form = StartWrite(flag, written))
                {
                    form.Work("writeSaveBackground_DoWork");

                    Assert.Contains("Write completed successfully!", form.Status());
                    form.AssertFinished(flag);
                    StandIn.Settle(() => standIn.Save.SequenceEqual(written));
                    Assert.Equal(written, standIn.Save);
                }
            }
        }

        /// <summary>The Blaster's setup as sent five times: CIC, region, EEPROM size.</summary>
        private static byte[] Setup(byte cic, byte region, byte eeprom) =>
            Enumerable.Repeat(new[] { cic, region, eeprom }, 5).SelectMany(b => b).ToArray();

        private static byte[] SetupOf(StandIn standIn)
        {
            string file = standIn.CartPath + ".config";
            StandIn.Settle(() => File.Exists(file) && new FileInfo(file).Length >= 15);
            return File.ReadAllBytes(file);
        }

        /// <summary>A 1 MB game with the CIC-6105 bytes at 371-372, region byte and version.</summary>
        private static byte[] BlasterGame(string id, byte version, byte cic0 = 0x14, byte cic1 = 0x3C)
        {
            byte[] game = Game(id, 1024 * 1024, 9, version);
            game[371] = cic0;
            game[372] = cic1;
            return game;
        }

        [Theory]
        [InlineData("mini", false)]
        [InlineData("2.0", true)]
        public void WritesRomInEachByteOrder(string model, bool pairSwapped)
        {
            // A PAL game whose version byte's upper nibble 2 asks for 16 Kbit EEPROM.
            byte[] game = BlasterGame("NXXP", 0x20);
            byte[] old = Enumerable.Repeat((byte)0x5A, game.Length).ToArray();
            using (var standIn = new StandIn(model, old))
            using (new Dialogs())
            using (var form = StartWrite("isN64Blaster", pairSwapped ? PairSwapped(game) : game))
            {
                form.Work("writeRomBackground_DoWork");

                Assert.Contains("Finished writing", form.Status());
                form.AssertFinished("isN64Blaster");
                Assert.Equal(Setup(0x65, 0x01, 0x10), SetupOf(standIn));
                StandIn.Settle(() => standIn.Cart.SequenceEqual(game));
                Assert.Equal(game, standIn.Cart);
            }
        }

        [Theory]
        // Listed 16 Kbit id, NTSC, CIC 6101 from the header.
        [InlineData("NDOE", 0x00, 0x00, 0xAF, false, false, null, null, 0x61, 0x00, 0x10)]
        // Forced PAL, CIC 6103 and 16 Kbit over an NTSC 4 Kbit header.
        [InlineData("NSME", 0x00, 0xDE, 0x00, true, false, "16", "6103", 0x63, 0x01, 0x10)]
        // Forced NTSC over a PAL header, 4 Kbit typed over a listed 16 Kbit id, no CIC typed.
        [InlineData("NDOP", 0x00, 0x14, 0x3C, false, true, "4", "", 0x62, 0x00, 0x04)]
        public void SetsUpBlaster(string id, int version, int cic0, int cic1, bool pal, bool ntsc, string eeprom, string cic, int setCic, int setRegion, int setEeprom)
        {
            using (var standIn = new StandIn("2.0"))
            using (var dialogs = new Dialogs(new[] { eeprom, cic }.Where(a => a != null).ToArray()))
            using (var form = StartWrite("isN64Blaster", BlasterGame(id, (byte)version, (byte)cic0, (byte)cic1)))
            {
                form.Get<System.Windows.Forms.CheckBox>("forceN64PAL").Checked = pal;
                form.Get<System.Windows.Forms.CheckBox>("forceN64NTSC").Checked = ntsc;
                form.Get<System.Windows.Forms.CheckBox>("forceEEPn64").Checked = eeprom != null;
                form.Get<System.Windows.Forms.CheckBox>("forceN64cic").Checked = cic != null;
                form.Work("writeRomBackground_DoWork");

                Assert.Contains("Finished writing", form.Status());
                Assert.Equal(Setup((byte)setCic, (byte)setRegion, (byte)setEeprom), SetupOf(standIn));
                Assert.Equal(cic == "", dialogs.Shown.Any(m => m.StartsWith("Input boxes cannot be left blank. Defaulting to 6102")));
            }
        }

        [Theory]
        // A game cartridge, not a Blaster: its id is refused.
        [InlineData("isN64Blaster", "2.0", "retail", 0x80, "Flash ROM type not found! Try reseating your Blaster. Error Code: ")]
        // A game in word-swapped order (first byte 0x40): not one of the orders the writer takes.
        [InlineData("isN64Blaster", "mini", null, 0x40, "Game header is showing as invalid.")]
        // A Blaster in place of a GameShark.
        [InlineData("isN64GameShark", "2.0", null, 0x80, "Flash ROM type not found! Try reseating your GameShark. Error ")]
        public void RefusesWrite(string flag, string model, string board, int first, string message)
        {
            byte[] cart = Game("NSME", 4096);
            byte[] file = Game("NSME", 0x40000, 10);
            file[0] = (byte)first;
            using (var standIn = new StandIn(model, cart, null, board))
            using (new Dialogs())
            using (var form = StartWrite(flag, file))
            {
                form.Work("writeRomBackground_DoWork");

                Assert.StartsWith(message, form.Status());
                form.AssertFinished(flag);
                Assert.Equal(cart, standIn.Cart);
                Assert.False(File.Exists(standIn.CartPath + ".config"));
            }
        }

        [Theory]
        [InlineData("mini")]
        [InlineData("2.0")]
        public void DumpsGameShark(string model)
        {
            byte[] firmware = Random(0x40000, 11);
            using (var standIn = new StandIn(model, firmware, null, "gameshark"))
            using (new Dialogs())
            using (var form = StartDump("isN64GameShark", standIn.OutFile("gs.bin")))
            {
                form.Work("dumpRomBackground_DoWork");

                Assert.Contains("completed successfully", form.Status());
                form.AssertFinished("isN64GameShark");
                Assert.Equal(firmware, File.ReadAllBytes(standIn.OutFile("gs.bin")));
            }
        }

        [Theory]
        [InlineData("mini", true, 0x40000)]
        [InlineData("2.0", false, 0x40000)]
        // A firmware file that is not a whole number of the Mini's 256-byte packets; the flash
        // past its end stays erased.
        [InlineData("mini", true, 1000)]
        public void WritesGameShark(string model, bool pairSwapped, int length)
        {
            byte[] firmware = Random(length, 12);
            firmware[0] = 0x80;
            firmware[1] = 0x37;
            using (var standIn = new StandIn(model, Random(0x40000, 13), null, "gameshark"))
            using (new Dialogs())
            using (var form = StartWrite("isN64GameShark", pairSwapped ? PairSwapped(firmware) : firmware))
            {
                form.Work("writeRomBackground_DoWork");

                Assert.Contains("Finished writing", form.Status());
                form.AssertFinished("isN64GameShark");
                byte[] flash = firmware.Concat(Enumerable.Repeat((byte)0xFF, 0x40000 - length)).ToArray();
                StandIn.Settle(() => standIn.Cart.SequenceEqual(flash));
                Assert.Equal(flash, standIn.Cart);
            }
        }
    }
}
