/*
 * Drives a serial-attached cartridge board to flash a Game Boy / Game Boy Color ROM image, dump a
 * cartridge's ROM, and read or write its save RAM, reporting to the form's text box and progress
 * bar. Each routine starts by sending one-byte commands to the shared static port with fixed
 * sleeps. It then reads id or header bytes, derives a size from them, and streams data in
 * fixed-size chunks, sending numeric arguments as decimal text ended by 'n'. isMini selects one of
 * two transfer schemes: the 1MB board is driven with per-chunk acknowledgements, and the other
 * board is addressed one 16KB bank at a time. On every normal return, each routine closes the port
 * (after sending dropVoltage3V on the 1MB board) and clears busy and isGBC, so the port has to be
 * opened again before the next call.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Media;
using RetroBlaster2._0._1.Properties;
using System.Management;
using System.Linq;

namespace RetroBlaster2._0._1
{
    public partial class RetroBlaster : Form
    {
        /// <summary>
        /// Shared by every routine in this file. Each routine writes to it without opening it and
        /// closes it before returning, so it must already be open when one of them is called.
        /// </summary>
        private static SerialPort myport;
        /// <summary>
        /// Destination for ROM and SRAM dumps. It is opened in Append mode, and the size check
        /// afterwards reads the whole file.
        /// </summary>
        private string filePath;
        private string fileName;
        /// <summary>
        /// Cleared at the end of each of the four routines, on both the success and the failure
        /// paths.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Selects the transfer scheme: 1MB board with handshakes, or the bank-addressed board. It
        /// is read here but never set in this file.
        /// </summary>
        private bool isMini;
        /// <summary>
        /// Source bytes for both the ROM write and the SRAM write. write_GBC_SRAM may enlarge this
        /// array in place to a multiple of 512 bytes.
        /// </summary>
        private byte[] gameboygame;
        /// <summary>
        /// Cleared alongside busy when any of the four routines finishes.
        /// </summary>
        private bool isGBC;

        private TabPage GameBoy;
        private CheckBox dontPlaySound;
        private ProgressBar progressBar1;

        /// <summary>
        /// Each command array is sent as a single byte, its element 0, through Write(array, 0, 1).
        /// </summary>
        private byte[] setupGBC;
        private byte[] idGBC;
        private byte[] eraseGBC;
        private byte[] idCartHeaderGBC;
        private byte[] dumpCartGBC;
        private byte[] resetLowGBC;
        private byte[] dumpSramGBC;
        private byte[] writeSramGBC;
        private byte[] writeGBC_unlocked;
        /// <summary>
        /// Sent only when isMini is true, just before the port is closed on each exit path.
        /// </summary>
        private byte[] dropVoltage3V;

        /***************** GB/GBC **************************/
        private void write_GBCBlaster(bool enable)
        {


            bool platformerror = false;

            // The one-second pause after setup and the half-second pause after the id request give
            // the board time to respond before the four id bytes are read with blocking ReadByte
            // calls.
            myport.Write(setupGBC, 0, 1);
            Thread.Sleep(1000);

            myport.Write(resetLowGBC, 0, 1);
            myport.Write(idGBC, 0, 1);
            Thread.Sleep(500);

            int gamesize = 0;
            // ReadByte blocks until each byte arrives, so the routine waits here if the board
            // sends fewer than four bytes.
            int idread1 = myport.ReadByte();
            int idread2 = myport.ReadByte();
            int idread3 = myport.ReadByte();
            int idread4 = myport.ReadByte();

            // The "X" format has no leading zeros, so 0x01 becomes "1" and 0x10 becomes "10". The
            // string tests below rely on this.
            string textid1 = (idread1).ToString("X");
            string textid2 = (idread2).ToString("X");
            string textid3 = (idread3).ToString("X");
            string textid4 = (idread4).ToString("X");

            // The first id byte picks the capacity: "C2" gives 1MB; "1" gives 8MB when the third
            // byte is 0x10, and 4MB otherwise. Any other value stops the write before the erase.
            if (textid1 == "C2")
            {
                // MINI, 1MB
                gamesize = 1048576;
            }
            else if (textid1 == "1")
            {
                if (textid3 == "10")
                {
                    gamesize = 8388608;
                }
                else
                {
                    gamesize = 4194304;
                }
            }
            else
            {
                // Reports all four id bytes so an unrecognized board can be identified from the
                // message.
                SetText("GameBoy Blaster not recognized. Normal game carts cannot be rewritten!");
                AppendText(System.Environment.NewLine);
                AppendText("Error code: ");
                AppendText(textid1 + " " + textid2 + " " + textid3 + " " + textid4);
                platformerror = true;
            }

            if (!platformerror)
            {

                // Example: a 1,200,000-byte file on a "C2" board exceeds 1,048,576 bytes, so the
                // routine reports a 1024KB limit and never erases.
                if (gameboygame.Length > gamesize) //check if file is too large
                {
                    SetText("This game is too large for this Blaster!");
                    AppendText(System.Environment.NewLine);
                    AppendText("Game must be no larger than " + (gamesize / 1024) + "KB in size.");
                    AppendText(System.Environment.NewLine);
                    AppendText("Error code: ");
                    AppendText(textid1 + " " + textid2 + " " + textid3 + " " + textid4);
                    platformerror = true;
                } //end if file too large
            }



            if (!platformerror)
            {
                //file is good, continue with writing process

                Stopwatch myStopWatch = new Stopwatch();
                myStopWatch.Start();

                SetText("Erasing cart, please wait...");

                    myport.Write(eraseGBC, 0, 1);
                    // The erase command blocks until the board answers; a reply of 1 means
                    // success. A failed erase sets platformerror, so nothing is written and no
                    // success is reported.
                    if (myport.ReadChar() == 1)
                    {
                        AppendText(System.Environment.NewLine);
                        AppendText("Erase Successful");
                    }
                    else
                    {
                        AppendText(System.Environment.NewLine);
                        AppendText("Erase Failed");
                        platformerror = true;
                    }
                

                AppendText(System.Environment.NewLine);
                AppendText("Writing cart, please wait...");


                // Drops any unsent output so the write command starts on a clean stream.
                myport.DiscardOutBuffer();

                int offset = 0;

                // The maximum is posted before the value, and BeginInvoke calls run in order on
                // the UI thread, so the later Value updates stay within range.
                progressBar1.BeginInvoke((Action)(() =>
                    progressBar1.Maximum = gameboygame.Length));

                progressBar1.BeginInvoke((Action)(() =>
                progressBar1.Value = 0));

                // The scheme here is chosen by isMini, not by the id bytes read above.
                if (isMini && !platformerror)  // is 1 mb
                {
                    myport.Write(writeGBC_unlocked, 0, 1);
                    // The 1MB board gets one command and the total length as decimal text ended by
                    // 'n'. For example, a 1MB file sends "1048576n".
                    myport.Write(gameboygame.Length + "n");

                    // Each 16KB bank goes out as eight 2048-byte chunks. A 1MB file gives 64 banks
                    // and 512 chunks.
                    for (int i = 0; i < (gameboygame.Length / 16384); i++)
                    {
                        for (int j = 0; j < 16384; j = j + 2048)
                        {
                            myport.Write(gameboygame, offset + j, 2048);
                            // Waits for one reply character after every chunk before sending the
                            // next; the reply's value is not checked.
                            myport.ReadChar();
                        }
                        offset += 16384;


                        progressBar1.BeginInvoke((Action)(() =>
                        progressBar1.Value = offset));

                    }



                }
                else if (!platformerror) //is more than 1mb
                {
                    // The larger board receives each 16KB bank as its own command, bank index and
                    // data, with no reply read. For example, a 4MB file sends banks "0n" through
                    // "255n".
                    for (int i = 0; i < (gameboygame.Length / 16384); i++)
                    {
                        myport.Write(writeGBC_unlocked, 0, 1);
                        myport.Write(i + "n");
                        myport.Write(gameboygame, offset, 16384);
                        offset += 16384;

                        progressBar1.BeginInvoke((Action)(() =>
                        progressBar1.Value = offset));

                    }
                }
                //finish altering the GUI
                if (!platformerror)
                {
                    AppendText(System.Environment.NewLine);
                    AppendText("Write completed successfully!");
                    AppendText(System.Environment.NewLine);
                    AppendText("Finished writing '" + fileName + "'");
                }

                // Both exit paths send dropVoltage3V on the 1MB board before closing.
                if (isMini)
                {
                    myport.Write(dropVoltage3V, 0, 1);
                }
                myport.Close();

                myStopWatch.Stop();
                TimeSpan ts = myStopWatch.Elapsed;
                // Only minutes, seconds and hundredths are shown. For example, 125.37 seconds
                // formats as "02:05.37".
                string result = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                AppendText(System.Environment.NewLine);
                AppendText("Elapsed Time: " + result);

                // The sound plays only on the path that got past the id and size checks.
                if (!dontPlaySound.Checked)
                {
                    playSimpleSound();
                }

            }
            else
            {
                if (isMini)
                {
                    myport.Write(dropVoltage3V, 0, 1);
                }
                myport.Close();
            }

            // The flags are reset whichever branch ran.
            busy = false;
            isGBC = false;
        }

        private void dump_GBC_ROM(bool enable)
        {
            int isFound = 0;

            bool platformerror = false;

            // Same setup, reset and id sequence as the write routine, with the same pauses.
            myport.Write(setupGBC, 0, 1);
            Thread.Sleep(1000);

            myport.Write(resetLowGBC, 0, 1);
            myport.Write(idGBC, 0, 1);
            Thread.Sleep(500);

            int idread1 = myport.ReadByte();
            int idread2 = myport.ReadByte();
            int idread3 = myport.ReadByte();
            int idread4 = myport.ReadByte();

            string textid1 = (idread1).ToString("X");
            string textid2 = (idread2).ToString("X");
            string textid3 = (idread3).ToString("X");
            string textid4 = (idread4).ToString("X");

            // When the first id byte reads 1, platformerror is set. Its only use below is to send
            // an extra resetLowGBC before the dump starts.
            if (textid1 == "1")
            {
                platformerror = true;
            }

            /*************** read CART *************/

            if (isFound == 0)
            {
                //packet for detecting cartridge header
                myport.Write(setupGBC, 0, 1);
                Thread.Sleep(1000);

                // The header request returns three bytes; only the second is used here, to pick
                // the ROM size.
                myport.Write(idCartHeaderGBC, 0, 1);
                Thread.Sleep(1000);

                int idread_1 = myport.ReadByte();
                int idread_2 = myport.ReadByte();
                int idread_3 = myport.ReadByte();

                string idr_1 = (idread_1).ToString("X");
                string idr_2 = (idread_2).ToString("X");
                string idr_3 = (idread_3).ToString("X");

                int romSizeBytes = 0;

                // The second header byte is mapped straight to a ROM size in bytes (0x00 gives
                // 32KB, and each step doubles, up to 4MB for 0x07). Any other value leaves the
                // size at 0, so an empty buffer and an empty dump follow, reported as failed.
                switch (idread_2)
                {
                    case 0x00:
                        {
                            romSizeBytes = 0x8000;//32KB 
                        }
                        break;

                    case 0x01:
                        {
                            romSizeBytes = 0x10000;
                        }
                        break;

                    case 0x02:
                        {
                            romSizeBytes = 0x20000;
                        }
                        break;

                    case 0x03:
                        {
                            romSizeBytes = 0x40000;
                        }
                        break;

                    case 0x04:
                        {
                            romSizeBytes = 0x80000;
                        }
                        break;

                    case 0x05:
                        {
                            romSizeBytes = 0x100000;
                        }
                        break;

                    case 0x06:
                        {
                            romSizeBytes = 0x200000;
                        }
                        break;

                    case 0x07:
                        romSizeBytes = 0x400000;
                        break;
                }

                // Clears leftover bytes in both directions so the first chunk read holds dump data
                // only.
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                Stopwatch myStopWatch = new Stopwatch();
                myStopWatch.Start();

                // With an unknown size byte this reports "0KB", and the loops below do not run.
                SetText("Dumping " + (romSizeBytes / 1024) + "KB GB/ GBC game...");
                int incoming = 0;
                int gameFileSize = romSizeBytes;
                byte[] gameData = new byte[gameFileSize];

                progressBar1.BeginInvoke((Action)(() =>
                    progressBar1.Maximum = gameFileSize));

                progressBar1.BeginInvoke((Action)(() =>
                    progressBar1.Value = 0));

                int romSwitch = 0;

                if (platformerror)
                {
                    myport.Write(resetLowGBC, 0, 1);
                }


                // The 1MB board streams 2048-byte chunks; the other board is asked for 512 bytes
                // per request.
                int chunk = isMini ? 2048 : 512;

                if (isMini == true)//GB/GBC 1MB version of GBX
                {
                    // The 1MB board receives one dump command and the total size as decimal text
                    // with 'n', then streams the whole ROM.
                    myport.Write(dumpCartGBC, 0, 1);

                    myport.Write(gameFileSize + "n");
                    for (int fullFile = 0; fullFile < gameFileSize;)
                    {

                        progressBar1.BeginInvoke((Action)(() =>
                            progressBar1.Value = fullFile));

                        // Spins until a full chunk is buffered, so the Read below finds all chunk
                        // bytes already waiting. If the board stops sending, this loop never ends.
                        while (myport.BytesToRead < chunk)
                        {

                        }

                        myport.Read(gameData, fullFile, chunk);
                        if (isMini)
                        {
                            // Each 2048-byte chunk is answered with 'k'. For example, a 1MB dump
                            // takes 512 chunks and 512 replies.
                            myport.Write("k");
                        }
                        fullFile += 2048;



                    }
                }
                else//GB/GBC 8MB version of GBX
                {

                    // The ROM is read in 16KB banks. romSwitch counts banks and fullFile is where
                    // each bank is stored in gameData.
                    for (int fullFile = 0; fullFile < gameFileSize;)
                    {
                        if (romSwitch < 1)
                        {
                            // Bank 0 is read at offsets 0 to 16383, in 512-byte requests: 32 per
                            // bank.
                            for (incoming = 0; incoming < 16384;)
                            {
                                // Each request sends the command, the offset, and the bank number,
                                // each number as decimal text ended by 'n'.
                                myport.Write(dumpCartGBC, 0, 1);
                                myport.Write(incoming + "n");
                                myport.Write(romSwitch + "n");

                                // A copy of this block's offset: fullFile and incoming move on
                                // (past the bar's maximum after the last block) before the UI
                                // thread runs the update.
                                int progress = fullFile + incoming;
                                progressBar1.BeginInvoke((Action)(() =>
                                progressBar1.Value = progress));

                                while (myport.BytesToRead < chunk)
                                {

                                }

                                // Stores the chunk at the bank's base plus the offset. For
                                // example, bank 0 at offset 512 fills gameData[512..1023].
                                myport.Read(gameData, incoming + fullFile, chunk);
                                if (isMini)
                                {
                                    myport.Write("k");
                                }
                                incoming += chunk;

                            }
                        }
                        else //2-127 roms
                        {
                            // Later banks are read at offsets 16384 to 32767, the Game Boy's
                            // switchable bank window, with romSwitch naming the bank. For example,
                            // when fullFile is 32768, bank 2 is requested at offsets 16384 to
                            // 32256 and stored at gameData[32768..49151].
                            for (incoming = 0; incoming < 16384;)
                            {
                                myport.Write(dumpCartGBC, 0, 1);
                                myport.Write((incoming + 16384) + "n");
                                myport.Write(romSwitch + "n");


                                int progress = fullFile + incoming;
                                progressBar1.BeginInvoke((Action)(() =>
                                progressBar1.Value = progress));

                                while (myport.BytesToRead < chunk)
                                {

                                }

                                myport.Read(gameData, incoming + fullFile, chunk);
                                if (isMini)
                                {
                                    myport.Write("k");
                                }
                                incoming += chunk;
                            }
                        }//file > 32kb

                        // The bank number and the file position advance together, so bank n always
                        // lands at n × 16384.
                        romSwitch++;//count up for next bank

                        fullFile += 16384;
                    }//for each bank
                }//8MB


                // Append mode adds to any existing content, so the size check below passes only if
                // the file was empty before the dump.
                FileStream fileStream = new System.IO.FileStream(filePath, System.IO.FileMode.Append, System.IO.FileAccess.Write);

                fileStream.Write(gameData, 0, gameData.Length);
                fileStream.Flush();
                fileStream.Close();

                AppendText("done!");

                // Waits three seconds before measuring the file.
                Thread.Sleep(3000);

                // A zero size from an unknown header byte is reported as a failure even though
                // nothing was written.
                if (gameFileSize == 0 || new FileInfo(filePath).Length != gameFileSize)
                {
                    AppendText(System.Environment.NewLine);
                    AppendText("Dump failed! File is the wrong size.");

                    myStopWatch.Stop();
                    TimeSpan ts = myStopWatch.Elapsed;
                    string result = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                    AppendText(System.Environment.NewLine);
                    AppendText("Elapsed Time: " + result);

                    // Both outcomes send dropVoltage3V on the 1MB board and close the port before
                    // the sound and flag reset.
                    if (isMini)
                    {
                        myport.Write(dropVoltage3V, 0, 1);
                    }
                    myport.Close();
                }
                else
                {
                    AppendText(System.Environment.NewLine);
                    AppendText("Dump of '" + fileName + "' completed successfully!");
                    myStopWatch.Stop();
                    TimeSpan ts = myStopWatch.Elapsed;
                    string result = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                    AppendText(System.Environment.NewLine);
                    AppendText("Elapsed Time: " + result);

                    if (isMini)
                    {
                        myport.Write(dropVoltage3V, 0, 1);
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
                    myport.Write(dropVoltage3V, 0, 1);
                }
                myport.Close();
            }

            isGBC = false;
            busy = false;
        }

        /********* dump GB/GBC sram *************/

        private void dump_GBC_SRAM(bool enable)
        {

            int isFound = 0;

            bool platformerror = false;
            /*************** read CART *************/

            if (isFound == 0)
            {
                //packet for detecting cartridge header
                myport.Write(setupGBC, 0, 1);
                // No board id is read here: setup is followed directly by the header request, each
                // with a one-second pause.
                Thread.Sleep(1000);

                myport.Write(idCartHeaderGBC, 0, 1);
                Thread.Sleep(1000);

                // The first header byte selects the one-byte command sent before the dump, and the
                // third gives the SRAM size.
                int idread_1 = myport.ReadByte();
                int idread_2 = myport.ReadByte();
                int idread_3 = myport.ReadByte();

                string idr_1 = (idread_1).ToString("X");
                string idr_2 = (idread_2).ToString("X");
                string idr_3 = (idread_3).ToString("X");

                int needsRumble = 0;

                int sizeOfSram = 0;

                // A first byte of 0xFC sends 0x9C on the 1MB board and marks needsRumble. Every
                // other case sends 0x9E.
                if (idr_1 == "FC")
                {
                    if (isMini)
                    {
                        SerialWriteByte(0x9C);
                        needsRumble = 1;
                    }
                    else
                    {
                        SerialWriteByte(0x9E);
                    }
                }
                else
                {
                    SerialWriteByte(0x9E);
                }

                //check cartridge SRAM header
                switch (idread_3)
                {
                    // Third byte 0x00 gives 512 bytes only when the first header byte is 0x06;
                    // otherwise the size is 0. Values above 0x04 also leave 0, so nothing is read.
                    case 0x00:
                        {
                            if (idr_1 == "6")
                            {
                                sizeOfSram = 0x200;//512bytes
                            }
                            else
                            {
                                sizeOfSram = 0;
                            }

                        }
                        break;

                    case 0x01:
                        {
                            sizeOfSram = 0x800;//2KB
                        }
                        break;

                    case 0x02:
                        {
                            sizeOfSram = 0x2000;//8KB
                        }
                        break;

                    case 0x03:
                        {
                            sizeOfSram = 0x8000;//32KB
                        }
                        break;

                    case 0x04:
                        sizeOfSram = 0x20000;//128KB
                        break;
                }

                // Discards any bytes left over so the 64-byte reads start with SRAM data.
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                Stopwatch myStopWatch = new Stopwatch();
                myStopWatch.Start();

                SetText("Dumping SRAM...");
                int sramFileSize = sizeOfSram;
                byte[] sramData = new byte[sramFileSize];

                progressBar1.BeginInvoke((Action)(() =>
                    progressBar1.Maximum = sramFileSize));

                progressBar1.BeginInvoke((Action)(() =>
                    progressBar1.Value = 0));

                // A single dump command starts the transfer; the board then sends the SRAM in
                // 64-byte blocks.
                myport.Write(dumpSramGBC, 0, 1);
                for (int fullFile = 0; fullFile < sramFileSize;)
                {


                    progressBar1.BeginInvoke((Action)(() =>
                        progressBar1.Value = fullFile));

                    // Spins until a full 64-byte block is buffered. For example, an 8KB SRAM takes
                    // 128 blocks, with a 'k' after each block on the 1MB board.
                    while (myport.BytesToRead < 64)
                    {

                    }

                    myport.Read(sramData, fullFile, 64);
                    if (isMini)
                    {
                        myport.Write("k");
                    }
                    fullFile += 64;





                }

                // Appends to the file, as the ROM dump does, so a file that already holds data
                // fails the size check.
                FileStream fileStream = new System.IO.FileStream(filePath, System.IO.FileMode.Append, System.IO.FileAccess.Write);

                fileStream.Write(sramData, 0, sramData.Length);
                fileStream.Flush();
                fileStream.Close();

                AppendText("done!");

                // The closing byte pairs with the one sent before the dump: 0x9D follows 0x9C, and
                // 0x9F follows 0x9E.
                if (needsRumble == 1)
                {
                    SerialWriteByte(0x9D);
                }
                else
                {
                    SerialWriteByte(0x9F);
                }


                Thread.Sleep(3000);

                // Waits three seconds, then compares the file length with the header-derived size.
                if (new FileInfo(filePath).Length != sramFileSize)
                {
                    AppendText(System.Environment.NewLine);
                    AppendText("Dump failed! File is the wrong size.");

                    myStopWatch.Stop();
                    TimeSpan ts = myStopWatch.Elapsed;
                    string result = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                    AppendText(System.Environment.NewLine);
                    AppendText("Elapsed Time: " + result);

                    if (isMini)
                    {
                        myport.Write(dropVoltage3V, 0, 1);
                    }
                    myport.Close();
                }
                else
                {
                    AppendText(System.Environment.NewLine);
                    AppendText("Dump of '" + fileName + "' completed successfully!");
                    myStopWatch.Stop();
                    TimeSpan ts = myStopWatch.Elapsed;
                    string result = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                    AppendText(System.Environment.NewLine);
                    AppendText("Elapsed Time: " + result);

                    if (isMini)
                    {
                        myport.Write(dropVoltage3V, 0, 1);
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
                myport.Close();
            }

            isGBC = false;
            busy = false;
        }


        /********* Write GB/GBC sram *************/

        private void write_GBC_SRAM(bool enable)
        {

            bool platformerror = false;

            bool needsRumble = false;

            Stopwatch myStopWatch = new Stopwatch();
            myStopWatch.Start();

            // The clock starts before the header check, so the elapsed time includes the two
            // one-second pauses.
            SetText("Checking game header...");

            int foundBadHeader = 0;
            int sizeOfSram = 0;



            //packet for detecting cartridge header
            myport.Write(setupGBC, 0, 1);
            Thread.Sleep(1000);

            myport.Write(idCartHeaderGBC, 0, 1);
            Thread.Sleep(1000);

            // Same three-byte header read as the SRAM dump; the third byte gives the size and the
            // first picks the surrounding command bytes.
            int idread_1 = myport.ReadByte();
            int idread_2 = myport.ReadByte();
            int idread_3 = myport.ReadByte();

            string idr_1 = (idread_1).ToString("X");
            string idr_2 = (idread_2).ToString("X");
            string idr_3 = (idread_3).ToString("X");

            if (foundBadHeader == 0)
            {
                // Same size table as the SRAM dump: 0x00 gives 512 bytes only when the first byte
                // is 0x06, and unknown values leave 0.
                switch (idread_3)
                {
                    case 0x00:
                        {
                            if (idr_1 == "6")
                            {
                                sizeOfSram = 0x200;//512bytes
                            }
                            else
                            {
                                sizeOfSram = 0;
                            }

                        }
                        break;

                    case 0x01:
                        {
                            sizeOfSram = 0x800;//2KB
                        }
                        break;

                    case 0x02:
                        {
                            sizeOfSram = 0x2000;//8KB
                        }
                        break;

                    case 0x03:
                        {
                            sizeOfSram = 0x8000;//32KB
                        }
                        break;

                    case 0x04:
                        sizeOfSram = 0x20000;//128KB
                        break;
                }

            }
            // A size of 0 stops the write with this message, but the paired command byte below is
            // still sent.
            if (sizeOfSram == 0)
            {
                platformerror = true;
                SetText("Game does not contain SRAM.");
            }

            // Unlike the SRAM dump, 0xFC sends 0x9C on either board here and marks needsRumble.
            if (idr_1 == "FC")
            {
                needsRumble = true;
                SerialWriteByte(0x9C);
            }
            else
            {
                SerialWriteByte(0x9E);
            }

            // The non-short-circuit & evaluates both sides, which is harmless here. Files smaller
            // than the SRAM are accepted and write only their own length (on the 1MB board, to the
            // end of their last 512-byte block).
            if (!platformerror & (gameboygame.Length) > sizeOfSram)//if save file is too big
            {
                SetText("Save file too large for this game's SRAM requirements. Cart reports " + sizeOfSram + " bytes needed, but your selected file requires " + gameboygame.Length + " bytes. Aborting.");

                platformerror = true;
            }

            if (!platformerror)
            {

                //file is good, continue with writing process

                AppendText(System.Environment.NewLine);
                AppendText("Writing Save file...");
                // Clears both buffers and flushes the stream so the write command and data start
                // on a clean line.
                myport.DiscardOutBuffer();
                myport.DiscardInBuffer();
                myport.BaseStream.Flush();

                // The 1MB board takes whole 512-byte blocks, so a file whose length is not a
                // multiple of 512 is padded with zeros to the end of its last block.
                if (isMini)
                {
                    Array.Resize(ref gameboygame, (gameboygame.Length + 511) / 512 * 512);
                }

                progressBar1.BeginInvoke((Action)(() =>
                    progressBar1.Maximum = gameboygame.Length));

                // One write command precedes all the data; no length is sent, so the board
                // receives only the bytes that follow.
                myport.Write(writeSramGBC, 0, 1);

                if (isMini)
                {
                    // The 1MB board takes 512-byte blocks and replies after each one.
                    for (int j = 0; j < gameboygame.Length; j = j + 512)
                    {
                        // Each 512-byte block is followed by a blocking read of one reply
                        // character before the next block. For example, a 32KB file takes 64
                        // blocks.
                        myport.Write(gameboygame, j, 512);
                        myport.ReadChar();
                        progressBar1.BeginInvoke((Action)(() =>
                                progressBar1.Value = j));
                    }
                }
                else
                {
                    // The other board receives the whole file in one Write call with no reply
                    // read.
                    myport.Write(gameboygame, 0, gameboygame.Length);
                }
                //finish altering the GUI
                if (!isMini)
                {
                    // This loop only steps the bar, one 16-byte step per millisecond of sleep,
                    // after the data has already been written. For example, 8KB gives 512 steps.
                    for (int j = 0; j < gameboygame.Length; j = j + 16)
                    {
                        Thread.Sleep(1);
                        progressBar1.BeginInvoke((Action)(() =>
                                progressBar1.Value = j));
                    }
                }

                // Sends the closing byte that matches the one sent after the header: 0x9D after
                // 0x9C, and 0x9F after 0x9E.
                if (needsRumble)
                {
                    SerialWriteByte(0x9D);
                }
                else
                {
                    SerialWriteByte(0x9F);
                }
                AppendText(System.Environment.NewLine);
                AppendText("Write completed successfully!");
                AppendText(System.Environment.NewLine);
                AppendText("Finished writing '" + fileName + "'");

                myStopWatch.Stop();
                TimeSpan ts = myStopWatch.Elapsed;
                string result = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                AppendText(System.Environment.NewLine);
                AppendText("Elapsed Time: " + result);
                // Clears both buffers before dropVoltage3V is sent and the port is closed.
                myport.DiscardOutBuffer();
                myport.DiscardInBuffer();

                if (isMini)
                {
                    myport.Write(dropVoltage3V, 0, 1);
                }
                // The base stream is disposed before Close on this path only; the other routines
                // just call Close.
                myport.BaseStream.Dispose();
                myport.Close();


                if (!dontPlaySound.Checked)
                {
                    playSimpleSound();
                }


            }
            else
            {
                // A missing SRAM or an oversized file ends here, after the paired command byte was
                // sent but with no closing byte.
                if (isMini)
                {
                    myport.Write(dropVoltage3V, 0, 1);
                }
                myport.Close();
            }

            isGBC = false;
            busy = false;
        }
    }
}
