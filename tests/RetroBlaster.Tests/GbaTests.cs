using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RetroBlaster.Tests
{
    public class GbaTests
    {
        /// <summary>Save-type strings of GBA_SCAN_FILE, by the names its comments give them.</summary>
        private static readonly Dictionary<string, byte[]> SaveStrings = new Dictionary<string, byte[]>
        {
            ["A"] = new byte[] { 0xA2, 0xB0, 0x0D, 0x1C, 0x00, 0x04, 0x03, 0x0C, 0x03, 0x48, 0x00, 0x68, 0x80, 0x88, 0x83, 0x42, 0x05, 0xD3, 0x01, 0x48 },
            ["B"] = new byte[] { 0x30, 0xB5, 0xA9, 0xB0, 0x0D, 0x1C, 0x00, 0x04, 0x04, 0x0C, 0x03, 0x48, 0x00, 0x68, 0x80, 0x88, 0x84, 0x42, 0x05, 0xD3, 0x01, 0x48 },
            ["C1"] = new byte[] { 0xF0, 0xB5, 0xAC, 0xB0, 0x0D, 0x1C, 0x00, 0x04, 0x01, 0x0C, 0x12, 0x06, 0x17, 0x0E, 0x03, 0x48, 0x00, 0x68, 0x80, 0x88, 0x81, 0x42 },
            ["C2"] = new byte[] { 0xF0, 0xB5, 0x47, 0x46, 0x80, 0xB4, 0xAC, 0xB0, 0x0E, 0x1C, 0x00, 0x04, 0x05, 0x0C, 0x12, 0x06, 0x12, 0x0E, 0x90, 0x46, 0x03, 0x48 },
            ["Repeat"] = new byte[] { 0x0E, 0x48, 0x39, 0x68, 0x01, 0x60, 0x0E, 0x48 },
            ["Es"] = new byte[] { 0x27, 0xE0, 0xD0, 0x20, 0x00, 0x05, 0x01, 0x88 },
            ["U"] = new byte[] { 0x80, 0xB5, 0x94, 0xB0, 0x6F, 0x46, 0x39, 0x1C, 0x08, 0x80, 0x38, 0x1C, 0x01, 0x88, 0x0F, 0x29, 0x04, 0xD9, 0x01, 0x48, 0x56, 0xE0, 0x00, 0x00, 0xFF, 0x80, 0x00, 0x00, 0x23, 0x48, 0x23, 0x49, 0x0A, 0x88, 0x23 },
        };

        /// <summary>A ROM of random bytes with its game code at 0xAC; it starts with a branch, as games do.</summary>
        private static byte[] Rom(int size, string code)
        {
            byte[] rom = new byte[size];
            new Random(size).NextBytes(rom);
            new byte[] { 0x2E, 0x00, 0x00, 0xEA }.CopyTo(rom, 0);
            Encoding.ASCII.GetBytes(code).CopyTo(rom, 0xAC);
            return rom;
        }

        private static byte[] Bytes(int size, int seed)
        {
            byte[] data = new byte[size];
            new Random(seed).NextBytes(data);
            return data;
        }

        /// <summary>The stand-in with a GBA Blaster inserted.</summary>
        private static StandIn Blaster(string model, byte[] cart, byte[] save) => new StandIn(model, cart, save, "blaster");

        /// <summary>Does what the GBA click handlers do after their dialogs.</summary>
        private static RetroBlaster2._0._1.RetroBlaster Start(string flag, string file, byte[] data = null)
        {
            var form = FormAccess.New();
            form.Connect();
            form.Set("busy", true);
            form.Set("filePath", file);
            form.Set("fileName", Path.GetFileName(file));
            form.Set("gameboygame", data);
            form.Set(flag, true);
            return form;
        }

        /// <summary>
        /// The port closes as soon as the last bytes are sent; gives the stand-in up to 5 s to take
        /// them into its image, then reads it.
        /// </summary>
        private static byte[] Taken(Func<byte[]> image, byte[] expected)
        {
            for (int i = 0; i < 50 && !image().SequenceEqual(expected); i++)
            {
                Thread.Sleep(100);
            }
            return image();
        }

        [Theory]
        // Listed as 2 MB in the gba resource; its second megabyte starts in 0xFF padding, where
        // probing would end it.
        [InlineData("mini", "ZTSE", 2, "")]
        // Not listed: probing finds where the ROM ends.
        [InlineData("2.0", "ZZZE", 1, "")]
        // Manual ROM Dump: the size typed in MB.
        [InlineData("mini", "ZTSE", 1, "1")]
        public void DumpsRom(string model, string code, int mb, string typed)
        {
            byte[] rom = Rom(mb * 0x100000, code);
            if (mb == 2)
            {
                Array.Copy(Enumerable.Repeat((byte)0xFF, 2048).ToArray(), 0, rom, 0x100000, 2048);
            }
            using (var standIn = new StandIn(model, rom))
            using (var form = Start("isGBA", standIn.OutFile("game.gba")))
            using (new Dialogs(typed))
            {
                form.Get<CheckBox>("manualGBAROMsize").Checked = typed != "";
                form.Work("dumpRomBackground_DoWork");

                Assert.Contains("Dumping " + mb + "MB ROM...", form.Status());
                Assert.Contains("Dump of 'game.gba' completed successfully!", form.Status());
                Assert.Equal(rom, File.ReadAllBytes(standIn.OutFile("game.gba")));
                form.AssertFinished("isGBA");
            }
        }

        [Theory]
        [InlineData("A B", 1)]
        [InlineData("A C1", 2)]
        [InlineData("A C2", 3)]
        [InlineData("A", 4)]
        [InlineData("Repeat Es", 4)]
        [InlineData("U", 7)]
        [InlineData("", 0)]
        public void ScanFindsSaveType(string strings, int type)
        {
            byte[] rom = Rom(0x8000, "ZZZE");
            string[] names = strings.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < names.Length; i++)
            {
                SaveStrings[names[i]].CopyTo(rom, 0x1000 * (i + 1));
            }
            using (var form = FormAccess.New())
            {
                Assert.Equal(type, (int)form.Call("GBA_SCAN_FILE", rom));
            }
        }

        [Theory]
        // A game that saves to EEPROM (GBA_SCAN_FILE's first type): converted to SRAM.
        [InlineData("mini", "A B")]
        [InlineData("2.0", "")]
        public void WritesRomToBlaster(string model, string strings)
        {
            byte[] rom = Rom(0x20000, "ZZZE");
            List<int> sites = new List<int>();
            foreach (string name in strings.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                sites.Add(0x1000 * (sites.Count + 1));
                SaveStrings[name].CopyTo(rom, sites.Last());
            }
            using (var standIn = Blaster(model, Enumerable.Repeat((byte)0x5A, 0x20000).ToArray(), null))
            using (var form = Start("isGBA", "game.gba", (byte[])rom.Clone()))
            {
                form.Work("writeRomBackground_DoWork");

                Assert.Contains("Finished writing 'game.gba'", form.Status());
                Assert.Equal(sites.Count > 0, form.Status().StartsWith("Converting from EEPROM to SRAM done!"));
                form.AssertFinished("isGBA");
                byte[] written = form.Get<byte[]>("gameboygame");
                Assert.Equal(written, Taken(() => standIn.Cart, written));
                // The conversion changes the game at its save-type strings and nowhere else.
                for (int i = 0; i < rom.Length; i++)
                {
                    Assert.True(rom[i] == written[i] || sites.Any(s => i >= s && i < s + 40), "changed at " + i);
                }
                Assert.All(sites, s => Assert.NotEqual(rom.Skip(s).Take(20), written.Skip(s).Take(20)));
            }
        }

        [Theory]
        // EEPROM types whose patch sites are not all there: the first string alone (type 4), or
        // the SDK strings with the second (type 1) but not the first.
        [InlineData("A")]
        [InlineData("Repeat Es B")]
        // Type 4 on a ROM whose data runs to its end, with no room for the added routine.
        [InlineData("Repeat Es")]
        public void RefusesEepromGameItCannotConvert(string strings)
        {
            byte[] rom = Rom(0x20000, "ZZZE");
            string[] names = strings.Split(' ');
            for (int i = 0; i < names.Length; i++)
            {
                SaveStrings[names[i]].CopyTo(rom, 0x1000 * (i + 1));
            }
            byte[] cart = Enumerable.Repeat((byte)0x5A, 0x20000).ToArray();
            using (var standIn = Blaster("2.0", cart, null))
            using (var form = Start("isGBA", "game.gba", rom))
            {
                form.Work("writeRomBackground_DoWork");

                Assert.Equal("Converting to SRAM failed! This game's save type cannot be converted.", form.Status());
                form.AssertFinished("isGBA");
                Assert.Equal(cart, standIn.Cart);
            }
        }

        [Fact]
        public void ReportsMiniWriteErrorInLastBlock()
        {
            // A 128 KB game goes in one block, which is also the last.
            using (var standIn = new StandIn("mini", new byte[0x20000], null, "failing"))
            using (var form = Start("isGBA", "game.gba", Rom(0x20000, "ZZZE")))
            {
                form.Work("writeRomBackground_DoWork");

                Assert.Equal("Write error! Reboot your RetroBlaster, reseat your GBA Blaster and try again.", form.Status());
                form.AssertFinished("isGBA");
            }
        }

        [Fact]
        public void RefusesManualRomSizeThatIsNoNumber()
        {
            using (var standIn = new StandIn("mini"))
            using (var form = Start("isGBA", standIn.OutFile("game.gba")))
            using (var dialogs = new Dialogs("one"))
            {
                form.Get<CheckBox>("manualGBAROMsize").Checked = true;
                form.Work("dumpRomBackground_DoWork");

                Assert.Equal("No file size entered.", form.Status());
                Assert.Equal(new[] { "Please enter a dump size first." }, dialogs.Shown);
                Assert.False(File.Exists(standIn.OutFile("game.gba")));
                form.AssertFinished("isGBA");
            }
        }

        [Fact]
        public void RefusesBoardThatIsNotABlaster()
        {
            byte[] rom = Rom(0x20000, "ZZZE");
            using (var standIn = new StandIn("2.0", rom))
            using (var form = Start("isGBA", "game.gba", Bytes(0x20000, 5)))
            {
                form.Work("writeRomBackground_DoWork");

                Assert.Equal("GBA Blaster not recognized. Normal game carts cannot be rewritten!" + Environment.NewLine + "Error code: 2E00EA", form.Status());
                form.AssertFinished("isGBA");
                Assert.Equal(rom, standIn.Cart);
            }
        }

        [Theory]
        // SRAM: 32 KB, or 64 KB to an emulator save (.sav).
        [InlineData("2.0", "isGBA", "game.srm", 0x8000, "Dumping SRAM")]
        [InlineData("mini", "isGBA", "game.sav", 0x10000, "Dumping SRAM")]
        // Flash, sized by its id: 1 Mbit is two 64 KB banks, switched between.
        [InlineData("2.0", "isGBAFlash", "game.sav", 0x10000, "Dumping GBA 512Kbit FLASH")]
        [InlineData("mini", "isGBAFlash", "game.sav", 0x20000, "Dumping GBA 1Mbit FLASH")]
        // EEPROM: 4 Kbit when its 512 bytes repeat in the 8 KB probe read.
        [InlineData("mini", "isGBAEEPROM", "game.sav", 512, "Dumping GBA 4Kbit EEPROM")]
        [InlineData("2.0", "isGBAEEPROM", "game.sav", 8192, "Dumping GBA 64Kbit EEPROM")]
        public void DumpsSave(string model, string flag, string name, int size, string dumping)
        {
            byte[] save = Bytes(size, size);
            using (var standIn = new StandIn(model, null, save))
            using (var form = Start(flag, standIn.OutFile(name)))
            using (new Dialogs())
            {
                form.Work("dumpSaveBackground_DoWork");

                Assert.StartsWith(dumping, form.Status());
                Assert.Contains(" dump of '" + name + "' completed successfully!", form.Status());
                Assert.Equal(save, File.ReadAllBytes(standIn.OutFile(name)));
                form.AssertFinished(flag);
            }
        }

        [Theory]
        // Write SRAM to a game; the Blaster's Write Save, which blanks its 64 KB SRAM first.
        [InlineData("2.0", "isGBA", false, 0x8000, 0x8000)]
        [InlineData("mini", "isGBA", true, 512, 0x10000)]
        [InlineData("mini", "isGBAFlash", false, 0x10000, 0x10000)]
        [InlineData("2.0", "isGBAFlash", false, 0x20000, 0x20000)]
        [InlineData("2.0", "isGBAEEPROM", false, 512, 512)]
        [InlineData("mini", "isGBAEEPROM", false, 8192, 8192)]
        public void WritesSave(string model, string flag, bool blaster, int size, int chip)
        {
            byte[] file = Bytes(size, size);
            byte[] old = Bytes(chip, 1);
            using (var standIn = blaster ? Blaster(model, null, old) : new StandIn(model, null, old))
            using (var form = Start(flag, "game.sav", file))
            {
                form.Work("writeSaveBackground_DoWork");

                Assert.Contains("Finished writing 'game.sav'", form.Status());
                form.AssertFinished(flag);
                byte[] expected = file.Concat(Enumerable.Repeat((byte)0xFF, chip - size)).ToArray();
                Assert.Equal(expected, Taken(() => standIn.Save, expected));
            }
        }

        [Theory]
        // A Blaster's Write Save with a file of a size it refuses keeps the save it holds.
        [InlineData(1000, "File size invalid, possibly corrupt save file. Cancelled.")]
        [InlineData(0x20000, "Cannot write saves larger than 64KB to GBA Blaster.")]
        public void BlasterKeepsSaveOnRefusedFile(int size, string refused)
        {
            byte[] old = Bytes(0x10000, 1);
            using (var standIn = Blaster("2.0", null, old))
            using (var form = Start("isGBA", "game.sav", Bytes(size, size)))
            {
                form.Work("writeSaveBackground_DoWork");

                Assert.Equal(refused, form.Status());
                form.AssertFinished("isGBA");
                // The stand-in answers the firmware check only after it has taken all that came
                // before, so the save it holds then is final.
                form.Call("AutodetectRetroBlaster");
                Assert.Equal(old, standIn.Save);
            }
        }
    }
}
