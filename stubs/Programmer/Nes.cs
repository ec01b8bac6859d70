// Stand-in for the programmer (a device), not part of the program: the NES/Famicom commands.
// The inserted cartridge is an iNES image (16-byte header, PRG, CHR); the mapper comes from its
// header. The commands are played as the cartridge sees them: writes to CPU addresses (the
// mapper's registers take them), reads of CPU $8000-$FFFF (PRG through the mapper's banks) and of
// PPU $0000-$1FFF (CHR through its banks). Banking only as far as serving the right bytes needs.
namespace ProgrammerStandIn
{
    internal partial class Device
    {
        // 8 KB PRG banks at $8000, $A000, $C000, $E000 and 1 KB CHR banks at PPU $0000-$1C00.
        private readonly int[] prg8 = new int[4];
        private readonly int[] chr1 = new int[8];
        // Mapper registers: MMC1 control, CHR 0, CHR 1, PRG and its shift register; MMC3 bank
        // select and R0-R7; MMC2/MMC4 PRG, CHR FD/FE 0 and 1 and the two latches; one latch for
        // the discrete boards. The other ROM-banking boards (VRC2/4/6/7, FME-7, Namco 163, MMC5,
        // Nanjing, 470): their PRG and CHR bank registers, FME-7's command and an outer bank (MMC5's
        // upper CHR bits, 470's 256 KB bank).
        private readonly int[] prgReg = new int[4];
        private readonly int[] chrReg = new int[8];
        private int fme7Command, outerBank;
        private int mmc1Control = 0x0C, mmc1Chr0, mmc1Chr1, mmc1Prg, mmc1Shift, mmc1Count;
        private int mmc3Select;
        private readonly int[] mmc3 = { 0, 2, 4, 5, 6, 7, 0, 1 };
        private int mmc2Prg, mmc2Fd0, mmc2Fe0, mmc2Fd1, mmc2Fe1;
        private bool mmc2Latch0Fe = true, mmc2Latch1Fe = true;
        private int latch;

        // NES 2.0 headers (byte 7 bits 2-3 = 10) carry mapper bits 8-11 in byte 8.
        private int NesMapper => cart.Length >= 16 ? (cart[6] >> 4) | (cart[7] & 0xF0) | ((cart[7] & 0x0C) == 0x08 ? (cart[8] & 0x0F) << 8 : 0) : 0;
        private int PrgSize => cart.Length >= 16 ? cart[4] * 16384 : 0;
        private int ChrSize => cart.Length >= 16 ? cart[5] * 8192 : 0;

        private void AddNes()
        {
            NesMap();
            // The setups ready the programmer's lines; the mapper keeps its state.
            On("setupNES", () => { });
            On("setup_MMC1", () => { });
            On("setup_MMC3", () => { });
            // address, value: one CPU write.
            On("writeBankNES", () =>
            {
                int address = ReadNumber();
                CpuWrite(address, ReadNumber());
            });
            // offset from $8000: a block of CPU $8000+offset. The cartridge has 15 address lines
            // under $8000, so the MMC3 save probe's offset 253952 reads $E000.
            On("dumpNROM_PRG", () => SendCpu(0x8000 + ReadNumber(), BlockSize));
            On("dumpCamerica", () => SendCpu(0x8000 | (ReadNumber() & 0x7FFF), BlockSize));
            // offset from $8000, bank, and on the Mini the CPU address the bank is written at.
            On("dumpUxROM", () =>
            {
                int offset = ReadNumber();
                int bank = ReadNumber();
                CpuWrite(mini ? ReadNumber() : 0x8000, bank);
                SendCpu(0x8000 + offset, BlockSize);
            });
            // PPU offset, bank, and on the Mini the CPU address the bank is written at.
            On("dumpCNROM_CHR", () =>
            {
                int offset = ReadNumber();
                int bank = ReadNumber();
                CpuWrite(mini ? ReadNumber() : 0x8000, bank);
                SendPpu(offset, BlockSize);
            });
            // offset in the 8 KB bank, bank: R6 takes the bank, read at $8000.
            On("dumpMMC3_PRG", () =>
            {
                int offset = ReadNumber();
                int bank = ReadNumber();
                CpuWrite(0x8000, 6);
                CpuWrite(0x8001, bank);
                SendCpu(0x8000 + offset, BlockSize);
            });
            // offset in 4 KB, bank in 2 KB units (the callers step it by 2 per 4 KB): R0 and R1
            // take the two 2 KB halves, read at PPU $0000.
            On("dumpMMC3_CHR", () =>
            {
                int offset = ReadNumber();
                int bank = ReadNumber();
                CpuWrite(0x8000, 0);
                CpuWrite(0x8001, bank * 2);
                CpuWrite(0x8000, 1);
                CpuWrite(0x8001, bank * 2 + 2);
                SendPpu(offset, BlockSize);
            });
            // PPU address, and on the Mini the end address: 512 bytes of CHR on both models.
            On("readBankNES", () =>
            {
                int address = ReadNumber();
                SendPpu(address, mini ? ReadNumber() - address : 512);
            });
            // PPU address: one read (it moves the MMC2/MMC4 latches), no reply.
            On("genericReadNES", () => PpuRead(ReadNumber()));
            // offset from $8000, 16 KB page: mapper 30 takes the page, read at $8000.
            On("readmap30", () =>
            {
                int offset = ReadNumber();
                CpuWrite(0xC000, ReadNumber());
                SendCpu(0x8000 + offset, BlockSize);
            });
        }

        private void SendCpu(int address, int count)
        {
            byte[] data = new byte[count];
            for (int i = 0; i < count; i++)
            {
                data[i] = CpuRead(address + i);
            }
            Send(data, 0, count);
        }

        private void SendPpu(int address, int count)
        {
            byte[] data = new byte[count];
            for (int i = 0; i < count; i++)
            {
                data[i] = PpuRead(address + i);
            }
            Send(data, 0, count);
        }

        private byte CpuRead(int address)
        {
            if (address >= 0x8000 && address <= 0xFFFF && PrgSize > 0)
            {
                int bank = Wrap(prg8[(address - 0x8000) >> 13], PrgSize / 8192);
                return cart[16 + bank * 8192 + (address & 0x1FFF)];
            }
            if (address >= 0x6000 && address < 0x8000 && address - 0x6000 < save.Length)
            {
                return save[address - 0x6000];
            }
            return 0xFF;
        }

        private byte PpuRead(int address)
        {
            address &= 0x1FFF;
            byte value = 0xFF;
            if (ChrSize > 0)
            {
                int bank = Wrap(chr1[address >> 10], ChrSize / 1024);
                value = cart[16 + PrgSize + bank * 1024 + (address & 0x3FF)];
            }
            // MMC2/MMC4: reading $0FD8/$0FE8 (and $1FD8-$1FDF/$1FE8-$1FEF) flips a latch.
            if ((address & 0x0FF0) == 0x0FD0 || (address & 0x0FF0) == 0x0FE0)
            {
                bool fe = (address & 0x0FF0) == 0x0FE0;
                if (address < 0x1000 && (address & 0x0F) == 8)
                {
                    mmc2Latch0Fe = fe;
                }
                else if (address >= 0x1000 && (address & 0x0F) >= 8)
                {
                    mmc2Latch1Fe = fe;
                }
                NesMap();
            }
            return value;
        }

        private static int Wrap(int bank, int count) => count <= 0 ? 0 : ((bank % count) + count) % count;

        /// <summary>A CPU write: the mapper's registers at $8000-$FFFF take it.</summary>
        private void CpuWrite(int address, int value)
        {
            value &= 0xFF;
            // $5000-$5FFF: MMC5's PRG ($5114-$5117), CHR ($5120-$5127) and upper CHR ($5130)
            // registers, Nanjing's PRG low ($5000) and high ($5200) bits, 470's outer bank.
            if (address >= 0x5000 && address < 0x6000)
            {
                switch (NesMapper)
                {
                    case 5:
                        if (address >= 0x5114 && address <= 0x5117)
                        {
                            prgReg[address - 0x5114] = value;
                        }
                        else if (address >= 0x5120 && address <= 0x5127)
                        {
                            chrReg[address - 0x5120] = value;
                        }
                        else if (address == 0x5130)
                        {
                            outerBank = value & 3;
                        }
                        else if (address >= 0x5100 && address < 0x5114)
                        {
                            // $5102/$5103 PRG-RAM protect, $5113 PRG-RAM bank (NesSave.cs).
                            mmc5Low[address - 0x5100] = value;
                        }
                        break;
                    case 163:
                        if ((address & 0x0300) == 0x0000 || (address & 0x0300) == 0x0200)
                        {
                            prgReg[(address >> 9) & 1] = value;
                        }
                        break;
                    case 470:
                        outerBank = value;
                        break;
                }
                NesMap();
                return;
            }
            if (address >= 0x6000 && address < 0x8000)
            {
                return;
            }
            if (address < 0x8000 || address > 0xFFFF)
            {
                return;
            }
            switch (NesMapper)
            {
                case 1:
                    if ((value & 0x80) != 0)
                    {
                        mmc1Shift = 0;
                        mmc1Count = 0;
                        mmc1Control |= 0x0C;
                        break;
                    }
                    mmc1Shift |= (value & 1) << mmc1Count;
                    if (++mmc1Count == 5)
                    {
                        switch ((address >> 13) & 3)
                        {
                            case 0: mmc1Control = mmc1Shift; break;
                            case 1: mmc1Chr0 = mmc1Shift; break;
                            case 2: mmc1Chr1 = mmc1Shift; break;
                            default: mmc1Prg = mmc1Shift; break;
                        }
                        mmc1Shift = 0;
                        mmc1Count = 0;
                    }
                    break;
                case 4:
                case 206:
                    if (address < 0xA000)
                    {
                        if ((address & 1) == 0)
                        {
                            mmc3Select = value;
                        }
                        else
                        {
                            mmc3[mmc3Select & 7] = value;
                        }
                    }
                    break;
                case 9:
                case 10:
                    switch (address & 0xF000)
                    {
                        case 0xA000: mmc2Prg = value & 0x0F; break;
                        case 0xB000: mmc2Fd0 = value & 0x1F; break;
                        case 0xC000: mmc2Fe0 = value & 0x1F; break;
                        case 0xD000: mmc2Fd1 = value & 0x1F; break;
                        case 0xE000: mmc2Fe1 = value & 0x1F; break;
                    }
                    break;
                case 19:
                    // Namco 163: $8000-$BFFF CHR 0-7 a 2 KB step apart, $E000/$E800/$F000 PRG
                    // at $8000/$A000/$C000 (its CHR-RAM enables are ignored).
                    if (address < 0xC000)
                    {
                        chrReg[(address - 0x8000) >> 11] = value;
                    }
                    else if (address >= 0xE000 && address < 0xF800)
                    {
                        prgReg[(address - 0xE000) >> 11] = value & 0x3F;
                    }
                    break;
                case 21:
                case 22:
                case 23:
                case 25:
                    // VRC2/VRC4: $8000 PRG at $8000, $A000 PRG at $A000, $B000-$E003 the low and
                    // high nibbles of CHR 0-7, two registers a $1000 page; the mapper number
                    // tells which address lines pick the register.
                    int line = VrcLine(address);
                    if (address < 0x9000)
                    {
                        prgReg[0] = value & 0x1F;
                    }
                    else if (address >= 0xA000 && address < 0xB000)
                    {
                        prgReg[1] = value & 0x1F;
                    }
                    else if (address >= 0xB000 && address < 0xF000)
                    {
                        int r = ((address - 0xB000) >> 12) * 2 + (line >> 1);
                        chrReg[r] = (line & 1) != 0 ? (chrReg[r] & 0x0F) | (value << 4) : (chrReg[r] & ~0x0F) | (value & 0x0F);
                    }
                    break;
                case 24:
                case 26:
                    // VRC6: $8000 16 KB PRG at $8000, $C000 8 KB PRG at $C000, $D000-$E003 CHR
                    // 0-7 (mapper 26 swaps A0 and A1); the CHR mode at $B003 is taken as 0.
                    int vrc6 = NesMapper == 26 ? ((address & 1) << 1) | ((address >> 1) & 1) : address & 3;
                    switch (address & 0xF000)
                    {
                        case 0x8000: prgReg[0] = value; break;
                        case 0xC000: prgReg[1] = value; break;
                        case 0xD000: chrReg[vrc6] = value; break;
                        case 0xE000: chrReg[4 + vrc6] = value; break;
                    }
                    break;
                case 69:
                    // FME-7: $8000 takes a command, $A000 its parameter: 0-7 CHR, 9-11 PRG at
                    // $8000/$A000/$C000.
                    if (address < 0xA000)
                    {
                        fme7Command = value & 0x0F;
                    }
                    else if (address < 0xC000)
                    {
                        if (fme7Command < 8)
                        {
                            chrReg[fme7Command] = value;
                        }
                        else if (fme7Command >= 9 && fme7Command <= 11)
                        {
                            prgReg[fme7Command - 9] = value & 0x3F;
                        }
                    }
                    break;
                case 85:
                    // VRC7: $8000/$8010 PRG at $8000/$A000, $9000 PRG at $C000, $A000-$D010 CHR
                    // 0-7, the second of each pair at A4 (VRC7a) or A3 (VRC7b).
                    int second = (address & 0x18) != 0 ? 1 : 0;
                    if (address < 0x9000)
                    {
                        prgReg[second] = value & 0x3F;
                    }
                    else if (address < 0xA000 && second == 0)
                    {
                        prgReg[2] = value & 0x3F;
                    }
                    else if (address >= 0xA000 && address < 0xE000)
                    {
                        chrReg[((address - 0xA000) >> 12) * 2 + second] = value;
                    }
                    break;
                case 71:
                    // $8000-$BFFF is the Fire Hawk mirroring register; the bank is at $C000-$FFFF.
                    if (address >= 0xC000)
                    {
                        latch = value;
                    }
                    break;
                default:
                    latch = value;
                    break;
            }
            NesMap();
        }

        /// <summary>The VRC2/VRC4 register (0-3) that an address picks, by the mapper's wiring.</summary>
        private int VrcLine(int a)
        {
            switch (NesMapper)
            {
                case 21:
                    return (((a >> 1) | (a >> 6)) & 1) | ((((a >> 2) | (a >> 7)) & 1) << 1);
                case 22:
                    return ((a >> 1) & 1) | ((a & 1) << 1);
                case 23:
                    return ((a | (a >> 2)) & 1) | ((((a >> 1) | (a >> 3)) & 1) << 1);
                default:
                    return (((a >> 1) | (a >> 3)) & 1) | (((a | (a >> 2)) & 1) << 1);
            }
        }

        private void Prg16(int slot, int bank)
        {
            prg8[slot * 2] = bank * 2;
            prg8[slot * 2 + 1] = bank * 2 + 1;
        }

        private void Prg32(int bank)
        {
            Prg16(0, bank * 2);
            Prg16(1, bank * 2 + 1);
        }

        private void Chr4(int slot, int bank)
        {
            for (int i = 0; i < 4; i++)
            {
                chr1[slot * 4 + i] = bank * 4 + i;
            }
        }

        private void Chr8(int bank)
        {
            Chr4(0, bank * 2);
            Chr4(1, bank * 2 + 1);
        }

        /// <summary>Sets the PRG and CHR banks from the mapper's registers.</summary>
        private void NesMap()
        {
            int last16 = PrgSize / 16384 - 1;
            int last8 = PrgSize / 8192 - 1;
            Prg32(0);
            Chr8(0);
            switch (NesMapper)
            {
                case 1:
                    int outer = PrgSize > 262144 ? mmc1Chr0 & 0x10 : 0;
                    int bank = mmc1Prg & 0x0F;
                    switch ((mmc1Control >> 2) & 3)
                    {
                        case 0:
                        case 1:
                            Prg32((bank | outer) >> 1);
                            break;
                        case 2:
                            Prg16(0, outer);
                            Prg16(1, bank | outer);
                            break;
                        default:
                            Prg16(0, bank | outer);
                            Prg16(1, 0x0F | outer);
                            break;
                    }
                    if ((mmc1Control & 0x10) != 0)
                    {
                        Chr4(0, mmc1Chr0);
                        Chr4(1, mmc1Chr1);
                    }
                    else
                    {
                        Chr8(mmc1Chr0 >> 1);
                    }
                    break;
                case 2:
                case 30:
                case 71:
                    Prg16(0, NesMapper == 30 ? latch & 0x1F : latch);
                    Prg16(1, last16);
                    if (NesMapper == 30)
                    {
                        Chr8((latch >> 5) & 3);
                    }
                    break;
                case 3:
                    Chr8(latch);
                    break;
                case 5:
                    // PRG mode 3 and CHR mode 0, as the dump sets them: $5114 at $8000, $5127
                    // the 8 KB CHR page with the upper bits.
                    prg8[0] = prgReg[0] & 0x7F;
                    Chr8((outerBank << 8) | chrReg[7]);
                    break;
                case 19:
                case 21:
                case 22:
                case 23:
                case 25:
                case 69:
                case 85:
                    bool vrc = NesMapper >= 21 && NesMapper <= 25;
                    prg8[0] = prgReg[0];
                    prg8[1] = prgReg[1];
                    prg8[2] = vrc ? last8 - 1 : prgReg[2];
                    prg8[3] = last8;
                    for (int i = 0; i < 8; i++)
                    {
                        // VRC2a (mapper 22) drops the low bit of its CHR banks.
                        chr1[i] = NesMapper == 22 ? chrReg[i] >> 1 : chrReg[i];
                    }
                    break;
                case 24:
                case 26:
                    Prg16(0, prgReg[0]);
                    prg8[2] = prgReg[1];
                    prg8[3] = last8;
                    for (int i = 0; i < 8; i++)
                    {
                        chr1[i] = chrReg[i];
                    }
                    break;
                case 4:
                case 206:
                    bool prgMode = NesMapper == 4 && (mmc3Select & 0x40) != 0;
                    int chrHigh = NesMapper == 4 && (mmc3Select & 0x80) != 0 ? 4 : 0;
                    prg8[0] = prgMode ? last8 - 1 : mmc3[6];
                    prg8[1] = mmc3[7];
                    prg8[2] = prgMode ? mmc3[6] : last8 - 1;
                    prg8[3] = last8;
                    chr1[chrHigh] = mmc3[0] & 0xFE;
                    chr1[chrHigh + 1] = mmc3[0] | 1;
                    chr1[chrHigh + 2] = mmc3[1] & 0xFE;
                    chr1[chrHigh + 3] = mmc3[1] | 1;
                    for (int i = 0; i < 4; i++)
                    {
                        chr1[(4 - chrHigh) + i] = mmc3[2 + i];
                    }
                    break;
                case 7:
                    Prg32(latch & 0x0F);
                    break;
                case 9:
                    prg8[0] = mmc2Prg;
                    prg8[1] = last8 - 2;
                    prg8[2] = last8 - 1;
                    prg8[3] = last8;
                    Chr4(0, mmc2Latch0Fe ? mmc2Fe0 : mmc2Fd0);
                    Chr4(1, mmc2Latch1Fe ? mmc2Fe1 : mmc2Fd1);
                    break;
                case 10:
                    Prg16(0, mmc2Prg);
                    Prg16(1, last16);
                    Chr4(0, mmc2Latch0Fe ? mmc2Fe0 : mmc2Fd0);
                    Chr4(1, mmc2Latch1Fe ? mmc2Fe1 : mmc2Fd1);
                    break;
                case 11:
                    Prg32(latch & 3);
                    Chr8(latch >> 4);
                    break;
                case 34:
                    Prg32(latch);
                    break;
                case 66:
                    Prg32((latch >> 4) & 3);
                    Chr8(latch & 3);
                    break;
                case 163:
                    Prg32(((prgReg[1] & 3) << 4) | (prgReg[0] & 0x0F));
                    break;
                case 470:
                    // AxROM-like 32 KB banks inside 256 KB outer banks.
                    Prg32(((outerBank & 3) << 3) | (latch & 7));
                    break;
            }
        }
    }
}
