using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RetroBlaster.Tests
{
    public class Tg16Tests
    {
        /// <summary>A HuCard image of random bytes, so that a wrong address or a false mirror shows.</summary>
        private static byte[] Card(int size)
        {
            byte[] card = new byte[size];
            new Random(size).NextBytes(card);
            return card;
        }

        private static byte[] Reversed(byte[] data) =>
            data.Select(b => (byte)Enumerable.Range(0, 8).Sum(bit => ((b >> bit) & 1) << (7 - bit))).ToArray();

        private static byte[] Repeat(byte[] data, int offset, int count, int times) =>
            Enumerable.Repeat(0, times).SelectMany(_ => data.Skip(offset).Take(count)).ToArray();

        private static RetroBlaster2._0._1.RetroBlaster Start(string file, string flag)
        {
            var form = FormAccess.New();
            form.Connect();
            form.Set("busy", true);
            form.Set("filePath", file);
            form.Set("fileName", file);
            form.Set(flag, true);
            return form;
        }

        /// <summary>
        /// The size comes from the mirrors the card shows: 256 KB repeats at $40000 and $80000,
        /// 384 KB repeats its first 256 KB but not at $80000, 512 KB repeats at $80000, 1 MB only
        /// past its end. The TG-16 button writes each byte's bits reversed, the PCE button as read.
        /// </summary>
        [Theory]
        [InlineData(0x40000, "2.0", "isPCE")]
        [InlineData(0x60000, "mini", "isTG16")]
        [InlineData(0x80000, "2.0", "isTG16")]
        [InlineData(0x100000, "mini", "isPCE")]
        public void DumpsHuCardOfItsSize(int size, string model, string flag)
        {
            byte[] card = Card(size);
            using (var standIn = new StandIn(model, card))
            using (var form = Start(standIn.OutFile("game.pce"), flag))
            {
                form.Work("dumpRomBackground_DoWork");

                Assert.Contains("completed successfully", form.Status());
                form.AssertFinished("isTG16", "isPCE");
                Assert.Equal(flag == "isTG16" ? Reversed(card) : card, File.ReadAllBytes(standIn.OutFile("game.pce")));
            }
        }

        /// <summary>
        /// The Turbo Blaster (the stand-in's 2 MB image) takes 1.5 MB in 512 KB banks: 256 KB six
        /// times; 384 KB as its first 256 KB twice and its last 128 KB eight times; 1.5 MB as it is,
        /// a 512 KB bank at a time. The older Blaster
        /// (its 1 MB image, id 80 1A) takes 1 MB in the model's blocks, the Mini's acknowledged: 512 KB twice, with Bit Swap region patched.
        /// Bit Swap sends the swapped write, which the Blaster stores bit-reversed.
        /// </summary>
        [Theory]
        [InlineData("2.0", 0x40000, false, false)]
        [InlineData("mini", 0x60000, true, false)]
        [InlineData("mini", 0x80000, true, true)]
        [InlineData("2.0", 0x180000, false, false)]
        public void WritesTheTurboBlaster(string model, int size, bool bitSwap, bool otherBlaster)
        {
            byte[] game = Card(size);
            byte[] region = { 0xAD, 0x00, 0x10, 0x29, 0x40, 0x00 };
            region.CopyTo(game, 0x100);
            byte[] sent = size > 0x100000 ? game
                : size == 0x40000 ? Repeat(game, 0, size, 6)
                : size == 0x60000 ? Repeat(game, 0, 0x40000, 2).Concat(Repeat(game, 0x40000, 0x20000, 8)).ToArray()
                : Repeat(game, 0, size, 2);
            if (otherBlaster)
            {
                sent[0x105] = sent[0x80105] = 0x80;
            }
            byte[] expected = bitSwap ? Reversed(sent) : sent;
            using (var standIn = new StandIn(model, Enumerable.Repeat((byte)0x5A, otherBlaster ? 0x100000 : 0x200000).ToArray()))
            using (var form = Start("game.pce", "isTG16"))
            {
                form.Get<CheckBox>("TG_BITSWAP").Checked = bitSwap;
                form.Set("tg16game", game);
                form.Work("writeRomBackground_DoWork");

                Assert.Contains("Finished writing 'game.pce'", form.Status());
                form.AssertFinished("isTG16", "isPCE");
                for (int i = 0; i < 50 && !standIn.Cart.Take(expected.Length).SequenceEqual(expected); i++)
                {
                    System.Threading.Thread.Sleep(100);
                }
                Assert.Equal(expected, standIn.Cart.Take(expected.Length));
            }
        }

        [Fact]
        public void RefusesACardThatIsNoBlaster()
        {
            // A game's HuCard answers the id read with its first bytes.
            byte[] card = Card(0x40000);
            new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }.CopyTo(card, 0);
            using (var standIn = new StandIn("2.0", card))
            using (var form = Start("game.pce", "isTG16"))
            {
                form.Set("tg16game", Card(0x20000));
                form.Work("writeRomBackground_DoWork");

                Assert.StartsWith("Turbo Blaster not recognized. Normal HuCards cannot be rewritten!", form.Status());
                Assert.Contains("Error code: FFFFFFFF", form.Status());
                form.AssertFinished("isTG16", "isPCE");
                Assert.Equal(card, standIn.Cart);
            }
        }
    }
}
