/*
 * Moves Game Boy Advance save data and ROM images between a file and a cartridge over the serial
 * port myport. Three writers send the bytes in gameboygame to SRAM, Flash or EEPROM, and four
 * dumpers read SRAM, Flash, EEPROM or ROM and append the result to filePath. Each transfer starts
 * with the one-byte setupGBA command and a pause, then a one-byte command and ASCII numbers ended
 * by 'n', then raw data. When isMini is set, data moves in fixed chunks with a one-character
 * handshake per chunk; otherwise writes go as one block per bank and reads in 512-byte chunks.
 * When a method runs (the writers only when enable is true) it reports through SetText and
 * AppendText, updates progressBar1 through BeginInvoke, closes myport, and clears busy and its own
 * mode flag.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using System.Diagnostics;
using System.Management;
using Microsoft.VisualBasic;
using System.Media;
using System.Threading;
using System.IO;
using System.Drawing;
using RetroBlaster2._0._1.Properties;

namespace RetroBlaster2._0._1 // 2.2.7
{
    public partial class RetroBlaster : Form
    {
        /// <summary>
        /// Writes gameboygame to the cartridge's SRAM. A cartridge whose ID bytes match the pattern
        /// that sets isBlaster accepts 512, 8192, 32768 or 65536 bytes and is first filled with
        /// 0xFF; any other cartridge needs exactly 32768 bytes. Nothing runs when enable is false,
        /// not even the flag resets at the end.
        /// </summary>
        private void write_GBA_SRAM(bool enable)
        {
            // Set by any size rule below; when true, the data phase is skipped and the port is
            // only closed.
            bool abort = false;

            if (enable)
            {

                bool isBlaster = false;
                // Length of the save already loaded into gameboygame; every size rule below works
                // from it.
                int fileSize = gameboygame.Length;
                // Byte count announced to the programmer and then sent; it stays 0 when the size
                // is refused.
                int writeSize = 0;

                // Every command sequence in this file starts with setupGBA followed by a pause
                // before the command byte.
                myport.Write(setupGBA, 0, 1);
                Thread.Sleep(1000);

                // Requests the ID. After half a second four bytes are read, and ReadByte blocks
                // until each byte arrives or the port's read timeout throws.
                myport.Write(idGBA, 0, 1);
                Thread.Sleep(500);

                int id1 = myport.ReadByte();
                int id2 = myport.ReadByte();
                int id3 = myport.ReadByte();
                int id4 = myport.ReadByte();


                // Bytes are formatted as uppercase hex without padding, so 0x01 becomes "1" and
                // 0xC2 becomes "C2"; that is why the test below compares against "1" and not "01".
                String idreturn1 = id1.ToString("X");
                String idreturn2 = id2.ToString("X");
                String idreturn3 = id3.ToString("X");
                String idreturn4 = id4.ToString("X");

                // The isBlaster pattern is a first byte of C2 or 1 together with a second byte of
                // 7E; any other pair is treated as an ordinary cartridge.
                if ((idreturn1 != "C2" && idreturn1 != "1") || idreturn2 != "7E")
                {
                    isBlaster = false;
                }
                else
                {

                    // Leftover input and output are discarded only on a match, before the blanking
                    // write.
                    myport.DiscardInBuffer();
                    myport.DiscardOutBuffer();
                    isBlaster = true;
                }

                // Timing starts before the blanking step, so the reported elapsed time includes
                // it.
                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();

                // Only a size accepted below blanks the Blaster: a refused file keeps the old save.
                if (isBlaster && (fileSize == 512 | fileSize == 8192 | fileSize == 32768 | fileSize == 65536))
                {
                    // Builds a 64KB buffer of 0xFF bytes, one byte at a time, used to blank the
                    // whole save area before the real data goes in.
                    byte[] blank_byte = new byte[1] { 255 };
                    byte[] blank_full_bank = new byte[65536];

                    for (int i = 0; i < 65536; i = i + 1)
                    {
                        System.Array.ConstrainedCopy(blank_byte, 0, blank_full_bank, i, 1);
                    }

                    // With isMini set, the header announces 65536 bytes, then 32 chunks of 2048
                    // bytes follow, each waiting for one reply character before the next is sent.
                    if (isMini == true)
                    {
                        myport.Write(writeGBASRAM, 0, 1);
                        myport.Write("65536" + "n");
                        for (int i = 0; i < 65536; i = i + 2048)
                        {
                            myport.Write(blank_full_bank, i, 2048);
                            myport.ReadChar();
                        }
                    }
                    else
                    {
                        // Otherwise the same header is followed by the whole 65536-byte buffer in
                        // one Write.
                        myport.Write(writeGBASRAM, 0, 1);
                        myport.Write("65536" + "n");
                        myport.Write(blank_full_bank, 0, blank_full_bank.Length);
                    }
                }

                // Size rules when isBlaster is set: 512, 8192, 32768 and 65536 pass unchanged;
                // 65537 to 131072 get their own refusal message; every other size is refused as
                // possibly corrupt.
                if (isBlaster)
                {
                    if (fileSize < 32768)
                    {
                        if (fileSize == 512 | fileSize == 8192)
                        {
                            writeSize = fileSize;
                        }
                        else
                        {
                            SetText("File size invalid, possibly corrupt save file. Cancelled.");
                            abort = true;
                        }
                    }
                    else if (fileSize == 32768)
                    {
                        writeSize = fileSize;
                    }
                    else if (fileSize >= 65536 & fileSize <= 131072)
                    {
                        // For example a 131072-byte file lands here and is refused, while exactly
                        // 65536 is accepted.
                        if (fileSize > 65536)
                        {
                            abort = true;
                            SetText("Cannot write saves larger than 64KB to GBA Blaster.");
                        }
                        else
                        {
                            writeSize = fileSize;
                        }

                    }
                    else
                    {
                        SetText("File size invalid, possibly corrupt save file. Cancelled.");
                        abort = true;
                    }
                }
                else
                {
                    // Ordinary cartridges take exactly 32KB; even 512 or 8192 bytes are refused
                    // here.
                    if (fileSize != 32768)
                    {
                        SetText("Invalid file size. SRAM save files need to be 32KB on normal GBA games.");
                        abort = true;
                    }
                    else
                    {
                        writeSize = 32768; // write full 32KB for normal saves
                    }
                }

                if (!abort)
                {
                    if (isBlaster)
                        SetText("Writing save file, please wait...");
                    else
                        SetText("Writing SRAM, please wait...");

                    // Clears pending output before the header for the real data is sent.
                    myport.DiscardOutBuffer();

                    // progressBar1 belongs to the UI thread, so each change to it in this file
                    // goes through BeginInvoke, which queues the change and returns at once.
                    progressBar1.BeginInvoke(
            (Action)(() =>
            {
                progressBar1.Maximum = writeSize;
            }));

                    // The write restarts with setup, the command byte and the byte count as text,
                    // e.g. "32768n" for a 32KB save.
                    myport.Write(setupGBA, 0, 1);
                    Thread.Sleep(1000);

                    myport.Write(writeGBASRAM, 0, 1);
                    myport.Write(writeSize + "n");

                    // With isMini set, data goes in 2048-byte chunks, each confirmed by one
                    // character read back before the next.
                    if (isMini == true)
                    {
                        // Of the accepted sizes only 512 reaches here: the save is copied into a
                        // 2048-byte buffer and the remaining 1536 bytes are zero-filled, so one
                        // whole chunk is sent even though the header announced writeSize.
                        if (gameboygame.Length < 2048)
                        {
                            byte[] blankbyte = new byte[1] { 0 };
                            byte[] blankbuffer = new byte[2048];
                            // create a full buffer first with the save data
                            System.Array.ConstrainedCopy(gameboygame, 0, blankbuffer, 0, gameboygame.Length);
                            for (int i = gameboygame.Length; i < 2048; i++)
                            {
                                System.Array.ConstrainedCopy(blankbyte, 0, blankbuffer, i, 1);
                            }
                            myport.Write(blankbuffer, 0, 2048);
                            myport.ReadChar();
                        }
                        else
                        {
                            // write large file
                            for (int i = 0; i < writeSize; i = i + 2048)
                            {
                                // writeSize is a multiple of 2048 on this path, so the chunks
                                // cover it exactly: 8192 bytes is 4 chunks, 32768 is 16, 65536 is
                                // 32.
                                myport.Write(gameboygame, i, 2048);
                                myport.ReadChar();
                            }
                        }
                    }
                    else
                    {
                        // Without isMini, exactly writeSize bytes from the start of gameboygame go
                        // in one Write.
                        myport.Write(gameboygame, 0, writeSize);
                    }

                    // The bar is reset and then stepped in 16-byte increments with a 1 ms sleep
                    // each; for 32768 bytes that is 2048 updates. It runs after the data has been
                    // handed to the port, so it paces the display instead of tracking the
                    // transfer.
                    progressBar1.BeginInvoke(
            (Action)(() =>
            {
                progressBar1.Value = 0;
            })); for (int i = 0; i < writeSize; i = i + 16)
                    {
                        System.Threading.Thread.Sleep(1);
                        progressBar1.BeginInvoke(
            (Action)(() =>
            {
                progressBar1.Value = i;
            }));
                    }

                    AppendText(Environment.NewLine);
                    AppendText("Write completed successfully!");
                    AppendText(Environment.NewLine);
                    AppendText("Finished writing '" + fileName + "'");
                    // The port is closed before the timing report; each path through this method
                    // that runs closes it.
                    myport.Close();
                    stopWatch.Stop();
                    TimeSpan ts = stopWatch.Elapsed;
                    // Shows minutes, seconds and hundredths; hours are passed but not used by the
                    // format. E.g. 83.456 s gives 01:23.45, since 456 ms / 10 is 45.
                    String elapsedTime = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    // A sound is played when the dontPlaySound box is unchecked.
                    if (dontPlaySound.Checked == false)
                    {
                        playSimpleSound();
                    }
                }
                else
                {
                    myport.Close();
                }

                // Clears the SRAM mode flag and busy on both the abort and the success path.
                isGBA = false;
                this.busy = false;
            }
        }

        /// <summary>
        /// Writes a 64KB or 128KB Flash save. The file size is checked first, then the chip ID read
        /// from the cartridge decides the real size, and the two must agree before the chip is
        /// erased and written one 64KB bank at a time.
        /// </summary>
        private void write_GBA_Flash(bool enable)
        {
            bool abort = false;

            if (enable)
            {
                // Starts from the file's size; replaced below by the size implied by the chip ID.
                int flashSize = 0;

                if (gameboygame.Length == 65536)
                {
                    flashSize = 65536;
                }
                else if (gameboygame.Length == 131072)
                {
                    flashSize = 131072;
                }
                else
                {
                    MessageBox.Show("The selected Flash save is an invalid file size. Size must be 64KB or 128KB.");
                    abort = true;
                }

                if (!abort)
                {
                    // 2.2get the Flash size from the ID
                    myport.Write(setupGBA, 0, 1);
                    Thread.Sleep(1000);

                    // 2.2 new method of getting IDs for Flash
                    myport.Write(idGBAFlash, 0, 1);
                    Thread.Sleep(200);

                    // After 200 ms ReadExisting returns whatever text has arrived, so the ID is
                    // matched by substring and not by position.
                    string flashID = myport.ReadExisting();

                    // Only replies containing one of eight listed hex strings are accepted; any
                    // other reply, including an empty one, stops the write.
                    if ((!flashID.Contains("BFD4")) && (!flashID.Contains("C21C")) && (!flashID.Contains("321B")) && (!flashID.Contains("1F3D")) && (!flashID.Contains("6213")) && (!flashID.Contains("C209")) && (!flashID.Contains("1362")) && (!flashID.Contains("09C2")))
                    {
                        SetText("Flash type on cartridge not recognized. Try cleaning your game, or this game might use a different save type. ID says: " + flashID);
                        AppendText(Environment.NewLine);
                        AppendText("Please see the RetroBlaster User Guide for help identifying GBA save types. If using a GBA Blaster, ");
                        AppendText("use the 'Write Save' button for it.");
                        abort = true;
                    }

                    if (!abort)
                    {
                        // Four of the accepted strings mark a 128KB chip; the other four mean
                        // 64KB.
                        if ((flashID.Contains("6213")) | (flashID.Contains("C209")) | (flashID.Contains("1362")) | (flashID.Contains("09C2")))
                        {
                            flashSize = 131072;
                        }
                        else
                        {
                            flashSize = 65536;
                        }
                    }
                }

                // E.g. a 65536-byte file on a chip whose ID says 128KB stops here before anything
                // is erased.
                if ((!abort) && (gameboygame.Length != flashSize))
                {
                    SetText("Size mismatch. The filesize of the save you're writing doesn't match the Flash size on the cartridge.");
                    abort = true;
                }

                if (!abort)
                {
                    Stopwatch stopWatch = new Stopwatch();
                    stopWatch.Start();

                    String flashSizeText;


                    if (flashSize == 65536)
                        flashSizeText = "512Kbit";
                    else
                        flashSizeText = "1Mbit";

                    SetText("Erasing GBA Flash save...");
                    myport.DiscardOutBuffer();

                    progressBar1.BeginInvoke(
            (Action)(() =>
            {
                progressBar1.Maximum = gameboygame.Length;
            }));

                    myport.Write(setupGBA, 0, 1);
                    Thread.Sleep(1000);

                    // Erasing must come before writing. ReadChar blocks for the programmer's
                    // one-character reply, and only a value of 1 counts as success; any other
                    // reply aborts the write.
                    myport.Write(eraseGBAFlash, 0, 1);
                    if (myport.ReadChar() == 1)
                        AppendText("OK!");
                    else
                    {
                        AppendText(Environment.NewLine);
                        AppendText("FAILED!");

                        abort = true;

                    }

                    if (!abort)
                    {
                        AppendText(Environment.NewLine);
                        AppendText("Writing GBA " + flashSizeText + " Flash save...");

                        // 128KB path: each bank is selected with switchGBAFlashBank, then written
                        // with a start value and a length of 65536.
                        if (gameboygame.Length > 65536)
                        {
                            progressBar1.BeginInvoke(
            (Action)(() =>
            {
                progressBar1.Value = 0;
            }));

                            myport.Write(setupGBA, 0, 1);
                            myport.Write(switchGBAFlashBank, 0, 1);
                            // The bank number goes as ASCII "0" followed by the 'n' terminator.
                            myport.Write("0" + "n");

                            myport.Write(setupGBA, 0, 1);
                            myport.Write(writeGBAFlash, 0, 1);
                            // For bank 0 the two numbers are start 0 and length 65536.
                            myport.Write("0" + "n");
                            myport.Write("65536" + "n");
                            // With isMini set, each bank goes as 32 chunks of 2048 bytes with one
                            // reply character each.
                            if (isMini == true)
                            {
                                for (int i = 0; i < 65536; i = i + 2048)
                                {
                                    myport.Write(gameboygame, i, 2048);
                                    myport.ReadChar();
                                }
                            }
                            else
                            {
                                myport.Write(gameboygame, 0, 65536);
                            }

                            progressBar1.BeginInvoke(
            (Action)(() =>
            {
                // Shows half the bar once bank 0 is sent.
                progressBar1.Value = 65536;
            }));

                            myport.Write(setupGBA, 0, 1);
                            myport.Write(switchGBAFlashBank, 0, 1);
                            myport.Write("1" + "n");

                            myport.Write(setupGBA, 0, 1);
                            myport.Write(writeGBAFlash, 0, 1);
                            // Bank 1 is written with 65536 as the start value, and its data comes
                            // from the upper half of gameboygame, bytes 65536 to 131071.
                            myport.Write("65536" + "n");
                            myport.Write("65536" + "n");
                            if (isMini == true)
                            {
                                for (int i = 65536; i < 131072; i = i + 2048)
                                {
                                    myport.Write(gameboygame, i, 2048);
                                    myport.ReadChar();
                                }
                            }
                            else
                            {
                                myport.Write(gameboygame, 65536, 65536);
                            }

                            progressBar1.BeginInvoke(
            (Action)(() =>
            {
                progressBar1.Value = 131072;
            }));
                        }
                        else
                        {

                            // 64KB path: a single write with start 0 and length 65536; no bank
                            // switch is sent.
                            myport.Write(setupGBA, 0, 1);
                            myport.Write(writeGBAFlash, 0, 1);
                            myport.Write("0" + "n");
                            myport.Write("65536" + "n");
                            if (isMini == true)
                            {
                                for (int i = 0; i < 65536; i = i + 2048)
                                {
                                    myport.Write(gameboygame, i, 2048);
                                    myport.ReadChar();
                                }
                            }
                            else
                            {
                                // gameboygame.Length is 65536 here, since the size check above
                                // passed.
                                myport.Write(gameboygame, 0, gameboygame.Length);
                            }
                        }

                        progressBar1.BeginInvoke(
            (Action)(() =>
            {
                progressBar1.Value = 0;
            }));

                        AppendText("OK!");
                        AppendText(Environment.NewLine);
                        AppendText("Finished writing '" + fileName + "'");
                        myport.Close();
                        stopWatch.Stop();
                        TimeSpan ts = stopWatch.Elapsed;
                        String elapsedTime = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                        AppendText(Environment.NewLine);
                        AppendText("Elapsed Time: " + elapsedTime);
                        if (dontPlaySound.Checked == false)
                        {
                            playSimpleSound();
                        }
                    }
                }
                else
                {
                    myport.Close();
                }

                // Clears the Flash mode flag and busy on every path that runs with enable true.
                isGBAFlash = false;
                this.busy = false;
            }
        }

        /// <summary>
        /// Reads a 64KB or 128KB Flash save from the cartridge and appends it to filePath. The size
        /// comes only from the chip ID. The enable argument is not consulted, so the dump always
        /// runs.
        /// </summary>
        private void dump_GBA_Flash(bool enable)
        {
            bool abort = false;

            int dumpSize = 0;
            // Chunk size per request: 2048 bytes with isMini, 512 otherwise; both divide 65536,
            // which the bank switch below depends on.
            int dumpIncrement = isMini ? 2048 : 512;

            // 2.2get the Flash size from the ID
            myport.Write(setupGBA, 0, 1);
            Thread.Sleep(1000);

            // 2.2 new method of getting IDs for Flash
            myport.Write(idGBAFlash, 0, 1);
            Thread.Sleep(200);

            string flashID = myport.ReadExisting();

            // The dump accepts six ID strings.
            if ((!flashID.Contains("BFD4")) && (!flashID.Contains("C21C")) && (!flashID.Contains("321B")) && (!flashID.Contains("1F3D")) && (!flashID.Contains("6213")) && (!flashID.Contains("C209")))
            {
                SetText("Flash type not recognized. Flash ID error: " + flashID);
                AppendText(Environment.NewLine);
                AppendText("Try cleaning your cartridge connector, or email TalreLia support for assistance. If using a GBA Blaster, you");
                AppendText(" need to select SRAM for dumping save data.");
                abort = true;
            }

            // The raw ID text is shown whether or not it was recognized, and MessageBox.Show holds
            // this thread until the box is dismissed.
            MessageBox.Show("Flash ID: " + flashID);

            if (!abort)
            {

                // Two of the accepted strings mean 128KB; the others mean 64KB.
                if ((flashID.Contains("6213")) | (flashID.Contains("C209")))
                {
                    dumpSize = 131072;
                }
                else
                {
                    dumpSize = 65536;
                }
            }

            // ******** GBA FLASH DUMP CODE STARTS *********
            if (!abort)
            {
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();
                String flashSizeText;

                if (dumpSize == 65536)
                    flashSizeText = "512Kbit";
                else
                    flashSizeText = "1Mbit";

                SetText("Dumping GBA " + flashSizeText + " FLASH, please wait...");

                myport.Write(setupGBA, 0, 1);
                Thread.Sleep(1000);

                // A 128KB dump starts by selecting bank 0.
                if (dumpSize == 131072)
                {
                    myport.Write(switchGBAFlashBank, 0, 1);
                    myport.Write("0" + "n");
                }

                // Clears input left by setup and the bank command before any chunk is read.
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                int incoming = 0;
                // Holds the whole dump in memory; nothing is written to disk until every chunk has
                // arrived.
                byte[] incomingData = new byte[dumpSize];

                progressBar1.BeginInvoke(
                (Action)(() =>
                {
                    progressBar1.Maximum = dumpSize;
                }));

                progressBar1.BeginInvoke(
                (Action)(() =>
                {
                    progressBar1.Value = 0;
                }));

                incoming = 0;
                // Each pass asks for one chunk at the address in incoming, sent as ASCII digits
                // plus 'n', then waits for the whole chunk. With 512-byte chunks a 64KB chip takes
                // 128 passes.
                while (incoming < dumpSize)
                {
                    myport.Write(dumpGBAFlash, 0, 1);
                    myport.Write(incoming + "n");

                    progressBar1.BeginInvoke(
       (Action)(() =>
       {
           progressBar1.Value = incoming;
       }));
                    // Spins without sleeping until dumpIncrement bytes are buffered, so the Read
                    // below gets a full chunk in one call.
                    do { } while (myport.BytesToRead < dumpIncrement);
                    myport.Read(incomingData, incoming, dumpIncrement); //512 lines
                    if (isMini == true)
                    {
                        // With isMini set, 'k' is sent after each chunk is taken in.
                        myport.Write("k");
                    }
                    // After the last chunk of bank 0, bank 1 is selected. Input is then cleared so
                    // that bank-switch traffic is not read as save data.
                    if ((dumpSize == 131072) && (incoming + dumpIncrement == 65536))
                    {
                        // With 2048-byte chunks the switch happens when incoming is 63488, since
                        // 63488 + 2048 = 65536; with 512-byte chunks it happens at 65024.
                        myport.Write(switchGBAFlashBank, 0, 1);
                        myport.Write("1" + "n");
                        System.Threading.Thread.Sleep(500);

                        myport.DiscardInBuffer();
                        myport.DiscardOutBuffer();
                    }

                    // The address keeps rising past 65536 after the switch, and the data fills the
                    // upper half of incomingData.
                    incoming = incoming + dumpIncrement;
                }

                // FileMode.Append creates the file if needed and adds to its end, so the size
                // check below passes only when the file was empty or absent before the dump.
                FileStream saveGBAFlash = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                saveGBAFlash.Write(incomingData, 0, dumpSize);
                saveGBAFlash.Flush();
                saveGBAFlash.Close();

                Thread.Sleep(3000);

                // The only success test is the file length equalling dumpSize; the content is not
                // compared.
                if (new FileInfo(filePath).Length != dumpSize)
                {
                    AppendText(Environment.NewLine);
                    AppendText("Flash dump failed! File is the wrong size. Disconnect and reconnect the programmer, and try again.");
                    stopWatch.Stop();
                    TimeSpan ts = stopWatch.Elapsed;
                    String elapsedTime = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    myport.Close();
                }
                else
                {
                    AppendText(Environment.NewLine);
                    AppendText("Flash dump of '" + fileName + "' completed successfully!");
                    stopWatch.Stop();
                    TimeSpan ts = stopWatch.Elapsed;
                    String elapsedTime = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    myport.Close();
                }

                if (dontPlaySound.Checked == false)
                {
                    playSimpleSound();
                }
            }
            else
            {
                myport.Close();
            }

            // Clears the Flash mode flag and busy on both outcomes.
            isGBAFlash = false;
            this.busy = false;
        }

        /// <summary>
        /// Writes a 512-byte or 8KB EEPROM save. It refuses a cartridge whose ID bytes match the
        /// pattern that sets isBlaster in the SRAM writer and points the user to the 'Write Save'
        /// button instead.
        /// </summary>
        private void write_GBA_EEPROM(bool enable)
        {
            bool abort = false;

            if (enable)
            {
                int eepromSize = 0;

                // Only the two exact sizes pass; any other size stops before the port is touched.
                if (gameboygame.Length == 512)
                {
                    eepromSize = 512;
                }

                else if (gameboygame.Length == 8192)
                {
                    eepromSize = 8192;
                }
                else
                {
                    SetText("The selected EEPROM save is an invalid file size, must be 512bytes or 8KBytes.");
                    abort = true;
                }

                if (!abort)
                {
                    myport.Write(setupGBA, 0, 1);
                    Thread.Sleep(1000);

                    myport.Write(idGBA, 0, 1);
                    Thread.Sleep(500);

                    int id1 = myport.ReadByte();
                    int id2 = myport.ReadByte();
                    int id3 = myport.ReadByte();
                    int id4 = myport.ReadByte();


                    String idreturn1 = id1.ToString("X");
                    String idreturn2 = id2.ToString("X");
                    String idreturn3 = id3.ToString("X");
                    String idreturn4 = id4.ToString("X");

                    // The logic is the reverse of the SRAM writer: no match lets the write go on,
                    // a match aborts it.
                    if ((idreturn1 != "C2" && idreturn1 != "1") || idreturn2 != "7E")
                    {
                        abort = false;
                    }
                    else
                    {
                        SetText("GBA Blaster found, use the 'Write Save' button for this. Aborting.");
                        abort = true;
                    }
                }

                if (!abort)
                {

                    Stopwatch stopWatch = new Stopwatch();
                    stopWatch.Start();

                    String eepromSizeText;

                    // Labels are in kilobits: 512 bytes × 8 = 4096 bits gives 4K, 8192 bytes × 8 =
                    // 65536 bits gives 64K.
                    if (eepromSize == 512)
                    {
                        eepromSizeText = "4K";
                    }
                    else
                    {
                        eepromSizeText = "64K";
                    }

                    SetText("Writing GBA " + eepromSizeText + " EEPROM, please wait...");
                    myport.DiscardOutBuffer();

                    progressBar1.BeginInvoke(
            (Action)(() =>
            {
                progressBar1.Maximum = gameboygame.Length;
            }));

                    myport.Write(setupGBA, 0, 1);
                    Thread.Sleep(1000);

                    myport.Write(writeGBAEEPROM, 0, 1);
                    // The count is sent in 128-byte units: 512 / 128 = 4 and 8192 / 128 = 64, the
                    // same numbers the EEPROM dumper sends.
                    myport.Write(((eepromSize / 128).ToString()) + "n"); // write EEPROM body command
                    // 2.2 Added write chunks, since progressBar was so hard to do here. Programmer counts in chunks of 512 for the write.


                    if (isMini)
                    {
                        int z;
                        // With isMini set, the data goes in 512-byte chunks with one reply
                        // character each, so 8KB takes 16 round trips and the bar moves once per
                        // chunk.
                        for (z = 0; z < gameboygame.Length; z = z + 512)
                        {
                            myport.Write(gameboygame, z, 512);
                            myport.ReadChar();
                            progressBar1.BeginInvoke(
            (Action)(() =>
            {
                progressBar1.Value = z;
            }));
                        }
                    }
                    else
                    {
                        // Without isMini, the data goes in one Write, and the bar is shown at half
                        // before it and full after it, since no progress comes back during it.
                        progressBar1.BeginInvoke(
            (Action)(() =>
            {
                progressBar1.Value = gameboygame.Length / 2;
            }));

                        myport.Write(gameboygame, 0, gameboygame.Length);

                        progressBar1.BeginInvoke(
            (Action)(() =>
            {
                progressBar1.Value = gameboygame.Length;
            }));
                    }

                    progressBar1.BeginInvoke(
            (Action)(() =>
            {
                progressBar1.Value = 0;
            }));

                    // reset the bar

                    AppendText(Environment.NewLine);
                    AppendText("Write completed successfully!");
                    AppendText(Environment.NewLine);
                    AppendText("Finished writing '" + fileName + "'");
                    myport.Close();
                    stopWatch.Stop();
                    TimeSpan ts = stopWatch.Elapsed;
                    String elapsedTime = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    if (dontPlaySound.Checked == false)
                    {
                        playSimpleSound();
                    }
                }
                else
                {
                    myport.Close();
                }

                // Clears the EEPROM mode flag and busy; skipped entirely when enable is false.
                isGBAEEPROM = false;
                this.busy = false;
            }
        }

        /// <summary>
        /// Reads a 512-byte or 8KB EEPROM and appends it to filePath. It first aborts if the ID
        /// matches the isBlaster pattern, then reads 8KB to decide the size, then dumps again at
        /// that size.
        /// </summary>
        private void dump_GBA_EEPROM(bool enable)
        {
            bool abort = false;

            int dumpSize = 0;

            // check and see if this is SRAM
            myport.Write(setupGBA, 0, 1);
            Thread.Sleep(1000);

            SendUSBCommand(idGBA);

            Thread.Sleep(500);

            // The same four-byte ID read and pattern as in the writers; here a match aborts the
            // dump.
            int id1 = myport.ReadByte();
            int id2 = myport.ReadByte();
            int id3 = myport.ReadByte();
            int id4 = myport.ReadByte();


            String idreturn1 = id1.ToString("X");
            String idreturn2 = id2.ToString("X");
            String idreturn3 = id3.ToString("X");
            String idreturn4 = id4.ToString("X");

            if ((idreturn1 != "C2" && idreturn1 != "1") || idreturn2 != "7E")
            {
                abort = false;
            }
            else
            {
                SetText("Possible GBA Blaster detected. Select SRAM for dumping save data - and also dump the game ROM if you're planning to use with an emulator or other flash cart. Aborting.");
                abort = true;
            }

            // determine eeprom size
            if (!abort)
            {
                // Size probe: asks for 64 units and reads 8192 bytes in sixteen 512-byte chunks,
                // sending 'k' after each when isMini is set. The probe data is not kept.
                myport.Write(dumpGBAEEPROM, 0, 1);
                myport.Write("64" + "n");


                byte[] incomingData = new byte[8192];
                for (int i = 0; i < 8192; i = i + 512)
                {

                    do { } while (myport.BytesToRead < 512);
                    myport.Read(incomingData, i, 512); //512 lines

                    if (isMini == true)
                    {
                        myport.Write("k");
                    }
                }

                byte[] checkBuffer = new byte[512];
                byte[] checkBuffer2 = new byte[512];
                Array.ConstrainedCopy(incomingData, 0, checkBuffer, 0, 512);
                Array.ConstrainedCopy(incomingData, 512, checkBuffer2, 0, 512);

                // If bytes 0 to 511 equal bytes 512 to 1023 the chip is taken as 512 bytes,
                // otherwise as 8KB.
                if (checkBuffer.SequenceEqual(checkBuffer2))
                {
                    dumpSize = 512;
                }
                else
                {
                    dumpSize = 8192;
                }
            }

            // ******** GBA EEPROM DUMP CODE STARTS *********
            if (!abort)
            {
                // Discards anything left over from the probe before the real dump.
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();
                String eepromSizeText;
                if (dumpSize == 512)
                {
                    eepromSizeText = "4Kbit";
                }
                else
                {
                    eepromSizeText = "64Kbit";
                }

                SetText("Dumping GBA " + eepromSizeText + " EEPROM, please wait...");

                myport.Write(setupGBA, 0, 1);
                Thread.Sleep(1000);

                int incoming = 0;
                byte[] incomingData = new byte[dumpSize];

                progressBar1.BeginInvoke(
            (Action)(() =>
            {
                progressBar1.Maximum = dumpSize;
            }));

                progressBar1.BeginInvoke(
            (Action)(() =>
            {
                progressBar1.Value = 0;
            }));


                // The second request uses the same units as the writer: 4 for 512 bytes, 64 for
                // 8192.
                myport.Write(dumpGBAEEPROM, 0, 1); // send second eeprom dump command
                myport.Write(((dumpSize == 512) ? 4 : 64) + "n");

                incoming = 0;
                // Reads in fixed 512-byte chunks whether or not isMini is set; 8KB takes 16
                // chunks, 512 bytes just one.
                while (incoming < dumpSize)
                {

                    progressBar1.BeginInvoke(
            (Action)(() =>
            {
                progressBar1.Value = incoming;
            }));

                    do { } while (myport.BytesToRead < 512);
                    myport.Read(incomingData, incoming, 512); //512 lines
                    if (isMini == true)
                    {
                        myport.Write("k");
                    }
                    incoming = incoming + 512;
                }

                // As in the other dumps, data is appended, so the length check passes only on a
                // file that started empty.
                FileStream saveGBAEEPROM = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                saveGBAEEPROM.Write(incomingData, 0, dumpSize);
                saveGBAEEPROM.Flush();
                saveGBAEEPROM.Close();

                Thread.Sleep(3000);

                if (new FileInfo(filePath).Length != dumpSize)
                {
                    AppendText(Environment.NewLine);
                    AppendText("EEPROM dump failed! File is the wrong size. Disconnect and reconnect the programmer, and try again.");
                    stopWatch.Stop();
                    TimeSpan ts = stopWatch.Elapsed;
                    String elapsedTime = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    myport.Close();
                }
                else
                {
                    AppendText(Environment.NewLine);
                    AppendText("EEPROM dump of '" + fileName + "' completed successfully!");
                    stopWatch.Stop();
                    TimeSpan ts = stopWatch.Elapsed;
                    String elapsedTime = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    myport.Close();
                }

                if (dontPlaySound.Checked == false)
                {
                    playSimpleSound();
                }
            }
            else
            {
                myport.Close();
            }

            // Clears the EEPROM mode flag and busy on both outcomes.
            isGBAEEPROM = false;
            this.busy = false;
        }

        /// <summary>
        /// Reads 32KB or 64KB of SRAM and appends it to filePath. No ID check is made: abort starts
        /// at 0 and nothing changes it, and enable is not consulted.
        /// </summary>
        private void dump_GBA_SRAM(bool enable)
        {
            int abort = 0;

            if (abort == 0)
            {
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();
                SetText("Dumping SRAM, please wait...");

                myport.Write(setupGBA, 0, 1);
                Thread.Sleep(1000);

                int dumpSize = 0;
                // Chunk size per request: 2048 bytes with isMini, 512 otherwise.
                int incomingIncrement = isMini ? 2048 : 512; // incoming read chunk size

                // The size comes from the file name: a path containing ".sav" anywhere dumps 65536
                // bytes, any other path 32768.
                if (filePath.Contains(".sav"))
                {
                    dumpSize = 65536;
                }
                else
                {
                    dumpSize = 32768;
                }

                int incoming = 0;
                byte[] incomingData = new byte[dumpSize];

                progressBar1.BeginInvoke(
              (Action)(() =>
              {
                  progressBar1.Maximum = dumpSize;
              }));

                progressBar1.BeginInvoke(
              (Action)(() =>
              {
                  progressBar1.Value = 0;
              }));

                incoming = 0;
                // Each pass sends the address of the next chunk, so 32KB takes 64 requests at 512
                // bytes or 16 at 2048.
                while (incoming < dumpSize)
                {
                    myport.Write(dumpGBASRAM, 0, 1);
                    myport.Write(incoming + "n");

                    progressBar1.BeginInvoke(
                  (Action)(() =>
                  {
                      progressBar1.Value = incoming;
                  }));

                    // This wait sleeps 1 ms between checks of the buffered byte count, unlike the
                    // Flash dump's wait.
                    do
                    {
                        System.Threading.Thread.Sleep(1);
                    } while (myport.BytesToRead < incomingIncrement);

                    myport.Read(incomingData, incoming, incomingIncrement); //512 lines

                    if (isMini == true)
                    {
                        myport.Write("k"); // request next packet from RBMini
                    }

                    incoming = incoming + incomingIncrement;

                }

                FileStream saveGBASRAM = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                saveGBASRAM.Write(incomingData, 0, dumpSize);
                saveGBASRAM.Flush();
                saveGBASRAM.Close();

                Thread.Sleep(3000);

                if (new FileInfo(filePath).Length != dumpSize)
                {
                    AppendText(Environment.NewLine);
                    AppendText("SRAM dump failed! File is the wrong size. Disconnect and reconnect the programmer, and try again.");
                    stopWatch.Stop();
                    TimeSpan ts = stopWatch.Elapsed;
                    String elapsedTime = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    myport.Close();
                }
                else
                {
                    AppendText(Environment.NewLine);
                    AppendText("SRAM dump of '" + fileName + "' completed successfully!");
                    stopWatch.Stop();
                    TimeSpan ts = stopWatch.Elapsed;
                    String elapsedTime = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    myport.Close();
                }

                if (dontPlaySound.Checked == false)
                {
                    playSimpleSound();
                }
            }
            else
            {
                myport.Close();
            }

            // Clears the SRAM mode flag and busy.
            isGBA = false;
            this.busy = false;
        }

        /// <summary>
        /// Dumps a ROM whose size comes from one of three sources: a number typed by the user, a
        /// lookup of the header's game code in the gba resource text, or a probe that reads one
        /// chunk at each 1MB step. The whole ROM is buffered in memory, then appended to filePath.
        /// </summary>
        private void dump_GBA_ROM(bool enable)
        {
            bool abort = false;
            // True only when the probe found the size; the dump then uses sizeBytes instead of
            // sizeMbText.
            bool sizeProbed = false;

            // Size in MB as text, filled by the input box or the resource lookup and parsed again
            // when the dump starts.
            string sizeMbText = "";
            int sizeBytes = 0;

            int dumpIncrement = isMini ? 2048 : 512;

            if (manualGBAROMsize.Checked)
            {
                // An empty or cancelled input, or text that Convert.ToInt16 below cannot take as a
                // whole number, stops the dump.
                sizeMbText = Microsoft.VisualBasic.Interaction.InputBox("Please enter the size of the game being dumped in Megabytes (MB). See User Guide for more info.", "Rom Size", "", -1, -1);

                // TryParse only validates here; the number is parsed again by Convert.ToInt16 when
                // the dump starts.
                if (String.IsNullOrEmpty(sizeMbText) || !Int16.TryParse(sizeMbText, out _))
                {
                    abort = true;
                    SetText("No file size entered.");

                }
            }
            else
            {

                // Two buffers take the chunks from alternate 1MB steps, so each new read can be
                // compared with the one before it.
                byte[] evenNumberExample = new byte[dumpIncrement]; // 2.2 increased from 512 to dumpIncrement
                byte[] oddNumberExample = new byte[dumpIncrement];

                byte[] checkBuffer = new byte[dumpIncrement]; // 2.2 increased from 512 to dumpIncrement

                bool keepGoing = true;
                bool even_odd = true;

                // send the setup command
                myport.Write(setupGBA, 0, 1); //setup command
                System.Threading.Thread.Sleep(300);
                //write address
                myport.Write(dumpGBAROM, 0, 1); //dump command
                // Reads the first chunk at address 0 to get the cartridge header.
                myport.Write("0" + "n"); // set address via serial to prepare for dump

                do { System.Threading.Thread.Sleep(1); } while (myport.BytesToRead < dumpIncrement);
                myport.Read(checkBuffer, 0, dumpIncrement);

                if (isMini == true)
                {
                    myport.Write("k"); // request next packet from RBMini
                }

                // Bytes 172 to 175 (0xAC to 0xAF) of the header form the four-character ASCII game
                // code.
                byte[] gameCodeBytes = new byte[] { checkBuffer[172], checkBuffer[173], checkBuffer[174], checkBuffer[175] };
                String gameCode = System.Text.Encoding.ASCII.GetString(gameCodeBytes);

                // IndexOf finds the first place the code appears in the resource text, and the
                // size is taken relative to it.
                if (Properties.Resources.gba.Contains(gameCode))
                {
                    // The size is the two characters starting five past the code: with the code at
                    // index 100, start is 105 and end is 108, so Substring(105, 2) reads
                    // characters 105 and 106.
                    int start = Properties.Resources.gba.IndexOf(gameCode) + 5;
                    int end = Properties.Resources.gba.IndexOf(gameCode) + 8;

                    sizeMbText = Properties.Resources.gba.Substring(start, end - start - 1);
                    // Text such as "16" gives 16 × 1048576 = 16777216 bytes; sizeProbed stays
                    // false, so the dump later parses sizeMbText again.
                    sizeBytes = Convert.ToInt16(sizeMbText) * (1024 * 1024);
                }
                else
                {
                    // keepGoing is only cleared together with a break, and the for loop always
                    // breaks by its last step, so this outer loop runs once.
                    while (keepGoing)
                    {
                        // Steps the address by 1MB up to 31MB, reading one chunk per step into the
                        // even or the odd buffer in turn.
                        for (int i = 0; i < 33554432; i = i + (1048576))
                        {

                            myport.Write(dumpGBAROM, 0, 1);
                            myport.Write(i.ToString() + "n");

                            do { System.Threading.Thread.Sleep(1); } while (myport.BytesToRead < dumpIncrement);

                            if (even_odd)
                                myport.Read(evenNumberExample, 0, dumpIncrement);
                            else
                                myport.Read(oddNumberExample, 0, dumpIncrement);

                            even_odd = !even_odd;

                            // Compares the last two reads, the chunks at i and at i - 1MB. A match
                            // sets the size to i - 1MB: if the chunks at 3MB and 4MB match, the
                            // size is 3MB.
                            if (evenNumberExample.SequenceEqual(oddNumberExample))
                            {
                                sizeBytes = i - (1048576);

                                sizeProbed = true;
                                keepGoing = false;
                                break;
                            }
                            else // 32MB is max size, return 32
                            {
                                // 32505856 is 31 × 1048576, the last step; reaching it without a
                                // match gives the full 32MB.
                                if (i == 32505856)
                                {
                                    sizeBytes = 33554432; //32MB
                                    sizeProbed = true;
                                    keepGoing = false;
                                    break;
                                }
                            }

                            // With isMini set, 'k' is sent only when the loop goes on; a break
                            // skips it.
                            if (isMini == true)
                            {
                                myport.Write("k");
                            }

                        }
                    }
                }

            }

            // An abort here can only come from the manual-size input.
            if (!abort)
            {
                // initial clean
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();

                myport.Write(setupGBA, 0, 1); //setup command
                Thread.Sleep(1000);

                // try and dump the ROM now

                int customDumpSize;

                // Both sources end as a whole number of MB: the probed byte count is divided back
                // down, the text is parsed.
                if (sizeProbed)
                {
                    customDumpSize = (sizeBytes / 1024 / 1024);
                }
                else
                {

                    customDumpSize = Convert.ToInt16(sizeMbText);
                }


                // E.g. 8MB gives 8388608 bytes; both the bar's maximum and the read buffer use
                // this value.
                int dumpSize = customDumpSize * (1024 * 1024);

                SetText("Dumping " + customDumpSize + "MB ROM...");

                progressBar1.BeginInvoke(
                (Action)(() =>
                {
                    progressBar1.Maximum = dumpSize;
                }));

                progressBar1.BeginInvoke(
              (Action)(() =>
              {
                  progressBar1.Value = 0;
              }));

                byte[] incomingData = new byte[dumpSize];
                int incoming = 0;
                // Requests each chunk by address; a 16MB ROM takes 8192 requests at 2048 bytes or
                // 32768 at 512.
                while (incoming < dumpSize)
                {
                    myport.Write(dumpGBAROM, 0, 1);
                    myport.Write(incoming.ToString() + "n");

                    progressBar1.BeginInvoke(
              (Action)(() =>
              {
                  progressBar1.Value = incoming;
              }));

                    do { System.Threading.Thread.Sleep(1); } while (myport.BytesToRead < dumpIncrement);
                    myport.Read(incomingData, incoming, dumpIncrement); //512 lines

                    if (isMini == true)
                    {
                        myport.Write("k");
                    }
                    incoming = incoming + dumpIncrement;
                }

                // Appended like the save dumps, so the length check passes only for a file that
                // started empty.
                FileStream saveGBAFile = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                saveGBAFile.Write(incomingData, 0, dumpSize);
                saveGBAFile.Flush();
                saveGBAFile.Close();

                Thread.Sleep(3000);


                if (new FileInfo(filePath).Length != dumpSize)
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump failed! Dump is the wrong size. Disconnect and reconnect the programmer, and try again.");
                    stopWatch.Stop();
                    TimeSpan ts = stopWatch.Elapsed;
                    String elapsedTime = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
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
                    String elapsedTime = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    // Here the sound plays only on success, while the save dumps play it on either
                    // outcome.
                    if (dontPlaySound.Checked == false)
                    {
                        playSimpleSound();
                    }
                    myport.Close();
                }
            }
            else
            {
                // Reached only when the manual size was empty, cancelled or not a whole number.
                MessageBox.Show("Please enter a dump size first.");
                myport.Close();
            }

            // Clears the mode flag and busy on both paths.
            isGBA = false;
            this.busy = false;
        }

    }
}
