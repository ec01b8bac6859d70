namespace RetroBlaster2._0._1
{
    public partial class RetroBlaster
    {
        // One-byte commands that the programmer's firmware takes. Values are distinct and stay clear
        // of the bytes that the code sends as literals (0x01, 'k', 0x4B, 0x55, 0x56, 0x83, 0x84, 0x9C to 0x9F,
        // 0xAE, 0xDD, 0xFA, 0xFF), of the digits and of 'n'.
        private byte[] changeBankTG16, disableUART1, dumpCamerica, dumpCNROM_CHR, dumpGameSharkN64,
            dumpGBAEEPROM, dumpGBAFlash, dumpGBAROM, dumpGBASRAM, dumpMMC3_CHR, dumpMMC3_PRG, dumpMMC3_SRAM,
            dumpMMC5SRAM, dumpN64, dumpN64BlasterEEPROM, dumpN64EEPROM, dumpN64FlashRAM,
            dumpN64FlashRAMOther, dumpN64SRAM, dumpNROM_PRG, dumpSegaROM, dumpSramMD, dumpUxROM,
            enableSRAM_MD, enableUART1, eraseChrMMC4, eraseGameSharkN64, eraseGBA, eraseGBAFlash,
            eraseGowinBlaster, erasemap30, eraseMMC3_PRG_8mbit, erasemmclitev2chr, eraseN64Slowly,
            erasePRG_AxROM, erasePRG_MMC1, erasePRG_MMC3, erasePRGCHR_MMC1, erasePRGCHR_MMC3,
            erasePRGCHR_NROM, eraseSector_MD, eraseSlowly_MD, eraseSNES, eraseTG16, firmwareCheck,
            forceM2Low, genericReadNES, getN64FlashRAMType, getSegaInfo, idGameSharkN64, idGBA, idGBAFlash,
            idGowinBlaster, idmap30, idN64Blaster, idPRG_MMC1, idPRG_MMC3, idPRG_MMC3_8mbit, idPRG_NROM,
            idSegaBlaster, idSNESBlaster, idSramMD, idTGBlaster, n64EnableBootloader, readBankNES,
            readGenericNesSram, readmap30, readSNES, readSNES_singleBank, readSNESBanks, readTG16,
            resetHigh_MD, resetHigh_SNES, romselHigh_SNES, setclock16MHz, setclock8MHz, setup_MMC1,
            setup_MMC3, setupGBA, setupN64, setupNES, setupSegaMD, setupSNES, setupSoftSerial,
            setupSoftSerialN64, setupSoftSerialNES, setupTG16, startClocks, stopClocks, switchGBAFlashBank,
            writeBankNES, writeBytesSRAM_SNES, writeCHR_MMC1, writeCHR_MMC3, writeChrMMC4,
            writeDiscretePro_CHR, writeDiscretePro_PRG, writeGameSharkN64, writeGBA, writeGBAEEPROM,
            writeGBAFlash, writeGBASRAM, writeGenericNesSram, writeGowinBlaster, writemap30,
            writeMMC1_SXROM_PRG, writeMMC3_PRG_8mbit, writeMMC3_SRAM, writeMMC5SRAM, writeMMCBlasterLite_CHR,
            writeMMCBlasterLite_PRG, writemmclitev2chr, writeN64Blaster, writeN64Blasterchunks,
            writeN64BlasterEEPROM, writeN64EEPROM, writeN64FlashRAM, writeN64Slowly, writeN64SRAM,
            writePRG_MMC1, writePRG_MMC3, writePrgMMC2, writePrgMMC4, writeSector_MD, writeSegaSRAM,
            writeSegaSSF2Mapper, writeSNES_singleBank, writeSNESUnlocked, writeSXROM_MMC1_hi,
            writeSXROM_MMC1_lo, writeTGBlaster, writeTGBlasterSwapped;

        /// <summary>
        /// Gives every command field its byte, the GB/GBC ones of RetroBlaster.GBC.cs among them.
        /// </summary>
        private void SetCommandBytes()
        {
            changeBankTG16 = new byte[] { 0x02 };
            disableUART1 = new byte[] { 0x03 };
            dumpCamerica = new byte[] { 0x04 };
            dumpCNROM_CHR = new byte[] { 0x05 };
            dumpGameSharkN64 = new byte[] { 0x06 };
            dumpGBAEEPROM = new byte[] { 0x07 };
            dumpGBAFlash = new byte[] { 0x08 };
            dumpGBAROM = new byte[] { 0x09 };
            dumpGBASRAM = new byte[] { 0x0A };
            dumpMMC3_CHR = new byte[] { 0x0B };
            dumpMMC3_PRG = new byte[] { 0x0C };
            dumpMMC3_SRAM = new byte[] { 0x0D };
            dumpMMC5SRAM = new byte[] { 0x0E };
            dumpN64 = new byte[] { 0x0F };
            dumpN64BlasterEEPROM = new byte[] { 0x10 };
            dumpN64EEPROM = new byte[] { 0x11 };
            dumpN64FlashRAM = new byte[] { 0x12 };
            dumpN64FlashRAMOther = new byte[] { 0x13 };
            dumpN64SRAM = new byte[] { 0x14 };
            dumpNROM_PRG = new byte[] { 0x15 };
            dumpSegaROM = new byte[] { 0x16 };
            dumpSramMD = new byte[] { 0x17 };
            dumpUxROM = new byte[] { 0x18 };
            enableSRAM_MD = new byte[] { 0x19 };
            enableUART1 = new byte[] { 0x1A };
            eraseChrMMC4 = new byte[] { 0x1B };
            eraseGameSharkN64 = new byte[] { 0x1C };
            eraseGBA = new byte[] { 0x1D };
            eraseGBAFlash = new byte[] { 0x1E };
            eraseGowinBlaster = new byte[] { 0x1F };
            erasemap30 = new byte[] { 0x20 };
            eraseMMC3_PRG_8mbit = new byte[] { 0x21 };
            erasemmclitev2chr = new byte[] { 0x22 };
            eraseN64Slowly = new byte[] { 0x23 };
            erasePRG_AxROM = new byte[] { 0x24 };
            erasePRG_MMC1 = new byte[] { 0x25 };
            erasePRG_MMC3 = new byte[] { 0x26 };
            erasePRGCHR_MMC1 = new byte[] { 0x27 };
            erasePRGCHR_MMC3 = new byte[] { 0x28 };
            erasePRGCHR_NROM = new byte[] { 0x29 };
            eraseSector_MD = new byte[] { 0x2A };
            eraseSlowly_MD = new byte[] { 0x2B };
            eraseSNES = new byte[] { 0x2C };
            eraseTG16 = new byte[] { 0x2D };
            firmwareCheck = new byte[] { 0x2E };
            forceM2Low = new byte[] { 0x2F };
            genericReadNES = new byte[] { 0x3A };
            getN64FlashRAMType = new byte[] { 0x3B };
            getSegaInfo = new byte[] { 0x3C };
            idGameSharkN64 = new byte[] { 0x3D };
            idGBA = new byte[] { 0x3E };
            idGBAFlash = new byte[] { 0x3F };
            idGowinBlaster = new byte[] { 0x40 };
            idmap30 = new byte[] { 0x41 };
            idN64Blaster = new byte[] { 0x42 };
            idPRG_MMC1 = new byte[] { 0x43 };
            idPRG_MMC3 = new byte[] { 0x44 };
            idPRG_MMC3_8mbit = new byte[] { 0x45 };
            idPRG_NROM = new byte[] { 0x46 };
            idSegaBlaster = new byte[] { 0x47 };
            idSNESBlaster = new byte[] { 0x48 };
            idSramMD = new byte[] { 0x49 };
            idTGBlaster = new byte[] { 0x4A };
            n64EnableBootloader = new byte[] { 0x4C };
            readBankNES = new byte[] { 0x4D };
            readGenericNesSram = new byte[] { 0x4E };
            readmap30 = new byte[] { 0x4F };
            readSNES = new byte[] { 0x50 };
            readSNES_singleBank = new byte[] { 0x51 };
            readSNESBanks = new byte[] { 0x52 };
            readTG16 = new byte[] { 0x53 };
            resetHigh_MD = new byte[] { 0x54 };
            resetHigh_SNES = new byte[] { 0x57 };
            romselHigh_SNES = new byte[] { 0x58 };
            setclock16MHz = new byte[] { 0x59 };
            setclock8MHz = new byte[] { 0x5A };
            setup_MMC1 = new byte[] { 0x5B };
            setup_MMC3 = new byte[] { 0x5C };
            setupGBA = new byte[] { 0x5D };
            setupN64 = new byte[] { 0x5E };
            setupNES = new byte[] { 0x5F };
            setupSegaMD = new byte[] { 0x60 };
            setupSNES = new byte[] { 0x61 };
            setupSoftSerial = new byte[] { 0x62 };
            setupSoftSerialN64 = new byte[] { 0x63 };
            setupSoftSerialNES = new byte[] { 0x64 };
            setupTG16 = new byte[] { 0x65 };
            startClocks = new byte[] { 0x66 };
            stopClocks = new byte[] { 0x67 };
            switchGBAFlashBank = new byte[] { 0x68 };
            writeBankNES = new byte[] { 0x69 };
            writeBytesSRAM_SNES = new byte[] { 0x6A };
            writeCHR_MMC1 = new byte[] { 0x6C };
            writeCHR_MMC3 = new byte[] { 0x6D };
            writeChrMMC4 = new byte[] { 0x6F };
            writeDiscretePro_CHR = new byte[] { 0x70 };
            writeDiscretePro_PRG = new byte[] { 0x71 };
            writeGameSharkN64 = new byte[] { 0x72 };
            writeGBA = new byte[] { 0x73 };
            writeGBAEEPROM = new byte[] { 0x74 };
            writeGBAFlash = new byte[] { 0x75 };
            writeGBASRAM = new byte[] { 0x76 };
            writeGenericNesSram = new byte[] { 0x77 };
            writeGowinBlaster = new byte[] { 0x78 };
            writemap30 = new byte[] { 0x79 };
            writeMMC1_SXROM_PRG = new byte[] { 0x7A };
            writeMMC3_PRG_8mbit = new byte[] { 0x7B };
            writeMMC3_SRAM = new byte[] { 0x7C };
            writeMMC5SRAM = new byte[] { 0x7D };
            writeMMCBlasterLite_CHR = new byte[] { 0x7E };
            writeMMCBlasterLite_PRG = new byte[] { 0x7F };
            writemmclitev2chr = new byte[] { 0x81 };
            writeN64Blaster = new byte[] { 0x82 };
            writeN64Blasterchunks = new byte[] { 0x85 };
            writeN64BlasterEEPROM = new byte[] { 0x86 };
            writeN64EEPROM = new byte[] { 0x87 };
            writeN64FlashRAM = new byte[] { 0x88 };
            writeN64Slowly = new byte[] { 0x89 };
            writeN64SRAM = new byte[] { 0x8A };
            writePRG_MMC1 = new byte[] { 0x8B };
            writePRG_MMC3 = new byte[] { 0x8C };
            writePrgMMC2 = new byte[] { 0x8D };
            writePrgMMC4 = new byte[] { 0x8E };
            writeSector_MD = new byte[] { 0x8F };
            writeSegaSRAM = new byte[] { 0x90 };
            writeSegaSSF2Mapper = new byte[] { 0x91 };
            writeSNES_singleBank = new byte[] { 0x92 };
            writeSNESUnlocked = new byte[] { 0x93 };
            writeSXROM_MMC1_hi = new byte[] { 0x94 };
            writeSXROM_MMC1_lo = new byte[] { 0x95 };
            writeTGBlaster = new byte[] { 0x96 };
            writeTGBlasterSwapped = new byte[] { 0x97 };
            setupGBC = new byte[] { 0x98 };
            idGBC = new byte[] { 0x99 };
            eraseGBC = new byte[] { 0x9A };
            idCartHeaderGBC = new byte[] { 0x9B };
            dumpCartGBC = new byte[] { 0xA0 };
            resetLowGBC = new byte[] { 0xA1 };
            dumpSramGBC = new byte[] { 0xA2 };
            writeSramGBC = new byte[] { 0xA3 };
            writeGBC_unlocked = new byte[] { 0xA4 };
            dropVoltage3V = new byte[] { 0xA5 };
        }
    }
}
