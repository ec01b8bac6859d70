/*
 * Drives the NES ROM dump of the RetroBlaster form from start to finish against a StandIn
 * cartridge. Each test builds a seeded iNES image, sets the private fields that the click handler
 * and its dialogs would set, runs the dump worker's DoWork on the test thread, and compares the
 * written file with the image. Timer-driven helpers answer the modal file and configuration
 * dialogs while the code under test waits on them. Failure cases check that the serial port is
 * closed and the busy and isNES flags are cleared on whatever path ends the job.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace RetroBlaster.Tests
{
    public class NesDumpTests
    {
        /// <summary>An iNES image with random PRG and CHR, so that a wrong bank shows.</summary>
        private static byte[] Image(int mapper, int prgKb, int chrKb, bool vertical = false)
        {
            // Holds the 16-byte header plus PRG and CHR; Image(4, 128, 64) is 16 + 192 * 1024 =
            // 196624 bytes.
            byte[] image = new byte[16 + (prgKb + chrKb) * 1024];
            // Seeding from the arguments makes each image the same on every run; Image(4, 128, 64)
            // uses seed 4192. The header bytes filled here are overwritten just below.
            new Random(mapper * 1000 + prgKb + chrKb).NextBytes(image);
            // Byte 4 counts 16 KB PRG units and byte 5 counts 8 KB CHR units. Byte 6 carries the
            // mapper's low nibble in its top bits and bit 0 for vertical, and byte 7 carries the
            // next nibble. Mapper 206 (0xCE) gives 0xE0 and 0xC0, while mapper 470 (0x1D6) does
            // not fit in two nibbles, so its test supplies its own header.
            byte[] header = { 0x4E, 0x45, 0x53, 0x1A, (byte)(prgKb / 16), (byte)(chrKb / 8), (byte)(((mapper & 0x0F) << 4) | (vertical ? 1 : 0)), (byte)(mapper & 0xF0), 0, 0, 0, 0, 0, 0, 0, 0 };
            Array.Copy(header, image, 16);
            return image;
        }

        /// <summary>
        /// Returns the checksum32 hash of a slice as uppercase hex, two digits per byte, in the
        /// form the database files below use. Callers hash the first 4 KB of PRG, which starts
        /// after the 16-byte header.
        /// </summary>
        internal static string Crc(byte[] data, int offset, int count)
        {
            using (var crc = new RetroBlaster2._0._1.checksum32())
            {
                return string.Concat(crc.ComputeHash(data, offset, count).Select(b => b.ToString("X2")));
            }
        }

        /// <summary>
        /// Shared success check: the status text, a file as long as the image with identical PRG
        /// and CHR, the first six header bytes, and the mapper rebuilt from bytes 6 and 7. The flag
        /// bits of byte 6 and bytes 8-15 are not compared here.
        /// </summary>
        private static void AssertDumped(RetroBlaster2._0._1.RetroBlaster form, string file, byte[] image, int mapper)
        {
            Assert.Contains("completed successfully", form.Status());
            byte[] dump = File.ReadAllBytes(file);
            Assert.Equal(image.Length, dump.Length);
            Assert.Equal(image.Skip(16), dump.Skip(16));
            Assert.Equal(new byte[] { 0x4E, 0x45, 0x53, 0x1A, image[4], image[5] }, dump.Take(6));
            // Uses the same nibble join as Image: for mapper 4, 0x40 >> 4 gives 4 and byte 7 adds
            // 0.
            Assert.Equal(mapper, (dump[6] >> 4) | (dump[7] & 0xF0));
            Assert.False(form.Get<SerialPort>("myport").IsOpen);
            Assert.False(form.Get<bool>("busy"));
        }

        /// <summary>
        /// Does what dumpROM_NES_Click does for a drop-down entry after its dialogs, then runs the
        /// worker's DoWork. Found: the game's facts as the database would give them; else the
        /// answers go to the input boxes.
        /// </summary>
        private static void Dump(string model, byte[] image, int mapperSelected, bool found, params string[] answers) =>
            Dump(model, image, mapperSelected, found, true, answers);

        /// <summary>
        /// Leaves sameFlags true when it is not stated; both short forms pass no expected header.
        /// </summary>
        private static void Dump(string model, byte[] image, int mapperSelected, bool found, bool sameFlags, params string[] answers) =>
            Dump(model, image, mapperSelected, found, sameFlags, null, answers);

        /// <summary>
        /// As above; header, when given, is the header that the routine's inputs call for, and the
        /// file must be that header and the image's PRG and CHR.
        /// </summary>
        private static void Dump(string model, byte[] image, int mapperSelected, bool found, bool sameFlags, byte[] header, params string[] answers)
        {
            // The StandIn plays the cartridge for the model, and Dialogs takes the answers in
            // order; all three are disposed only after the file has been checked.
            using (var standIn = new StandIn(model, image))
            using (var form = FormAccess.New())
            using (new Dialogs(answers))
            {
                form.Connect();
                string file = standIn.OutFile("dump.nes");
                // busy starts set, as the click handler leaves it, so the closing asserts show
                // that DoWork cleared it.
                form.Set("busy", true);
                form.Set("filePath", file);
                form.Set("fileName", file);
                form.Set("mapperSelected", mapperSelected);
                form.Set("gameFound", found);
                // The cartridge facts come from the image's own header. Image(4, 128, 64) gives
                // MAPPER 4, PRGSIZE 8 * 16384 = 131072, CHRSIZE 8 * 8192 = 65536, MIRROR 0 and
                // HASRAM 0. The >> operator binds tighter than |, so the shift applies to byte 6
                // alone.
                form.Set("MAPPER", image[6] >> 4 | (image[7] & 0xF0));
                form.Set("PRGSIZE", image[4] * 16384);
                form.Set("CHRSIZE", image[5] * 8192);
                form.Set("MIRROR", image[6] & 1);
                form.Set("HASRAM", (image[6] >> 1) & 1);
                form.Set("isNES", true);
                // Runs the handler synchronously on this thread, so the checks below see its final
                // state.
                form.Work("dumpRomBackground_DoWork");
                // An expected header replaces AssertDumped, because here all 16 header bytes must
                // match, including those AssertDumped skips.
                if (header != null)
                {
                    Assert.Contains("completed successfully", form.Status());
                    Assert.Equal(header.Concat(image.Skip(16)), File.ReadAllBytes(file));
                    Assert.False(form.Get<SerialPort>("myport").IsOpen);
                    Assert.False(form.Get<bool>("busy"));
                    return;
                }
                AssertDumped(form, file, image, image[6] >> 4 | (image[7] & 0xF0));
                // Applies only to boards whose byte 6 must come out as the image's, mirroring and
                // battery bits included.
                if (sameFlags)
                {
                    Assert.Equal(image[6], File.ReadAllBytes(file)[6]);
                }
            }
        }

        [Theory]
        [InlineData("mini")]
        [InlineData("2.0")]
        public void AutoDetectFindsAListedGameAndDumpsIt(string model)
        {
            byte[] image = Image(4, 128, 64);
            // Sets the battery bit, so the dumped byte 6 must be 0x40 | 0x02 = 0x42.
            image[6] |= 0x02;
            using (var standIn = new StandIn(model, image))
            using (var form = FormAccess.New())
            using (new SaveAs(standIn.OutFile("game.nes")))
            {
                // The sample is the first 4 KB at $8000 after the setup writes: PRG bank 0.
                string db = standIn.OutFile("nesdb.txt");
                // The entry gives mapper 4, 131072 PRG bytes (128 KB) and 65536 CHR bytes (64 KB),
                // as the image has. The newline and 200 spaces leave text after the entry, unlike
                // the VRC test, whose entry ends the file.
                File.WriteAllText(db, Crc(image, 16, 4096) + "<4>131072!65536~1@0#=Test Game;" + Environment.NewLine + new string(' ', 200));
                form.Set("nesExternalDBPath", db);
                // Auto Detect makes the handler read the cartridge and look it up instead of
                // taking a mapper from the drop-down.
                form.Get<ComboBox>("nesType").SelectedItem = "Auto Detect";
                // The handler starts the worker; its DoWork runs here, as the worker would run it.
                form.Set("dumpRomBackground", new System.ComponentModel.BackgroundWorker());
                form.Call("dumpROM_NES_Click", null, EventArgs.Empty);
                form.Work("dumpRomBackground_DoWork");
                Assert.True(form.Get<bool>("gameFound"));
                Assert.Equal(4, form.Get<int>("mapperSelected"));
                AssertDumped(form, standIn.OutFile("game.nes"), image, 4);
                Assert.Equal(0x42, File.ReadAllBytes(standIn.OutFile("game.nes"))[6]);
            }
        }

        [Theory]
        [InlineData(21)]
        [InlineData(23)]
        [InlineData(25)]
        public void AutoDetectDumpsAVrcTitleOffTheNameListsByItsMapper(int mapper)
        {
            byte[] image = Image(mapper, 16, 32);
            // Offset 17 is PRG byte 1. It is fixed at 1 instead of a random value, so the board
            // wiring the routine reads from it is the same on every run.
            image[17] = 1;
            using (var standIn = new StandIn("2.0", image))
            using (var form = FormAccess.New())
            using (new SaveAs(standIn.OutFile("game.nes")))
            {
                // The entry ends the file, and mapperSelected is an earlier job's.
                string db = standIn.OutFile("nesdb.txt");
                // The mapper, 16384 PRG bytes and 32768 CHR bytes match Image(mapper, 16, 32).
                File.WriteAllText(db, Crc(image, 16, 4096) + "<" + mapper + ">16384!32768~0@0#=Unlisted Game;");
                form.Set("nesExternalDBPath", db);
                // The left-over 4 must be replaced by the entry's mapper, or the wrong board
                // routine would run and AssertDumped would fail.
                form.Set("mapperSelected", 4);
                form.Get<ComboBox>("nesType").SelectedItem = "Auto Detect";
                form.Set("dumpRomBackground", new System.ComponentModel.BackgroundWorker());
                form.Call("dumpROM_NES_Click", null, EventArgs.Empty);
                form.Work("dumpRomBackground_DoWork");
                AssertDumped(form, standIn.OutFile("game.nes"), image, mapper);
                // The whole of byte 6 must match, so the lookup may add no battery or vertical bit
                // that the image lacks.
                Assert.Equal(image[6], File.ReadAllBytes(standIn.OutFile("game.nes"))[6]);
            }
        }

        [Fact]
        public void AutoDetectOfAnUnlistedGameSaysUnknownAndClosesThePort()
        {
            byte[] image = Image(0, 32, 8);
            using (var standIn = new StandIn("2.0", image))
            using (var form = FormAccess.New())
            using (new SaveAs(standIn.OutFile("game.nes")))
            {
                string db = standIn.OutFile("nesdb.txt");
                // The only entry carries a fixed checksum rather than this image's hash, and the
                // test expects the lookup to miss.
                File.WriteAllText(db, "0BADCAFE<0>32768!8192~0@1#=Other Game;" + new string(' ', 200));
                form.Set("nesExternalDBPath", db);
                form.Get<ComboBox>("nesType").SelectedItem = "Auto Detect";
                // Nothing runs DoWork here, so the unknown status, the closed port, the cleared
                // flags and the missing file must all come from the click handler itself.
                form.Call("dumpROM_NES_Click", null, EventArgs.Empty);
                Assert.StartsWith("Game cartridge unknown.", form.Status());
                Assert.False(form.Get<bool>("gameFound"));
                Assert.False(form.Get<SerialPort>("myport").IsOpen);
                Assert.False(form.Get<bool>("busy"));
                Assert.False(File.Exists(standIn.OutFile("game.nes")));
            }
        }

        /// <summary>
        /// Each row is the answer list for one board's input boxes, in order. One answer is blank
        /// or carries a unit suffix such as 16K or 8 KB, and that must stop the job before any file
        /// is written. Mapper 0's ",," splits into three empty strings.
        /// </summary>
        [Theory]
        [InlineData(0, ",,")]
        [InlineData(163, "16K")]
        [InlineData(69, "16K,8,N")]
        [InlineData(19, "16,8 KB,N")]
        [InlineData(25, "128 KB,128,N")]
        [InlineData(25, "128,128K,N")]
        [InlineData(4, "256KB,128,N")]
        [InlineData(22, "128,128 KB,N")]
        [InlineData(0, "32 KB,8,N")]
        [InlineData(11, "64K,32,N")]
        [InlineData(66, "64,16 KB,N")]
        [InlineData(71, "128K,V,N")]
        [InlineData(34, "128K,V,N")]
        [InlineData(206, "128,64K,N")]
        [InlineData(5, "512K,512,N")]
        public void ABlankOrNonNumericAnswerEndsTheJobAndClosesThePort(int mapper, string answers)
        {
            using (var standIn = new StandIn("2.0", Image(0, 32, 8)))
            using (var form = FormAccess.New())
            using (new Dialogs(answers.Split(',')))
            {
                form.Connect();
                form.Set("busy", true);
                form.Set("filePath", standIn.OutFile("dump.nes"));
                form.Set("mapperSelected", mapper);
                form.Set("gameFound", false);
                form.Set("isNES", true);
                // No MAPPER or size fields are set, because with gameFound false every size comes
                // from the answers.
                form.Work("dumpRomBackground_DoWork");
                Assert.False(File.Exists(standIn.OutFile("dump.nes")));
                Assert.False(form.Get<SerialPort>("myport").IsOpen);
                Assert.False(form.Get<bool>("busy"));
                // isNES is cleared as well, which AssertDumped never checks.
                Assert.False(form.Get<bool>("isNES"));
            }
        }

        [Theory]
        [InlineData("mini")]
        [InlineData("2.0")]
        public void NromDumpsPrgAndChr(string model) => Dump(model, Image(0, 32, 8, true), 0, true);

        /// <summary>
        /// With gameFound false the sizes come from the answers 16, 8 and H. H agrees with the
        /// image's clear bit 0, so the dumped byte 6 must equal 0x00.
        /// </summary>
        [Fact]
        public void NromTakesTheSizesFromTheInputBoxes() => Dump("2.0", Image(0, 16, 8), 0, false, "16", "8", "H");

        [Theory]
        [InlineData("mini")]
        [InlineData("2.0")]
        public void CnromDumpsEachChrBank(string model) => Dump(model, Image(3, 32, 32, true), 3, true);

        /// <summary>
        /// There are only two answers, because the image has 0 KB of CHR; V agrees with the image's
        /// vertical bit.
        /// </summary>
        [Theory]
        [InlineData("mini")]
        [InlineData("2.0")]
        public void UxromDumpsEachPrgBank(string model) => Dump(model, Image(2, 128, 0, true), 2, false, "128", "V");

        /// <summary>
        /// Found, so the sizes come from PRGSIZE and CHRSIZE; 128 KB of PRG is four 32 KB banks.
        /// </summary>
        [Theory]
        [InlineData("mini")]
        [InlineData("2.0")]
        public void AxromDumpsEach32KBank(string model) => Dump(model, Image(7, 128, 0), 7, true);

        [Theory]
        [InlineData("mini")]
        [InlineData("2.0")]
        public void Mmc1DumpsPrgAndChrBanks(string model)
        {
            byte[] image = Image(1, 128, 32);
            // Sets the battery bit, so with sameFlags the dumped byte 6 must be 0x10 | 0x02 =
            // 0x12.
            image[6] |= 0x02;
            Dump(model, image, 1, true);
        }

        [Theory]
        [InlineData("mini")]
        [InlineData("2.0")]
        public void Mmc3DumpsPrgAndChrBanks(string model) => Dump(model, Image(4, 128, 64), 4, false, "128", "64", "N");

        /// <summary>
        /// The rows with 0 KB of CHR (71, 34 and 30) check boards whose dump holds PRG only.
        /// </summary>
        [Theory]
        [InlineData("2.0", 11, 64, 32)]
        [InlineData("2.0", 66, 64, 16)]
        [InlineData("2.0", 71, 128, 0)]
        [InlineData("2.0", 34, 128, 0)]
        [InlineData("2.0", 9, 128, 64)]
        [InlineData("2.0", 10, 128, 64)]
        [InlineData("2.0", 30, 128, 0)]
        public void OtherDiscreteAndMmcBoardsDump(string model, int mapper, int prgKb, int chrKb)
        {
            // Only the mapper is checked in byte 6 here (mapper 30 sets its battery bit).
            Dump(model, Image(mapper, prgKb, chrKb), mapper, true, false);
        }

        /// <summary>The header a VRC2/VRC4/VRC6/VRC7 dump writes: byte 7 holds the mapper's high nibble.</summary>
        private static byte[] Header(byte[] image) => image.Take(16).ToArray();

        /// <summary>
        /// Each board runs on both models. The battery rows add the header bits the routine writes
        /// for a battery board, and the expected file is the whole image, header included.
        /// </summary>
        [Theory]
        [InlineData("mini", 5, 128, 128, false)]
        [InlineData("2.0", 5, 128, 128, true)]
        [InlineData("mini", 19, 128, 128, false)]
        [InlineData("2.0", 19, 128, 128, true)]
        [InlineData("mini", 69, 128, 128, false)]
        [InlineData("2.0", 69, 128, 128, false)]
        [InlineData("mini", 85, 128, 128, false)]
        [InlineData("2.0", 85, 128, 128, true)]
        [InlineData("mini", 24, 128, 128, false)]
        [InlineData("2.0", 24, 128, 128, false)]
        [InlineData("mini", 26, 128, 128, true)]
        [InlineData("2.0", 26, 128, 128, true)]
        public void MapperBoardsDumpEachBank(string model, int mapper, int prgKb, int chrKb, bool battery)
        {
            // VRC6 is mapper 24 without battery and 26 with it; VRC7 is 85; MMC5 is 5.
            byte[] image = Image(mapper, prgKb, chrKb);
            if (battery)
            {
                // MMC5 sets the vertical bit with the battery bit.
                image[6] |= (byte)(mapper == 5 ? 0x03 : 0x02);
            }
            // Mapper 26 goes through selection 24, yet the expected header still reads 26 (byte 6
            // 0xA2, byte 7 0x10), so the routine must derive the number from the battery flag.
            Dump(model, image, mapper == 26 ? 24 : mapper, true, false, Header(image));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Mapper69KeepsTheBatteryInItsHeader(bool found)
        {
            byte[] image = Image(69, 16, 8);
            image[6] |= 0x02;
            // A found game takes HASRAM from the image's battery bit, and an unknown one takes 16,
            // 8 and Y from the boxes. Either way the header must keep mapper 69 (byte 6 0x52, byte
            // 7 0x40) with the battery bit.
            Dump("2.0", image, 69, found, false, Header(image), found ? new string[0] : new[] { "16", "8", "Y" });
        }

        [Theory]
        [InlineData("2.0", 21, 165, true)]
        [InlineData("mini", 21, 32, false)]
        [InlineData("2.0", 23, 0, true)]
        [InlineData("mini", 25, 189, true)]
        [InlineData("2.0", 25, 5, false)]
        [InlineData("2.0", 23, 17, true)]
        public void Vrc4DumpsEachBoardWiring(string model, int mapper, int signature, bool found)
        {
            // PRG byte 1 picks the CHR high-nibble register ($B002, $B040, $B004, $B00A, else
            // $B001) and, for sizes from the input boxes, the header's mapper and battery bits.
            byte[] image = Image(mapper, 128, 128);
            // The signature is written to PRG byte 1, at file offset 16 + 1.
            image[17] = (byte)signature;
            // Only the unfound mini row uses 32. Its expected header carries the battery bit even
            // though the third answer is N, so that bit must come from the signature.
            if (signature == 32)
            {
                image[6] |= 0x02;
            }
            // Every row goes through selection 25. The image's own mapper, 21, 23 or 25, must
            // reappear in the header: from MAPPER for found rows, and from the signature for
            // unfound ones.
            Dump(model, image, 25, found, false, Header(image), found ? new string[0] : new[] { "128", "128", "N" });
        }

        [Theory]
        [InlineData("2.0", 22, 165, true)]
        [InlineData("mini", 22, 173, false)]
        [InlineData("mini", 23, 37, true)]
        [InlineData("2.0", 25, 128, false)]
        public void Vrc2DumpsEachBoardWiring(string model, int mapper, int signature, bool found)
        {
            // PRG byte 1 picks the CHR registers ($B000/$B002 with the bank doubled, $B000/$B001,
            // else $B000/$B00A) and, for sizes from the input boxes, the header.
            byte[] image = Image(mapper, 128, 128);
            image[17] = (byte)signature;
            // Only the found 2.0 row with mapper 25 uses 128. Its header must gain the battery bit
            // from the signature, since the third answer is N.
            if (signature == 128)
            {
                image[6] |= 0x02;
            }
            // Every row goes through selection 22, and the header must still name the image's
            // mapper, 22, 23 or 25.
            Dump(model, image, 22, found, false, Header(image), found ? new string[0] : new[] { "128", "128", "N" });
        }

        [Theory]
        [InlineData(true, 128)]
        [InlineData(false, 512)]
        public void NesMakerHorizontalMirroringSetsTheHorizontalHeader(bool found, int prgKb)
        {
            // Horizontal from the database, or H typed (the unknown game is read as 512 KB):
            // mapper 30 with battery, bit 0 clear and not the one-screen bit 3.
            byte[] image = Image(30, prgKb, 0);
            byte[] header = Header(image);
            // 0xE2 is mapper 30's low nibble 0xE in the top bits plus the battery bit 0x02, with
            // bit 0 clear for horizontal; byte 7 keeps the 0x10 that Image wrote.
            header[6] = 0xE2;
            // The single answer H serves the unfound row, and the found row must produce the same
            // header from the database facts.
            Dump("mini", image, 30, found, false, header, "H");
        }

        [Theory]
        [InlineData("mini")]
        [InlineData("2.0")]
        public void NanjingDumpsEach32KBank(string model)
        {
            // 1 MB: the bank's high bits go to $5200. The header is always mapper 163, vertical,
            // battery.
            byte[] image = Image(163, 1024, 0);
            // 1024 / 16 = 64 goes in byte 4; 163 (0xA3) gives byte 6 0x30 | 0x03 = 0x33 and byte 7
            // 0xA0.
            image[6] |= 0x03;
            // The game is unknown, and the only answer given is the 1024 KB PRG size.
            Dump(model, image, 163, false, false, Header(image), "1024");
        }

        [Theory]
        [InlineData("mini")]
        [InlineData("2.0")]
        public void Mapper470DumpsItsMegabyte(string model)
        {
            byte[] image = Image(470, 1024, 0);
            // This header is copied into the image as well, so the expected file is the image
            // itself. Byte 4 is 64 for 1024 KB of PRG.
            byte[] header = { 0x4E, 0x45, 0x53, 0x1A, 64, 0, 0x60, 0xD8, 1, 0, 0, 0x70, 0, 0, 0, 1 };
            Array.Copy(header, image, 16);
            // No answers are supplied, and the game is not marked as found.
            Dump(model, image, 470, false, false, header);
        }

        [Theory]
        [InlineData("mini", true)]
        [InlineData("2.0", false)]
        public void Mapper206DumpsWithAnMmc3Header(string model, bool vertical)
        {
            // The header names mapper 4 with the mirroring asked for.
            byte[] image = Image(206, 128, 64, vertical);
            // 8 and 8 are 128 KB / 16 and 64 KB / 8. 0x40 is mapper 4 in the top nibble, and bit 0
            // is set for vertical.
            byte[] header = { 0x4E, 0x45, 0x53, 0x1A, 8, 8, (byte)(vertical ? 0x41 : 0x40), 0, 0, 0, 0, 0, 0, 0, 0, 0 };
            Dump(model, image, 206, true, false, header);
        }

        [Theory]
        [InlineData("mini")]
        [InlineData("2.0")]
        public void Mmc6DumpsItsFixedSizesThroughMmc3Banking(string model)
        {
            // 256 KB PRG and 256 KB CHR always, header mapper 4 with battery.
            byte[] image = Image(4, 256, 256);
            image[6] |= 0x02;
            // Selection 6 dumps MMC6, but the expected header is mapper 4 with battery (byte 6
            // 0x42). Bytes 4 and 5 are 256 / 16 = 16 and 256 / 8 = 32.
            Dump(model, image, 6, true, false, Header(image));
        }

        [Theory]
        [InlineData("mini")]
        [InlineData("2.0")]
        public void CustomDumpsAnMmc1LayoutWithAScript(string model)
        {
            byte[] image = Image(1, 128, 32);
            // The script has an INIT section plus PRG and CHR sections that write PRG_BANK and
            // CHR_BANK. The dialog sizes below give 128 / 16 = 8 PRG banks and 32 / 4 = 8 CHR
            // banks.
            string script = "INIT:\nWRITE $8000 0x80\nMMC1WRITE $8000 0x1C\nPRG:\nMMC1WRITE $E000 PRG_BANK\nCHR:\nMMC1WRITE $A000 CHR_BANK\n";
            using (var standIn = new StandIn(model, image))
            using (var form = FormAccess.New())
            using (new ConfigAnswer(128, 32, 16, 4, 1, script))
            {
                form.Connect();
                string file = standIn.OutFile("custom.nes");
                form.Set("busy", true);
                form.Set("filePath", file);
                form.Set("fileName", file);
                // 9999 matches no drop-down mapper; it leads the worker to the configuration
                // dialog that ConfigAnswer fills.
                form.Set("mapperSelected", 9999);
                form.Set("isNES", true);
                form.Work("dumpRomBackground_DoWork");
                // Mapper 1 can reach the header only through the dialog's mapperNumber box.
                AssertDumped(form, file, image, 1);
            }
        }

        /// <summary>
        /// The first row has an unknown command on the script's second line.
        /// </summary>
        [Theory]
        [InlineData("PRG:\nBOGUS $8000 0x00\n")]
        // Parsed, but its expression fails when evaluated: ended before the dump starts.
        [InlineData("PRG:\nWRITE $8000 (PRG_BNK & 0x1F)\n")]
        public void CustomWithAScriptErrorSaysSoAndEndsTheJob(string script)
        {
            using (new StandIn("2.0", Image(1, 32, 8)))
            using (var form = FormAccess.New())
            using (new ConfigAnswer(32, 8, 16, 4, 1, script))
            using (var dialogs = new Dialogs())
            {
                form.Connect();
                form.Set("busy", true);
                form.Set("mapperSelected", 9999);
                form.Set("isNES", true);
                form.Work("dumpRomBackground_DoWork");
                Assert.StartsWith("Script error:", dialogs.Shown.Single());
                Assert.Contains("Line 2:", dialogs.Shown.Single());
                Assert.False(form.Get<SerialPort>("myport").IsOpen);
                Assert.False(form.Get<bool>("busy"));
                Assert.False(form.Get<bool>("isNES"));
            }
        }

        /// <summary>Answers the Custom dump's NesDumpConfigDialog through its controls.</summary>
        internal sealed class ConfigAnswer : IDisposable
        {
            /// <summary>
            /// A Windows Forms timer ticks on the UI message loop, which keeps running inside a
            /// modal ShowDialog, so the handler can fill the dialog while the dump waits on it.
            /// </summary>
            private readonly Timer timer = new Timer { Interval = 100 };

            public ConfigAnswer(int prgKb, int chrKb, int prgBankKb, int chrBankKb, int mapper, string script, int prgRamKb = 0)
            {
                timer.Tick += (sender, e) =>
                {
                    // The list is copied first because clicking OK closes the dialog and changes
                    // Application.OpenForms in the middle of the loop.
                    foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (open is RetroBlaster2._0._1.NesDumpConfigDialog && open.Visible)
                        {
                            // Stopping before the clicks means the dialog is answered only once,
                            // even if another tick arrives during PerformClick.
                            timer.Stop();
                            Find<NumericUpDown>(open, "prgRomKb").Value = prgKb;
                            Find<NumericUpDown>(open, "chrKb").Value = chrKb;
                            Find<NumericUpDown>(open, "prgBankKb").Value = prgBankKb;
                            Find<NumericUpDown>(open, "chrBankKb").Value = chrBankKb;
                            Find<NumericUpDown>(open, "mapperNumber").Value = mapper;
                            Find<TextBox>(open, "mapperScript").Text = script;
                            // prgRamKb defaults to 0 for ROM dumps; the save tests pass their RAM
                            // size.
                            Find<NumericUpDown>(open, "prgRamKb").Value = prgRamKb;
                            Find<Button>(open, "okButton").PerformClick();
                        }
                    }
                };
                // Polling starts at construction, so the helper must exist before the code that
                // opens the dialog runs.
                timer.Start();
            }

            private static T Find<T>(Form dialog, string name) where T : Control => (T)dialog.Controls.Find(name, true)[0];

            /// <summary>
            /// Disposing stops the polling, so a later dialog is never answered by this instance.
            /// </summary>
            public void Dispose() => timer.Dispose();
        }

        /// <summary>Answers a SaveFileDialog or an OpenFileDialog (Mono's own form) with a file name.</summary>
        internal sealed class SaveAs : IDisposable
        {
            /// <summary>
            /// Reflection is needed because the dialog's name box and button are private fields.
            /// </summary>
            private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
            private readonly Timer timer = new Timer { Interval = 100 };

            public SaveAs(string path)
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                    {
                        // Mono shows a FileDialog through a form of its own whose private owner
                        // field points back to the dialog. Forms without that field yield null and
                        // are skipped.
                        FieldInfo ownerField = open.GetType().GetField("owner", Private);
                        if (open.Modal && open.Visible && ownerField?.GetValue(open) is FileDialog dialog)
                        {
                            // Stops first so that the click, which closes the form, is not
                            // repeated on a later tick.
                            timer.Stop();
                            ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Private).GetValue(dialog)).Text = path;
                            ((Button)typeof(FileDialog).GetField("openSaveButton", Private).GetValue(dialog)).PerformClick();
                        }
                    }
                };
                timer.Start();
            }

            public void Dispose() => timer.Dispose();
        }
    }
}
