// Stand-in for the programmer (a device), not part of the program: the SNES/SFC commands.
// The cartridge image is a SNES ROM with no copier header and the save image is its SRAM. The
// board's map mode comes from the image's internal header, as the board's wiring would give it:
// HiROM when the byte at 0xFFD5 is 0x21, 0x25, 0x31 or 0x35, else LoROM. Addresses are a bank and
// an address in it (the 24-bit commands carry bank << 16 | address).
//   LoROM: ROM in $8000-$FFFF of each bank, 32 KB a bank; SRAM in $0000-$7FFF of banks $70-$7F.
//   HiROM: ROM in whole banks of 64 KB ($00-$3F from $8000, $40-$7F, $C0-$FF); SRAM in
//   $0000-$7FFF of banks $20-$3F. Banks $80-$FF mirror $00-$7F.
// The SRAM sees only the low address lines, so it repeats every save size across its area; ROM past
// the image's end reads 0xFF. The cartridge is an SNES Blaster: its flash answers the id
// 01 7E 10 00 (64 Mbit), the erase fills the image with 0xFF and writes go into the image at the
// flash address the command carries. With the board argument "retail" it is a plain game cartridge
// (mask ROM): the id
// read gets its first four bytes. With "erasefail" the Blaster's erase fails: it answers 0 and
// leaves the flash as it was. The setup, reset and /ROMSEL lines, register writes (no
// coprocessor is modelled) and the Blaster's mapper configuration bytes (soft serial) change nothing.
using System.IO;

namespace ProgrammerStandIn
{
    internal partial class Device
    {
        private bool HiRom => cart.Length >= 0x10000 && (cart[0xFFD5] & 0xEB) == 0x21;

        private void AddSnes()
        {
            On("setupSNES", () => { });
            On("resetHigh_SNES", () => { });
            On("romselHigh_SNES", () => { });
            // address, bank: one byte.
            On("readSNES_singleBank", () =>
            {
                int address = ReadNumber();
                SendSnes(ReadNumber(), address, 1);
            });
            // address, bank: a block.
            On("readSNESBanks", () =>
            {
                int address = ReadNumber();
                SendSnes(ReadNumber(), address, BlockSize);
            });
            // bank << 16 | address: a block.
            On("readSNES", () =>
            {
                int at = ReadNumber();
                SendSnes(at >> 16, at & 0xFFFF, BlockSize);
            });
            // address, value: a register write.
            On("writeSNES_singleBank", () =>
            {
                ReadNumber();
                ReadNumber();
            });
            // Start and end (bank << 16 | address), then end - start bytes in 512-byte chunks; the
            // Mini answers one byte after each chunk.
            On("writeBytesSRAM_SNES", () =>
            {
                int start = ReadNumber();
                byte[] data = ReadChunks(ReadNumber() - start, 512);
                for (int i = 0; i < data.Length; i++)
                {
                    int at = start + i;
                    if (IsSram(at >> 16, at & 0xFFFF))
                    {
                        save[at % save.Length] = data[i];
                    }
                }
                File.WriteAllBytes(savePath, save);
            });
            On("idSNESBlaster", () =>
            {
                byte[] id = IsRom ? new byte[] { At(0), At(1), At(2), At(3) } : new byte[] { 0x01, 0x7E, 0x10, 0x00 };
                Send(id, 0, id.Length);
            });
            On("eraseSNES", () =>
            {
                if (board == "erasefail")
                {
                    SendByte(0x00);
                    return;
                }
                Erase(ref cart, 0, cart.Length, cartPath);
                SendByte(0x01);
            });
            // Flash address and length, then the data: the Mini's in 2048-byte blocks, each
            // answered with one byte.
            On("writeSNESUnlocked", () =>
            {
                int address = ReadNumber();
                WriteCart(address, ReadChunks(ReadNumber(), 2048));
            });
            // One raw byte follows: a configuration byte for the board.
            On("setupSoftSerial", () => ReadByte());
        }

        private bool IsRom => board == "retail";

        private byte At(long offset) => offset < cart.Length ? cart[offset] : (byte)0xFF;

        private bool IsSram(int bank, int address) =>
            save.Length > 0 && address < 0x8000 && (HiRom ? (bank & 0x60) == 0x20 : (bank & 0x70) == 0x70);

        private void SendSnes(int bank, int address, int count)
        {
            byte[] data = new byte[count];
            for (int i = 0; i < count; i++)
            {
                int b = (bank & 0xFF) + ((address + i) >> 16);
                int a = (address + i) & 0xFFFF;
                data[i] = IsSram(b, a) ? save[((b << 16) | a) % save.Length]
                    : At(HiRom ? ((b & 0x3F) << 16) | a : ((b & 0x7F) << 15) | (a & 0x7FFF));
            }
            Send(data, 0, count);
        }

        /// <summary>Takes length bytes: on the Mini in blocks of block bytes, one byte back after each.</summary>
        private byte[] ReadChunks(int length, int block)
        {
            if (!mini)
            {
                return ReadBlock(length);
            }
            byte[] data = new byte[length];
            for (int got = 0; got < length; got += block)
            {
                ReadBlock(System.Math.Min(block, length - got)).CopyTo(data, got);
                SendByte(0x01);
                output.Flush();
            }
            return data;
        }
    }
}
