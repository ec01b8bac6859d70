// Stand-in for the programmer (a device), not part of the program: the GameBoy/GBC commands.
// The inserted cartridge image is a plain GB/GBC ROM whose header gives the cartridge type (0x147,
// which names the MBC), the ROM size (0x148) and the save RAM size (0x149). ROM bank 0 sits at
// 0x0000-0x3FFF; the window 0x4000-0x7FFF shows the bank that the MBC's bank register holds (MBC1,
// MBC2, MBC3, MBC5 keep the bits they have and MBC1-3 turn bank 0 into 1; a cart with no MBC always
// shows bank 1). The save file is the cartridge's RAM, in order: it reads 0xFF and takes no writes
// unless the MBC's RAM enable is on (the raw bytes 0x9C and 0x9E turn it on, 0x9D and 0x9F off).
// A Blaster: an image of exactly 1 MB, 4 MB or 8 MB is a rewritable board with flash of that size,
// and answers the flash id read with its id (C2 00 01 00, 01 00 04 00, 01 00 10 00). Any other
// image is an ordinary cart, where the id read gives the ROM's first four bytes. The erase fills
// the image with 0xFF (with the board argument "erasefail" it fails: it answers 0 and leaves the
// image as it was); written banks go to the image at their offset.
using System;

namespace ProgrammerStandIn
{
    internal partial class Device
    {
        // The ROM bank the MBC shows at 0x4000-0x7FFF, and its RAM enable.
        private int gbBank = 1;
        private bool gbRamOn;

        private int GbType => cart.Length > 0x149 ? cart[0x147] : 0;

        /// <summary>Save RAM size from the header, by the program's own table.</summary>
        private int GbSramSize
        {
            get
            {
                switch (cart.Length > 0x149 ? cart[0x149] : 0)
                {
                    case 0: return GbType == 0x06 ? 0x200 : 0;
                    case 1: return 0x800;
                    case 2: return 0x2000;
                    case 3: return 0x8000;
                    case 4: return 0x20000;
                    default: return 0;
                }
            }
        }

        private void AddGbc()
        {
            // Readies the programmer's lines for the GB slot; dropVoltage3V (Mini) is electrical.
            On("setupGBC", () => { });
            On("dropVoltage3V", () => { });
            // The cartridge's reset: the MBC back to bank 1 with its RAM off.
            On("resetLowGBC", () =>
            {
                gbBank = 1;
                gbRamOn = false;
            });
            On("idGBC", () =>
            {
                switch (cart.Length)
                {
                    case 0x100000: Send(new byte[] { 0xC2, 0x00, 0x01, 0x00 }, 0, 4); break;
                    case 0x400000: Send(new byte[] { 0x01, 0x00, 0x04, 0x00 }, 0, 4); break;
                    case 0x800000: Send(new byte[] { 0x01, 0x00, 0x10, 0x00 }, 0, 4); break;
                    default: SendFrom(cart, 0, 4); break;
                }
            });
            // Cartridge type, ROM size and RAM size bytes of the header.
            On("idCartHeaderGBC", () => SendFrom(cart, 0x147, 3));
            On("dumpCartGBC", () =>
            {
                if (mini)
                {
                    // Mini: the length, then the whole ROM in 2048-byte blocks, each acknowledged.
                    int length = ReadNumber();
                    for (int at = 0; at < length; at += 2048)
                    {
                        GbSelectBank(at / 0x4000);
                        SendGb(at < 0x4000 ? at : 0x4000 + at % 0x4000, 2048);
                        output.Flush();
                        ReadByte();
                    }
                    return;
                }
                // 2.0: address and bank, then one 512-byte block.
                int address = ReadNumber();
                GbSelectBank(ReadNumber());
                SendGb(address, 512);
            });
            On("dumpSramGBC", () =>
            {
                // The whole save RAM in 64-byte blocks; the Mini waits for an acknowledge after each.
                for (int at = 0; at < GbSramSize; at += 64)
                {
                    byte[] block = new byte[64];
                    for (int i = 0; i < 64; i++)
                    {
                        block[i] = gbRamOn && at + i < save.Length ? save[at + i] : (byte)0xFF;
                    }
                    Send(block, 0, 64);
                    output.Flush();
                    if (mini)
                    {
                        ReadByte();
                    }
                }
            });
            On("writeSramGBC", () =>
            {
                // The whole save RAM in 512-byte blocks; the Mini answers one byte after each.
                for (int at = 0; at < GbSramSize; at += 512)
                {
                    byte[] block = ReadBlock(512);
                    if (gbRamOn)
                    {
                        WriteSave(at, block);
                    }
                    if (mini)
                    {
                        SendByte(0x01);
                        output.Flush();
                    }
                }
            });
            On("eraseGBC", () =>
            {
                if (board == "erasefail")
                {
                    SendByte(0x00);
                    return;
                }
                Erase(ref cart, 0, cart.Length, cartPath);
                SendByte(0x01);
            });
            On("writeGBC_unlocked", () =>
            {
                if (!mini)
                {
                    // 2.0: the bank index, then its 16384 bytes.
                    int index = ReadNumber();
                    WriteCart(index * 0x4000L, ReadBlock(0x4000));
                    return;
                }
                // Mini: the length, then 2048-byte blocks, each answered with one byte; a bank is
                // kept once its eight blocks are in.
                int length = ReadNumber();
                byte[] bank = new byte[0x4000];
                for (int at = 0; at < length; at += 2048)
                {
                    ReadBlock(2048).CopyTo(bank, at % 0x4000);
                    SendByte(0x01);
                    output.Flush();
                    if ((at + 2048) % 0x4000 == 0)
                    {
                        WriteCart(at + 2048 - 0x4000, bank);
                    }
                }
            });
            // Raw bytes with no table name: the MBC's RAM enable on (0x9E; 0x9C for the carts the
            // program takes for rumble carts) and off again (0x9F, 0x9D).
            handlers[0x9C] = () => gbRamOn = true;
            handlers[0x9E] = () => gbRamOn = true;
            handlers[0x9D] = () => gbRamOn = false;
            handlers[0x9F] = () => gbRamOn = false;
        }

        /// <summary>
        /// The programmer writes bank into the MBC's ROM bank register; the MBC keeps the bits it
        /// has (MBC1 five bits and two upper bits, MBC2 four, MBC3 seven, MBC5 nine).
        /// </summary>
        private void GbSelectBank(int bank)
        {
            int type = GbType;
            if (type == 0x00 || type == 0x08 || type == 0x09)
            {
                gbBank = 1;
            }
            else if (type >= 0x01 && type <= 0x03)
            {
                gbBank = (bank & 0x60) | Math.Max(bank & 0x1F, 1);
            }
            else if (type == 0x05 || type == 0x06)
            {
                gbBank = Math.Max(bank & 0x0F, 1);
            }
            else if (type >= 0x0F && type <= 0x13)
            {
                gbBank = Math.Max(bank & 0x7F, 1);
            }
            else
            {
                gbBank = bank & 0x1FF;
            }
        }

        /// <summary>Sends count bytes of the cartridge's address space from address (0x0000-0x7FFF).</summary>
        private void SendGb(int address, int count)
        {
            byte[] data = new byte[count];
            for (int i = 0; i < count; i++)
            {
                int at = address + i;
                long offset = at < 0x4000 ? at : gbBank * 0x4000L + (at - 0x4000);
                data[i] = offset < cart.Length ? cart[offset] : (byte)0xFF;
            }
            Send(data, 0, count);
        }
    }
}
