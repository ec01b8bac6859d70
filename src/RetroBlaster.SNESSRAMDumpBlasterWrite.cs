/*
 * Reads a SNES cartridge's save RAM to a file and writes a ROM image to an SNES Blaster cart, both
 * over the serial port held in myport. The dump reads header bytes one at a time and uses them to
 * choose the save size and a base address. It then fetches the save in fixed-size chunks, appends
 * it to filePath and checks the resulting file length. The write reads four ID bytes from the
 * Blaster and classifies the ROM in snesgame by its header. It then erases the cart, streams the
 * image in framed chunks and sends a mapper config byte over soft serial. Both share the isMini,
 * busy and isSNES flags and update progressBar1 through BeginInvoke, so they can run off the UI
 * thread.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using System.Media;
using System.Management;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Microsoft.VisualBasic;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace RetroBlaster2._0._1
{
    public partial class RetroBlaster : Form
    {
        #region SNES methods
        // dump SRAM
        private void dump_SNES_SRAM(bool enable)
        {
            // An unsupported or unreadable cart sets this. The whole transfer is then skipped and
            // only the port cleanup at the end runs.
            bool abort = false;

            // The SRAM size in KB, kept as a double. It starts as 2 to the header exponent and may
            // be replaced by the expansion RAM exponent. It is bounded and converted to bytes
            // further down.
            double sOffset = 0;
            // Bytes requested per read command: 2048 for the Mini, 512 for other devices. Every
            // read loop steps its address by this amount and waits for exactly this many bytes
            // before reading.
            int sChunk = (isMini ? 2048 : 512);

            // The Mini needs its clocks started before any cart access. The matching stopClocks is
            // sent on both the success path and the abort path.
            if (isMini)
            {
                SendUSBCommand(startClocks);
            }

            // Only the first byte of each command array is sent. Every command in this file is one
            // byte, followed where needed by decimal text arguments.
            myport.Write(setupSNES, 0, 1);

            // Gives the device a second after the setup command before the first header read.
            Thread.Sleep(1000);

            // At most one of these ends up true, since each is set in a separate branch. Together
            // they pick the base address of the SRAM loop; with none set, the 0x70_0000 range is
            // read.
            bool isHiROM = false;
            bool isExLoROM = false;
            bool isExHiROM = false;

            int mapMode = 0;
            int coProcessor = 0;
            int expansionRamExponent = 0;
            int titleByte9 = 0;
            int titleFirstByte = 0;
            int sramSizeExponent = 0;

            // The reset line is driven here before the header reads and again before the SRAM
            // loop.
            myport.Write(resetHigh_SNES, 0, 1);

            // read the cartridge header
            myport.Write((isMini ? readSNES_singleBank : readSNESBanks), 0, 1);
            // Each header byte is fetched with the read command, then the address and the bank as
            // decimal text, each ended by 'n'. 65496 is 0xFFD8 in bank 0, the same offset the
            // write path reads the SRAM byte from. Only the first reply byte is kept.
            myport.Write("65496" + "n");
            myport.Write("0" + "n");
            sramSizeExponent = myport.ReadByte();

            // Example: a header byte of 3 gives 2^3 = 8, meaning 8 KB, which becomes 8192 bytes
            // below.
            sOffset = Math.Pow(2, sramSizeExponent);

            // Drops any extra reply bytes so that the next ReadByte returns the answer to the next
            // request and not a leftover.
            myport.DiscardInBuffer();

            myport.Write((isMini ? readSNES_singleBank : readSNESBanks), 0, 1);
            // 65493 is 0xFFD5. Its value drives the layout decision below.
            myport.Write("65493" + "n");
            myport.Write("0" + "n");
            mapMode = myport.ReadByte();

            myport.DiscardInBuffer();

            myport.Write((isMini ? readSNES_singleBank : readSNESBanks), 0, 1);
            // 65494 is 0xFFD6. It is compared with the coprocessor codes below.
            myport.Write("65494" + "n");
            myport.Write("0" + "n");
            coProcessor = myport.ReadByte();

            myport.DiscardInBuffer();

            myport.Write((isMini ? readSNES_singleBank : readSNESBanks), 0, 1);
            // 65481 is 0xFFC9. It is used only in the read-error check.
            myport.Write("65481" + "n");
            myport.Write("0" + "n");
            titleByte9 = myport.ReadByte();

            myport.DiscardInBuffer();

            myport.Write((isMini ? readSNES_singleBank : readSNESBanks), 0, 1);
            // 65472 is 0xFFC0. It is compared with 0x53 only in the ExLoROM test.
            myport.Write("65472" + "n");
            myport.Write("0" + "n");
            titleFirstByte = myport.ReadByte();

            myport.DiscardInBuffer();

            myport.Write((isMini ? readSNES_singleBank : readSNESBanks), 0, 1);
            // 65469 is 0xFFBD. It replaces the SRAM size only for the four coprocessor codes
            // tested first.
            myport.Write("65469" + "n");
            myport.Write("0" + "n");
            expansionRamExponent = myport.ReadByte();

            myport.DiscardInBuffer();

            // Shifting right by 5 leaves 1 only for bytes 0x20 to 0x3F, so only those enter this
            // block. Any other value leaves every layout flag false, and the save is read from the
            // 0x70_0000 range using the header's SRAM exponent.
            if (mapMode >> 0x5 == (0x1))
            {
                // For these four coprocessor codes the size comes from the expansion byte instead.
                // No layout flag is set, so they too are read from the 0x70_0000 range.
                if (coProcessor == 0x13 || coProcessor == 0x14 || coProcessor == 0x15 || coProcessor == 0x1A)
                {
                    sOffset = Math.Pow(2, expansionRamExponent);
                }
                else if (mapMode == 0b110010)
                {
                    // 0b110010 is 0x32. It counts as ExLoROM only when the first title byte is
                    // 0x53 and the D6 byte is 0x45; otherwise no flag is set and the default range
                    // is used.
                    if (titleFirstByte == 0x53 && coProcessor == 0x45)
                    {
                        isExLoROM = true;
                    }
                }
                else if (mapMode == 0b110101)
                {
                    // 0b110101 is 0x35, which is read from the 0xB0_0000 range.
                    isExHiROM = true;
                }

                else if (mapMode == 0b111010)
                {
                    // 0b111010 is 0x3A. It is refused before any SRAM read.
                    SetText("SNES SPC7110 mapper is not supported.");
                    abort = true;
                }
                else
                {
                    // From here on only bit 0 of the map byte matters: 1 selects the HiROM branch
                    // below and 0 keeps the default. Example: 0x21 becomes 1, while 0x20 becomes
                    // 0.
                    mapMode = mapMode & 0x1;

                    if (coProcessor == 0xF3)
                    {
                        // abort
                        SetText("SNES CX4 games do not use SRAM.");
                        abort = true;
                    }

                    else if (sramSizeExponent == mapMode && mapMode == coProcessor && mapMode == titleByte9)
                    {
                        // abort if cart couldn't be properly read. Let's not dump any SA-1 SRAM for now.
                        SetText("Cart read error, or SA-1 SRAM dumping not yet supported.");
                        // The test above fires when the masked map bit, the SRAM exponent, the D6
                        // byte and title byte 9 are all equal. After the mask that can only be all
                        // 0 or all 1, for example four zero bytes from an empty read.
                        abort = true;
                    }

                    if (!abort)
                    {
                        // if this is not 0*, cart has SRAM
                        if (mapMode != 0x0)
                        {
                            // isHiROM is set only when nothing above aborted and bit 0 was 1.
                            isHiROM = true;
                        }
                    }
                }
            }

            // A size exponent above 14 (a dirty or unseated cart reads 0xFF) gives more KB than
            // Convert.ToInt16 below holds, so it is taken as a read error.
            if (!abort && sOffset > short.MaxValue)
            {
                SetText("Cart read error.");
                abort = true;
            }

            if (!abort)
            {
                // The reset line is driven again and both buffers are cleared, so leftovers from
                // the header reads are not taken as SRAM data.
                myport.Write(resetHigh_SNES, 0, 1);
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                // Example: exponent 14 gives 16384 KB, which still fits in Int16. The check above
                // keeps this conversion from overflowing.
                int sizeKb = Convert.ToInt16(sOffset);

                // Byte count of the save. The buffer size, every loop bound and the final
                // file-size check all use it.
                int sSize = sizeKb * 1024;
                Stopwatch sW = new Stopwatch();

                // time it
                sW.Start();

                // The whole save is kept in memory and written to disk in one piece after the last
                // chunk arrives.
                byte[] saveArray = new byte[sSize];

                SetText("Dumping SRAM...");
                // The branches differ mainly in base address: 0xB0_0000 for ExHiROM, 0x30_0000 for
                // ExLoROM and most HiROM carts, bank 0x40 addressing for two coprocessor codes,
                // and 0x70_0000 otherwise.
                if (isExHiROM)
                {
                    // ROM SEL high as safety
                    myport.Write(romselHigh_SNES, 0, 1);

                    progressBar1.BeginInvoke(new Action(() => 
                    {
                        // Maximum includes the base because Value is set to the absolute cart
                        // address. The bar therefore starts part way along; an 8 KB save runs from
                        // 0xB0_0000 to 0xB0_2000.
                        progressBar1.Maximum = sSize + 0xB0_0000;
                    }));
                    
                    //reset the value
                    progressBar1.BeginInvoke(new Action(() =>
                    {
                        progressBar1.Value = 0;
                    }));
                    // Example: an 8192-byte save in 512-byte chunks issues 16 requests, at
                    // 0xB0_0000, 0xB0_0200 and so on up to 0xB0_1E00.
                    for (int fullFile = 0xB0_0000; fullFile < sSize + 0xB0_0000; fullFile = fullFile + sChunk)
                    {
                        myport.Write(readSNES, 0, 1);
                        // The address is sent as decimal text ended by 'n'; 0xB0_0000 goes out as
                        // 11534336n.
                        myport.Write(fullFile + "n");
                        // update the progressBar               
                        progressBar1.BeginInvoke(new Action(() =>
                        {
                            progressBar1.Value = (fullFile);
                        }));

                        // Spins without sleeping until a full chunk is buffered, so the Read below
                        // can take the whole chunk in one call.
                        do
                        {
                            ;
                        } while (myport.BytesToRead < sChunk);


                        // Subtracting the base turns the cart address back into an offset in the
                        // save buffer.
                        myport.Read(saveArray, fullFile - 0xB0_0000, sChunk);

                        if (isMini)
                        {
                            // The Mini is sent a 0x01 byte after each chunk, before the next
                            // request is written.
                            SerialWriteByte(0x01);
                        }
                    }
                }
                else if (isExLoROM)
                {
                    // ROM SEL high as safety
                    myport.Write(romselHigh_SNES, 0, 1);

                    progressBar1.BeginInvoke(new Action(() =>
                    {
                        progressBar1.Maximum = sSize + 0x30_0000;
                    }));

                    //reset the value
                    progressBar1.BeginInvoke(new Action(() =>
                    {
                        progressBar1.Value = 0;
                    }));

                    // Same loop as the ExHiROM one, with the base at 0x30_0000. A 32 KB save spans
                    // 0x30_0000 to 0x30_7FFF.
                    for (int fullFile = 0x30_0000; fullFile < sSize + 0x30_0000; fullFile = fullFile + sChunk)
                    {
                        myport.Write(readSNES, 0, 1);
                        myport.Write(fullFile + "n");
                        // update the progressBar            
                        progressBar1.BeginInvoke(new Action(() =>
                        {
                            progressBar1.Value = (fullFile);
                        }));
                        do
                        {
                            ;
                        } while (myport.BytesToRead < sChunk);


                        myport.Read(saveArray, fullFile - 0x30_0000, sChunk);

                        if (isMini)
                        {
                            SerialWriteByte(0x01);
                        }
                    }
                }
                else if (isHiROM)
                {
                    // These two coprocessor codes use the bank-addressed read. The address starts
                    // at 0 and bank 0x40 goes with every request, so the buffer offset equals the
                    // address and no base is subtracted.
                    if (coProcessor == 0x35 || coProcessor == 0x34)
                    {
                        myport.Write(romselHigh_SNES, 0, 1);

                        progressBar1.BeginInvoke(new Action(() =>
                        {
                            progressBar1.Maximum = sSize;
                        }));

                        //reset the value
                        progressBar1.BeginInvoke(new Action(() =>
                        {
                            progressBar1.Value = 0;
                        }));
                        // Concatenating a byte with a string gives its decimal form, so the bank
                        // is sent as 64n.
                        byte bankByte = 0x40;

                        for (int fullFile = 0x0; fullFile < sSize; fullFile = fullFile + sChunk)
                        {
                            myport.Write(readSNESBanks, 0, 1);
                            // Unlike the other loops, this one sends two text arguments per chunk:
                            // the address within the bank, then the bank.
                            myport.Write(fullFile + "n");
                            myport.Write(bankByte + "n");
                            // update the progressBar               
                            progressBar1.BeginInvoke(new Action(() =>
                            {
                                progressBar1.Value = (fullFile);
                            }));
                            do
                            {
                                ;
                            } while (myport.BytesToRead < sChunk);


                            myport.Read(saveArray, fullFile, sChunk);

                            if (isMini)
                            {
                                SerialWriteByte(0x01);
                            }
                        }
                    }
                    else
                    {
                        // Other HiROM carts read from 0x30_0000, the same range as ExLoROM.
                        myport.Write(romselHigh_SNES, 0, 1);

                        progressBar1.BeginInvoke(new Action(() =>
                        {
                            progressBar1.Maximum = sSize + 0x30_0000;
                        }));

                        //reset the value
                        progressBar1.BeginInvoke(new Action(() =>
                        {
                            progressBar1.Value = 0;
                        }));

                        for (int fullFile = 0x30_0000; fullFile < sSize + 0x30_0000; fullFile = fullFile + sChunk)
                        {
                            myport.Write(readSNES, 0, 1);
                            myport.Write(fullFile + "n");
                            // update the progressBar            
                            progressBar1.BeginInvoke(new Action(() =>
                            {
                                progressBar1.Value = (fullFile);
                            }));
                            do
                            {
                                ;
                            } while (myport.BytesToRead < sChunk);


                            myport.Read(saveArray, fullFile - 0x30_0000, sChunk);

                            if (isMini)
                            {
                                SerialWriteByte(0x01);
                            }
                        }
                    }
                }
                else
                {
                    // Default path. It is used for LoROM carts, for the expansion-RAM coprocessor
                    // codes and for every header that set no layout flag.
                    progressBar1.BeginInvoke(new Action(() =>
                    {
                        progressBar1.Maximum = sSize + 0x70_0000;
                    }));

                    //reset the value
                    progressBar1.BeginInvoke(new Action(() =>
                    {
                        progressBar1.Value = 0;
                    }));

                    // Example: a 2 KB save on the Mini is a single 2048-byte request at 0x70_0000.
                    for (int fullFile = 0x70_0000; fullFile < sSize + 0x70_0000; fullFile = fullFile + sChunk)
                    {
                        myport.Write(readSNES, 0, 1);
                        myport.Write(fullFile + "n");
                        // update the progressBar            
                        progressBar1.BeginInvoke(new Action(() =>
                        {
                            progressBar1.Value = (fullFile);
                        }));
                        do
                        {
                            ;
                        } while (myport.BytesToRead < sChunk);


                        myport.Read(saveArray, fullFile - 0x70_0000, sChunk);

                        if (isMini)
                        {
                            SerialWriteByte(0x01);
                        }
                    }
                }


                // Appends to filePath. The check below compares the whole file length with sSize,
                // so the dump passes only if the file held nothing before.
                FileStream fileStreamSRAM = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                fileStreamSRAM.Write(saveArray, 0, saveArray.Length);
                fileStreamSRAM.Flush();
                fileStreamSRAM.Close();
                AppendText("done!");

                // Waits three seconds before the Mini clocks are stopped and the file size is
                // checked.
                Thread.Sleep(3000);
                if (isMini)
                {
                    SendUSBCommand(stopClocks);
                    myport.Write(setupSNES, 0, 1);
                }

                // The saved file must be exactly sSize bytes. In both outcomes the elapsed time is
                // reported and the port is closed.
                if (new FileInfo(filePath).Length != sSize)
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump failed! File is the wrong size.");
                    sW.Stop();
                    TimeSpan ts = sW.Elapsed;
                    // Shows minutes:seconds.hundredths; 75.43 seconds gives 01:15.43.
                    string eTime = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + eTime);
                    myport.Close();
                }

                else
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump of '" + fileName + "' completed successfully!");
                    sW.Stop();
                    TimeSpan ts = sW.Elapsed;
                    string eTime = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + eTime);
                    myport.Close();
                }

                // The sound plays once the file has been written, whichever message the size check
                // produced.
                if (!dontPlaySound.Checked)
                {
                    playSimpleSound();
                }
            }

            else
            {
                // The abort path still stops the Mini clocks and resends setup, leaving the device
                // as it is after a successful dump.
                if (isMini)
                {
                    SendUSBCommand(stopClocks);
                    myport.Write(setupSNES, 0, 1);
                }
                myport.Close();
            }

            // Both flags are cleared on every path, success or abort.
            isSNES = false;
            busy = false;
        }

        // Write SNES Blaster
        private void write_SNESBlaster(bool enable)
        {

            // Once this is set, no later stage writes to the cart. Several stages close the port
            // at the moment they set it.
            bool error = false;

            // True only for games between 4 MB and 8 MB on a Blaster whose ID allows it. The
            // rearranged buffer is then sent instead of snesgame.
            bool isLargeSNES = false;

            byte sramByte;

            bool isHiROM = false;
            bool isLoROM = false;
            // Two to the header SRAM byte, or 0 when that byte is 0. The mapper config step picks
            // its byte from this value.
            double sramSize = 0;
            // File bytes at 0xFFD5 and 0xFFD6 and, for loBankSize, 0x7FD5. loBankSize also marks
            // the 0x32 case in later stages.
            byte bankSize = 0;
            byte mapperByte = 0;
            byte loBankSize = 0;
            // Set from the Blaster's ID, not from the game. It means the device reported 21 as its
            // third ID byte.
            bool isExHiROM = false;

            SetText("Initializing...");
            // On the Mini, UART1 stays off during setup and the data write. It is turned on only
            // while config bytes go out over soft serial.
            if (isMini)
            {
                myport.Write(disableUART1, 0, 1);
            }

            myport.Write(setupSNES, 0, 1);

            // Gives the device two seconds after setup before it is asked for its ID.
            Thread.Sleep(2000);

            myport.Write(idSNESBlaster, 0, 1);

            Thread.Sleep(500);

            // Four ID bytes are read after a half-second wait. id1 must be 7E for a Blaster. id2
            // decides capability: 10 or 21 allows 4 to 8 MB games, and only 21 allows games over 8
            // MB and sets the ExHiROM flag.
            int id_snesBlaster_0 = myport.ReadByte();
            int id_snesBlaster_1 = myport.ReadByte();
            int id_snesBlaster_2 = myport.ReadByte();
            int id_snesBlaster_3 = myport.ReadByte();

            // ToString("X") adds no padding, so 0x0A would give "A". The two-digit values compared
            // below match this form directly.
            string id0 = id_snesBlaster_0.ToString("X");
            string id1 = id_snesBlaster_1.ToString("X");
            string id2 = id_snesBlaster_2.ToString("X");
            string id3 = id_snesBlaster_3.ToString("X");

            // From here on isExHiROM describes the device. It changes the multicart byte sequence,
            // the Mini start command and several config bytes.
            if (id2 == "21")
            {
                isExHiROM = true;
            }

            myport.Write(resetHigh_SNES, 0, 1);

            // re-define the game array for ExHiROM games
            byte[] reArrangeGameData = new byte[8388608];

            // Write multicart config
            if (snesMulticart)
            {
                SetText("Writing Multi-Cart mapper config...");
                if (isMini)
                {
                    myport.Write(enableUART1, 0, 1);
                }
                // The multicart config is sent five times. Each byte is preceded by its own
                // soft-serial setup command. The sequence is 0x56, then the multicart config byte,
                // then the odd-games byte unless the Blaster has the ExHiROM flag.
                for (int m = 0; m < 5; m++)
                {
                    myport.Write((isMini ? setupSoftSerialN64 : setupSoftSerial), 0, 1);

                    // The Mini uses the N64 soft-serial setup command in place of the standard
                    // one, here and in the mapper config.
                    byte[] swc = { 0x56 };
                    myport.Write(swc, 0, 1);

                    myport.Write((isMini ? setupSoftSerialN64 : setupSoftSerial), 0, 1);

                    byte[] setupConfigByte = { snesMulticartConfigByte };
                    myport.Write(setupConfigByte, 0, 1);

                    if (!isExHiROM)
                    {
                        myport.Write((isMini ? setupSoftSerialN64 : setupSoftSerial), 0, 1);

                        byte[] setupOddByte = { snesMulticartOddNumberGames };

                        myport.Write(setupOddByte, 0, 1);
                    }
                }
                if (isMini)
                {
                    myport.Write(disableUART1, 0, 1);
                }
            }
            // end of multicart config

            // Else, identify mapper type
            else
            {
                // HiROM headers sit at 0xFFC0 and LoROM headers at 0x7FC0 in the file. The
                // D5/D6/D8 bytes are read from both places to decide which layout applies. A
                // 32 KB file ends before 0xFFC0, so its HiROM bytes count as 0.
                bankSize = snesgame.Length > 0xFFD6 ? snesgame[0xFFD5] : (byte)0;
                mapperByte = snesgame.Length > 0xFFD6 ? snesgame[0xFFD6] : (byte)0;
                loBankSize = snesgame[0x7FD5];

                // HiROM needs both conditions: D5 at 0xFFD5 is one of 0x21, 0x25, 0x31 or 0x35,
                // and D6 is one of the listed values. Because this test comes first, it wins even
                // when the LoROM bytes would also match.
                if ((bankSize == 0x21 || bankSize == 0x25 || bankSize == 0x31 || bankSize == 0x35)
                    && (mapperByte == 0x00 || mapperByte == 0x01 || mapperByte == 0x02 || mapperByte == 0x03 || mapperByte == 0x13 || mapperByte == 0x14
                        || mapperByte == 0xF3 || mapperByte == 0x43 || mapperByte == 0x1A || mapperByte == 0x05))
                {
                    // For HiROM the SRAM byte is at 0xFFD8. Example: 0x03 gives a sramSize of 8.
                    sramByte = snesgame[0xFFD8];
                    isHiROM = true;

                    // SRAM size from the header, 0 if none
                    if (sramByte != 0)
                    {
                        sramSize = Math.Pow(2, sramByte);
                    }
                    else
                    {
                        sramSize = 0;
                    }
                }
                else if (loBankSize == 0x20 || loBankSize == 0x30)
                {
                    // For every LoROM case the SRAM byte is at 0x7FD8.
                    sramByte = snesgame[0x7FD8];
                    isLoROM = true;

                    // SRAM size from the header, 0 if none
                    if (sramByte != 0)
                    {
                        sramSize = Math.Pow(2, sramByte);
                    }
                    else
                    {
                        sramSize = 0;
                    }
                }
                else if (loBankSize == 0x32)
                {
                    sramByte = snesgame[0x7FD8];
                    byte titleByte = snesgame[0x7FC0];
                    isLoROM = true;

                    // The single & evaluates both sides. The refusal needs title byte 0x53 and a
                    // file under 8 MB, so a file of 8 MB or more with 0x32 carries on as the
                    // expanded hack.
                    if (titleByte == 0x53 & snesgame.Length < 0x0080_0000)
                    {
                        SetText("Star Ocean (SDD-1 version) is not supported. Use the Star Ocean Expanded hack.");
                        // The port is closed here, but the method keeps going with the error set.
                        // Only the later cleanup closes it again.
                        myport.Close();
                        error = true;
                    }

                    // SRAM size from the header, 0 if none
                    if (sramByte != 0)
                    {
                        sramSize = Math.Pow(2, sramByte);
                    }
                    else
                    {
                        sramSize = 0;
                    }
                }
                else if (loBankSize == 0x45 || loBankSize == 0x53)
                {
                    // 0x45 and 0x53 at 0x7FD5 are also treated as LoROM, with the SRAM byte taken
                    // from 0x7FD8.
                    sramByte = snesgame[0x7FD8];
                    isLoROM = true;

                    // SRAM size from the header, 0 if none
                    if (sramByte != 0)
                    {
                        sramSize = Math.Pow(2, sramByte);
                    }
                    else
                    {
                        sramSize = 0;
                    }
                }
                else
                {
                    // Buffers are cleared before the user is asked, so nothing stale is left when
                    // the flow continues.
                    myport.DiscardInBuffer();
                    myport.DiscardOutBuffer();
                    SetText("Game header not recognized, or not supported. Header info says: "
                        + bankSize + mapperByte + loBankSize);
                    AppendText(Environment.NewLine);

                    // JICs a ROM file doesn't use the standard header positions
                    string hMsgbox = Microsoft.VisualBasic.Interaction.InputBox("Manually set mapper type?" + " Y for yes, N for no.", "Set mapper?", String.Empty);
                    // An empty or cancelled answer, or one that is neither Y nor N, sets the
                    // error, and the process stops before anything is written.
                    if (String.IsNullOrEmpty(hMsgbox) || !(hMsgbox == "N" || hMsgbox == "n" || hMsgbox == "y" || hMsgbox == "Y"))
                    {
                        error = true;
                        MessageBox.Show("An entry must be made. Cancelled process.");
                    }
                    // N also sets the error but shows a different message.
                    if (hMsgbox == "N" || hMsgbox == "n")
                    {
                        error = true;
                        MessageBox.Show("Check that your ROM file works in an emulator, and that it isn't"
                            + " from a game that uses enhancement chips like the Super FX. Otherwise, please email TalreLia for further support.");
                    }
                    if (hMsgbox == "y" || hMsgbox == "Y")
                    {
                        // Only H or h selects HiROM. Any other reply falls to LoROM, including an
                        // empty one, which also sets the error. sramSize stays 0 on this manual
                        // path, so the no-SRAM config byte is sent later.
                        string hMsgbox2 = Microsoft.VisualBasic.Interaction.InputBox("HiROM or LoROM? H for HiROM/ExHiROM, L for LoROM or ExLoROM.", "Which mapper?", String.Empty);
                        if (String.IsNullOrEmpty(hMsgbox2))
                        {
                            error = true;
                            MessageBox.Show("An entry must be made. Cancelled process.");
                        }
                        if (hMsgbox2 == "H" || hMsgbox2 == "h")
                        {
                            isHiROM = true;
                        }
                        else
                        {
                            isLoROM = true;
                        }
                    }
                }
            }

            // This stage runs only if header detection succeeded. It validates the Blaster ID read
            // earlier against the game size.
            if (!error)
            {
                AppendText("done!");
                AppendText(Environment.NewLine);
                AppendText("Checking for SNES Blaster...");

                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                // Setup is sent again after the header stage, with a second's wait.
                myport.Write(setupSNES, 0, 1);
                Thread.Sleep(1000);

                // Any ID whose second byte is not 7E stops the write, and all four bytes are shown
                // as an error code.
                if (id1 != "7E")
                {
                    SetText("SNES Blaster not recognized. Normal game carts cannot be rewritten!");
                    AppendText(Environment.NewLine);
                    AppendText("Error code: ");
                    AppendText(id0 + " " + id1 + " " + id2 + " " + id3);
                    myport.Close();
                    error = true;
                }

                else
                {
                    AppendText("found!");
                    // Strictly between 4 MB and 8 MB. A file of exactly 4 MB is written as is.
                    if (snesgame.Length > 0x0040_0000 && snesgame.Length < 0x0080_0000)
                    {
                        // if SNES Blaster can't do ExHiROM, cancel here
                        if (id2 == "10" || id2 == "21")
                        {
                            // rearrange the game data to account for ExHiROM
                            Array.ConstrainedCopy(snesgame, 0x0040_0000, reArrangeGameData, 0, 0x20_0000);
                            // Together with the copy above, the 2 MB starting at file offset 4 MB
                            // fills both the first and the second 2 MB of the 8 MB buffer. The
                            // next copy puts the first 4 MB of the file at 4 MB. ConstrainedCopy
                            // either copies everything or throws, leaving the buffer unchanged.
                            Array.ConstrainedCopy(snesgame, 0x0040_0000, reArrangeGameData, 0x20_0000, 0x20_0000);
                            Array.ConstrainedCopy(snesgame, 0, reArrangeGameData, 0x40_0000, 0x40_0000);

                            // From here every length and every write uses the 8 MB buffer instead
                            // of snesgame.
                            isLargeSNES = true;
                        }

                        else
                        {
                            SetText("Game too large for this SNES Blaster!");
                            error = true;
                        }
                    }

                    // Over 8 MB needs id2 21. A file of exactly 8 MB meets neither size test and
                    // is written unchanged.
                    if (snesgame.Length > 0x0080_0000 && id2 != "21")
                    {
                        SetText("Game too large for this SNES Blaster!");
                        error = true;
                    }
                }
            }

            if (!error)
            {
                AppendText(Environment.NewLine);
                AppendText("Init SNES Blaster...done.");

                myport.DiscardOutBuffer();

                if (!error)
                {
                    // Set only for the 0x32 header on a file over 4 MB. It selects a non-Mini loop
                    // that sends the same sequence as the general loop.
                    bool isSOX = false;

                    if (snesMulticart)
                    {
                        AppendText(Environment.NewLine);
                        AppendText("Game type is Multi-Cart.");
                    }
                    else if (snesgame.Length > 0x0040_0000)
                    {
                        if (isHiROM)
                        {
                            AppendText(Environment.NewLine);
                            AppendText("Game type is ExHiROM.");
                        }
                        else if (loBankSize == 0x32)
                        {
                            AppendText(Environment.NewLine);
                            AppendText("Game is Star Ocean - Expanded hack.");
                            isSOX = true;
                        }
                        else
                        {
                            AppendText(Environment.NewLine);
                            AppendText("Game type is ExLoROM.");
                        }
                    }
                    else if (isHiROM)
                    {
                        AppendText(Environment.NewLine);
                        AppendText("Game type is HiROM.");
                    }
                    else
                    {
                        AppendText(Environment.NewLine);
                        AppendText("Game type is LoROM.");
                    }

                    Stopwatch sW = new Stopwatch();
                    sW.Start();

                    int chunk = 0;

                    // mod 0x2_0000 so that chunk size increases at the highest power of 2
                    if (snesgame.Length % 0x2_0000 == 0)
                    {
                        // Example: a 2 MB file is a multiple of 128 KB, so non-Mini Blasters get
                        // 16 chunks of 0x2_0000. A length that is not a multiple of 128 KB uses
                        // 1024-byte chunks.
                        chunk = (isMini ? 2048 : 0x2_0000);
                    }
                    else
                    {
                        chunk = (isMini ? 2048 : 1024);
                    }

                    AppendText(Environment.NewLine);
                    AppendText("Erasing Blaster...");
                    // The erase command is sent as a single byte, and the next line blocks until
                    // the device replies with one character.
                    myport.Write(eraseSNES, 0, 1);
                    // A reply of 1 means the erase succeeded. A failure sets the error, so
                    // nothing is written and no success is reported.
                    if (myport.ReadChar() == 1)
                    {
                        AppendText("OK!");
                    }
                    else
                    {
                        AppendText("FAIL!");
                        error = true;
                    }

                    AppendText(Environment.NewLine);
                    AppendText("Writing Blaster...");
                    // An erase failure leaves the error set, so all three write loops below are
                    // skipped.
                    myport.DiscardOutBuffer();

                    if (isMini && !error)
                    {
                        // The first number in currentFirmware is parsed with the invariant
                        // culture, so text containing 1.05 gives 1.05. Above 1.04, on a Blaster
                        // with the ExHiROM flag, the single byte 0xDD starts the write. Otherwise
                        // the unlocked write command and "0n" do.
                        if (Convert.ToDouble(Regex.Match(currentFirmware, @"(\d+(\.\d+)?)|(\.\d+)").Value, CultureInfo.InvariantCulture) > 1.04 & isExHiROM)
                        {
                            SerialWriteByte(0xDD);
                        }
                        else
                        {
                            myport.Write(writeSNESUnlocked, 0, 1);
                            myport.Write("0n");
                        }
                        // The total length goes out first as decimal text, for example 8388608 for
                        // the rearranged buffer.
                        myport.Write((isLargeSNES ? reArrangeGameData.Length : snesgame.Length) + "n");
                        progressBar1.BeginInvoke(new Action(() =>
                        {
                            progressBar1.Maximum = (isLargeSNES ? reArrangeGameData.Length : snesgame.Length);
                        }));

                        //reset the value
                        progressBar1.BeginInvoke(new Action(() =>
                        {
                            progressBar1.Value = 0;
                        }));

                        // Mini writes always move 2048 bytes, ignoring chunk. Each block waits for
                        // one reply character before the next is sent, which paces the transfer.
                        for (int len = 0; len < (isLargeSNES ? reArrangeGameData.Length : snesgame.Length); len = len + 2048)
                        {
                            progressBar1.BeginInvoke(new Action(() =>
                            {
                                progressBar1.Value = (len);
                            }));
                            if (isLargeSNES)
                            {
                                myport.Write(reArrangeGameData, len, 2048);
                            }
                            else
                            {
                                myport.Write(snesgame, len, 2048);
                            }
                            myport.ReadChar();
                        }
                    }
                    else if (isSOX && !error)
                    {
                        // One write command is sent up front. The loop sends another after each
                        // chunk except the last.
                        myport.Write(writeSNESUnlocked, 0, 1);

                        // Counts the commands sent so far. Starting at 1 covers the one above, so
                        // N chunks use N commands. Example: 1 MB in 128 KB chunks is 8 chunks and
                        // 8 commands.
                        int banks = 1;

                        progressBar1.BeginInvoke(new Action(() =>
                        {
                            progressBar1.Maximum = (isLargeSNES ? reArrangeGameData.Length : snesgame.Length);
                        }));

                        progressBar1.BeginInvoke(new Action(() =>
                        {
                            progressBar1.Value = 0;
                        }));

                        for (int len = 0; len < (isLargeSNES ? reArrangeGameData.Length : snesgame.Length); len = len + chunk)
                        {
                            progressBar1.BeginInvoke(new Action(() =>
                            {
                                progressBar1.Value = (len);
                            }));
                            // Each chunk is framed as its offset and its length in decimal text,
                            // then the raw bytes.
                            myport.Write((len) + "n");
                            myport.Write((chunk) + "n");

                            if (isLargeSNES)
                            {
                                myport.Write(reArrangeGameData, len, chunk);
                            }
                            else
                            {
                                myport.Write(snesgame, len, chunk);
                            }

                            if (banks < (isLargeSNES ? reArrangeGameData.Length : snesgame.Length) / chunk)
                            {
                                myport.Write(writeSNESUnlocked, 0, 1);
                                banks++;
                            }
                        }
                    }
                    else if (!error)
                    {
                        // General non-Mini write. It uses the same command, framing and repeat
                        // count as the loop above.
                        myport.Write(writeSNESUnlocked, 0, 1);

                        int banks = 1;

                        progressBar1.BeginInvoke(new Action(() =>
                        {
                            progressBar1.Maximum = (isLargeSNES ? reArrangeGameData.Length : snesgame.Length);
                        }));

                        progressBar1.BeginInvoke(new Action(() =>
                        {
                            progressBar1.Value = 0;
                        }));

                        for (int len = 0; len < (isLargeSNES ? reArrangeGameData.Length : snesgame.Length); len = len + chunk)
                        {
                            progressBar1.BeginInvoke(new Action(() =>
                            {
                                progressBar1.Value = (len);
                            }));
                            // Example: the third 128 KB chunk is announced as 262144n followed by
                            // 131072n.
                            myport.Write((len) + "n");
                            myport.Write((chunk) + "n");

                            if (isLargeSNES)
                            {
                                myport.Write(reArrangeGameData, len, chunk);
                            }
                            else
                            {
                                myport.Write(snesgame, len, chunk);
                            }

                            if (banks < (isLargeSNES ? reArrangeGameData.Length : snesgame.Length) / chunk)
                            {
                                myport.Write(writeSNESUnlocked, 0, 1);
                                banks++;
                            }
                        }
                    }

                    // The mapper config is sent only when erase and write ran without error.
                    if (!error)
                    {
                        AppendText("OK!");

                        if (isMini)
                        {
                            // The Mini turns UART1 back on so the config bytes can go over soft
                            // serial.
                            myport.Write(enableUART1, 0, 1);
                        }

                        AppendText(Environment.NewLine);
                        AppendText("Writing mapper config...");

                        // Non-Mini Blasters get the config five times and the Mini once. Each pass
                        // sends a setup command, 0x55, another setup command and then the chosen
                        // byte.
                        for (int i = (isMini ? 1 : 5), j = 0; j < i; j++)
                        {
                            if (isMini)
                            {
                                myport.Write(setupSoftSerialN64, 0, 1);
                            }
                            else
                            {
                                myport.Write(setupSoftSerial, 0, 1);
                            }

                            // The config byte depends on the layout, the file size against 4 MB,
                            // sramSize and the Blaster's ExHiROM flag. When neither layout flag is
                            // set, as for multicart writes, a pass sends only the setup command.
                            if (isHiROM)
                            {
                                if (snesgame.Length <= 0x0040_0000)
                                {
                                    if (sramSize != 0)
                                    {
                                        // A sramSize under 8 means header byte 1 or 2. Only in
                                        // this size range does the ExHiROM flag change the byte,
                                        // to 0xAE instead of 0xAB.
                                        if (sramSize < 8)
                                        {
                                            if (isExHiROM)
                                            {
                                                byte[] swc = { 0x55 };
                                                myport.Write(swc, 0, 1);

                                                byte[] setupConfigByte = { 0xAE };
                                                if (isMini)
                                                {
                                                    myport.Write(setupSoftSerialN64, 0, 1);
                                                }
                                                else
                                                {
                                                    myport.Write(setupSoftSerial, 0, 1);
                                                }
                                                myport.Write(setupConfigByte, 0, 1);
                                            }
                                            else
                                            {
                                                byte[] swc = { 0x55 };
                                                myport.Write(swc, 0, 1);

                                                byte[] setupConfigByte = { 0xAB };
                                                if (isMini)
                                                {
                                                    myport.Write(setupSoftSerialN64, 0, 1);
                                                }
                                                else
                                                {
                                                    myport.Write(setupSoftSerial, 0, 1);
                                                }
                                                myport.Write(setupConfigByte, 0, 1);
                                            }
                                        }
                                        else if (sramSize >= 8 && sramSize < 32)
                                        {
                                            byte[] swc = { 0x55 };
                                            myport.Write(swc, 0, 1);

                                            byte[] setupConfigByte = { 0xAB };
                                            if (isMini)
                                            {
                                                myport.Write(setupSoftSerialN64, 0, 1);
                                            }
                                            else
                                            {
                                                myport.Write(setupSoftSerial, 0, 1);
                                            }
                                            myport.Write(setupConfigByte, 0, 1);
                                        }
                                        else
                                        {
                                            // 32 or more means header byte 5 or higher.
                                            byte[] swc = { 0x55 };
                                            myport.Write(swc, 0, 1);

                                            byte[] setupConfigByte = { 0xAC };
                                            if (isMini)
                                            {
                                                myport.Write(setupSoftSerialN64, 0, 1);
                                            }
                                            else
                                            {
                                                myport.Write(setupSoftSerial, 0, 1);
                                            }
                                            myport.Write(setupConfigByte, 0, 1);
                                        }
                                    }
                                    else
                                    {
                                        // No SRAM in the header, or a manual mapper choice, sends
                                        // 0xAA.
                                        byte[] swc = { 0x55 };
                                        myport.Write(swc, 0, 1);

                                        byte[] setupConfigByte = { 0xAA };
                                        if (isMini)
                                        {
                                            myport.Write(setupSoftSerialN64, 0, 1);
                                        }
                                        else
                                        {
                                            myport.Write(setupSoftSerial, 0, 1);
                                        }
                                        myport.Write(setupConfigByte, 0, 1);
                                    }
                                }
                                else if (snesgame.Length > 0x0040_0000 && sramSize < 32)
                                {
                                    if (isExHiROM)
                                    {
                                        byte[] swc = { 0x55 };
                                        myport.Write(swc, 0, 1);

                                        byte[] setupConfigByte = { 0xAF };
                                        if (isMini)
                                        {
                                            myport.Write(setupSoftSerialN64, 0, 1);
                                        }
                                        else
                                        {
                                            myport.Write(setupSoftSerial, 0, 1);
                                        }
                                        myport.Write(setupConfigByte, 0, 1);
                                    }
                                    else
                                    {
                                        byte[] swc = { 0x55 };
                                        myport.Write(swc, 0, 1);

                                        byte[] setupConfigByte = { 0xAD };
                                        if (isMini)
                                        {
                                            myport.Write(setupSoftSerialN64, 0, 1);
                                        }
                                        else
                                        {
                                            myport.Write(setupSoftSerial, 0, 1);
                                        }
                                        myport.Write(setupConfigByte, 0, 1);
                                    }
                                }
                                else
                                {
                                    byte[] swc = { 0x55 };
                                    myport.Write(swc, 0, 1);

                                    byte[] setupConfigByte = { 0xAD };
                                    if (isMini)
                                    {
                                        myport.Write(setupSoftSerialN64, 0, 1);
                                    }
                                    else
                                    {
                                        myport.Write(setupSoftSerial, 0, 1);
                                    }
                                    myport.Write(setupConfigByte, 0, 1);
                                }
                            }
                            else if (isLoROM)
                            {
                                // LoROM follows the HiROM table, using 0xBA, 0xBE, 0xBB and 0xBC
                                // in the same places.
                                if (snesgame.Length <= 0x0040_0000)
                                {
                                    if (sramSize != 0)
                                    {
                                        if (sramSize < 8)
                                        {
                                            if (isExHiROM)
                                            {
                                                byte[] swc = { 0x55 };
                                                myport.Write(swc, 0, 1);

                                                byte[] setupConfigByte = { 0xBE };
                                                if (isMini)
                                                {
                                                    myport.Write(setupSoftSerialN64, 0, 1);
                                                }
                                                else
                                                {
                                                    myport.Write(setupSoftSerial, 0, 1);
                                                }
                                                myport.Write(setupConfigByte, 0, 1);
                                            }
                                            else
                                            {
                                                byte[] swc = { 0x55 };
                                                myport.Write(swc, 0, 1);

                                                byte[] setupConfigByte = { 0xBB };
                                                if (isMini)
                                                {
                                                    myport.Write(setupSoftSerialN64, 0, 1);
                                                }
                                                else
                                                {
                                                    myport.Write(setupSoftSerial, 0, 1);
                                                }
                                                myport.Write(setupConfigByte, 0, 1);
                                            }
                                        }
                                        else if (sramSize >= 8 && sramSize < 32)
                                        {
                                            byte[] swc = { 0x55 };
                                            myport.Write(swc, 0, 1);

                                            byte[] setupConfigByte = { 0xBB };
                                            if (isMini)
                                            {
                                                myport.Write(setupSoftSerialN64, 0, 1);
                                            }
                                            else
                                            {
                                                myport.Write(setupSoftSerial, 0, 1);
                                            }
                                            myport.Write(setupConfigByte, 0, 1);
                                        }
                                        else
                                        {
                                            byte[] swc = { 0x55 };
                                            myport.Write(swc, 0, 1);

                                            byte[] setupConfigByte = { 0xBC };
                                            if (isMini)
                                            {
                                                myport.Write(setupSoftSerialN64, 0, 1);
                                            }
                                            else
                                            {
                                                myport.Write(setupSoftSerial, 0, 1);
                                            }
                                            myport.Write(setupConfigByte, 0, 1);
                                        }
                                    }
                                    else
                                    {
                                        byte[] swc = { 0x55 };
                                        myport.Write(swc, 0, 1);

                                        byte[] setupConfigByte = { 0xBA };
                                        if (isMini)
                                        {
                                            myport.Write(setupSoftSerialN64, 0, 1);
                                        }
                                        else
                                        {
                                            myport.Write(setupSoftSerial, 0, 1);
                                        }
                                        myport.Write(setupConfigByte, 0, 1);
                                    }
                                }
                                else if (loBankSize == 0x32)
                                {
                                    if (isExHiROM)
                                    {
                                        byte[] swc = { 0x55 };
                                        myport.Write(swc, 0, 1);

                                        byte[] setupConfigByte = { 0xCA };
                                        if (isMini)
                                        {
                                            myport.Write(setupSoftSerialN64, 0, 1);
                                        }
                                        else
                                        {
                                            myport.Write(setupSoftSerial, 0, 1);
                                        }
                                        myport.Write(setupConfigByte, 0, 1);
                                    }
                                }
                                else if (snesgame.Length > 0x0040_0000 && sramSize < 32)
                                {
                                    if (isExHiROM)
                                    {
                                        byte[] swc = { 0x55 };
                                        myport.Write(swc, 0, 1);

                                        byte[] setupConfigByte = { 0xBF };
                                        if (isMini)
                                        {
                                            myport.Write(setupSoftSerialN64, 0, 1);
                                        }
                                        else
                                        {
                                            myport.Write(setupSoftSerial, 0, 1);
                                        }
                                        myport.Write(setupConfigByte, 0, 1);
                                    }
                                    else
                                    {
                                        byte[] swc = { 0x55 };
                                        myport.Write(swc, 0, 1);

                                        byte[] setupConfigByte = { 0xBD };
                                        if (isMini)
                                        {
                                            myport.Write(setupSoftSerialN64, 0, 1);
                                        }
                                        else
                                        {
                                            myport.Write(setupSoftSerial, 0, 1);
                                        }
                                        myport.Write(setupConfigByte, 0, 1);
                                    }
                                }
                                else
                                {
                                    byte[] swc = { 0x55 };
                                    myport.Write(swc, 0, 1);

                                    byte[] setupConfigByte = { 0xBD };
                                    if (isMini)
                                    {
                                        myport.Write(setupSoftSerialN64, 0, 1);
                                    }
                                    else
                                    {
                                        myport.Write(setupSoftSerial, 0, 1);
                                    }
                                    myport.Write(setupConfigByte, 0, 1);
                                }
                            }
                        }
                    }

                    // Success lines appear only if no stage set the error. The elapsed time below
                    // is shown either way.
                    if (!error)
                    {
                        AppendText("OK!");
                        AppendText(Environment.NewLine);
                        AppendText("Write completed successfully!");
                        AppendText(Environment.NewLine);
                        AppendText("Finished writing '" + fileName + "'");
                    }
                    // The port is closed before the time is reported, and again at the end of this
                    // block.
                    myport.Close();

                    sW.Stop();
                    TimeSpan ts = sW.Elapsed;
                    string eTime = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + eTime);

                    // The sound plays whenever this block ran, even if the erase failed.
                    if (!dontPlaySound.Checked)
                    {
                        playSimpleSound();
                    }
                }

                busy = false;

                myport.Close();
            }

            else
            {
                // Reached when detection or ID checks failed. The error message has already been
                // shown.
                myport.Close();
            }

            // snesMulticart is cleared on every path, so the next write is treated as a single
            // game unless the flag is set again.
            busy = false;
            isSNES = false;
            snesMulticart = false;
        }
        #endregion
    }
}
