/*
 * Tests dumping and writing the NES save memory of the RetroBlaster form against a StandIn
 * cartridge that holds seeded SRAM. Click picks a drop-down entry and calls the button handler
 * with blank workers in place and the file dialog answered. The test then runs the matching DoWork
 * itself and checks the file, the cartridge's save memory, the status text, and that the job ended
 * with the port closed and busy and isNES cleared. Refusal and script-error cases check that
 * nothing was written to either side.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RetroBlaster.Tests
{
    public class NesSaveTests
    {
        /// <summary>A small iNES image (32 KB PRG, 8 KB CHR) of a mapper.</summary>
        private static byte[] Cart(int mapper)
        {
            // Holds a 16-byte header plus 32 KB of PRG and 8 KB of CHR, all zero after the header.
            byte[] image = new byte[16 + 40 * 1024];
            // Only eight header bytes are set and the rest stay 0. The byte cast keeps only the
            // mapper's low nibble, so Cart(10) gives 0xA2, and 0x02 marks battery in every cart.
            byte[] header = { 0x4E, 0x45, 0x53, 0x1A, 2, 1, (byte)((mapper << 4) | 0x02), 0 };
            Array.Copy(header, image, header.Length);
            return image;
        }

        private static byte[] Bytes(int size, int seed)
        {
            byte[] data = new byte[size];
            // Fixed seeds make each test's save data the same on every run.
            new Random(seed).NextBytes(data);
            return data;
        }

        /// <summary>The MMC6 dump's file: the 1 KB read at 0 and again at 4096, zeros elsewhere.</summary>
        private static byte[] Mmc6File(byte[] sram)
        {
            // Bytes 1024-4095 and 5120-8191 stay zero.
            byte[] file = new byte[8192];
            sram.CopyTo(file, 0);
            sram.CopyTo(file, 4096);
            return file;
        }

        /// <summary>
        /// Picks the drop-down entry and clicks Dump SRAM or Write SRAM, answering the file dialog
        /// with file (Auto Detect looks the cartridge up in db). The worker that the handler starts
        /// does nothing; the test runs its DoWork.
        /// </summary>
        private static RetroBlaster2._0._1.RetroBlaster Click(string handler, string entry, string file, string db = null)
        {
            // The form is returned undisposed, and each caller disposes it with using.
            var form = FormAccess.New();
            if (db != null)
            {
                form.Set("nesExternalDBPath", db);
            }
            form.Get<ComboBox>("nesType").SelectedItem = entry;
            // Blank workers with no DoWork handler take the place of both, so whichever one the
            // handler starts runs nothing, and the test calls DoWork itself.
            form.Set("dumpSaveBackground", new BackgroundWorker());
            form.Set("writeSaveBackground", new BackgroundWorker());
            // The file dialog is answered only while the handler runs; any dialog that DoWork
            // opens later needs its own helper, such as ConfigAnswer.
            using (new NesDumpTests.SaveAs(file))
            {
                form.Call(handler, null, EventArgs.Empty);
            }
            return form;
        }

        /// <summary>The port closes as soon as the last bytes are sent; gives the stand-in up to 5 s.</summary>
        private static void Settle(StandIn standIn, byte[] expected)
        {
            // Polls until the StandIn's save memory equals the expected bytes, and the Assert
            // after it reports the difference if the wait ran out.
            StandIn.Settle(() => standIn.Save.SequenceEqual(expected));
            Assert.Equal(expected, standIn.Save);
        }

        /// <summary>Write SRAM opens an existing .sav; Dump SRAM is given a new name.</summary>
        private static void WriteSavForWrite(string handler, StandIn standIn)
        {
            // Handler names starting with write are Write SRAM, which needs an 8 KB file to open;
            // its contents are never checked.
            if (handler.StartsWith("write"))
            {
                File.WriteAllBytes(standIn.OutFile("game.sav"), new byte[8192]);
            }
        }

        /// <summary>
        /// The common end state of every save job, whether it succeeded or not.
        /// </summary>
        private static void AssertEnded(RetroBlaster2._0._1.RetroBlaster form)
        {
            Assert.False(form.Get<SerialPort>("myport").IsOpen);
            Assert.False(form.Get<bool>("busy"));
            Assert.False(form.Get<bool>("isNES"));
        }

        [Theory]
        [InlineData("MMC1", 1, "2.0")]
        [InlineData("MMC3", 4, "mini")]
        [InlineData("MMC4", 10, "mini")]
        [InlineData("MMC6", 4, "2.0")]
        public void DumpsTheSaveMemory(string entry, int mapper, string model)
        {
            // MMC6 boards hold 1 KB of save memory and the others 8 KB; the mapper doubles as the
            // seed.
            byte[] sram = Bytes(entry == "MMC6" ? 1024 : 8192, mapper);
            using (var standIn = new StandIn(model, Cart(mapper), sram))
            using (var form = Click("dumpSRAM_NES_Click", entry, standIn.OutFile("game.sav")))
            {
                form.Work("dumpSaveBackground_DoWork");

                Assert.Contains("completed successfully", form.Status());
                Assert.Equal(entry == "MMC6" ? Mmc6File(sram) : sram, File.ReadAllBytes(standIn.OutFile("game.sav")));
                AssertEnded(form);
            }
        }

        [Theory]
        [InlineData("MMC3", 4, "mini")]
        [InlineData("MMC3", 4, "2.0")]
        [InlineData("MMC4", 10, "2.0")]
        [InlineData("MMC6", 4, "2.0")]
        public void WritesTheSaveMemory(string entry, int mapper, string model)
        {
            byte[] sram = Bytes(entry == "MMC6" ? 1024 : 8192, mapper + 1);
            byte[] file = entry == "MMC6" ? Mmc6File(sram) : sram;
            // The cartridge starts with zeroed save memory of the same size, so only the write can
            // make it match.
            using (var standIn = new StandIn(model, Cart(mapper), new byte[sram.Length]))
            {
                File.WriteAllBytes(standIn.OutFile("game.sav"), file);
                using (var form = Click("writeSRAM_NES_Click", entry, standIn.OutFile("game.sav")))
                {
                    form.Work("writeSaveBackground_DoWork");

                    Assert.Contains("Finished writing 'game.sav'", form.Status());
                    AssertEnded(form);
                    // For MMC6 the cartridge must end up holding the 1 KB sram, even though the
                    // file is 8 KB.
                    Settle(standIn, sram);
                }
            }
        }

        [Fact]
        public void AutoDetectFindsTheLastEntryOfTheDatabaseAndWritesTheSave()
        {
            // The sample is the first 4 KB at $8000 after the setup writes: PRG bank 0. Its entry
            // ends the database, with nothing after it.
            byte[] cart = Cart(4);
            // Random PRG makes the hash of the 4 KB at offset 16 identify this cart; Cart alone
            // leaves PRG all zero.
            Bytes(32768, 10).CopyTo(cart, 16);
            byte[] sram = Bytes(8192, 11);
            using (var standIn = new StandIn("2.0", cart, new byte[8192]))
            {
                File.WriteAllBytes(standIn.OutFile("game.sav"), sram);
                // The entry gives mapper 4 with 32768 PRG and 8192 CHR bytes, which are Cart's
                // sizes.
                File.WriteAllText(standIn.OutFile("nesdb.txt"), NesDumpTests.Crc(cart, 16, 4096) + "<4>32768!8192~0@1#=Test Game;");
                using (var form = Click("writeSRAM_NES_Click", "Auto Detect", standIn.OutFile("game.sav"), standIn.OutFile("nesdb.txt")))
                {
                    form.Work("writeSaveBackground_DoWork");

                    // Auto Detect must have replaced the drop-down choice with the entry's mapper.
                    Assert.Equal(4, form.Get<int>("mapperSelected"));
                    Assert.Contains("Finished writing 'game.sav'", form.Status());
                    AssertEnded(form);
                    Settle(standIn, sram);
                }
            }
        }

        [Fact]
        public void CustomDumpReadsEachRamBankTheScriptSelects()
        {
            // MMC5: $5113 picks the 8 KB bank at $6000.
            byte[] sram = Bytes(16384, 5);
            // The config dialog appears during DoWork, after Click has returned, so ConfigAnswer
            // is created after Click. It answers 32 KB PRG and 8 KB CHR in 32 KB and 8 KB banks,
            // mapper 5 and 16 KB of RAM, which is two 8 KB banks for PRG_BANK 0 and 1.
            using (var standIn = new StandIn("mini", Cart(5), sram))
            using (var form = Click("dumpSRAM_NES_Click", "Custom", standIn.OutFile("game.sav")))
            using (new NesDumpTests.ConfigAnswer(32, 8, 32, 8, 5, "RAM:\nWRITE $5113 PRG_BANK\n", 16))
            {
                form.Work("dumpSaveBackground_DoWork");

                Assert.Contains("completed successfully", form.Status());
                Assert.Equal(sram, File.ReadAllBytes(standIn.OutFile("game.sav")));
                AssertEnded(form);
            }
        }

        [Fact]
        public void CustomWriteRunsTheInitPhaseThenEachRamBank()
        {
            // MMC5 keeps writes only after $5102 = 2 and $5103 = 1 (the Init phase here).
            byte[] sram = Bytes(16384, 6);
            // Without the INIT writes the cartridge would drop the data, and Settle would fail
            // after its wait.
            string script = "INIT:\nWRITE $5102 0x02\nWRITE $5103 0x01\nRAM:\nWRITE $5113 PRG_BANK\n";
            using (var standIn = new StandIn("2.0", Cart(5), new byte[16384]))
            {
                File.WriteAllBytes(standIn.OutFile("game.sav"), sram);
                using (var form = Click("writeSRAM_NES_Click", "Custom", standIn.OutFile("game.sav")))
                using (new NesDumpTests.ConfigAnswer(32, 8, 32, 8, 5, script, 16))
                {
                    form.Work("writeSaveBackground_DoWork");

                    Assert.Contains("Write completed successfully!", form.Status());
                    AssertEnded(form);
                    Settle(standIn, sram);
                }
            }
        }

        /// <summary>
        /// Rows 1 and 2 fail to parse, and rows 3 and 4 parse but fail when evaluated; in every
        /// case the job must stop before any bank is read or written.
        /// </summary>
        [Theory]
        [InlineData("dumpSRAM_NES_Click", "dumpSaveBackground_DoWork", "RAM:\nBOGUS $5113 PRG_BANK\n")]
        [InlineData("writeSRAM_NES_Click", "writeSaveBackground_DoWork", "RAM:\nBOGUS $5113 PRG_BANK\n")]
        // Parsed, but its expression fails when evaluated: ended before the first bank.
        [InlineData("dumpSRAM_NES_Click", "dumpSaveBackground_DoWork", "RAM:\nWRITE $5113 (PRG_BANK & 0x03\n")]
        [InlineData("writeSRAM_NES_Click", "writeSaveBackground_DoWork", "RAM:\nWRITE $5113 PRG_BANK 0x01\n")]
        public void CustomWithAScriptErrorSaysSoAndEndsTheJob(string handler, string work, string script)
        {
            byte[] sram = Bytes(8192, 7);
            using (var standIn = new StandIn("2.0", Cart(5), sram))
            {
                // Write needs a .sav to open, while the dump may leave no file behind, which the
                // last assertion checks.
                WriteSavForWrite(handler, standIn);
                using (var form = Click(handler, "Custom", standIn.OutFile("game.sav")))
                using (new NesDumpTests.ConfigAnswer(32, 8, 32, 8, 5, script, 8))
                using (var dialogs = new Dialogs())
                {
                    form.Work(work);

                    Assert.StartsWith("Script error:", dialogs.Shown.Single());
                    AssertEnded(form);
                    // The cartridge's save memory must still hold the seeded bytes, so no write
                    // reached it.
                    Assert.Equal(sram, standIn.Save);
                    Assert.Equal(work.StartsWith("write"), File.Exists(standIn.OutFile("game.sav")));
                }
            }
        }

        [Theory]
        [InlineData("dumpSRAM_NES_Click", "NROM", "This mapper doesn't support SRAM saves.")]
        [InlineData("dumpSRAM_NES_Click", "MMC5", "MMC5 SRAM dumping not yet supported.")]
        [InlineData("writeSRAM_NES_Click", "NROM", "This mapper doesn't support SRAM saves.")]
        [InlineData("writeSRAM_NES_Click", "MMC5", "MMC5 SRAM writing not yet supported.")]
        public void MappersWithoutSaveSupportAreRefused(string handler, string entry, string message)
        {
            byte[] sram = Bytes(8192, 8);
            using (var standIn = new StandIn("mini", Cart(entry == "MMC5" ? 5 : 0), sram))
            {
                WriteSavForWrite(handler, standIn);
                // No DoWork runs here: the refusal happens in the click handler, and the status
                // must equal the message exactly.
                using (var form = Click(handler, entry, standIn.OutFile("game.sav")))
                {
                    Assert.Equal(message, form.Status());
                    Assert.False(form.Get<SerialPort>("myport").IsOpen);
                    Assert.False(form.Get<bool>("busy"));
                    Assert.False(form.Get<bool>("isNES"));
                    Assert.Equal(sram, standIn.Save);
                }
            }
        }

        [Theory]
        [InlineData("dumpSRAM_NES_Click", "MMC3", "2.0", "Use the MMC6 option from the dropdown box.")]
        [InlineData("writeSRAM_NES_Click", "MMC3", "mini", "MMC6 SRAM support not yet available.")]
        [InlineData("dumpSRAM_NES_Click", "MMC6", "mini", "Dumping MMC6 saves coming to the RetroBlaster Mini soon!")]
        [InlineData("writeSRAM_NES_Click", "MMC6", "mini", "MMC6 save writing coming to the RetroBlaster Mini soon!")]
        public void SaveRoutinesRefuseWhatTheyCannotDo(string handler, string entry, string model, string message)
        {
            // For MMC3: an MMC6 board, whose last PRG bank has "STAR" at bytes 10-13 (the probe).
            byte[] cart = Cart(4);
            "STAR".Select(c => (byte)c).ToArray().CopyTo(cart, 16 + 24576 + 10);
            // The 1 KB save is MMC6-sized. The STAR bytes above start at 16 + 24576 + 10, and
            // 24576 = 3 * 8192 places them in the last 8 KB of the 32 KB PRG.
            byte[] sram = Bytes(1024, 9);
            using (var standIn = new StandIn(model, cart, sram))
            {
                WriteSavForWrite(handler, standIn);
                using (var form = Click(handler, entry, standIn.OutFile("game.sav")))
                {
                    // These refusals come from DoWork, unlike those in
                    // MappersWithoutSaveSupportAreRefused, so the worker is run and the status
                    // only has to start with the message.
                    form.Work(handler.StartsWith("dump") ? "dumpSaveBackground_DoWork" : "writeSaveBackground_DoWork");

                    Assert.StartsWith(message, form.Status());
                    AssertEnded(form);
                    Assert.Equal(sram, standIn.Save);
                    // Only the write rows created a .sav beforehand; the dump must not create one.
                    Assert.Equal(!handler.StartsWith("dump"), File.Exists(standIn.OutFile("game.sav")));
                }
            }
        }
    }
}
