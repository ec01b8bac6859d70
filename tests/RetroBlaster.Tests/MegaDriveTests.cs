/*
 * Exercises the Mega Drive dump and write jobs by running their background work methods with a
 * StandIn holding a generated image. Rom builds an image with a console name and an end address in
 * its header, and Start sets the fields a click handler would set. Each test then checks the
 * status text, the flags AssertFinished checks, and the output file or the StandIn's board or
 * save. Dump size comes from the header unless overrideDumpSize asks for a typed size, and writes
 * are padded to the model's block size.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RetroBlaster.Tests
{
    public class MegaDriveTests
    {
        /// <summary>
        /// A Mega Drive ROM of random bytes, so that a wrong address or page shows, with a header
        /// whose end address gives reportedSize.
        /// </summary>
        private static byte[] Rom(int size, int reportedSize)
        {
            byte[] rom = new byte[size];
            // Seeding with size gives each image fixed contents, different for each size.
            new Random(size).NextBytes(rom);
            // The initial stack pointer, which a game's ROM answers to the flash id read.
            new byte[] { 0x00, 0xFF, 0xFE, 0x00 }.CopyTo(rom, 0);
            System.Text.Encoding.ASCII.GetBytes("SEGA MEGA DRIVE ").CopyTo(rom, 0x100);
            // The end address is stored big-endian. BitConverter gives little-endian bytes on a
            // little-endian host, hence the reverse: 0x40000 stores 00 03 FF FF.
            Enumerable.Reverse(BitConverter.GetBytes(reportedSize - 1)).ToArray().CopyTo(rom, 0x1A4);
            rom[0x1B0] = 0x20;
            return rom;
        }

        private static RetroBlaster2._0._1.RetroBlaster Start(StandIn standIn, string file)
        {
            var form = FormAccess.New();
            form.Connect();
            form.Set("busy", true);
            form.Set("filePath", file);
            form.Set("fileName", file);
            form.Set("isSegaMD", true);
            return form;
        }

        /// <summary>Dumps the ROM as dumpMD_Click's worker does and checks the file.</summary>
        private static void AssertDumps(string model, byte[] rom, int expected, bool manual, params string[] answers)
        {
            using (var standIn = new StandIn(model, rom))
            using (var form = Start(standIn, standIn.OutFile("game.md")))
            using (new Dialogs(answers))
            {
                // Setting manual ticks overrideDumpSize, so the job asks for a size, which answers
                // supplies.
                form.Get<CheckBox>("overrideDumpSize").Checked = manual;
                form.Work("dumpRomBackground_DoWork");

                Assert.Contains("completed successfully", form.Status());
                form.AssertFinished("isSegaMD");
                Assert.Equal(rom.Take(expected), File.ReadAllBytes(standIn.OutFile("game.md")));
            }
        }

        [Fact]
        public void DumpsRom() => AssertDumps("2.0", Rom(0x40000, 0x40000), 0x40000, false);

        /// <summary>
        /// The header reports 0x20000 in a 0x40000 image, so only the first half is dumped.
        /// </summary>
        [Fact]
        public void DumpsTheSizeTheProgrammerReports() => AssertDumps("mini", Rom(0x40000, 0x20000), 0x20000, false);

        /// <summary>
        /// The typed 32 is read as KB, giving 0x8000 bytes although the header says 256 KB.
        /// </summary>
        [Fact]
        public void DumpsTheTypedSizeWithManualDumpSize() => AssertDumps("2.0", Rom(0x40000, 0x40000), 0x8000, true, "32");

        [Theory]
        [InlineData("")]
        [InlineData("2048KB")]
        public void ABlankManualSizeEndsTheJobWithoutAFile(string answer)
        {
            // Neither answer is a plain number. Either way the job must end with no file, the port
            // closed, and both busy and isSegaMD cleared.
            using (var standIn = new StandIn("mini", Rom(0x40000, 0x40000)))
            using (var form = Start(standIn, standIn.OutFile("game.md")))
            using (new Dialogs(answer))
            {
                form.Get<CheckBox>("overrideDumpSize").Checked = true;
                form.Work("dumpRomBackground_DoWork");

                Assert.False(File.Exists(standIn.OutFile("game.md")));
                Assert.False(form.Get<System.IO.Ports.SerialPort>("myport").IsOpen);
                Assert.False(form.Get<bool>("busy"));
                Assert.False(form.Get<bool>("isSegaMD"));
            }
        }

        /// <summary>Over 4 MB the dump pages the ROM's fifth megabyte in through the SSF2 mapper.</summary>
        [Fact]
        public void DumpsA5MBImageThroughTheSsf2Mapper() => AssertDumps("mini", Rom(0x500000, 0x500000), 0x500000, false);

        [Fact]
        public void DumpsSave()
        {
            byte[] sram = new byte[1024];
            new Random(3).NextBytes(sram);
            using (var standIn = new StandIn("mini", Rom(0x20000, 0x20000), sram))
            using (var form = Start(standIn, standIn.OutFile("game.srm")))
            {
                form.Work("dumpSaveBackground_DoWork");

                Assert.Contains("completed successfully", form.Status());
                form.AssertFinished("isSegaMD");
                // The file holds each SRAM byte twice, as writeSegaMDSave reads it back.
                Assert.Equal(sram.SelectMany(b => new[] { b, b }), File.ReadAllBytes(standIn.OutFile("game.srm")));
            }
        }

        [Theory]
        [InlineData("mini")]
        [InlineData("2.0")]
        public void WritesSave(string model)
        {
            byte[] sram = new byte[1024];
            new Random(4).NextBytes(sram);
            using (var standIn = new StandIn(model, Rom(0x20000, 0x20000), new byte[1024]))
            using (var form = Start(standIn, "game.srm"))
            {
                // The data is given doubled, in the form the dump writes, and the save must end up
                // with one copy of each pair.
                form.Set("segagame", sram.SelectMany(b => new[] { b, b }).ToArray());
                form.Work("writeSaveBackground_DoWork");

                Assert.Contains("Write completed successfully!", form.Status());
                form.AssertFinished("isSegaMD");
                StandIn.Settle(() => standIn.Save.SequenceEqual(sram));
                Assert.Equal(sram, standIn.Save);
            }
        }

        /// <summary>
        /// The Mini writes 2048-byte blocks, the 2.0 128 KB blocks; a size that is no whole number
        /// of the model's blocks is padded with 0xFF to 512 KB. The stand-in's 4 MB image is a Blaster.
        /// </summary>
        [Theory]
        [InlineData("mini", 0x40200, 0x80000)]
        [InlineData("mini", 0x20400, 0x80000)]
        [InlineData("2.0", 0x40000, 0x40000)]
        [InlineData("2.0", 0x20400, 0x80000)]
        public void WritesRomToTheBlaster(string model, int size, int written)
        {
            byte[] game = Rom(size, size);
            // The game is followed by 0xFF up to written. On the Mini, 0x20400 bytes is no whole
            // number of 2048-byte blocks, so 0x5FC00 bytes of 0xFF follow to reach 0x80000. On the
            // 2.0, 0x40000 is two 128 KB blocks and takes no padding.
            byte[] expected = game.Concat(Enumerable.Repeat((byte)0xFF, written - size)).ToArray();
            using (var standIn = new StandIn(model, Enumerable.Repeat((byte)0x5A, 0x400000).ToArray()))
            using (var form = Start(standIn, "game.md"))
            {
                form.Set("segagame", game);
                form.Work("writeRomBackground_DoWork");

                Assert.Contains("Finished writing 'game.md'", form.Status());
                form.AssertFinished("isSegaMD");
                // Only the first written bytes are compared; the rest of the 4 MB board is not
                // checked.
                StandIn.Settle(() => standIn.Cart.Take(written).SequenceEqual(expected));
                Assert.Equal(expected, standIn.Cart.Take(written));
            }
        }

        /// <summary>The stand-in's 4 MB Blaster (id 10) takes no game over 4 MB, and keeps what it holds.</summary>
        [Fact]
        public void RefusesAGameTooLargeForTheBlasterBeforeErasing()
        {
            byte[] board = Enumerable.Repeat((byte)0x5A, 0x400000).ToArray();
            using (var standIn = new StandIn("2.0", board))
            using (var form = Start(standIn, "game.md"))
            {
                // 0x420000 is 128 KB over the 4 MB board, and the board must stay unchanged.
                form.Set("segagame", Rom(0x420000, 0x420000));
                form.Work("writeRomBackground_DoWork");

                Assert.Contains("Game is too large for this Blaster!", form.Status());
                form.AssertFinished("isSegaMD");
                Assert.Equal(board, standIn.Cart);
            }
        }

        [Fact]
        public void RefusesABoardThatIsNoBlaster()
        {
            // The board holds a game ROM, whose first bytes are the stack pointer that the id read
            // returns. The board is therefore refused and must keep its contents.
            byte[] board = Rom(0x40000, 0x40000);
            using (var standIn = new StandIn("2.0", board))
            using (var form = Start(standIn, "game.md"))
            {
                form.Set("segagame", Rom(0x20000, 0x20000));
                form.Work("writeRomBackground_DoWork");

                Assert.StartsWith("Sega Blaster not recognized. Normal game carts cannot be rewritten!", form.Status());
                Assert.Contains("Error code: FE0", form.Status());
                form.AssertFinished("isSegaMD");
                Assert.Equal(board, standIn.Cart);
            }
        }
    }
}
