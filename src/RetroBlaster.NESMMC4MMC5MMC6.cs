/*
 * Moves cartridge data between the shared serial port myport and a file or the loaded image for
 * several NES mappers: MMC5 and MMC6 save RAM dump and write, MMC6 and MMC4 ROM dumps into a
 * 16-byte iNES header file, and an MMC4 flash write. Most methods discard the port buffers, send a
 * one-byte setup command and pause one second. Each command is one byte followed by arguments sent
 * as decimal text ending in 'n'. Reads poll BytesToRead until a whole block is buffered, and dumps
 * append to filePath and check the file length. The methods finish by closing myport and clearing
 * busy and isNES; isMini switches chunk sizes or refuses the operation.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using System.Management;
using System.Net.Http;
using Microsoft.VisualBasic;
namespace RetroBlaster2._0._1
{
    partial class RetroBlaster
    {
        //NES MMC5 SAVE DUMP
        private void NES_MMC5_Save_dump(bool enable)
        {
            // Asks for the SRAM size, reads that many bytes of MMC5 PRG-RAM in 512-byte blocks and
            // appends them to filePath. failedFlag gates each stage. An isMini device, a blank
            // answer or a size other than 8, 16 or 32 stops the method before any command reaches
            // the cartridge, and each of those paths closes the port.
            bool failedFlag = false;
            string userInput = "";
            //**********************
            if (isMini)
            {
                failedFlag = true;
                SetText("MMC5 save dumping coming to the RetroBlaster Mini soon!");

                RetroBlaster.myport.Close();
            }


            if (!failedFlag)     //ask for the SRAM size
            {
                // InputBox returns an empty string when the user presses Cancel, so cancelling is
                // reported the same way as leaving the box blank.
                userInput = Microsoft.VisualBasic.Interaction.InputBox("Enter the amount of SRAM in KBytes.", "SRAM Saving", "", -1, -1);

                if (string.IsNullOrEmpty(userInput))
                {
                    failedFlag = true;
                    RetroBlaster.myport.Close();
                    MessageBox.Show("Input boxes cannot be left blank.");
                }
                else if (!short.TryParse(userInput, out short kb) || (kb != 8 && kb != 16 && kb != 32))
                {
                    // TryParse rejects text that is not a number, and a number such as 12 parses
                    // but fails the 8/16/32 test, so both cases end here.
                    failedFlag = true;
                    RetroBlaster.myport.Close();
                    SetText("SRAM size error.");
                }
            }

            if (!failedFlag)
            {
                // Discarding both buffers drops bytes left over from earlier commands, so the
                // BytesToRead counts in the read loop refer only to this dump.
                RetroBlaster.myport.DiscardInBuffer();
                RetroBlaster.myport.DiscardOutBuffer();

                int sramSize;
                int numInput;
                // The check above lets only 8, 16 or 32 get past this point.
                numInput = Convert.ToInt16(userInput);
                // For example, 16 gives 16384 bytes; this one value sets the buffer length, the
                // progress maximum, the loop limit and the expected file size.
                sramSize = numInput * 1024;

                // Append creates the file if it is missing and otherwise writes after its current
                // end; the stream stays open until the whole image has been read.
                FileStream fs = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                Stopwatch sw = new Stopwatch();
                sw.Start();

                SetText("Dumping MMC5 PRG-RAM...");

                RetroBlaster.myport.Write(setupNES, 0, 1);
                System.Threading.Thread.Sleep(1000);
                byte[] sramTemp = new byte[sramSize];

                progressBar1.BeginInvoke((Action)(() => progressBar1.Maximum = sramSize));
                progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 0));

                // The size goes out as text right after the one-byte dumpMMC5SRAM command, so 32
                // KB sends the command byte followed by "32n".
                if (sramSize == 16384)
                {
                    RetroBlaster.myport.Write(dumpMMC5SRAM, 0, 1);
                    RetroBlaster.myport.Write("16n");
                }
                else if (sramSize == 8192)
                {
                    RetroBlaster.myport.Write(dumpMMC5SRAM, 0, 1);
                    RetroBlaster.myport.Write("8n");
                }
                else if (sramSize == 32768)
                {
                    RetroBlaster.myport.Write(dumpMMC5SRAM, 0, 1);
                    RetroBlaster.myport.Write("32n");
                }
                else
                {
                    SetText("SRAM size error.");
                }


                // Each pass waits until at least 512 bytes are buffered and then reads them into
                // sramTemp at offset i. 8 KB takes 16 passes (i = 0, 512, ..., 7680) and 32 KB
                // takes 64. The wait loop has no timeout, so the method blocks until the cartridge
                // sends each block.
                for (int i = 0, incoming = 0; i < sramSize; i += 512)
                {
                    incoming = 512;
                    do
                    {
                        System.Threading.Thread.Sleep(1);
                    }

                    while (RetroBlaster.myport.BytesToRead < 512);

                    // BeginInvoke posts the update to the UI thread without waiting for it, so the
                    // read loop goes on while the bar is redrawn.
                    progressBar1.BeginInvoke((Action)(() => progressBar1.Value = (i)));

                    RetroBlaster.myport.Read(sramTemp, i, incoming);
                }

                // The image is written in one call, and only after every block has arrived.
                fs.Write(sramTemp, 0, sramTemp.Length);
                fs.Flush();
                fs.Close();
                AppendText("done!");


                //wait 3 seconds, check filesize.
                System.Threading.Thread.Sleep(3000);

                // Because the stream appended, the length counts anything the file already held,
                // so this check passes only when the file started empty and received exactly
                // sramSize bytes.
                if (new FileInfo(filePath).Length != sramSize)
                {
                    AppendText(Environment.NewLine + "Dump failed! File is the wrong size. Make sure you selected the right mapper.");
                    sw.Stop();

                    TimeSpan ts = sw.Elapsed;
                    // Shows minutes, seconds and hundredths: an elapsed 83.457 s prints as
                    // "01:23.45".
                    String timeTaken = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);

                    AppendText(Environment.NewLine + "Elapsed Time: " + timeTaken);

                    RetroBlaster.myport.Close();
                }
                else
                {
                    AppendText(Environment.NewLine + "Dump of '" + fileName + "' completed successfully!");


                    sw.Stop();

                    TimeSpan ts = sw.Elapsed;
                    String timeTaken = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);

                    AppendText(Environment.NewLine + "Elapsed Time: " + timeTaken);

                    RetroBlaster.myport.Close();

                }



            }
            //end*********************

            if (!dontPlaySound.Checked)
            {
                // The sound and the flag reset run on every path, including a refused size or an
                // isMini device, so busy and isNES are cleared however the method ended.
                playSimpleSound();
            }
            isNES = false;
            busy = false;

        }




        //NES MMC5 SAVE WRITE
        private void NES_MMC5_Save_write(bool enable)
        {
            // Writes the save held in nesgame to MMC5 PRG-RAM through the 0x6000–0x7FFF window,
            // 512 bytes per generic SRAM write, and switches 8 KB banks through register 20755
            // between windows. A 16 KB save uses its own bank pair. Other accepted lengths go
            // through the loop that takes one bank per 8 KB.
            bool failedFlag = false;

            if (isMini)
            {
                failedFlag = true;
                SetText("MMC5 save writing coming to the RetroBlaster Mini soon!");

                RetroBlaster.myport.Close();
            }

            // This check runs even after an isMini refusal and can set failedFlag on its own; in
            // either case nothing is sent and the port is closed at the end of the method.
            if (nesgame.Length < 8192 || nesgame.Length > 32768)
            {
                failedFlag = true;
                SetText("Save file doesn't match typical MMC5 SRAM sizes. Expected sizes: 8KB, 16KB or 32KB.");
            }


            if (!failedFlag)
            {
                RetroBlaster.myport.DiscardInBuffer();
                RetroBlaster.myport.DiscardOutBuffer();

                Stopwatch sw = new Stopwatch();
                sw.Start();

                SetText("Writing MMC5 PRG-RAM...");

                RetroBlaster.myport.Write(setupNES, 0, 1);
                System.Threading.Thread.Sleep(1000);

                //wrmode on
                RetroBlaster.myport.Write(writeBankNES, 0, 1);
                // A register write is the writeBankNES byte followed by the register address and
                // the value, both as decimal text, here 20736 and 3.
                RetroBlaster.myport.Write("20736n");
                RetroBlaster.myport.Write("3n");


                progressBar1.BeginInvoke((Action)(() => progressBar1.Maximum = nesgame.Length));
                progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 0));

                //16KB SRAM
                if (nesgame.Length == 16384)
                {
                    RetroBlaster.myport.Write(writeBankNES, 0, 1);
                    // A 16 KB save puts its first half in bank 0 and its second half in bank 4.
                    // The two loops differ only in that bank value and in the +8192 source offset.
                    RetroBlaster.myport.Write("20755n");
                    RetroBlaster.myport.Write("0n");

                    // j runs over CPU addresses 0x6000 to 0x7E00 in 16 steps of 512, and j -
                    // 0x6000 turns each address into a file offset: j = 0x6200 (25088) sends
                    // nesgame[512..1023].
                    for (int j = 0x6000; j < 0x8000; j += 512)
                    {
                        RetroBlaster.myport.Write(forceM2Low, 0, 1);//write M2 low
                        // forceM2Low is repeated before every block, so each 512-byte write starts
                        // with M2 held low, not just the first one.
                        RetroBlaster.myport.Write(writeGenericNesSram, 0, 1);
                        RetroBlaster.myport.Write((j) + "n");
                        RetroBlaster.myport.Write(nesgame, (j - 0x6000), 512);
                    }

                    // Progress moves only once per bank here, to half after bank 0, and the second
                    // loop leaves it at that value.
                    progressBar1.BeginInvoke((Action)(() => progressBar1.Value = (nesgame.Length / 2)));

                    RetroBlaster.myport.Write(writeBankNES, 0, 1);
                    RetroBlaster.myport.Write("20755n");
                    RetroBlaster.myport.Write("4n");


                    for (int j = 0x6000; j < 0x8000; j += 512)
                    {
                        RetroBlaster.myport.Write(forceM2Low, 0, 1);//write M2 low
                        RetroBlaster.myport.Write(writeGenericNesSram, 0, 1);
                        RetroBlaster.myport.Write((j) + "n");
                        RetroBlaster.myport.Write(nesgame, (j - 0x6000) + (8192), 512);
                    }
                }
                else //8KB or 32KB SRAM
                {
                    // offsetA always equals k * 8192, so bank k takes nesgame[k*8192 ..
                    // k*8192+8191]; a 32 KB save uses banks 0 to 3 at offsets 0, 8192, 16384 and
                    // 24576.
                    int offsetA = 0;

                    // Integer division sets the bank count: 8192 bytes give 1 bank and 32768 give
                    // 4.
                    for (int k = 0; k < (nesgame.Length / 8192); k++)
                    {
                        RetroBlaster.myport.Write(writeBankNES, 0, 1);
                        RetroBlaster.myport.Write("20755n");
                        RetroBlaster.myport.Write((k) + "n");

                        for (int j = 0; j < 8192; j += 512)
                        {
                            RetroBlaster.myport.Write(forceM2Low, 0, 1);//write M2 low
                            RetroBlaster.myport.Write(writeGenericNesSram, 0, 1);
                            // Here j counts from 0, so the address is j + 0x6000 while the source
                            // offset is j + offsetA.
                            RetroBlaster.myport.Write((j + 0x6000) + "n");
                            RetroBlaster.myport.Write(nesgame, (j + offsetA), 512);
                        }
                        offsetA += 8192;

                    }

                    progressBar1.BeginInvoke((Action)(() => progressBar1.Value = nesgame.Length));
                }


 

                // This path reads nothing back and checks no file size; it reports success once
                // the last write call returns.
                AppendText("done!");

                AppendText(Environment.NewLine + "Finished writing '" + fileName + "'");

                sw.Stop();
                TimeSpan ts = sw.Elapsed;
                //write elapsed time.
                String timeTaken = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);

                AppendText(Environment.NewLine + "Elapsed Time: " + timeTaken);



            }

            if (!dontPlaySound.Checked)
            {
                playSimpleSound();
            }

            // The port is closed here for every outcome, including a save of the wrong size.
            RetroBlaster.myport.Close();
            isNES = false;
            busy = false;

        }


        //NES MMC6 SAVE DUMP
        private void NES_MMC6_Save_dump(bool enable)
        {
            // Reads MMC6's 1 KB of PRG-RAM as two 512-byte halves through the 0x7000 window after
            // setting registers 32768 and 40961, then writes 6 to 32768 before building the file.
            // The saved file is 8192 bytes, with the 1 KB placed at offsets 0 and 4096.
            bool failedFlag = false;

            if (isMini)
            {
                failedFlag = true;
                SetText("Dumping MMC6 saves coming to the RetroBlaster Mini soon!");

                RetroBlaster.myport.Close();
            }

            if (!failedFlag)
            {
                RetroBlaster.myport.DiscardInBuffer();
                RetroBlaster.myport.DiscardOutBuffer();

                // 1024 covers both halves and sets the read buffer and the progress maximum, but
                // the file written is 8192 bytes.
                int sramSize = 1024;

                FileStream fs = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                Stopwatch sw = new Stopwatch();
                sw.Start();

                SetText("Dumping MMC6 PRG-RAM...");

                RetroBlaster.myport.Write(setupNES, 0, 1);
                System.Threading.Thread.Sleep(1000);

                // addressOffset is never changed, so the two read addresses are fixed at 28672
                // and 29184.
                int addressOffset = 0;
                byte[] sramFile;
                byte[] sramTemp = new byte[sramSize];

                progressBar1.BeginInvoke((Action)(() => progressBar1.Maximum = sramSize));
                progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 0));

                //write 32 in bank 0 (swapping first half of e000-ffff)
                RetroBlaster.myport.Write(writeBankNES, 0, 1);
                RetroBlaster.myport.Write("32768n");
                RetroBlaster.myport.Write("32n"); // prg-ram bank to 32, no write protect (switches first 512 bytes of RAM )

                // Write 160 into bank 0x5001 (swapping second half of $e000)
                RetroBlaster.myport.Write(writeBankNES, 0, 1);
                RetroBlaster.myport.Write("40961n");
                RetroBlaster.myport.Write("160n");

                // Read the first 512 bytes in first half of e000-ffff, M2 forced low
                RetroBlaster.myport.Write(forceM2Low, 0, 1);//set M2 low so SRAM is accessible
                RetroBlaster.myport.Write(readGenericNesSram, 0, 1);
                // 28672 is 0x7000; the second read starts 512 bytes later at 29184 (0x7200).
                RetroBlaster.myport.Write((addressOffset + 28672) + "n");
                do
                {
                    System.Threading.Thread.Sleep(1);
                }
                while (RetroBlaster.myport.BytesToRead < 512);

                // Read takes the 512 bytes already buffered by the wait and fills
                // sramTemp[0..511].
                RetroBlaster.myport.Read(sramTemp, 0, 512);

                progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 512));

                //skip write enable and pass id detect
                RetroBlaster.myport.Write(forceM2Low, 0, 1);//set M2 low so SRAM is accessible
                RetroBlaster.myport.Write(readGenericNesSram, 0, 1);
                RetroBlaster.myport.Write((addressOffset + 29184) + "n");
                do
                {
                    System.Threading.Thread.Sleep(1);
                }
                while (RetroBlaster.myport.BytesToRead < 512);

                // The second half fills sramTemp[512..1023], so sramTemp holds the whole 1 KB in
                // cartridge order.
                RetroBlaster.myport.Read(sramTemp, 512, 512);

                //Wr Mode off, prg-ram disable- important, or else you're asking for trouble! (clock & signal loss)
                RetroBlaster.myport.Write(writeBankNES, 0, 1);
                RetroBlaster.myport.Write("32768n");
                RetroBlaster.myport.Write("6n");

                // A new array is zero-filled, so after the two copies the file holds the 1 KB at
                // 0–1023 and again at 4096–5119, with zeros at 1024–4095 and 5120–8191.
                byte[] newBuffer = new byte[8192];
                Array.ConstrainedCopy(sramTemp, 0, newBuffer, 0, 1024);
                Array.ConstrainedCopy(sramTemp, 0, newBuffer, 4096, 1024);

                progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 1024));

                sramFile = newBuffer;
                fs.Write(sramFile, 0, sramFile.Length);
                fs.Flush();

                fs.Close();
                AppendText("done!");

                //wait 3 seconds, check filesize.
                System.Threading.Thread.Sleep(3000);

                // The expected size is 8192 and not sramSize, because the padded buffer is what
                // was written.
                if (new FileInfo(filePath).Length != 8192)
                {
                    AppendText(Environment.NewLine + "Dump failed! File is the wrong size. Make sure you selected the right mapper.");
                    sw.Stop();

                    TimeSpan ts = sw.Elapsed;
                    String timeTaken = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);

                    AppendText(Environment.NewLine + "Elapsed Time: " + timeTaken);

                    RetroBlaster.myport.Close();
                }
                else
                {
                    AppendText(Environment.NewLine + "Dump of '" + fileName + "' completed successfully!");


                    sw.Stop();

                    TimeSpan ts = sw.Elapsed;
                    String timeTaken = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);

                    AppendText(Environment.NewLine + "Elapsed Time: " + timeTaken);

                    RetroBlaster.myport.Close();

                }


            }

            if (!dontPlaySound.Checked)
            {
                playSimpleSound();
            }
            isNES = false;
            busy = false;

        }



        //NES MMC6 SAVE WRITE
        private void NES_MMC6_Save_write(bool enable)
        {
            // Sends the first 1024 bytes of nesgame to MMC6 PRG-RAM in two 512-byte writes after
            // setting register 32768 to 32 and register 40961 to 240. It then sets 32768 back to
            // 6. A file made by NES_MMC6_Save_dump comes back unchanged this way, because its
            // first 1024 bytes are the cartridge data and the copy at 4096 is never sent.
            bool failedFlag = false;

            if (isMini)
            {
                failedFlag = true;
                SetText("MMC6 save writing coming to the RetroBlaster Mini soon!");

                RetroBlaster.myport.Close();
            }

            if (!failedFlag)
            {
                RetroBlaster.myport.DiscardInBuffer();
                RetroBlaster.myport.DiscardOutBuffer();

                Stopwatch sw = new Stopwatch();
                sw.Start();

                SetText("Writing MMC6 PRG-RAM...");

                RetroBlaster.myport.Write(setupNES, 0, 1);
                System.Threading.Thread.Sleep(1000);

                progressBar1.BeginInvoke((Action)(() => progressBar1.Maximum = 1024));
                progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 0));
                // make sure the WP & RAM Dis register is in the right place
                // write 32 in bank 0 (swapping first half of e000-ffff)

                RetroBlaster.myport.Write(writeBankNES, 0, 1);
                RetroBlaster.myport.Write("32768n");
                RetroBlaster.myport.Write("32n"); // prg-ram bank to 32, no write protect (switches first 512 bytes of RAM 

                // Write 240 into bank 0x5001 (swapping second half of $e000)
                RetroBlaster.myport.Write(writeBankNES, 0, 1);
                RetroBlaster.myport.Write("40961n");
                RetroBlaster.myport.Write("240n");

                //Write 0s, M2 forced low, don't modify write enable
                RetroBlaster.myport.Write(forceM2Low, 0, 1);//set M2 low so SRAM is accessible
                RetroBlaster.myport.Write(writeMMC5SRAM, 0, 1);
                // writeMMC5SRAM takes two addresses. In each pair the second is the first plus
                // 512, the same as the count of data bytes that follow.
                RetroBlaster.myport.Write((28672) + "n");//start address1
                RetroBlaster.myport.Write((29184) + "n");//start address2

                // The data starts at offset 0, so nesgame is treated as a raw save with no header
                // to skip.
                RetroBlaster.myport.Write(nesgame, 0, 512);

                progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 512));
                System.Threading.Thread.Sleep(200);

                RetroBlaster.myport.Write(forceM2Low, 0, 1);//set M2 low so SRAM is accessible
                RetroBlaster.myport.Write(writeMMC5SRAM, 0, 1);
                RetroBlaster.myport.Write((29184) + "n");//start address1
                RetroBlaster.myport.Write((29696) + "n");//start address2

                // The second block continues in the file at offset 512, matching the address pair
                // 29184–29696.
                RetroBlaster.myport.Write(nesgame, 512, 512);

                System.Threading.Thread.Sleep(200);

                //Wr Mode off, write protect off, prg-ram disable
                RetroBlaster.myport.Write(writeBankNES, 0, 1);
                RetroBlaster.myport.Write("32768n");
                RetroBlaster.myport.Write("6n");

                // Progress is set to the full 1024 only after the register restore has been sent.
                progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 1024));

                AppendText("done!");

                AppendText(Environment.NewLine + "Finished writing '" + fileName + "'");

                sw.Stop();
                TimeSpan ts = sw.Elapsed;
                //write elapsed time.
                String timeTaken = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);

                AppendText(Environment.NewLine + "Elapsed Time: " + timeTaken);



            }

            if (!dontPlaySound.Checked)
            {
                playSimpleSound();
            }

            RetroBlaster.myport.Close();
            isNES = false;
            busy = false;

        }






        //**********************************NES MMC6 Dumping*******************************

        private void NES_MMC6_Dump(bool enable)
        {
            // Dumps a fixed 256 KB of PRG and 256 KB of CHR through the MMC3 dump commands into an
            // iNES file. It writes the header first, then PRG read in 8 KB banks, then CHR read in
            // 4 KB steps. On isMini a chunk is 2048 bytes and otherwise 512, so an 8 KB bank takes
            // 4 or 16 reads.
            int skipFirstWrites = 0;
            int chunkSize;

            if (isMini == true)
            {
                chunkSize = 2048;
            }
            else
            {
                chunkSize = 512;
            }
            //**********************
            if (skipFirstWrites == 0)
            {
                RetroBlaster.myport.DiscardInBuffer();
                RetroBlaster.myport.DiscardOutBuffer();
                //*******prg and chr size are universal for all games in a 256KB rom

                //************iNES

                int prgfileSize;
                int chrfileSize;
                prgfileSize = 256;
                chrfileSize = 256;
                // Header bytes 4 and 5 count PRG in 16 KB units and CHR in 8 KB units: 256 / 16 =
                // 16 and 256 / 8 = 32.
                int prgresult = prgfileSize / 16;
                int chrresult = chrfileSize / 8;

                byte prgid = Convert.ToByte(prgresult);
                byte chrid = Convert.ToByte(chrresult);

                //*******filestream true/true works well

                byte[] header_Buffer = { 0x4E, 0x45, 0x53, 0x1A, prgid, chrid, 0x42, 0, 0, 0, 0, 0, 0, 0, 0, 0 };

                // The header goes in first so the data follows at offset 16; a complete file is
                // 262144 + 262144 + 16 = 524304 bytes.
                FileStream fs = new FileStream(filePath, FileMode.Append, FileAccess.Write);

                fs.Write(header_Buffer, 0, header_Buffer.Length);
                fs.Flush();


                //*******


                //*******start shit
                Stopwatch sw = new Stopwatch();
                sw.Start();

                SetText("Dumping PRG...");


                // This dump starts with setup_MMC3 rather than the setupNES command used by the
                // save routines.
                RetroBlaster.myport.Write(setup_MMC3, 0, 1);
                System.Threading.Thread.Sleep(1000);

                //dynamic buffers, added 11-9-20
                byte[] prgsectionBuffer = new byte[0];
                byte[] chrsectionBuffer = new byte[0];

                prgsectionBuffer = new byte[(prgfileSize * 1024)];
                chrsectionBuffer = new byte[(chrfileSize * 1024)];

                progressBar1.BeginInvoke((Action)(() => progressBar1.Maximum = ((prgfileSize * 1024) + (chrfileSize * 1024))));
                progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 0));

                int prgsectionOffset = 0;


                // fullFile steps through 32 banks of 8 KB. Each chunk sends its offset within the
                // bank, then the bank number. For example, the third 512-byte chunk of bank 5
                // sends "1024n" then "5n" and lands at buffer offset 5 * 8192 + 1024 = 41984.
                for (int fullFile = 0; fullFile < (prgfileSize * 1024); fullFile += 8192)// added buffer size
                {
                    for (int i = 0; i < 8192; i += chunkSize)
                    {
                        RetroBlaster.myport.Write(dumpMMC3_PRG, 0, 1);
                        RetroBlaster.myport.Write(i + "n");
                        RetroBlaster.myport.Write(prgsectionOffset + "n");
                        int addamount = chunkSize;
                        progressBar1.BeginInvoke((Action)(() => progressBar1.Value = (fullFile + i)));

                        do
                        {
                            System.Threading.Thread.Sleep(1);
                        }
                        while (RetroBlaster.myport.BytesToRead < chunkSize);

                        RetroBlaster.myport.Read(prgsectionBuffer, (i + fullFile), addamount);
                        if (isMini == true)
                        {
                            // The isMini device gets SerialWriteByte(1) after every chunk before
                            // the next command; other hardware gets nothing between chunks.
                            SerialWriteByte(1);
                        }
                    }
                    prgsectionOffset += 1;
                }

                // PRG is written only after all 32 banks are read, so the CHR data always follows
                // it directly.
                fs.Write(prgsectionBuffer, 0, prgsectionBuffer.Length);
                fs.Flush();

                AppendText("done!");
                AppendText(Environment.NewLine);

                AppendText("Dumping CHR...");

                // prgsectionOffset is reused as the CHR bank number and starts again from 0.
                prgsectionOffset = 0;

                // CHR advances 4 KB per step while the bank number rises by 2, so the 64 steps
                // send 0, 2, ..., 126.
                for (int fullFile = 0; fullFile < (chrfileSize * 1024); fullFile += 4096)// actual code, added add amount
                {
                    for (int i = 0; i < 4096; i += chunkSize)
                    {
                        RetroBlaster.myport.Write(dumpMMC3_CHR, 0, 1);
                        RetroBlaster.myport.Write(i + "n");
                        RetroBlaster.myport.Write(prgsectionOffset + "n");
                        int addamount = chunkSize;
                        progressBar1.BeginInvoke((Action)(() => progressBar1.Value = ((prgfileSize * 1024) + fullFile + i)));
                        do
                        {
                            System.Threading.Thread.Sleep(1);
                        }
                        while (RetroBlaster.myport.BytesToRead < chunkSize);

                        RetroBlaster.myport.Read(chrsectionBuffer, (i + fullFile), addamount);
                        if (isMini == true)
                        {
                            SerialWriteByte(1);
                        }
                    }
                    prgsectionOffset += 2;
                }
 
                fs.Write(chrsectionBuffer, 0, chrsectionBuffer.Length);
                fs.Flush();

                fs.Close();
                AppendText("done!");



                //wait 3 seconds, check filesize.
                System.Threading.Thread.Sleep(3000);

                // The file length must equal header plus both sections, and since the stream
                // appended, the file must also have started empty.
                if (new FileInfo(filePath).Length != ((prgfileSize * 1024) + (chrfileSize * 1024) + 16))
                {
                    AppendText(Environment.NewLine + "Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");
                    sw.Stop();

                    TimeSpan ts = sw.Elapsed;
                    String timeTaken = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);

                    AppendText(Environment.NewLine + "Elapsed Time: " + timeTaken);

                    RetroBlaster.myport.Close();
                }
                else
                {
                    AppendText(Environment.NewLine + "Dump of '" + fileName + "' completed successfully!");


                    sw.Stop();

                    TimeSpan ts = sw.Elapsed;
                    String timeTaken = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);

                    AppendText(Environment.NewLine + "Elapsed Time: " + timeTaken);

                    RetroBlaster.myport.Close();

                }



                //********




            }
            else
            {
                RetroBlaster.myport.Close();
            }

            if (!dontPlaySound.Checked)
            {
                playSimpleSound();
            }

            isNES = false;
            busy = false;
        }
        //end MMC6 dumping-----------------------------------



        //**********************************NES MMC4 Dumping*******************************
        private void NES_MMC4_dump(bool enable)
        {

            // Dumps an MMC4 cartridge to an iNES file. Sizes and the SRAM flag come from PRGSIZE,
            // CHRSIZE and HASRAM when gameFound is set, and otherwise from three prompts. PRG is
            // read in 16 KB banks chosen through register 40960. CHR is read in 4 KB banks chosen
            // through registers 45056 and 49152.
            bool inputMissing = false;

            int chunkSize;
            string prgInput = "0";
            string chrInput = "0";
            string userInput = "V";

            if (isMini == true)
            {
                chunkSize = 2048;
            }
            else
            {
                chunkSize = 512;
            }


            if (!gameFound)  //if we didn't find the drop-down game, do bologna
            {
                prgInput = Microsoft.VisualBasic.Interaction.InputBox("Please enter the PRG file size, in KBytes.", "PRG File Size", "", -1, -1);
                chrInput = Microsoft.VisualBasic.Interaction.InputBox("Please enter the CHR file size, in KBytes. Enter 0 if game uses CHR-RAM.", "CHR File Size", "", -1, -1);
                userInput = Microsoft.VisualBasic.Interaction.InputBox("Does this game use SRAM for battery-backed saving? Y for Yes, N for No.", "SRAM Saving", "", -1, -1);

                // Only blank answers are caught here; a blank answer sets inputMissing, so no
                // command is sent and the method goes straight to closing the port.
                if (string.IsNullOrEmpty(prgInput) || string.IsNullOrEmpty(chrInput) || string.IsNullOrEmpty(userInput))
                {
                    inputMissing = true;
                    MessageBox.Show("Input boxes cannot be left blank.");
                }
            }
           

            // The body always ends in a break, so it runs at most once. inputMissing set by a blank
            // entry skips it entirely.
            while (!inputMissing)
            {
                RetroBlaster.myport.DiscardInBuffer();
                RetroBlaster.myport.DiscardOutBuffer();
                //*******prg and chr size are universal for all games in a 256KB rom

                //************iNES

                int prgfileSize;
                int chrfileSize;
                if (gameFound == true)
                {
                    // PRGSIZE and CHRSIZE are divided by 1024 to give KB, for example 131072 gives
                    // 128.
                    chrfileSize = CHRSIZE / 1024;
                    prgfileSize = PRGSIZE / 1024;
                }
                else
                {
                    chrfileSize = Convert.ToInt16(chrInput);
                    prgfileSize = Convert.ToInt16(prgInput);
                }
  

                // For example, 128 KB PRG gives 8 and 64 KB CHR gives 8; a CHR-RAM game entered as
                // 0 gives 0.
                int prgresult = prgfileSize / 16;
                int chrresult = chrfileSize / 8;

                byte mapperVal = 0;
                byte prgid = Convert.ToByte(prgresult);
                byte chrid = Convert.ToByte(chrresult);
                if (!gameFound)
                {
                    // Only "y" or "Y" selects 162; any other answer, including "yes" or "N", gives
                    // 160.
                    if (userInput == "y" || userInput == "Y")
                    {
                        mapperVal = 162;
                    }
                    else
                    {
                        mapperVal = 160;
                    }
                }
                else
                {
                    // HASRAM must be exactly 1 to select 162; any other value gives 160.
                    if (HASRAM == 1)
                    {
                        mapperVal = 162;
                    }
                    else
                {
                        mapperVal = 160;
                    }
                }
                      

                //*******filestream true/true works well

                byte[] header_Buffer = { 0x4E, 0x45, 0x53, 0x1A, prgid, chrid, mapperVal, 0, 0, 0, 0, 0, 0, 0, 0, 0 };

                // As in the other dumps, the header goes first and the expected length is PRG
                // bytes + CHR bytes + 16.
                FileStream fs = new FileStream(filePath, FileMode.Append, FileAccess.Write);

                fs.Write(header_Buffer, 0, header_Buffer.Length);
                fs.Flush();


                //*******


                //*******start shit
                Stopwatch sw = new Stopwatch();
                sw.Start();

                SetText("Dumping PRG...");


                RetroBlaster.myport.Write(setupNES, 0, 1);
                System.Threading.Thread.Sleep(1000);

                //dynamic buffers, added 11-9-20
                byte[] prgsectionBuffer;
                byte[] chrsectionBuffer;

                int prgfileSizeB = prgfileSize * 1024;
                int chrfileSizeB = chrfileSize * 1024;

                prgsectionBuffer = new byte[prgfileSizeB];
                chrsectionBuffer = new byte[chrfileSizeB];

                progressBar1.BeginInvoke((Action)(() => progressBar1.Maximum = (prgfileSizeB + chrfileSizeB)));
                progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 0));

                int prgsectionOffset = 0;

                // Every chunk sends the bank number to register 40960 again before the PRG dump
                // command with offset i. A 128 KB PRG is 8 banks of 32 chunks, or 8 chunks on
                // isMini.
                for (int fullFile = 0; fullFile < prgfileSizeB; fullFile += 16384)// added buffer size
                {
                    for (int i = 0; i < 16384; i += chunkSize)
                    {
                        RetroBlaster.myport.Write(writeBankNES, 0, 1);
                        RetroBlaster.myport.Write("40960n");
                        RetroBlaster.myport.Write(prgsectionOffset + "n");

                        RetroBlaster.myport.Write(dumpCamerica, 0, 1);
                        RetroBlaster.myport.Write(i + "n");
                        int addamount = chunkSize;
                        progressBar1.BeginInvoke((Action)(() => progressBar1.Value = (fullFile + i)));

                        do
                        {
                            System.Threading.Thread.Sleep(1);
                        }
                        while (RetroBlaster.myport.BytesToRead < chunkSize);

                        RetroBlaster.myport.Read(prgsectionBuffer, (i + fullFile), addamount);
                        if (isMini == true)
                        {
                            SerialWriteByte(1);
                        }
                    }
                    prgsectionOffset += 1;
                }

                fs.Write(prgsectionBuffer, 0, prgsectionBuffer.Length);
                fs.Flush();

                AppendText("done!");

                //clean up after camerica mapper (also had to increase delay between catridge accesses)
                RetroBlaster.myport.Write(setupNES, 0, 1);
                System.Threading.Thread.Sleep(1000);

                AppendText(Environment.NewLine);

                AppendText("Dumping CHR...");


                prgsectionOffset = 0;

                int chrBankRegister;
                int latchAddress;
                // 45056 and 49152 (chrBankRegister + 4096) both receive the same bank number for
                // each 4 KB of CHR.
                chrBankRegister = 45056;
                // latchAddress is read before each CHR bank only when isMini is false.
                latchAddress = 4072;
              

                for (int fullFile = 0; fullFile < chrfileSizeB; fullFile += 4096)// actual code, added add amount
                {
                    if (isMini == false)  //if rv4, it hasn't read before wrote
                    {
                        RetroBlaster.myport.Write(genericReadNES, 0, 1);//initial write-read cycle to rv4
                        RetroBlaster.myport.Write(latchAddress + "n");
                    }   

                    RetroBlaster.myport.Write(writeBankNES, 0, 1);
                    RetroBlaster.myport.Write(chrBankRegister + "n");
                    RetroBlaster.myport.Write(prgsectionOffset + "n");
                    RetroBlaster.myport.Write(writeBankNES, 0, 1);
                    RetroBlaster.myport.Write((chrBankRegister + 4096) + "n");
                    RetroBlaster.myport.Write(prgsectionOffset + "n");

                    // CHR blocks are always 512 bytes here, even on the Mini, whatever chunkSize is
                    // set to.
                    for (int i = 0; i < 4096; i += 512) //chr a0-a15 written
                    {
                        // readBankNES takes the start address i, and on isMini also the end
                        // address i + 512; a 4 KB bank takes 8 reads.
                        RetroBlaster.myport.Write(readBankNES, 0, 1);//(simulated m2 low, was buggy b4 08-30-21)
                        RetroBlaster.myport.Write(i + "n");//chr a0-a15

                        if (isMini == true) { RetroBlaster.myport.Write((i + 512) + "n"); }//simulated m2 low (was buggy b4 08-30-21), WAS MISSING B4, REPAIRED 11-13-21
                        int addamount = 512;
                        progressBar1.BeginInvoke((Action)(() => progressBar1.Value = ((prgfileSizeB + fullFile + i))));

                        do
                        {
                            System.Threading.Thread.Sleep(1);
                        }
                        while (RetroBlaster.myport.BytesToRead < 512);
                        RetroBlaster.myport.Read(chrsectionBuffer, (i + fullFile), addamount);

                        if (isMini == true) { SerialWriteByte(1); }    //was missing before rewrote 08-18-21
                    }
                    // Here the CHR bank number rises by 1 for each 4 KB.
                    prgsectionOffset += 1;
                }
                // With 0 KB of CHR the loop above never runs and an empty array is written, so the
                // expected size becomes PRG bytes + 16.
                fs.Write(chrsectionBuffer, 0, chrsectionBuffer.Length);
                fs.Flush();
                fs.Close();
                AppendText("done!");



                //wait 3 seconds, check filesize.
                System.Threading.Thread.Sleep(3000);


                if (new FileInfo(filePath).Length != ((prgfileSizeB) + (chrfileSizeB) + 16))
                {
                    AppendText(Environment.NewLine + "Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");
                    sw.Stop();

                    TimeSpan ts = sw.Elapsed;
                    String timeTaken = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);

                    AppendText(Environment.NewLine + "Elapsed Time: " + timeTaken);

                    RetroBlaster.myport.Close();
                    // break leaves the single-pass loop on failure and skips the sound; the port
                    // is closed again after the loop.
                    break;
                }
                else
                {
                    AppendText(Environment.NewLine + "Dump of '" + fileName + "' completed successfully!");


                    sw.Stop();

                    TimeSpan ts = sw.Elapsed;
                    String timeTaken = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);

                    AppendText(Environment.NewLine + "Elapsed Time: " + timeTaken);

                    

                }
                if (!dontPlaySound.Checked)
                {
                    playSimpleSound();
                }
                

                RetroBlaster.myport.Close();
                break;

            }

            // This runs on every path, including the blank-input path where nothing was sent to
            // the cartridge.
            RetroBlaster.myport.Close();
            isNES = false;
            busy = false;
        }
        //end MMC4 Dumping-----













        //*******************************WRITE NES CART*************************
        void NES_MMC4_Write(bool enable)
        {
            // Puts the cartridge in a known state by writing registers 40960, 45056, 49152, 53248
            // and 57344 with 10 ms pauses, then reads one id byte and checks it against a list of
            // accepted chips. The loop body for an accepted id checks header byte 6 for 160–175,
            // erases, then sends PRG and CHR from the iNES image in nesgame in two bulk writes.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            bool failedFlag = true;

            // This message is shown first, before any command is sent.
            SetText("Please use the 'MMC Blaster Lite' option when writing MMC4 games.");
            RetroBlaster.myport.Write(setupNES, 0, 1);
            //turn off ext latch fskip4
            RetroBlaster.myport.Write(writeBankNES, 0, 1);
            RetroBlaster.myport.Write("40960n");
            RetroBlaster.myport.Write("0n");
            System.Threading.Thread.Sleep(10);
            // 2-13-21 turn off wr latch and prg-chr delay
            RetroBlaster.myport.Write(writeBankNES, 0, 1);
            RetroBlaster.myport.Write("45056n");
            RetroBlaster.myport.Write("2n");
            System.Threading.Thread.Sleep(10);
            RetroBlaster.myport.Write(writeBankNES, 0, 1);
            RetroBlaster.myport.Write("49152n");
            RetroBlaster.myport.Write("2n");
            System.Threading.Thread.Sleep(10);
            //turn on latched bank bits 
            RetroBlaster.myport.Write(writeBankNES, 0, 1);
            RetroBlaster.myport.Write("53248n");
            RetroBlaster.myport.Write("5n");
            System.Threading.Thread.Sleep(10);
            // turn on prg-chr delay
            RetroBlaster.myport.Write(writeBankNES, 0, 1);
            RetroBlaster.myport.Write("57344n");
            RetroBlaster.myport.Write("5n");
            System.Threading.Thread.Sleep(10);
            //call id command
            RetroBlaster.myport.Write(idPRG_NROM, 0, 1);
            System.Threading.Thread.Sleep(1000);
            // ReadByte blocks until a byte arrives or the port's ReadTimeout elapses;
            // ToString("X") gives uppercase hex with no padding, so 0xB6 becomes "B6" and 0x0A
            // becomes "A".
            int chipId = RetroBlaster.myport.ReadByte();
            string chipIdHex = chipId.ToString("X");
            if (chipIdHex == "B6" || chipIdHex == "B5" || chipIdHex == "B7" || chipIdHex == "D7" || chipIdHex == "20" || chipIdHex == "A4") // 04-07-23 flash B5, bexiga B7, 512kb B6, 512dehw D7, 4M 20
            {
                while (!failedFlag)
                {
                    byte mapper;
                    // Byte 6 is the header byte that the dump methods fill with 160 or 162.
                    mapper = nesgame[6];
                    if (mapper >= 160 && mapper <= 175) //if mapper 160-175 erase (its MMC4)
                    {
                        SetText("Erasing cart, please wait...");
                        RetroBlaster.myport.Write(eraseChrMMC4, 0, 1); //erase sector (this one is for MMC1, which has a 128KB chr sector)
                        // Two erase commands go out back to back and one status character is read
                        // for both.
                        RetroBlaster.myport.Write(erasePRG_AxROM, 0, 1);
                        char eraseMsg;
                        eraseMsg = (char)RetroBlaster.myport.ReadChar();
                        // The comparison is with character code 1, so a reply of the digit '1'
                        // (code 49) goes to the failure branch.
                        if (eraseMsg == 1)
                        {
                            AppendText(Environment.NewLine + "Erase Successful");

                        }
                        else
                        {
                            AppendText(Environment.NewLine + "Erase Failed");
                            failedFlag = true;
                            break;
                        }
                    }
                    else
                    {
                        SetText("This game is not NES MMC4 mapper. Please select an MMC4 game.");
                        failedFlag = true;
                        break;
                    }

                    AppendText(Environment.NewLine + "Writing MMC4 cart, please wait...");
                    RetroBlaster.myport.DiscardOutBuffer();
                    int prgsize;
                    int chrsize;
                    int sizediv;
                    // PRG is header byte 4 × 16384 and CHR is byte 5 × 8192. Bytes 8 and 16 give
                    // 131072 each, and sizediv comes back to byte 4 (8) as the count of 16 KB
                    // banks.
                    prgsize = Convert.ToInt16(nesgame[4]);
                    prgsize = prgsize * 16384;
                    chrsize = Convert.ToInt16(nesgame[5]);
                    chrsize = chrsize * 8192;
                    sizediv = prgsize / 16384;

                    // Progress moves in fixed percentages (10, 65, 99, 100) because each section
                    // goes out in a single write call.
                    progressBar1.BeginInvoke((Action)(() => progressBar1.Maximum = 100));
                    progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 10));

                    AppendText(Environment.NewLine + "Writing PRG...");
                    RetroBlaster.myport.Write(writePrgMMC4, 0, 1);
                    RetroBlaster.myport.Write(sizediv + "n");
                    // PRG starts right after the 16-byte header, and CHR follows at 16 + prgsize,
                    // for example offset 131088 for an 8-bank PRG.
                    RetroBlaster.myport.Write(nesgame, 16, prgsize);

                    AppendText("done!");

                    progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 65));
                    AppendText(Environment.NewLine + "Writing CHR...");
                    RetroBlaster.myport.Write(writeChrMMC4, 0, 1);
                    RetroBlaster.myport.Write(nesgame, (16 + prgsize), chrsize);

                    progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 99));

                    System.Threading.Thread.Sleep(1000);


                    progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 100));
                    AppendText("done!");


                    sw.Stop();
                    AppendText(Environment.NewLine + "Finished writing '" + fileName + "'");
                    TimeSpan ts = sw.Elapsed;
                    //write elapsed time.
                    String timeTaken = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);

                    AppendText(Environment.NewLine + "Elapsed Time: " + timeTaken);

                    if (!dontPlaySound.Checked)
                    {
                        playSimpleSound();
                    }
                    // busy is cleared here and again after the if/else, so it ends false on every
                    // path.
                    busy = false;
                    break;
                }
            }
            else
            {
                SetText("NES Blaster not recognized. Normal game carts cannot be rewritten!");
                failedFlag = true;
            }

            busy = false;
            // The port is closed whether or not the id was accepted.
            RetroBlaster.myport.Close();
            isNES = false;
        }
    }
}
