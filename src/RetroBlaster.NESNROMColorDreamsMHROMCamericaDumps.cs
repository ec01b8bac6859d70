/*
 * Dumps NES cartridges of four board types over the serial port `myport` into an iNES file at
 * `filePath`. Each method takes PRG and CHR sizes and mirroring from the database fields set when
 * the game was found (`PRGSIZE`, `CHRSIZE`, `MIRROR`, `MAPPER`), or else from input boxes, and
 * appends a 16-byte header. It then requests the ROM chunk by chunk: a one-byte command from a
 * shared field, followed by decimal numbers that each end in 'n'. It polls until `bufferSize`
 * bytes are waiting and reads them into an in-memory array at the running offset. When `isMini` is
 * set, chunks are 2048 bytes, an acknowledgement follows each read, and three of the methods first
 * read 2048 bytes and use `Array.IndexOf` to find where each bank-select value sits, which they
 * later send as addresses. The PRG and then CHR arrays are written after the header, the file
 * length is checked against header plus data, and every method ends by clearing the shared `isNES`
 * and `busy` flags.
 */
using Microsoft.VisualBasic;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace RetroBlaster2._0._1
{
    public partial class RetroBlaster : Form
{
        /// <summary>
        /// Dumps an NROM board: PRG is read straight through in `bufferSize` chunks with no bank
        /// numbers, while CHR is fetched in 8 KB banks through the CNROM CHR command, each bank
        /// sent by number.
        /// </summary>
        private void NES_NROM_Dump(bool enable)
        {
            // Set when manual input is blank or not numeric; it skips the whole dump but still
            // lets the flag resets at the end run.
            bool errorTrue = false;
            // Placeholders: when `gameFound` is true, sizes come from `PRGSIZE`/`CHRSIZE` and
            // mirroring from `MIRROR`, so these strings are only read after the input boxes
            // replace them.
            string prgInput = "0";
            string chrInput = "0";
            string mirInput = "V";

            //check to see if the game was found or not. If it wasn't, get the game specs manually
            if (gameFound == false)
            {
                // `Interaction.InputBox` returns an empty string when cancelled, which the check
                // below treats as an error.
                prgInput = Interaction.InputBox("Please enter the PRG file size, in KBytes.", "PRG File Size", "", -1, -1);
                chrInput = Interaction.InputBox("Please enter the CHR file size, in KBytes.", "CHR File Size", "", -1, -1);
                mirInput = Interaction.InputBox("Please enter the mirroring type. Enter V for Vertical, or H for Horizontal mirroring.", "Mirroring type", "", -1, -1);

                // Both sizes must parse as `short` because they are later converted with
                // `Convert.ToInt16`; the mirroring text is only checked for being non-empty, and
                // any answer other than V or v later counts as horizontal.
                if (string.IsNullOrEmpty(prgInput) || string.IsNullOrEmpty(chrInput) || string.IsNullOrEmpty(mirInput) || !short.TryParse(prgInput, out short _) || !short.TryParse(chrInput, out short _))
                {
                    errorTrue = true;
                    // The port is closed here because the dump body, which normally closes it, is
                    // skipped.
                    myport.Close();
                }

            }//end game not found

            if (errorTrue == false)
            {

                // Clears stale bytes in both directions so that the `BytesToRead` polling below
                // only counts data sent for the current request.
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                // Sizes are in KB, checked above to be numbers. A value such as 24 gives prgnum 1,
                // since the header counts whole 16 KB units while the read covers all 24 KB.
                int chrsize = gameFound == false ? Convert.ToInt16(chrInput) : CHRSIZE / 1024;
                // `PRGSIZE` and `CHRSIZE` are held in bytes, hence the division by 1024 to match
                // the KB units of the manual input.
                int prgsize = gameFound == false ? Convert.ToInt16(prgInput) : PRGSIZE / 1024;
                int prgnum = prgsize / 16;
                int chrnum = chrsize / 8;
                byte mirroringSet = 0;
                // `Convert.ToByte` throws `OverflowException` if a bank count is above 255, since
                // each count takes one header byte.
                byte _prgnum = Convert.ToByte(prgnum);
                byte _chrnum = Convert.ToByte(chrnum);

                //determine the mirroring. if we found the game, get it from the database. Otherwise,
                //get the user input
                if (gameFound == false)
                {
                    // Only an exact V or v selects vertical; H, h or any other text gives
                    // horizontal.
                    if (mirInput == "V" || mirInput == "v")
                    {
                        //Vertical
                        mirroringSet = 0x01;
                    }
                    else
                    {
                        mirroringSet = 0x00;
                    }
                }
                else
                {
                    // `MIRROR` from the database: 1 means vertical, any other value horizontal.
                    if (MIRROR == 1)
                    {//vertical
                        mirroringSet = 0x01;
                    }
                    else
                    {
                        mirroringSet = 0x00;
                    }
                }

                // Sixteen bytes long; the final size check adds exactly 16 for this header.
                var iNESHeader = new byte[]
                {
                    0x4E, 0x45, 0x53, 0x1A,       //NES header
                    _prgnum,        //PRG in 16KB
                    _chrnum,        //CHR in 8KB
                    mirroringSet, //Mapper flag 1 - mirroring
                    0x00,        //Mapper flag 2 - NROM mapper
                    0x00,        //RAM Size
                    0x00,        //Flag 9
                    0x00,        //Flag 10
                    0x00,        //Padding
                    0x00,        //Padding
                    0x00,        //Padding
                    0x00,        //Padding
                    0x00        //Padding
                };

                // `FileMode.Append` creates `filePath` if missing and otherwise writes after its
                // existing content; the closing size check compares the whole file length, so it
                // passes only when the file started empty.
                FileStream fs = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                // Write the data to the file, byte by byte.
                fs.Write(iNESHeader, 0, iNESHeader.Length);

                //flush the file
                fs.Flush();

                // Timing starts after the header is written and covers the port setup and both
                // transfers.
                Stopwatch mywatch = new Stopwatch();
                mywatch.Start();

                SetText("Dumping PRG...");

                //setup PRG and CHR data for dumping
                myport.Write(setupNES, 0, 1);

                // The method waits one second after sending `setupNES` before requesting any data.
                Thread.Sleep(1000);

                // The Mini moves 2048 bytes per request and other hardware 512; for 32 KB of PRG
                // that is 16 requests or 64.
                int bufferSize = isMini == true ? 2048 : 512;
                int incoming = 0;
                // Sizes in bytes; for example, 16 KB PRG and 8 KB CHR give 16384 and 8192, and a
                // progress maximum of 24576.
                int prgfileSize = prgsize * 1024;
                int chrfileSize = chrsize * 1024;
                Byte[] prgarray = new Byte[prgfileSize];
                Byte[] chrarray = new Byte[chrfileSize];

                // Progress updates go through `BeginInvoke`, so they are queued onto the control's
                // thread rather than set directly from the thread running this loop.
                progressBar1.BeginInvoke(new Action(() => progressBar1.Maximum = prgfileSize + chrfileSize));
                progressBar1.BeginInvoke(new Action(() => progressBar1.Value = 0));

                incoming = 0;

                // PRG is read in a straight line: each pass requests the chunk starting at
                // `incoming` and stores it at the same index of `prgarray`, so with 16 KB and
                // 512-byte chunks the offsets run 0, 512, …, 15872.
                while (incoming < prgfileSize)
                {

                    // The request is the `dumpNROM_PRG` command byte, then the offset as decimal
                    // text ending in 'n'; offset 2048 goes out as the characters 2048n.
                    myport.Write(dumpNROM_PRG, 0, 1);
                    myport.Write(incoming.ToString() + "n");

                    int workingBuffSize = bufferSize;

                    //update the progress bar
                    progressBar1.BeginInvoke(new Action(() => progressBar1.Value = incoming));

                    // Busy-waits until a full chunk is buffered; there is no timeout, so the loop
                    // keeps polling for as long as fewer bytes are waiting.
                    do
                    {
                        Thread.Sleep(1);
                    } while (myport.BytesToRead < bufferSize);

                    // Stores the chunk at index `incoming` of `prgarray`, so the order of chunks
                    // in the array follows the order of requests.
                    myport.Read(prgarray, incoming, workingBuffSize);

                    // On the Mini, one byte is sent back after each chunk before the next request
                    // goes out.
                    if (isMini == true)
                    {
                        SerialWriteByte(1);
                    }
                    // The loop ends once `incoming` reaches `prgfileSize`; for 24 KB with
                    // 2048-byte chunks that is after 12 requests.
                    incoming = incoming + bufferSize;
                }// end while

                // All of PRG is held in memory and written in one call directly after the header.
                fs.Write(prgarray, 0, prgarray.Length);

                fs.Flush();


                AppendText("done!");

                //setup PRG and CHR data for dumping
                myport.Write(setupNES, 0, 1);
                // The same one-second wait follows the second `setupNES` before the CHR requests
                // begin.
                Thread.Sleep(1000);
                AppendText(Environment.NewLine);
                AppendText("Dumping CHR...");

                // CHR is read in 8 KB banks: `Bank` is the bank number sent to the device,
                // `incoming` the offset inside that bank, and `fullFile` where that bank starts in
                // `chrarray`.
                int Bank = 0;
                int fullFile = 0;
                while (fullFile < chrfileSize)
                {
                    incoming = 0;
                    // One 8 KB bank per pass of this loop: 16 requests at 512 bytes, 4 at 2048.
                    while (incoming < 8192)
                    {
                        // The request is the `dumpCNROM_CHR` command byte, then the in-bank offset
                        // and the bank number, each as decimal text ending in 'n'.
                        myport.Write(dumpCNROM_CHR, 0, 1);
                        myport.Write(incoming.ToString() + "n");
                        myport.Write(Bank.ToString() + "n");
                        if (isMini == true)
                        {
                            // The Mini also takes an address field, which for NROM CHR is always
                            // 32768.
                            myport.Write("32768n");
                        }

                        int workingBuffSize = bufferSize;

                        //update the progress bar
                        progressBar1.BeginInvoke(new Action<int>(value => progressBar1.Value = value), prgfileSize + fullFile + incoming);

                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < bufferSize);

                        // A chunk lands at `fullFile + incoming`; for example, bank 1 at offset
                        // 1024 goes to index 9216 of `chrarray`.
                        myport.Read(chrarray, incoming + fullFile, workingBuffSize);

                        if (isMini == true)
                        {
                            SerialWriteByte(1);
                        }

                        incoming = incoming + bufferSize;

                    }// end while

                    // The next bank is stored right after the previous 8 KB; for 8 KB CHR only
                    // bank 0 is read, and for 32 KB banks 0 to 3.
                    Bank = Bank + 1;
                    fullFile = fullFile + 8192;
                }//end while

                // CHR follows PRG, giving a file laid out as header, PRG, CHR.
                fs.Write(chrarray, 0, chrarray.Length);

                fs.Flush();

                fs.Close();

                AppendText("done!");

                // Pauses three seconds after closing the stream before the file length is checked.
                Thread.Sleep(3000);

                // The dump counts as good only if the file length equals 16 + PRG + CHR bytes, for
                // example 16 + 16384 + 8192 = 24592 for a 16 KB/8 KB game.
                if (new FileInfo(filePath).Length != (prgfileSize + chrfileSize + 16))
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");

                    mywatch.Stop();

                    TimeSpan ts = mywatch.Elapsed;
                    // The format uses arguments 1 to 3 (minutes, seconds and hundredths), so the
                    // text reads like 01:05.42 and the hours value passed as argument 0 is not
                    // shown.
                    string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}",
                    ts.Hours, ts.Minutes, ts.Seconds,
                    ts.Milliseconds / 10);

                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    // The port is closed on both outcomes, each inside its own branch.
                    myport.Close();
                }//end if
                else
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump of '" + fileName + "' completed successfully!");
                    mywatch.Stop();

                    TimeSpan ts = mywatch.Elapsed;
                    string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}",
                    ts.Hours, ts.Minutes, ts.Seconds,
                    ts.Milliseconds / 10);

                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    myport.Close();
                    // The sound plays only after a successful size check, and only when the
                    // `dontPlaySound` box is unchecked.
                    if (dontPlaySound.Checked == false)
                    {
                        playSimpleSound();
                    }
                }//end if
            }//end if
            // Reached on every path, including aborted input, so these flags are always cleared
            // when the method returns.
            isNES = false;
            busy = false;
        }//end NROM

        /// <summary>
        /// Reads PRG in 32 KB banks through the UxROM command and CHR in 8 KB units through the
        /// CNROM CHR command, with CHR bank numbers stepping 15, 31, 47 and so on; on the Mini a
        /// 2048-byte pre-read supplies the addresses sent with each request.
        /// </summary>
        private void NES_CDREAMS_dump(bool enable)
        {
            // Unlike `NES_NROM_Dump`, the error branch does not close the port itself; the close
            // after the main block runs on every path.
            bool errorTrue = false;
            string prgInput = "0";
            string chrInput = "0";
            string mirInput = "V";
            // Filled only on the Mini and otherwise left at zeros: `CodemastersArray[n]` becomes
            // the offset of byte value n in the pre-read, and `FireHawksArray[k]` the offset of
            // value 16·k.
            int[] CodemastersArray = new int[4];
            int[] FireHawksArray = new int[16];

            //check to see if the game was found or not. If it wasn't, get the game specs manually
            if (gameFound == false)
            {
                prgInput = Interaction.InputBox("Please enter the PRG file size, in KBytes.", "PRG File Size", "", -1, -1);
                chrInput = Interaction.InputBox("Please enter the CHR file size, in KBytes.", "CHR File Size", "", -1, -1);
                mirInput = Interaction.InputBox("Please enter the mirroring type. Enter V for Vertical, or H for Horizontal mirroring.", "Mirroring type", "", -1, -1);

                if (string.IsNullOrEmpty(prgInput) || string.IsNullOrEmpty(chrInput) || string.IsNullOrEmpty(mirInput) || !short.TryParse(prgInput, out short _) || !short.TryParse(chrInput, out short _))
                {
                    errorTrue = true;
                }

            }//end game not found

            if (errorTrue == false)
            {
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                int chrsize = gameFound == false ? Convert.ToInt16(chrInput) : CHRSIZE / 1024;
                int prgsize = gameFound == false ? Convert.ToInt16(prgInput) : PRGSIZE / 1024;
                int prgnum = prgsize / 16;
                int chrnum = chrsize / 8;
                byte mirroringSet = 0x00;
                byte _prgnum = Convert.ToByte(prgnum);
                byte _chrnum = Convert.ToByte(chrnum);

                //determine the mirroring. if we found the game, get it from the database. Otherwise,
                //get the user input
                if (gameFound == false)
                {
                    // Vertical sets the low bit, giving 0xB1 rather than 0xB0; the other bits are
                    // the same in both cases.
                    if (mirInput == "V" || mirInput == "v")
                    {
                        //Vertical
                        mirroringSet = 0xB1;
                    }
                    else
                    {
                        mirroringSet = 0xB0;
                    }
                }
                else
                {
                    if (MIRROR == 1)
                    {//vertical
                        mirroringSet = 0xB1;
                    }
                    else
                    {
                        mirroringSet = 0xB0;
                    }
                }

                // The same layout as the NROM header; only the mirroring byte at index 6 differs.
                var iNESHeader = new byte[]
                {
                    0x4E, 0x45, 0x53, 0x1A,       //NES header
                    _prgnum,        //PRG in 16KB
                    _chrnum,        //CHR in 8KB
                    mirroringSet, //Mapper flag 1 - mirroring
                    0x00,        //Mapper flag 2
                    0x00,        //RAM Size
                    0x00,        //Flag 9
                    0x00,        //Flag 10
                    0x00,        //Padding
                    0x00,        //Padding
                    0x00,        //Padding
                    0x00,        //Padding
                    0x00        //Padding
                };

                // Appends like `NES_NROM_Dump`, so the closing length check expects the file to
                // have started empty.
                FileStream fs = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                // Write the data to the file, byte by byte.
                fs.Write(iNESHeader, 0, iNESHeader.Length);
                fs.Flush();

                //setup PRG and CHR data for dumping
                myport.Write(setupNES, 0, 1);

                Thread.Sleep(1000);

                // The Mini pre-read requests offset 0, bank 0 and address 32768, then searches the
                // returned bytes for bank-select values.
                if (isMini == true)
                {//some codemaster games use registers, so we have to get the data first.
                    Byte[] data = new Byte[2048];
                    // With the bound and the step both 2048, the loop body runs once, for offset
                    // 0.
                    for (int i = 0; i < 2048; i += 2048)
                    {
                        myport.Write(dumpUxROM, 0, 1);
                        myport.Write(i.ToString() + "n");
                        myport.Write("0n");
                        myport.Write("32768n");

                        int workingBuffSize = 2048;

                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < 2048);

                        // All 2048 bytes go into `data`, the only source for the offset tables
                        // below.
                        myport.Read(data, i, workingBuffSize);

                        if (isMini == true)
                        {
                            // In this method the acknowledgement is the character k rather than
                            // `SerialWriteByte(1)`.
                            myport.Write("k");
                        }
                    }//end for loop

                    // For each value 0 to 3, `Array.IndexOf` gives the first offset holding that
                    // byte, or -1 if absent; if the first 0x02 sits at offset 5,
                    // `CodemastersArray[2]` is 5 and PRG bank 2 later sends 32773.
                    for (Byte i = 0x00; i < 4; i++)
                    {//codemasters registers
                        CodemastersArray[i] = Array.IndexOf(data, i);
                    }//end for loop

                    int count = 0;

                    // Searches for 0x00, 0x10 and so on up to 0xE0, storing them in order so that
                    // `FireHawksArray[k]` holds the offset of value 16·k; adding 0x10 to 0xE0
                    // gives 0xF0, which ends the loop.
                    for (Byte i = 0x00; i < 0xF0; i = (Byte)(i + 0x10))
                    {//codemasters registers
                        FireHawksArray[count] = Array.IndexOf(data, i);
                        count++;
                    }//end for loop

                }//end codemaster games

                // The timer starts after the pre-read, so its time is not counted.
                Stopwatch mywatch = new Stopwatch();
                mywatch.Start();

                SetText("Dumping PRG...");

                //setup PRG and CHR data for dumping
                myport.Write(setupNES, 0, 1);

                Thread.Sleep(1000);

                int incoming = 0;
                int bufferSize = isMini == true ? 2048 : 512;
                int prgfileSize = prgsize * 1024;
                int chrfileSize = chrsize * 1024;
                Byte[] prgarray = new Byte[prgfileSize];
                Byte[] chrarray = new Byte[chrfileSize];

                progressBar1.BeginInvoke(new Action(() => progressBar1.Maximum = prgfileSize + chrfileSize));
                progressBar1.BeginInvoke(new Action(() => progressBar1.Value = 0));

                // PRG goes in 32 KB banks; `Bank` is sent as the bank number and, on the Mini,
                // also indexes `CodemastersArray`.
                int Bank = 0;
                int fullFile = 0;
                while (fullFile < prgfileSize)
                {
                    incoming = 0;
                    // One 32 KB bank per pass: 16 requests at 2048 bytes, 64 at 512.
                    while (incoming < 32768)
                    {
                        myport.Write(dumpUxROM, 0, 1);
                        myport.Write(incoming.ToString() + "n");
                        myport.Write(Bank.ToString() + "n");

                        if (isMini == true)
                        {
                            // The Mini address is 32768 plus the offset where the bank value was
                            // found; `CodemastersArray` has four entries, so on the Mini `Bank`
                            // must stay within 0 to 3, which is up to 128 KB of PRG.
                            myport.Write((CodemastersArray[Bank] + 32768).ToString() + "n");
                        }

                        int workingBuffSize = bufferSize;

                        //update the progress bar
                        progressBar1.BeginInvoke(new Action<int>(value => progressBar1.Value = value), fullFile + incoming);

                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < bufferSize);

                        // The bank number times 32768 plus the in-bank offset gives the index, for
                        // example bank 1 at offset 2048 goes to 34816.
                        myport.Read(prgarray, incoming + fullFile, workingBuffSize);

                        if (isMini == true)
                        {
                            myport.Write("k");
                        }
                        incoming = incoming + bufferSize;

                    }// end while


                    // Advances to the next 32 KB bank.
                    Bank = Bank + 1;
                    fullFile = fullFile + 32768;
                }//end while

                fs.Write(prgarray, 0, prgarray.Length);
                fs.Flush();

                AppendText("done!");

                //setup PRG and CHR data for dumping
                myport.Write(setupNES, 0, 1);

                Thread.Sleep(1000);

                AppendText(Environment.NewLine);
                AppendText("Dumping CHR...");

                // CHR bank numbers start at 15 and grow by 16 per 8 KB unit (15, 31, 47, …), while
                // `FireHawksLocation` steps 0, 1, 2 through `FireHawksArray`.
                Bank = 15;
                int FireHawksLocation = 0;
                fullFile = 0;
                while (fullFile < chrfileSize)
                {
                    incoming = 0;

                    while (incoming < 8192)
                    {
                        myport.Write(dumpCNROM_CHR, 0, 1);
                        myport.Write(incoming.ToString() + "n");
                        myport.Write(Bank.ToString() + "n");

                        if (isMini == true)
                        {//use codemaster location if firehawk
                            // The Mini address is 32768 plus the offset of value
                            // 16·`FireHawksLocation`; if 0x10 was found at offset 40, the second
                            // CHR unit sends 32808.
                            myport.Write((FireHawksArray[FireHawksLocation] + 32768).ToString() + "n");
                        }

                        int workingBuffSize = bufferSize;

                        //update the progress bar
                        progressBar1.BeginInvoke(new Action<int>(value => progressBar1.Value = value), (prgfileSize + fullFile + incoming));

                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < bufferSize);

                        // Stored at `fullFile + incoming` in `chrarray`, independent of the bank
                        // number sent, which steps by 16.
                        myport.Read(chrarray, incoming + fullFile, workingBuffSize);

                        if (isMini == true)
                        {
                            myport.Write("k");
                        }
                        incoming = incoming + bufferSize;

                    }// end while

                    // All three counters advance together, once per 8 KB CHR unit.
                    FireHawksLocation = FireHawksLocation + 1;
                    Bank = Bank + 16;
                    fullFile = fullFile + 8192;
                }//end while

                fs.Write(chrarray, 0, chrarray.Length);
                fs.Flush();
                fs.Close();

                AppendText("done!");

                Thread.Sleep(3000);

                // Expects 16 header bytes plus PRG plus CHR, as in `NES_NROM_Dump`.
                if (new FileInfo(filePath).Length != (prgfileSize + chrfileSize + 16))
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");

                    mywatch.Stop();

                    TimeSpan ts = mywatch.Elapsed;
                    string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}",
                    ts.Hours, ts.Minutes, ts.Seconds,
                    ts.Milliseconds / 10);

                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    myport.Close();
                }//end if
                else
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump of '" + fileName + "' completed successfully!");
                    mywatch.Stop();

                    TimeSpan ts = mywatch.Elapsed;
                    string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}",
                    ts.Hours, ts.Minutes, ts.Seconds,
                    ts.Milliseconds / 10);

                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    myport.Close();
                    if (dontPlaySound.Checked == false)
                    {
                        playSimpleSound();
                    }
                }//end if
            }
            myport.Close();//close if invalid input boxes
            // Cleared on every path, including invalid input.
            isNES = false;
            busy = false;
        
        }

        

        /// <summary>
        /// Dumps an MHROM board: PRG in 32 KB units with bank numbers 8, 16, 24, …, and CHR in 8 KB
        /// units with bank numbers 0, 1, 2, …; on the Mini it uses addresses from a pre-read like
        /// the one in `NES_CDREAMS_dump`.
        /// </summary>
        private void NES_MHROM_dump(bool enable)
        {
            bool errorTrue = false;

            // Chosen before any input, because the pre-read and both transfer loops share it.
            int bufferSize = isMini == true ? 2048 : 512;

            string prgInput = "0";
            string chrInput = "0";
            string mirInput = "V";
            // On the Mini, `MHROMArray` receives the offsets of 0x00, 0x10, 0x20 and 0x30 for PRG,
            // and `MHROMArray2` the offsets of values 0 to 3 for CHR.
            int[] MHROMArray = new int[4];
            int[] MHROMArray2 = new int[4];

            //check to see if the game was found or not. If it wasn't, get the game specs manually
            if (gameFound == false)
            {
                prgInput = Interaction.InputBox("Please enter the PRG file size, in KBytes.", "PRG File Size", "", -1, -1);
                chrInput = Interaction.InputBox("Please enter the CHR file size, in KBytes.", "CHR File Size", "", -1, -1);
                mirInput = Interaction.InputBox("Please enter the mirroring type. Enter V for Vertical, or H for Horizontal mirroring.", "Mirroring type", "", -1, -1);
                if (string.IsNullOrEmpty(prgInput) || string.IsNullOrEmpty(chrInput) || string.IsNullOrEmpty(mirInput) || !short.TryParse(prgInput, out short _) || !short.TryParse(chrInput, out short _))
                {
                    errorTrue = true;
                    myport.Close();
                }//end errortrue
            }//end game not found

            if (errorTrue == false)
            {
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                int chrsize = gameFound == false ? Convert.ToInt16(chrInput) : CHRSIZE / 1024;
                int prgsize = gameFound == false ? Convert.ToInt16(prgInput) : PRGSIZE / 1024;
                int prgnum = prgsize / 16;
                int chrnum = chrsize / 8;
                byte mirroringSet = 0;
                byte mirroringSet2 = 0;
                byte _prgnum = Convert.ToByte(prgnum);
                byte _chrnum = Convert.ToByte(chrnum);

                //determine the mirroring. if we found the game, get it from the database. Otherwise,
                //get the user input
                if (gameFound == false)
                {
                    // Vertical sets bit 0, giving 0x21 against 0x20 for horizontal;
                    // `mirroringSet2` is 0x40 either way and fills header index 7.
                    if (mirInput == "V" || mirInput == "v")
                    {
                        //Vertical
                        mirroringSet = 0x21;
                        mirroringSet2 = 0x40;
                    }
                    else
                    {
                        //Horizontal
                        mirroringSet = 0x20;
                        mirroringSet2 = 0x40;
                    }
                }//end game not found
                else
                {
                    if (MIRROR == 1)
                    {
                        mirroringSet = 0x21;
                        mirroringSet2 = 0x40;
                    }
                    else
                    {
                        mirroringSet = 0x20;
                        mirroringSet2 = 0x40;
                    }
                }



                var iNESHeader = new byte[]
                {
                    0x4E, 0x45, 0x53, 0x1A,       //NES header
                    _prgnum,        //PRG in 16KB
                    _chrnum,        //CHR in 8KB
                    mirroringSet, //Mapper flag 1 - V Mirror - $21 - H Mirror - $20
                    mirroringSet2,        //Mapper flag 2
                    0x00,        //Mapper flag 3
                    0x00,        //Mapper flag 4
                    0x00,        //Mapper flag 5
                    0x00,        //Mapper flag 6
                    0x00,        //Mapper flag 7
                    0x00,        //Padding
                    0x00,        //Padding
                    0x00        //Padding
                };

                // Appends, so the length check below expects the file to have started empty.
                FileStream fs = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                // Write the data to the file, byte by byte.
                fs.Write(iNESHeader, 0, iNESHeader.Length);

                //flush the file
                fs.Flush();

                //setup PRG and CHR data for dumping
                myport.Write(setupNES, 0, 1);

                Thread.Sleep(1000);

                //using bank one
                if (isMini == true)
                {
                    // Reads 2048 bytes at offset 0, bank 0 and address 32768, in a loop that runs
                    // once, then locates the bank-select values in them.
                    Byte[] data = new Byte[2048];
                    for (int i = 0; i < 2048; i += 2048)
                    {
                        myport.Write(dumpUxROM, 0, 1);
                        myport.Write(i.ToString() + "n");
                        myport.Write("0n");
                        myport.Write("32768n");

                        int workingBuffSize = 2048;

                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < 2048);

                        myport.Read(data, i, workingBuffSize);

                        if (isMini == true)
                        {
                            myport.Write("k");
                        }
                    }

                    int count = 0;

                    // Adding 0x10 to 0x30 gives 0x40, which stops the loop, so the four entries
                    // hold the offsets of 0x00, 0x10, 0x20 and 0x30.
                    for (Byte i = 0x00; i < 0x40; i = (Byte)(i + 0x10))
                    {
                        MHROMArray[count] = Array.IndexOf(data, i);
                        count++;
                    }

                    count = 0;

                    // `MHROMArray2[n]` is the first offset of byte n, or -1 if that value is
                    // absent.
                    for (Byte i = 0x00; i < 0x4; i++)
                    {
                        MHROMArray2[count] = Array.IndexOf(data, i);
                        count++;
                    }
                }

                Stopwatch mywatch = new Stopwatch();
                mywatch.Start();

                SetText("Dumping PRG...");

                //setup PRG and CHR data for dumping
                myport.Write(setupNES, 0, 1);

                Thread.Sleep(1000);

                int incoming = 0;
                int prgfileSize = prgsize * 1024;
                int chrfileSize = chrsize * 1024;
                Byte[] prgarray = new Byte[prgfileSize];
                Byte[] chrarray = new Byte[chrfileSize];

                progressBar1.BeginInvoke(new Action(() => progressBar1.Maximum = prgfileSize + chrfileSize));
                progressBar1.BeginInvoke(new Action(() => progressBar1.Value = 0));

                //for MHROM, we just need to set the bank value to 8.
                int Bank = 8;
                // `Bank2` counts 32 KB units and picks the `MHROMArray` entry, while `Bank` steps
                // by 8 and is sent as the bank number, so units 0, 1 and 2 send 8, 16 and 24.
                int Bank2 = 0;

                int fullFile = 0;
                while (fullFile < prgfileSize)
                {
                    incoming = 0;

                    // Each unit takes 32768/`bufferSize` requests: 16 on the Mini, 64 otherwise.
                    while (incoming < 32768)
                    {
                        myport.Write(dumpUxROM, 0, 1);
                        myport.Write(incoming.ToString() + "n");
                        myport.Write(Bank.ToString() + "n");
                        if (isMini == true)
                        {
                            // If 0x10 was found at offset 3, the second PRG unit sends the address
                            // 32771.
                            myport.Write((MHROMArray[Bank2] + 32768).ToString() + "n");
                        }

                        int workingBuffSize = bufferSize;

                        //update the progress bar
                        progressBar1.BeginInvoke(new Action<int>(value => progressBar1.Value = value), fullFile + incoming);

                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < bufferSize);

                        myport.Read(prgarray, incoming + fullFile, workingBuffSize);

                        if (isMini == true)
                        {
                            // Here the Mini acknowledgement is `SerialWriteByte(1)`, not the
                            // character k sent during the pre-read.
                            SerialWriteByte(1);
                        }

                        incoming = incoming + bufferSize;
                    }// end while
                    // With four `MHROMArray` entries, the Mini path supports up to four 32 KB
                    // units, 128 KB of PRG.
                    Bank2 = Bank2 + 1;
                    Bank = Bank + 8;
                    fullFile = fullFile + 32768;
                }//end while

                fs.Write(prgarray, 0, prgarray.Length);

                fs.Flush();

                AppendText("done!");

                //setup PRG and CHR data for dumping
                myport.Write(setupNES, 0, 1);

                Thread.Sleep(1000);

                AppendText(Environment.NewLine);
                AppendText("Dumping CHR...");
                // On the Mini, the CHR `Bank` also indexes `MHROMArray2`, so banks 0 to 3 use the
                // offsets of values 0 to 3, and four entries cover 32 KB of CHR.
                Bank = 0;
                fullFile = 0;

                while (fullFile < chrfileSize)
                {
                    incoming = 0;

                    while (incoming < 8192)
                    {
                        myport.Write(dumpCNROM_CHR, 0, 1);
                        myport.Write(incoming.ToString() + "n");
                        myport.Write(Bank.ToString() + "n");

                        if (isMini == true)
                        {
                            // For example, if value 1 sits at offset 12, CHR bank 1 sends 32780.
                            myport.Write((MHROMArray2[Bank] + 32768).ToString() + "n");
                        }

                        int workingBuffSize = bufferSize;

                        //update the progress bar
                        progressBar1.BeginInvoke(new Action<int>(value => progressBar1.Value = value), prgfileSize + fullFile + incoming);

                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < bufferSize);

                        myport.Read(chrarray, incoming + fullFile, workingBuffSize);

                        if (isMini == true)
                        {
                            SerialWriteByte(1);
                        }

                        incoming = incoming + bufferSize;

                    }// end while

                    // Moves to the next 8 KB CHR bank, which is stored right after the previous
                    // one.
                    Bank = Bank + 1;

                    fullFile = fullFile + 8192;

                }//end while

                fs.Write(chrarray, 0, chrarray.Length);

                fs.Flush();

                fs.Close();

                AppendText("done!");

                Thread.Sleep(3000);

                // Expects 16 + PRG + CHR bytes, as in the other methods.
                if (new FileInfo(filePath).Length != (prgfileSize + chrfileSize + 16))
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");

                    mywatch.Stop();

                    TimeSpan ts = mywatch.Elapsed;
                    string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}",
                    ts.Hours, ts.Minutes, ts.Seconds,
                    ts.Milliseconds / 10);

                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    myport.Close();
                }//end if
                else
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump of '" + fileName + "' completed successfully!");
                    mywatch.Stop();

                    TimeSpan ts = mywatch.Elapsed;
                    string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}",
                    ts.Hours, ts.Minutes, ts.Seconds,
                    ts.Milliseconds / 10);

                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    // On success the sound plays before the port is closed.
                    if (dontPlaySound.Checked == false)
                    {
                        playSimpleSound();
                    }
                    myport.Close();
                }//end if
            }
            isNES = false;
            busy = false;
        }//end M-HROM

        /// <summary>
        /// Dumps a Camerica board, PRG only, in 16 KB units. Quattro games (`MAPPER` 232, or a Y
        /// answer) write two bank registers before each `dumpCamerica` request, others one; the
        /// header declares zero CHR and the size check expects only header plus PRG.
        /// </summary>
        private void NES_Camerica_dump(bool enable)
    {
            bool errorTrue = false;
            string prgInput = "0";
            string mirInput = "V";
            // Defaults to N and is only changed by the input box, so for a found game the header
            // choice depends on `MAPPER` alone.
            string quattroInput = "N";
            // Set before the input boxes because the pre-read and both PRG paths use it.
            int bufferSize = isMini == true ? 2048 : 512;
            // `FireHawksArray` receives the offsets of values 0 to 15 in the pre-read, and
            // `FireHawksArray2` the offsets of 0x00, 0x08, 0x10 and 0x18.
            int[] FireHawksArray = new int[16];
            int[] FireHawksArray2 = new int[4];

            //check to see if the game was found or not. If it wasn't, get the game specs manually
            if (gameFound == false)
            {
                prgInput = Interaction.InputBox("Please enter the PRG file size, in KBytes.", "PRG File Size", "", -1, -1);
                mirInput = Interaction.InputBox("Please enter the mirroring type. Enter V for Vertical, or H for Horizontal mirroring.", "Mirroring type", "", -1, -1);
                quattroInput = Interaction.InputBox("Is this a Quattro game? Y for Yes, N for No.", "Is Quattro type?", "", -1, -1);
                // There is no CHR prompt, since this method never reads CHR.
                if (string.IsNullOrEmpty(prgInput) || string.IsNullOrEmpty(mirInput) || string.IsNullOrEmpty(quattroInput) || !short.TryParse(prgInput, out short _))
                {
                    errorTrue = true;
                    // Blank input, or a size that is not a number, aborts the dump.
                    MessageBox.Show("Input boxes cannot be left blank.");
                }

            }//end game not found

            // When input is invalid, the else branch at the end closes the port instead.
            if (errorTrue == false)
            {
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                // Camerica has no CHR size. Convert.ToByte throws if prgsize/16 is over 255.
                int prgsize = gameFound == false ? Convert.ToInt16(prgInput) : PRGSIZE / 1024;
                int prgnum = prgsize / 16;
                byte mirroringSet = 0x00;
                byte mirroringSetBF = 0x00;
                byte _prgnum = Convert.ToByte(prgnum);

                //determine the mirroring. if we found the game, get it from the database. Otherwise,
                //get the user input
                if (gameFound == false)
                {
                    // A Quattro answer overrides mirroring, with V and H both giving 0x81 and
                    // 0xE0; otherwise vertical sets bit 0 (0x71 against 0x70), with 0x40 in the
                    // second flag byte.
                    if (mirInput == "V" || mirInput == "v")
                    {
                        if (quattroInput == "Y" || quattroInput == "y")
                        {
                            mirroringSet = 0x81;
                            mirroringSetBF = 0xE0;
                        }
                        else
                        {
                            //Vertical
                            mirroringSet = 0x71;
                            mirroringSetBF = 0x40;
                        }
                    }
                    else
                    {
                        if (quattroInput == "Y" || quattroInput == "y")
                        {
                            mirroringSet = 0x81;
                            mirroringSetBF = 0xE0;
                        }
                        else
                        {
                            //Horizontal
                            mirroringSet = 0x70;
                            mirroringSetBF = 0x40;
                        }
                    }
                }
                else
                {
                    // `MAPPER` 232 from the database marks a Quattro game and takes the same bytes
                    // as a Y answer.
                    if (MIRROR == 1)
                    {//vertical
                        if (MAPPER == 232)
                        {
                            mirroringSet = 0x81; //Quattro Games use 0x81
                            mirroringSetBF = 0xE0;//Quattro Games use 0xE0
                        }
                        else
                        {
                            mirroringSet = 0x71;
                            mirroringSetBF = 0x40;
                        }
                    }
                    else
                    {
                        if (MAPPER == 232)
                        {
                            mirroringSet = 0x81; //Quattro Games use 0x81
                            mirroringSetBF = 0xE0;//Quattro Games use 0xE0
                        }
                        else
                        {
                            mirroringSet = 0x70;
                            mirroringSetBF = 0x40;
                        }
                    }
                }

                // Fixed at 16 bytes, with index 5 (CHR count) always zero.
                var iNESHeader = new byte[]
               {
                0x4E, 0x45, 0x53, 0x1A,       //NES header
                _prgnum,        //PRG in 16KB
                0x00,        //CHR in 8KB
                mirroringSet, //Mapper flag 1 - mirroring - Batman is 0x71
                 mirroringSetBF,        //Mapper flag 2 - Batman is 0x40
                0x00,        //RAM Size - all three use 0x00
                0x00,        //Flag 9 - all three use 0x00
                0x00,        //Flag 10 - all three use 0x00
                0x00,        //Padding
                0x00,        //Padding
                0x00,        //Padding
                0x00,        //Padding
                0x00        //Padding
               };

                FileStream fs = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                // Write the data to the file, byte by byte.
                fs.Write(iNESHeader, 0, iNESHeader.Length);

                //flush the file
                fs.Flush();

                //setup PRG and CHR data for dumping
                myport.Write(setupNES, 0, 1);

                Thread.Sleep(1000);

                //using bank one
                if (isMini == true)
                {
                    // The pre-read uses offset 0 and bank 0, as in the other methods, but address
                    // 49152 instead of 32768.
                    Byte[] data = new Byte[2048];
                    for (int i = 0; i < 2048; i += 2048)
                    {
                        myport.Write(dumpUxROM, 0, 1);
                        myport.Write(i.ToString() + "n");
                        myport.Write("0n");
                        // The body runs once, for offset 0, filling all 2048 bytes of `data`.
                        myport.Write("49152n");

                        int workingBuffSize = 2048;

                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < 2048);

                        myport.Read(data, i, workingBuffSize);

                        if (isMini == true)
                        {
                            myport.Write("k");
                        }
                    }

                    int count = 0;

                    // Searches values 0 to 15 in order, so `FireHawksArray[k]` is the first offset
                    // of byte k, or -1 if absent.
                    for (Byte i = 0x00; i < 0x10; i = (Byte)(i + 0x1))
                    {//firehawk crashes after Bank = 15
                        FireHawksArray[count] = Array.IndexOf(data, i);
                        count++;
                    }

                    count = 0;

                    // Steps by 8 below 0x20, so the four entries hold the offsets of 0x00, 0x08,
                    // 0x10 and 0x18.
                    for (Byte i = 0x00; i < 0x20; i = (Byte)(i + 0x8))
                    {//firehawk
                        FireHawksArray2[count] = Array.IndexOf(data, i);
                        count++;
                    }
                }

                Stopwatch mywatch = new Stopwatch();
                mywatch.Start();

                SetText("Dumping PRG...");

                //setup PRG and CHR data for dumping
                myport.Write(setupNES, 0, 1);

                Thread.Sleep(1000);

                int incoming = 0;
                int prgfileSize = prgsize * 1024;
                Byte[] prgarray = new Byte[prgfileSize];

                // The progress maximum covers PRG only, since no CHR is read.
                progressBar1.BeginInvoke(new Action(() => progressBar1.Maximum = prgfileSize));
                progressBar1.BeginInvoke(new Action(() => progressBar1.Value = 0));

                // `Bank` is the value written to the register at 32768 plus an offset, `Bank2` the
                // value written at 49152 plus an offset, and `Bank3` picks the `FireHawksArray2`
                // entry for the first register's address.
                int Bank = 0;
                int Bank2 = 0;
                int Bank3 = 0;
                // Quattro path: two register writes precede every data request.
                if (gameFound == true && MAPPER == 232 || gameFound == false && quattroInput == "Y" || quattroInput == "y")
                {
                    int fullFile = 0;
                    while (fullFile < prgfileSize)
                    {
                        incoming = 0;

                        // Each 16 KB unit takes 8 requests at 2048 bytes or 32 at 512.
                        while (incoming < 16384)
                        {
                            // `Bank2` wraps from 4 back to 0, so the inner bank value cycles 0 to
                            // 3.
                            if (Bank2 == 4)
                            {
                                Bank2 = 0;
                            }
                            // The first write sends the `writeBankNES` command byte, the address
                            // 32768 plus `FireHawksArray2[Bank3]`, and the value `Bank`; the
                            // second sends 49152 plus `FireHawksArray[Bank2]` with the value
                            // `Bank2`; then `dumpCamerica` is sent with the offset inside the
                            // unit.
                            myport.Write(writeBankNES, 0, 1);
                            myport.Write((32768 + FireHawksArray2[Bank3]).ToString() + "n");
                            myport.Write(Bank.ToString() + "n");
                            myport.Write(writeBankNES, 0, 1);
                            myport.Write((49152 + FireHawksArray[Bank2]).ToString() + "n");
                            myport.Write(Bank2.ToString() + "n");
                            myport.Write(dumpCamerica, 0, 1);
                            myport.Write(incoming.ToString() + "n");

                            int workingBuffSize = bufferSize;

                            //update the progress bar
                            progressBar1.BeginInvoke(new Action<int>(value => progressBar1.Value = value), fullFile + incoming);

                            do
                            {
                                Thread.Sleep(1);
                            } while (myport.BytesToRead < bufferSize);

                            myport.Read(prgarray, incoming + fullFile, workingBuffSize);

                            if (isMini == true)
                            {
                                SerialWriteByte(1);
                            }
                            incoming = incoming + bufferSize;
                        }// end while
                        //if we have incremented Bank, we need to increment Bank2 to keep track
                        // of where we are in the Firehawks Rom Bank Array.
                        if (incoming == 16384)
                        {
                            Bank2 = Bank2 + 1;
                        }

                        //increment Bank variable to move to the next variable
                        // Bank variable indicates how many banks we have passed
                        // NOT the next bank to use, but rather how many banks passed (incremental)
                        //increment Bank3 if we pass 0x40, 0x80, 0xC0
                        //Bank 3 isn't incremental, and you cannot rely upon counting for this
                        //count function to work.
                        if (fullFile == 49152 || fullFile == 114688 || fullFile == 180224)
                        {
                            // `fullFile` is tested before it grows, so after the units starting at
                            // 48 KB, 112 KB and 176 KB the outer values step (`Bank` 0 to 8 to 16
                            // to 24, `Bank3` 0 to 3); units 0 to 3 use outer 0, units 4 to 7 outer
                            // 8, so each outer setting spans 64 KB.
                            Bank = Bank + 8;
                            Bank3 = Bank3 + 1;
                        }
                        fullFile = fullFile + 16384;
                    }//end while
                }//end if bankswitching
                else
                {
                    // Non-Quattro path: only the register at 49152 is written, with `Bank`
                    // counting 16 KB units from 0 and used both as the value and as the
                    // `FireHawksArray` index.
                    int fullFile = 0;
                    while (fullFile < prgfileSize)
                    {
                        incoming = 0;
                        while (incoming < 16384)
                        {
                            myport.Write(writeBankNES, 0, 1);
                            // For example, if byte 2 was found at offset 7, the third unit writes
                            // value 2 to address 49159.
                            myport.Write((49152 + FireHawksArray[Bank]).ToString() + "n");
                            myport.Write(Bank.ToString() + "n");
                            myport.Write(dumpCamerica, 0, 1);
                            myport.Write(incoming.ToString() + "n");

                            int workingBuffSize = bufferSize;

                            //update the progress bar
                            progressBar1.BeginInvoke(new Action<int>(value => progressBar1.Value = value), (fullFile + incoming));

                            do
                            {
                                Thread.Sleep(1);
                            } while (myport.BytesToRead < bufferSize);

                            myport.Read(prgarray, incoming + fullFile, workingBuffSize);

                            if (isMini == true)
                            {
                                SerialWriteByte(1);
                            }
                            incoming = incoming + bufferSize;
                        }// end while
                        // With 16 `FireHawksArray` entries, this path uses up to 16 units, 256 KB
                        // of PRG.
                        Bank = Bank + 1;
                        fullFile = fullFile + 16384;
                    }//end while
                }//end if no bankswitching

                // PRG is the whole payload; the stream is closed right after, before the length
                // check.
                fs.Write(prgarray, 0, prgarray.Length);
                fs.Flush();
                fs.Close();

                AppendText("done!");

                Thread.Sleep(3000);

                // Expects 16 + PRG bytes, for example 16 + 131072 = 131088 for 128 KB.
                if (new FileInfo(filePath).Length != (prgfileSize + 16))
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");
                    mywatch.Stop();
                    TimeSpan ts = mywatch.Elapsed;
                    string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}",
                    ts.Hours, ts.Minutes, ts.Seconds,
                    ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    myport.Close();
                }//end if
                else
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump of '" + fileName + "' completed successfully!");
                    mywatch.Stop();
                    TimeSpan ts = mywatch.Elapsed;
                    string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}",
                    ts.Hours, ts.Minutes, ts.Seconds,
                    ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                    myport.Close();
                }
                // This check sits outside both result branches, so the sound follows a failed size
                // check as well as a success.
                if (dontPlaySound.Checked == false)
                {
                    playSimpleSound();
                }
            }
            else
            {
                // On invalid input the port is closed here, since the dump body was skipped.
                myport.Close();
            }
            // Reached on every path, so both flags are cleared whether or not a dump ran.
            isNES = false;
            busy = false;
        }//end Camerica

    }//end class
}//end namespace
