/*
 * Writes iNES game images to a rewritable NES Blaster cart, and dumps BNROM, mapper 206 and MMC5
 * carts to iNES files, all over the serial port myport. Each exchange writes a one-byte command
 * array first, then its numeric arguments as decimal text, each ended by 'n'. For dumps, the host
 * polls BytesToRead until a whole block has arrived, then reads it. On the Mini board, blocks are
 * 2048 bytes instead of 512, and each block is followed by a handshake. Dumps keep the data in
 * memory, append a 16-byte header and the data to filePath, then judge success by the file length;
 * every method ends by clearing busy and isNES.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using System.Net.Http;
using System.Management;


namespace RetroBlaster2._0._1
{
    public partial class RetroBlaster : Form
    {
        /// <summary>
        /// Writes the iNES image in nesgame to the Blaster in stages: it checks the mapper number
        /// from the header, reads the flash ID, erases the chip, sends PRG (and CHR when the header
        /// has any) padded by repetition, then sends a final mapper value derived from header byte
        /// 6. Each stage runs only if every earlier one passed, which invalidFile tracks. The port
        /// is closed at the end whatever happened. The enable argument is not read.
        /// </summary>
        private void NES_discretePro_write(bool enable)
        {
            // The 30-second timeouts cover the erase step below, where the reply byte arrives only
            // after the whole chip is erased. Any read or write that exceeds them raises
            // TimeoutException, which the ID read and the erase and write blocks catch.
            myport.ReadTimeout = 30000;
            myport.WriteTimeout = 30000;

            if (isMini)
            {
                // On the Mini, enableUART1 goes out before any other command in this method.
                myport.Write(enableUART1, 0, 1);
            }

            bool invalidFile = false;
            // Bytes per serial write; both 2048 and 512 divide the 512 KB and 128 KB padded
            // buffers below exactly.
            int chunkSize = isMini ? 2048 : 512; //Buffer data while writing

            byte flags6 = nesgame[6];
            byte flags7 = nesgame[7];
            // Bit 0 of byte 6 is the iNES mirroring bit; it is used only for mappers 34 and 66
            // when choosing outVal.
            int mirrorFlag = nesgame[6] & 0x1;
            // In the iNES header the mapper number's low nibble is the top of byte 6 and its high
            // nibble the top of byte 7. Example: flags6 0xE1 and flags7 0x10 give 0x10 | 0x0E =
            // 30.
            int mapperID = ((flags7 & 0xF0) | ((flags6 & 0xF0) >> 4));
            byte outVal = 0x0;

            // Only mappers 0, 2, 3, 7, 11, 30, 34 and 66 pass; any other number sets invalidFile,
            // so only the cleanup at the end runs.
            switch (mapperID)
            {
                case 0:
                    break;
                case 2:
                    break;
                case 3:
                    break;
                case 7:
                    break;
                case 11:
                    break;
                case 30:
                    break;
                case 34:
                    break;
                case 66:
                    break;
                default:
                    SetText("This mapper (mapper " + mapperID + ") isn't supported on this NES Blaster.");
                    invalidFile = true;
                    break;
            }

            if (!invalidFile)
            {
                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();

                // updateMapper with 0xFF is sent before the ID query, and one-second pauses
                // surround the query before its single reply byte is read.
                updateMapper(0xFF, 5);
                Thread.Sleep(1000);

                // Stale bytes are dropped so that ReadByte returns the reply to idPRG_NROM and not
                // leftovers.
                myport.DiscardOutBuffer();
                myport.DiscardInBuffer();
                myport.Write(idPRG_NROM, 0, 1);

                Thread.Sleep(1000);

                int flashID = 0;
                try
                {
                    flashID = myport.ReadByte();
                }
                catch (TimeoutException)
                {
                    // No answer within the read timeout leaves 0, which no Blaster answers.
                }
                // The ID is compared as uppercase hex text without leading zeros, so 0xB6 becomes
                // "B6"; any value outside the six accepted strings stops the write.
                String flashValue = flashID.ToString("X");
                if (flashValue != "B6" && flashValue != "B5" && flashValue != "B7" && flashValue != "D7" && flashValue != "20" && flashValue != "A4")
                {
                    SetText("NES Blaster not recognized. Normal game carts cannot be rewritten!");
                    AppendText(Environment.NewLine);
                    AppendText("Flash ID: " + flashValue);
                    AppendText(Environment.NewLine);
                    AppendText("Contact TalreLia support if issue persists.");
                    invalidFile = true;
                }

                if (!invalidFile)
                {
                    try
                    {
                        AppendText("Erasing Blaster...");
                        // On the Mini, setupNES is followed by the byte 75 and the argument "0n".
                        // The single reply character is read only to consume it before the erase
                        // command.
                        myport.Write(setupNES, 0, 1);
                        if (isMini)
                        {
                            SerialWriteByte(75);
                            myport.Write("0n");
                            myport.ReadChar();
                        }

                        myport.Write(erasePRGCHR_NROM, 0, 1);

                        // The erase reply must be exactly 0x1; any other character counts as a
                        // failed erase.
                        if (myport.ReadChar() == 0x1)
                        {
                            AppendText("OK!");
                        }
                        else
                        {
                            AppendText("Failed!");
                            invalidFile = true;
                        }
                    }
                    catch (TimeoutException)
                    {
                        SetText("Erase timed out!");
                        AppendText(Environment.NewLine);
                        AppendText("Contact TalreLia support if error persists.");
                        AppendText(Environment.NewLine);
                        AppendText(Environment.NewLine);
                        AppendText("Please reboot your RetroBlaster (unplug USB, plug back in again).");

                        invalidFile = true;
                    }

                    if (!invalidFile)
                    {
                        // Clears whatever the erase exchange left in both buffers before data goes
                        // out.
                        myport.DiscardOutBuffer();
                        myport.DiscardInBuffer();

                        AppendText(Environment.NewLine);
                        AppendText("Writing Blaster...");

                        // Header byte 5 counts CHR ROM in 8 KB units; zero means the image carries
                        // PRG only.
                        if (nesgame[5] == 0) //Check if writing CHR-RAM only
                        {
                            updateMapper(0xFC, 5);
                            // Header byte 4 counts 16 KB PRG units, so 2 gives prgLength 0x8000. A
                            // count of 0 makes the loop bound below divide by zero.
                            int prgLength = Convert.ToInt16(nesgame[4]) * 0x4000;

                            // The PRG is repeated to fill a fixed 512 KB buffer. Example: a 32 KB
                            // PRG is copied 16 times, at 0, 0x8000, 0x10000 and so on. If the size
                            // doesn't divide 512 KB, the tail stays zero, and a PRG above 512 KB
                            // is not copied at all.
                            byte[] tooSmallPrg = new byte[0x80000];

                            for (int c = 0; c < (tooSmallPrg.Length / prgLength); c++)
                            {
                                Array.ConstrainedCopy(nesgame, 0x10, tooSmallPrg, c * prgLength, prgLength);
                            }

                            myport.Write(writeDiscretePro_PRG, 0, 1);
                            // The count of 32 KB units, 0x80000 / 0x8000 = 16, goes out as the
                            // text "16n" right after the command byte.
                            myport.Write(string.Concat((tooSmallPrg.Length / 0x8000), "n"));

                            // Maximum equals the padded buffer length, so the bar measures bytes
                            // sent, not bytes in the file.
                            progressBar1.BeginInvoke(new System.Action(() => progressBar1.Maximum = tooSmallPrg.Length));

                            try
                            {
                                // Each chunk goes out in one Write. On the Mini, the loop then
                                // blocks on one reply character, so the next chunk waits for the
                                // board's answer; a missing answer ends in TimeoutException.
                                for (int d = 0; d < tooSmallPrg.Length; d += chunkSize)
                                {
                                    myport.Write(tooSmallPrg, d, chunkSize);
                                    // The update is only queued on the UI thread; the lambda reads
                                    // d when it runs, not when it is queued.
                                    progressBar1.BeginInvoke(new System.Action(() => progressBar1.Value = d));

                                    if (isMini)
                                    {
                                        myport.ReadChar();
                                    }
                                }
                            }
                            catch (TimeoutException)
                            {
                                SetText("Write timed out!");
                                AppendText(Environment.NewLine);
                                AppendText("Reboot your RetroBlaster and try again. Contact TalreLia support if error persists.");
                                AppendText(Environment.NewLine);
                                AppendText(Environment.NewLine);
                                AppendText("To reboot your RetroBlaster, unplug USB then plug it back in again.");

                                invalidFile = true;
                            }
                        }
                        else //Write PRG and CHR data. Prep variables first
                        {
                            // Same mapper setting as the CHR-RAM branch, sent before the PRG
                            // command.
                            updateMapper(0xFC, 5);
                            // Same sizing as the CHR-RAM branch, but both PRG and CHR are padded
                            // to 128 KB here. CHR starts right after PRG in the file, at prgLength +
                            // 0x10.
                            int prgLength = Convert.ToInt16(nesgame[4]) * 0x4000;
                            int chrLength = Convert.ToInt16(nesgame[5]) * 0x2000;

                            // Both buffers are 128 KB, so a 32 KB PRG repeats 4 times and an 8 KB
                            // CHR repeats 16 times.
                            byte[] tooSmallPrg = new byte[0x20000];
                            byte[] tooSmallCHR = new byte[0x20000];

                            for (int a = 0; a < (tooSmallPrg.Length / prgLength); a++)
                            {
                                Array.ConstrainedCopy(nesgame, 0x10, tooSmallPrg, a * prgLength, prgLength);
                            }
                            // This branch only runs with a nonzero CHR count, so chrLength here is
                            // at least 0x2000.
                            for (int b = 0; b < (tooSmallCHR.Length / chrLength); b++)
                            {
                                Array.ConstrainedCopy(nesgame, prgLength + 0x10, tooSmallCHR, b * chrLength, chrLength);
                            }

                            myport.Write(writeDiscretePro_PRG, 0, 1);
                            // 0x20000 / 0x8000 = 4, sent as "4n".
                            myport.Write(string.Concat((tooSmallPrg.Length / 0x8000), "n"));

                            // Maximum spans both buffers, 256 KB, and the CHR loop continues the
                            // bar from where the PRG loop stopped.
                            progressBar1.BeginInvoke(new System.Action(() => progressBar1.Maximum = tooSmallPrg.Length + tooSmallCHR.Length));

                            try
                            {
                                for (int c = 0; c < tooSmallPrg.Length; c += chunkSize)
                                {
                                    myport.Write(tooSmallPrg, c, chunkSize);
                                    progressBar1.BeginInvoke(new System.Action(() => progressBar1.Value = c));

                                    if (isMini)
                                    {
                                        myport.ReadChar();
                                    }
                                }
                                // After the last PRG chunk comes a short pause and a buffer clear,
                                // then updateMapper with 0xFD, then the CHR command. This keeps
                                // PRG and CHR traffic apart.
                                System.Threading.Thread.Sleep(100);
                                myport.DiscardOutBuffer();
                                myport.DiscardInBuffer();

                                updateMapper(0xFD, 5);

                                myport.Write(writeDiscretePro_CHR, 0, 1);
                                // 0x20000 / 0x2000 = 16 CHR units, sent as "16n".
                                myport.Write(string.Concat((tooSmallCHR.Length / 0x2000), "n"));

                                for (int d = 0; d < tooSmallCHR.Length; d += chunkSize)
                                {
                                    myport.Write(tooSmallCHR, d, chunkSize);
                                    progressBar1.BeginInvoke(new System.Action(() => progressBar1.Value = (tooSmallPrg.Length + d)));

                                    if (isMini)
                                    {
                                        myport.ReadChar();
                                    }
                                }
                            }
                            catch (TimeoutException)
                            {
                                SetText("Write timed out!");
                                AppendText(Environment.NewLine);
                                AppendText("Reboot your RetroBlaster and try again. Contact TalreLia support if error persists.");
                                AppendText(Environment.NewLine);
                                AppendText(Environment.NewLine);
                                AppendText("To reboot your RetroBlaster, unplug USB then plug it back in again.");

                                invalidFile = true;
                            }
                        }

                        // Reached only when ID, erase and data transfer all succeeded, so the
                        // closing mapper value is sent only then.
                        if (!invalidFile)
                        {
                            AppendText("OK!");
                            System.Threading.Thread.Sleep(100);
                            myport.DiscardOutBuffer();
                            myport.DiscardInBuffer();

                            // Mappers 0, 2, 3, 7 and 11 send header byte 6 unchanged. Mapper 30
                            // turns 0xE3 and 0xE1 into 0x21, turns 0xE2 and 0xE0 into 0x20, and
                            // keeps any other value. Mappers 34 and 66 build the value from the
                            // mirroring bit alone.
                            switch (mapperID)
                            {
                                case 0:
                                    outVal = flags6;
                                    break;
                                case 2:
                                    outVal = flags6;
                                    break;
                                case 3:
                                    outVal = flags6;
                                    break;
                                case 7:
                                    outVal = flags6;
                                    break;
                                case 11:
                                    outVal = flags6;
                                    break;
                                case 30:
                                    if (flags6 == 0xE3 || flags6 == 0xE1)
                                    {
                                        outVal = 0x21;
                                    }
                                    else if (flags6 == 0xE2 || flags6 == 0xE0)
                                    {
                                        outVal = 0x20;
                                    }
                                    else
                                    {
                                        outVal = flags6;
                                    }
                                    break;
                                case 34:
                                    if (mirrorFlag == 1)
                                    {
                                        outVal = 0xE1;
                                    }
                                    else
                                    {
                                        outVal = 0xE0;
                                    }
                                    break;
                                case 66:
                                    if (mirrorFlag == 1)
                                    {
                                        outVal = 0xD1;
                                    }
                                    else
                                    {
                                        outVal = 0xD0;
                                    }
                                    break;
                            }

                            // The chosen value goes out as the last updateMapper call; the second
                            // argument is 5, as in every call here.
                            updateMapper(outVal, 5);
                            System.Threading.Thread.Sleep(100);
                            myport.DiscardOutBuffer();
                            myport.DiscardInBuffer();

                            stopWatch.Stop();
                            AppendText(Environment.NewLine);
                            AppendText("Finished writing '" + fileName + "'");
                            TimeSpan ts = stopWatch.Elapsed;
                            // The format uses arguments 1 to 3 only, so hours are passed but not
                            // printed: 1 min 5.37 s shows as "01:05.37".
                            string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}",
                                ts.Hours, ts.Minutes, ts.Seconds,
                                ts.Milliseconds / 10);
                            AppendText(Environment.NewLine);
                            AppendText("Elapsed Time: " + elapsedTime);

                            if (!dontPlaySound.Checked)
                            {
                                playSimpleSound();
                            }
                        }
                    }
                }
            }

            // Runs on every path, including an unsupported mapper, an unknown ID and any timeout.
            busy = false;
            myport.Close();
            isNES = false;
        }

        /// <summary>
        /// Dumps a BNROM cart. Sizes and mirroring come from the database fields when gameFound is
        /// set, or from input boxes otherwise. A 16-byte iNES header is appended to filePath, then
        /// PRG is read bank by bank, 32 KB at a time, into memory and appended after it. The dump
        /// is judged by the final file length.
        /// </summary>
        private void NES_BNROM_dump(bool enable)
        {
            bool invalidData = false;

            int[] bankcheck = new int[8];
            String prgfileSize = "0";
            String mirroringType = "0";
            int chunkSize = isMini ? 2048 : 512; //Buffer data while writing

            // Without a database match the user supplies the values. A blank answer, or a PRG size
            // that isn't a 16-bit integer, stops the dump before any serial traffic. The mirroring
            // answer is checked only for being non-empty.
            if (!gameFound)
            {
                prgfileSize = Microsoft.VisualBasic.Interaction.InputBox("Please enter the PRG file size, in KBytes.", "PRG File Size", "", -1, -1);
                mirroringType = Microsoft.VisualBasic.Interaction.InputBox("Please enter the mirroring type. Enter V for Vertical, or H for Horizontal mirroring.", "Mirroring type", "", -1, -1);

                if (string.IsNullOrEmpty(prgfileSize) || string.IsNullOrEmpty(mirroringType) || !short.TryParse(prgfileSize, out short _))
                {
                    invalidData = true;
                    myport.Close();
                    MessageBox.Show("Input boxes cannot be left blank.");
                }
            }

            if (!invalidData)
            {
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                // The size is in KB, checked above to be a number. Convert.ToByte throws
                // OverflowException if prgByte exceeds 255. prgByte counts 16 KB units, so 128 KB
                // gives 8.
                int prgSize = gameFound ? PRGSIZE / 1024 : Convert.ToInt16(prgfileSize);
                int prgByte = prgSize / 16;
                byte mirrorVal = 0x0;
                byte prgVal = Convert.ToByte(prgByte);

                if (!gameFound)
                {
                    // Only V or v mean vertical; any other non-empty answer counts as horizontal.
                    if (mirroringType == "V" || mirroringType == "v")
                    {
                        mirrorVal = 0x21;
                    }
                    else
                    {
                        mirrorVal = 0x20;
                    }
                }
                else
                {
                    // A MIRROR value of 1 is taken as vertical; every other value gives
                    // horizontal.
                    if (MIRROR == 1) //Vertical
                    {
                        mirrorVal = 0x21;
                    }
                    else //Horizontal
                    {
                        mirrorVal = 0x20;
                    }
                }

                // Bytes 0 to 3 are the iNES magic, "NES" followed by 0x1A. Byte 5 is 0, meaning no
                // CHR ROM. Byte 6 (0x21 or 0x20) together with byte 7 (0x20) encodes mapper 34,
                // with bit 0 of byte 6 set for vertical mirroring.
                byte[] nesHeader = new byte[] { 0x4E, 0x45, 0x53, 0x1A, prgVal, 0x00, mirrorVal, 0x20, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }; //Create NES header

                // Append mode writes after any bytes already in the file, while the length check
                // at the end counts the whole file, so it expects exactly header plus PRG.
                FileStream fs = new FileStream(this.filePath, FileMode.Append, FileAccess.Write);
                fs.Write(nesHeader, 0, nesHeader.Length);
                fs.Flush();
                byte[] romfile = new byte[2048];

                if (isMini)
                {
                    // The loop body runs once, for bank 0. It sends dumpUxROM with the arguments
                    // bank, 0 and 32768, then reads a 2 KB sample into romfile.
                    for (int bank = 0; bank < 2048; bank += 2048) //Only 2KB of data, always on bank 0
                    {
                        myport.Write(dumpUxROM, 0, 1);
                        myport.Write(string.Concat(bank, "n"));
                        myport.Write("0n");
                        myport.Write("32768n");

                        int bytesToRead = 2048;
                        int offset = 0;

                        // Waits until all 2048 bytes are buffered before reading; this wait has no
                        // timeout.
                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < 2048);
                        myport.Read(romfile, offset, bytesToRead);

                        if (isMini)
                        {
                            // On the Mini, "k" acknowledges the sample.
                            myport.Write("k");
                        }
                    }

                    // For bank numbers 0 to 7, records the offset of the first sample byte equal
                    // to that number, or -1 if there is none. The Mini bank switch below writes to
                    // 0x8000 plus that offset, so the value written matches the ROM byte at that
                    // address. Example: if the first 0x03 is at offset 0x1A, bank 3 is selected by
                    // writing 3 to 0x801A (32794); with -1 the address becomes 0x7FFF. With eight
                    // entries, bank numbers up to 7 are covered.
                    for (byte i = 0; i < 8; i++) //Check bank numbers
                    {
                        bankcheck[i] = Array.IndexOf(romfile, i);
                    }
                }

                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start(); //Start stopwatch

                SetText("Dumping BNROM...");

                myport.Write(setupNES, 0, 1);
                System.Threading.Thread.Sleep(1000);

                int incoming = 0;
                int prgByteCount = prgSize * 1024;
                byte[] fullRom = new byte[prgByteCount];

                // Maximum is the PRG byte count, since BNROM dumps carry no CHR.
                progressBar1.BeginInvoke(new System.Action(() => progressBar1.Maximum = prgByteCount));
                progressBar1.BeginInvoke(new System.Action(() => progressBar1.Value = 0));

                int currentPRGBank = 0;

                // fullFile advances by one 32 KB bank per pass: 128 KB means four passes, banks 0
                // to 3.
                for (int fullFile = 0; fullFile < prgByteCount;)
                {
                    myport.Write(writeBankNES, 0, 1);
                    if (isMini)
                    {
                        // On the Mini the bank number goes to 0x8000 plus the offset found above;
                        // other boards always write it to 0x8000 (32768).
                        myport.Write(string.Concat((bankcheck[currentPRGBank] + 0x8000), "n"));
                        myport.Write(string.Concat(currentPRGBank, "n"));
                    }
                    else
                    {
                        myport.Write(string.Concat("32768n"));
                        myport.Write(string.Concat(currentPRGBank, "n"));
                    }

                    incoming = 0;

                    // Each 32 KB bank is requested chunk by chunk, with dumpCamerica and the
                    // offset within the bank. That is 16 requests of 2048 bytes on the Mini, or 64
                    // of 512 otherwise.
                    while (incoming < 0x8000)
                    {
                        myport.Write(dumpCamerica, 0, 1);
                        myport.Write(string.Concat(incoming, "n"));

                        int bytesToRead = chunkSize;
                        // The position goes as an argument: a lambda would capture fullFile and
                        // incoming, past the bar's end by the time a late update runs.
                        progressBar1.BeginInvoke(new System.Action<int>(value => progressBar1.Value = value), (fullFile + incoming));

                        // Spins in 1 ms steps until a full chunk is buffered, then reads it into
                        // fullRom at fullFile + incoming; there is no timeout.
                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < chunkSize);
                        myport.Read(fullRom, (incoming + fullFile), bytesToRead);

                        if (isMini)
                        {
                            // On the Mini, byte 1 tells the board to send the next block.
                            SerialWriteByte(1); //Ready for next block
                        }

                        incoming += chunkSize;
                    }
                    currentPRGBank++;
                    fullFile += 0x8000;
                }

                // The whole PRG is held in memory and written to the file once, after all banks
                // are read.
                fs.Write(fullRom, 0, fullRom.Length);
                fs.Flush();

                fs.Close();

                AppendText("done!");
                System.Threading.Thread.Sleep(3000);

                // The expected size is the 16-byte header plus PRG, so 128 KB gives 131088 bytes;
                // any other length reports failure.
                if (new System.IO.FileInfo(this.filePath).Length != (prgByteCount + 16))
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");
                    stopWatch.Stop();
                    TimeSpan ts = stopWatch.Elapsed;
                    string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}",
                        ts.Hours, ts.Minutes, ts.Seconds,
                        ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    myport.Close();
                }
                else
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump of '" + fileName + "' completed successfully!");
                    stopWatch.Stop();
                    TimeSpan ts = stopWatch.Elapsed;
                    string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}",
                        ts.Hours, ts.Minutes, ts.Seconds,
                        ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    myport.Close();
                }
            }

            // The sound plays after success, after a size failure, and after the blank-input
            // message alike.
            if (!dontPlaySound.Checked)
            {
                playSimpleSound();
            }

            isNES = false;
            busy = false;
        }

        /// <summary>
        /// Dumps a mapper 206 cart into an iNES file. PRG is read in 8 KB banks and CHR in 2 KB
        /// steps, each bank selected through writes to 0x8000 and 0x8001. The header, PRG and CHR
        /// are then appended to filePath in that order, and the file length is checked.
        /// </summary>
        private void NES_Mapper206_dump(bool enable)
        {
            bool invalidData = false;

            String prgfileSize = "0";
            String chrfileSize = "0";
            String mirroringType = "0";

            if (!gameFound)
            {
                prgfileSize = Microsoft.VisualBasic.Interaction.InputBox("Please enter the PRG file size, in KBytes.", "PRG File Size", "", -1, -1);
                chrfileSize = Microsoft.VisualBasic.Interaction.InputBox("Please enter the CHR file size, in KBytes.", "CHR File Size", "", -1, -1);
                mirroringType = Microsoft.VisualBasic.Interaction.InputBox("Please enter the mirroring type used. 4 for 4-screen, V for vertical, H for horizontal.", "Mirroring", "", -1, -1);

                // Both sizes must parse as 16-bit integers; the mirroring answer need only be
                // non-empty.
                if (string.IsNullOrEmpty(prgfileSize) || string.IsNullOrEmpty(chrfileSize) || string.IsNullOrEmpty(mirroringType) || !short.TryParse(prgfileSize, out short _) || !short.TryParse(chrfileSize, out short _))
                {
                    invalidData = true;
                    myport.Close();
                    MessageBox.Show("Input boxes cannot be left blank.");
                }
            }

            if (!invalidData)
            {
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();
                int chrSize = gameFound ? CHRSIZE / 1024 : Convert.ToInt16(chrfileSize);
                int prgSize = gameFound ? PRGSIZE / 1024 : Convert.ToInt16(prgfileSize);
                // PRG units are 16 KB and CHR units 8 KB, so 128 KB PRG and 64 KB CHR both give a
                // header byte of 8. Convert.ToByte throws OverflowException above 255 units.
                int prgByte = prgSize / 16;
                int chrByte = chrSize / 8;
                byte mirrorVal = 0x0;
                byte prgVal = Convert.ToByte(prgByte);
                byte chrVal = Convert.ToByte(chrByte);

                if (!gameFound)
                {
                    // "4" selects four-screen, V or v selects vertical, and anything else gives
                    // horizontal.
                    if (mirroringType == "4")
                    {
                        mirrorVal = 0x48;
                    }
                    else if (mirroringType == "V" || mirroringType == "v")
                    {
                        mirrorVal = 0x41;
                    }
                    else
                    {
                        mirrorVal = 0x40;
                    }
                }
                else
                {
                    // MIRROR is tested for 8 before 1; any other value falls through to
                    // horizontal.
                    if (MIRROR == 8) //4-screen
                    {
                        mirrorVal = 0x48;
                    }
                    else if (MIRROR == 1) //Vertical
                    {
                        mirrorVal = 0x41;
                    }
                    else //Horizontal
                    {
                        mirrorVal = 0x40;
                    }
                }

                // Byte 6 carries 0x4 in its top nibble, plus bit 0 for vertical or bit 3 for
                // four-screen; byte 7 is 0.
                byte[] nesHeader = new byte[] { 0x4E, 0x45, 0x53, 0x1A, prgVal, chrVal, mirrorVal, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }; //Create NES header

                FileStream fs = new FileStream(this.filePath, FileMode.Append, FileAccess.Write);
                fs.Write(nesHeader, 0, nesHeader.Length);
                fs.Flush();

                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start(); //Start stopwatch

                SetText("Dumping PRG...");

                // setupNES plus a one-second pause before the first PRG bank is selected.
                myport.Write(setupNES, 0, 1);
                System.Threading.Thread.Sleep(1000);
                int incoming = 0;
                int chunkSize = isMini ? 2048 : 512; //Buffer data while writing

                int prgByteCount = prgSize * 1024;
                int chrByteCount = chrSize * 1024;
                byte[] prgArray = new byte[prgByteCount];
                byte[] chrArray = new byte[chrByteCount];

                progressBar1.BeginInvoke(new System.Action(() => progressBar1.Maximum = prgByteCount + chrByteCount));
                progressBar1.BeginInvoke(new System.Action(() => progressBar1.Value = 0));

                int currentPRGBank = 0;

                for (int fullFile = 0; fullFile < prgByteCount;)
                {
                    // Each PRG pass writes 6 to 0x8000 (32768), then the bank number to 0x8001
                    // (32769), then sends setupNES again before reading. Example: the fourth pass
                    // writes 3.
                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("32768n");
                    myport.Write("6n");
                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("32769n");
                    myport.Write(string.Concat(currentPRGBank, "n"));
                    myport.Write(setupNES, 0, 1);

                    incoming = 0;

                    // An 8 KB bank takes 4 requests of 2048 bytes on the Mini, or 16 of 512
                    // otherwise.
                    while (incoming < 0x2000)
                    {
                        myport.Write(dumpCamerica, 0, 1);
                        myport.Write(string.Concat(incoming, "n"));

                        int bytesToRead = chunkSize;
                        progressBar1.BeginInvoke(new System.Action<int>(value => progressBar1.Value = value), (fullFile + incoming));

                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < chunkSize);
                        myport.Read(prgArray, (incoming + fullFile), bytesToRead);

                        if (isMini)
                        {
                            SerialWriteByte(1); //Ready for next block
                        }

                        incoming += chunkSize;
                    }
                    currentPRGBank++;
                    fullFile += 0x2000;
                }

                // PRG reaches the file before any CHR is read.
                fs.Write(prgArray, 0, prgArray.Length);
                fs.Flush();

                AppendText("done!");

                // setupNES and a one-second pause again between the PRG and CHR stages.
                myport.Write(setupNES, 0, 1);
                System.Threading.Thread.Sleep(1000);

                AppendText(Environment.NewLine);
                AppendText("Dumping CHR...");

                // The same counter is reused for CHR, now counting 2 KB steps from 0.
                currentPRGBank = 0;

                for (int fullFile = 0; fullFile < chrByteCount;)
                {
                    // Each CHR step writes 0 and then 1 to 0x8000, each followed by a value at
                    // 0x8001: twice the step number, then twice the next step number. Example:
                    // step 3 sends 6 and then 8.
                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("32768n");
                    myport.Write("0n");
                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("32769n");
                    myport.Write(string.Concat((currentPRGBank << 1), "n"));
                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("32768n");
                    myport.Write("1n");
                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("32769n");
                    myport.Write(string.Concat(((currentPRGBank + 1) << 1), "n"));

                    incoming = 0;

                    // CHR is fetched with readBankNES in fixed 512-byte pieces, whatever chunkSize
                    // is, so each 2 KB step takes four pieces. The Mini also receives the end
                    // offset, start plus 512.
                    while (incoming < 0x0800)
                    {
                        myport.Write(readBankNES, 0, 1);
                        myport.Write(string.Concat(incoming, "n"));
                        if (isMini)
                        {
                            myport.Write(string.Concat((incoming + 512), "n"));
                        }

                        int bytesToRead = 0x200;
                        // The CHR position is offset by prgByteCount, so the bar continues past
                        // the PRG part.
                        progressBar1.BeginInvoke(new System.Action<int>(value => progressBar1.Value = value), (prgByteCount + fullFile + incoming));

                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < 512);
                        myport.Read(chrArray, (incoming + fullFile), bytesToRead);

                        if (isMini)
                        {
                            SerialWriteByte(1); //Ready for next block
                        }

                        incoming += 0x200;
                    }
                    currentPRGBank++;
                    fullFile += 0x0800;
                }

                fs.Write(chrArray, 0, chrArray.Length);
                fs.Flush();

                fs.Close();
                AppendText("done!");

                System.Threading.Thread.Sleep(3000);

                // The expected length is 16 + PRG + CHR, so 128 KB and 64 KB give 196624 bytes.
                if (new System.IO.FileInfo(this.filePath).Length != (prgByteCount + chrByteCount + 16))
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");
                    stopWatch.Stop();
                    TimeSpan ts = stopWatch.Elapsed;
                    string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}",
                        ts.Hours, ts.Minutes, ts.Seconds,
                        ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    myport.Close();
                }
                else
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump of '" + fileName + "' completed successfully!");
                    stopWatch.Stop();
                    TimeSpan ts = stopWatch.Elapsed;
                    string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}",
                        ts.Hours, ts.Minutes, ts.Seconds,
                        ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    myport.Close();
                }
            }

            // As in the BNROM dump, the sound plays whatever the outcome, including after invalid
            // input.
            if (!dontPlaySound.Checked)
            {
                playSimpleSound();
            }

            isNES = false;
            busy = false;
        }


        /// <summary>
        /// Dumps an MMC5 cart. The header comes from the database fields or input boxes. PRG is
        /// read through 8 KB ROM banks selected at $5114, after $5100 is set. CHR is read in 8 KB
        /// steps through $5127, with upper bank bits in $5130. Both are appended after the header,
        /// and the file length is checked.
        /// </summary>
        private void NES_MMC5_dump(bool enable)
        {
            bool invalidData = false;

            String prgfileSize = "0";
            String chrfileSize = "0";
            // sramYesNo starts as "V", but it is only read after the input boxes replace it, so
            // the start value has no effect.
            String sramYesNo = "V";
            int chunkSize = isMini ? 2048 : 512; //Buffer data while writing

            if (!gameFound)
            {
                prgfileSize = Microsoft.VisualBasic.Interaction.InputBox("Please enter the PRG file size, in KBytes.", "PRG File Size", "", -1, -1);
                chrfileSize = Microsoft.VisualBasic.Interaction.InputBox("Please enter the CHR file size, in KBytes. Enter 0 if game uses CHR-RAM.", "CHR File Size", "", -1, -1);
                sramYesNo = Microsoft.VisualBasic.Interaction.InputBox("Does this game use SRAM for battery-backed saving? Y for Yes, N for No.", "SRAM Saving", "", -1, -1);

                // The SRAM answer need only be non-empty, and only y or Y counts as yes.
                if (string.IsNullOrEmpty(prgfileSize) || string.IsNullOrEmpty(chrfileSize) || string.IsNullOrEmpty(sramYesNo) || !short.TryParse(prgfileSize, out short _) || !short.TryParse(chrfileSize, out short _))
                {
                    invalidData = true;
                    myport.Close();
                    MessageBox.Show("Input boxes cannot be left blank.");
                }
            }

            if (!invalidData)
            {
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();
                int chrSize = gameFound ? CHRSIZE / 1024 : Convert.ToInt16(chrfileSize);
                int prgSize = gameFound ? PRGSIZE / 1024 : Convert.ToInt16(prgfileSize);
                int prgByte = prgSize / 16;
                int chrByte = chrSize / 8;
                // Byte 6 becomes 0x50 or 0x53, so the top nibble is 0x5 either way; 0x3 sets both
                // the vertical mirroring bit and the battery bit.
                byte sramVal = 0x0;
                byte prgVal = Convert.ToByte(prgByte);
                byte chrVal = Convert.ToByte(chrByte);

                if (!gameFound)
                {
                    if (sramYesNo == "y" || sramYesNo == "Y")
                    {
                        sramVal = 0x53;
                    }
                    else
                    {
                        sramVal = 0x50;
                    }
                }
                else
                {
                    // A HASRAM value of 1 is the only one that sets the battery bits.
                    if (HASRAM == 1)
                    {
                        sramVal = 0x53;
                    }
                    else
                    {
                        sramVal = 0x50;
                    }
                }

                byte[] nesHeader = new byte[] { 0x4E, 0x45, 0x53, 0x1A, prgVal, chrVal, sramVal, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }; //Create NES header

                FileStream fs = new FileStream(this.filePath, FileMode.Append, FileAccess.Write);
                fs.Write(nesHeader, 0, nesHeader.Length);
                fs.Flush();

                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start(); //Start stopwatch

                SetText("Dumping PRG...");

                myport.Write(setupNES, 0, 1);
                System.Threading.Thread.Sleep(1000);

                int incoming = 0;

                int prgByteCount = prgSize * 1024; //Bytes
                int chrByteCount = chrSize * 1024; //Bytes
                byte[] prgArray = new byte[prgByteCount];
                byte[] chrArray = new byte[chrByteCount];

                progressBar1.BeginInvoke(new System.Action(() => progressBar1.Maximum = prgByteCount + chrByteCount));
                progressBar1.BeginInvoke(new System.Action(() => progressBar1.Value = 0));

                // PRG bank values start at 128, so each value written is bit 7 plus the bank
                // index: the third 8 KB bank sends 130.
                int currentPRGBank = 128;

                myport.Write(writeBankNES, 0, 1);
                myport.Write("20736n"); //PRG Mode - Address $5100
                // Value 3 is written once to $5100, before any bank is selected.
                myport.Write("3n");

                myport.Write(setupNES, 0, 1);

                // One 8 KB bank per pass, so 256 KB PRG takes 32 passes with values 128 to 159.
                for (int fullFile = 0; fullFile < prgByteCount;)
                {
                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("20756n"); //PRG Mode - $8000 ROM Select
                    myport.Write(string.Concat(currentPRGBank, "n"));
                    myport.Write(setupNES, 0, 1);

                    incoming = 0;

                    while (incoming < 0x2000) //8KB block
                    {
                        myport.Write(dumpCamerica, 0, 1);
                        myport.Write(string.Concat(incoming, "n"));

                        int bytesToRead = chunkSize;
                        progressBar1.BeginInvoke(new System.Action<int>(value => progressBar1.Value = value), (fullFile + incoming)); //Prog bar update

                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < chunkSize);
                        myport.Read(prgArray, (incoming + fullFile), bytesToRead);

                        if (isMini)
                        {
                            // Here the Mini handshake is the text "k", while the CHR loop below
                            // sends byte 1.
                            myport.Write("k"); //Ready for next block
                        }

                        incoming += chunkSize;
                    }
                    currentPRGBank++;
                    fullFile += 0x2000;
                }

                fs.Write(prgArray, 0, prgArray.Length); //Write data to file
                fs.Flush();

                AppendText("done!");

                AppendText(Environment.NewLine);
                AppendText("Dumping CHR...");

                myport.Write(writeBankNES, 0, 1);
                // Hex constants are concatenated as decimal, so 0x5101 goes out as "20737n"; this
                // is set once, before the CHR loop.
                myport.Write(string.Concat((0x5101), "n")); //Address $5101
                myport.Write("0n"); 

                currentPRGBank = 0;

                for (int fullFile = 0; fullFile < chrByteCount;)
                {
                    // $5130 is written only when the step counter reaches 0, 8, 16 or 24, so each
                    // value there holds for eight 8 KB steps. Past step 31 it stays at 3.
                    if (currentPRGBank == 0)
                    {
                        myport.Write(writeBankNES, 0, 1);
                        myport.Write(string.Concat((0x5130), "n")); //Address $5130
                        myport.Write("0n"); //CHR bank 0
                    }
                    else if (currentPRGBank == 8)
                    {
                        myport.Write(writeBankNES, 0, 1);
                        myport.Write(string.Concat((0x5130), "n")); //Address $5130
                        myport.Write("1n"); //CHR bank 1
                    }
                    else if (currentPRGBank == 16)
                    {
                        myport.Write(writeBankNES, 0, 1);
                        myport.Write(string.Concat((0x5130), "n")); //Address $5130
                        myport.Write("2n"); //CHR bank 2
                    }
                    else if (currentPRGBank == 24)
                    {
                        myport.Write(writeBankNES, 0, 1);
                        myport.Write(string.Concat((0x5130), "n")); //Address $5130
                        myport.Write("3n"); //CHR bank 3
                    }

                    // $5127 gets the full step counter, not reduced by the part held in $5130:
                    // step 9 sends 9 while $5130 is already 1.
                    myport.Write(writeBankNES, 0, 1);
                    myport.Write(string.Concat((0x5127), "n")); //Address $5127
                    myport.Write(string.Concat(currentPRGBank, "n"));

                    incoming = 0;

                    // Each 8 KB CHR step is read as sixteen 512-byte pieces with readBankNES, and
                    // the Mini again receives the end offset.
                    while (incoming < 0x2000)
                    {
                        myport.Write(readBankNES, 0, 1);
                        myport.Write(string.Concat(incoming, "n"));
                        if (isMini)
                        {
                            myport.Write(string.Concat(incoming + 0x200, "n"));
                        }

                        int bytesToRead = 0x200;
                        progressBar1.BeginInvoke(new System.Action<int>(value => progressBar1.Value = value), (prgByteCount + fullFile + incoming));

                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < 0x200);
                        myport.Read(chrArray, (incoming + fullFile), bytesToRead);

                        if (isMini)
                        {
                            SerialWriteByte(1);
                        }

                        incoming += 0x200;
                    }
                    currentPRGBank++;
                    Thread.Sleep(1);
                    fullFile += 0x2000;
                }

                fs.Write(chrArray, 0, chrArray.Length);
                fs.Flush();

                fs.Close();

                AppendText("done!");

                System.Threading.Thread.Sleep(3000);

                // Same rule as the other dumps: 16 + PRG + CHR bytes. With a CHR size of 0 the CHR
                // loop never runs, so only header plus PRG is expected.
                if (new System.IO.FileInfo(this.filePath).Length != (prgByteCount + chrByteCount + 16))
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");
                    stopWatch.Stop();
                    TimeSpan ts = stopWatch.Elapsed;
                    string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}",
                        ts.Hours, ts.Minutes, ts.Seconds,
                        ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    myport.Close();
                }
                else
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump of '" + fileName + "' completed successfully!");
                    stopWatch.Stop();
                    TimeSpan ts = stopWatch.Elapsed;
                    string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}",
                        ts.Hours, ts.Minutes, ts.Seconds,
                        ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);

                    // In this dump the sound plays only after a passing size check.
                    if (!dontPlaySound.Checked)
                    {
                        playSimpleSound();
                    }

                    myport.Close();
                }
            }

            // Cleared on every path, including invalid input.
            isNES = false;
            busy = false;
        }

    }
}
