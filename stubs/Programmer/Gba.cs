// Stand-in for the programmer (a device), not part of the program: the GBA commands.
// The inserted cartridge is a GBA game: the cartridge image is its ROM (or, on a GBA Blaster, its
// flash) and the save image its save memory. With the board argument "blaster" (for example
// stubs/programmer.sh mini game.gba game.sav blaster) the cartridge is a rewritable GBA
// Blaster: its flash answers the id read with a Blaster's flash id and its save memory is SRAM.
// The board argument "failing" is a GBA Blaster whose flash fails a write: the Mini answers the
// first block of a write with two error bytes besides its acknowledge.
// Else it is a mask-ROM game, whose ROM answers the id read with its first bytes, and whose save
// flash, if any, follows from the save image's size: 64 KB a 512 Kbit flash, 128 KB a 1 Mbit flash
// (two 64 KB banks); other sizes are SRAM or an EEPROM.
// As on the cartridge's bus: ROM reads past the image read 0xFF; save reads take the 16 address bits
// of the 64 KB save window, in the selected flash bank; an EEPROM ignores the address bits beyond its
// size, so a read past its end starts it again. The Mini's acknowledge byte ('k') after a block
// read is skipped as no command, but for the EEPROM read, which waits for it between blocks.
using System;

namespace ProgrammerStandIn
{
    internal partial class Device
    {
        private const int GbaSaveWindow = 0x10000;
        private bool gbaBlaster => board == "blaster" || board == "failing";
        private int gbaFlashBank;

        private void AddGba()
        {
            // Readies the programmer's lines for the GBA slot.
            On("setupGBA", () => { });
            On("idGBA", () =>
            {
                if (gbaBlaster)
                {
                    Send(new byte[] { 0xC2, 0x7E, 0x22, 0x01 }, 0, 4);
                }
                else
                {
                    SendFrom(cart, 0, 4);
                }
            });
            // The save flash's manufacturer and device id as hex text; no flash chip reads FFFF.
            On("idGBAFlash", () => SendText(gbaBlaster ? "FFFF" : save.Length == 0x20000 ? "C209" : save.Length == 0x10000 ? "BFD4" : "FFFF"));
            // Offset: a block of ROM.
            On("dumpGBAROM", () => SendFrom(cart, ReadNumber(), BlockSize));
            // Length: erases the flash from 0 for that length, answers 1.
            On("eraseGBA", () =>
            {
                Erase(ref cart, 0, ReadNumber(), cartPath);
                SendByte(0x01);
            });
            // One raw byte (the flash's write buffer size), start, length, then the data.
            On("writeGBA", () =>
            {
                ReadByte();
                int start = ReadNumber();
                WriteCart(start, TakeGbaData(ReadNumber(), 2048));
            });
            // Offset: a block of SRAM.
            On("dumpGBASRAM", () => SendFrom(save, ReadNumber() % GbaSaveWindow, BlockSize));
            // Length, then the data, written from 0.
            On("writeGBASRAM", () => WriteSave(0, TakeGbaData(ReadNumber(), 2048)));
            // Bank: the 64 KB bank of a 1 Mbit flash that the save window shows.
            On("switchGBAFlashBank", () => gbaFlashBank = ReadNumber());
            // Offset: a block of flash in the selected bank.
            On("dumpGBAFlash", () => SendFrom(save, GbaFlashAddress(ReadNumber()), BlockSize));
            // Erases the whole flash, answers 1.
            On("eraseGBAFlash", () =>
            {
                Erase(ref save, 0, save.Length, savePath);
                SendByte(0x01);
            });
            // Offset, length, then the data, into the selected bank.
            On("writeGBAFlash", () =>
            {
                int address = GbaFlashAddress(ReadNumber());
                WriteSave(address, TakeGbaData(ReadNumber(), 2048));
            });
            // Count of 128-byte units: the EEPROM from 0, in 512-byte blocks; the Mini sends the
            // next block when the acknowledge byte comes.
            On("dumpGBAEEPROM", () =>
            {
                int length = ReadNumber() * 128;
                for (int at = 0; at < length; at += 512)
                {
                    byte[] block = new byte[512];
                    for (int i = 0; i < 512; i++)
                    {
                        block[i] = save.Length > 0 ? save[(at + i) % save.Length] : (byte)0xFF;
                    }
                    Send(block, 0, 512);
                    if (mini)
                    {
                        output.Flush();
                        ReadByte();
                    }
                }
            });
            // Count of 128-byte units, then the data in 512-byte blocks, written from 0.
            On("writeGBAEEPROM", () => WriteSave(0, TakeGbaData(ReadNumber() * 128, 512)));
        }

        private int GbaFlashAddress(int offset) => gbaFlashBank * GbaSaveWindow + offset % GbaSaveWindow;

        /// <summary>
        /// Takes length bytes of data. The 2.0 takes them as they come; the Mini takes whole blocks
        /// of blockSize bytes (what goes past length is dropped) and answers one byte after each.
        /// </summary>
        private byte[] TakeGbaData(int length, int blockSize)
        {
            if (!mini)
            {
                return ReadBlock(length);
            }
            byte[] data = new byte[(length + blockSize - 1) / blockSize * blockSize];
            for (int got = 0; got < length; got += blockSize)
            {
                ReadBlock(blockSize).CopyTo(data, got);
                Send(new byte[] { 0x01, 0x00, 0x00 }, 0, got == 0 && board == "failing" ? 3 : 1);
                output.Flush();
            }
            Array.Resize(ref data, length);
            return data;
        }
    }
}
