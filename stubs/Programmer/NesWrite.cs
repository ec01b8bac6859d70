// Stand-in for the programmer (a device), not part of the program: the NES Blaster boards' flash
// commands (id, erase, PRG/CHR writes) and the NES save writes.
// Where the data goes: the cartridge image is an iNES file (16-byte header, PRG, CHR) whose header
// gives the sizes of the board's PRG and CHR flash. An image with no header is a blank board of
// 512 KB PRG and 128 KB CHR, all 0xFF. The erase fills the PRG and CHR areas with 0xFF. Written
// PRG goes to the PRG area from its start and written CHR to the CHR area from its start; what
// goes past an area's end is dropped. The header is never changed: the board's configuration
// bytes (soft serial) are kept apart (NesBoards.cs). Save writes go to the save image as NesSave.cs maps it.
namespace ProgrammerStandIn
{
    internal partial class Device
    {
        private void AddNesWrite()
        {
            // One raw byte follows: a configuration byte for the board.
            On("setupSoftSerialN64", () => Configure(ReadByte()));
            On("setupSoftSerialNES", () => Configure(ReadByte()));
            // The board's flash id (NesBoards.cs).
            On("idPRG_NROM", () => SendFlashId(FlashId));
            // Mini only, raw byte 0x4B (no table entry) and "0n" before the erase: one byte back.
            handlers[0x4B] = () =>
            {
                ReadNumber();
                SendByte(0x01);
            };
            On("erasePRGCHR_NROM", () =>
            {
                NesBoard();
                Erase(ref cart, 16, PrgSize + ChrSize, cartPath);
                SendByte(0x01);
            });
            // Count of 32 KB banks, then the data in blocks.
            On("writeDiscretePro_PRG", () => WriteFlash(false, ReadNumber() * 0x8000));
            // Count of 8 KB banks, then the data in blocks.
            On("writeDiscretePro_CHR", () => WriteFlash(true, ReadNumber() * 0x2000));
            // Start and end CPU addresses, then end - start bytes. The Mini's raw byte 0x84 (no
            // table entry) takes the same.
            On("writeGenericNesSram", WriteNesSram);
            handlers[0x84] = WriteNesSram;
        }

        /// <summary>Makes an image with no header a blank board.</summary>
        private void NesBoard()
        {
            if (cart.Length >= 16)
            {
                return;
            }
            cart = new byte[16 + 0x80000 + 0x20000];
            for (int i = 16; i < cart.Length; i++)
            {
                cart[i] = 0xFF;
            }
            byte[] header = { 0x4E, 0x45, 0x53, 0x1A, 32, 16 };
            header.CopyTo(cart, 0);
        }

        /// <summary>
        /// Takes length bytes in blocks (the Mini answers one byte after each) into the image's
        /// PRG or CHR area, up to its size.
        /// </summary>
        private void WriteFlash(bool chr, int length)
        {
            byte[] data = new byte[length];
            for (int got = 0; got < length; got += BlockSize)
            {
                ReadBlock(BlockSize).CopyTo(data, got);
                if (mini)
                {
                    SendByte(0x01);
                    output.Flush();
                }
            }
            NesBoard();
            byte[] kept = new byte[System.Math.Min(length, chr ? ChrSize : PrgSize)];
            System.Array.Copy(data, kept, kept.Length);
            WriteCart(chr ? 16 + PrgSize : 16, kept);
        }

        private void WriteNesSram()
        {
            int start = ReadNumber();
            int end = ReadNumber();
            StoreSave(start, ReadBlock(end - start));
        }
    }
}
