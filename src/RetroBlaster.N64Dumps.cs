/*
 * Dumps an N64 cartridge's EEPROM, SRAM or FlashRAM save, or its ROM, over the serial port myport
 * and appends the result to the file at filePath. Each dump method follows the same outline.
 * Unless a manual option is checked, it reads one header block and takes the four bytes at offsets
 * 59 to 62 as ASCII text. It looks that key up in the n64ids resource table to learn the save type
 * or ROM size, then requests the image block by block, writes it to the file and judges success by
 * the file's length. The isMini flag picks the header and ROM block size, 2048 bytes against 512,
 * and makes the code send a "k" after each block read. On the cancel path and the dump path alike,
 * each method ends by closing myport and clearing busy and its own isN64 flag.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.IO.Ports;
using System.Net.Http;
using System.IO;
using System.Management;
using System.Diagnostics;
using System.Deployment.Application;

namespace RetroBlaster2._0._1
{
    public partial class RetroBlaster : Form
    {
        /// <summary>
        /// Identifies the programmer board, gets the EEPROM size from the header table or a prompt,
        /// then reads the image and appends it to filePath. The size text "4" or "16" becomes an
        /// image of eep_pages bytes, 512 or 2048.
        /// </summary>
        private void dumpN64EEPROMSave(bool enable)
        {
            // The header block is 2048 bytes on the Mini and 512 otherwise. The header loop below
            // reads exactly one block of this size.
            int bufferSize = isMini ? 2048 : 512;
            byte[] header = new byte[bufferSize];
            // Sends one identification command byte. The reply is read as three lines, and only
            // the first line is compared afterwards.
            myport.Write(idN64Blaster, 0, 1);
            // ReadLine splits on this exact two-character text, a slash and the letter n, so each
            // reply line must end with it or ReadLine keeps waiting.
            myport.NewLine = "/n";
            string idCheck1 = myport.ReadLine();
            string missilefull = myport.ReadLine();
            string missilemini = myport.ReadLine();
            string EEPROMSize = "";
            bool cancelsave = false;
            bool blaster = false;

            // An ID line of "01" or "C2" selects the dumpN64BlasterEEPROM command further down.
            // Any other reply uses dumpN64EEPROM.
            if ((idCheck1 == "01") || (idCheck1 == "C2"))
            {
                blaster = true;
            }

            // With manualN64SaveType unchecked, the size comes from the cartridge header. With it
            // checked, no header is read and the user types the size.
            if (manualN64SaveType.Checked == false)
            {
                // setupN64 is sent first, and given one second, before the header request.
                myport.Write(setupN64, 0, 1);
                Thread.Sleep(1000);
                int incoming = 0;

                // The Mini gets a single request with the count 2048 before the loop. The other
                // board gets its request inside the loop, with the offset 0.
                if (isMini == true)
                {
                    myport.Write(dumpN64, 0, 1);
                    myport.Write(2048 + "n");
                }

                incoming = 0;
                // Starts at 0 and steps by bufferSize against a limit of bufferSize, so the body
                // runs exactly once and fills header from offset 0.
                for (incoming = 0; incoming < bufferSize; incoming += bufferSize)
                {
                    if (isMini == false)
                    {
                        myport.Write(dumpN64, 0, 1);
                        myport.Write(incoming + "n");
                    }
                    int bytes = bufferSize;
                    // Spins without sleeping, and with no time limit, until a whole block is
                    // buffered, so the Read below finds all bufferSize bytes waiting.
                    do
                    {
                    }
                    while (myport.BytesToRead < bufferSize);

                    myport.Read(header, incoming, bytes);

                    if (isMini == true)
                    {
                        // The Mini needs an acknowledge after each block before it sends the next
                        // one.
                        myport.Write("k");
                    }
                }

                // The four bytes at offsets 59 to 62 form the lookup key, and ASCII turns each
                // byte into one character of it.
                byte[] gameid = { (header[59]), (header[60]), (header[61]), (header[62]) };
                string gameIdText = System.Text.Encoding.ASCII.GetString(gameid);
                string idTable = Properties.Resources.n64ids;

                if (idTable.Contains(gameIdText))
                {
                    // In the table, the character 8 positions after the start of the first match
                    // of the key is a one-character save-type code.
                    int charLocation = idTable.IndexOf(gameIdText) + 8;
                    string EEPROMid = idTable.Substring(charLocation, 1);
                    // Codes "5" and "6" map to the sizes "4" and "16". Every other code cancels
                    // the dump, with a message only for "0", "1" and "4".
                    if (EEPROMid == "5")
                    {
                        EEPROMSize = "4";
                    }
                    else if (EEPROMid == "6")
                    {
                        EEPROMSize = "16";
                    }
                    else
                    {
                        switch (EEPROMid)
                        {
                            case "0":
                                MessageBox.Show("This game uses controller pak saves, and those cannot currently be dumped with the RetroBlaster.");
                                break;
                            case "1":
                                MessageBox.Show("This game uses SRAM saves. Please use the 'Dump SRAM' button.");
                                break;
                            case "4":
                                MessageBox.Show("This game uses FlashRAM saves. Please use the 'Dump FlashRAM' button.");
                                break;
                        }
                        cancelsave = true;
                    }
                }
                else
                {
                    MessageBox.Show("Game header not recognized. Need to manually enter EEPROM size.");
                    // An empty entry or Cancel in the InputBox returns an empty string, which
                    // cancels, as does text that is no Int16. Any other text goes on to
                    // Convert.ToInt16 further down.
                    EEPROMSize = Microsoft.VisualBasic.Interaction.InputBox("Please enter a '4' for 4K EEPROM size, or '16' for 16K EEPROM size.", "EEPROM Size", "", -1, -1);
                    if (string.IsNullOrEmpty(EEPROMSize) || !short.TryParse(EEPROMSize, out _))
                    {
                        MessageBox.Show("You need to enter a EEPROM size.");
                        cancelsave = true;
                    }
                }
            }
            else
            {
                // Same prompt and check as for an unrecognized header, used here because the user
                // chose to enter the save type manually.
                EEPROMSize = Microsoft.VisualBasic.Interaction.InputBox("Please enter a '4' for 4K EEPROM size, or '16' for 16K EEPROM size.", "EEPROM Size", "", -1, -1);
                if (string.IsNullOrEmpty(EEPROMSize) || !short.TryParse(EEPROMSize, out _))
                {
                    MessageBox.Show("You need to enter a EEPROM size.");
                    cancelsave = true;
                }
            }


            if (cancelsave == false)
            {
                // Drops bytes still waiting from the identification and header exchange, so they
                // neither count toward the BytesToRead checks nor land in the image.
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                Stopwatch ExtractTimer = new Stopwatch();
                ExtractTimer.Start();

                SetText("Dumping " + EEPROMSize + "K EEPROM, please wait...");
                int incoming = 0;
                // Convert.ToInt16 parses the size text. "4" gives eepromsize 4096 and eep_pages
                // 512, and "16" gives 16384 and 2048. eep_mem holds eep_pages bytes, which is also
                // the file length checked at the end.
                int eeproKBSize = Convert.ToInt16(EEPROMSize);
                int eepromsize = eeproKBSize * 1024;
                int eep_pages = eepromsize / 8;
                byte[] eep_mem = new byte[eep_pages];

                // BeginInvoke queues the change on the progress bar's UI thread and returns at
                // once, so the read loop never waits for the bar.
                progressBar1.BeginInvoke((Action)(() =>
                {
                    progressBar1.Maximum = (eep_pages);
                }));

                progressBar1.BeginInvoke((Action)(() =>
                {
                    progressBar1.Value = 0;
                }));

                // The non-Mini board is switched to setclock16MHz, with a half-second pause, for
                // the EEPROM read, and back to setclock8MHz after it.
                if (isMini == false)
                {
                    myport.Write(setclock16MHz, 0, 1);
                    Thread.Sleep(500);
                }

                // FileMode.Append writes after any existing content, so the final length check
                // passes only when the file was empty or absent beforehand. The stream stays open
                // during the whole read.
                FileStream output_file_stream_EEP = new FileStream(filePath, FileMode.Append, FileAccess.Write);

                if (blaster == true)
                {
                    myport.Write(dumpN64BlasterEEPROM, 0, 1);
                    // The number sent after the command is eep_pages / 8: 64 for size 4 and 256
                    // for size 16. It ends with the letter n, like every number this code sends.
                    myport.Write((eep_pages / 8) + "n");

                    incoming = 0;
                    // Reads 512 bytes per pass, so size 4 takes one pass and size 16 takes four,
                    // with incoming at 0, 512, 1024 and 1536.
                    while (incoming < (eep_pages))
                    {
                        int bytes = 512;
                        // The lambda captures the variable incoming, not its current value, so the
                        // bar shows whatever incoming holds when the queued call runs.
                        progressBar1.BeginInvoke((Action)(() =>
                        {
                            progressBar1.Value = incoming;
                        }));
                        // Sleeps one millisecond per check while waiting for a full 512-byte
                        // block. There is no time limit.
                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < 512);

                        myport.Read(eep_mem, incoming, bytes);

                        if (isMini == true)
                        {
                            myport.Write("k");
                        }
                        incoming += 512;
                    }
                    // Writes all eep_pages bytes, then flushes and closes inside the branch, so
                    // the file is complete before its length is measured.
                    output_file_stream_EEP.Write(eep_mem, 0, (eep_pages));
                    output_file_stream_EEP.Flush();
                    output_file_stream_EEP.Close();
                }
                else
                {
                    // Same block loop as the branch above. Only the command byte differs.
                    myport.Write(dumpN64EEPROM, 0, 1);
                    myport.Write((eep_pages / 8) + "n");

                    incoming = 0;
                    while (incoming < (eep_pages))
                    {
                        int bytes = 512;
                        progressBar1.BeginInvoke((Action)(() =>
                        {
                            progressBar1.Value = incoming;
                        }));
                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < 512);

                        myport.Read(eep_mem, incoming, bytes);

                        if (isMini == true)
                        {
                            myport.Write("k");
                        }
                        incoming += 512;
                    }
                    output_file_stream_EEP.Write(eep_mem, 0, (eep_pages));
                    output_file_stream_EEP.Flush();
                    output_file_stream_EEP.Close();
                }

                if (isMini == false)
                {
                    myport.Write(setclock8MHz, 0, 1);
                }

                // Pauses three seconds before measuring the file.
                Thread.Sleep(3000);
                // Any length other than eep_pages is reported as a failure. Both outcomes print
                // the elapsed time and close myport.
                if (new FileInfo(filePath).Length != eep_pages)
                {
                    AppendText(Environment.NewLine);
                    AppendText("EEPROM dump failed! File is the wrong size. Disconnect and reconnect the programmer, and try again.");
                    ExtractTimer.Stop();
                    TimeSpan ts = ExtractTimer.Elapsed;
                    // The format shows only arguments 1, 2 and 3: minutes, seconds and hundredths.
                    // Hours, argument 0, are left out. For 75.437 s, Minutes is 1, Seconds is 15
                    // and 437 / 10 is 43, shown as "01:15.43".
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
                    AppendText("EEPROM dump of '" + fileName + "' completed successfully!");
                    ExtractTimer.Stop();
                    TimeSpan ts = ExtractTimer.Elapsed;
                    string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}",
                    ts.Hours, ts.Minutes, ts.Seconds,
                    ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    myport.Close();
                }
                // The completion sound plays when the dontPlaySound box is unchecked.
                if (dontPlaySound.Checked == false)
                {
                    playSimpleSound();
                }
            }
            else
                myport.Close();
            // Both flags are cleared after a cancel as well as after a dump.
            isN64EEPROM = false;
            busy = false;
        }

        /// <summary>
        /// Checks the header table for a save type that rules out SRAM, then reads a fixed
        /// 32768-byte image in 512-byte requests and appends it to filePath.
        /// </summary>
        private void dumpN64SRAMSave(bool enable)
        {
            bool cancelsave = false;
            int bufferSize = isMini ? 2048 : 512;
            byte[] header = new byte[bufferSize];

            // The header read matches the EEPROM method's one-block read. With manualN64SaveType
            // checked, it is skipped and the dump goes ahead directly.
            if (manualN64SaveType.Checked == false)
            {
                myport.Write(setupN64, 0, 1);
                Thread.Sleep(1000);

                if (isMini == true)
                {
                    myport.Write(dumpN64, 0, 1);
                    myport.Write(2048 + "n");
                }

                for (int incoming = 0; incoming < bufferSize; incoming += bufferSize)
                {
                    if (isMini == false)
                    {
                        myport.Write(dumpN64, 0, 1);
                        myport.Write(incoming + "n");
                    }
                    int bytes = bufferSize;
                    do
                    {
                    }
                    while (myport.BytesToRead < bufferSize);

                    myport.Read(header, incoming, bytes);

                    if (isMini == true)
                    {
                        myport.Write("k");
                    }
                }

                byte[] gameid = { (header[59]), (header[60]), (header[61]), (header[62]) };
                string gameIdText = System.Text.Encoding.ASCII.GetString(gameid);
                string idTable = Properties.Resources.n64ids;

                // Only codes "0", "4", "5" and "6" cancel. An SRAM code, any other code or a key
                // missing from the table lets the dump proceed without a message.
                if (idTable.Contains(gameIdText))
                {
                    int charLocation = idTable.IndexOf(gameIdText) + 8;
                    string EEPROMid = idTable.Substring(charLocation, 1);
                    switch (EEPROMid)
                    {
                        case "0":
                            MessageBox.Show("This game uses controller pak saves, and those cannot currently be dumped with the RetroBlaster.");
                            cancelsave = true;
                            break;
                        case "4":
                            MessageBox.Show("This game uses FlashRAM saves. Please use the 'Dump FlashRAM' button.");
                            cancelsave = true;
                            break;
                        case "5":
                            MessageBox.Show("This game uses 4K EEPROM saves. Please use the 'Dump EEPROM' button.");
                            cancelsave = true;
                            break;
                        case "6":
                            MessageBox.Show("This game uses 16K EEPROM saves. Please use the 'Dump EEPROM' button.");
                            cancelsave = true;
                            break;
                    }
                }
            }
            if (cancelsave == false)
            {
                // Clears leftovers from the header exchange so stale bytes cannot satisfy the
                // BytesToRead check.
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                Stopwatch ExtractTimer = new Stopwatch();
                ExtractTimer.Start();
                SetText("Dumping SRAM, please wait...");

                // setupN64 is sent again, with its one-second pause, even when the header step has
                // already sent it.
                myport.Write(setupN64, 0, 1);
                Thread.Sleep(1000);
                int incoming = 0;
                // 32768 bytes in 512-byte blocks is 64 requests. Each request sends dumpN64SRAM
                // and the byte offset, such as "512n" for the second block.
                int fileSize = 32768;
                byte[] sramBuffer = new byte[fileSize];

                progressBar1.BeginInvoke((Action)(() =>
                {
                    progressBar1.Maximum = (fileSize);
                }));

                progressBar1.BeginInvoke((Action)(() =>
                {
                    progressBar1.Value = 0;
                }));

                incoming = 0;
                while (incoming < fileSize)
                {
                    myport.Write(dumpN64SRAM, 0, 1);
                    myport.Write(incoming + "n");
                    int bytes = 512;
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = incoming;
                    }));
                    do
                    {
                        Thread.Sleep(1);
                    } while (myport.BytesToRead < 512);

                    // Copies the block to its own offset, so sramBuffer is filled in order from 0
                    // to 32767.
                    myport.Read(sramBuffer, incoming, bytes);

                    if (isMini == true)
                    {
                        myport.Write("k");
                    }

                    incoming += 512;
                }

                // The whole image is written at once after the read. Append mode means a non-empty
                // existing file makes the length check fail.
                FileStream output_file_stream = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                output_file_stream.Write(sramBuffer, 0, fileSize);
                output_file_stream.Flush();
                output_file_stream.Close();

                Thread.Sleep(3000);
                // The file length must equal 32768 for success.
                if (new FileInfo(filePath).Length != fileSize)
                {
                    AppendText(Environment.NewLine);
                    AppendText("SRAM dump failed! Disconnect and reconnect the programmer, and try again.");
                    ExtractTimer.Stop();
                    TimeSpan ts = ExtractTimer.Elapsed;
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
                    AppendText("SRAM dump of '" + fileName + "' completed successfully!");
                    ExtractTimer.Stop();
                    TimeSpan ts = ExtractTimer.Elapsed;
                    string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}",
                    ts.Hours, ts.Minutes, ts.Seconds,
                    ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    myport.Close();
                }
                // Unlike dumpN64ROM, the sound here plays after a failed dump as well as after a
                // successful one.
                if (dontPlaySound.Checked == false)
                {
                    playSimpleSound();
                }
            }
            else
                myport.Close();
            // Cleared after a cancel as well as after a dump.
            isN64SRAM = false;
            busy = false;
        }

        /// <summary>
        /// Reads a 131072-byte FlashRAM image, using one of two request schemes chosen by a reply
        /// character, and appends it to filePath.
        /// </summary>
        private void dumpN64FlashRAMSave(bool enable)
        {
            bool cancelsave = false;
            // flashBuffer holds the whole 131072-byte image, and header holds only the header block.
            byte[] flashBuffer = new byte[131072];
            int fileSize = 131072;
            int bufferSize = isMini ? 2048 : 512;
            byte[] header = new byte[bufferSize];

            // Same one-block header read as the other save methods, skipped when manualN64SaveType
            // is checked.
            if (manualN64SaveType.Checked == false)
            {
                myport.Write(setupN64, 0, 1);
                Thread.Sleep(1000);

                if (isMini == true)
                {
                    myport.Write(dumpN64, 0, 1);
                    myport.Write(2048 + "n");
                }

                for (int incoming = 0; incoming < bufferSize; incoming += bufferSize)
                {
                    if (isMini == false)
                    {
                        myport.Write(dumpN64, 0, 1);
                        myport.Write(incoming + "n");
                    }
                    int bytes = bufferSize;
                    do
                    {
                    }
                    while (myport.BytesToRead < bufferSize);

                    myport.Read(header, incoming, bytes);

                    if (isMini == true)
                    {
                        myport.Write("k");
                    }
                }

                byte[] gameid = { (header[59]), (header[60]), (header[61]), (header[62]) };
                string gameIdText = System.Text.Encoding.ASCII.GetString(gameid);
                string idTable = Properties.Resources.n64ids;

                if (idTable.Contains(gameIdText))
                {
                    int charLocation = idTable.IndexOf(gameIdText) + 8;
                    string EEPROMid = idTable.Substring(charLocation, 1);
                    // Codes "0", "1", "5" and "6" cancel. A FlashRAM code, any other code or an
                    // unknown key lets the dump proceed.
                    switch (EEPROMid)
                    {
                        case "0":
                            MessageBox.Show("This game uses controller pak saves, and those cannot currently be dumped with the RetroBlaster.");
                            cancelsave = true;
                            break;
                        case "1":
                            MessageBox.Show("This game uses SRAM saves. Please use the 'Dump SRAM' button.");
                            cancelsave = true;
                            break;
                        case "5":
                            MessageBox.Show("This game uses 4K EEPROM saves. Please use the 'Dump EEPROM' button.");
                            cancelsave = true;
                            break;
                        case "6":
                            MessageBox.Show("This game uses 16K EEPROM saves. Please use the 'Dump EEPROM' button.");
                            cancelsave = true;
                            break;
                    }
                }
            }

            if (cancelsave == false)
            {
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                Stopwatch ExtractTimer = new Stopwatch();
                ExtractTimer.Start();
                SetText("Dumping FlashRAM, please wait...");


                // Sends getN64FlashRAMType and waits a second. ReadChar then takes one character
                // of the reply, decoded with the port's encoding.
                myport.Write(getN64FlashRAMType, 0, 1);
                Thread.Sleep(1000);

                // 0x02 selects 128-byte requests addressed by half the byte offset. Any other
                // character selects 512-byte requests addressed by the byte offset.
                if (myport.ReadChar() == 0x02)
                {
                    int incoming = 0;
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Maximum = (fileSize);
                    }));

                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = 0;
                    }));

                    incoming = 0;
                    while (incoming < fileSize)
                    {
                        myport.Write(dumpN64FlashRAM, 0, 1);
                        // The number sent is incoming / 2, so the block at byte 256 is requested
                        // as "128n". 131072 / 128 gives 1024 requests.
                        myport.Write((incoming / 2) + "n");
                        int bytes = 128;
                        progressBar1.BeginInvoke((Action)(() =>
                        {
                            progressBar1.Value = incoming;
                        }));
                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < 128);

                        myport.Read(flashBuffer, incoming, bytes);

                        if (isMini == true)
                        {
                            myport.Write("k");
                        }

                        incoming += 128;
                    }
                }
                else
                {
                    int incoming = 0;
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Maximum = (fileSize);
                    }));

                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = 0;
                    }));

                    incoming = 0;
                    while (incoming < fileSize)
                    {
                        // 131072 / 512 gives 256 requests, each carrying the plain byte offset.
                        myport.Write(dumpN64FlashRAMOther, 0, 1);
                        myport.Write(incoming + "n");
                        int bytes = 512;
                        progressBar1.BeginInvoke((Action)(() =>
                        {
                            progressBar1.Value = incoming;
                        }));
                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < 512);

                        myport.Read(flashBuffer, incoming, bytes);

                        if (isMini == true)
                        {
                            myport.Write("k");
                        }

                        incoming += 512;
                    }
                }

                // Both schemes fill the same flashBuffer, which is written in full. Success
                // requires the file to end up exactly 131072 bytes long.
                FileStream output_file_stream = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                output_file_stream.Write(flashBuffer, 0, fileSize);
                output_file_stream.Flush();
                output_file_stream.Close();

                Thread.Sleep(3000);
                if (new FileInfo(filePath).Length != fileSize)
                {
                    AppendText(Environment.NewLine);
                    AppendText("FlashRAM dump failed! File is the wrong size. Disconnect and reconnect the programmer, and try again.");
                    ExtractTimer.Stop();
                    TimeSpan ts = ExtractTimer.Elapsed;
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
                    AppendText("FlashRAM dump of '" + fileName + "' completed successfully!");

                    ExtractTimer.Stop();
                    TimeSpan ts = ExtractTimer.Elapsed;
                    string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}",
                    ts.Hours, ts.Minutes, ts.Seconds,
                    ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    myport.Close();
                }
                // The sound plays whether the length check passed or failed.
                if (dontPlaySound.Checked == false)
                {
                    playSimpleSound();
                }
            }
            else
                myport.Close();
            isN64FlashRAM = false;
            busy = false;
        }

        /// <summary>
        /// Gets the ROM size in megabytes from the header table or a prompt, reads that many bytes,
        /// swaps each byte pair when little_endian is set, and appends the result to filePath.
        /// </summary>
        private void dumpN64ROM(bool enable)
        {
            bool cancelsave = false;
            int bufferSize = isMini ? 2048 : 512;
            byte[] header = new byte[bufferSize];
            string sizeInMegs = "";

            int dumpsize = 0;

            // With manualN64ROMsize checked, no header is read and only the typed size is used.
            if (manualN64ROMsize.Checked == true)
            {
                sizeInMegs = Microsoft.VisualBasic.Interaction.InputBox("Please enter the size of the game being dumped in Megabytes (MB).", "ROM Size", "", -1, -1);
                if (string.IsNullOrEmpty(sizeInMegs) || !short.TryParse(sizeInMegs, out short megs) || megs < 1 || megs > 2047)
                {
                    cancelsave = true;
                }
                else
                {
                    dumpsize = Convert.ToInt16(sizeInMegs);
                }
            }
            else
            {
                // Without the manual option, the header is read in the same one-block way as in
                // the save methods.
                myport.Write(setupN64, 0, 1);
                Thread.Sleep(1000);

                if (isMini == true)
                {
                    myport.Write(dumpN64, 0, 1);
                    myport.Write(2048 + "n");
                }

                for (int incoming = 0; incoming < bufferSize; incoming += bufferSize)
                {
                    if (isMini == false)
                    {
                        myport.Write(dumpN64, 0, 1);
                        myport.Write(incoming + "n");
                    }
                    int bytes = bufferSize;
                    do
                    {
                    }
                    while (myport.BytesToRead < bufferSize);

                    myport.Read(header, incoming, bytes);

                    if (isMini == true)
                    {
                        myport.Write("k");
                    }
                }

                byte[] gameid = { (header[59]), (header[60]), (header[61]), (header[62]) };
                string gameIdText = System.Text.Encoding.ASCII.GetString(gameid);
                string idTable = Properties.Resources.n64ids;


                if (idTable.Contains(gameIdText))
                {
                    // The size is the two characters 5 and 6 positions after the start of the key,
                    // since the length is (8 - 5) - 1 = 2. The text "32" gives dumpsize 32.
                    int charLocation_Start = idTable.IndexOf(gameIdText) + 5;
                    int charLocation_End = idTable.IndexOf(gameIdText) + 8;
                    sizeInMegs = idTable.Substring(charLocation_Start, ((charLocation_End - charLocation_Start) - 1));
                    dumpsize = Convert.ToInt16(sizeInMegs);
                }
                else
                {
                    // A key not in the table falls back to the same prompt and 1 to 2047 check as
                    // the manual option.
                    MessageBox.Show("Game header not recognized. Need to manually enter ROM size.");
                    sizeInMegs = Microsoft.VisualBasic.Interaction.InputBox("Please enter the size of the game being dumped in Megabytes (MB).", "ROM Size", "", -1, -1);
                    if (string.IsNullOrEmpty(sizeInMegs) || !short.TryParse(sizeInMegs, out short megs) || megs < 1 || megs > 2047)
                    {
                        cancelsave = true;
                    }
                    else
                    {
                        dumpsize = Convert.ToInt16(sizeInMegs);
                    }
                }
            }

            if (cancelsave == false)
            {
                SetText("Dumping " + dumpsize + "MByte ROM...");
                // Clears header leftovers before the ROM request so the first block starts clean.
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                Stopwatch ExtractTimer = new Stopwatch();
                ExtractTimer.Start(); 

                int incoming = 0;

                // setupN64 is sent again after the buffers are cleared, before the ROM request.
                myport.Write(setupN64, 0, 1);
                Thread.Sleep(1000);

                // romSizeMb * 1024 * 1024 is the byte count used for the buffer, the bar maximum,
                // the loop limit and the length check. 32 gives 33554432.
                int romSizeMb = Convert.ToInt16(sizeInMegs);

                progressBar1.BeginInvoke((Action)(() =>
                {
                    progressBar1.Maximum = (romSizeMb * 1024 * 1024);
                }));

                progressBar1.BeginInvoke((Action)(() =>
                {
                    progressBar1.Value = 0;
                }));

                byte[] romBuffer = new byte[romSizeMb * 1024 * 1024];

                // The Mini gets one request with the total length and then a "k" after each
                // 2048-byte block. The other board gets a request with the byte offset for each
                // 512-byte block. For 8 MB that is 4096 blocks on the Mini and 16384 requests
                // otherwise.
                if (isMini == true)
                {
                    myport.Write(dumpN64, 0, 1);
                    myport.Write(romBuffer.Length + "n");
                }

                incoming = 0;
                // The length is a whole number of megabytes, so it divides evenly into 512- and
                // 2048-byte blocks and the last Read ends exactly at the buffer's end.
                while (incoming < (romSizeMb * 1024 * 1024))
                {
                    if (isMini == false)
                    {
                        myport.Write(dumpN64, 0, 1);
                        myport.Write(incoming + "n");
                    }
                    int bytes = bufferSize;
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = incoming;
                    }));
                    // Spins without sleeping, and with no time limit, until a full block is
                    // buffered.
                    do
                    {
                    }
                    while (myport.BytesToRead < bufferSize);

                    myport.Read(romBuffer, incoming, bytes);

                    if (isMini == true)
                    {
                        myport.Write("k");
                    }

                    incoming += bufferSize;
                }

                AppendText("OK!");
                FileStream output_file_stream = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                // With little_endian set, each pair of bytes is swapped before writing, so A B C D
                // becomes B A D C. The length is even, so i + 1 always stays inside the buffer.
                if (little_endian == true)
                {
                    byte[] swappedRom = new byte[romBuffer.Length];

                    for (int i = 0; i < romBuffer.Length; i += 2)
                    {
                        Array.ConstrainedCopy(romBuffer, i + 1, swappedRom, i + 0, 1);
                        Array.ConstrainedCopy(romBuffer, i + 0, swappedRom, i + 1, 1);
                    }
                    output_file_stream.Write(swappedRom, 0, romBuffer.Length);
                }
                else
                {
                    output_file_stream.Write(romBuffer, 0, (romSizeMb * 1024 * 1024));
                }
                output_file_stream.Flush();
                output_file_stream.Close();

                Thread.Sleep(3000);
                // A length other than the megabyte count times 1048576 counts as a failure. Append
                // mode makes any earlier content in the file fail this check.
                if (new FileInfo(filePath).Length != (romSizeMb * 1024 * 1024))
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump failed! Dump is the wrong size. Disconnect and reconnect the programmer, and try again.");
                    ExtractTimer.Stop();
                    TimeSpan ts = ExtractTimer.Elapsed;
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
                    ExtractTimer.Stop();
                    TimeSpan ts = ExtractTimer.Elapsed;
                    string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}",
                    ts.Hours, ts.Minutes, ts.Seconds,
                    ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    // Here the sound plays only after a successful dump.
                    if (dontPlaySound.Checked == false)
                    {
                        playSimpleSound();
                    }
                    myport.Close();
                }
            }
            else
            {
                // Reached when the size prompt came back empty, or with no whole number of 1 to 2047
                // MB (the most whose size * 1024 * 1024 fits an int).
                MessageBox.Show("Must enter a dump size first.");
                myport.Close();
            }
            // Cleared after a cancel as well as after a dump.
            isN64ROM = false;
            busy = false;
        }
    }
}
