/*
 * Writes the iNES image held in nesgame to a flash cart through the serial port myport. It reads
 * the mapper number and the PRG and CHR sizes from the 16-byte header, then probes the board with
 * a read request to set isGowin. Next it checks the mapper against the list that board accepts,
 * picks a newConfig byte, sends updateMapper and an ID command, and goes on only if the reply is
 * one of seven known IDs. It then erases, fills fixed-size buffers with repeated copies of PRG and
 * CHR, and streams them in chunkSize pieces, using commands and an order that depend on the
 * mapper. Detected failures set endthis instead of returning, so the port cleanup at the bottom
 * runs on every path and clears busy and isNES.
 */
using System;
using System.Windows.Forms;

namespace RetroBlaster2._0._1
{
    public partial class RetroBlaster : Form
    {
        /// <summary>
        /// Runs the whole sequence in one call on the thread that calls it. It expects myport to be
        /// open, nesgame to hold a full iNES file (16-byte header, then PRG, then CHR), and
        /// fileName to be set for the closing message.
        /// </summary>
        private void write_NES_MMC_LITE(bool enable)
        {
            // Each later stage is wrapped in if (!endthis). Setting it skips every remaining
            // stage, but control still reaches the shared cleanup at the end of the method.
            bool endthis = false; //for return in the middle
            bool isGowin = false;
            // Fallback DIP value. It is used only for mapper 105, when the user's entry is missing
            // or rejected.
            byte dipSetting = 0x17;
            int chunkSize;
            // isMini boards take 2048-byte pieces and answer each one with a single character,
            // which the write loops read. Other boards take 512-byte pieces and send no reply. A
            // 524288-byte buffer is therefore 256 pieces on isMini and 1024 otherwise. Every
            // buffer below is a multiple of 2048, so both sizes divide it evenly.
            chunkSize = isMini ? 2048 : 512;

            SetText("Initializing...");
            // Drops stale bytes in both directions, so the first reply read below belongs to this
            // session.
            myport.DiscardInBuffer();
            myport.DiscardOutBuffer();

            if (isMini)
            {
                // isMini hardware receives enableUART1 before any other command byte.
                myport.Write(enableUART1, 0, 1);
            }

            // Every ReadByte and ReadChar below waits up to 30 seconds. When a wait expires it
            // raises TimeoutException, which each stage catches for itself.
            myport.ReadTimeout = 30000;
            byte byte6 = nesgame[6];
            byte byte7 = nesgame[7];
            byte[] headerNSF = { 0x53, 0x54, 0x41, 0x52 };
            // Builds the iNES mapper number: the high nibble of byte 7 supplies the upper four
            // bits, and the high nibble of byte 6, shifted down, supplies the lower four. For
            // example, byte6 = 0x40 and byte7 = 0x00 give 4; byte6 = 0x90 and byte7 = 0x60 give
            // 0x69, which is 105.
            int originalMapper = (((int)(byte7 & 0xF0)) | (((int)(byte6 & 0xF0)) >> 4));
            byte newConfig = 0;
            int prgsize;
            int chrsize;
            // Byte 4 counts 16 KB PRG units and byte 5 counts 8 KB CHR units. nesgame[4] = 8 gives
            // a prgsize of 131072. nesgame[5] = 0 gives a chrsize of 0, and every later branch
            // treats that as a PRG-only game.
            prgsize = nesgame[4] * 0x4000;
            chrsize = nesgame[5] * 0x2000;

            // Sends setupNES, then waits one second before the first nesCommand is issued.
            myport.Write(setupNES, 0, 1);
            System.Threading.Thread.Sleep(1000);
            nesCommand(0x50C5, 0);

            // Board probe: a readBankNES request with the decimal arguments 0 and 512, each ending
            // in 'n'. Only the first byte of the reply is examined.
            SendUSBCommand(readBankNES);

            myport.Write("0n");
            myport.Write("512n");
            int boardIdByte = 0;
            try
            {
                // If nothing arrives within ReadTimeout, boardIdByte stays 0 and the board is
                // handled as the non-isGowin kind.
                boardIdByte = myport.ReadByte();
            }
            catch (System.TimeoutException)
            {
                // No answer within the read timeout leaves 0: no Gowin board.
            }
            // Drains the rest of the probe's reply, so those bytes are not later taken as the
            // answer to the ID or erase commands.
            while (myport.BytesToRead > 0)
            {
                myport.ReadExisting();
            }//clear the junk in the buffer
            // The "k" is sent after the drain, so any reply it produces is not removed by the loop
            // above.
            myport.Write("k"); //reset the buffer at the end
            // Reply byte 0x55 selects the isGowin branches used throughout the method. That board
            // also receives four nesCommand calls here, before any mapper check.
            if (boardIdByte == 0x55)
            {
                isGowin = true;
                nesCommand(0x50C6, 0);
                nesCommand(0x50C1, 0);
                nesCommand(0x50C3, 0);
                nesCommand(0x50C4, 0);
            }

            // Mapper whitelist. The isGowin board accepts the same six mappers as the other board,
            // plus 21 to 26, 69, 75 and 105. Any other number prints the mapper and sets endthis,
            // which skips everything up to the cleanup.
            if (isGowin)
            {
                switch (originalMapper) //original mapper number, not UNIF mapper
                {
                    // The accepted numbers in both groups simply break, leaving endthis false. The
                    // two groups differ only in how they are listed.
                    case 1:
                    case 4:
                    case 6:
                    case 9:
                    case 10:
                    case 21:
                    case 22:
                    case 23:
                    case 24:
                    case 25:
                    case 26:
                    case 31:
                        {
                            break;
                        }
                    case 69:
                    case 75:
                    case 105:
                        {
                            break;
                        }
                    default:
                        {
                            SetText("This mapper (mapper " + originalMapper + ") isn't supported on this NES Blaster.");
                            endthis = true;
                            break;
                        }
                }
            }
            else
            {
                switch (originalMapper) //original mapper number, not UNIF mapper
                {
                    case 1:
                    case 4:
                    case 6:
                    case 9:
                    case 10:
                    case 31:
                        {
                            break;
                        }
                    default:
                        {
                            SetText("This mapper (mapper " + originalMapper + ") isn't supported on this NES Blaster.");
                            endthis = true;
                            break;
                        }
                }
            }

            // Only mapper 105 asks for input. A VisualBasic InputBox collects a four-character
            // binary DIP value, pre-filled with "0100", which later becomes newConfig.
            if (!endthis && originalMapper == 105)
            {
                bool dipInputValid = true;
                string input = Microsoft.VisualBasic.Interaction.InputBox(
                "Enter 4-bit DIP switch value (e.g. 0000 is shortest timer, 1111 is longest. 0100 is NWC default):",
                "Set DIP Switches",
                "0100");
                if (string.IsNullOrWhiteSpace(input))
                {
                    MessageBox.Show("No value entered. Using NWC default setting of 0100.");
                    dipInputValid = false;
                }
                input = input.Trim();
                // After trimming, the entry must be exactly four characters, each 0 or 1. "0100"
                // passes; "012", "10101" and an empty string fail and show the message.
                if (input.Length != 4 || !System.Text.RegularExpressions.Regex.IsMatch(input, "^[01]+$"))
                {
                    MessageBox.Show("Invalid entry. Using NWC default setting of 0100.");
                    dipInputValid = false;
                }

                if (dipInputValid)
                {
                    // Parses the text as base 2: "0100" gives 4 and "1111" gives 15, so any
                    // accepted entry lies in the range 0 to 15.
                    dipSetting = Convert.ToByte(Convert.ToInt32(input, 2));
                }

                else
                {
                    // A rejected or empty entry leaves dipSetting at 0x17.
                    dipSetting = 0x17;
                }
            }

            if (!endthis)
            {

                // Chooses newConfig by mapper. Mapper 1, and mapper 4 unless the check below
                // matches, take it from checkNESHeaders. The others use fixed values, some of them
                // picked by one header byte. Mapper 6 matches no branch here and keeps its
                // starting value of 0.
                if (originalMapper == 1)
                {
                    newConfig = checkNESHeaders(originalMapper);
                }
                else
                {
                    if (originalMapper == 4)
                    {
                        // Only mapper-4 files longer than 262144 bytes are checked. They are
                        // compared with the four headerNSF bytes at offsets 253978 to 253981. A
                        // match gives 96; no match, or a shorter file, falls back to
                        // checkNESHeaders.
                        if (nesgame.Length > 262144)
                        {
                            if (nesgame[253978] == headerNSF[0] && nesgame[253979] == headerNSF[1] && nesgame[253980] == headerNSF[2] && nesgame[253981] == headerNSF[3])
                            { //NSF header found
                                newConfig = 96;
                            }
                            else
                            {
                                newConfig = checkNESHeaders(originalMapper);
                            }
                        }
                        else
                        {
                            newConfig = checkNESHeaders(originalMapper);
                        }

                    }
                    else if (originalMapper == 9 || originalMapper == 10)
                    {
                        // Mappers 9 and 10 both start with 144. The isGowin write path later
                        // re-sends 144 or 145 according to the mapper.
                        newConfig = 144;
                    }
                    else if (originalMapper == 31)
                    {
                        newConfig = 240;
                    }
                    else
                    {
                        if (originalMapper == 69)
                        {
                            // Mapper 69 compares the whole of header byte 6, not just a nibble:
                            // exactly 80 gives 66, and any other value gives 65.
                            if (nesgame[6] == 80)
                            {
                                newConfig = 66;
                            }
                            else
                            {
                                newConfig = 65;
                            }
                        }

                        else if (originalMapper == 105)
                        { //NWC games submapper setting is determined by headers + dip switch.
                            // Mapper 105 passes the DIP value straight through, so newConfig here
                            // is 0 to 15, or 0x17 after a rejected entry.
                            newConfig = dipSetting;

                        }

                        else if (originalMapper == 24)
                        { //Boku Dracula Kun (UNROM)
                            newConfig = 64;
                        }
                        else if (originalMapper == 26)
                        { //Boku Dracula Kun (NES-DE1D from Konami)
                            newConfig = 65;
                        }
                        else if (originalMapper == 75)
                        {
                            newConfig = 16;
                        }
                        else if (originalMapper == 21)
                        {
                            // Mapper 21 also compares the whole of byte 6: exactly 82 gives 33,
                            // and anything else gives 32.
                            if (nesgame[6] == 82)
                            {
                                newConfig = 33;
                            }
                            else
                            {
                                newConfig = 32;
                            }
                        }
                        else if (originalMapper == 22)
                        {
                            newConfig = 34;
                        }
                        else if (originalMapper == 23)
                        {
                            // Mapper 23 tests byte 8 instead of byte 6: any value other than 48
                            // gives 36, and 48 gives 35.
                            if (nesgame[8] != 48)
                            {
                                newConfig = 36;
                            } //Fukuyusha
                            else
                            {
                                newConfig = 35;
                            } //Crisis Force
                        }
                        else if (originalMapper == 25)
                        {
                            // Mapper 25: byte 6 equal to 146 gives 37, and any other value gives
                            // 38.
                            if (nesgame[6] == 146)
                            {
                                newConfig = 37;
                            } //Battle Fleet
                            else
                            {
                                newConfig = 38;
                            } //Ganbare Goemon Gaiden, Jajamaru Gekimaden
                        }

                    }
                }
                // The stopwatch starts here, so the reported time covers the following pause, the
                // mapper setup, the ID check, the erase and the write, but not the probe.
                System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
                stopwatch.Start();
                System.Threading.Thread.Sleep(1000);
                myport.DiscardOutBuffer();

                // Every branch follows the same pattern. It sends updateMapper with newConfig and
                // register 0x05, waits 10 ms, clears both buffers, then sends a one-byte ID
                // command whose reply is read after the pause below. MMC1 and MMC3 first send
                // their own setup byte.
                if (isGowin)
                {
                    updateMapper(newConfig, 0x05);
                    System.Threading.Thread.Sleep(10);
                    myport.DiscardOutBuffer();
                    myport.DiscardInBuffer();
                    myport.Write(idGowinBlaster, 0, 1);
                }
                else if (originalMapper == 1)
                {
                    myport.Write(setup_MMC1, 0, 1);
                    updateMapper(newConfig, 0x05);
                    System.Threading.Thread.Sleep(10);
                    myport.DiscardOutBuffer();
                    myport.DiscardInBuffer();
                    myport.Write(idPRG_MMC1, 0, 1);
                }
                else if (originalMapper == 4)
                {
                    myport.Write(setup_MMC3, 0, 1);
                    updateMapper(newConfig, 0x05);
                    System.Threading.Thread.Sleep(10);
                    myport.DiscardOutBuffer();
                    myport.DiscardInBuffer();
                    myport.Write(idPRG_MMC3, 0, 1);

                }
                else if (originalMapper == 9 || originalMapper == 10)
                { //defaults
                    // Mappers 9 and 10 on the non-isGowin board get updateMapper, then five bank
                    // writes, then the idPRG_NROM command.
                    updateMapper(newConfig, 0x05);

                    System.Threading.Thread.Sleep(10);
                    myport.DiscardOutBuffer();
                    myport.DiscardInBuffer();
                    myport.Write(writeBankNES, 0, 1);
                    // Each writeBankNES is followed by two decimal arguments ending in 'n'. The
                    // first arguments 40960, 45056, 49152, 53248 and 57344 are 0xA000 to 0xE000 in
                    // steps of 0x1000, paired with 0, 2, 2, 5 and 5, with a 10 ms pause after each
                    // pair.
                    myport.Write("40960n");
                    myport.Write("0n");
                    System.Threading.Thread.Sleep(10);
                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("45056n");
                    myport.Write("2n");
                    System.Threading.Thread.Sleep(10);
                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("49152n");
                    myport.Write("2n");
                    System.Threading.Thread.Sleep(10);
                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("53248n");
                    myport.Write("5n");
                    System.Threading.Thread.Sleep(10);
                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("57344n");
                    myport.Write("5n");
                    System.Threading.Thread.Sleep(10);
                    myport.Write(idPRG_NROM, 0, 1); //this will get the write command again and return the same bytes.
                }
                else
                {
                    updateMapper(newConfig, 0x05);
                    System.Threading.Thread.Sleep(10);
                    myport.DiscardOutBuffer();
                    myport.DiscardInBuffer();
                    myport.Write(idPRG_NROM, 0, 1); //this will get the write command again and return the same bytes.
                }


                // Gives the board one second to answer the ID command before the read below.
                System.Threading.Thread.Sleep(1000);
                int flashId = 0;
                try
                {
                    // A timeout leaves flashId at 0, and the check below rejects it.
                    flashId = myport.ReadByte(); //also NWC flasher returns 0xB5 during ID mod
                }
                catch (System.TimeoutException)
                {
                    // No answer within the read timeout leaves 0, which no Blaster answers.
                }

                // The "X" format gives uppercase hex with no padding. 0x5B becomes "5B" and 0
                // becomes "0", so the string comparison below only works for IDs written this way.
                string flashIdHex = flashId.ToString("X");

                // Seven replies are accepted. Any other value stops the method before erase and
                // prints the hex value it received.
                if (flashIdHex != "B6" && flashIdHex != "B5" && flashIdHex != "B7" && flashIdHex != "D7" && flashIdHex != "20" && flashIdHex != "A4" && flashIdHex != "5B")
                { //0xB6 is NWC 32KB Flasher ID. Discrete 0xB5 is 8KB flasher. MMC1 RetroBlaster is 0xD7.
                    SetText("NES Blaster not recognized. Make sure you selected a game that uses the same mapper as your NES MMC Blaster does!");
                    AppendText(Environment.NewLine);
                    AppendText("Flash ID: " + flashIdHex);
                    endthis = true;
                }

                if (!endthis)
                {

                    // Erase stage. Each path sends one command, or two on some paths, then reads a
                    // single character: 1 means success, and any other value prints Failed! and
                    // sets endthis. A TimeoutException from any read in this block goes to the
                    // catch below.
                    SetText("Erasing Blaster...");
                    try
                    {
                        if (isGowin)
                        {
                            // isGowin, PRG-only: eraseGowinBlaster alone. With CHR,
                            // erasemmclitev2chr goes first and its reply is read and discarded, so
                            // only the reply to eraseGowinBlaster decides OK or Failed.
                            if (nesgame[5] == 0)
                            {
                                myport.Write(eraseGowinBlaster, 0, 1);
                                if (myport.ReadChar() == 1)
                                {
                                    AppendText("OK!");
                                }
                                else
                                {
                                    AppendText("Failed!");
                                    endthis = true;
                                }
                            }
                            else
                            {
                                myport.Write(erasemmclitev2chr, 0, 1);
                                myport.ReadChar();

                                myport.Write(eraseGowinBlaster, 0, 1);
                                if (myport.ReadChar() == 1)
                                {
                                    AppendText("OK!");
                                }
                                else
                                {
                                    AppendText("Failed!");
                                    endthis = true;
                                }
                            }
                        }

                        else if (nesgame[5] == 0)
                        {
                            //only PRG to erase

                            switch (originalMapper)
                            {
                                // PRG-only erase commands: mapper 1 uses erasePRG_MMC1, mappers 4
                                // and 6 use erasePRG_MMC3, and mappers 9, 10 and 31 use
                                // erasePRG_AxROM. The whitelist leaves no other mapper on this
                                // path.
                                case 1:
                                    {
                                        myport.Write(erasePRG_MMC1, 0, 1);
                                        break;
                                    }
                                case 4:
                                    {
                                        myport.Write(erasePRG_MMC3, 0, 1);
                                        break;
                                    }
                                case 6:
                                    {
                                        myport.Write(erasePRG_MMC3, 0, 1);
                                        break;
                                    }
                                case 9:
                                case 10:
                                case 31:
                                    {
                                        myport.Write(erasePRG_AxROM, 0, 1);
                                        break;
                                    }
                            }

                            if (myport.ReadChar() == 1)
                            {
                                AppendText("OK!");
                            }
                            else
                            {
                                AppendText("Failed!");
                                endthis = true;
                            }
                        }
                        else
                        {

                            switch (originalMapper)
                            {
                                // PRG plus CHR erase. For mappers 9 and 10 two commands go out
                                // back to back, and the single reply read after the switch decides
                                // the result.
                                case 1:
                                    {
                                        myport.Write(erasePRGCHR_MMC1, 0, 1);
                                        break;
                                    }
                                case 4:
                                case 6:
                                    {
                                        myport.Write(erasePRGCHR_MMC3, 0, 1);
                                        break;
                                    }
                                case 9:
                                case 10:
                                    {
                                        myport.Write(eraseChrMMC4, 0, 1);
                                        myport.Write(erasePRG_AxROM, 0, 1);
                                        break;
                                    }
                                case 31:
                                    {
                                        // On isMini, mapper 31 first receives byte 0x4B with
                                        // argument "0n", and the reply to that is read before
                                        // erasePRGCHR_NROM is sent.
                                        if (isMini)
                                        {
                                            SerialWriteByte(0x4B);
                                            myport.Write("0n");
                                            myport.ReadChar();
                                        }
                                        myport.Write(erasePRGCHR_NROM, 0, 1);
                                        break;
                                    }
                            }

                            if (myport.ReadChar() == 1)
                            {
                                AppendText("OK!");
                            }
                            else
                            {
                                AppendText("Failed!");
                                endthis = true;
                            }
                        }
                    }
                    catch (System.TimeoutException)
                    {
                        // Reached when any erase read exceeds the 30-second timeout. endthis skips
                        // the write, but the cleanup still closes the port.
                        SetText("Erase timed out!");
                        AppendText(Environment.NewLine);
                        AppendText("Possibly a mapper mismatch - make sure the game you're writing is correct for your MMC Blaster.");
                        AppendText(Environment.NewLine);
                        AppendText("Contact TalreLia support if error persists.");
                        AppendText(Environment.NewLine);
                        AppendText(Environment.NewLine);
                        AppendText("Please reboot your RetroBlaster (unplug USB, plug back in again).");
                        endthis = true;
                    }
                    if (!endthis)
                    {
                        // Clears the buffers so a leftover erase reply is not taken as the first
                        // per-piece handshake in the isMini write loops.
                        myport.DiscardOutBuffer();
                        myport.DiscardInBuffer();
                        AppendText(Environment.NewLine);
                        AppendText("Writing Blaster (config set to mapper " + originalMapper + ")...");

                        try
                        {
                            // Write stage. PRG, and CHR when present, are copied into fixed-size
                            // buffers by repeating them as many whole times as fit, then sent in
                            // chunkSize pieces. progressBar1 is changed through BeginInvoke, which
                            // queues each update on the thread that owns the control.
                            if (isGowin)
                            { //NWC
                                if (nesgame[5] == 0)
                                { //Only PRG-ROM
                                    byte[] prgArray = new byte[524288];
                                    // Fills the buffer with repeated copies, skipping the 16-byte
                                    // header. The loop runs Length / prgsize times: with a prgsize
                                    // of 131072, the 524288-byte buffer gets four copies, at
                                    // offsets 0, 131072, 262144 and 393216.
                                    for (int i = 0; i < (prgArray.Length / prgsize); i++)
                                    {
                                        Array.ConstrainedCopy(nesgame, 16, prgArray, (i * prgsize), prgsize);
                                    }

                                    myport.Write(writeGowinBlaster, 0, 1);
                                    // The count argument is the buffer size divided by 0x8000:
                                    // 524288 / 32768 = 16, which is sent as "16n".
                                    myport.Write(((prgArray.Length / 0x8000).ToString() + "n"));
                                    progressBar1.BeginInvoke(new System.Action(() =>
                                    {
                                        progressBar1.Maximum = (prgArray.Length);
                                    }));
                                    // Sends the buffer in order. On isMini each piece waits for
                                    // one reply character before the next piece goes out.
                                    for (int loc = 0; loc < prgArray.Length; loc += chunkSize)
                                    {
                                        myport.Write(prgArray, loc, chunkSize);
                                        progressBar1.BeginInvoke(new System.Action(() =>
                                        {
                                            progressBar1.Value = loc;
                                        }));

                                        if (isMini)
                                        {
                                            myport.ReadChar();
                                        }
                                    }
                                }
                                else
                                {
                                    byte[] prgArray = new byte[524288];
                                    for (int i = 0; i < (prgArray.Length / prgsize); i++)
                                    {
                                        Array.ConstrainedCopy(nesgame, 16, prgArray, (i * prgsize), prgsize);
                                    }

                                    byte[] chrArray = new byte[524288];
                                    for (int i = 0; i < (chrArray.Length / chrsize); i++)
                                    {
                                        // CHR copies start at offset 16 + prgsize, directly after
                                        // the PRG data in the file.
                                        Array.ConstrainedCopy(nesgame, 16 + prgsize, chrArray, (i * chrsize), chrsize);
                                    }
                                    progressBar1.BeginInvoke(new System.Action(() =>
                                    {
                                        progressBar1.Maximum = (prgArray.Length + chrArray.Length);
                                    }));

                                    //CHR ROM write
                                    myport.Write(writemmclitev2chr, 0, 1);
                                    // On this path CHR is sent first. Its count is the buffer size
                                    // over 0x2000: 524288 / 8192 = 64, sent as "64n".
                                    myport.Write((chrArray.Length / 0x2000).ToString() + "n");

                                    for (int loc = 0; loc < chrArray.Length; loc += chunkSize)
                                    {
                                        myport.Write(chrArray, loc, chunkSize);
                                        progressBar1.BeginInvoke(new System.Action(() =>
                                        {
                                            progressBar1.Value = loc;
                                        }));
                                        if (isMini)
                                        {
                                            myport.ReadChar();
                                        }
                                    }

                                    // Only the output buffer is cleared between the CHR and PRG
                                    // transfers.
                                    myport.DiscardOutBuffer();

                                    //PRG ROM write
                                    myport.Write(writeGowinBlaster, 0, 1);
                                    myport.Write(((prgArray.Length / 0x8000).ToString() + "n"));

                                    // PRG follows CHR, so the progress value adds chrArray.Length
                                    // and keeps rising toward the total set as Maximum.
                                    for (int loc = 0; loc < prgArray.Length; loc += chunkSize)
                                    {
                                        myport.Write(prgArray, loc, chunkSize);
                                        progressBar1.BeginInvoke(new System.Action(() =>
                                        {
                                            progressBar1.Value = loc + (chrArray.Length);
                                        }));
                                        if (isMini)
                                        {
                                            myport.ReadChar();
                                        }
                                    }
                                }

                                // After writing, isGowin mappers 9 and 10 get a second
                                // updateMapper: 144 for mapper 9 and 145 for mapper 10. Before the
                                // write, both were sent 144.
                                if (originalMapper == 9 || originalMapper == 10)
                                {
                                    if (originalMapper == 9)
                                    {
                                        newConfig = 144;
                                    }
                                    else
                                    {
                                        newConfig = 145;
                                    }

                                    updateMapper(newConfig, 0x05);
                                }

                                else if (originalMapper == 31)
                                { //NROM-128 based
                                    // Mapper 31 on isGowin ends with an updateMapper from 160 to
                                    // 163. PRG-only gives 162 or 163, and PRG with CHR gives 160
                                    // or 161; in each pair, the lower value is used only when byte
                                    // 6 is exactly 0xF0.
                                    if (nesgame[5] == 0)
                                    { //PRG only
                                        if (nesgame[6] == 0xF0)
                                        { //Ignore WRAM as default setting for NWC goes to NROM-256. WRAM is unecessary it seems for Gowin flashers.
                                            newConfig = 162;
                                        }
                                        else
                                        {
                                            newConfig = 163;
                                        }
                                    }
                                    else
                                    { //PRG and CHR
                                        if (nesgame[6] == 0xF0)
                                        {
                                            newConfig = 160;
                                        }
                                        else
                                        {
                                            newConfig = 161;
                                        }

                                    }
                                    updateMapper(newConfig, 0x05);
                                }
                            }
                            else if (nesgame[5] == 0)
                            {
                                //only PRG
                                if (originalMapper == 1)
                                {
                                    byte[] prgArray = new byte[524288];
                                    for (int i = 0; i < (prgArray.Length / prgsize); i++)
                                    {
                                        Array.ConstrainedCopy(nesgame, 16, prgArray, (i * prgsize), prgsize);
                                    }

                                    // Mapper 1, PRG-only. Over 256 KB it uses writeMMC1_SXROM_PRG
                                    // with "32n" and the full 524288-byte buffer. Otherwise it
                                    // uses writePRG_MMC1 with "8n" and sends only the first 262144
                                    // bytes of the buffer: 512 pieces of 512 bytes, or 128 pieces
                                    // of 2048.
                                    if (prgsize > 262144)
                                    {
                                        myport.Write(writeMMC1_SXROM_PRG, 0, 1);
                                        myport.Write("32n");
                                        progressBar1.BeginInvoke(new System.Action(() =>
                                        {
                                            progressBar1.Maximum = (prgArray.Length);
                                        }));
                                        for (int loc = 0; loc < prgArray.Length; loc += chunkSize)
                                        {
                                            myport.Write(prgArray, loc, chunkSize);
                                            progressBar1.BeginInvoke(new System.Action(() =>
                                            {
                                                progressBar1.Value = loc;
                                            }));
                                            if (isMini)
                                            {
                                                myport.ReadChar();
                                            }
                                        }
                                    }
                                    else
                                    {

                                        myport.Write(writePRG_MMC1, 0, 1);
                                        myport.Write("8n");
                                        progressBar1.BeginInvoke(new System.Action(() =>
                                        {
                                            progressBar1.Maximum = (262144);
                                        }));
                                        for (int loc = 0; loc < (262144); loc += chunkSize)
                                        {
                                            myport.Write(prgArray, loc, chunkSize);
                                            progressBar1.BeginInvoke(new System.Action(() =>
                                            {
                                                progressBar1.Value = loc;
                                            }));
                                            if (isMini)
                                            {
                                                myport.ReadChar();
                                            }
                                        }
                                    }
                                }
                                else if (originalMapper == 4 || originalMapper == 6)
                                {
                                    byte[] prgArray = new byte[524288];
                                    for (int i = 0; i < (prgArray.Length / prgsize); i++)
                                    {
                                        Array.ConstrainedCopy(nesgame, 16, prgArray, (i * prgsize), prgsize);
                                    }

                                    // Mappers 4 and 6, PRG-only: writePRG_MMC3 with "64n" sends
                                    // the full 524288-byte mirrored buffer.
                                    myport.Write(writePRG_MMC3, 0, 1);
                                    myport.Write("64n");
                                    progressBar1.BeginInvoke(new System.Action(() =>
                                    {
                                        progressBar1.Maximum = (prgArray.Length);
                                    }));
                                    for (int loc = 0; loc < prgArray.Length; loc += chunkSize)
                                    {
                                        myport.Write(prgArray, loc, chunkSize);
                                        progressBar1.BeginInvoke(new System.Action(() =>
                                        {
                                            progressBar1.Value = loc;
                                        }));
                                        if (isMini)
                                        {
                                            myport.ReadChar();
                                        }
                                    }

                                }
                                else if (originalMapper == 9 || originalMapper == 10)
                                { //PRG only

                                    // Mappers 9 and 10 with nesgame[5] = 0 are rejected here,
                                    // after the erase stage has already run.
                                    endthis = true;
                                    SetText("MMC2 and MMC4 games use CHR-ROM, but the header on the game you selected says no CHR-ROM. Aborting.");
                                }
                                else if (originalMapper == 31)
                                {
                                    byte[] prgArray = new byte[524288];
                                    for (int i = 0; i < (prgArray.Length / prgsize); i++)
                                    {
                                        Array.ConstrainedCopy(nesgame, 16, prgArray, (i * prgsize), prgsize);
                                    }

                                    // Mapper 31, PRG-only: writeMMCBlasterLite_PRG with "16n"
                                    // sends the full buffer. The buffers are then cleared, and
                                    // updateMapper is sent with 162, or 163 when byte 6 is not
                                    // 0xF0.
                                    myport.Write(writeMMCBlasterLite_PRG, 0, 1);
                                    myport.Write("16n");
                                    progressBar1.BeginInvoke(new System.Action(() =>
                                    {
                                        progressBar1.Maximum = (prgArray.Length);
                                    }));
                                    for (int loc = 0; loc < prgArray.Length; loc += chunkSize)
                                    {
                                        myport.Write(prgArray, loc, chunkSize);
                                        progressBar1.BeginInvoke(new System.Action(() =>
                                        {
                                            progressBar1.Value = loc;
                                        }));
                                        if (isMini)
                                        {
                                            myport.ReadChar();
                                        }
                                    }
                                    myport.DiscardOutBuffer();
                                    myport.DiscardInBuffer();

                                    if (nesgame[6] == 0xF0)
                                    {
                                        newConfig = 162;
                                    }
                                    else
                                    {
                                        newConfig = 163;
                                    }
                                    updateMapper(newConfig, 0x05);
                                }
                                else
                                {
                                    endthis = true;
                                    SetText("This mapper isn't supported.");
                                }
                            }
                            else
                            {
                                //PRG + CHR
                                if (originalMapper == 1)
                                {

                                    // Mapper 1 with CHR accepts at most 256 KB of PRG; anything
                                    // larger stops with a message. When it fits, the CHR buffer is
                                    // 131072 bytes and the PRG buffer 262144, and CHR is sent
                                    // first with no count argument.
                                    if (prgsize > 262144)
                                    {
                                        endthis = true;
                                        SetText("PRG size too large, cannot have more than 256KB of PRG when using CHR-ROM. Might be header error. Contact TalreLia for support.");
                                    }
                                    else
                                    {
                                        byte[] prgArray = new byte[262144];
                                        for (int i = 0; i < (prgArray.Length / prgsize); i++)
                                        {
                                            Array.ConstrainedCopy(nesgame, 16, prgArray, (i * prgsize), prgsize);
                                        }

                                        byte[] chrArray = new byte[131072];
                                        for (int i = 0; i < (chrArray.Length / chrsize); i++)
                                        {
                                            Array.ConstrainedCopy(nesgame, 16 + prgsize, chrArray, (i * chrsize), chrsize);
                                        }

                                        progressBar1.BeginInvoke(new System.Action(() =>
                                        {
                                            progressBar1.Maximum = (prgArray.Length + chrArray.Length);
                                        }));

                                        myport.Write(writeCHR_MMC1, 0, 1);

                                        for (int loc = 0; loc < chrArray.Length; loc += chunkSize)
                                        {
                                            myport.Write(chrArray, loc, chunkSize);
                                            progressBar1.BeginInvoke(new System.Action(() =>
                                            {
                                                progressBar1.Value = loc;
                                            }));
                                            if (isMini)
                                            {
                                                myport.ReadChar();
                                            }
                                        }
                                        myport.DiscardOutBuffer();

                                        // PRG follows CHR with "8n". Its progress value is offset
                                        // by the 131072 CHR bytes already counted.
                                        myport.Write(writePRG_MMC1, 0, 1);
                                        myport.Write("8n");

                                        for (int loc = 0; loc < prgArray.Length; loc += chunkSize)
                                        {
                                            myport.Write(prgArray, loc, chunkSize);
                                            progressBar1.BeginInvoke(new System.Action(() =>
                                            {
                                                progressBar1.Value = loc + (chrArray.Length);
                                            }));
                                            if (isMini)
                                            {
                                                myport.ReadChar();
                                            }
                                        }
                                    }
                                    // These clears run after both the abort and the write, before
                                    // the shared success check.
                                    myport.DiscardOutBuffer();
                                    myport.DiscardInBuffer();
                                }


                                ///end mapper 1


                                else if (originalMapper == 4 || originalMapper == 6)
                                {
                                    // Mappers 4 and 6 with CHR use a 524288-byte PRG buffer and a
                                    // 262144-byte CHR buffer. writeCHR_MMC3 sends CHR with no
                                    // count, then writePRG_MMC3 sends PRG with "64n".
                                    byte[] prgArray = new byte[524288];
                                    for (int i = 0; i < (prgArray.Length / prgsize); i++)
                                    {
                                        Array.ConstrainedCopy(nesgame, 16, prgArray, (i * prgsize), prgsize);
                                    }

                                    byte[] chrArray = new byte[262144];
                                    for (int i = 0; i < (chrArray.Length / chrsize); i++)
                                    {
                                        Array.ConstrainedCopy(nesgame, 16 + prgsize, chrArray, (i * chrsize), chrsize);
                                    }

                                    progressBar1.BeginInvoke(new System.Action(() =>
                                    {
                                        progressBar1.Maximum = (prgArray.Length + chrArray.Length);
                                    }));

                                    myport.Write(writeCHR_MMC3, 0, 1);

                                    for (int loc = 0; loc < chrArray.Length; loc += chunkSize)
                                    {
                                        myport.Write(chrArray, loc, chunkSize);
                                        progressBar1.BeginInvoke(new System.Action(() =>
                                        {
                                            progressBar1.Value = loc;
                                        }));
                                        if (isMini)
                                        {
                                            myport.ReadChar();
                                        }
                                    }

                                    myport.Write(writePRG_MMC3, 0, 1);
                                    myport.Write("64n");

                                    for (int loc = 0; loc < prgArray.Length; loc += chunkSize)
                                    {
                                        myport.Write(prgArray, loc, chunkSize);
                                        progressBar1.BeginInvoke(new System.Action(() =>
                                        {
                                            progressBar1.Value = loc + (chrArray.Length);
                                        }));
                                        if (isMini)
                                        {
                                            myport.ReadChar();
                                        }
                                    }

                                    myport.DiscardOutBuffer();
                                    myport.DiscardInBuffer();

                                }
                                else if (originalMapper == 9 || originalMapper == 10)
                                {

                                    // Mappers 9 and 10 with CHR reverse the order. PRG goes first
                                    // from a 262144-byte buffer with "16n", the buffers are
                                    // cleared, and then CHR goes from a 131072-byte buffer with no
                                    // count.
                                    byte[] prgArray = new byte[262144];
                                    for (int i = 0; i < (prgArray.Length / prgsize); i++)
                                    {
                                        Array.ConstrainedCopy(nesgame, 16, prgArray, (i * prgsize), prgsize);
                                    }

                                    byte[] chrArray = new byte[131072];
                                    for (int i = 0; i < (chrArray.Length / chrsize); i++)
                                    {
                                        Array.ConstrainedCopy(nesgame, 16 + prgsize, chrArray, (i * chrsize), chrsize);
                                    }

                                    progressBar1.BeginInvoke(new System.Action(() =>
                                    {
                                        progressBar1.Maximum = (prgArray.Length + chrArray.Length);
                                    }));

                                    myport.Write(writePrgMMC4, 0, 1);
                                    myport.Write("16n");

                                    for (int loc = 0; loc < prgArray.Length; loc += chunkSize)
                                    {
                                        myport.Write(prgArray, loc, chunkSize);
                                        progressBar1.BeginInvoke(new System.Action(() =>
                                        {
                                            progressBar1.Value = loc;
                                        }));
                                        if (isMini)
                                        {
                                            myport.ReadChar();
                                        }
                                    }

                                    myport.DiscardOutBuffer();
                                    myport.DiscardInBuffer();

                                    myport.Write(writeChrMMC4, 0, 1);

                                    for (int loc = 0; loc < chrArray.Length; loc += chunkSize)
                                    {
                                        myport.Write(chrArray, loc, chunkSize);
                                        progressBar1.BeginInvoke(new System.Action(() =>
                                        {
                                            // Because CHR goes second here, its progress value is
                                            // offset by prgArray.Length rather than by
                                            // chrArray.Length.
                                            progressBar1.Value = loc + (prgArray.Length);
                                        }));
                                        if (isMini)
                                        {
                                            myport.ReadChar();
                                        }
                                    }
                                    myport.DiscardOutBuffer();
                                    myport.DiscardInBuffer();
                                    // After the write, newConfig is set again by mapper number,
                                    // 144 or 145, and sent to the board.
                                    if (originalMapper == 9)
                                    {
                                        newConfig = 144;
                                    }
                                    else
                                    {
                                        newConfig = 145;
                                    }

                                    updateMapper(newConfig, 0x05);

                                }
                                else if (originalMapper == 31)
                                {
                                    // Mapper 31 accepts at most 8 KB of CHR. For example,
                                    // nesgame[5] = 2 gives a chrsize of 16384, and the message
                                    // reports 16KB before stopping.
                                    if (chrsize > 0x2000)
                                    {
                                        endthis = true;
                                        SetText("Only 8KB of CHR-ROM can be used on this mapper. Your file asks for " + (chrsize / 0x400) + "KB.");
                                    }
                                    else
                                    {
                                        byte[] prgArray = new byte[524288];
                                        for (int i = 0; i < (prgArray.Length / prgsize); i++)
                                        {
                                            Array.ConstrainedCopy(nesgame, 16, prgArray, (i * prgsize), prgsize);
                                        }
                                        // With a chrsize of 8192, the one-piece 8192-byte buffer
                                        // gets exactly one copy.
                                        byte[] chrArray = new byte[8192];
                                        for (int i = 0; i < (chrArray.Length / chrsize); i++)
                                        {
                                            Array.ConstrainedCopy(nesgame, 16 + prgsize, chrArray, (i * chrsize), chrsize);
                                        }

                                        progressBar1.BeginInvoke(new System.Action(() =>
                                        {
                                            progressBar1.Maximum = (prgArray.Length + chrArray.Length);
                                        }));
                                        // PRG goes first with "16n". CHR follows through
                                        // writeMMCBlasterLite_CHR with "1n": 8192 bytes is four
                                        // pieces on isMini, or 16 pieces of 512 otherwise.
                                        myport.Write(writeMMCBlasterLite_PRG, 0, 1);
                                        myport.Write("16n");

                                        for (int loc = 0; loc < prgArray.Length; loc += chunkSize)
                                        {
                                            myport.Write(prgArray, loc, chunkSize);
                                            progressBar1.BeginInvoke(new System.Action(() =>
                                            {
                                                progressBar1.Value = loc;
                                            }));
                                            if (isMini)
                                            {
                                                myport.ReadChar();
                                            }
                                        }
                                        myport.Write(writeMMCBlasterLite_CHR, 0, 1);
                                        myport.Write("1n");
                                        for (int loc = 0; loc < chrArray.Length; loc += chunkSize)
                                        {
                                            myport.Write(chrArray, loc, chunkSize);
                                            progressBar1.BeginInvoke(new System.Action(() =>
                                            {
                                                progressBar1.Value = loc + (prgArray.Length);
                                            }));
                                            if (isMini)
                                            {
                                                myport.ReadChar();
                                            }
                                        }
                                        myport.DiscardOutBuffer();
                                        myport.DiscardInBuffer();
                                        //0xF0 is added to this 0A header if it's NROM-256 or can't be determined
                                        if (nesgame[6] == 0xF0)
                                        {
                                            // Same rule as the PRG-only case: a byte 6 of exactly
                                            // 0xF0 gives 160, and any other value gives 161.
                                            newConfig = 160;
                                        }
                                        else
                                        {
                                            newConfig = 161;
                                        }
                                        updateMapper(newConfig, 0x05);
                                    }
                                }
                                else
                                {
                                    endthis = true;
                                    SetText("This mapper isn't supported.");
                                }
                            }
                        }
                        catch (System.TimeoutException)
                        {
                            // Reached when a handshake read in any write loop exceeds the timeout.
                            // endthis suppresses the success report.
                            SetText("Write timed out!");
                            AppendText(Environment.NewLine);
                            AppendText("Reboot your RetroBlaster and try again. Contact TalreLia support if error persists.");
                            AppendText(Environment.NewLine);
                            AppendText(Environment.NewLine);
                            AppendText("To reboot your RetroBlaster, unplug USB then plug it back in again.");
                            endthis = true;
                        }


                        //actual end starting here                    


                        if (!endthis)
                        {
                            // Runs only when no stage set endthis, so Finished and the timing
                            // appear only after a full write.
                            AppendText("done!");

                            if (isGowin)
                            {
                                // isGowin boards receive this nesCommand once, after every
                                // transfer and updateMapper has finished.
                                nesCommand(0x50C2, 0);
                            }

                            stopwatch.Stop();
                            AppendText(Environment.NewLine);
                            AppendText("Finished writing '" + fileName + "'");
                            TimeSpan ts = stopwatch.Elapsed;
                            // Shows minutes, seconds and hundredths. Hours is passed as argument 0
                            // but the format does not use it. An elapsed time of 83,456 ms gives
                            // "01:23.45".
                            String elapsedTime = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds,
                                ts.Milliseconds / 10);
                            AppendText(Environment.NewLine);
                            AppendText("Elapsed Time: " + elapsedTime);

                            // The sound plays when the dontPlaySound box is unchecked.
                            if (!dontPlaySound.Checked)
                            {
                                // The sound plays only on success, and only when the dontPlaySound
                                // box is unchecked.
                                playSimpleSound();
                            }

                            //after this, we COULD read back the data to confirm it's correct (CHECKSUM), but that would double the write time!
                        }
                    }
                }
            }

            // Cleanup reached on every path (success, each abort and each caught timeout), because
            // the method never returns early. Once the port is closed, the next operation must
            // reopen it; busy and isNES are also reset here for the rest of the form.
            myport.DiscardOutBuffer();
            myport.DiscardInBuffer();
            busy = false;
            myport.Close();
            isNES = false;
        }
    }
}
