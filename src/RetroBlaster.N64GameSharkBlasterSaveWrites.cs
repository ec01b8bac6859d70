/*
 * Drives N64 work on the serial programmer through the shared port myport: it dumps GameShark
 * firmware to a file, flashes GameShark firmware and Blaster cartridge images, and writes SRAM,
 * FlashRAM and EEPROM saves. The routines share one wire form. It is made of single opcode bytes
 * taken from class fields, numbers sent as decimal text ended by 'n', raw data blocks and
 * one-character replies, with isMini choosing which packet scheme is used. The write routines read
 * the image from the n64game field, and the firmware and cartridge writers keep a byte-swapped
 * copy in swapped; the cartridge writer also keeps a padded copy in paddedROM. Progress goes to
 * progressBar1 through BeginInvoke and text through SetText and AppendText. Once a routine runs,
 * it closes the port and clears busy plus its own mode flag, so the port must be open and the
 * image loaded before the call.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.VisualBasic;

namespace RetroBlaster2._0._1
{
    public partial class RetroBlaster : System.Windows.Forms.Form
    {
        /// <summary>
        /// Reads 262144 bytes of GameShark firmware in fixed-size blocks into memory, appends them
        /// to filePath in a single write and then checks the resulting file length. The port is
        /// closed and isN64GameShark and busy are cleared on both outcomes.
        /// </summary>
        private void dumpN64GameShark(bool enable)
        {

            SetText("Dumping, please wait.");
            // Emptying both buffers first means bytes left over from an earlier command cannot
            // count toward the BytesToRead wait for the first block.
            RetroBlaster.myport.DiscardInBuffer();
            RetroBlaster.myport.DiscardOutBuffer();

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            // One opcode byte puts the programmer in N64 mode before any dump request is sent. The
            // sleep after it blocks the calling thread for a full second.
            RetroBlaster.myport.Write(setupN64, 0, 1);
            Thread.Sleep(1000);

            int dumpSize = 262144;
            // Block size per request is 2048 bytes on the Mini and 512 otherwise, so the dump
            // takes 128 or 512 requests. Both sizes divide 262144 evenly, so the last read ends
            // exactly at the end of outputBytes.
            int serialBufferSize = (isMini) ? 2048 : 512;

            // BeginInvoke queues the update to the control's thread and returns without waiting,
            // so the bar can lag behind the transfer.
            progressBar1.BeginInvoke((Action)(() =>
            {
                this.progressBar1.Maximum = dumpSize;
            }));

            progressBar1.BeginInvoke((Action)(() =>
            {
                this.progressBar1.Value = 0;
            }));

            byte[] outputBytes = new byte[dumpSize];
            // incoming is the device address of the next block. Subtracting the base 0x00C00000
            // gives both the offset in outputBytes and the progress value, so requests run from
            // the base up to base + 262144, exclusive.
            int incoming = 0x00C00000;

            while (incoming < dumpSize + 0x00C00000)
            {
                if (isMini)
                {
                    // The Mini uses its own dump opcode; the other programmer gets dumpN64. In
                    // both cases the address follows as text.
                    RetroBlaster.myport.Write(dumpGameSharkN64, 0, 1); // Dump - Mini specific  
                }
                else
                {
                    RetroBlaster.myport.Write(dumpN64, 0, 1); // Dump
                }

                // The address goes out as decimal digits followed by 'n'. For example, the second
                // Mini block at 0x00C00800 is sent as "12584960n" and its bytes land at offset
                // 2048.
                RetroBlaster.myport.Write(incoming + "n");
                int size = serialBufferSize;
                progressBar1.BeginInvoke((Action)(() =>
                {
                    this.progressBar1.Value = incoming - 0x00C00000;
                }));

                // Spins without sleeping until a whole block is buffered, so the Read below gets
                // all size bytes in one call. If the device never sends them, this loop never
                // ends.
                while (myport.BytesToRead < serialBufferSize) { }

                
                RetroBlaster.myport.Read(outputBytes, incoming - 0x00C00000, size);

                if (isMini)
                {
                    // After each block it delivers, the Mini gets a "k" before the next request;
                    // the other programmer gets nothing between blocks.
                    RetroBlaster.myport.Write("k");
                }

                incoming += serialBufferSize;
            }

            // FileMode.Append adds to any existing content, while the check below expects the file
            // to hold exactly dumpSize bytes. Only a missing or empty file can therefore pass.
            FileStream stream = new FileStream(filePath, FileMode.Append, FileAccess.Write);  // High speed - Framebuffered write!
            stream.Write(outputBytes, 0, dumpSize);
            stream.Flush();
            stream.Close();
            

            Thread.Sleep(3000);

            // Both branches close the port and report elapsed time; only the success branch can
            // play the sound.
            if ((new FileInfo(filePath)).Length != dumpSize)
            {
                AppendText(Environment.NewLine);
                AppendText("Dump failed! Disconnect and reconnect the programmer, and try again.");
                stopwatch.Stop();
                TimeSpan elapsedTime = stopwatch.Elapsed;
                // The format indexes skip argument 0, so the text shows minutes:seconds.hundredths
                // and leaves out hours. For example, 83.456 seconds prints as "01:23.45".
                string elapsedT = String.Format("{1:00}:{2:00}.{3:00}", elapsedTime.Hours, elapsedTime.Minutes, elapsedTime.Seconds, elapsedTime.Milliseconds / 10);
                AppendText(Environment.NewLine);
                AppendText("Elapsed Time: " + elapsedT);

                RetroBlaster.myport.Close();
            }
            else
            {
                AppendText(Environment.NewLine);
                AppendText("Dump of '" + fileName + "' completed successfully!");
                stopwatch.Stop();
                TimeSpan elapsedTime = stopwatch.Elapsed;
                string elapsedT = String.Format("{1:00}:{2:00}.{3:00}", elapsedTime.Hours, elapsedTime.Minutes, elapsedTime.Seconds, elapsedTime.Milliseconds / 10);
                AppendText(Environment.NewLine);
                AppendText("Elapsed Time: " + elapsedT);

                if (!dontPlaySound.Checked)
                {
                    playSimpleSound();
                }
                RetroBlaster.myport.Close();
            }


            // These flags are cleared on both outcomes, after the port has been closed.
            isN64GameShark = false;
            busy = false;
        }

        /// <summary>
        /// Flashes the image in n64game into the GameShark. It identifies the chip, rounds the
        /// image up to whole 256-byte packets, fixes its byte order, erases, sends the data and
        /// reports; with enable false it does nothing.
        /// </summary>
        private void writeN64GameShark(bool enable)
        {
            if (enable)
            {
                bool error = false;
                // endian stays true for an image already in device order (first byte 0x80) and
                // becomes false once swapped holds the pair-swapped copy. Every later data write
                // picks n64game or swapped by this flag.
                bool endian = true;

                if (error == false)
                {
                    // The ID query is a single opcode byte, and the reply comes back as one line
                    // of text.
                    RetroBlaster.myport.Write(idGameSharkN64, 0, 1); // ID

                    // With this setting ReadLine returns text up to the two-character sequence
                    // "/n", and the setting stays on the port for later reads.
                    RetroBlaster.myport.NewLine = "/n";
                    string idCode0 = RetroBlaster.myport.ReadLine();

                    // Only the reply "0808" is accepted, and it sets bufferSizeValue to 64. Any
                    // other reply stops the write and includes the reply in the error text.
                    if (idCode0 == "0808")
                    {
                        bufferSizeValue = 64;
                    }
                    else
                    {
                        error = true;
                        SetText("Flash ROM type not found! Try reseating your GameShark. Error " + idCode0);
                    }
                }

                // The padding below reassigns the shared n64game field, so every later step and
                // caller sees the padded image. A 1000-byte image gains (256 - 232) % 256 = 24
                // bytes to reach 1024, while a 1024-byte image gains (256 - 0) % 256 = 0.
                if (error == false)
                {
                    // The Mini takes the image in whole 256-byte packets and the swap takes whole
                    // pairs, so an image of another length is filled out with the 0xFF bytes that
                    // the erased flash holds.
                    n64game = n64game.Concat(Enumerable.Repeat((byte)0xFF, (256 - n64game.Length % 256) % 256)).ToArray();
                    byte firstByte = n64game[0];
                    swapped = new byte[n64game.Length];

                    // A first byte of 0x37 marks an image whose bytes come in swapped pairs, and
                    // each pair is exchanged into swapped. Reading i + 1 stays in range because
                    // the padding has made the length a multiple of 256.
                    if (firstByte == 0x37)
                    {
                        for (int i = 0; i < n64game.Length; i += 2)
                        {
                            swapped[i] = n64game[i + 1];
                            swapped[i + 1] = n64game[i];
                            endian = false;
                        }
                    }
                    else if (firstByte == 0x80)  // Do nothing since this is the proper endian
                    {
                    }
                    else
                    {
                        // Any first byte other than 0x37 or 0x80 stops the write, with the byte
                        // shown in hex.
                        SetText("Game header is showing as invalid. Error " + firstByte.ToString("X"));
                        error = true;
                    }

                }

                // The check runs after padding, so the 0x040000 (262144) byte limit applies to the
                // padded length. It also runs when an earlier step has already set error.
                if (n64game.Length > 0x040000)
                {
                    error = true;
                    SetText("Supported GameShark firmware files should be 256KByte in size or less! Check that you're using the right file.");
                }

                if (error == false)
                {

                    // Timing starts only after the ID, header and size checks have passed.
                    Stopwatch stopwatch = new Stopwatch(); stopwatch.Start();
                    SetText("Erasing GameShark firmware...");
                    // Erase is one opcode byte answered by one character. A reply of 1 prints
                    // "OK!" and anything else prints "Failed!", and the write continues either
                    // way.
                    RetroBlaster.myport.Write(eraseGameSharkN64, 0, 1);

                    if (RetroBlaster.myport.ReadChar() == 1)
                    {
                        AppendText("OK!");
                    }
                    else
                    {
                        AppendText("Failed!");
                    }

                    AppendText(Environment.NewLine);
                    AppendText("Writing GameShark firmware...");

                    // Anything still queued for output is dropped here, which is why this comes
                    // before the data writes and not after them.
                    RetroBlaster.myport.DiscardOutBuffer();

                    byte[] bufferSize = { bufferSizeValue };
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        this.progressBar1.Maximum = n64game.Length;
                    }));
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        this.progressBar1.Value = 0;
                    }));
                    // On the Mini, each 256-byte packet is led by the write opcode and by the
                    // packet start as a word address, i / 2 in decimal with 'n'. For example, byte
                    // offset 512 goes out as "256n". Each packet waits for a one-character reply
                    // before the next one is sent.
                    if (isMini)
                    {
                        int i = 0;
                        while (i < n64game.Length)
                        {
                            RetroBlaster.myport.Write(writeGameSharkN64, 0, 1);
                            RetroBlaster.myport.Write(i / 2 + "n");
                            // Always sends 256 bytes; the image was filled out to whole packets.
                            RetroBlaster.myport.Write(endian ? n64game : swapped, i, 256);
                            progressBar1.BeginInvoke((Action)(() =>
                            {
                                this.progressBar1.Value = i;
                            }));
                            // The reply only paces the packets; its value is not checked.
                            RetroBlaster.myport.ReadChar();
                            i += 256;
                        }
                    }
                    else
                    {
                        // The non-Mini path sends one command with the total length in decimal,
                        // then the whole image in one write. The device's status character is read
                        // after that.
                        RetroBlaster.myport.Write(writeGameSharkN64, 0, 1);
                        RetroBlaster.myport.Write(n64game.Length + "n");
                        RetroBlaster.myport.Write(endian ? n64game : swapped, 0, n64game.Length);
                    }

                    // Only the non-Mini path reads a final status character; the Mini path always
                    // reports OK.
                    if (!isMini)
                    {
                        if (RetroBlaster.myport.ReadChar() == 1)
                        {
                            AppendText("OK!");

                        }
                        else
                        {
                            AppendText("Failed!");
                        }
                    }
                    else
                    {
                        AppendText("OK!");
                    }

                    AppendText(Environment.NewLine);
                    AppendText("Finished writing '" + fileName + "'");
                    RetroBlaster.myport.Close();

                    stopwatch.Stop(); TimeSpan elapsedTime = stopwatch.Elapsed;
                    string elapsedT = String.Format("{1:00}:{2:00}.{3:00}", elapsedTime.Hours, elapsedTime.Minutes, elapsedTime.Seconds, elapsedTime.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedT);

                    if (!dontPlaySound.Checked)
                    {
                        playSimpleSound();
                    }
                }
                else
                {
                    RetroBlaster.myport.Close();
                }
                RetroBlaster.myport.Close();
                // When enable is true, these are reached on every outcome, after the port has been
                // closed.
                isN64GameShark = false;
                busy = false;
            }
        }


        /// <summary>
        /// Flashes n64game into the Blaster cartridge. It sets up the programmer, reads the flash
        /// chip ID to pick the buffer size and size limit, fixes the byte order and pads the image,
        /// then erases and writes by one of three schemes. Finally it sends CIC, region and EEPROM
        /// size settings; with enable false it does nothing.
        /// </summary>
        private void writeN64Blaster2_0(bool enable)
        {
            if (enable)
            {
                // The Mini gets disableUART1 and setupN64 twice each, and its UART1 is turned back
                // on with enableUART1 only after the image has been written. The other programmer
                // gets setupN64, n64EnableBootloader, then setupN64 again.
                if (isMini)
                {
                    RetroBlaster.myport.Write(disableUART1, 0, 1);
                    RetroBlaster.myport.Write(disableUART1, 0, 1);
                    RetroBlaster.myport.Write(setupN64, 0, 1);
                    RetroBlaster.myport.Write(setupN64, 0, 1);
                }
                else
                {
                    RetroBlaster.myport.Write(setupN64, 0, 1);
                    RetroBlaster.myport.Write(n64EnableBootloader, 0, 1);
                    RetroBlaster.myport.Write(setupN64, 0, 1);
                }
                RetroBlaster.myport.Write(idN64Blaster, 0, 1);
                RetroBlaster.myport.NewLine = "/n";
                // The ID reply is three "/n"-terminated lines. The first and third are kept as
                // idCode0 and idCode1, and the middle one is read and dropped.
                string idCode0 = RetroBlaster.myport.ReadLine();
                RetroBlaster.myport.ReadLine();
                string idCode1 = RetroBlaster.myport.ReadLine();

                int chunksize = 0;
                int maxSize = 0;

                bool endian = true;
                bool padded = false;
                int paddingSize = 0;
                bool error = false;
                // fuses picks the size limit below: 0 allows up to 0x2000000 bytes and 1 allows up
                // to 0x4000000.
                int fuses = 0;

                // On the Mini the known idCode1 strings are longer and the buffer values are 63 or
                // 255; the other programmer expects the shorter strings and 64 or 128. An unknown
                // pair stops the write and shows idCode1. The idCode1 "1000" also selects the slow
                // erase and write path later.
                if (isMini)
                {
                    if (idCode0 == "C2" & idCode1 == "22201")
                    {
                        bufferSizeValue = 63;
                        fuses = 0;
                    }
                    else if (idCode0 == "01" & idCode1 == "2301")
                    {
                        bufferSizeValue = 255;
                        fuses = 1;
                    }
                    else if (idCode0 == "01" & idCode1 == "222301")
                    {
                        bufferSizeValue = 255;
                        fuses = 1;
                    }
                    else if (idCode0 == "01" & idCode1 == "22201")
                    {
                        bufferSizeValue = 255;
                        fuses = 0;
                    }
                    else if (idCode0 == "01" & idCode1 == "1000")
                    {
                        bufferSizeValue = 63;
                        fuses = 0;
                    }
                    else if (idCode0 == "01" & idCode1 == "22801")
                    {
                        bufferSizeValue = 255;
                        fuses = 1;
                    }
                    else if (idCode0 == "01" & idCode1 == "22101")
                    {
                        bufferSizeValue = 255;
                        fuses = 1;
                    }
                    else
                    {
                        error = true;
                        SetText("Flash ROM type not found! Try reseating your Blaster. Error Code: " + idCode1);
                    }
                }
                else
                {
                    if (idCode0 == "C2" & idCode1 == "2201")
                    {
                        bufferSizeValue = 64;
                        fuses = 0;
                    }
                    else if (idCode0 == "01" & idCode1 == "2301")
                    {
                        bufferSizeValue = 128;
                        fuses = 1;
                    }
                    else if (idCode0 == "01" & idCode1 == "2201")
                    {
                        bufferSizeValue = 128;
                        fuses = 0;
                    }
                    else if (idCode0 == "01" & idCode1 == "1000")
                    {
                        bufferSizeValue = 64;
                        fuses = 0;
                    }
                    else if (idCode0 == "01" & idCode1 == "2801")
                    {
                        bufferSizeValue = 128;
                        fuses = 1;
                    }
                    else if (idCode0 == "01" & idCode1 == "2101")
                    {
                        bufferSizeValue = 128;
                        fuses = 1;
                    }
                    else
                    {
                        error = true;
                        SetText("Flash ROM type not found! Try reseating your Blaster. Error Code: " + idCode1);
                    }
                }

                // The header test is the same as in the GameShark writer: 0x37 fills swapped with
                // pair-swapped bytes and clears endian, and 0x80 keeps n64game as it is. Here the
                // length is not rounded up first.
                if (error == false)
                {
                    byte firstByte = n64game[0];
                    swapped = new byte[n64game.Length];

                    if (firstByte == 0x37)
                    {
                        for (int i = 0; i < n64game.Length; i += 2)
                        {
                            swapped[i] = n64game[i + 1];
                            swapped[i + 1] = n64game[i];
                            endian = false;
                        }
                    }
                    else if (firstByte == 0x80)  // Do nothing since this is the proper endian
                    {
                    }
                    else
                    {
                        SetText("Game header is showing as invalid. Please contact TalreLia support for help with this game.");
                        error = true;
                    }

                }

                if (error == false)
                {
                    // A length that is a multiple of 4 MiB (0x400000) goes in 0x40000-byte chunks,
                    // and a multiple of 1 MiB goes in 0x20000-byte chunks. Anything else is padded
                    // with 0xFF up to the next of 4, 8, 16, 32 or 64 MiB and sent in 0x40000-byte
                    // chunks. For example, 8 MiB is 32 chunks of 0x40000, 5 MiB is 40 chunks of
                    // 0x20000, and 3,000,000 bytes becomes 4 MiB.
                    if ((n64game.Length <= 0x2000000 & fuses == 0) || (n64game.Length <= 0x4000000 & fuses == 1))
                    {
                        if (n64game.Length % 0x400000 == 0)
                        {
                            chunksize = 0x040000;
                        }
                        else
                        if (n64game.Length % 0x100000 == 0)
                        {
                            chunksize = 0x020000;
                        }
                        else
                        {
                            // paddedFilesize always receives a value: any length at or above
                            // 0x4000000 has already failed the size test, and 0x4000000 itself is
                            // a multiple of 0x400000.
                            int paddedFilesize = 0;

                            if (n64game.Length < 0x400000)
                            {
                                paddedFilesize = 0x400000;
                            }
                            else if (n64game.Length < 0x800000)
                            {
                                paddedFilesize = 0x800000;
                            }
                            else if (n64game.Length < 0x1000000)
                            {
                                paddedFilesize = 0x1000000;
                            }
                            else if (n64game.Length < 0x2000000)
                            {
                                paddedFilesize = 0x2000000;
                            }
                            else if (n64game.Length < 0x4000000)
                            {
                                paddedFilesize = 0x4000000;
                            }



                            // Both branches build paddedROM from the copy that later writes would
                            // otherwise send, so paddedROM is already in device order and is later
                            // sent without checking endian. For 3,000,000 bytes, paddingSize is
                            // 4,194,304 - 3,000,000 = 1,194,304 bytes of 0xFF.
                            if (endian)
                            {
                                paddingSize = paddedFilesize - n64game.Length;
                                padded = true;
                                byte[] paddingData = new byte[paddingSize];
                                byte[] emptyByte = { 0xFF };
                                for (int i = 0; i < paddingSize; i++)
                                    System.Array.ConstrainedCopy(emptyByte, 0, paddingData, i, 1);
                                paddedROM = new byte[paddedFilesize];
                                System.Array.ConstrainedCopy(n64game, 0, paddedROM, 0, n64game.Length);
                                System.Array.ConstrainedCopy(paddingData, 0, paddedROM, n64game.Length, paddingSize);
                                chunksize = 0x040000;
                            }
                            else
                            {
                                paddingSize = paddedFilesize - swapped.Length;
                                padded = true;
                                byte[] paddingData = new byte[paddingSize];
                                byte[] emptyByte = { 0xFF };
                                for (int i = 0; i < paddingSize; i++)
                                    System.Array.ConstrainedCopy(emptyByte, 0, paddingData, i, 1);
                                paddedROM = new byte[paddedFilesize];
                                System.Array.ConstrainedCopy(swapped, 0, paddedROM, 0, swapped.Length);
                                System.Array.ConstrainedCopy(paddingData, 0, paddedROM, swapped.Length, paddingSize);
                                chunksize = 0x040000;
                            }
                        }
                    }
                    else
                    {
                        SetText("Game size too large for this Blaster.");
                        RetroBlaster.myport.Close();
                        error = true;
                    }
                }

                if (error == false)
                {

                    Stopwatch stopwatch = new Stopwatch(); stopwatch.Start();
                    SetText("Erasing Blaster...");
                    // Erase starts with the writeN64Blaster opcode. For the "1000" chip the
                    // eraseN64Slowly opcode follows; otherwise the number of bytes to be written
                    // (the padded length when padded) follows in decimal with 'n'. A one-character
                    // reply of 1 prints "done!" and anything else prints "failed!", and writing
                    // continues either way.
                    RetroBlaster.myport.Write(writeN64Blaster, 0, 1);
                    if (idCode1 == "1000")
                    {
                        RetroBlaster.myport.Write(eraseN64Slowly, 0, 1);

                    }
                    else if (padded)
                    {
                        RetroBlaster.myport.Write(paddedROM.Length.ToString() + "n");
                    }
                    else
                    {
                        RetroBlaster.myport.Write(n64game.Length.ToString() + "n");
                    }
                    if (RetroBlaster.myport.ReadChar() == 1)
                    {
                        AppendText("done!");
                    }
                    else
                    {
                        AppendText("failed!");
                    }

                    AppendText(Environment.NewLine);
                    AppendText("Writing Blaster...");

                    RetroBlaster.myport.DiscardOutBuffer();

                    // There are three transfer schemes. The "1000" chip gets writeN64Slowly, the
                    // length and the whole image in one write. The Mini otherwise gets 2048-byte
                    // blocks, each waited on, and the other programmer gets length-tagged chunks
                    // of chunksize.
                    if (isMini)
                    {
                        if (idCode1 == "1000")
                        {
                            if (padded)
                            {
                                RetroBlaster.myport.Write(writeN64Slowly, 0, 1);
                                RetroBlaster.myport.Write(paddedROM.Length + "n");
                                RetroBlaster.myport.Write(paddedROM, 0, paddedROM.Length);
                            }
                            else if (endian)
                            {
                                RetroBlaster.myport.Write(writeN64Slowly, 0, 1);
                                RetroBlaster.myport.Write(n64game.Length + "n");
                                RetroBlaster.myport.Write(n64game, 0, n64game.Length);
                            }
                            else
                            {
                                RetroBlaster.myport.Write(writeN64Slowly, 0, 1);
                                RetroBlaster.myport.Write(swapped.Length + "n");
                                RetroBlaster.myport.Write(swapped, 0, swapped.Length);
                            }

                        }
                        else
                        {
                            byte[] bufferSize = { bufferSizeValue };
                            progressBar1.BeginInvoke((Action)(() =>
                            {
                                this.progressBar1.Value = 0;
                            }));
                            progressBar1.BeginInvoke((Action)(() =>
                            {
                                this.progressBar1.Maximum = (padded) ? paddedROM.Length : n64game.Length;
                            }));

                            // The Mini block scheme sends the chunk opcode, the one-byte
                            // bufferSizeValue and the total length, then 2048-byte blocks. Every
                            // length that reaches here is a multiple of 1 MiB or a padded size, so
                            // it divides by 2048 and no block runs past the array.
                            RetroBlaster.myport.Write(writeN64Blasterchunks, 0, 1);
                            RetroBlaster.myport.Write(bufferSize, 0, 1);
                            RetroBlaster.myport.Write(((padded) ? (paddedROM.Length) : (n64game.Length)) + "n");
                            for (int i = 0; i < ((padded) ? (paddedROM.Length) : (n64game.Length)); i += 2048)
                            {
                                if (endian)
                                {
                                    RetroBlaster.myport.Write((padded) ? paddedROM : n64game, i, 2048);
                                }
                                else
                                {
                                    RetroBlaster.myport.Write((padded) ? paddedROM : swapped, i, 2048);
                                }
                                // The reply after each block only paces the next one; its value is
                                // not checked.
                                RetroBlaster.myport.ReadChar();
                                progressBar1.BeginInvoke((Action)(() =>
                                {
                                    this.progressBar1.Value = i;
                                }));
                            }
                        }
                    }
                    else if (idCode1 == "1000")
                    {
                        if (padded)
                        {
                            RetroBlaster.myport.Write(writeN64Slowly, 0, 1);
                            RetroBlaster.myport.Write(paddedROM.Length + "n");
                            RetroBlaster.myport.Write(paddedROM, 0, paddedROM.Length);
                        }
                        else if (endian)
                        {
                            RetroBlaster.myport.Write(writeN64Slowly, 0, 1);
                            RetroBlaster.myport.Write(n64game.Length + "n");
                            RetroBlaster.myport.Write(n64game, 0, n64game.Length);
                        }
                        else
                        {
                            RetroBlaster.myport.Write(writeN64Slowly, 0, 1);
                            RetroBlaster.myport.Write(swapped.Length + "n");
                            RetroBlaster.myport.Write(swapped, 0, swapped.Length);
                        }
                    }
                    else
                    {
                        // chunkcounter is the byte offset sent ahead of each chunk and always
                        // equals i; counter counts the chunks sent so far.
                        int chunkcounter = 0;
                        byte[] bufferSize = { bufferSizeValue };
                        int counter = 1;
                        progressBar1.BeginInvoke((Action)(() =>
                        {
                            this.progressBar1.Value = 0;
                        }));

                        progressBar1.BeginInvoke((Action)(() =>
                        {
                            this.progressBar1.Maximum = (padded) ? paddedROM.Length : n64game.Length;
                        }));
                        // Each chunk is the bufferSizeValue byte, its offset and length in decimal
                        // with 'n', then chunksize bytes. The first chunk follows the erase reply
                        // directly, and the writeN64Blasterchunks opcode is sent only between
                        // chunks, so 32 chunks get 31 opcodes.
                        for (int i = 0; i < ((padded) ? (paddedROM.Length) : (n64game.Length)); i += chunksize)
                        {

                            RetroBlaster.myport.Write(bufferSize, 0, 1);

                            RetroBlaster.myport.Write(chunkcounter.ToString() + "n");
                            RetroBlaster.myport.Write(chunksize.ToString() + "n");
                            if (endian)
                            {
                                RetroBlaster.myport.Write((padded) ? paddedROM : n64game, i, chunksize);
                            }
                            else
                            {
                                RetroBlaster.myport.Write((padded) ? paddedROM : swapped, i, chunksize);
                            }
                            chunkcounter += chunksize;
                            if (counter < ((padded) ? (paddedROM.Length) : (n64game.Length)) / chunksize)
                            {
                                RetroBlaster.myport.Write(writeN64Blasterchunks, 0, 1);
                                counter++;
                                progressBar1.BeginInvoke((Action)(() =>
                                {
                                    this.progressBar1.Value = i;
                                }));
                            }
                        }
                    }

                    if (!error)
                    {
                        AppendText("done!");
                        if (isMini)
                        {
                            // The UART1 turned off during setup on the Mini is turned back on
                            // here, before the settings are sent.
                            RetroBlaster.myport.Write(enableUART1, 0, 1);
                        }
                        // cicTypes holds, for each automatic CIC choice, the value expected at
                        // header offset 371; each is tested together with a given value at offset
                        // 372.
                        byte[] cicTypes = { 0x00, 0xDE, 0xDB, 0x14, 0xEC, 0xD5 };
                        byte[] pdata = { 0x55 };
                        bool eeprom16K;

                        byte idFirstChar, idSecondChar, versionByte, regionCode, cictype;
                        byte regionBit ;
                        byte cicByte = 0x62;
                        
                        // Header bytes 60 to 63 are read from n64game or swapped according to
                        // endian. A padded image starts with the same bytes, so paddedROM is not
                        // needed here.
                        if (endian)
                        {
                            idFirstChar = n64game[60];
                            idSecondChar = n64game[61];
                            regionCode = n64game[62];
                            versionByte = n64game[63];
                        }
                        else
                        {
                            idFirstChar = swapped[60];
                            idSecondChar = swapped[61];
                            regionCode = swapped[62];
                            versionByte = swapped[63];
                        }

                        // A forced PAL checkbox wins over forced NTSC, and otherwise the header's
                        // region byte decides. The value 0x01 is sent for forced PAL or region
                        // 0x50, and 0x00 otherwise.
                        if (forceN64PAL.Checked)
                        {
                            regionBit = 0x01;
                        }
                        else if (forceN64NTSC.Checked)
                        {
                            regionBit = 0x00;
                        }
                        else if (regionCode == 0x50)
                        {
                            regionBit = 0x01;
                        }
                        else
                        {
                            regionBit = 0x00;
                        }
                        
                        // ext is the upper nibble of the version byte. For example, a version byte
                        // of 0x21 gives ext 2, which selects 16K EEPROM when the box is not forced
                        // and the ID pair is not listed below.
                        byte ext = (byte)((versionByte >> 4) & 0x0F);

                        // When the size is forced, only the answer "16" selects 16K. "4", any
                        // other text and an empty or cancelled box all give 4K, with a message box
                        // shown first for the empty case.
                        if (forceEEPn64.Checked)
                        {
                            string input = Microsoft.VisualBasic.Interaction.InputBox("Enter EEPROM size - 4 or 16", "EEPROM Size", "4");
                            if (string.IsNullOrEmpty(input))
                            {
                                System.Windows.Forms.MessageBox.Show("Input boxes cannot be left blank. Defaulting to 4K EEPROM size (most common).");
                                eeprom16K = false;
                            }
                            else
                            {
                                switch (input)
                                {
                                    case "4":
                                        eeprom16K = false;
                                        break;
                                    case "16":
                                        eeprom16K = true;
                                        break;
                                    default:
                                        eeprom16K = false;
                                        break;   
                                }
                            }
                        }
                        //the ordering of the or conditions is arbitrary
                        else if (idFirstChar == 0x42 && idSecondChar == 0x37 ||
                                idFirstChar == 0x46 && idSecondChar == 0x55 ||
                                idFirstChar == 0x43 && idSecondChar == 0x57 ||
                                idFirstChar == 0x44 && idSecondChar == 0x4F ||
                                idFirstChar == 0x4D && idSecondChar == 0x58 ||
                                idFirstChar == 0x4E && idSecondChar == 0x42 ||
                                idFirstChar == 0x4D && idSecondChar == 0x56 ||
                                idFirstChar == 0x4D && idSecondChar == 0x38 ||
                                idFirstChar == 0x50 && idSecondChar == 0x44 ||
                                idFirstChar == 0x52 && idSecondChar == 0x5A ||
                                idFirstChar == 0x45 && idSecondChar == 0x50 ||
                                idFirstChar == 0x59 && idSecondChar == 0x53)
                        {
                            // Any listed pair of ID bytes from offsets 60 and 61 selects 16K
                            // before ext is looked at.
                            eeprom16K = true;
                        }
                        //2 or the upper nibble is set for games which we currently know have 16KB Mk1 EEPROM.
                        else if (ext == 0x02)
                        {
                            eeprom16K = true;
                        }
                        else
                        {
                            eeprom16K = false;
                        }

                        

                        // An empty or unknown answer falls back to the CIC value 0x62.
                        if (forceN64cic.Checked)
                        {
                            // A forced answer must match one of the five listed numbers exactly,
                            // and each maps to 0x61, 0x62, 0x63, 0x65 or 0x66. The automatic
                            // checks below can also produce 0x67, which the prompt cannot.
                            string input = Microsoft.VisualBasic.Interaction.InputBox("Enter retail CIC equivalent type - 6101,6102,6103,6105 or 6106", "CIC type", "6102");
                            if (string.IsNullOrEmpty(input))
                            {
                                System.Windows.Forms.MessageBox.Show("Input boxes cannot be left blank. Defaulting to 6102 type (common for LibDragon games)");
                                cicByte = 0x62;
                            }
                            else
                            {
                                switch (input)
                                {
                                    case "6101":
                                        cicByte = 0x61;
                                        break;
                                    case "6102":
                                        cicByte = 0x62;
                                        break;
                                    case "6103":
                                        cicByte = 0x63;
                                        break;
                                    case "6105":
                                        cicByte = 0x65;
                                        break;
                                    case "6106":
                                        cicByte = 0x66;
                                        break;
                                    default:
                                        cicByte = 0x62;
                                        break;    
                                }
                            }
                        }
                        else if (endian)
                        {
                            // The tests run in table order and the first match sets cicByte; if
                            // nothing matches, cicByte keeps 0x62 from its declaration.
                            if (cicTypes[0] == n64game[371] && n64game[372] == 0xAF)
                            {
                                cicByte = 0x61;//'a'
                            }
                            else if (cicTypes[1] == n64game[371] && n64game[372] == 0x00)
                            {
                                cicByte = 0x62;//'b'
                            }
                            else if (cicTypes[2] == n64game[371] && n64game[372] == 0x00)
                            {
                                cicByte = 0x63;//'c'
                            }
                            else if (cicTypes[3] == n64game[371] && n64game[372] == 0x3C)
                            {
                                cicByte = 0x65;//'e'
                            }
                            else if (cicTypes[4] == n64game[371] && n64game[372] == 0x00)
                            {
                                cicByte = 0x66;//'f'
                            }
                            else if (cicTypes[5] == n64game[371] && n64game[372] == 0x00)
                            {
                                cicByte = 0x67;//'g'
                            }
                        }
                        else
                        {
                            // These are the same tests on the swapped copy, so detection reads
                            // bytes in device order either way.
                            if (cicTypes[0] == swapped[371] && swapped[372] == 0xAF)
                            {
                                cicByte = 0x61;//'a'
                            }
                            else if (cicTypes[1] == swapped[371] && swapped[372] == 0x00)
                            {
                                cicByte = 0x62;//'b'
                            }
                            else if (cicTypes[2] == swapped[371] && swapped[372] == 0x00)
                            {
                                cicByte = 0x63;//'c'
                            }
                            else if (cicTypes[3] == swapped[371] && swapped[372] == 0x3C)
                            {
                                cicByte = 0x65;//'e'
                            }
                            else if (cicTypes[4] == swapped[371] && swapped[372] == 0x00)
                            {
                                cicByte = 0x66;//'f'
                            }
                            else if (cicTypes[5] == swapped[371] && swapped[372] == 0x00)
                            {
                                cicByte = 0x67;//'g'
                            }
                        }



                        AppendText(Environment.NewLine);
                        SetText("Configuring...");
                        byte[] CIC = { cicByte };
                        byte[] region = { regionBit };  //PAL - 0x01 - most common is NTSC
                        byte[] eepSizeSmall = { 0x04 }; //N64 4K EEPROM Size
                        byte[] eepSizeLarge = { 0x10 }; //N64 16K EEPROM Size
                        
                        // Each pass sends three pairs of setupSoftSerialN64 and one value byte:
                        // CIC, then region, then 0x10 for 16K or 0x04 for 4K. Five passes make 30
                        // single-byte writes.
                        for (int i = 0; i < 5; i++)
                        {
                            RetroBlaster.myport.Write(setupSoftSerialN64, 0, 1);
                            RetroBlaster.myport.Write(CIC, 0, 1);
                            RetroBlaster.myport.Write(setupSoftSerialN64, 0, 1);
                            RetroBlaster.myport.Write(region, 0, 1);
                            if (eeprom16K)
                            {
                                RetroBlaster.myport.Write(setupSoftSerialN64, 0, 1);
                                RetroBlaster.myport.Write(eepSizeLarge, 0, 1);
                            }
                            else
                            {
                                RetroBlaster.myport.Write(setupSoftSerialN64, 0, 1);
                                RetroBlaster.myport.Write(eepSizeSmall, 0, 1);
                            }
                        }

                    }

                    AppendText("done!");
                    AppendText(Environment.NewLine);
                    AppendText("Finished writing '" + fileName + "'");
                    RetroBlaster.myport.Close();

                    stopwatch.Stop(); TimeSpan elapsedTime = stopwatch.Elapsed;
                    string elapsedT = String.Format("{1:00}:{2:00}.{3:00}", elapsedTime.Hours, elapsedTime.Minutes, elapsedTime.Seconds, elapsedTime.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedT);

                    if (!dontPlaySound.Checked)
                    {
                        playSimpleSound();
                    }
                }
                else
                {
                    RetroBlaster.myport.Close();
                }
                // When enable is true, the flags are cleared on every outcome.
                RetroBlaster.myport.Close();
                isN64Blaster = false;
                busy = false;
            }
        }


        /// <summary>
        /// Writes the save in n64game to cartridge SRAM. The Mini gets acknowledged blocks; the
        /// other programmer gets the whole file, followed by a timed progress fill. With enable
        /// false it does nothing.
        /// </summary>
        private void writeN64SRAMSave(bool enable)
        {
            bool error = false;
            if (enable)
            {
                Stopwatch stopwatch = new Stopwatch(); stopwatch.Start();
                // Only the remainder is checked, so 32768, 65536 and even 0 bytes pass. Any other
                // length shows a message and closes the port.
                if ((n64game.Length % 0x008000) != 0)
                {
                MessageBox.Show("The selected save is an invalid file size. Size must be 32768 KBytes");
                error = true;
                }
                if (error == false)
                {

                    SetText("Writing SRAM, please wait...");
                    RetroBlaster.myport.DiscardOutBuffer();
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        // On the Mini the bar counts bytes; on the other programmer it counts 5000
                        // one-millisecond steps.
                        this.progressBar1.Maximum = (isMini) ? n64game.Length : 5000;
                    }));
                    if (isMini)
                    {
                        // The Mini gets the opcode and the byte count in decimal with 'n', a 500
                        // ms pause, then 512-byte blocks, each followed by a one-character reply
                        // read for pacing. A 32768-byte save takes 64 blocks, and every accepted
                        // length divides by 512.
                        RetroBlaster.myport.Write(writeN64SRAM, 0, 1);
                        RetroBlaster.myport.Write(n64game.Length + "n");
                        Thread.Sleep(500);
                        for (int i = 0; i < n64game.Length; i += 512)
                        {
                            RetroBlaster.myport.Write(n64game, i, 512);
                            RetroBlaster.myport.ReadChar();
                            progressBar1.BeginInvoke((Action)(() =>
                            {
                                this.progressBar1.Value = i;
                            }));
                        }


                    }
                    else
                    {
                        // The non-Mini path sends the opcode, pauses 500 ms, then sends the whole
                        // file with no length and no reply read. The loop after it only advances
                        // the bar through at least five seconds of sleeps before success is
                        // reported.
                        RetroBlaster.myport.Write(writeN64SRAM, 0, 1);
                        Thread.Sleep(500);
                        RetroBlaster.myport.Write(n64game, 0, n64game.Length);
                        progressBar1.BeginInvoke((Action)(() =>
                        {
                            this.progressBar1.Value = 0;
                        }));
                        for (int i = 0; i < 5000; i++)
                        {
                            Thread.Sleep(1);
                            progressBar1.BeginInvoke((Action)(() =>
                            {
                                this.progressBar1.Value = i;
                            }));
                        }
                    }

                    AppendText(Environment.NewLine);
                    // Success is reported without reading any status from the device.
                    AppendText("Write completed successfully!");
                    AppendText(Environment.NewLine);
                    AppendText("Finished writing '" + fileName + "'");
                    RetroBlaster.myport.Close();

                    stopwatch.Stop(); TimeSpan elapsedTime = stopwatch.Elapsed;
                    string elapsedT = String.Format("{1:00}:{2:00}.{3:00}", elapsedTime.Hours, elapsedTime.Minutes, elapsedTime.Seconds, elapsedTime.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedT);

                    if (!dontPlaySound.Checked)
                    {
                        playSimpleSound();
                    }
                }
                else
                {
                    RetroBlaster.myport.Close();
                }
                writeN64SRAMSave(false);
                isN64SRAM = false;
                busy = false;
            }
           
        }

        /// <summary>
        /// Writes the save in n64game to cartridge FlashRAM in the same two ways as the SRAM
        /// writer, using the FlashRAM opcode, 128-byte Mini blocks and an 8000-step timed fill.
        /// With enable false it does nothing.
        /// </summary>
        private void writeN64FlashRAMSave(bool enable)
        {
            bool error = false;
            if (enable)
            {
                Stopwatch stopwatch = new Stopwatch(); stopwatch.Start();
                // Only the remainder by 0x020000 is checked, so 131072, 262144 and 0 bytes pass;
                // any other length is refused before anything is sent.
                if ((n64game.Length % 0x020000) != 0)
                {
                    MessageBox.Show("The selected save is an invalid file size. Size must be 131072 KBytes.");
                    error = true;
                }
                if (error == false)
                {



                    SetText("Writing FlashRAM, please wait...");
                    RetroBlaster.myport.DiscardOutBuffer();
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        this.progressBar1.Maximum = (isMini) ? n64game.Length : 8000;
                    }));
                    if (isMini)
                    {
                        // On the Mini no length is sent after the opcode, only 128-byte blocks,
                        // each followed by a one-character reply. A 131072-byte save takes 1024
                        // blocks.
                        RetroBlaster.myport.Write(writeN64FlashRAM, 0, 1);
                        for (int i = 0; i < n64game.Length; i += 128)
                        {
                            RetroBlaster.myport.Write(n64game, i, 128);
                            progressBar1.BeginInvoke((Action)(() =>
                            {
                                this.progressBar1.Value = i;
                            }));
                            RetroBlaster.myport.ReadChar();
                        }


                    }
                    else
                    {
                        // The non-Mini path sends the whole file after the opcode, then 8000
                        // one-millisecond sleeps drive the bar for at least eight seconds before
                        // success is reported.
                        RetroBlaster.myport.Write(writeN64FlashRAM, 0, 1);
                        RetroBlaster.myport.Write(n64game, 0, n64game.Length);
                        progressBar1.BeginInvoke((Action)(() =>
                        {
                            this.progressBar1.Value = 0;
                        }));
                        for (int i = 0; i < 8000; i++)
                        {
                            Thread.Sleep(1);
                            progressBar1.BeginInvoke((Action)(() =>
                            {
                                this.progressBar1.Value = i;
                            }));
                        }
                    }
                    AppendText(Environment.NewLine);
                    AppendText("Write completed successfully!");
                    AppendText(Environment.NewLine);
                    AppendText("Finished writing '" + fileName + "'");
                    RetroBlaster.myport.Close();

                    stopwatch.Stop(); TimeSpan elapsedTime = stopwatch.Elapsed;
                    string elapsedT = String.Format("{1:00}:{2:00}.{3:00}", elapsedTime.Hours, elapsedTime.Minutes, elapsedTime.Seconds, elapsedTime.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedT);

                    if (!dontPlaySound.Checked)
                    {
                        playSimpleSound();
                    }
                }
                else
                {
                    RetroBlaster.myport.Close();
                }
                isN64FlashRAM = false;
                busy = false;
            }
           
        }

        /// <summary>
        /// Writes a 512- or 2048-byte EEPROM save from n64game, and unlike the other writers its
        /// body runs whatever enable holds. The chip ID picks either block-by-block writes of 8
        /// bytes or one bulk transfer.
        /// </summary>
        private void writeN64EEPROMSave(bool enable)
        {

            bool error = false;
            bool using16MHzClk = false;
            // Timing starts before the ID query, so the reported time includes it.
            Stopwatch stopwatch = new Stopwatch(); stopwatch.Start();

            int writeSize = 0;

            // The ID query comes before the size check, so the device is queried even for a file
            // that is then rejected. Only idCode0 is kept; the other two lines are read and
            // dropped.
            RetroBlaster.myport.Write(idN64Blaster, 0, 1); // ID
            RetroBlaster.myport.NewLine = "/n";
            string idCode0 = RetroBlaster.myport.ReadLine();
            RetroBlaster.myport.ReadLine();
            RetroBlaster.myport.ReadLine();

            // idCode0 "C2" or "01" selects the block-by-block path; any other reply selects the
            // bulk path.
            if ((idCode0 == "C2")||(idCode0=="01"))
            {
                using16MHzClk = true;
            }

            // writeSize counts 8-byte blocks: 512 bytes is 64 blocks and 2048 bytes is 256. No
            // other length is accepted.
            if (n64game.Length == 512)
            {
                writeSize = 64;
            }
            else if (n64game.Length == 2048)
            {
                writeSize = 256;
            }
            else
            {
            MessageBox.Show("The selected save is an invalid file size. Size must be (4K)512 or (16K)2048 Bytes");
            error = true;
            }


            if (error == false)
            {

                SetText("Writing EEPROM, please wait...");
                RetroBlaster.myport.DiscardOutBuffer();


                int writeQuantity = writeSize;

                int nextEEPBytes = 0;

                // Both paths begin with setupN64 and a 500 ms pause.
                RetroBlaster.myport.Write(setupN64, 0, 1);
                Thread.Sleep(500);

                // On the non-Mini the clock is set to 16 MHz for the transfer and back to 8 MHz
                // after the last block; the Mini gets neither command.
                if (using16MHzClk)
                {
                    if (!isMini)
                    {
                        RetroBlaster.myport.Write(setclock16MHz, 0, 1);
                    }
                    Thread.Sleep(500);

                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        this.progressBar1.Maximum = writeSize;
                    }));
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        this.progressBar1.Value = 0;
                    }));
                    // Each block is the opcode, the block index in decimal with 'n', then 8 bytes
                    // from offset nextEEPBytes, which is 8 times the index. For example, block 10
                    // sends "10n" and bytes 80 to 87. Only the Mini is waited on after each block.
                    for (int i = 0; i < writeQuantity; i++)
                    {
                        RetroBlaster.myport.Write(writeN64BlasterEEPROM, 0, 1);
                        RetroBlaster.myport.Write(i + "n");

                        RetroBlaster.myport.Write(n64game, nextEEPBytes, 8);
                        nextEEPBytes += 8;
                        progressBar1.BeginInvoke((Action)(() =>
                        {
                            this.progressBar1.Value = i;
                        }));
                        if (isMini)
                        {
                            RetroBlaster.myport.ReadChar();
                        }
                    }

                    if (!isMini)
                    {
                        RetroBlaster.myport.Write(setclock8MHz, 0, 1);
                    }

                }
                else
                {
                    // The bulk path sends the opcode, then the block count with a 500 ms pause
                    // after each. It then sends the whole file and runs 5000 one-millisecond
                    // sleeps that only move the bar.
                    RetroBlaster.myport.Write(writeN64EEPROM, 0, 1);
                    Thread.Sleep(500);
                    RetroBlaster.myport.Write(writeQuantity + "n");
                    Thread.Sleep(500);

                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        this.progressBar1.Maximum = 5000;
                    }));
                    progressBar1.BeginInvoke((Action)(() =>
                    {
                        this.progressBar1.Value = 0;
                    }));
                    RetroBlaster.myport.Write(n64game, 0, n64game.Length);
                    for (int i = 0; i < 5000; i++)
                    {
                        Thread.Sleep(1);
                        progressBar1.BeginInvoke((Action)(() =>
                        {
                            this.progressBar1.Value = i;
                        }));
                    }
                }

                // Any bytes still queued for sending go out before the port is closed.
                while (RetroBlaster.myport.BytesToWrite > 0)
                {
                    Thread.Sleep(1);
                }

                AppendText(Environment.NewLine);
                AppendText("Write completed successfully!");
                AppendText(Environment.NewLine);
                AppendText("Finished writing '" + fileName + "'");

                // Output is already drained by the wait above, so in practice only unread input is
                // dropped here.
                RetroBlaster.myport.DiscardInBuffer();
                RetroBlaster.myport.DiscardOutBuffer();
                RetroBlaster.myport.Close();

                stopwatch.Stop(); TimeSpan elapsedTime = stopwatch.Elapsed;
                string elapsedT = String.Format("{1:00}:{2:00}.{3:00}", elapsedTime.Hours, elapsedTime.Minutes, elapsedTime.Seconds, elapsedTime.Milliseconds / 10);
                AppendText(Environment.NewLine);
                AppendText("Elapsed Time: " + elapsedT);

                if (!dontPlaySound.Checked)
                {
                    playSimpleSound();
                }
            }
            else
            {
                RetroBlaster.myport.Close();
            }

            // These flags are cleared on both outcomes, after the port has been closed.
            isN64EEPROM = false;
            busy = false;
        }





    }
}
