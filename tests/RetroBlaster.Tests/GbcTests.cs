/*
 * Exercises the GB/GBC dump and write jobs by calling their background work methods directly, with
 * a StandIn holding a generated cart. Start sets the fields a click handler would set and Work
 * runs the job. Each test then checks the status text, the flags AssertFinished checks, and the
 * written file or the StandIn's cart or save. The ROM generator writes the header bytes that
 * decide sizes, so each row shows how a header value becomes a length.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Xunit;

namespace RetroBlaster.Tests
{
    public class GbcTests
    {
        /// <summary>
        /// A GB/GBC ROM of length bytes with random contents, each 16 KB bank starting with its own
        /// number (so an ordinary cart's id read starts with 0), and the header's cartridge type,
        /// ROM size and RAM size bytes.
        /// </summary>
        private static byte[] Rom(int type, int sizeByte, int ramByte, int length)
        {
            byte[] rom = new byte[length];
            // Seeding with type and length gives each row the same bytes on every run, so a
            // failure repeats.
            new Random(type * 7 + length).NextBytes(rom);
            // Only the first byte of each bank is set. For example, 0x20000 bytes give banks 0 to
            // 7. The header bytes at 0x147 to 0x149 lie inside bank 0, past that byte.
            for (int bank = 0; bank < length / 0x4000; bank++)
            {
                rom[bank * 0x4000] = (byte)bank;
            }
            rom[0x147] = (byte)type;
            rom[0x148] = (byte)sizeByte;
            rom[0x149] = (byte)ramByte;
            return rom;
        }

        private static byte[] Filled(int length, byte value) => Enumerable.Repeat(value, length).ToArray();

        private static byte[] Bytes(int length, int seed)
        {
            byte[] data = new byte[length];
            new Random(seed).NextBytes(data);
            return data;
        }

        /// <summary>
        /// What a click handler sets after its dialogs: the port, busy, the file's name (and for a
        /// dump its path) and isGBC.
        /// </summary>
        private static RetroBlaster2._0._1.RetroBlaster Start(string file, bool dump = false)
        {
            var form = FormAccess.New();
            form.Connect();
            form.Set("busy", true);
            // Only a dump needs filePath, which here is where its output file goes.
            if (dump)
            {
                form.Set("filePath", file);
            }
            form.Set("fileName", file);
            form.Set("isGBC", true);
            return form;
        }

        /// <summary>Dumps the cart in the stand-in as dumpROM_GBC_Click starts it; gives the file.</summary>
        private static byte[] DumpRom(string model, byte[] rom)
        {
            using (var standIn = new StandIn(model, rom))
            using (var form = Start(standIn.OutFile("game.gb"), true))
            {
                form.Work("dumpRomBackground_DoWork");

                Assert.Contains("completed successfully", form.Status());
                form.AssertFinished("isGBC");
                return File.ReadAllBytes(standIn.OutFile("game.gb"));
            }
        }

        [Theory]
        [InlineData("mini", 0x03)]
        [InlineData("2.0", 0x1B)]
        public void DumpsRom(string model, int mbc)
        {
            // ROM size byte 0x02 means 32 KB << 2 = 128 KB, which is the whole 0x20000 image, so
            // the dump must equal it.
            byte[] rom = Rom(mbc, 0x02, 0x02, 0x20000);

            Assert.Equal(rom, DumpRom(model, rom));
        }

        [Theory]
        [InlineData("2.0", 0x00, 0x00, 0x8000)]
        [InlineData("mini", 0x13, 0x01, 0x10000)]
        public void RomSizeComesFromHeader(string model, int type, int sizeByte, int size)
        {
            // The image is twice the header's size, so a dump that ignored the header would read
            // too far. Byte 0x00 gives 32 KB and 0x01 gives 64 KB.
            byte[] rom = Rom(type, sizeByte, 0x00, size * 2);

            Assert.Equal(rom.Take(size), DumpRom(model, rom));
        }

        [Theory]
        [InlineData("mini", 0x03, 0x02, 0x2000)]
        [InlineData("2.0", 0x06, 0x00, 0x200)]
        [InlineData("2.0", 0xFC, 0x01, 0x800)]
        public void DumpsSram(string model, int type, int ramByte, int size)
        {
            // The header decides the save length. RAM byte 0x02 gives 8 KB, and type 0x06 gives
            // 0x200 bytes although its RAM byte is 0. Seeding with size gives each row different
            // data.
            byte[] save = Bytes(size, size);
            using (var standIn = new StandIn(model, Rom(type, 0x01, ramByte, 0x10000), save))
            using (var form = Start(standIn.OutFile("game.sav"), true))
            {
                form.Work("dumpSaveBackground_DoWork");

                Assert.Contains("completed successfully", form.Status());
                form.AssertFinished("isGBC");
                Assert.Equal(save, File.ReadAllBytes(standIn.OutFile("game.sav")));
            }
        }

        /// <summary>A file of length bytes; the Mini pads its last 512-byte block with zeros.</summary>
        [Theory]
        [InlineData("mini", 0x03, 0x02, 0x2000, 0x2000)]
        [InlineData("2.0", 0x1B, 0x01, 0x800, 0x800)]
        [InlineData("mini", 0x1B, 0x01, 0x800, 0x7F0)]
        public void WritesSram(string model, int type, int ramByte, int size, int length)
        {
            byte[] save = Bytes(length, size + 1);
            // For the 0x7F0-byte file on an 0x800-byte save, 0x10 zero bytes follow the file's
            // data.
            byte[] expected = save.Concat(new byte[size - length]).ToArray();
            using (var standIn = new StandIn(model, Rom(type, 0x01, ramByte, 0x10000), new byte[size]))
            using (var form = Start("game.sav"))
            {
                form.Set("gameboygame", save);
                form.Work("writeSaveBackground_DoWork");

                Assert.Contains("Write completed successfully!", form.Status());
                form.AssertFinished("isGBC");
                // Settle is handed the very condition the assert after it checks.
                StandIn.Settle(() => standIn.Save.SequenceEqual(expected));
                Assert.Equal(expected, standIn.Save);
            }
        }

        [Theory]
        [InlineData("mini", 0x100000)]
        [InlineData("2.0", 0x400000)]
        public void WritesRomToBlaster(string model, int board)
        {
            // The 64 KB game goes onto a board filled with 0x5A, so any byte left unerased or
            // unwritten shows up.
            byte[] game = Rom(0x1B, 0x01, 0x02, 0x10000);
            using (var standIn = new StandIn(model, Filled(board, 0x5A)))
            using (var form = Start("game.gbc"))
            {
                form.Set("gameboygame", game);
                form.Work("writeRomBackground_DoWork");

                Assert.Contains("Finished writing 'game.gbc'", form.Status());
                form.AssertFinished("isGBC");
                StandIn.Settle(() => standIn.Cart.Take(game.Length).SequenceEqual(game));
                byte[] cart = standIn.Cart;
                Assert.Equal(game, cart.Take(game.Length));
                // Everything after the game must read 0xFF, so the whole board is erased, not only
                // the game's range. The board's size must also stay the same.
                Assert.True(cart.Skip(game.Length).All(b => b == 0xFF), "erased after the game");
                Assert.Equal(board, cart.Length);
            }
        }

        /// <summary>The flash id picks the Blaster's size; a larger game is refused before erasing.</summary>
        [Theory]
        [InlineData("mini", 0x100000, "1024KB")]
        [InlineData("2.0", 0x400000, "4096KB")]
        [InlineData("2.0", 0x800000, "8192KB")]
        public void RefusesGameLargerThanBlaster(string model, int board, string limit)
        {
            byte[] blaster = Filled(board, 0x5A);
            using (var standIn = new StandIn(model, blaster))
            using (var form = Start("game.gbc"))
            {
                // The game is one 16 KB bank larger than the board, and the limit in the message
                // is the board's size in KB (0x400000 = 4096KB). The unchanged board shows that
                // nothing was erased.
                form.Set("gameboygame", new byte[board + 0x4000]);
                form.Work("writeRomBackground_DoWork");

                Assert.Contains("This game is too large for this Blaster!", form.Status());
                Assert.Contains("Game must be no larger than " + limit + " in size.", form.Status());
                form.AssertFinished("isGBC");
                Assert.Equal(blaster, standIn.Cart);
            }
        }

        [Fact]
        public void RomDumpOfACartThatReadsFFFails()
        {
            // Every byte, header included, reads 0xFF.
            using (var standIn = new StandIn("2.0", Filled(0x8000, 0xFF)))
            using (var form = Start(standIn.OutFile("game.gb"), true))
            {
                form.Work("dumpRomBackground_DoWork");

                Assert.Contains("Dump failed!", form.Status());
                form.AssertFinished("isGBC");
            }
        }

        [Fact]
        public void WritesNothingWhenTheEraseFails()
        {
            byte[] blaster = Filled(0x100000, 0x5A);
            // With "erasefail" given to the StandIn, the board must keep its 0x5A contents and no
            // success may be reported.
            using (var standIn = new StandIn("mini", blaster, null, "erasefail"))
            using (var form = Start("game.gbc"))
            {
                form.Set("gameboygame", Rom(0x1B, 0x00, 0x00, 0x8000));
                form.Work("writeRomBackground_DoWork");

                Assert.Contains("Erase Failed", form.Status());
                Assert.DoesNotContain("successfully", form.Status());
                form.AssertFinished("isGBC");
                Assert.Equal(blaster, standIn.Cart);
            }
        }

        [Fact]
        public void RefusesCartThatIsNoBlaster()
        {
            // The StandIn holds an ordinary ROM whose bank 0 starts with 0, so its id read starts
            // with 0, which the message shows as "Error code: 0".
            byte[] rom = Rom(0x03, 0x01, 0x02, 0x10000);
            using (var standIn = new StandIn("mini", rom))
            using (var form = Start("game.gbc"))
            {
                form.Set("gameboygame", Rom(0x1B, 0x00, 0x00, 0x8000));
                form.Work("writeRomBackground_DoWork");

                Assert.Contains("GameBoy Blaster not recognized. Normal game carts cannot be rewritten!", form.Status());
                Assert.Contains("Error code: 0 ", form.Status());
                form.AssertFinished("isGBC");
                Assert.Equal(rom, standIn.Cart);
            }
        }
    }
}
