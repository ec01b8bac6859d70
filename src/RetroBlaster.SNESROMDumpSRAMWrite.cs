/*
 * Two Form handlers drive a cartridge reader over the serial port myport: one reads a SNES
 * cartridge into a byte array and appends it to filePath, and the other sends the save bytes in
 * snesgame into the cartridge's save memory. Both first read single header bytes. Each header read
 * sends a read command, then an address and a bank as decimal text ending in 'n'. Flags set from
 * those bytes then pick exactly one transfer loop. The isMini flag changes the read command, the
 * block size and the per-block handshake, and brackets the run with startClocks and stopClocks.
 * Each normal path closes myport and clears isSNES and busy, so a call needs an open port and
 * leaves it closed.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Drawing;
using System.IO.Compression;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.Linq;
using System.Management;
using Microsoft.VisualBasic;

namespace RetroBlaster2._0._1
{
    public partial class RetroBlaster : Form
    {
        /// <summary>
        /// Reads the cartridge header, chooses a bank layout, dumps the ROM into one buffer and
        /// appends it to filePath. The flags below choose exactly one read loop. abortDump is set
        /// when the dump must be abandoned, so only the cleanup at the end runs.
        /// </summary>
        private void dump_SNES_ROM(bool enable)
        {
            // When set, every later step except the port cleanup is skipped. Any header check, the
            // size check or the manual input check can set it.
            bool abortDump = false;
            bool is384kRAM = false;
            bool is32To48MBit = false;
            bool is48To64MBit = false;
            bool isSD1 = false;
            // romType, coProcessor and titleByte9 hold raw header bytes. romType is later masked
            // to its lowest bit, so after that it holds only 0 or 1.
            int romType = 0;
            int coProcessor = 0;
            int savedBankRegister = 0;
            int titleByte9 = 0;
            int romSizeExponent = 0;
            // Sets the buffer length, and for the SD-1 loop it also sets the number of 1 MB
            // passes.
            double romSizeKb = 0;
            bool isCX4 = false;
            bool islo2MB = false;

            // On the Mini the clocks are started here and stopped again on every exit path below.
            if (isMini)
            {
                SendUSBCommand(startClocks);
            }

            myport.Write(setupSNES, 0, 1);
            Thread.Sleep(1000);
            myport.Write(resetHigh_SNES, 0, 1);

            if (snesManualDump.Checked)
            {
                // Manual mode skips the header reads. Sizes are taken from the user in KB, so
                // romSizeKb holds kilobytes in both modes.
                string whatBankMapping = Microsoft.VisualBasic.Interaction.InputBox("H for HiROM/ExHiROM, L for LoROM", "ROM Mapping", "", -1, -1);
                string romSize = Microsoft.VisualBasic.Interaction.InputBox("Enter the ROM size in KB (e.g, DKC3 is 4096 KB).", "ROM Size", "", -1, -1);

                // Blank input, or a size that is not a whole number a short holds (the size is
                // narrowed to a short below), is treated like a failed header read, so nothing is
                // dumped and the port is still closed.
                if (string.IsNullOrEmpty(whatBankMapping) || string.IsNullOrEmpty(romSize) || !short.TryParse(romSize, out _))
                {
                    abortDump = true;
                    MessageBox.Show("Input boxes cannot be left blank.");
                }
                else
                {
                    // TryParse above already proved the text fits a short, so this conversion
                    // cannot throw and the later ToInt16 also fits.
                    romSizeKb = System.Convert.ToInt32(romSize);

                    // Only H or h selects the wide-bank loops. Any other nonblank text leaves all
                    // flags false, so the 32 KB-per-bank loop is used. For H, 6144 KB lies
                    // strictly between 4096 and 8192 and sets is384kRAM, and 12288 KB sets
                    // is32To48MBit. Sizes of 4096 KB or less, and exactly 8192 KB, fall to
                    // is48To64MBit.
                    if (whatBankMapping == "h" || whatBankMapping == "H")
                    {
                        if (romSizeKb > 4096 & romSizeKb < 8192)
                        {
                            is384kRAM = true;
                        }
                        else
                        {
                            if (romSizeKb > 8192)
                            { 
                                is32To48MBit = true;
                            }
                            else
                            {
                                is48To64MBit = true;
                            }
                        }
                    }

                }
            }
            else
            {
                // Each header byte is fetched the same way: the read command, the address, then
                // bank 0, and the first returned byte is kept. DiscardInBuffer drops anything else
                // that arrived, so the next ReadByte starts with the next request's reply.
                myport.Write(isMini ? readSNES_singleBank : readSNESBanks, 0, 1);
                myport.Write("65495n");
                myport.Write("0n");
                romSizeExponent = myport.ReadByte();
                // The size byte is an exponent of two in KB, so 10 gives 1024 KB and 12 gives 4096
                // KB.
                romSizeKb = Math.Pow(2.0, romSizeExponent);
                myport.DiscardInBuffer();
                myport.Write(isMini ? readSNES_singleBank : readSNESBanks, 0, 1);
                myport.Write("65493n");
                myport.Write("0n");
                romType = myport.ReadByte();
                myport.DiscardInBuffer();
                myport.Write(isMini ? readSNES_singleBank : readSNESBanks, 0, 1);
                myport.Write("65494n");
                myport.Write("0n");
                coProcessor = myport.ReadByte();
                myport.DiscardInBuffer();
                myport.Write(isMini ? readSNES_singleBank : readSNESBanks, 0, 1);
                myport.Write("65481n");
                myport.Write("0n");
                titleByte9 = myport.ReadByte();
                myport.DiscardInBuffer();

                // Only romType values 32 to 63 pass this shift test. Any other value, such as 0 or
                // 255, skips all special cases and reaches the size check with no layout flag set,
                // which selects the 32 KB-per-bank loop.
                if (romType >> 5 == 1)
                {
                    if (romType == 53)
                    {
                        is384kRAM = true;
                    }
                    else if (romType == 58)
                    {
                        SetText("SNES SPC7110 mapper is not supported.");
                        abortDump = true;
                    }
                    else
                    {
                        // From here romType keeps only its lowest bit, so 49 becomes 1 and 48
                        // becomes 0. It is then compared with the other raw bytes and decides
                        // between the bank-192 loop and the default loop.
                        romType &= 1;

                        // On the Mini, register 18439 is read first so its value can be written
                        // back after the SD-1 loop. The header size is replaced with 6144 KB for
                        // coProcessor 69 and 4096 KB for 67.
                        if (coProcessor == 69 || coProcessor == 67)
                        {
                            if (isMini)
                            {
                                myport.Write(readSNES_singleBank, 0, 1);
                                myport.Write("18439n");
                                myport.Write("0n");
                                savedBankRegister = myport.ReadByte();
                                romSizeKb = (coProcessor == 69) ? 6144 : 4096;
                                isSD1 = true;
                            }
                            else
                            {
                                SetText("SNES SDD-1 mapper not currently supported.");
                                abortDump = true;
                            }
                        }
                        else if (coProcessor == 243)
                        {
                            if (isMini)
                            { 
                                // The size comes from title byte 9 here. If the value is
                                // neither 50 nor 51, the header size is kept and isCX4 stays
                                // false.
                                if (titleByte9 == 50)
                                {
                                    romSizeKb = 1536;
                                    isCX4 = true;
                                }
                                else if (titleByte9 == 51)
                                {
                                    romSizeKb = 2048;
                                    isCX4 = true;
                                }
                            }
                            else
                            {
                                SetText("SNES CX4 mapper not currently supported.");
                                abortDump = true;
                            }
                        }
                        else if (romSizeExponent == romType && romType == coProcessor && romType == titleByte9)
                        {
                            SetText("Cart read error.");
                            abortDump = true;
                        }

                        // The SD-1 and CX4 cases also pass through here. isSD1 and isCX4 are
                        // tested earlier in the dump chain, so a set is48To64MBit does not change
                        // their loop.
                        if (!abortDump && romType != 0)
                        {
                            is48To64MBit = true;
                        }
                    }
                }

                if (!abortDump)
                {
                    // Accepts 32 KB through 8192 KB, that is exponents 5 to 13. The upper bound
                    // keeps the later short conversion and the int byte count in range. Manual
                    // sizes skip this check.
                    if (romSizeKb * 1024 < 32768 || romSizeKb * 1024 > 8388608)
                    {
                        SetText("Cart read error. File size is invalid. Try cleaning the game's connector. If the issue persists, try a manual dump or email TalreLia support.");
                        AppendText(Environment.NewLine);
                        AppendText("Cart size shows: " + romSizeKb + "KB.");
                        abortDump = true;
                    }
                }
            }

            if (!abortDump)
            {
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();
                // On the header path romSizeKb is at most 8192, so it fits a short, and 8192 KB
                // gives an intFileSize of 8388608.
                short wSize = Convert.ToInt16(romSizeKb);
                int intFileSize = wSize * 1024;
                // Each read request returns one block of this many bytes. 65536 and 32768 are
                // multiples of both 512 and 2048, so every inner loop ends exactly on a bank
                // boundary.
                int bytesPerSerialRead = (isMini ? 2048 : 512);
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();
                byte[] toFile = new byte[intFileSize];
                int i2;
                int i;
                int initialBankNumber;
                
                SetText("Dumping SNES game... ");
                AppendText(Environment.NewLine);


                // Whole-megabyte sizes print as integers and others as floats. 1536 KB fails the
                // test and prints 1.5 MBytes, 2048 KB prints 2 MBytes, and 512 KB prints 512
                // KBytes.
                if (((intFileSize / 1024) % 1024) == 0)
                {
                    AppendText("ROM size: " + (intFileSize < 1048576 ? (intFileSize / 1024) : (intFileSize / 1024 / 1024)));
                }
                else
                {
                    AppendText("ROM size: " + (intFileSize < 1048576 ? (intFileSize / 1024F) : (intFileSize / 1024F / 1024F)));
                }
                AppendText(intFileSize < 1048576 ? "KBytes..." : "MBytes...");

                // Reads full 64 KB banks starting at bank 192 and counting up, so buffer offset i2
                // + i equals (bank - 192) * 65536 + address.
                if (is384kRAM)
                {
                    progressBar1.BeginInvoke((Action) (() => progressBar1.Maximum = intFileSize));
                    progressBar1.BeginInvoke((Action) (() => progressBar1.Value = 0));
                    initialBankNumber = 192;
                    i2 = 0;
                    while (i2 < intFileSize)
                    {
                        i = 0;
                        while (i < 65536)
                        {
                            myport.Write(readSNESBanks, 0, 1);
                            myport.Write(i + "n");
                            myport.Write(initialBankNumber + "n");
                            // The progress bar is updated on the UI thread asynchronously. The
                            // lambda takes a copy of this block's offset, because the loop
                            // variables move on (past the maximum after the last block).
                            int progress = i2 + i;
                            progressBar1.BeginInvoke((Action) (() =>
                                progressBar1.Value = progress)
                            );
                            // Polls every millisecond until a whole block is buffered, so the Read
                            // below can take the full block in one call.
                            do
                            {
                                Thread.Sleep(1);
                            } while (myport.BytesToRead < bytesPerSerialRead);
                            // Stores the block at its bank-relative offset. For bank 193, address
                            // 2048 lands at 65536 + 2048 = 67584.
                            myport.Read(toFile, i + i2, bytesPerSerialRead);
                            if (isMini) // Clear the serial flag.
                            {
                                SerialWriteByte(1);
                            }

                            i += bytesPerSerialRead;
                        }
                        initialBankNumber += 1;
                        i2 += 65536;
                    }
                }
                else if (isSD1)
                {
                    // SD-1 layout: for each megabyte k, register 18439 is set to k, then banks 240
                    // to 255 are read as full 64 KB banks. Sixteen banks make 1 MB per pass, and
                    // inc carries the buffer offset across passes, so 6144 KB takes six passes.
                    progressBar1.BeginInvoke((Action)(() => progressBar1.Maximum = intFileSize));
                    progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 0));
                    i2 = 0;
                    int inc = 0;
                    for (int k = 0; k < romSizeKb / 1024; k++)
                    {
                        myport.Write(writeSNES_singleBank, 0, 1);
                        myport.Write("18439n");
                        myport.Write(k + "n");
                        for (int j = 240; j < 256; j++)
                        {
                            i2 = 0;
                            while (i2 < 65536)
                            {
                                myport.Write(readSNESBanks, 0, 1);
                                myport.Write(i2 + "n");
                                myport.Write(j + "n");

                                int progress = i2 + inc;
                                progressBar1.BeginInvoke((Action)(() => progressBar1.Value = progress));
                                do
                                {
                                    Thread.Sleep(1);
                                } while (myport.BytesToRead < bytesPerSerialRead);
                                // In pass k = 1, bank 241, address 512, inc has reached 1048576 +
                                // 65536, so the block lands at 1114624.
                                myport.Read(toFile, i2 + inc, bytesPerSerialRead);
                                if (isMini) // Clear the serial flag.
                                {
                                    SerialWriteByte(1);
                                }

                                i2 += bytesPerSerialRead;
                            }
                            inc += 65536;
                        }
                    }
                    // Writes back the register value read during header detection, after all
                    // passes are done.
                    myport.Write(writeSNES_singleBank, 0, 1);
                    myport.Write("18439n");
                    myport.Write(savedBankRegister + "n");
                }
                else if (isCX4)
                {
                    // The value written at 32594 is chosen from title byte 9 before the dump,
                    // and the opposite value is written afterwards.
                    myport.Write(writeSNES_singleBank, 0, 1);
                    myport.Write("32594n");
                    if (titleByte9 == 50)
                    {
                        myport.Write("0n");
                    }
                    else
                    {
                        myport.Write("1n");
                    }

                    progressBar1.BeginInvoke((Action)(() => progressBar1.Maximum = intFileSize));
                    progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 0));
                    // Bank numbering starts at 0 for sizes up to 2560 KB and at 128 above that.
                    int inc = (romSizeKb > 2560) ? 128 : 0;
                    
                    // Only the upper 32 KB of each bank is read, and the halves are packed back to
                    // back, so 2048 KB covers 64 banks.
                    i2 = 0;
                    while (i2 < intFileSize)
                    {
                        i = 32768;
                        while (i < 65536)
                        {
                            myport.Write(readSNESBanks, 0, 1);
                            myport.Write(i + "n");
                            myport.Write(inc + "n");
                            int progress = i2 + i - 32768;
                            progressBar1.BeginInvoke((Action)(() => progressBar1.Value = progress));
                            do
                            {
                                Thread.Sleep(1);
                            } while (myport.BytesToRead < bytesPerSerialRead);
                            myport.Read(toFile, (i - 32768) + i2, bytesPerSerialRead);
                            if (isMini) // Clear the serial flag.
                            {
                                SerialWriteByte(1);
                            }

                            i += bytesPerSerialRead;
                        }
                        inc += 1;
                        i2 += 32768;
                    }

                    myport.Write(writeSNES_singleBank, 0, 1);
                    myport.Write("32594n");
                    if (titleByte9 == 50)
                    {
                        myport.Write("1n");
                    }
                    else
                    {
                        myport.Write("0n");
                    }
                }
                else if (is32To48MBit)
                {
                    // Unlike the other loops, this one resends setupSNES and waits before reading.
                    // It then reads full 64 KB banks from bank 0, so 12288 KB covers banks 0 to
                    // 191.
                    myport.Write(setupSNES, 0, 1);
                    Thread.Sleep(1000);
                    progressBar1.BeginInvoke((Action)(() => progressBar1.Maximum = intFileSize));
                    progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 0));
                    i2 = 0;
                    initialBankNumber = 0;
                    while (i2 < intFileSize)
                    {
                        i = 0;
                        while (i < 65536)
                        {
                            myport.Write(readSNESBanks, 0, 1);
                            myport.Write(i + "n");
                            myport.Write(initialBankNumber + "n");
                            int progress = i2 + i;
                            progressBar1.BeginInvoke((Action)(() => progressBar1.Value = progress));
                            do
                            {
                                Thread.Sleep(1);
                            } while (myport.BytesToRead < bytesPerSerialRead);
                            myport.Read(toFile, i + i2, bytesPerSerialRead);
                            if (isMini) // Clear the serial flag.
                            {
                                SerialWriteByte(1);
                            }

                            i += bytesPerSerialRead;
                        }
                        initialBankNumber += 1;
                        i2 += 65536;
                    }
                }
                else if (is48To64MBit)
                {
                    // Uses the same bank-192 layout as the is384kRAM loop. On the Mini, each block
                    // is acknowledged by writing the text k rather than through SerialWriteByte.
                    progressBar1.BeginInvoke((Action) (() => progressBar1.Maximum = intFileSize));
                    progressBar1.BeginInvoke((Action) (() => progressBar1.Value = 0));
                    initialBankNumber = 192;
                    i2 = 0;
                    while (i2 < intFileSize)
                    {
                        i = 0;
                        while (i < 65536)
                        {
                            myport.Write(readSNESBanks, 0, 1);
                            myport.Write(i + "n");
                            myport.Write(initialBankNumber + "n");
                            int progress = i2 + i;
                            progressBar1.BeginInvoke((Action) (() =>
                                progressBar1.Value = progress)
                            );
                            do
                            {
                                Thread.Sleep(1);
                            } while (myport.BytesToRead < bytesPerSerialRead);
                            myport.Read(toFile, i + i2, bytesPerSerialRead);
                            if (isMini) // Clear the serial flag.
                            {
                                myport.Write("k");
                            }

                            i += bytesPerSerialRead;
                        }
                        initialBankNumber += 1;
                        i2 += 65536;
                    }
                }
                else
                {
                    // Default layout for all remaining cases, including manual input other than H.
                    // It reads the upper 32 KB of each bank from bank 0, so 1024 KB covers banks 0
                    // to 31.
                    progressBar1.BeginInvoke((Action) (() => progressBar1.Maximum = intFileSize));
                    progressBar1.BeginInvoke((Action) (() => progressBar1.Value = 0));
                    initialBankNumber = 0;
                    i2 = 0;
                    while (i2 < intFileSize)
                    {
                        i = 32768;
                        while (i < 65536)
                        {
                            myport.Write(readSNESBanks, 0, 1);
                            myport.Write(i + "n");
                            myport.Write(initialBankNumber + "n");
                            int progress = (i2 + i) - 32768;
                            progressBar1.BeginInvoke((Action) (() =>
                                progressBar1.Value = progress)
                            );
                            do
                            {
                                Thread.Sleep(1);
                            } while (myport.BytesToRead < bytesPerSerialRead);
                            // Bank 2, address 33280 lands at 2 * 32768 + 512 = 66048.
                            myport.Read(toFile, (i - 32768) + i2, bytesPerSerialRead);
                            if (isMini) // Clear the serial flag.
                            {
                                SerialWriteByte(1);
                            }

                            i += bytesPerSerialRead;
                        }
                        initialBankNumber += 1;
                        i2 += 32768;
                    }
                }

                // Append mode adds the dump after any existing content, so the size check below
                // only passes when filePath was empty or absent beforehand.
                FileStream fileStream =
                        new FileStream(filePath, FileMode.Append, FileAccess.Write);
                fileStream.Write(toFile, 0, toFile.Length);
                fileStream.Flush();
                fileStream.Close();

                // Verify and finish
                AppendText("done!");
                Thread.Sleep(3000);

                // A mismatch reports failure but leaves the written file in place. Both outcomes
                // run the same Mini cleanup and close the port.
                if (new FileInfo(filePath).Length != intFileSize)
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump failed! File is the wrong size." );
                    stopwatch.Stop();
                    TimeSpan ts = stopwatch.Elapsed;
                    // Shows minutes, seconds and hundredths, so 65.437 seconds prints as 01:05.43.
                    // Whole hours are not shown.
                    string elapsedTime =
                        $"{ts.Minutes:00}:{ts.Seconds:00}.{ts.Milliseconds / 10:00}";
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);

                    if (isMini)
                    {
                        SendUSBCommand(stopClocks);
                        myport.Write(setupSNES, 0, 1);
                    }

                    myport.Close();
                }
                else
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump of '" + fileName + "' completed successfully!");

                    stopwatch.Stop();
                    TimeSpan ts = stopwatch.Elapsed;
                    string elapsedTime = $"{ts.Minutes:00}:{ts.Seconds:00}.{ts.Milliseconds / 10:00}";
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);

                    if (isMini)
                    {
                        SendUSBCommand(stopClocks);
                        myport.Write(setupSNES, 0, 1);
                    }

                    myport.Close();
                }

                if (!dontPlaySound.Checked)
                {
                    playSimpleSound();
                }
            }
            else
            {
                if (isMini)
                {
                    SendUSBCommand(stopClocks);
                    myport.Write(setupSNES, 0, 1);
                }

                myport.Close();
            }

            // Reset on every path, including aborts and failed size checks.
            isSNES = false;
            busy = false;
        }

        /// <summary>
        /// Sends snesgame into the cartridge save memory. Header bytes set the save size and pick
        /// one of four start addresses, and the data length must equal that size exactly. The bytes
        /// then go out in 512-byte chunks after a start and an end address.
        /// </summary>
        private void write_SNES_SRAM(bool enable)
        {
            // Set by an unsupported mapper, a failed read or a size mismatch. When set, only the
            // cleanup runs.
            bool emptySRAM = false;
            double sramSizeKb = 0;

            if (isMini)
            {
                SendUSBCommand(startClocks);
            }

            myport.Write(setupSNES, 0, 1);
            Thread.Sleep(1000);

            bool has256kb = false;
            bool is48Mbit = false;
            bool hasSRAM = false;
            int mapMode = 0;
            int coProcessor = 0;
            int titleFirstByte = 0;
            int expansionRamExponent = 0;
            int titleByte9 = 0;
            int sramSizeExponent = 0;

            // Reset cartridge to reenter boot loop.
            myport.Write(resetHigh_SNES, 0, 1);

            myport.Write(isMini ? readSNES_singleBank : readSNESBanks, 0, 1);
            myport.Write("65496n");
            myport.Write("0n");
            sramSizeExponent = myport.ReadByte();
            // The byte read at 65496 sets the expected save size in KB as a power of two. For
            // example, 3 gives 8 KB. Some coProcessor values replace this with the byte read at 65469.
            sramSizeKb = Math.Pow(2.0, sramSizeExponent);
            myport.DiscardInBuffer();

            // Determine what ROM is currently inserted cart.
            myport.Write(isMini ? readSNES_singleBank : readSNESBanks, 0, 1);
            myport.Write("65493n");
            myport.Write("0n");
            mapMode = myport.ReadByte();
            myport.DiscardInBuffer();

            myport.Write(isMini ? readSNES_singleBank : readSNESBanks, 0, 1);
            myport.Write("65494n");
            myport.Write("0n");
            coProcessor = myport.ReadByte();
            myport.DiscardInBuffer();

            myport.Write(isMini ? readSNES_singleBank : readSNESBanks, 0, 1);
            myport.Write("65481n");
            myport.Write("0n");
            titleByte9 = myport.ReadByte();
            myport.DiscardInBuffer();

            // titleFirstByte and expansionRamExponent are used only by the mapMode and coProcessor
            // tests below.
            myport.Write(isMini ? readSNES_singleBank : readSNESBanks, 0, 1);
            myport.Write("65472n");
            myport.Write("0n");
            titleFirstByte = myport.ReadByte();
            myport.DiscardInBuffer();

            myport.Write(isMini ? readSNES_singleBank : readSNESBanks, 0, 1);
            myport.Write("65469n");
            myport.Write("0n");
            expansionRamExponent = myport.ReadByte();
            myport.DiscardInBuffer();

            // Only mapMode values 32 to 63 are examined. Any other value keeps the header save
            // size and selects the default address.
            if (mapMode >> 5 == 1)
            {
                // For these four coProcessor values the save size comes from the byte at 65469
                // instead, so 5 gives 32 KB.
                if (coProcessor == 19 || coProcessor == 20 || coProcessor == 21 || coProcessor == 26)
                {
                    sramSizeKb = Math.Pow(2.0, expansionRamExponent);
                }
                else if (mapMode == 50)
                {
                    // Without both titleFirstByte 83 and coProcessor 69, mapMode 50 sets no flag
                    // and falls through to the default address.
                    if (titleFirstByte == 83 & coProcessor == 69)
                    {
                        is48Mbit = true;
                    }
                }
                else if (mapMode == 53)
                {
                    has256kb = true;
                }
                else if (mapMode == 58)
                {
                    SetText("SNES SPC7110 mapper is not yet supported.");
                    emptySRAM = true;
                }
                else
                {
                    // Only the lowest bit remains, so the error test compares the other raw bytes
                    // with 0 or 1, and a nonzero bit selects the hasSRAM address.
                    mapMode &= 1;

                    if (coProcessor == 243)
                    {
                        SetText("SNES CX4 games do not use SRAM.");
                        emptySRAM = true;
                    }
                    else if (sramSizeExponent == mapMode & mapMode == coProcessor & mapMode == titleByte9)
                    {
                        SetText("Cart read error, or SA-1 not yet supported.");
                        emptySRAM = true;
                    }

                    if (!emptySRAM && mapMode != 0)
                    {
                        hasSRAM = true;
                    }
                }
            }

            if (!emptySRAM)
            {
                // Requires exact equality, so an 8 KB header size needs snesgame to be 8192 bytes.
                // Because the size is a power of two in KB, a matching length is always a multiple
                // of 512, and every chunk below is full.
                if (sramSizeKb * 1024 < snesgame.Length || sramSizeKb * 1024 > snesgame.Length)
                {
                    SetText("SRAM size mismatch. Make sure the save file you're writing is for the game you have inserted. If the issue persists, contact TalreLia support.");
                    AppendText(Environment.NewLine);
                    AppendText("The game is expecting a save file that is " + sramSizeKb + "KB in size.");
                    emptySRAM = true;
                }
            }

            if (!emptySRAM)
            {
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();

                myport.Write(resetHigh_SNES, 0, 1);

                SetText("Writing SRAM file...");
                Thread.Sleep(1000);
                myport.DiscardOutBuffer();
                myport.DiscardInBuffer();

                // Each branch sends writeBytesSRAM_SNES, then the start address, then start plus
                // length as text. An 8 KB save in the default branch sends 7340032 and 7348224.
                // Only the default branch omits romselHigh_SNES.
                if (has256kb)
                    {
                    myport.Write(romselHigh_SNES, 0, 1);
                    progressBar1.BeginInvoke((Action) (() => progressBar1.Maximum = snesgame.Length));
                    myport.Write(writeBytesSRAM_SNES, 0, 1);
                    myport.Write("11558912n");
                    myport.Write(snesgame.Length + 11558912 + "n");
                    for (int offset = 0; offset < snesgame.Length; offset += 512)
                    {
                        myport.Write(snesgame, offset, 512);
                        progressBar1.BeginInvoke((Action) (() => progressBar1.Value = offset));
                        // On the Mini, one character is read after each chunk before the next
                        // chunk is sent, which paces the transfer.
                        if (isMini) myport.ReadChar();
                    }
                }
                else if (is48Mbit)
                {
                    myport.Write(romselHigh_SNES, 0, 1);
                    progressBar1.BeginInvoke((Action)(() => progressBar1.Maximum = snesgame.Length));
                    myport.Write(writeBytesSRAM_SNES, 0, 1);
                    myport.Write("3170304n");
                    myport.Write(snesgame.Length + 3170304 + "n");
                    for (int offset = 0; offset < snesgame.Length; offset += 512)
                    {
                        myport.Write(snesgame, offset, 512);
                        progressBar1.BeginInvoke((Action)(() => progressBar1.Value = offset));
                        if (isMini) myport.ReadChar();
                    }
                }
                else if (hasSRAM)
                {
                    myport.Write(romselHigh_SNES, 0, 1);
                    progressBar1.BeginInvoke((Action) (() => progressBar1.Maximum = snesgame.Length));
                    myport.Write(writeBytesSRAM_SNES, 0, 1);
                    myport.Write("3170304n");
                    myport.Write(snesgame.Length + 3170304 + "n");

                    for (int offset = 0; offset < snesgame.Length; offset += 512)
                    {
                        myport.Write(snesgame, offset, 512);
                        progressBar1.BeginInvoke((Action) (() => progressBar1.Value = offset));
                        if (isMini) myport.ReadChar();
                    }
                }
                else
                {
                    progressBar1.BeginInvoke((Action) (() => progressBar1.Maximum = snesgame.Length));
                    myport.Write(writeBytesSRAM_SNES, 0, 1);
                    myport.Write("7340032n");
                    myport.Write(snesgame.Length + 7340032 + "n");
                    for (int offset = 0; offset < snesgame.Length; offset += 512)
                    {
                        myport.Write(snesgame, offset, 512);
                        progressBar1.BeginInvoke((Action) (() => progressBar1.Value = offset));
                        if (isMini) myport.ReadChar();
                    }
                }

                AppendText("OK!");

                if (isMini)
                {
                    SendUSBCommand(stopClocks);
                    myport.Write(setupSNES, 0, 1);
                }

                AppendText(Environment.NewLine);
                AppendText("Finished writing '" + fileName + "'");
                stopwatch.Stop();
                TimeSpan ts = stopwatch.Elapsed;
                string elapsedTime = $"{ts.Minutes:00}:{ts.Seconds:00}.{ts.Milliseconds / 10:00}";
                AppendText(Environment.NewLine);
                AppendText("Elapsed Time: " + elapsedTime);

                myport.DiscardOutBuffer();
                myport.DiscardInBuffer();
                // On this path the base stream is disposed before Close, while the error path
                // closes the port directly.
                myport.BaseStream.Dispose();
                myport.Close();

                if (!dontPlaySound.Checked)
                {
                    playSimpleSound();
                }
            }
            else
            {
                if (isMini)
                {
                    SendUSBCommand(stopClocks);
                    myport.Write(setupSNES, 0, 1);
                }

                myport.Close();
            }

            // Reset on both the success and the error path.
            isSNES = false;
            busy = false;
        }
    }
}
