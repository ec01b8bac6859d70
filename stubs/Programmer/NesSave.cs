// Stand-in for the programmer (a device), not part of the program: the NES save-memory reads and
// writes. The save image is the cartridge's battery-backed PRG-RAM, seen at CPU $6000-$7FFF:
// - as a rule $6000 + n is byte n of the save image;
// - MMC5 (mapper 5): $5113 picks the 8 KB bank of the image at $6000, and writes are kept only
//   while the protect registers $5102 and $5103 hold 2 and 1;
// - MMC6 (mapper 4 with bit 5 of $8000 set, its PRG-RAM enable): the 1 KB image fills
//   $7000-$7FFF, mirrored; $6000-$6FFF reads 0xFF and takes nothing.
// What lies past the image's end reads 0xFF; a write there grows the image.
namespace ProgrammerStandIn
{
    internal partial class Device
    {
        // MMC5 registers $5100-$5113, as written.
        private readonly int[] mmc5Low = new int[0x14];

        private void AddNesSave()
        {
            // CPU address: 512 bytes of save memory (the callers read 512 on both models).
            On("readGenericNesSram", () => SendSave(ReadNumber(), 512));
            // Mini only, raw byte 0x83 (no table entry): CPU address, one block of save memory.
            handlers[0x83] = () => SendSave(ReadNumber(), BlockSize);
            // Offset from $6000: one block of the MMC3's save memory.
            On("dumpMMC3_SRAM", () => SendSave(0x6000 + ReadNumber(), BlockSize));
            // The MMC3's 8 KB in blocks (the Mini answers one byte after each), at $6000.
            On("writeMMC3_SRAM", () =>
            {
                byte[] data = new byte[8192];
                for (int got = 0; got < data.Length; got += BlockSize)
                {
                    ReadBlock(BlockSize).CopyTo(data, got);
                    if (mini)
                    {
                        SendByte(0x01);
                        output.Flush();
                    }
                }
                StoreSave(0x6000, data);
            });
            // Readies the lines for a save access; no arguments, no reply.
            On("forceM2Low", () => { });
            // Start and end CPU addresses, then end - start bytes.
            On("writeMMC5SRAM", () =>
            {
                int start = ReadNumber();
                StoreSave(start, ReadBlock(ReadNumber() - start));
            });
        }

        /// <summary>Where a CPU address in $6000-$7FFF lies in the save image; -1 for nowhere.</summary>
        private int SaveOffset(int address)
        {
            if (address < 0x6000 || address > 0x7FFF)
            {
                return -1;
            }
            if (NesMapper == 4 && (mmc3Select & 0x20) != 0)
            {
                return address >= 0x7000 ? address & 0x3FF : -1;
            }
            return NesMapper == 5 ? (mmc5Low[0x13] & 7) * 8192 + address - 0x6000 : address - 0x6000;
        }

        private void SendSave(int address, int count)
        {
            byte[] data = new byte[count];
            for (int i = 0; i < count; i++)
            {
                int at = SaveOffset(address + i);
                data[i] = at >= 0 && at < save.Length ? save[at] : (byte)0xFF;
            }
            Send(data, 0, count);
        }

        /// <summary>Writes data at a CPU address into the save image, byte by byte through SaveOffset.</summary>
        private void StoreSave(int address, byte[] data)
        {
            if (NesMapper == 5 && ((mmc5Low[2] & 3) != 2 || (mmc5Low[3] & 3) != 1))
            {
                return;
            }
            int last = -1;
            for (int i = 0; i < data.Length; i++)
            {
                last = System.Math.Max(last, SaveOffset(address + i));
            }
            if (last >= save.Length)
            {
                // Grows the image, 0xFF-filled, up to the last byte written.
                WriteSave(last, new byte[] { 0xFF });
            }
            for (int i = 0; i < data.Length; i++)
            {
                int at = SaveOffset(address + i);
                if (at >= 0)
                {
                    save[at] = data[i];
                }
            }
            System.IO.File.WriteAllBytes(savePath, save);
        }
    }
}
