/*
 * Reads and writes NES cartridges over the serial port `myport` and saves dumps as 16-byte-header
 * iNES files at `filePath`. Two dump routines read PRG in 8 KB pages through $8000 and CHR in 1 KB
 * pages through $B000-range registers, then write header, PRG and CHR in that order. One routine
 * streams a 512 KB mapper-30 image to a rewritable cart after an ID check and an erase. Another
 * reads a mapper-30 cart's PRG in 16 KB pages. Every device command is one command byte followed
 * by decimal text arguments, each ended by 'n'. The routines share `gameFound` with the database
 * sizes, `isMini` (larger chunks plus per-chunk replies), the progress bar, and the `busy` and
 * `isNES` flags, which each of the four routines clears before returning normally.
 */
namespace RetroBlaster2._0._1
{
    using System;
    using System.Drawing;
    using Microsoft.VisualBasic;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Management;
    using System.Media;
    using System.Net.Http;
    using System.Threading;
    using System.Windows.Forms;

    public partial class RetroBlaster : Form
    {
        /// <summary>
        /// Dumps a board that banks PRG through $8000 and CHR through $B000 plus one
        /// variant-specific register. Sizes come from the database when `gameFound` is set,
        /// otherwise from three prompts. After the PRG is read, its byte 1 picks the iNES mapper
        /// byte and the CHR high register. The file is then checked against the expected length.
        /// </summary>
        private void NES_VRC4_dump(bool enable)
        {
            // Controls a loop whose body runs at most once, because it ends either with `cancel =
            // true` or with `break`.
            bool cancel = false;

            string prgsize = "0";
            string chrsize = "0";
            string srambacking = "Y";
            // Chunk size for the PRG reads only: 512 bytes normally, 2048 on a mini unit. CHR is
            // always read in 512-byte pieces.
            int readSize = 512;
            if (isMini)
                readSize = 2048;

            if (!gameFound)
            {
                prgsize = Interaction.InputBox("Please enter the PRG file size, in KBytes.", "PRG File Size");
                chrsize = Interaction.InputBox("Please enter the CHR file size, in KBytes.", "CHR File Size");
                srambacking = Interaction.InputBox("Does this game use SRAM for battery-backed saving? Y for Yes, N for No.", "SRAM Saving");

                // Interaction.InputBox returns an empty string when cancelled, so a cancel counts
                // as blank. Both sizes must parse as a short, which keeps the later
                // `Convert.ToInt16` from throwing. The SRAM answer is only checked for being
                // non-empty, and anything but y or Y counts as no.
                if (string.IsNullOrEmpty(prgsize) || string.IsNullOrEmpty(chrsize) || string.IsNullOrEmpty(srambacking) || !short.TryParse(prgsize, out short _) || !short.TryParse(chrsize, out short _))
                {
                    cancel = true;
                    // The loop will not run, so the port is closed here; `busy` and `isNES` are
                    // still cleared after the loop.
                    myport.Close();
                    MessageBox.Show("Input boxes cannot be left blank.");
                }
            }

            while (!cancel)
            {
                // Clears leftover bytes so the `BytesToRead` polls below count only data from this
                // dump.
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                int chrsizekb;
                int prgsizekb;
                if (gameFound)
                {
                    // Database sizes are in bytes and are turned into KB here; the prompt answers
                    // are already in KB.
                    chrsizekb = CHRSIZE / 1024;
                    prgsizekb = PRGSIZE / 1024;
                }
                else
                {
                    // The input boxes were checked to hold numbers that Convert.ToInt16 takes.
                    chrsizekb = Convert.ToInt16(chrsize);
                    prgsizekb = Convert.ToInt16(prgsize);
                }
                // iNES counts PRG in 16 KB units and CHR in 8 KB units, so 256 KB PRG and 128 KB
                // CHR give 16 and 16. `Convert.ToByte` throws OverflowException for counts above
                // 255, such as 4096 KB of PRG.
                int prgBanks = prgsizekb / 16;
                int chrBanks = chrsizekb / 8;
                byte mappernum = 0;
                byte prgBanksOut = Convert.ToByte(prgBanks);
                byte chrBanksOut = Convert.ToByte(chrBanks);
                if (!gameFound)
                {
                    // Header byte 6 holds the mapper's low nibble in its upper four bits and the
                    // battery flag in bit 1. With byte 7 fixed at 0x10, 0x52 means mapper 21 with
                    // battery and 0x50 means mapper 21 without. The PRG signature below may
                    // replace this value.
                    if (srambacking == "y" || srambacking == "Y")
                        mappernum = 0x52;
                    else
                        mappernum = 0x50;
                }
                else
                {

                    if (HASRAM == 1)
                    {
                        // Worked example: MAPPER 23 gives 23 & 0x0F = 7, shifted to 0x70, and with
                        // battery 0x72. Only the low nibble of MAPPER is used, since byte 7 always
                        // supplies an upper nibble of 1.
                        mappernum = Convert.ToByte(((MAPPER & 0x0F) << 4) | 2);
                    }

                    else
                    {
                        mappernum = Convert.ToByte(((MAPPER & 0x0F) << 4) | 0);
                    }

                }

                // Append mode places the header, PRG and CHR one after another. The final length
                // check is only right if the file started empty.
                FileStream dumpingNES = new FileStream(filePath, System.IO.FileMode.Append);
                System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
                stopWatch.Start();
                SetText("Dumping PRG...");
                // Sends the setup command and waits a second before any register writes.
                myport.Write(setupNES, 0, 1);
                Thread.Sleep(1000);

                int incoming = 0;
                int prgfileSize = prgsizekb * 1024;
                int chrfileSize = chrsizekb * 1024;
                byte[] fullFile = new byte[prgfileSize];
                byte[] fullFileCHR = new byte[chrfileSize];
                // The bar covers PRG bytes first and then CHR bytes, in one range.
                progressBar1.BeginInvoke(new Action(() => { progressBar1.Maximum = prgfileSize + chrfileSize; }));
                progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = 0; }));
                int currentPage = 0;

                // Each register write is the `writeBankNES` byte, then the address and the value
                // as 'n'-terminated decimal text, the same sequence `nesCommand` sends. $9002,
                // $9005 and $9008 are set to 0 before any PRG page is selected.
                myport.Write(setupNES, 0, 1);
                myport.Write(writeBankNES, 0, 1);
                myport.Write(36866 + "n");
                myport.Write("0" + "n");
                myport.Write(writeBankNES, 0, 1);
                myport.Write(36869 + "n");
                myport.Write("0" + "n");
                myport.Write(writeBankNES, 0, 1);
                myport.Write(36872 + "n");
                myport.Write("0" + "n");

                // Each pass selects one 8 KB page by writing its number to $8000 (32768) and reads
                // all 8192 bytes of it. The PRG size is therefore taken as a multiple of 8 KB; for
                // example, 128 KB gives pages 0 through 15.
                for (int index = 0; index < prgfileSize;)
                {
                    myport.Write(writeBankNES, 0, 1);
                    myport.Write(32768 + "n");
                    myport.Write(currentPage + "n");
                    myport.Write(setupNES, 0, 1);
                    incoming = 0;
                    // Repeat until we've read a full bank of the ROM.
                    while (incoming < 8192)
                    {
                        // Asks for one chunk at the given offset within the current page: 16
                        // requests of 512 bytes, or 4 of 2048 on a mini.
                        myport.Write(dumpCamerica, 0, 1);
                        myport.Write(incoming + "n");
                        // The position goes as an argument, so the UI thread shows it as it is now,
                        // not as index and incoming stand when it runs the update.
                        progressBar1.BeginInvoke(new Action<int>(value => { progressBar1.Value = value; }), index + incoming);
                        // Polls every millisecond and leaves only once a whole chunk is buffered;
                        // it has no other exit.
                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < readSize);

                        // With `readSize` bytes already waiting, this fills the chunk at page
                        // start plus offset.
                        myport.Read(fullFile, incoming + index, readSize);
                        if (isMini)
                        {
                            // The mini unit gets a "k" after every chunk before the next request
                            // is sent.
                            myport.Write("k");
                        }
                        incoming += readSize;
                    }
                    currentPage += 1;
                    index += 8192;
                }
                byte[] NESHeaderNew;
                // The header is built only after the PRG is in memory, so byte 1 of the PRG can
                // pick the mapper. This overrides the SRAM answer: 165 gives mapper 21 without
                // battery, 32 gives mapper 21 with battery, 0 or 96 gives 0x70 (mapper 23), and
                // 189, 5 or 15 gives 0x90 (mapper 25). Any other value keeps the byte chosen
                // earlier.
                if (!gameFound)
                {
                    switch ((int)fullFile[1])
                    {
                        case 165:
                            mappernum = 0x50;
                            break;
                        case 32:
                            mappernum = 0x52;
                            break;
                        case 0:
                            mappernum = 0x70;
                            break;
                        case 96:
                            mappernum = 0x70;
                            break;
                        case 189:
                            mappernum = 0x90;
                            break;
                        case 5:
                            mappernum = 0x90;
                            break;
                        case 15:
                            mappernum = 0x90;
                            break;
                    }
                    // Layout: "NES" and 0x1A, then PRG count, CHR count, byte 6, byte 7 = 0x10
                    // (mapper upper nibble 1), then eight zero bytes, 16 bytes in all, which the
                    // size check adds.
                    NESHeaderNew = new byte[] { (byte)'N', (byte)'E', (byte)'S', (byte)0x1a,prgBanksOut, chrBanksOut, mappernum, 0x10, 0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00 };
                    dumpingNES.Write(NESHeaderNew, 0, NESHeaderNew.Length);
                    dumpingNES.Flush();
                }
                else
                {
                    // Database games keep the byte built from MAPPER and HASRAM, and the signature
                    // is not consulted for it.
                    NESHeaderNew = new byte[] { (byte)'N', (byte)'E', (byte)'S', (byte)0x1a, prgBanksOut, chrBanksOut, mappernum, 0x10, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                    dumpingNES.Write(NESHeaderNew, 0, NESHeaderNew.Length);
                    dumpingNES.Flush();
                }
                dumpingNES.Write(fullFile, 0, fullFile.Length);
                dumpingNES.Flush();
                AppendText("done!");
                AppendText(Environment.NewLine);
                AppendText("Dumping CHR...");
                currentPage = 0;


                bool chrHighB002 = false;
                bool chrHighB00A = false;
                bool chrHighB040 = false;
                bool chrHighB00ASig189 = false;
                bool chrHighB004 = false;

                // The CHR register choice follows the PRG signature whether or not the game came
                // from the database.
                switch ((int)fullFile[1])
                {
                    case 165:
                        chrHighB002 = true;
                        break;
                    case 32:
                        chrHighB040 = true;
                        break;
                    case 0:
                    case 96:
                        chrHighB004 = true;
                        break;
                    case 189:
                        chrHighB00ASig189 = true;
                        break;
                    case 5:
                    case 15:
                        chrHighB00A = true;
                        break;
                    default:
                        break;
                }


                int chrOffset;
                // Each pass selects one 1 KB CHR page by writing its low nibble to $B000 (45056)
                // and its high nibble to the variant's second register. For example, page 37
                // (0x25) writes 5, then 2. Both nibbles are masked to 4 bits, so pages past 255
                // repeat.
                for(chrOffset = 0; chrOffset < chrfileSize;)
                {
                    myport.Write(writeBankNES, 0, 1);
                    myport.Write(45056 + "n");
                    myport.Write((currentPage & 15) + "n");

                    // Each flag names the variant's second register; both chrHighB00A and
                    // chrHighB00ASig189 use $B00A, and the default is $B001.
                    if (chrHighB002)
                    {
                        myport.Write(writeBankNES, 0, 1);
                        myport.Write(45058 + "n");
                        myport.Write(((currentPage >> 4) & 15) + "n");
                    }

                    else if (chrHighB00A)
                    {
                        myport.Write(writeBankNES, 0, 1);
                        myport.Write(45066 + "n");
                        myport.Write(((currentPage >> 4) & 15) + "n");
                    }

                    else if (chrHighB040)
                    {
                        myport.Write(writeBankNES, 0, 1);
                        myport.Write(45120 + "n");
                        myport.Write(((currentPage >> 4) & 15) + "n");
                    }
                    else if (chrHighB00ASig189)
                    {
                        myport.Write(writeBankNES, 0, 1);
                        myport.Write(45066 + "n");
                        myport.Write(((currentPage >> 4) & 15) + "n");
                    }

                    else if (chrHighB004)
                    {
                        myport.Write(writeBankNES, 0, 1);
                        myport.Write(45060 + "n");
                        myport.Write(((currentPage >> 4) & 15) + "n");
                    }
                    else
                    {
                        myport.Write(writeBankNES, 0, 1);
                        myport.Write(45057 + "n");
                        myport.Write(((currentPage >> 4) & 15) + "n");
                    }
                    incoming = 0;
                    // Each 1 KB page is read as two 512-byte pieces whatever `isMini` is. A mini
                    // request also carries the offset of the second half and is answered with
                    // `SerialWriteByte(1)` after each piece.
                    while (incoming < 1024)
                    {
                        myport.Write(readBankNES, 0, 1);
                        myport.Write(incoming + "n");
                        if (isMini)
                            myport.Write((incoming + 512) + "n");
                        // CHR progress continues from where the PRG bytes ended.
                        progressBar1.BeginInvoke(new Action<int>(value => { progressBar1.Value = value; }), prgfileSize + chrOffset + incoming);
                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < 512);
                        myport.Read(fullFileCHR, incoming + chrOffset, 512);
                        if (isMini)
                        {
                            SerialWriteByte(1);
                        }
                        incoming += 512;
                    }
                    currentPage += 1;
                    Thread.Sleep(1);
                    chrOffset += 1024;
                }
                // The header and PRG were already flushed, so CHR lands after them.
                dumpingNES.Write(fullFileCHR, 0, fullFileCHR.Length);
                dumpingNES.Flush();
                dumpingNES.Close();
                AppendText("done!");
                Thread.Sleep(3000);
                // Expected length is the header plus both ROMs; 128 KB PRG and 128 KB CHR must
                // give 16 + 131072 + 131072 = 262160 bytes.
                if (new FileInfo(filePath).Length != prgfileSize + chrfileSize + 16)
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");
                    stopWatch.Stop();
                    TimeSpan ts3 = stopWatch.Elapsed;
                    // The format uses arguments 1 to 3 only, so it prints minutes, seconds and
                    // hundredths; 1 min 5.37 s shows as "01:05.37".
                    string elapsedTime2 =
                        String.Format("{1:00}:{2:00}.{3:00}",
                                      ts3.Hours, ts3.Minutes, ts3.Seconds, ts3.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime2);

                    myport.Close();
                    // Leaves the loop on a wrong size, so the completion sound is not played.
                    break;
                }
                else
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump of '" + fileName + "' completed successfully!");
                    stopWatch.Stop();
                    TimeSpan ts2 = stopWatch.Elapsed;
                    string elapsedTime =
                        String.Format("{1:00}:{2:00}.{3:00}",
                                      ts2.Hours, ts2.Minutes, ts2.Seconds, ts2.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                }


                if (dontPlaySound.Checked == false)
                {
                    playSimpleSound();
                }
                myport.Close();
                // Ends the loop after the single successful pass.
                cancel = true;
            }
            // Reached after a cancelled prompt, a failed size check and a success alike.
            isNES = false;
            busy = false;
        }

        /// <summary>
        /// Same flow as the VRC4 dump: database or prompted sizes, 8 KB PRG pages through $8000, a
        /// header whose mapper byte may be replaced by the PRG's byte 1, 1 KB CHR pages, and a
        /// length check. Only the signature table and the CHR register layout differ.
        /// </summary>
        private void NES_VRC2_dump(bool enable)
        {
            bool cancel = false;

            string prgsize = "0";
            string chrsize = "0";
            string srambacking = "Y";
            int readSize = 512;

            if (isMini)
                readSize = 2048;

            if (!gameFound)
            {
                prgsize = Interaction.InputBox("Please enter the PRG file size, in KBytes.", "PRG File Size");
                chrsize = Interaction.InputBox("Please enter the CHR file size, in KBytes.", "CHR File Size");
                srambacking = Interaction.InputBox("Does this game use SRAM for battery-backed saving? Y for Yes, N for No.", "SRAM Saving");

                if (string.IsNullOrEmpty(prgsize) || string.IsNullOrEmpty(chrsize) || string.IsNullOrEmpty(srambacking) || !short.TryParse(prgsize, out short _) || !short.TryParse(chrsize, out short _))
                {
                    cancel = true;
                    myport.Close();
                    MessageBox.Show("Input boxes cannot be left blank.");
                }
            }

            while (!cancel)
            {
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                int chrsizekb;
                int prgsizekb;

                if (gameFound)
                {
                    chrsizekb = CHRSIZE / 1024;
                    prgsizekb = PRGSIZE / 1024;
                }
                else
                {
                    chrsizekb = Convert.ToInt16(chrsize);
                    prgsizekb = Convert.ToInt16(prgsize);
                }

                int prgBanks = prgsizekb / 16;
                int chrBanks = chrsizekb / 8;
                byte mappernum = 0;
                byte prgBanksOut = Convert.ToByte(prgBanks);
                byte chrBanksOut = Convert.ToByte(chrBanks);

                if (!gameFound)
                {
                    // The default guess is the same mapper-21 byte as the VRC4 dump, with or
                    // without battery, until the signature is read.
                    if (srambacking == "y" || srambacking == "Y")
                        mappernum = 0x52;
                    else
                        mappernum = 0x50;
                }
                else
                {
                    if (HASRAM == 1)
                    {
                        mappernum = Convert.ToByte(((MAPPER & 0x0F) << 4) | 2);
                    }

                    else
                    {
                        mappernum = Convert.ToByte(((MAPPER & 0x0F) << 4) | 0);
                    }
                }


                FileStream dumpingNES = new FileStream(filePath, System.IO.FileMode.Append);
                System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
                stopWatch.Start();
                SetText("Dumping PRG...");
                myport.Write(setupNES, 0, 1);
                Thread.Sleep(1000);

                int incoming = 0;
                int prgfileSize = prgsizekb * 1024;
                int chrfileSize = chrsizekb * 1024;
                byte[] fullFile = new byte[prgfileSize];
                byte[] fullFileCHR = new byte[chrfileSize];
                progressBar1.BeginInvoke(new Action(() => { progressBar1.Maximum = prgfileSize + chrfileSize; }));
                progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = 0; }));
                int currentPage = 0;

                // The same three writes as in the VRC4 dump set $9002, $9005 and $9008 to 0 before
                // PRG paging.
                myport.Write(setupNES, 0, 1);
                myport.Write(writeBankNES, 0, 1);
                myport.Write(36866 + "n");
                myport.Write("0" + "n");
                myport.Write(writeBankNES, 0, 1);
                myport.Write(36869 + "n");
                myport.Write("0" + "n");
                myport.Write(writeBankNES, 0, 1);
                myport.Write(36872 + "n");
                myport.Write("0" + "n");

                for (int index = 0; index < prgfileSize;)
                {

                    myport.Write(writeBankNES, 0, 1);
                    myport.Write(32768 + "n");
                    myport.Write(currentPage + "n");
                    myport.Write(setupNES, 0, 1);
                    incoming = 0;
                    // Reads the selected 8 KB page in `readSize` pieces, polling until each piece
                    // is buffered.
                    while (incoming < 8192)
                    {
                        myport.Write(dumpCamerica, 0, 1);
                        myport.Write(incoming + "n");
                        progressBar1.BeginInvoke(new Action<int>(value => { progressBar1.Value = value; }), index + incoming);
                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < readSize);

                        myport.Read(fullFile, incoming + index, readSize);
                        if (isMini)
                        {
                            myport.Write("k");
                        }
                        incoming += readSize;
                    }
                    currentPage += 1;
                    index += 8192;
                }
                byte[] NESHeaderNew;
                if (!gameFound)
                {
                    // PRG byte 1 of 165 or 173 gives 0x60 (mapper 22), 37 gives 0x70 (mapper 23),
                    // and 128 gives 0x92 (mapper 25 with battery). Other values keep the byte from
                    // the SRAM answer.
                    switch ((int)fullFile[1])
                    {
                        case 165:
                            mappernum = 0x60;
                            break;
                        case 173:
                            mappernum = 0x60;
                            break;
                        case 37:
                            mappernum = 0x70;
                            break;
                        case 128:
                            mappernum = 0x92;
                            break;
                    }
                    NESHeaderNew = new byte[] { (byte)'N', (byte)'E', (byte)'S', (byte)0x1a, prgBanksOut, chrBanksOut, mappernum, 0x10, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                    dumpingNES.Write(NESHeaderNew, 0, NESHeaderNew.Length);
                    dumpingNES.Flush();
                }
                else
                {
                    NESHeaderNew = new byte[] { (byte)'N', (byte)'E', (byte)'S', (byte)0x1a, prgBanksOut, chrBanksOut, mappernum, 0x10, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                    dumpingNES.Write(NESHeaderNew, 0, NESHeaderNew.Length);
                    dumpingNES.Flush();
                }
                dumpingNES.Write(fullFile, 0, fullFile.Length);
                dumpingNES.Flush();
                AppendText("done!");
                AppendText(Environment.NewLine);
                AppendText("Dumping CHR...");
                currentPage = 0;

                // chrShiftedHighB002 boards get the page number shifted left by 1, so the bank
                // value counts 1 KB units twice. Its bits above 3 go to $B002. chrHighB001 boards
                // split the nibbles to $B000 and $B001, and all others use $B000 and $B00A.
                bool chrShiftedHighB002 = false;
                bool chrHighB001 = false;

                // Signature 128 falls through to default, so it uses $B000/$B00A like any unlisted
                // value.
                switch ((int)fullFile[1])
                {
                    case 165:
                    case 173:
                        chrShiftedHighB002 = true;
                        break;
                    case 37:
                        chrHighB001 = true;
                        break;
                    case 128:
                    default:
                        break;
                }


                int chrOffset;
                for (chrOffset = 0; chrOffset < chrfileSize;)
                {

                    if (chrShiftedHighB002)
                    {
                        myport.Write(writeBankNES, 0, 1);
                        myport.Write(45056 + "n");
                        // Worked example for page 9: $B000 gets 18 & 15 = 2 and $B002 gets 9 >> 3
                        // = 1, which reads together as 0x12 = 18.
                        myport.Write(((currentPage << 1) & 15) + "n");
                        myport.Write(writeBankNES, 0, 1);
                        myport.Write(45058 + "n");
                        myport.Write(((currentPage >> 3) & 15) + "n");
                    }

                    else if (chrHighB001)
                    {
                        myport.Write(writeBankNES, 0, 1);
                        myport.Write(45056 + "n");
                        myport.Write((currentPage & 15) + "n");
                        myport.Write(writeBankNES, 0, 1);
                        myport.Write(45057 + "n");
                        myport.Write(((currentPage >> 4) & 15) + "n");
                    }

                    else
                    {
                        myport.Write(writeBankNES, 0, 1);
                        myport.Write(45056 + "n");
                        myport.Write((currentPage & 15) + "n");
                        myport.Write(writeBankNES, 0, 1);
                        myport.Write(45066 + "n");
                        myport.Write(((currentPage >> 4) & 15) + "n");
                    }
                    incoming = 0;
                    // As in the VRC4 dump, each KB arrives as two 512-byte pieces, with the mini
                    // variant naming both offsets and answering each piece.
                    while (incoming < 1024)
                    {
                        myport.Write(readBankNES, 0, 1);
                        myport.Write(incoming + "n");
                        if (isMini)
                            myport.Write((incoming + 512) + "n");
                        progressBar1.BeginInvoke(new Action<int>(value => { progressBar1.Value = value; }), prgfileSize + chrOffset + incoming);
                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < 512);

                        myport.Read(fullFileCHR, incoming + chrOffset, 512);
                        if (isMini)
                        {
                            SerialWriteByte(1);
                        }

                        incoming += 512;
                    }
                    currentPage += 1;
                    Thread.Sleep(1);
                    chrOffset += 1024;
                }
                dumpingNES.Write(fullFileCHR, 0, fullFileCHR.Length);
                dumpingNES.Flush();
                dumpingNES.Close();
                AppendText("done!");
                Thread.Sleep(3000);

                // The file must hold exactly the 16-byte header plus PRG plus CHR; anything else
                // is reported as a failed dump.
                if (new FileInfo(filePath).Length != prgfileSize + chrfileSize + 16)
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");
                    stopWatch.Stop();
                    TimeSpan ts3 = stopWatch.Elapsed;
                    string elapsedTime2 =
                        String.Format("{1:00}:{2:00}.{3:00}",
                                      ts3.Hours, ts3.Minutes, ts3.Seconds, ts3.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime2);

                    myport.Close();
                    // Leaves without the completion sound; the port is already closed.
                    break;
                }
                else
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump of '" + fileName + "' completed successfully!");
                    stopWatch.Stop();
                    TimeSpan ts2 = stopWatch.Elapsed;
                    string elapsedTime =
                        String.Format("{1:00}:{2:00}.{3:00}",
                                      ts2.Hours, ts2.Minutes, ts2.Seconds, ts2.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime);
                }


                if (dontPlaySound.Checked == false)
                {
                    playSimpleSound();
                }
                myport.Close();
                // Ends the single pass; the flags below are cleared on every way out of the loop.
                cancel = true;
            }
            isNES = false;
            busy = false;
        }
        /// <summary>
        /// Writes a mapper-30 image to a rewritable cart. It queries an ID byte and accepts one of
        /// six values, then requires header byte 6's upper nibble to be 0xE and erases the chip,
        /// and only after a successful erase sends 512 KB built by repeating the PRG. Every return
        /// path closes the port and clears `busy` and `isNES`.
        /// </summary>
        private void write_NESMAKER(bool enable)
        {
            System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();
            bool cancel = false;
            myport.Write(setupNES, 0, 1);

            // Sends the ID query and gives the device 1.5 s to answer before the single-byte read.
            myport.Write(idmap30, 0, 1);
            Thread.Sleep(1500);

            int id = 0;
            try
            {
                id = myport.ReadByte();
            }
            catch (TimeoutException)
            {
                // No answer within the read timeout leaves 0, which no Blaster answers.
            }
            // "X" gives uppercase hex with no leading zero, so 0xB6 becomes "B6" and 0x0A becomes
            // "A".
            string hex = id.ToString("X");

            if (hex != "B6" && hex != "B5" && hex != "B7" && hex != "D7" && hex != "20" && hex != "A4")
            {
                SetText("NES Blaster not recognized. Normal game carts cannot be rewritten!");
                // The rejected ID is shown after the message.
                AppendText(hex);
                cancel = true;
                myport.Close();
            }
            if (!cancel)
            {
                // The upper nibble of header byte 6 must be 0xE, the low nibble of mapper 30. If
                // it is not, a message is shown and nothing is erased or written.
                if (((int)nesgame[6] >> 4) == 0xE)
                {
                    SetText("Erasing...");
                    myport.Write(erasemap30, 0, 1);
                    // `ReadChar` returns the decoded character as an int; only an answer of 1
                    // counts as a finished erase, and anything else stops before writing.
                    if (myport.ReadChar() == 1)
                    {
                        AppendText("OK!");
                    }
                    else
                    {
                        AppendText("Failed!");
                        busy = false;
                        myport.Close();
                        isNES = false;
                        return;
                    }
                }

                else
                {
                    SetText("This game is not a NES MAKER (mapper 30) game. Please select a NES MAKER (mapper 30) game.");
                    busy = false;
                    myport.Close();
                    isNES = false;
                    return;
                }

                AppendText(Environment.NewLine);
                AppendText("Writing PRG..");

                myport.DiscardOutBuffer();
                // Header byte 4 counts 16 KB PRG banks, so 2 banks give 32768. `nesgame` must hold
                // 16 header bytes plus that many PRG bytes for the copy below.
                int chunksize = Convert.ToInt16(nesgame[4]) * 16384;
                int i;
                int usbChunk;
                if (isMini)
                    usbChunk = 2048;
                else
                    usbChunk = 512;

                var buffer = new byte[524288];
                // The PRG is copied in repeatedly to fill 512 KB. 32 KB fits 16 times. The whole
                // buffer is sent, so every bank the game may select, the fixed top bank too,
                // holds its data.
                for (int index = 0; index < buffer.Length / chunksize; index++)
                {
                    System.Array.ConstrainedCopy(nesgame, 16, buffer, index * chunksize, chunksize);
                }

                if (isMini)
                {
                    {
                        progressBar1.BeginInvoke(new Action(() => { progressBar1.Maximum = 524288; }));
                        // Starts the write with `writemap30` before the first data chunk.
                        SendUSBCommand(writemap30);
                        for (i = 0; i < buffer.Length; i += usbChunk)
                        {
                            // 512 KB is a multiple of usbChunk, so the last Write stays inside
                            // the buffer.
                            myport.Write(buffer, i, usbChunk);
                            // The lambda reads `i` when the UI thread runs it, so the bar shows
                            // whatever position the loop has reached by then.
                            progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = i; }));
                            // The mini unit answers each chunk with one character, and waiting for
                            // it paces the 256 writes of 2048 bytes.
                            myport.ReadChar();
                        }
                    }
                }
                else
                {
                    {
                        progressBar1.BeginInvoke(new Action(() => { progressBar1.Maximum = 524288; }));
                        SendUSBCommand(writemap30);
                        for (i = 0; i < buffer.Length; i += usbChunk)
                        {
                            // The standard unit receives 1024 writes of 512 bytes with no reply
                            // awaited between them.
                            myport.Write(buffer, i, usbChunk);
                            progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = i; }));
                        }
                    }
                }

                AppendText("done!");
                stopWatch.Stop();
                AppendText(Environment.NewLine);
                AppendText("Finished writing '" + fileName + "'");
                TimeSpan ts2 = stopWatch.Elapsed;
                string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}", ts2.Hours, ts2.Minutes, ts2.Seconds, ts2.Milliseconds / 10);
                AppendText(Environment.NewLine);
                AppendText("Elapsed Time: " + elapsedTime);
                if (dontPlaySound.Checked == false)
                {
                    playSimpleSound();
                }
                busy = false;
            }
            // Runs after both the rejected-ID path and a finished write; the erase and mapper
            // checks return on their own.
            busy = false;
            myport.Close();
            isNES = false;
        }
        /// <summary>
        /// Reads a mapper-30 cart's PRG in 16 KB pages and saves it after a header that is written
        /// first, since no ROM byte is needed to choose it. Without a database entry it asks for
        /// the mirroring and reads the full 512 KB.
        /// </summary>
        private void dump_NESMAKER(bool enable)
        {
            bool cancel = false;
            string mirroring = "V";

            if (!gameFound)
            {
                mirroring = Interaction.InputBox("Please enter the mirroring type. Enter V for Vertical, H for Horizontal mirroring, 4 for 4-screen, or 0 for one-screen mirroring.", "Mirroring type");

                // A blank or cancelled answer skips the dump; the port is closed in the else
                // branch below.
                if (string.IsNullOrEmpty(mirroring))
                    cancel = true;
            }

            if (!cancel)
            {
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                int prgsizekb;
                // Without a database entry the full 512 KB is read, which gives 512 / 16 = 32 PRG
                // banks in the header.
                prgsizekb = gameFound ? PRGSIZE / 1024 : 512;
                byte mappernum;
                byte prgBanksOut = Convert.ToByte((prgsizekb / 16));
                if (!gameFound)
                {

                    // Header byte 6 for mapper 30 (low nibble 0xE) is 0xE3 for vertical plus
                    // battery, 0xE2 for horizontal plus battery and 0xEB for four-screen. Every
                    // other answer, 0 included, gives 0xE8 (bit 3 alone: one-screen).
                    if (mirroring == "V" || mirroring == "v")
                        mappernum = 0xE3;
                    else if (mirroring == "H" || mirroring == "h")
                        mappernum = 0xE2;
                    else if (mirroring == "4")
                        mappernum = 0xEB;
                    else
                        mappernum = 0xE8;
                }
                else {
                    // The database knows vertical (1) and horizontal (0).
                    if (MIRROR == 1)
                        mappernum = 0xE3;
                    else
                        mappernum = 0xE2;
                }

                // Byte 5 is 0, so the file carries no CHR ROM. Byte 7's 0x10 and the 0xE upper
                // nibble of byte 6 make mapper 0x1E, that is 30.
                byte[] NESHeaderNew = new byte[] { (byte)'N', (byte)'E', (byte)'S', (byte)0x1a, prgBanksOut, 0x00, mappernum, 0x10,
                    0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00 };
                FileStream dumpingNES = new FileStream(filePath, System.IO.FileMode.Append);


                dumpingNES.Write(NESHeaderNew, 0, NESHeaderNew.Length);
                dumpingNES.Flush();
                // The setup command goes out twice with one-second waits. The stopwatch starts
                // between them, so the first wait is not counted in the elapsed time.
                myport.Write(setupNES, 0, 1);
                Thread.Sleep(1000);
                System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
                stopWatch.Start();
                SetText("Dumping PRG...");
                myport.Write(setupNES, 0, 1);
                Thread.Sleep(1000);

                int incoming = 0;
                int prgfileSize = prgsizekb * 1024;
                byte[] fullFile = new byte[prgfileSize];

                int readSize;
                if (isMini)
                    readSize = 2048;
                else
                    readSize = 512;

                progressBar1.BeginInvoke(new Action(() => { progressBar1.Maximum = prgfileSize; }));
                progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = 0; }));
                int currentPage = 0;

                // Each pass reads one 16 KB page; the page number travels in every `readmap30`
                // request instead of a bank-register write. 512 KB gives pages 0 through 31, and a
                // database size is taken as a multiple of 16 KB.
                for (int index = 0; index < prgfileSize;)
                {

                    incoming = 0;
                    while (incoming < 16384)
                    {
                        myport.Write(readmap30, 0, 1);
                        // The request carries the offset within the page, then the page number,
                        // each as 'n'-terminated text.
                        myport.Write(incoming + "n");
                        myport.Write(currentPage + "n");
                        progressBar1.BeginInvoke(new Action<int>(value => { progressBar1.Value = value; }), index + incoming);

                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < readSize);
                        myport.Read(fullFile, incoming + index, readSize);
                        if (isMini)
                        {
                            myport.Write("k");
                        }
                        incoming += readSize;
                    }
                    currentPage += 1;
                    index += 16384;
                }

                dumpingNES.Write(fullFile, 0, fullFile.Length);
                dumpingNES.Flush();
                dumpingNES.Close();
                AppendText("done!");
                Thread.Sleep(3000);

                // Expected length is header plus PRG; a 512 KB dump must be 524304 bytes.
                if (new FileInfo(filePath).Length != prgfileSize + 16)
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump failed! File is the wrong size.");
                    stopWatch.Stop();
                    TimeSpan ts3 = stopWatch.Elapsed;
                    string elapsedTime2 =
                        String.Format("{1:00}:{2:00}.{3:00}",
                                      ts3.Hours, ts3.Minutes, ts3.Seconds, ts3.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + elapsedTime2);

                    // Unlike the VRC dumps, a wrong size does not skip the completion sound below.
                    myport.Close();
                }
                else
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump of '" + fileName + "' completed successfully!");
                    stopWatch.Stop();
                    TimeSpan ts2 = stopWatch.Elapsed;
                    string elapsedTime =
                        String.Format("{1:00}:{2:00}.{3:00}",
                                      ts2.Hours, ts2.Minutes, ts2.Seconds, ts2.Milliseconds / 10);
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


            // Cleared after a skipped prompt as well as after a dump.
            isNES = false;
            busy = false;
        }
        /// <summary>
        /// Sends one register write: the `writeBankNES` byte, then address and value as
        /// 'n'-terminated decimal text. For example, `nesCommand(0x9002, 0)` sends the byte,
        /// "36866n" and "0n", matching the writes the dump routines spell out inline.
        /// </summary>
        private void nesCommand(int addr, int data)
        {
            myport.Write(writeBankNES, 0, 1);

            myport.Write(addr + "n");

            myport.Write(data + "n");
        }
    }

}
