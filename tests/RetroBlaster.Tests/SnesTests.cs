using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RetroBlaster.Tests
{
    public class SnesTests
    {
        /// <summary>
        /// A game of kb KB with random data and an internal header at 0x7FC0 (LoROM, map byte
        /// 0x20) or 0xFFC0 (HiROM, 0x21) giving the size exponent, the chip byte and the SRAM
        /// exponent.
        /// </summary>
        private static byte[] Game(bool hiRom, int kb, int sizeExponent, int sramExponent = 0, int map = -1, int chip = -1)
        {
            byte[] game = new byte[kb * 1024];
            new Random(kb + (hiRom ? 1 : 0)).NextBytes(game);
            if (!hiRom && game.Length >= 0x10000)
            {
                game[0xFFD5] = 0;
            }
            int header = hiRom ? 0xFFC0 : 0x7FC0;
            game[header + 0x15] = (byte)(map >= 0 ? map : hiRom ? 0x21 : 0x20);
            game[header + 0x16] = (byte)(chip >= 0 ? chip : sramExponent > 0 ? 0x02 : 0x00);
            game[header + 0x17] = (byte)sizeExponent;
            game[header + 0x18] = (byte)sramExponent;
            return game;
        }

        private static byte[] Random(int length, int seed)
        {
            byte[] data = new byte[length];
            new Random(seed).NextBytes(data);
            return data;
        }

        /// <summary>Opens the port as the click handlers do and sets what they set after their dialogs.</summary>
        private static RetroBlaster2._0._1.RetroBlaster Start(string file)
        {
            var form = FormAccess.New();
            form.Connect();
            form.Set("busy", true);
            form.Set("filePath", file);
            form.Set("fileName", file);
            form.Set("isSNES", true);
            return form;
        }

        /// <summary>
        /// Runs a dump worker against the stand-in, with Manual Dump Size ticked when there are
        /// answers for its input boxes; gives the file made (null if none), the status text and the
        /// message boxes shown.
        /// </summary>
        private static (byte[] File, string Status, string[] Shown) Dump(string model, byte[] cart, byte[] save, string worker, params string[] answers)
        {
            using (var standIn = new StandIn(model, cart, save))
            using (var form = Start(standIn.OutFile("dump.bin")))
            using (var dialogs = new Dialogs(answers))
            {
                form.Get<CheckBox>("snesManualDump").Checked = answers.Length > 0;
                form.Work(worker);

                form.AssertFinished("isSNES");
                string file = standIn.OutFile("dump.bin");
                return (File.Exists(file) ? File.ReadAllBytes(file) : null, form.Status(), dialogs.Shown.ToArray());
            }
        }

        [Theory]
        [InlineData("mini", false, 32, 5)]
        [InlineData("2.0", true, 64, 6)]
        [InlineData("mini", true, 128, 7)]
        public void DumpsTheRomOfTheSizeAndMapItsHeaderGives(string model, bool hiRom, int kb, int sizeExponent)
        {
            byte[] game = Game(hiRom, kb, sizeExponent);
            var dump = Dump(model, game, null, "dumpRomBackground_DoWork");
            Assert.Contains("completed successfully", dump.Status);
            Assert.Equal(game, dump.File);
        }

        [Theory]
        [InlineData("2.0", 4, -1, -1, "File size is invalid")]
        [InlineData("mini", 6, 0x3A, -1, "SNES SPC7110 mapper is not supported.")]
        [InlineData("2.0", 6, 0x32, 0x43, "SNES SDD-1 mapper not currently supported.")]
        public void RefusesWhatTheHeaderRulesOut(string model, int sizeExponent, int map, int chip, string message)
        {
            var dump = Dump(model, Game(false, 32, sizeExponent, 0, map, chip), null, "dumpRomBackground_DoWork");
            Assert.Contains(message, dump.Status);
            Assert.Null(dump.File);
        }

        [Theory]
        [InlineData("2.0", false, "L")]
        [InlineData("mini", true, "H")]
        public void ManualDumpTakesTheTypedSize(string model, bool hiRom, string mapping)
        {
            // The header says 32 KB; the typed 64 KB is what is dumped.
            byte[] game = Game(hiRom, 64, 5);
            var dump = Dump(model, game, null, "dumpRomBackground_DoWork", mapping, "64");
            Assert.Contains("completed successfully", dump.Status);
            Assert.Equal(game, dump.File);
        }

        /// <summary>A size left blank, not a number, or more KB than a short holds.</summary>
        [Theory]
        [InlineData("")]
        [InlineData("4 MB")]
        [InlineData("40000")]
        public void ManualDumpWithABlankOrUnusableSizeEndsTheJob(string size)
        {
            var dump = Dump("2.0", Game(false, 32, 5), null, "dumpRomBackground_DoWork", "L", size);
            Assert.Equal(new[] { "Input boxes cannot be left blank." }, dump.Shown);
            Assert.Null(dump.File);
        }

        [Fact]
        public void SramDumpOfACartThatReadsFFIsAReadError()
        {
            var dump = Dump("2.0", Enumerable.Repeat((byte)0xFF, 0x10000).ToArray(), null, "dumpSaveBackground_DoWork");
            Assert.Contains("Cart read error.", dump.Status);
            Assert.Null(dump.File);
        }

        [Theory]
        [InlineData("2.0", false, 1)]
        [InlineData("mini", true, 3)]
        public void DumpsTheSram(string model, bool hiRom, int sramExponent)
        {
            byte[] save = Random(1024 << sramExponent, 12);
            var dump = Dump(model, Game(hiRom, 64, 6, sramExponent), save, "dumpSaveBackground_DoWork");
            Assert.Contains("completed successfully", dump.Status);
            Assert.Equal(save, dump.File);
        }

        [Theory]
        [InlineData("mini", false, 1)]
        [InlineData("2.0", true, 3)]
        public void WritesTheSram(string model, bool hiRom, int sramExponent)
        {
            byte[] save = Random(1024 << sramExponent, 13);
            using (var standIn = new StandIn(model, Game(hiRom, 64, 6, sramExponent), new byte[save.Length]))
            using (var form = Start("game.srm"))
            {
                form.Set("snesgame", save);
                form.Work("writeSaveBackground_DoWork");

                Assert.Contains("Finished writing 'game.srm'", form.Status());
                form.AssertFinished("isSNES");
                StandIn.Settle(() => standIn.Save.SequenceEqual(save));
                Assert.Equal(save, standIn.Save);
            }
        }

        [Fact]
        public void RefusesASaveOfAnotherSize()
        {
            using (var standIn = new StandIn("2.0", Game(false, 32, 5, 3), new byte[8192]))
            using (var form = Start("game.srm"))
            {
                form.Set("snesgame", Random(2048, 14));
                form.Work("writeSaveBackground_DoWork");

                Assert.Contains("SRAM size mismatch", form.Status());
                Assert.Contains("expecting a save file that is 8KB", form.Status());
                form.AssertFinished("isSNES");
                Assert.Equal(new byte[8192], standIn.Save);
            }
        }

        /// <summary>
        /// Answers the open-file dialog that a click handler shows with path, so that the handler
        /// reads the file itself.
        /// </summary>
        private sealed class OpenFile : IDisposable
        {
            private readonly Timer timer = new Timer { Interval = 100 };

            public OpenFile(string path)
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                    {
                        // The file name box is the plain ComboBox that takes typing (the type box is a list).
                        ComboBox name = All(open).OfType<ComboBox>().FirstOrDefault(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown);
                        Button ok = All(open).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == "Open");
                        if (name != null && ok != null)
                        {
                            name.Text = path;
                            ok.PerformClick();
                        }
                    }
                };
                timer.Start();
            }

            private static System.Collections.Generic.IEnumerable<Control> All(Control parent) =>
                parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

            public void Dispose() => timer.Dispose();
        }

        /// <summary>Runs a click handler whose worker runs in the background, until the job is over.</summary>
        private static void Click(RetroBlaster2._0._1.RetroBlaster form, string handler)
        {
            form.Call(handler, null, EventArgs.Empty);
            for (int i = 0; i < 600 && form.Get<bool>("busy"); i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(50);
            }
        }

        /// <summary>HiROM games, and a 32 KB LoROM game (its file ends before the HiROM header).</summary>
        [Theory]
        [InlineData("2.0", false, 64)]
        [InlineData("mini", true, 64)]
        [InlineData("2.0", true, 128)]
        [InlineData("mini", false, 32)]
        public void WritesTheGameWithOrWithoutItsCopierHeader(string model, bool copierHeader, int kb)
        {
            byte[] game = Game(kb > 32, kb, kb == 32 ? 5 : kb == 64 ? 6 : 7, 3);
            byte[] board = Enumerable.Repeat((byte)0x5A, 0x40000).ToArray();
            using (var standIn = new StandIn(model, board))
            using (var form = FormAccess.New())
            {
                string file = standIn.OutFile("game.smc");
                File.WriteAllBytes(file, copierHeader ? new byte[0x200].Concat(game).ToArray() : game);
                using (new OpenFile(file))
                {
                    Click(form, "writeROM_SNES_Click");
                }

                Assert.Contains("Finished writing 'game.smc'", form.Status());
                form.AssertFinished("isSNES");
                byte[] expected = game.Concat(Enumerable.Repeat((byte)0xFF, board.Length - game.Length)).ToArray();
                StandIn.Settle(() => standIn.Cart.SequenceEqual(expected));
                Assert.Equal(expected, standIn.Cart);
            }
        }

        [Fact]
        public void RefusesABoardThatIsNotABlaster()
        {
            byte[] rom = Game(false, 64, 6);
            using (var standIn = new StandIn("2.0", rom, null, "retail"))
            using (var form = Start("game.sfc"))
            {
                form.Set("snesgame", Game(true, 64, 6));
                form.Work("writeRomBackground_DoWork");

                Assert.Contains("SNES Blaster not recognized. Normal game carts cannot be rewritten!", form.Status());
                Assert.Contains("Error code: " + string.Join(" ", rom.Take(4).Select(b => b.ToString("X"))), form.Status());
                form.AssertFinished("isSNES");
                Assert.Equal(rom, standIn.Cart);
            }
        }

        /// <summary>
        /// A Blaster whose erase fails, and a game whose header is not recognized when the mapper
        /// question gets an answer other than Y or N: nothing is written and no success is shown.
        /// </summary>
        [Theory]
        [InlineData("erasefail", 0x21, "", "Erasing Blaster...FAIL!")]
        [InlineData(null, 0x99, "X", "An entry must be made. Cancelled process.")]
        public void WritesNothingAfterAFailedEraseOrAnAnswerOtherThanYOrN(string board, int map, string answer, string message)
        {
            byte[] blaster = Enumerable.Repeat((byte)0x5A, 0x40000).ToArray();
            using (var standIn = new StandIn("2.0", blaster, null, board))
            using (var form = Start("game.sfc"))
            using (var dialogs = new Dialogs(answer))
            {
                form.Set("snesgame", Game(map == 0x21, 64, 6, 0, map));
                form.Work("writeRomBackground_DoWork");

                Assert.Contains(message, form.Status() + string.Join(" ", dialogs.Shown));
                Assert.DoesNotContain("successfully", form.Status());
                form.AssertFinished("isSNES");
                Assert.Equal(blaster, standIn.Cart);
            }
        }
    }
}
