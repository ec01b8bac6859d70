/*
 * Drives a serial-attached cartridge programmer through four jobs: writing a ROM image, dumping a
 * ROM, writing a save and dumping a save. Three menu handlers sit alongside them. Each job talks
 * to the device over the shared myport, sending one-byte commands held in fields, then decimal
 * numbers written as text ending in 'n', and reads back IDs, sizes, one-char acks and data. The
 * jobs write to myport without opening it, so the port must already be open; only the version
 * handler opens it itself. The jobs share state in segagame, paddedROM, filePath, fileName and
 * isMini, report through SetText and AppendText, post progress to progressBar1, and finish by
 * closing the port and clearing busy and isSegaMD.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;

namespace RetroBlaster2._0._1
{
    public partial class RetroBlaster : Form
    {
        /// <summary>
        /// Writes segagame to the cart in stages: header checks, then an ID read, optional padding
        /// to a size step, erase, chunked write, and five rounds of mapper setup. The enable
        /// argument is not read. err collects every reason to stop, and a set err skips the later
        /// stages.
        /// </summary>
        private void writeSegaMD(bool enable)
        {
            bool err = false;
            // pier and muscle come from fixed header byte checks. A pier match stops the job, and
            // muscle picks a different port byte in the mapper setup.
            bool pier = false;
            bool muscle = false;
            // padded says whether paddedROM or segagame is the image to send; every size, erase
            // count and write below chooses between the two with it.
            bool padded = false;

            // On the mini, UART1 stays disabled from here until it is enabled again just before
            // the mapper setup.
            if (isMini)
            {
                myport.Write(disableUART1, 0, 1);
            }
            //Setup dual IO port
            //Set address high/low bits
            if (!isMini)
            {
                //If its the old runcore, set the ports into the output.
                myport.Write(setupSegaMD, 0, 1);
                // Non-mini devices get the setup command twice, here and again after the buffer
                // discard below; the mini gets resetHigh_MD here instead.
                Thread.Sleep(1000);
            }
            else
            {
                myport.Write(resetHigh_MD, 0, 1);
            }

            // Four header bytes from offset 0x1A4 are read as a big-endian number, so they are
            // reversed first on a little-endian host. Example: bytes 00 1F FF FF give 0x1FFFFF.
            byte[] romsizeCheck = { segagame[0x1A4], segagame[0x1A5], segagame[0x1A6], segagame[0x1A7] };
            if (BitConverter.IsLittleEndian) Array.Reverse(romsizeCheck);

            // gamesize is used only in the error message below; all padding and size limits use
            // segagame.Length. With 0x1FFFFF from the header it is 0x200000.
            int gamesize = BitConverter.ToInt32(romsizeCheck, 0) + 1;

            // Check game name for muscle bomber duo check.
            if (segagame[0x1B0] == 0x52 & segagame[0x1B1] == 0x41) { muscle = true; }

            //See if game is within ROM size limits.
            if (segagame.Length == 0 || segagame.Length > 33554432)
            {
                // The limit checked just above is 33554432 bytes (32MB); an empty or larger image
                // sets err, which skips erasing and writing.
                SetText("Game header not recognized. Header info says: " + gamesize);
                err = true;
            }
            //Check game header to see if its pier solar.
            if (segagame[0x120] == 0x50 & segagame[0x121] == 0x49 & segagame[0x122] == 0x45 & segagame[0x123] == 0x52)
            {
                // The same four header bytes are tested again in the mapper step. Here a match
                // sets err, so the job stops before anything is erased.
                pier = true;
            }
            if (pier)
            {
                AppendText("Pier Solar is not supported.");
                err = true;
            }
            // Bytes still pending in either direction are dropped so that the four ID bytes read
            // next start from a clean buffer.
            myport.DiscardInBuffer();
            myport.DiscardOutBuffer();
            //Setup dual IO port
            //Set address high/low bits
            myport.Write(setupSegaMD, 0, 1);
            Thread.Sleep(1000);

            //Send ID check command and parse the results
            myport.Write(idSegaBlaster, 0, 1);
            // The ID reply is four bytes: the first two are read and dropped, the third is the
            // manufacturer ID and the fourth the device ID. ReadByte blocks for each byte until it
            // arrives or the port's read timeout throws.
            Thread.Sleep(500);
            myport.ReadByte();
            myport.ReadByte();
            int man_id = myport.ReadByte();
            int dev_id = myport.ReadByte();

            // The IDs become uppercase hex without leading zeros, so 0x1A gives "1A" and 0x0A
            // would give "A". All ID checks below compare these strings.
            string man = man_id.ToString("X");
            string dev = dev_id.ToString("X");

            //Prepare the Blaster if blaster device is correct.
            if (man != "21" && man != "22" && man != "23" && man != "10" && man != "1A")
            {
                // Any manufacturer ID outside the five accepted values ends the job here. The port
                // is closed, and the code after this if/else still clears busy and isSegaMD.
                SetText("Sega Blaster not recognized. Normal game carts cannot be rewritten!");
                AppendText(Environment.NewLine);
                AppendText("Error code: ");
                // The error code is the manufacturer hex followed at once by the device hex, with
                // no separator.
                AppendText(man + dev);
                err = true;
                myport.Close();
            }
            else
            {
                // Reached only with an accepted ID; a header or size error from earlier skips
                // straight to closing the port.
                if (!err)
                {
                    int padsize = 0; //The size we want the game to be.
                    int padamount = 0;
                    // ** - Padding macronix 16mbit - **
                    // An image of whole write blocks (2KB on the mini, 128KB on the other) is
                    // written as it is; any other size is padded below.
                    if (segagame.Length % (isMini ? 2048 : 0x20000) == 0)
                    {
                        // A whole-block image is sent as it is. Over 16MB (16777216 bytes) it is
                        // accepted only when man is 22 or 23; otherwise err leads to the size
                        // message below.
                        padded = false;
                        if (segagame.Length > 16777216 && man != "22" & man != "23")
                        {
                            err = true;
                        }
                    }
                    else
                    {
                        // The image is padded up to the first step above its length: 512KB, 1MB,
                        // 2MB, 4MB, 5MB, 8MB, 16MB, or 32MB for man 22 or 23. Example: 1,500,000
                        // bytes is not under 0x100000 but is under 0x200000, so padsize is
                        // 2,097,152 and padamount is 597,152.
                        if (segagame.Length < 0x80000) //512KB
                        {
                            padsize = 0x80000; //512KB
                        }
                        else if (segagame.Length < 0x100000) //1MB
                        {
                            padsize = 0x100000; //1MB
                        }
                        else if (segagame.Length < 0x200000) //2MB
                        {
                            padsize = 0x200000; //2MB
                        }
                        else if (segagame.Length < 0x400000) //4MB
                        {
                            padsize = 0x400000; //4MB
                        }
                        else if (segagame.Length < 0x500000) //5MB
                        {
                            padsize = 0x500000; //5MB
                        }
                        else if (segagame.Length < 0x800000) //8MB
                        {
                            padsize = 0x800000; //8MB
                        }
                        else if (segagame.Length < 0x1000000) //16MB
                        {
                            padsize = 0x1000000; //16MB
                        }
                        else if (man == "22" | man == "23")
                        {
                            padsize = 0x2000000; //32MB
                        }
                        else
                        {
                            padsize = segagame.Length; //Too large: left unpadded for the size error.
                            // With padsize equal to the game length, padamount below is 0 and
                            // paddedROM becomes a plain copy, which the size message then reports.
                            err = true;
                        }

                        padamount = padsize - segagame.Length;
                        padded = true;

                        // padarray is filled one byte at a time with 0xFF. paddedROM is then built
                        // as the game followed by that fill, so a padded image always ends in 0xFF
                        // bytes.
                        byte[] padarray = new byte[padamount];
                        byte[] padding = { 0xff };

                        for (int i = 0; i < padamount; i++)
                        {
                            Array.ConstrainedCopy(padding, 0, padarray, i, 1);
                        }

                        // paddedROM is a shared field that is rebuilt on each padded run; it is
                        // only read while padded is true.
                        paddedROM = new byte[padsize];
                        Array.ConstrainedCopy(segagame, 0, paddedROM, 0, segagame.Length);
                        Array.ConstrainedCopy(padarray, 0, paddedROM, segagame.Length, padamount);
                    }


                    // err can only be set here by the size checks just above, because any earlier
                    // error skips this whole block.
                    if (!err)
                    {
                        // ** - Start writing blaster - **
                        Stopwatch fstop = new Stopwatch();
                        fstop.Start();


                        // step is the chunk size for the non-mini write; the mini write uses
                        // 2048-byte chunks instead.
                        int step = 128 * 1024;   // 128KB

                        bool tooLarge = false;
                        // For man 10 the image to be sent is capped at 4MB (0x400000). A bigger
                        // image prints a message and skips erase and write, but still reaches the
                        // close, elapsed time and sound further down.
                        if (man == "10")
                        {
                            if (padded && paddedROM.Length > 0x400000 || !padded && segagame.Length > 0x400000)
                            {
                                AppendText(Environment.NewLine);
                                AppendText("Game is too large for this Blaster!");
                                tooLarge = true;
                            }
                        }
                        if (!tooLarge)
                        {
                            SetText("Erasing Blaster...");
                            // The erase command depends on the ID. Man 10 and 1A get
                            // eraseSlowly_MD alone. Other IDs get eraseSector_MD followed by the
                            // byte count as text, for example "2097152n" for a 2MB padded image.
                            if (man == "10" || man == "1A")
                            {
                                myport.Write(eraseSlowly_MD, 0, 1);
                            }
                            else
                            {
                                myport.Write(eraseSector_MD, 0, 1);
                                myport.Write(padded ? paddedROM.Length + "n" : segagame.Length + "n");
                            }
                            // The device answers the erase with a single char, and a value of 1
                            // means success. A failure ends the job before anything is written.
                            if (myport.ReadChar() == 1)
                            {
                                AppendText("OK!");
                            }
                            else
                            {
                                AppendText("FAILED!");
                                // On failure the method returns at once, so the port is closed and
                                // both flags are cleared here; the shared end code below does not
                                // run.
                                myport.Close();
                                busy = false;
                                isSegaMD = false;
                                return;
                            }
                            AppendText(Environment.NewLine);
                            AppendText("Writing Blaster...");

                            // Writes display progress.
                            if (isMini)
                            {
                                // The mini takes one writeSector_MD with its parameters, then the
                                // whole image in 2048-byte chunks. It waits for one reply char
                                // after each chunk before sending the next.
                                myport.DiscardOutBuffer();
                                myport.Write(setupSegaMD, 0, 1);
                                Thread.Sleep(500);
                                myport.Write(writeSector_MD, 0, 1);
                                //Write the SRAM device location
                                byte[] sramID = { 0x10 };
                                // sramID starts at 0x10 and is raised to 0x20 for man 21, 22 and
                                // 23, while 10 and 1A keep 0x10. The non-mini path always sends
                                // 0x10.
                                if (man == "21" | man == "22" | man == "23")
                                {
                                    sramID[0] = 0x20;
                                }
                                myport.Write(sramID, 0, 1);

                                // - Write parameters to control the specific write
                                myport.Write("0n");
                                // Start offset 0 and the total byte count go out as 'n'-terminated
                                // decimal text, in that order.
                                myport.Write(padded ? paddedROM.Length + "n" : segagame.Length + "n");

                                // Progress changes are posted with BeginInvoke, so the form's
                                // thread applies them while this loop keeps sending. Maximum is
                                // the byte count and Value is the offset of the chunk being sent.
                                progressBar1.BeginInvoke(new Action(() => { progressBar1.Maximum = padded ? paddedROM.Length : segagame.Length; }));
                                progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = 0; }));
                                // Example: a 0x80000-byte image goes out as 256 chunks of 2048
                                // bytes, with incoming taking 0, 2048, up to 522240.
                                for (var incoming = 0; incoming < (padded ? paddedROM.Length : segagame.Length); incoming += 2048)
                                {
                                    myport.Write(padded ? paddedROM : segagame, incoming, 2048);
                                    progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = incoming; }));
                                    // The value of the reply char is not checked; the read only
                                    // paces the loop to the device.
                                    myport.ReadChar();
                                }
                            }
                            else
                            {
                                // The non-mini path sends each 128KB chunk as a full command:
                                // sramID, then the byte offset and the chunk size as
                                // 'n'-terminated text, then the data.
                                myport.DiscardOutBuffer();
                                myport.Write(setupSegaMD, 0, 1);
                                Thread.Sleep(500);
                                myport.Write(writeSector_MD, 0, 1);
                                // offset moves in step with incoming and is the byte position
                                // announced for each chunk.
                                int offset = 0;
                                byte[] sramID = { 0x10 };
                                int count = 1;
                                progressBar1.BeginInvoke(new Action(() => { progressBar1.Maximum = padded ? paddedROM.Length : segagame.Length; }));
                                progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = 0; }));
                                for (var incoming = 0; incoming < (padded ? paddedROM.Length : segagame.Length); incoming += step)
                                {
                                    myport.Write(sramID, 0, 1);
                                    myport.Write(offset + "n");
                                    myport.Write(step + "n");
                                    myport.Write(padded ? paddedROM : segagame, incoming, step);
                                    offset += step;
                                    progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = incoming; }));
                                    // writeSector_MD is sent again before every chunk after the
                                    // first, because count starts at 1 and stops at length/step.
                                    // Example: 0x200000 bytes makes 16 chunks and 15 extra
                                    // commands, so each chunk follows its own command.
                                    if (count < (padded ? paddedROM.Length : segagame.Length)/step)
                                    {
                                        myport.Write(writeSector_MD, 0, 1);
                                        count++;
                                    }
                                }

                            }
                            // On the non-mini path OK is printed without any reply from the
                            // device.
                            AppendText("OK!");

                            AppendText(Environment.NewLine);
                            AppendText("Writing mapper config...");
                            // The mini's UART1, disabled at the start of the job, is enabled again
                            // here before the mapper setup.
                            if (isMini)
                            {
                                myport.Write(enableUART1, 0, 1);
                            }
                            // The same mapper setup is sent five times in a row. Each round sends
                            // a setup command, 0x55, a second setup command, and one port byte
                            // chosen by the game size and the muscle flag.
                            for (var i = 0; i < 5; i++)
                            {
                                myport.Write(isMini ? setupSoftSerialN64 : setupSoftSerial, 0, 1);
                                // The size test uses segagame.Length, not the padded length.
                                // Example: a 3MB game sends 0xac when muscle is set and 0xaa
                                // otherwise, while a game of 2MB or less sends 0xab or 0xaa.
                                if (segagame.Length > 0x200000 && segagame.Length <= 0x400000)
                                {
                                    if (muscle)
                                    {
                                        byte[] mapped = { 0x55 }; //2MB+ mode
                                        myport.Write(mapped, 0, 1);
                                        byte[] portByte = { 0xac }; //Write to port 4
                                        myport.Write(isMini ? setupSoftSerialN64 : setupSoftSerial, 0, 1);
                                        myport.Write(portByte, 0, 1);
                                    }
                                    else
                                    {
                                        byte[] mapped = { 0x55 };   //2MB+ mode
                                        myport.Write(mapped, 0, 1);
                                        byte[] portByte = { 0xaa };   //Write to port 4
                                        myport.Write(isMini ? setupSoftSerialN64 : setupSoftSerial, 0, 1);
                                        myport.Write(portByte, 0, 1);
                                    }
                                }
                                else if (segagame.Length <= 0x200000)
                                {
                                    if (muscle)
                                    {
                                        byte[] mapped = { 0x55 }; //2MB+ mode
                                        myport.Write(mapped, 0, 1);
                                        byte[] portByte = { 0xab }; //Write to port 4
                                        myport.Write(isMini ? setupSoftSerialN64 : setupSoftSerial, 0, 1);
                                        myport.Write(portByte, 0, 1);
                                    }
                                    else
                                    {
                                        byte[] mapped = { 0x55 };   //2MB- mode
                                        myport.Write(mapped, 0, 1);
                                        byte[] portByte = { 0xaa };   //Write to port 4
                                        myport.Write(isMini ? setupSoftSerialN64 : setupSoftSerial, 0, 1);
                                        myport.Write(portByte, 0, 1);
                                    }
                                }
                                else if (segagame.Length > 0x400000)
                                {
                                    // Over 4MB a header match for pier sends nothing in that
                                    // round; any other game gets port byte 0xad.
                                    if (segagame[0x120] == 0x50 & segagame[0x121] == 0x49 & segagame[0x122] == 0x45 & segagame[0x123] == 0x52)
                                    {
                                        pier = true;
                                    }
                                    else
                                    {
                                        byte[] mapped = { 0x55 };   //4MB+ Chip A mode
                                        myport.Write(mapped, 0, 1);
                                        byte[] portByte = { 0xad };   //Write to port 5
                                        myport.Write(isMini ? setupSoftSerialN64 : setupSoftSerial, 0, 1);
                                        myport.Write(portByte, 0, 1);
                                    }
                                }
                            }


                            AppendText(Environment.NewLine);
                            AppendText("Write completed successfully!");
                            AppendText(Environment.NewLine);

                            // fileName is shown as it stands; nothing here reads it except the
                            // message.
                            AppendText("Finished writing '" + fileName + "'");
                        }

                        // This is reached after a normal write and after the man 10 size refusal,
                        // so both get the port close, the elapsed time and the sound.
                        myport.Close();
                        fstop.Stop();
                        TimeSpan fspan = fstop.Elapsed;
                        // Only minutes, seconds and hundredths are printed, because the format
                        // uses indexes 1 to 3. Example: 75.37 seconds shows as 01:15.37.
                        string ftime = String.Format("{1:00}:{2:00}.{3:00}", fspan.Hours, fspan.Minutes, fspan.Seconds, fspan.Milliseconds / 10);
                        AppendText(Environment.NewLine);
                        AppendText("Elapsed Time: " + ftime);
                        // The sound plays unless the dontPlaySound box is ticked.
                        if (dontPlaySound.Checked == false)
                        {
                            playSimpleSound();
                        }
                    }
                    else
                    {
                        // Megabytes come from integer division: a 20,000,000-byte image reports
                        // 19MBytes.
                        SetText("Game size of " + ((padded ? paddedROM.Length : segagame.Length) / 1024 / 1024) + "MBytes is too large for this Sega Blaster. Aborting.");
                        myport.Close();
                    }
                }
                else
                {
                    myport.Close();
                }
                // Every accepted-ID path ends here with busy cleared and the port closed.
                busy = false;
                myport.Close();
            }

            // The rejected-ID branch also ends here, so both flags are cleared on every path
            // except the erase failure, which clears them itself.
            busy = false;
            isSegaMD = false;
        }

        //Dumping code
        private void dumpSegaMD(bool enable)
        {
            // Reads the cart ROM into memory in word-addressed chunks and appends it to filePath.
            // The size comes from the device's reply, or from a KB value the user types. err is
            // set only when that typed value is blank or not a number.
            bool err = false;

            //Setup dual IO port
            //Set address high/low bits
            myport.Write(setupSegaMD, 0, 1);
            Thread.Sleep(500);
            myport.Write(resetHigh_MD, 0, 1);
            Thread.Sleep(500);
            // enableSRAM_MD with 0 is sent before the size query; getSegaInfo then replies with a
            // line of decimal text.
            myport.Write(enableSRAM_MD, 0, 1);
            myport.Write("0n");
            Thread.Sleep(500);
            myport.Write(getSegaInfo, 0, 1);
            // NewLine becomes the two characters '/' and 'n', so ReadLine returns the text before
            // that pair. With the override off, the reply must be a plain decimal number or
            // Convert.ToInt32 throws.
            myport.NewLine = "/n";
            Thread.Sleep(200);
            string romSizeReply = myport.ReadLine();
            if (!err)
            {
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();
                int romsize = 0;
                // When the override box is ticked, the typed size replaces the device's reply,
                // which has still been read and is then ignored.
                if (overrideDumpSize.Checked == true)
                {
                    string sourceNumber = (Microsoft.VisualBasic.Interaction.InputBox("Please enter the size of the game being dumped in KiloBytes (KB).", "Rom Size", "", -1, -1));
                    // A blank box, or text that is not a number, ends the job with the port closed.
                    if (string.IsNullOrEmpty(sourceNumber) || !int.TryParse(sourceNumber, out int _))
                    {
                        err = true;
                        myport.Close();
                    }
                    else
                    {
                        // The user enters kilobytes, so 2048 becomes 2097152 bytes.
                        romsize = Convert.ToInt32(sourceNumber) * 1024;
                    }
                }
                else
                {
                    // The device reply is taken as a size in bytes, without any KB scaling.
                    romsize = Convert.ToInt32(romSizeReply);
                }

                bool overrideDumpSSF2 = false;
                // Above 4194304 bytes (4MB) the dump switches banks through the mapper; at 4MB or
                // less it reads straight through.
                if (romsize > 4194304)
                {
                    overrideDumpSSF2 = true;
                }

                //Work on dump input
                if (!err)
                {
                    //Do the dump
                    var fstream = new FileStream(filePath, FileMode.Append, FileAccess.Write);

                    //Dump section
                    Stopwatch fstop = new Stopwatch();
                    fstop.Start();

                    int incoming;
                    // The size is shown in KB by integer division: 2097152 bytes prints "Dumping
                    // 2048" followed by "KB of ROM...".
                    SetText("Dumping " + romsize / 1024);
                    AppendText("KB of ROM...");

                    incoming = 0;
                    int romfileSize = romsize;
                    // The whole ROM is held in memory and written to the file in one go after the
                    // last chunk.
                    byte[] buffer = new byte[romfileSize];
                    // bufSize counts 16-bit words, and each request reads bufSize*2 bytes: 2048 on
                    // the mini and 512 on others.
                    int bufSize = isMini ? 1024 : 256;

                    // Progress runs in words, up to half the byte size, to match incoming.
                    progressBar1.BeginInvoke(new Action(() => { progressBar1.Maximum = romfileSize / 2; }));
                    progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = 0; }));

                    if (overrideDumpSSF2)
                    {
                        // incoming is a word address. bank counts how many 0x80000-word steps are
                        // taken off the address sent to the device.
                        int bank = 0;
                        // Before reading, two mapper writes go to the two addresses sent as
                        // numbers, with values 6 and 7. Each later 0x80000-word boundary from
                        // 0x200000 writes the next pair, from 8 and 9 up to 28 and 29.
                        SendUSBCommand(writeSegaSSF2Mapper);
                        myport.Write(5281918 + "n");
                        myport.Write("6n");
                        SendUSBCommand(writeSegaSSF2Mapper);
                        myport.Write(5281919 + "n");
                        myport.Write("7n");
                        // Example: a 6MB ROM is 0x300000 words. Addresses below 0x200000 are sent
                        // raw; the pair 8/9 is set at 0x200000 and the pair 10/11 at 0x280000.
                        for (incoming = 0; incoming < romfileSize / 2; incoming += bufSize)
                        {
                            if (incoming == 0x200000)
                            {
                                SendUSBCommand(writeSegaSSF2Mapper);
                                myport.Write(5281918 + "n");
                                myport.Write("8n");
                                SendUSBCommand(writeSegaSSF2Mapper);
                                myport.Write(5281919 + "n");
                                myport.Write("9n");
                                bank = 1;
                            }
                            else if (incoming == 0x280000)
                            {
                                SendUSBCommand(writeSegaSSF2Mapper);
                                myport.Write(5281918 + "n");
                                myport.Write("10n");
                                SendUSBCommand(writeSegaSSF2Mapper);
                                myport.Write(5281919 + "n");
                                myport.Write("11n");
                                bank = 2;
                            }
                            else if (incoming == 0x300000)
                            {
                                SendUSBCommand(writeSegaSSF2Mapper);
                                myport.Write(5281918 + "n");
                                myport.Write("12n");
                                SendUSBCommand(writeSegaSSF2Mapper);
                                myport.Write(5281919 + "n");
                                myport.Write("13n");
                                bank = 3;
                            }
                            else if (incoming == 0x380000)
                            {
                                SendUSBCommand(writeSegaSSF2Mapper);
                                myport.Write(5281918 + "n");
                                myport.Write("14n");
                                SendUSBCommand(writeSegaSSF2Mapper);
                                myport.Write(5281919 + "n");
                                myport.Write("15n");
                                bank = 4;
                            }
                            else if (incoming == 0x400000)
                            {
                                SendUSBCommand(writeSegaSSF2Mapper);
                                myport.Write(5281918 + "n");
                                myport.Write("16n");
                                SendUSBCommand(writeSegaSSF2Mapper);
                                myport.Write(5281919 + "n");
                                myport.Write("17n");
                                bank = 5;
                            }
                            else if (incoming == 0x480000)
                            {
                                SendUSBCommand(writeSegaSSF2Mapper);
                                myport.Write(5281918 + "n");
                                myport.Write("18n");
                                SendUSBCommand(writeSegaSSF2Mapper);
                                myport.Write(5281919 + "n");
                                myport.Write("19n");
                                bank = 6;
                            }
                            else if (incoming == 0x500000)
                            {
                                SendUSBCommand(writeSegaSSF2Mapper);
                                myport.Write(5281918 + "n");
                                myport.Write("20n");
                                SendUSBCommand(writeSegaSSF2Mapper);
                                myport.Write(5281919 + "n");
                                myport.Write("21n");
                                bank = 7;
                            }
                            else if (incoming == 0x580000)
                            {
                                SendUSBCommand(writeSegaSSF2Mapper);
                                myport.Write(5281918 + "n");
                                myport.Write("22n");
                                SendUSBCommand(writeSegaSSF2Mapper);
                                myport.Write(5281919 + "n");
                                myport.Write("23n");
                                bank = 8;
                            }
                            else if (incoming == 0x600000)
                            {
                                SendUSBCommand(writeSegaSSF2Mapper);
                                myport.Write(5281918 + "n");
                                myport.Write("24n");
                                SendUSBCommand(writeSegaSSF2Mapper);
                                myport.Write(5281919 + "n");
                                myport.Write("25n");
                                bank = 9;
                            }
                            else if (incoming == 0x680000)
                            {
                                SendUSBCommand(writeSegaSSF2Mapper);
                                myport.Write(5281918 + "n");
                                myport.Write("26n");
                                SendUSBCommand(writeSegaSSF2Mapper);
                                myport.Write(5281919 + "n");
                                myport.Write("27n");
                                bank = 10;
                            }
                            else if (incoming == 0x700000)
                            {
                                SendUSBCommand(writeSegaSSF2Mapper);
                                myport.Write(5281918 + "n");
                                myport.Write("28n");
                                SendUSBCommand(writeSegaSSF2Mapper);
                                myport.Write(5281919 + "n");
                                myport.Write("29n");
                                bank = 11;
                            }
                            myport.Write(dumpSegaROM, 0, 1);
                            // The sent address is lowered by bank*0x80000, so every switched
                            // window is read as 0x180000 to 0x1FFFFF. At 0x280000 with bank 2, the
                            // device gets 0x180000.
                            myport.Write((incoming - (bank * 0x80000)) + "n");
                            int rdbufSize = bufSize * 2;
                            progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = incoming; }));
                            // Polls every millisecond until a whole chunk is buffered, so the Read
                            // below takes the full chunk. This wait has no time limit.
                            do
                            {
                                Thread.Sleep(1);
                            } while (myport.BytesToRead < bufSize * 2);
                            // The word address times two gives the byte position in buffer.
                            myport.Read(buffer, (incoming * 2), rdbufSize);
                            if (isMini)
                            {
                                // The mini gets one byte, 0x01, after each chunk before the next
                                // request is made.
                                SerialWriteByte(0x01);
                            }
                        }
                    }
                    else
                    {
                        // Without banking the word address is sent as it is. Example: a 2MB ROM at
                        // 256 words per request needs 4096 requests, at addresses 0, 256, up to
                        // 1048320.
                        for (incoming = 0; incoming < romfileSize / 2; incoming += bufSize)
                        {
                            myport.Write(dumpSegaROM, 0, 1);
                            myport.Write(incoming + "n");
                            int rdbufSize = bufSize * 2;
                            progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = incoming; }));
                            do
                            {
                                Thread.Sleep(1);
                            } while (myport.BytesToRead < bufSize * 2);
                            myport.Read(buffer, (incoming * 2), rdbufSize);
                            if (isMini)
                            {
                                SerialWriteByte(0x01);
                            }
                        }

                    }
                    // The file is opened in Append mode, so these bytes go after anything the file
                    // already held.
                    fstream.Write(buffer, 0, buffer.Length);

                    fstream.Flush();
                    fstream.Close();

                    AppendText("done!");
                    // Waits three seconds before the file size is checked.
                    Thread.Sleep(3000);
                    // The check compares the whole file length with the buffer length, so it
                    // passes only when the file was empty or absent before the append.
                    if (new FileInfo(filePath).Length != buffer.Length)
                    {
                        AppendText(Environment.NewLine);
                        AppendText("Dump failed! File is the wrong size.");
                        fstop.Stop();
                        TimeSpan fspan = fstop.Elapsed;
                        string ftime = String.Format("{1:00}:{2:00}.{3:00}", fspan.Hours, fspan.Minutes, fspan.Seconds, fspan.Milliseconds / 10);
                        AppendText(Environment.NewLine);
                        AppendText("Elapsed Time: " + ftime);
                        myport.Close();
                    }
                    else
                    {
                        AppendText(Environment.NewLine);
                        AppendText("Dump of '" + fileName + "' completed successfully!");
                        fstop.Stop();
                        TimeSpan fspan = fstop.Elapsed;
                        string ftime = String.Format("{1:00}:{2:00}.{3:00}", fspan.Hours, fspan.Minutes, fspan.Seconds, fspan.Milliseconds / 10);
                        AppendText(Environment.NewLine);
                        AppendText("Elapsed Time: " + ftime);
                        myport.Close();
                    }

                    // The sound plays after either result of the size check.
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
            // Both flags are cleared on every path, including the typed-size error.
            isSegaMD = false;
            busy = false;
        }
        /// <summary>
        /// Writes a save from segagame into the cart's SRAM. The ID check only decides the wording
        /// of the no-SRAM message; the method then asks the cart for its SRAM size and sends every
        /// second byte of the file. The enable argument is not read.
        /// </summary>
        private void writeSegaMDSave(bool enable)
        {
            bool err = false;
            bool isBlaster = false;
            int sramSize = 0; //The size of what the SRAM should be.
            // Ismini is read once here and holds the same value as isMini for the rest of the job.
            bool Ismini = isMini;

            // Stale input is dropped so that the four ID bytes read below line up.
            myport.DiscardInBuffer();
            //Setup dual IO port
            //Set address high/low bits
            myport.Write(setupSegaMD, 0, 1);
            Thread.Sleep(1000);

            //Send ID check command and parse the results
            myport.Write(idSegaBlaster, 0, 1);
            Thread.Sleep(500);
            myport.ReadByte();
            myport.ReadByte();
            int man_id = myport.ReadByte();
            int dev_id = myport.ReadByte();
            string man = man_id.ToString("X");
            string dev = dev_id.ToString("X");

            //Prepare the Blaster if blaster device is correct.
            if (man == "21" || man == "22" || man == "23" || man == "10" || man == "1A")
            {
                // An ID outside the five values does not stop a save write; it only changes which
                // message is shown when the cart reports no SRAM.
                isBlaster = true;
                AppendText("Is Blaster.");
            }


            //Setup dual IO port
            //Set address high/low bits
            myport.Write(setupSegaMD, 0, 1);
            Thread.Sleep(500);
            myport.Write(resetHigh_MD, 0, 1);
            Thread.Sleep(500);
            myport.Write(enableSRAM_MD, 0, 1);
            myport.Write("0n");
            // idSramMD replies with the SRAM size as decimal text ending in '/n', and "0" means
            // the cart has none.
            myport.Write(idSramMD, 0, 1);
            myport.NewLine = "/n";
            string sramSize_fromD = myport.ReadLine();
            if (sramSize_fromD == "0")
            {
                if (isBlaster == true)
                {
                    err = true;
                    SetText("Current game on Sega Blaster doesn't use SRAM! Write a game that uses SRAM first, and then write your save game.");
                }
                else
                {
                    err = true;
                    SetText("Game doesn't use SRAM!");
                }
            }
            // Text that is not a number throws here, even after the "0" error.
            sramSize = Convert.ToInt32(sramSize_fromD);

            // A size of 512 is refused as well, with its own message.
            if (sramSize == 512)
            {
                SetText("Writing the saves for this game is not yet supported.");
                err = true;
            }


            //Dumping/writing SRAM section.
            if (!err)
            {
                // enableSRAM_MD is sent with 1 before the data, after the size query was made with
                // 0.
                myport.Write(enableSRAM_MD, 0, 1);
                myport.Write("1n");
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                // odd takes segagame's bytes at positions 1, 3, 5 and so on, one for each SRAM
                // byte, so the file must hold at least 2*sramSize bytes. Example: sramSize 8192
                // reads indexes 1 to 16383.
                byte[] odd = new byte[sramSize];
                int pos = 1;
                for (int i = 0; i < sramSize; i++)
                {
                    Array.Copy(segagame, pos, odd, i, 1);
                    pos += 2;
                }

                Stopwatch fstop = new Stopwatch();
                fstop.Start();

                SetText("Writing SRAM, please wait...");
                myport.DiscardOutBuffer();
                // The mini takes the save in 512-byte chunks, with one reply char read after each.
                // For 8192 bytes that is 16 chunks, at offsets 0 to 7680.
                if (Ismini)
                {
                    progressBar1.BeginInvoke(new Action(() => { progressBar1.Maximum = sramSize; }));
                    myport.Write(writeSegaSRAM, 0, 1);
                    for (var incoming = 0; incoming < sramSize; incoming += 512)
                    {
                        myport.Write(odd, incoming, 512);
                        progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = incoming; }));
                        myport.ReadChar();
                    }
                }
                else
                {
                    // The non-mini path sends the whole save at once, with no reply read. The bar
                    // is then filled over a fixed 2500 ticks of at least 1 ms each.
                    progressBar1.BeginInvoke(new Action(() => { progressBar1.Maximum = 2500; }));
                    myport.Write(writeSegaSRAM, 0, 1);
                    myport.Write(odd, 0, sramSize);
                    progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = 0; }));
                    for (int i = 0; i < 2500; i++)
                    {
                        Thread.Sleep(1);
                        progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = i; }));
                    }
                }
                AppendText(Environment.NewLine);
                AppendText("Write completed successfully!");
                AppendText(Environment.NewLine);

                AppendText("Finished writing '" + fileName + "'");
                // The port is closed before the elapsed time is shown; only errors use the else
                // branch's close.
                myport.Close();
                fstop.Stop();
                TimeSpan fspan = fstop.Elapsed;
                string ftime = String.Format("{1:00}:{2:00}.{3:00}", fspan.Hours, fspan.Minutes, fspan.Seconds, fspan.Milliseconds / 10);
                AppendText(Environment.NewLine);
                AppendText("Elapsed Time: " + ftime);
                if (dontPlaySound.Checked == false)
                {
                    playSimpleSound();
                }
            }
            else
            {
                myport.Close();
            }
            isSegaMD = false;
            busy = false;
        }
        /// <summary>
        /// Reads the cart's SRAM in 512-byte requests and appends it to filePath with each byte
        /// written twice, so the file is twice the SRAM size. The enable argument is not read.
        /// </summary>
        private void dumpSegaMDSave(bool enable)
        {
            bool err = false;
            // Both kinds of device use 512-byte chunks.
            int bufSize = isMini ? 512 : 512;

            myport.Write(setupSegaMD, 0, 1);
            Thread.Sleep(500);
            myport.Write(resetHigh_MD, 0, 1);
            Thread.Sleep(500);
            myport.Write(enableSRAM_MD, 0, 1);
            myport.Write("0n");
            myport.Write(idSramMD, 0, 1);
            myport.NewLine = "/n";
            string sramSize_fromD = myport.ReadLine();
            // A "0" reply sets err, but the conversion below still runs on the same text.
            if (sramSize_fromD == "0")
            {
                err = true;
                SetText("This game doesn't appear to use SRAM!");
            }
            int sramSize = Convert.ToInt32(sramSize_fromD);

            // A size of 512 is refused, as in the save write.
            if (sramSize == 512)
            {
                SetText("Dumping the saves from this game is not yet supported.");
                err = true;
            }

            if (!err)
            {
                //Do the dump
                myport.Write(enableSRAM_MD, 0, 1);
                // SRAM access is switched on with 1 for the read, and switched back with 0 once
                // the data is in.
                myport.Write("1n");
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();
                // Append mode again: the size check later passes only if the file started empty.
                var fstream = new FileStream(filePath, FileMode.Append, FileAccess.Write);

                //Dump section
                Stopwatch fstop = new Stopwatch();
                fstop.Start();

                int incoming;
                SetText("Dumping " + sramSize / 1024);
                AppendText("KB of SRAM...");
                incoming = 0;
                byte[] buffer = new byte[sramSize];
                progressBar1.BeginInvoke(new Action(() => { progressBar1.Maximum = sramSize; }));
                progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = 0; }));
                incoming = 0;
                // Each request sends dumpSramMD and the byte offset, waits until 512 bytes are
                // buffered, then reads them. The mini also gets a 'k' after each chunk.
                while (incoming < sramSize)
                {
                    myport.Write(dumpSramMD, 0, 1);
                    myport.Write(incoming + "n");
                    int rdbufSize = bufSize;
                    progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = incoming; }));
                    do
                    {
                        Thread.Sleep(1);
                    } while (myport.BytesToRead < bufSize);
                    myport.Read(buffer, incoming, rdbufSize);
                    if (isMini)
                    {
                        myport.Write("k");
                    }
                    incoming += bufSize;
                }

                // pairedSave doubles each byte: the first loop puts buffer[k] at 2k+1 and the
                // second at 2k. Example: buffer A B becomes A A B B.
                byte[] pairedSave = new byte[sramSize * 2];
                int pos = 0;
                for (int i = 0; i < (sramSize * 2); i += 2)
                {
                    Array.ConstrainedCopy(buffer, pos, pairedSave, i + 1, 1);
                    pos += 1;
                }
                pos = 0;
                for (int i = 0; i < (sramSize * 2); i += 2)
                {
                    Array.ConstrainedCopy(buffer, pos, pairedSave, i, 1);
                    pos += 1;
                }

                // The doubled image is written in one call, so the expected file size is
                // sramSize*2.
                fstream.Write(pairedSave, 0, pairedSave.Length);

                fstream.Flush();
                fstream.Close();

                AppendText("done!");
                myport.Write(enableSRAM_MD, 0, 1);
                myport.Write("0n");
                Thread.Sleep(3000);
                // This is the same whole-file check as the ROM dump, measured against twice the
                // SRAM size.
                if (new FileInfo(filePath).Length != (sramSize * 2))
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump failed! File is the wrong size.");
                    fstop.Stop();
                    TimeSpan fspan = fstop.Elapsed;
                    string ftime = String.Format("{1:00}:{2:00}.{3:00}", fspan.Hours, fspan.Minutes, fspan.Seconds, fspan.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + ftime);
                    myport.Close();
                }
                else
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump of '" + fileName + "' completed successfully!");
                    fstop.Stop();
                    TimeSpan fspan = fstop.Elapsed;
                    string ftime = String.Format("{1:00}:{2:00}.{3:00}", fspan.Hours, fspan.Minutes, fspan.Seconds, fspan.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + ftime);
                    myport.Close();
                }
            }
            else
            {
                myport.Close();
            }
            // The sound plays after errors too, because this check sits outside the if/else.
            if (dontPlaySound.Checked == false)
            {
                playSimpleSound();
            }
            isSegaMD = false;
            busy = false;
        }

        /// <summary>
        /// Marks the link as visited, then hands its address to Process.Start to open.
        /// </summary>
        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            linkLabel1.LinkVisited = true;
            System.Diagnostics.Process.Start("https://blaster-tools.example");
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Application.Exit ends the message loops and closes the open forms.
            System.Windows.Forms.Application.Exit();
        }

        /// <summary>
        /// Shows the firmware reply alongside SoftWareVersion. It is refused while a job holds
        /// busy.
        /// </summary>
        private void versionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (busy)
            {
                MessageBox.Show("Programmer is running!");
                return;
            }
            bool err = false;
            try
            {
                // An exception anywhere in this block is caught and only leads to the connect
                // message below.
                Init(AutodetectRetroBlaster());
                if (!myport.IsOpen)
                {
                    // DTR and RTS are set before Open so they apply as soon as the port opens.
                    myport.DtrEnable = true;
                    myport.RtsEnable = true;
                    myport.Open();
                }
            }
            catch (Exception)
            {
                err = true;
            }
            if (!err)
            {
                // busy is held for the query, so a second click shows the running message instead.
                busy = true;

                SendUSBCommand(firmwareCheck);
                // ReadExisting returns whatever arrived during the one-second wait, which may be
                // nothing.
                Thread.Sleep(1000);
                MessageBox.Show(myport.ReadExisting() + Environment.NewLine + SoftWareVersion);
                myport.Close();
                busy = false;
            }
            else
            {
                // On this path the port is not opened, and busy stays false.
                SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
            }
        }
    }
}
