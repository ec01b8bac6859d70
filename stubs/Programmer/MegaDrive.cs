// Stand-in for the programmer (a device), not part of the program: the Sega Genesis/Mega Drive
// commands. The cartridge image is the game's ROM as a .md/.bin file holds it (its header at
// $100, the ROM end address at $1A4, big-endian); the save image is the cartridge's SRAM, one byte
// per SRAM byte. What it models:
// - ROM reads take word addresses. The SSF2 mapper's seven page registers ($A130F3-$A130FF, word
//   addresses 0x509879-0x50987F) map the 512 KB pages of $080000-$3FFFFF to any 512 KB page of
//   the ROM; they start as the identity.
// - getSegaInfo answers the ROM size that the header gives, idSramMD the SRAM size (the save
//   image's length, 0 when there is none), both as decimal text ending in "/n".
// - A Blaster: an image of exactly 4 MB or 32 MB is a rewritable board with flash of that size and
//   answers the id read with its id (00 01 10 7E, a board that takes the slow erase; 00 01 22 7E,
//   one that takes the sector erase). Any other image is a game's ROM, where the id read gives the
//   ROM's first four bytes. The erases fill the ROM with 0xFF and writes go into it at the offsets
//   the commands carry.
using System;

namespace ProgrammerStandIn
{
    internal partial class Device
    {
        // ROM page that each 512 KB page of the cartridge's first 4 MB shows.
        private readonly int[] segaPages = { 0, 1, 2, 3, 4, 5, 6, 7 };

        private void AddMegaDrive()
        {
            // The setups and the reset ready the programmer's lines; the UART switches are the
            // Mini's own.
            On("setupSegaMD", () => { });
            On("resetHigh_MD", () => { });
            On("disableUART1", () => { });
            On("enableUART1", () => { });
            // 0 or 1: SRAM access off or on. The SRAM has its own commands here, so it is taken.
            On("enableSRAM_MD", () => ReadNumber());
            // One raw byte follows: a value for the board's mapper configuration, taken and dropped.
            On("setupSoftSerial", () => ReadByte());
            On("getSegaInfo", () => SendText(SegaRomSize() + "/n"));
            On("idSramMD", () => SendText(save.Length + "/n"));
            // SSF2 mapper: word address of the register, page.
            On("writeSegaSSF2Mapper", () =>
            {
                int register = ReadNumber() - 0x509878;
                int page = ReadNumber();
                if (register >= 1 && register <= 7)
                {
                    segaPages[register] = page;
                }
            });
            // Word address: one block of ROM from there.
            On("dumpSegaROM", () =>
            {
                long address = ReadNumber() * 2L;
                long page = address >> 19;
                SendFrom(cart, page < 8 ? segaPages[page] * 0x80000L + (address & 0x7FFFF) : address, BlockSize);
            });
            // SRAM offset: 512 bytes of SRAM from there, on both models.
            On("dumpSramMD", () => SendFrom(save, ReadNumber(), 512));
            // The whole SRAM; the Mini sends it in 512-byte blocks and waits for one byte after each.
            On("writeSegaSRAM", () => WriteSave(0, TakeBlocks(save.Length, 512)));
            On("idSegaBlaster", () => SendFlashId(cart.Length == 0x400000 ? new byte[] { 0x00, 0x01, 0x10, 0x7E }
                : cart.Length == 0x2000000 ? new byte[] { 0x00, 0x01, 0x22, 0x7E } : null));
            // Byte count: erases that much of the ROM from its start; answers 1.
            On("eraseSector_MD", () =>
            {
                Erase(ref cart, 0, ReadNumber(), cartPath);
                SendByte(0x01);
            });
            On("eraseSlowly_MD", () =>
            {
                Erase(ref cart, 0, cart.Length, cartPath);
                SendByte(0x01);
            });
            // Location byte (0x10 or 0x20, the Blaster's chip), offset, length, then the data: the
            // Mini's in 2048-byte blocks with one byte back after each, the 2.0's in one.
            On("writeSector_MD", () =>
            {
                ReadByte();
                int offset = ReadNumber();
                int length = ReadNumber();
                WriteCart(offset, TakeBlocks(length, mini ? 2048 : length));
            });
        }

        /// <summary>The ROM size from the header's end address ($1A4, big-endian), plus one.</summary>
        private long SegaRomSize()
        {
            if (cart.Length < 0x1A8)
            {
                return 0;
            }
            return ((long)cart[0x1A4] << 24 | (long)cart[0x1A5] << 16 | (long)cart[0x1A6] << 8 | cart[0x1A7]) + 1;
        }

        /// <summary>
        /// Takes length bytes sent in blocks of block bytes; on the Mini answers one byte after each.
        /// </summary>
        private byte[] TakeBlocks(int length, int block)
        {
            byte[] data = new byte[length];
            for (int got = 0; got < length; got += block)
            {
                ReadBlock(Math.Min(block, length - got)).CopyTo(data, got);
                if (mini)
                {
                    SendByte(0x01);
                    output.Flush();
                }
            }
            return data;
        }

        /// <summary>Answers a flash id read: a Blaster's flash its id, a game's ROM (id null) its first four bytes.</summary>
        private void SendFlashId(byte[] id)
        {
            if (id == null)
            {
                SendFrom(cart, 0, 4);
            }
            else
            {
                Send(id, 0, id.Length);
            }
        }
    }
}
