/*
 * Transfers NES cartridge data over the serial port `myport`. It can dump 8KB of PRG-RAM from
 * 0x6000–0x7FFF to a file, write an 8KB save back to that range, and dump MMC3 PRG and CHR banks
 * behind a generated iNES header. The dumps follow one pattern. They send a one-byte command, then
 * numeric arguments as decimal text ending in 'n'. They poll `BytesToRead` until a full packet is
 * buffered and copy it into an array, which is appended to `filePath`. Packet size comes from
 * `isMini` (2048 or 512). Progress goes to `progressBar1` through `BeginInvoke`, and text to
 * `SetText`/`AppendText`. The finishing paths close `myport` and clear the shared `busy` and
 * `isNES` flags.
 */
using Microsoft.VisualBasic;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;

namespace RetroBlaster2._0._1
{
    public partial class RetroBlaster : Form
    {
        /// <summary>
        /// Dumps 8KB of PRG-RAM by asking for it packet by packet at CPU addresses 0x6000 through
        /// 0x7FFF. The packets are gathered in one buffer and appended to `filePath` in a single
        /// write, and then the file's total length is checked.
        /// </summary>
        private void NES_MMC4_Save_dump(bool enable)
        {
            // Emptying both buffers first means `BytesToRead` counts only bytes sent in reply to
            // this dump's requests. Leftover bytes would otherwise satisfy the first poll early
            // and shift every packet in the buffer.
            myport.DiscardInBuffer();
            myport.DiscardOutBuffer();

            // 8192 / 2048 = 4 requests when `isMini`, and 8192 / 512 = 16 requests otherwise.
            int packetsize = (isMini) ? 2048 : 512;
            int sramSize = 8 * 1024;

            // `Append` adds after any existing contents, and the length test further down expects
            // the whole file to be exactly 8192 bytes. For the dump to pass, the file must
            // therefore start empty.
            FileStream fst = new FileStream(filePath,
                                            FileMode.Append,
                                            FileAccess.Write);

            //start timer now
            Stopwatch sw = new Stopwatch();
            sw.Start();

            //dump PRG first (always 8KB)
            SetText("Dumping PRG-RAM...");
            // The setup command is one byte, followed by a one-second pause before the first read
            // request is sent.
            myport.Write(setupNES, 0, 1);
            System.Threading.Thread.Sleep(1000);

            int incoming = 0,
                count = 0;

            byte[] prgram = new byte[sramSize];

            progressBar1.BeginInvoke((Action)(() =>
            {
                // The bar's `Value` is set to the CPU address being read, not the offset into the
                // buffer, so `Maximum` is 8192 + 24576 = 32768 (0x8000). The bar therefore moves
                // only through its last quarter, from 24576 up.
                progressBar1.Maximum = sramSize + (0x6000);
            }));

            progressBar1.BeginInvoke((Action)(() =>
            {
                progressBar1.Value = 0;
            }));

            // `incoming` is both the address sent to the device and, minus 0x6000, the offset into
            // `prgram`. With 2048-byte packets, the first request "24576n" fills bytes 0–2047 and
            // the second, "26624n", fills 2048–4095.
            incoming = 0x6000;
            while (incoming < sramSize + (0x6000))
            {
                // The two hardware paths use different read commands. The mini path sends the byte
                // 0x83 through `SerialWriteByte`, and the other sends the first byte of
                // `readGenericNesSram`.
                if (isMini)
                {
                    //command byte
                    SerialWriteByte(0x83);
                }
                else
                {
                    myport.Write(readGenericNesSram, 0, 1);
                }
                // The address is sent as decimal ASCII digits followed by 'n', for example
                // "24576n". Every numeric argument in this file uses this framing.
                myport.Write("" + incoming + "n");

                //wait for data to be sent back
                count = packetsize;

                //let's also update the progress bar
                progressBar1.BeginInvoke((Action)(() =>
                {
                    progressBar1.Value = incoming;
                }));

                // Waits in 1 ms steps until a whole packet is buffered. There is no timeout: if
                // fewer than `packetsize` bytes ever arrive, this loop keeps waiting.
                do
                {
                    System.Threading.Thread.Sleep(1);
                } while (myport.BytesToRead < packetsize);

                // Copies `count` bytes to offset `incoming - 0x6000`. For address 0x7800 with
                // 2048-byte packets, that is offset 6144, the last packet.
                myport.Read(prgram, incoming - (0x6000), count);

                incoming += packetsize;
            }

            // All 8KB are written together only after every packet has arrived. The stream is
            // closed before the length check so the file length includes these bytes.
            fst.Write(prgram, 0, prgram.Length);
            fst.Flush();
            fst.Close();

            AppendText("done!");

            // After a three-second pause, the whole file's length is compared with 8192. Because
            // of `Append`, a file that already held data fails this test even when every packet
            // was read.
            System.Threading.Thread.Sleep(3000);
            //make sure dump worked
            if ((new FileInfo(filePath).Length) != sramSize)
            {
                AppendText(System.Environment.NewLine);
                AppendText("Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");
                //stop timer and display it
                sw.Stop();
                TimeSpan finaltime = sw.Elapsed;
                // The format uses indices 1 to 3, so `Hours` at index 0 is not printed, and
                // `Milliseconds / 10` gives hundredths. For 2 min 7.385 s, the result is
                // "02:07.38". The same format is used for every elapsed time in this file.
                string elapsedtime = String.Format("{1:00}:{2:00}.{3:00}",
                                            finaltime.Hours,
                                            finaltime.Minutes,
                                            finaltime.Seconds,
                                            finaltime.Milliseconds / 10);

                AppendText(System.Environment.NewLine);
                AppendText("Elapsed Time: " + elapsedtime);
                // The port is closed on both the failure and the success branch, so the next
                // operation has to open it again.
                myport.Close();
            }
            else
            {
                AppendText(System.Environment.NewLine);
                AppendText("Dump of '" + fileName + "' completed successfully!");

                //stop timer and display it
                sw.Stop();
                TimeSpan finaltime = sw.Elapsed;
                string elapsedtime = String.Format("{1:00}:{2:00}.{3:00}",
                                            finaltime.Hours,
                                            finaltime.Minutes,
                                            finaltime.Seconds,
                                            finaltime.Milliseconds / 10);

                AppendText(System.Environment.NewLine);
                AppendText("Elapsed Time: " + elapsedtime);
                myport.Close();
            }
            // Both shared flags are cleared whether the length check passed or failed.
            isNES = false;
            busy = false;
        }

        /// <summary>
        /// Writes the 8KB save held in `nesgame` to addresses 0x6000–0x7FFF. Nothing happens when
        /// `enable` is false: the port stays open and the flags are not touched.
        /// </summary>
        private void NES_MMC4_Save_write(bool enable)
        {
            bool exit = false;
            if (enable == true)
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();

                //make sure selected file is valid
                if (nesgame.Length != 8192)
                {
                    // Reached when `nesgame` is not exactly 8192 bytes. `exit` then skips all
                    // sending; the port is only closed, with no elapsed time and no sound.
                    MessageBox.Show("The selected save is an invalid file size. Size must be 8192 KBytes");
                    exit = true;
                }

                if (exit == false)
                {
                    SetText("Writing PRG-RAM, please wait...");
                    //if the blaster was detected, run through it
                    if (isMini)
                    {
                        //command
                        SerialWriteByte(0x84);
                        //PRG start position
                        progressBar1.BeginInvoke((Action)(() =>
                        {
                            // `Maximum` is the byte count (8192), matching the paced loop below
                            // that counts `i` up toward it.
                            progressBar1.Maximum = nesgame.Length;
                        }));
                        // The start address 0x6000 goes out as "24576n", and the end 0x8000
                        // follows as "32768n". The 8192-byte span between them equals the file
                        // size enforced above.
                        myport.Write("" + (0x6000) + "n");
                        //PRG end position
                        myport.Write("" + (0x8000) + "n");

                        // The whole save goes out in one call. No reply is read from the device
                        // afterwards.
                        myport.Write(nesgame, 0, nesgame.Length);

                        // This loop is not tied to the device. It sleeps 1 ms per byte, so it
                        // takes at least 8192 ms and only paces the bar.
                        for (int i = 0; i < nesgame.Length; i++)
                        {
                            Thread.Sleep(1);
                            progressBar1.BeginInvoke((Action)(() =>
                            {
                                progressBar1.Value = i;
                            }));
                        }
                    }
                    else
                    {
                        // The non-mini path discards any pending output first. It then sends
                        // `setupNES` and waits one second before the write command, as the dump
                        // does before reading.
                        myport.DiscardOutBuffer();
                        progressBar1.BeginInvoke((Action)(() =>
                        {
                            progressBar1.Maximum = nesgame.Length;
                        }));
                        myport.Write(setupNES, 0, 1);
                        Thread.Sleep(1000);
                        // Same sequence as the mini path, with the addresses written as literals:
                        // "24576n" is 0x6000 and "32768n" is 0x8000.
                        myport.Write(writeGenericNesSram, 0, 1);
                        myport.Write("24576n");
                        myport.Write("32768n");

                        myport.Write(nesgame, 0, nesgame.Length);
                        progressBar1.BeginInvoke((Action)(() =>
                        {
                            // The bar is reset to 0 before the paced loop counts up to 8192.
                            progressBar1.Value = 0;
                        }));
                        for (int i = 0; i < nesgame.Length; i++)
                        {
                            Thread.Sleep(1);
                            progressBar1.BeginInvoke((Action)(() =>
                            {
                                progressBar1.Value = i;
                            }));
                        }
                    }
                    // Success is reported once the sends and the paced loop finish. Nothing read
                    // back from the cartridge is checked.
                    AppendText(System.Environment.NewLine);
                    AppendText("Write completed successfully!");
                    AppendText(System.Environment.NewLine);
                    AppendText("Finished writing '" + fileName + "'");
                    // The port is closed before the timing is printed and the sound plays.
                    myport.Close();

                    //stop timer and display it
                    sw.Stop();
                    TimeSpan finaltime = sw.Elapsed;
                    string elapsedtime = String.Format("{1:00}:{2:00}.{3:00}",
                                                finaltime.Hours,
                                                finaltime.Minutes,
                                                finaltime.Seconds,
                                                finaltime.Milliseconds / 10);

                    AppendText(System.Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedtime);

                    //beep! (unless user declined sound)
                    if (dontPlaySound.Checked == false)
                    {
                        // The sound plays only on the path where the save was actually sent.
                        playSimpleSound();
                    }
                }
                else
                {
                    myport.Close();
                }
                // With `enable` true, the flags are cleared after both a valid and an invalid file
                // size.
                isNES = false;
                busy = false;
            }
        }

        /// <summary>
        /// Shows a message pointing MMC3 writes to another option and clears `busy` at once. It
        /// then asks the cartridge for two chip ID bytes, one per ID command, and finishes by
        /// clearing `isNES` and closing the port.
        /// </summary>
        private void NES_MMC3_Write(bool enable)
        {
            bool exit = true;

            SetText("Please use the 'MMC Blaster Lite' option when writing MMC3 games.");
            busy = false;
            // Each ID query is one command byte, a one-second wait, then `ReadByte`. `ReadByte`
            // blocks until a byte arrives or the port's `ReadTimeout` expires, in which case it
            // throws `TimeoutException`.
            myport.Write(idPRG_MMC3, 0, 1);
            System.Threading.Thread.Sleep(1000);
            int prgChipId = myport.ReadByte();
            myport.Write(idPRG_MMC3_8mbit, 0, 1);
            System.Threading.Thread.Sleep(1000);
            int prgChipId8mbit = myport.ReadByte();
            // `ToString("X")` gives uppercase hex without padding. 0xB5 becomes "B5", but 0x07
            // becomes "7", so only values from 0x10 up produce two-character strings.
            string prgChipIdHex = prgChipId.ToString("X");
            string prgChipIdHex8mbit = prgChipId8mbit.ToString("X");

            //start timer now
            Stopwatch sw = new Stopwatch();
            sw.Start();

            //file test complete. Now erase cart and write data
            while (exit == false)
            {
                //let's grab all of the rom info and break it down bit by bit

                //mapper type byte
                byte mapper = nesgame[6];

                //PRG size (in 16KB chunks)
                int prgsize = Convert.ToInt16(nesgame[4]) * 16384;

                //CHR size (in 8KB chunks)
                int chrsize = Convert.ToInt16(nesgame[5]) * 8192;

                if ((mapper >= 64) && (mapper < 80))
                {
                    if (prgChipIdHex8mbit != "D6")
                    {
                        SetText("Erasing cart, please wait...");
                        if (chrsize > 0)
                        {
                            myport.Write(setup_MMC3, 0, 1);
                            myport.Write(erasePRGCHR_MMC3, 0, 1);
                        }
                        else
                        {
                            myport.Write(setup_MMC3, 0, 1);
                            myport.Write(erasePRG_MMC3, 0, 1);
                        }

                    }
                    else
                    {
                        SetText("Erasing cart, please wait...");
                        myport.Write(setup_MMC3, 0, 1);
                        myport.Write(eraseMMC3_PRG_8mbit, 0, 1);
                    }

                    if (myport.ReadChar() == 1)
                    {
                        AppendText(System.Environment.NewLine);
                        AppendText("Erase Successful");

                    }
                    else
                    {
                        AppendText(System.Environment.NewLine);
                        AppendText("Erase Failed");
                        break;
                    }
                }
                else
                {
                    SetText("This game is not NES MMC3 mapper, and MMC6 is not supported (if applicable). Please select an MMC3 game.");
                    break;
                }

                //define PRG bank count based on chip id
                int prgnum = 0;

                if (prgChipIdHex == "B5" || prgChipIdHex == "20")
                {
                    prgnum = 16;
                }
                else if (prgChipIdHex == "B6")
                {
                    prgnum = 32;
                }
                else
                {
                    prgnum = 64;
                }

                AppendText(System.Environment.NewLine);
                AppendText("Writing MMC3 cart, please wait...");
                myport.DiscardOutBuffer();

                progressBar1.BeginInvoke((Action)(() =>
                {
                    progressBar1.Maximum = 100;
                }));

                progressBar1.BeginInvoke((Action)(() =>
                {
                    progressBar1.Value = 0;
                }));

                //PRG/CHR options
                //
                //1. PRG <= 128KB, CHR<= 128KB
                //2. PRG <=128KB, CHR = 256KB
                //3. PRG = 256KB, CHR <=128KB
                //4. PRG = 256KB, CHR = 256KB
                //5. PRG = 512KB, CHR = 256KB
                //6. PRG <= 512KB, CHR = none

                if ((prgsize < 131072 && chrsize < 131072) || (prgsize == 131072 && chrsize < 131072))
                {
                    byte[] prgfullsize = new byte[1048576];
                    //1MB buffer for the PRG
                    for (int i = 0; i < 8; i++)
                    {

                        //we'll copy the PRG section starting at 0x0010 with a length of $prgsize
                        //to the main PRG array at position $i * $prgsize. This essentially makes
                        //a sort of "mirror" for the PRG data for smaller PRG games
                        Array.ConstrainedCopy(nesgame, 0x0010, prgfullsize, i * prgsize, prgsize);
                    }

                    byte[] chrfullsize = new byte[1048576];
                    //1MB buffer for the CHR
                    for (int i = 0; i < 16; i++)
                    {
                        Array.ConstrainedCopy(nesgame, prgsize + 0x0010, chrfullsize, i * chrsize, chrsize);
                    }
                    //
                    //CHR section
                    //
                    AppendText(System.Environment.NewLine);
                    AppendText("Writing CHR...");
                    myport.Write(setup_MMC3, 0, 1);
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = 5;
                    }));
                    myport.Write(writeCHR_MMC3, 0, 1);
                    myport.Write(chrfullsize, 0, 262144);
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = 50;
                    }));
                    AppendText("done!");

                    //
                    //PRG section
                    //
                    myport.Write(setup_MMC3, 0, 1);
                    AppendText(System.Environment.NewLine);
                    AppendText("Writing PRG...");
                    myport.Write(writePRG_MMC3, 0, 1);
                    myport.Write("" + prgnum + "n");

                    myport.Write(prgfullsize, 0, 8192 * prgnum);
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = 100;
                    }));
                    AppendText("done!");
                }

                //3. PRG = 256KB, CHR <=128KB
                else if (prgsize == 131072 && chrsize == 131072)
                {
                    byte[] prgfullsizeE = new byte[524288];
                    for (int i = 0; i < 4; i++)
                    {
                        Array.ConstrainedCopy(nesgame, 0x0010, prgfullsizeE, i * prgsize, prgsize);
                    }

                    byte[] chrfullsizeS = new byte[262144];
                    Array.ConstrainedCopy(nesgame, prgsize + 0x0010, chrfullsizeS, 0, 131072);
                    Array.ConstrainedCopy(nesgame, prgsize + 0x0010, chrfullsizeS, 131072, 131072);

                    //
                    //CHR section
                    //
                    AppendText(System.Environment.NewLine);
                    AppendText("Writing CHR...");
                    myport.Write(setup_MMC3, 0, 1);
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = 5;
                    }));
                    myport.Write(writeCHR_MMC3, 0, 1);
                    myport.Write(chrfullsizeS, 0, chrfullsizeS.Length);
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = 50;
                    }));
                    AppendText("done!");

                    //
                    //PRG section
                    //
                    myport.Write(setup_MMC3, 0, 1);
                    AppendText(System.Environment.NewLine);
                    AppendText("Writing PRG...");
                    myport.Write(writePRG_MMC3, 0, 1);
                    myport.Write("" + prgnum + "n");

                    myport.Write(prgfullsizeE, 0, 8192 * prgnum);
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = 100;
                    }));
                    AppendText("done!");
                }

                //4. PRG = 256KB, CHR = 256KB
                else if (prgsize == 131072 && chrsize == 262144)
                {
                    byte[] prgfullsizeE = new byte[524288];
                    for (int i = 0; i < 4; i++)
                    {
                        Array.ConstrainedCopy(nesgame, 0x0010, prgfullsizeE, i * prgsize, prgsize);
                    }

                    byte[] chrfullsizeS = new byte[262144];
                    Array.ConstrainedCopy(nesgame, prgsize + 0x0010, chrfullsizeS, 0, 262144);

                    //
                    //CHR section
                    //
                    AppendText(System.Environment.NewLine);
                    AppendText("Writing CHR...");
                    myport.Write(setup_MMC3, 0, 1);
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = 5;
                    }));
                    myport.Write(writeCHR_MMC3, 0, 1);
                    myport.Write(chrfullsizeS, 0, chrfullsizeS.Length);
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = 50;
                    }));
                    AppendText("done!");

                    //
                    //PRG section
                    //
                    myport.Write(setup_MMC3, 0, 1);
                    AppendText(System.Environment.NewLine);
                    AppendText("Writing PRG...");
                    myport.Write(writePRG_MMC3, 0, 1);
                    myport.Write("" + prgnum + "n");

                    myport.Write(prgfullsizeE, 0, 8192 * prgnum);
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = 100;
                    }));
                    AppendText("done!");
                }

                //5. PRG = 512KB, CHR = 256KB
                else if (prgsize == 262144 && chrsize == 131072)
                {
                    byte[] prgfullsizeE = new byte[524288];
                    byte[] chrfullsizeE = new byte[262144];
                    Array.ConstrainedCopy(nesgame, prgsize + 0x0010, chrfullsizeE, 0, 131072);
                    Array.ConstrainedCopy(nesgame, prgsize + 0x0010, chrfullsizeE, 131072, 131072);
                    Array.ConstrainedCopy(nesgame, 0x0010, prgfullsizeE, 0, 262144);
                    Array.ConstrainedCopy(nesgame, 0x0010, prgfullsizeE, 262144, 262144);

                    //
                    //CHR section
                    //
                    myport.Write(setup_MMC3, 0, 1);
                    AppendText(System.Environment.NewLine);
                    AppendText("Writing CHR...");
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = 5;
                    }));
                    myport.Write(writeCHR_MMC3, 0, 1);
                    myport.Write(chrfullsizeE, 0, chrfullsizeE.Length);
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = 50;
                    }));
                    myport.DiscardOutBuffer();
                    AppendText("done!");

                    //
                    //PRG section
                    //
                    myport.Write(setup_MMC3, 0, 1);
                    AppendText(System.Environment.NewLine);
                    AppendText("Writing PRG...");
                    myport.Write(writePRG_MMC3, 0, 1);
                    myport.Write("" + prgnum + "n");

                    myport.Write(prgfullsizeE, 0, 8192 * prgnum);
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = 100;
                    }));
                    AppendText("done!");
                }

                //6. PRG = 512KB, CHR = 512KB
                else if (prgsize == 262144 && chrsize == 262144)
                {
                    byte[] prgfullsizeE = new byte[524288];
                    byte[] chrfullsizeE = new byte[262144];
                    Array.ConstrainedCopy(nesgame, prgsize + 0x0010, chrfullsizeE, 0, 262144);
                    Array.ConstrainedCopy(nesgame, 0x0010, prgfullsizeE, 0, 262144);
                    Array.ConstrainedCopy(nesgame, 0x0010, prgfullsizeE, 262144, 262144);

                    //
                    //CHR section
                    //
                    myport.Write(setup_MMC3, 0, 1);
                    AppendText(System.Environment.NewLine);
                    AppendText("Writing CHR...");
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = 5;
                    }));
                    myport.Write(writeCHR_MMC3, 0, 1);
                    myport.Write(chrfullsizeE, 0, chrfullsizeE.Length);
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = 50;
                    }));
                    myport.DiscardOutBuffer();
                    AppendText("done!");

                    //
                    //PRG section
                    //
                    myport.Write(setup_MMC3, 0, 1);
                    AppendText(System.Environment.NewLine);
                    AppendText("Writing PRG...");
                    myport.Write(writePRG_MMC3, 0, 1);
                    myport.Write("" + prgnum + "n");

                    myport.Write(prgfullsizeE, 0, 8192 * prgnum);
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = 100;
                    }));
                    AppendText("done!");
                }

                //7. PRG = 512KB, CHR = 512KB
                else if (prgsize == 524288 && chrsize == 262144)
                {
                    byte[] prgfullsizeE = new byte[524288];
                    byte[] chrfullsizeE = new byte[262144];
                    Array.ConstrainedCopy(nesgame, prgsize + 0x0010, chrfullsizeE, 0, 262144);
                    Array.ConstrainedCopy(nesgame, 0x0010, prgfullsizeE, 0, 524288);

                    //
                    //CHR section
                    //
                    myport.Write(setup_MMC3, 0, 1);
                    AppendText(System.Environment.NewLine);
                    AppendText("Writing CHR...");
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = 5;
                    }));
                    myport.Write(writeCHR_MMC3, 0, 1);
                    myport.Write(chrfullsizeE, 0, chrfullsizeE.Length);
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = 50;
                    }));
                    myport.DiscardOutBuffer();
                    AppendText("done!");

                    //
                    //PRG section
                    //
                    myport.Write(setup_MMC3, 0, 1);
                    AppendText(System.Environment.NewLine);
                    AppendText("Writing PRG...");
                    myport.Write(writePRG_MMC3, 0, 1);
                    myport.Write("" + prgnum + "n");

                    myport.Write(prgfullsizeE, 0, 8192 * prgnum);
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = 100;
                    }));
                    AppendText("done!");
                }

                //6. PRG < 512KB, CHR = NONE 
                else if (chrsize == 0)
                {
                    //512KB PRG
                    if (prgsize == 131072)
                    {
                        byte[] prgdata = new byte[524288];

                        for (int i = 0; i < 3; i++)
                        {
                            Array.ConstrainedCopy(nesgame, 0x0010, prgdata, i * prgsize, prgsize);
                        }
                        AppendText(System.Environment.NewLine);
                        AppendText("Writing PRG...");
                        progressBar1.BeginInvoke((Action)(() =>
                        {
                            progressBar1.Value = 5;
                        }));
                        myport.Write(writePRG_MMC3, 0, 1);
                        myport.Write("" + prgnum + "n");
                        myport.Write(prgdata, 0, 8192 * prgnum);
                        progressBar1.BeginInvoke((Action)(() =>
                        {
                            progressBar1.Value = 100;
                        }));
                        AppendText("done!");
                    }
                    //1MB PRG
                    else if (prgsize == 262144)
                    {
                        byte[] prgfullsizeE = new byte[524288];

                        Array.ConstrainedCopy(nesgame, 0x0010, prgfullsizeE, 0, 262144);
                        Array.ConstrainedCopy(nesgame, 0x0010, prgfullsizeE, 262144, 262144);

                        AppendText(System.Environment.NewLine);
                        AppendText("Writing PRG...");
                        progressBar1.BeginInvoke((Action)(() =>
                        {
                            progressBar1.Value = 5;
                        }));
                        myport.Write(writePRG_MMC3, 0, 1);
                        myport.Write("" + prgnum + "n");
                        myport.Write(prgfullsizeE, 0, 8192 * prgnum);
                        progressBar1.BeginInvoke((Action)(() =>
                        {
                            progressBar1.Value = 100;
                        }));
                        AppendText("done!");
                    }

                    //512KB PRG
                    else if (prgChipIdHex == "B7" || prgChipIdHex == "D7")
                    {
                        byte[] prgfullsizeE = new byte[524288];
                        Array.ConstrainedCopy(nesgame, 0x0010, prgfullsizeE, 0, 524288);
                        AppendText(System.Environment.NewLine);
                        AppendText("Writing PRG...");
                        progressBar1.BeginInvoke((Action)(() =>
                        {
                            progressBar1.Value = 5;
                        }));
                        myport.Write(writePRG_MMC3, 0, 1);
                        myport.Write("" + prgnum + "n");
                        myport.Write(prgfullsizeE, 0, 8192 * prgnum);
                        progressBar1.BeginInvoke((Action)(() =>
                        {
                            progressBar1.Value = 100;
                        }));
                        AppendText("done!");
                    }

                    //8MBIT MMC3
                    else if (prgChipIdHex8mbit == "D6")
                    {
                        prgnum = 128;
                        byte[] prgfullsizeE = new byte[1048576];
                        if (nesgame.Length > 524304)
                        {
                            Array.ConstrainedCopy(nesgame, 0x0010, prgfullsizeE, 0, 1048576);
                        }
                        else
                        {
                            Array.ConstrainedCopy(nesgame, 0x0010, prgfullsizeE, 0, 524288);
                            Array.ConstrainedCopy(nesgame, 0x0010, prgfullsizeE, 524288, 524288);
                        }

                        AppendText(System.Environment.NewLine);
                        AppendText("Writing PRG...");
                        progressBar1.BeginInvoke((Action)(() =>
                        {
                            progressBar1.Value = 5;
                        }));
                        myport.Write(writeMMC3_PRG_8mbit, 0, 1);
                        myport.Write("" + prgnum + "n");
                        myport.Write(prgfullsizeE, 0, 8192 * prgnum);
                        progressBar1.BeginInvoke((Action)(() =>
                        {
                            progressBar1.Value = 100;
                        }));
                        AppendText("done!");
                    }

                    else
                    {
                        SetText("Game too large for this Blaster. Please select a game with a PRG size of 256KB or less.");
                        AppendText(System.Environment.NewLine);
                        AppendText("Error code: " + prgChipIdHex);
                    }
                }
                else
                {
                    MessageBox.Show("Unexpected PRG or CHR size.");
                }

                //stop timer and display it
                sw.Stop();
                AppendText(System.Environment.NewLine);
                AppendText("Finished writing '" + fileName + "'");

                TimeSpan finaltime = sw.Elapsed;
                string elapsedtime = String.Format("{1:00}:{2:00}.{3:00}",
                                            finaltime.Hours,
                                            finaltime.Minutes,
                                            finaltime.Seconds,
                                            finaltime.Milliseconds / 10);

                AppendText(System.Environment.NewLine);
                AppendText("Elapsed Time: " + elapsedtime);

                //beep! (unless user declined sound)
                if (dontPlaySound.Checked == false)
                {
                    playSimpleSound();
                }
                busy = false;
                break;
            }
            //close serial port
            isNES = false;
            // The port is closed at the end, so a later operation must open it again before using
            // it.
            myport.Close();
        }

        /// <summary>
        /// Dumps an MMC3 cartridge. It takes the PRG/CHR sizes and the battery flag either from a
        /// detected game (`gameFound`, `PRGSIZE`, `CHRSIZE`, `HASRAM`) or from three input boxes.
        /// It appends a 16-byte iNES header, then PRG read in 8KB banks and, when CHR size is
        /// non-zero, CHR read in 4KB steps, and finally checks the file length.
        /// </summary>
        private void NES_MMC3_Dump(bool enable)
        {
            bool exit = false;
            string prgInput = "0";
            string chrInput = "0";
            string sramInput = "V";

            if (gameFound == false)
            {
                // `Interaction.InputBox` returns an empty string when the user cancels, so
                // cancelling any of the three boxes is caught by the blank test below.
                prgInput = Interaction.InputBox("Please enter the PRG file size, in KBytes.", "PRG File Size", "", -1, -1);
                chrInput = Interaction.InputBox("Please enter the CHR file size, in KBytes. Enter 0 if game uses CHR-RAM.", "CHR File Size", "", -1, -1);
                sramInput = Interaction.InputBox("Does this game use SRAM for battery-backed saving? Y for Yes, N for No.", "SRAM Saving", "", -1, -1);

                // Rejects blank answers and PRG/CHR text that is not a `short`, such as "256KB" or
                // "70000". The SRAM answer only has to be non-empty. A negative entry like "-16"
                // passes here, but later gives `prgno` -1, which makes `Convert.ToByte` throw
                // `OverflowException`.
                if (string.IsNullOrEmpty(prgInput) || string.IsNullOrEmpty(chrInput) || string.IsNullOrEmpty(sramInput) || !short.TryParse(prgInput, out short _) || !short.TryParse(chrInput, out short _))
                {
                    exit = true;
                    MessageBox.Show("Input boxes cannot be left blank.");
                }
            }
            if (exit == false)
            {
                // Emptying both buffers keeps stale bytes from counting toward the first packet's
                // `BytesToRead` poll.
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                // Sizes are in KB, checked above to be numbers that Convert.ToInt16 takes.
                int chrsize = (gameFound) ? CHRSIZE / 1024 : Convert.ToInt16(chrInput);
                // For a detected game, the byte counts are divided by 1024 to match the KB units
                // the input boxes ask for. For example, 262144 becomes 256.
                int prgsize = (gameFound) ? PRGSIZE / 1024 : Convert.ToInt16(prgInput);
                byte einesbitsix = 0;

                // These are the iNES header's bank counts: PRG in 16KB units and CHR in 8KB units.
                // 256KB PRG gives 16 and 128KB CHR gives 16. Sizes that are not multiples are
                // truncated: 24KB PRG gives 1.
                int prgno = prgsize / 16,
                    chrno = chrsize / 8;

                // `Convert.ToByte` throws `OverflowException` outside 0–255. A 4096KB PRG gives
                // `prgno` 256 and fails here, before any file is opened.
                byte einesbitfour = Convert.ToByte(prgno),
                     einesbitfive = Convert.ToByte(chrno);

                //SRAM yes or no for Bit 6
                if (gameFound == false)
                {
                    // Only "Y" or "y" counts as yes. "yes" or any other text is treated as no.
                    if ((sramInput == "Y") || (sramInput == "y"))
                    {
                        // 0x42 and 0x40 differ only in bit 0x02, which iNES byte 6 uses as the
                        // battery-backed RAM flag. The shared high nibble 4 is the low nibble of
                        // the mapper number, mapper 4.
                        einesbitsix = 0x42;
                    }
                    else
                    {
                        einesbitsix = 0x40;
                    }
                }
                else
                {
                    // For a detected game, only `HASRAM` equal to 1 sets the flag. Any other value
                    // gives 0x40.
                    if (HASRAM == 1)
                    {
                        einesbitsix = 0x42;
                    }
                    else
                    {
                        einesbitsix = 0x40;
                    }
                }

                //compile the header and write to the end of the file
                byte[] header = { 0x4E, 0x45, 0x53, 0x1A, (einesbitfour), (einesbitfive), (einesbitsix), 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

                //
                //SAVE INTO FILE PATH LOCATION
                //
                FileStream fst = new FileStream(filePath,
                                                FileMode.Append,
                                                FileAccess.Write);

                ////save header to file
                fst.Write(header, 0, header.Length);
                // The header is flushed ahead of the ROM data, and both length checks below add
                // these 16 bytes.
                fst.Flush();

                //start timer now
                Stopwatch sw = new Stopwatch();
                // The timer starts after the input boxes and the header, so the elapsed time
                // covers only the transfer.
                sw.Start();

                // Each request returns 2048 bytes on the mini hardware and 512 otherwise.
                int packetsize = (isMini) ? 2048 : 512;

                //if dumping CHR-RAM it's a bit different (and faster)
                if (chrsize > 0)
                {
                    // With CHR present, PRG is read and appended first and CHR second, the order
                    // the iNES layout expects after the header.
                    SetText("Dumping PRG...");
                    // One setup byte, then a one-second pause before the first bank request.
                    myport.Write(setup_MMC3, 0, 1);
                    System.Threading.Thread.Sleep(1000);

                    int incoming = 0,
                        count = 0;

                    //create two arrays
                    int prgfileSize = prgsize * 1024;
                    // KB are converted to bytes, for example 256 becomes 262144. Each array holds
                    // exactly one section.
                    int chrfileSize = chrsize * 1024;
                    byte[] prg = new byte[prgfileSize];
                    byte[] chr = new byte[chrfileSize];

                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        // `Maximum` is the total byte count, so every progress value below is a
                        // byte offset into PRG followed by CHR.
                        progressBar1.Maximum = prgfileSize + chrfileSize;
                    }));

                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = 0;
                    }));

                    // The PRG bank number starts at 0 and rises by one per 8KB step.
                    int bank = 0x00;
                    
                    // The outer loop moves 0x2000 bytes per bank, so a 262144-byte PRG takes 32
                    // banks. The inner loop splits each bank into 16 requests of 512 or 4 of 2048.
                    // `prgfileSize` must be a multiple of 8KB, or the last `Read` would run past
                    // the array's end.
                    for (int fullFile = 0; fullFile < prgfileSize; fullFile += 0x2000)
                    {
                        for (incoming = 0; incoming < 0x2000; incoming += packetsize)
                        {
                            // Each request is the command byte, then the offset inside the bank,
                            // then the bank number, both as decimal text ending in 'n'. The second
                            // 512-byte packet of bank 3 sends "512n" then "3n".
                            myport.Write(dumpMMC3_PRG, 0, 1);
                            myport.Write("" + incoming + "n");
                            myport.Write("" + bank + "n");

                            count = packetsize;

                            // Passing the offset as the delegate's argument evaluates it now. The
                            // queued update therefore shows this packet's position even though
                            // `incoming` has moved on by the time the UI thread runs it.
                            progressBar1.BeginInvoke((Action<int>)(value =>
                            {
                                progressBar1.Value = value;
                            }), fullFile + incoming);

                            // No timeout: the wait continues until a full packet is buffered.
                            do
                            {
                                System.Threading.Thread.Sleep(1);
                            } while (myport.BytesToRead < packetsize);

                            // Bank 3, offset 512 lands at 3 × 8192 + 512 = 25088 in `prg`.
                            myport.Read(prg, incoming + fullFile, count);
                            // On the mini hardware a "k" is sent after every packet. The other
                            // path sends nothing between packets.
                            if (isMini)
                            {
                                myport.Write("k");
                            }
                        }
                        bank++;
                    }
                    // PRG is appended right after the header, before any CHR is requested.
                    fst.Write(prg, 0, prg.Length);
                    fst.Flush();
                    AppendText("done!");

                    AppendText(System.Environment.NewLine);
                    AppendText("Dumping CHR...");

                    // The bank counter is reused for CHR, so it must be reset here.
                    bank = 0;
                    // CHR advances 0x1000 bytes per step while `bank` rises by 2, so offsets
                    // 0x0000, 0x1000 and 0x2000 ask for banks 0, 2 and 4. A 128KB CHR takes 32
                    // steps, ending at bank 62. Each step is 8 requests of 512 or 2 of 2048.
                    for (int fullFile = 0; fullFile < chrfileSize; fullFile += 0x1000)
                    {
                        for (incoming = 0; incoming < 0x1000; incoming += packetsize)
                        {
                            myport.Write(dumpMMC3_CHR, 0, 1);
                            myport.Write("" + incoming + "n");
                            myport.Write("" + bank + "n");

                            count = packetsize;

                            // The offset adds `prgfileSize`, so the bar continues from where the
                            // PRG part left it instead of restarting.
                            progressBar1.BeginInvoke((Action<int>)(value =>
                            {
                                progressBar1.Value = value;
                            }), prgfileSize + fullFile + incoming);

                            do
                            {
                                System.Threading.Thread.Sleep(1);
                            } while (myport.BytesToRead < packetsize);

                            myport.Read(chr, incoming + fullFile, count);
                            if (isMini)
                            {
                                myport.Write("k");
                            }
                        }
                        bank += 2;
                    }

                    // CHR follows PRG in the file, and the stream is closed before the length
                    // check reads the file's size.
                    fst.Write(chr, 0, chr.Length);
                    fst.Flush();
                    fst.Close();

                    AppendText("done!");

                    // The file must hold exactly header plus PRG plus CHR. 256KB PRG and 128KB CHR
                    // give 262144 + 131072 + 16 = 393232. With `Append`, this holds only if the
                    // file started empty.
                    System.Threading.Thread.Sleep(3000);
                    //make sure dump worked
                    if ((new FileInfo(filePath).Length) != (prgfileSize + chrfileSize + 16))
                    {
                        AppendText(System.Environment.NewLine);
                        AppendText("Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");

                        //stop timer and display it
                        sw.Stop();
                        TimeSpan finaltime = sw.Elapsed;
                        string elapsedtime = String.Format("{1:00}:{2:00}.{3:00}",
                                                finaltime.Hours,
                                                finaltime.Minutes,
                                                finaltime.Seconds,
                                                finaltime.Milliseconds / 10);

                        AppendText(System.Environment.NewLine);
                        AppendText("Elapsed Time: " + elapsedtime);
                        // The port is closed after a failed check, just as after a passed one.
                        myport.Close();
                    }
                    else
                    {
                        AppendText(System.Environment.NewLine);
                        AppendText("Dump of '" + fileName + "' completed successfully!");

                        //stop timer and display it
                        sw.Stop();
                        TimeSpan finaltime = sw.Elapsed;
                        string elapsedtime = String.Format("{1:00}:{2:00}.{3:00}",
                                                finaltime.Hours,
                                                finaltime.Minutes,
                                                finaltime.Seconds,
                                                finaltime.Milliseconds / 10);

                        AppendText(System.Environment.NewLine);
                        AppendText("Elapsed Time: " + elapsedtime);
                        myport.Close();
                    }

                }
                else
                {
                    // The CHR-RAM path: `chrsize` is 0, the header's CHR count is 0, and only PRG
                    // is read.
                    SetText("Dumping PRG...");
                    myport.Write(setup_MMC3, 0, 1);
                    System.Threading.Thread.Sleep(1000);

                    // This path uses its own counters, with the same request framing as the PRG
                    // loop above.
                    int incoming = 0,
                        bank = 0,
                        count = 0;

                    //create one array
                    int prgfileSize = prgsize * 1024;
                    byte[] prg = new byte[prgfileSize];

                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Maximum = prgfileSize;
                    }));

                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        progressBar1.Value = 0;
                    }));

                    bank = 0x00;
                    // Same 8KB bank stepping as the PRG part above: a 128KB PRG takes 16 banks.
                    for (int fullFile = 0; fullFile < prgfileSize; fullFile += 0x2000)
                    {
                        for (incoming = 0; incoming < 0x2000; incoming += packetsize)
                        {
                            myport.Write(dumpMMC3_PRG, 0, 1);
                            myport.Write("" + incoming + "n");
                            myport.Write("" + bank + "n");

                            count = packetsize;

                            progressBar1.BeginInvoke((Action<int>)(value =>
                            {
                                progressBar1.Value = value;
                            }), fullFile + incoming);

                            do
                            {
                                System.Threading.Thread.Sleep(1);
                            } while (myport.BytesToRead < packetsize);

                            // Bytes land at `fullFile + incoming`, so bank 1 starts at offset 8192
                            // in `prg`.
                            myport.Read(prg, incoming + fullFile, count);
                            if (isMini)
                            {
                                myport.Write("k");
                            }
                        }
                        bank++;
                    }
                    // The PRG data follows the header, and the stream is closed before the length
                    // check.
                    fst.Write(prg, 0, prg.Length);
                    fst.Flush();
                    fst.Close();

                    AppendText("done!");

                    // The expected length is PRG plus the 16-byte header. For 128KB, that is
                    // 131072 + 16 = 131088.
                    System.Threading.Thread.Sleep(3000);
                    //make sure dump worked
                    if ((new FileInfo(filePath).Length) != (prgfileSize + 16))
                    {
                        AppendText(System.Environment.NewLine);
                        AppendText("Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");

                        //stop timer and display it
                        sw.Stop();
                        TimeSpan finaltime = sw.Elapsed;
                        string elapsedtime = String.Format("{1:00}:{2:00}.{3:00}",
                                                finaltime.Hours,
                                                finaltime.Minutes,
                                                finaltime.Seconds,
                                                finaltime.Milliseconds / 10);

                        AppendText(System.Environment.NewLine);
                        AppendText("Elapsed Time: " + elapsedtime);
                        myport.Close();
                    }
                    else
                    {
                        AppendText(System.Environment.NewLine);
                        AppendText("Dump of '" + fileName + "' completed successfully!");

                        //stop timer and display it
                        sw.Stop();
                        TimeSpan finaltime = sw.Elapsed;
                        string elapsedtime = String.Format("{1:00}:{2:00}.{3:00}",
                                                finaltime.Hours,
                                                finaltime.Minutes,
                                                finaltime.Seconds,
                                                finaltime.Milliseconds / 10);

                        AppendText(System.Environment.NewLine);
                        AppendText("Elapsed Time: " + elapsedtime);
                        myport.Close();
                    }
                }

                //beep! (unless user declined sound)
                if (dontPlaySound.Checked == false)
                {
                    // The sound plays after both a passed and a failed length check, since either
                    // way the dump ran.
                    playSimpleSound();
                }
            }
            else
            {
                // Reached after blank or non-numeric input. No file was opened and nothing was
                // sent, so only the port is closed.
                myport.Close();
            }
            // The flags are cleared on every path, including rejected input.
            isNES = false;
            busy = false;
        }
    }
}
