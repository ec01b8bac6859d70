// Stand-in for the programmer (a device), not part of the program: the NES Blaster boards that
// take whole games, the MMC Blaster Lite, the Discrete Blaster Pro and the NES MAKER (mapper 30)
// board. Their flash ids, erases and PRG/CHR writes, and the configuration byte the board keeps.
// The board is the cartridge image as in NesWrite.cs: an iNES header giving the sizes of the PRG
// and CHR flash, then the PRG flash, then the CHR flash. An erase fills a flash with 0xFF and
// answers 1; a write fills a flash from its start, and what goes past its end is dropped.
// The board's flash id is the bytes of the file CART.flashid beside the image when there is one
// (a board that is not a Blaster; empty, a board that answers none), else 0xB6, a Blaster's flash.
// The configuration byte that the board takes through soft serial is kept in the file CART.config,
// each in the order taken (the N64 Blaster's setup bytes too).
using System.IO;

namespace ProgrammerStandIn
{
    internal partial class Device
    {
        private byte[] FlashId => File.Exists(cartPath + ".flashid") ? File.ReadAllBytes(cartPath + ".flashid") : new byte[] { 0xB6 };

        private void Configure(int value)
        {
            using (FileStream file = new FileStream(cartPath + ".config", FileMode.Append))
            {
                file.WriteByte((byte)value);
            }
        }

        private void AddNesBoards()
        {
            // The Mini's serial line to the cartridge: nothing follows, nothing is answered.
            On("enableUART1", () => { });
            On("idPRG_MMC1", () => SendFlashId(FlashId));
            On("idPRG_MMC3", () => SendFlashId(FlashId));
            On("idmap30", () => SendFlashId(FlashId));
            On("erasePRG_MMC1", () => EraseBoard(false));
            On("erasePRG_MMC3", () => EraseBoard(false));
            On("erasePRG_AxROM", () => EraseBoard(false));
            On("erasemap30", () => EraseBoard(false));
            On("erasePRGCHR_MMC1", () => EraseBoard(true));
            On("erasePRGCHR_MMC3", () => EraseBoard(true));
            // CHR only, no answer: its caller sends erasePRG_AxROM next and reads one byte.
            On("eraseChrMMC4", () =>
            {
                NesBoard();
                Erase(ref cart, 16 + PrgSize, ChrSize, cartPath);
            });
            // A count of banks (32 KB, 16 KB or 8 KB as the command's board banks them), then the
            // data; the CHR writes with no count take the board's whole CHR, 128 KB or 256 KB.
            On("writePRG_MMC1", () => WriteFlash(false, ReadNumber() * 0x8000));
            On("writeMMC1_SXROM_PRG", () => WriteFlash(false, ReadNumber() * 0x4000));
            On("writeCHR_MMC1", () => WriteFlash(true, 0x20000));
            On("writePRG_MMC3", () => WriteFlash(false, ReadNumber() * 0x2000));
            On("writeCHR_MMC3", () => WriteFlash(true, 0x40000));
            On("writePrgMMC4", () => WriteFlash(false, ReadNumber() * 0x4000));
            On("writeChrMMC4", () => WriteFlash(true, 0x20000));
            On("writeMMCBlasterLite_PRG", () => WriteFlash(false, ReadNumber() * 0x8000));
            On("writeMMCBlasterLite_CHR", () => WriteFlash(true, ReadNumber() * 0x2000));
            On("writemap30", WriteMap30);
        }

        private void EraseBoard(bool chr)
        {
            NesBoard();
            Erase(ref cart, 16, PrgSize + (chr ? ChrSize : 0), cartPath);
            SendByte(0x01);
        }

        /// <summary>
        /// No count: the mapper-30 board's 512 KB PRG flash in blocks (the Mini answers one byte
        /// after each), each 16 KB page kept as soon as it is whole.
        /// </summary>
        private void WriteMap30()
        {
            NesBoard();
            byte[] page = new byte[0x4000];
            for (int at = 0; at < 0x80000; at += BlockSize)
            {
                ReadBlock(BlockSize).CopyTo(page, at % 0x4000);
                if (mini)
                {
                    SendByte(0x01);
                    output.Flush();
                }
                if ((at + BlockSize) % 0x4000 == 0 && at + BlockSize <= PrgSize)
                {
                    WriteCart(16 + at + BlockSize - 0x4000, page);
                }
            }
        }
    }
}
