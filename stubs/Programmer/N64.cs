// Stand-in for the programmer (a device), not part of the program: the N64 commands, with an N64
// game cartridge, an N64 Blaster or an N64 GameShark inserted.
// Which board: the optional fourth command-line argument, "retail" (a game in mask ROM) or
// "gameshark"; without it the board is an N64 Blaster (a 64 MB flash). The cartridge image is
// what the cartridge bus reads from address 0 (the game, the Blaster's flash) or, on a GameShark,
// from 0xC00000 (its 256 KB firmware flash); past the image's end the bus reads 0xFF. The save
// image is the cartridge's save memory (SRAM, EEPROM or FlashRAM), from its first byte.
// Ids: a flash chip answers the id reads with its id, sent as hex text lines that end in "/n":
// the Blaster's flash (manufacturer 01, device words 227E 2223 2201) "01", "7E", "2301"; the
// GameShark's "0808". A mask ROM or a flash at another address takes no id sequence, so the same
// reads return the bytes that the bus holds there.
// The bytes that follow setupSoftSerialN64 (the N64 Blaster's setup: CIC, region, EEPROM size)
// are kept in the order they come in CARTRIDGE_IMAGE.config, by the handler in NesWrite.cs.
using System;
using System.IO;

namespace ProgrammerStandIn
{
    internal partial class Device
    {
        private const int GameSharkBase = 0xC00000;
        private string n64Board;

        private void AddN64()
        {
            n64Board = board ?? "blaster";
            // The setups ready the programmer's lines and clock.
            On("setupN64", () => { });
            On("n64EnableBootloader", () => { });
            On("setclock16MHz", () => { });
            On("setclock8MHz", () => { });
            // The Mini: a length, then that many bytes from address 0 in blocks, each acknowledged.
            // The 2.0: an address, then one block from it.
            On("dumpN64", () =>
            {
                if (mini)
                {
                    int length = ReadNumber();
                    for (int at = 0; at < length; at += BlockSize)
                    {
                        SendBlock(Bus(at, BlockSize));
                    }
                }
                else
                {
                    Send(Bus(ReadNumber(), BlockSize), 0, BlockSize);
                }
            });
            // The Mini's GameShark read: an address, then one block from it.
            On("dumpGameSharkN64", () => SendBlock(Bus(ReadNumber(), BlockSize)));
            // A byte offset, then 512 bytes of SRAM.
            On("dumpN64SRAM", () => SendBlock(SaveBytes(ReadNumber(), 512)));
            // A count of 8-byte EEPROM blocks, then count * 8 bytes in 512-byte parts.
            On("dumpN64BlasterEEPROM", DumpEeprom);
            On("dumpN64EEPROM", DumpEeprom);
            // The FlashRAM's type: 0x02, the one read in 128-byte pages at 16-bit addresses (the
            // other type's dumpN64FlashRAMOther is not played).
            On("getN64FlashRAMType", () => SendByte(0x02));
            On("dumpN64FlashRAM", () => SendBlock(SaveBytes(ReadNumber() * 2, 128)));
            // The Mini: a length, then 512-byte packets, each answered. The 2.0: the 32 KB SRAM.
            On("writeN64SRAM", () => WriteSavePackets(mini ? ReadNumber() : 0x8000, 512));
            // The Mini: 128-byte packets, each answered. The 2.0: the 128 KB at once.
            On("writeN64FlashRAM", () => WriteSavePackets(0x20000, 128));
            // A block index, then 8 bytes; the Mini answers each block.
            On("writeN64BlasterEEPROM", () =>
            {
                int block = ReadNumber();
                WriteSave(block * 8, ReadBlock(8));
                Answer(mini);
            });
            // A count of 8-byte blocks, then count * 8 bytes.
            On("writeN64EEPROM", () => WriteSave(0, ReadBlock(ReadNumber() * 8)));
            On("idN64Blaster", () => SendText(n64Board == "blaster"
                ? "01/n7E/n2301/n"
                : Hex(1) + "/n" + Hex(3) + "/n" + Hex(0x1D) + Hex(0x1F) + "/n"));
            // A length to erase from address 0, answered 0x01 when erased. The 2.0 then takes
            // the first chunk.
            On("writeN64Blaster", () =>
            {
                Erase(ref cart, 0, ReadNumber(), cartPath);
                SendByte(0x01);
                if (!mini)
                {
                    output.Flush();
                    WriteBlasterChunk();
                }
            });
            // The Mini: a buffer-size byte and a length, then 2048-byte packets from address 0,
            // each answered. The 2.0: one chunk.
            On("writeN64Blasterchunks", () =>
            {
                if (mini)
                {
                    ReadByte();
                    byte[] data = new byte[ReadNumber()];
                    for (int at = 0; at < data.Length; at += 2048)
                    {
                        ReadBlock(2048).CopyTo(data, at);
                        Answer(true);
                    }
                    WriteCart(0, data);
                }
                else
                {
                    WriteBlasterChunk();
                }
            });
            On("idGameSharkN64", () => SendText(n64Board == "gameshark"
                ? "0808/n"
                : Hex(GameSharkBase + 1) + Hex(GameSharkBase + 3) + "/n"));
            // Erases the GameShark's 256 KB flash, answered 0x01.
            On("eraseGameSharkN64", () =>
            {
                cart = new byte[0x40000];
                Erase(ref cart, 0, cart.Length, cartPath);
                SendByte(0x01);
            });
            // The Mini: a 16-bit word address, then 256 bytes, answered. The 2.0: a length, then
            // the firmware from its start, answered 0x01.
            On("writeGameSharkN64", () =>
            {
                int number = ReadNumber();
                if (mini)
                {
                    WriteCart(number * 2, ReadBlock(256));
                }
                else
                {
                    WriteCart(0, ReadBlock(number));
                }
                Answer(true);
            });
        }

        /// <summary>count bytes that the cartridge bus reads from address.</summary>
        private byte[] Bus(long address, int count)
        {
            long offset = n64Board == "gameshark" ? address - GameSharkBase : address;
            byte[] data = new byte[count];
            for (int i = 0; i < count; i++)
            {
                data[i] = offset + i >= 0 && offset + i < cart.Length ? cart[offset + i] : (byte)0xFF;
            }
            return data;
        }

        /// <summary>The bus's byte at address as two hex digits.</summary>
        private string Hex(long address) => Bus(address, 1)[0].ToString("X2");

        private byte[] SaveBytes(int offset, int count)
        {
            byte[] data = new byte[count];
            for (int i = 0; i < count; i++)
            {
                data[i] = offset + i < save.Length ? save[offset + i] : (byte)0xFF;
            }
            return data;
        }

        /// <summary>Sends a block; the Mini then waits for the host's acknowledge byte.</summary>
        private void SendBlock(byte[] data)
        {
            Send(data, 0, data.Length);
            if (mini)
            {
                output.Flush();
                ReadByte();
            }
        }

        private void Answer(bool answer)
        {
            if (answer)
            {
                SendByte(0x01);
                output.Flush();
            }
        }

        private void DumpEeprom()
        {
            int length = ReadNumber() * 8;
            for (int at = 0; at < length; at += 512)
            {
                SendBlock(SaveBytes(at, 512));
            }
        }

        /// <summary>The Mini takes length bytes in packets, answering each; the 2.0 at once.</summary>
        private void WriteSavePackets(int length, int packet)
        {
            if (!mini)
            {
                WriteSave(0, ReadBlock(length));
                return;
            }
            byte[] data = new byte[length];
            for (int at = 0; at < length; at += packet)
            {
                ReadBlock(packet).CopyTo(data, at);
                Answer(true);
            }
            WriteSave(0, data);
        }

        /// <summary>A buffer-size byte, an address and a size, then size bytes to the flash.</summary>
        private void WriteBlasterChunk()
        {
            ReadByte();
            int address = ReadNumber();
            WriteCart(address, ReadBlock(ReadNumber()));
        }
    }
}
