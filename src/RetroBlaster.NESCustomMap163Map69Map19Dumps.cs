/*
 * Dumps NES cartridges over the serial port into an iNES image at filePath. Each method appends a
 * 16-byte header, then reads PRG ROM and, if present, CHR ROM bank by bank, buffering each image
 * in memory before writing it. NES_CUSTOM_DUMP takes sizes, header fields and a bank-switching
 * script from a dialog and runs the script's Init, Prg and Chr phases through WriteMapper. The
 * mapper 163, 69 and 19 methods ask for sizes with input boxes, or use PRGSIZE, CHRSIZE and HASRAM
 * when gameFound is set, and make fixed register writes. All of them share myport, filePath,
 * progressBar1 and isMini, and on each path that returns normally they close the port and clear
 * isNES and busy.
 */
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace RetroBlaster2._0._1
{
    public partial class RetroBlaster : Form
    {
        private void NES_CUSTOM_DUMP(bool enable)
        {
            bool cancelled = false;

            // PRG requests are 2048 bytes on the mini device and 512 otherwise; the CHR loop below
            // always asks for 512 bytes per request.
            int chunkSize = (isMini ? 2048 : 512);

            NesDumpConfig cfg = null;

            cfg = new NesDumpConfig();

            DialogResult dlgResult = DialogResult.Cancel;


            // The dialog must be shown on the UI thread. From a worker thread, Invoke blocks until
            // the dialog closes, so dlgResult and cfg are filled in before the check below.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => {
                    using (var frm = new NesDumpConfigDialog(cfg, NesScriptDialogMode.DumpRom))
                        dlgResult = frm.ShowDialog(this);
                }));
            }

            else
            {
                using (var frm = new NesDumpConfigDialog(cfg, NesScriptDialogMode.DumpRom))
                    dlgResult = frm.ShowDialog(this);

            }


            // Any result but OK counts as a cancel. The port is closed now, the script is still
            // parsed below, and the dump block is skipped, leaving only the flag reset at the end.
            if (dlgResult != DialogResult.OK)
            {
                cancelled = true;
                RetroBlaster.myport.Close();
            }

            List<BankScriptEngine.ScriptInstruction> scriptProgram;

            // A parse or expression error ends the job here, with the flags cleared and the port closed.
            try
            {
                // Parsing and the phase check happen before the output file is opened or any
                // command is sent, so a bad script leaves the file as it was.
                scriptProgram = BankScriptEngine.Parse(cfg.MapperScript);
                BankScriptEngine.CheckPhases(scriptProgram, BankScriptEngine.Phase.Init, BankScriptEngine.Phase.Prg, BankScriptEngine.Phase.Chr);
            }

            catch (Exception ex) { MessageBox.Show("Script error:\n\n" + ex.Message); isNES = false; busy = false; RetroBlaster.myport.Close(); return; }

            if (!cancelled)
            {

                // Stale input from an earlier job would otherwise be counted by BytesToRead and
                // shift every chunk that follows.
                RetroBlaster.myport.DiscardInBuffer();
                RetroBlaster.myport.DiscardOutBuffer();

                // Dialog sizes are in KB: 256 KB of PRG gives 262144 bytes. A CHR size of 0 means
                // CHR-RAM, so no CHR is read and the NES 2.0 header records 8 KB of CHR-RAM.
                int chrSizeBytes = cfg.ChrKb * 1024;
                int prgSizeBytes = cfg.PrgRomKb * 1024;
                int PrgBankSize = cfg.PrgBankKb; // Size of banks to read in the dump, in KB
                int ChrBankSize = cfg.ChrBankKb; // Size of banks to read in the dump, in KB

                // Flags 6 of the iNES header hold mirroring in bit 0, battery RAM in bit 1 and the
                // low four bits of the mapper number in the high nibble.
                byte byteflag6 = 0x00;


                // Horizontal mirroring is bit 0 clear, so this line adds nothing. Vertical sets
                // bit 0, and if both options are ticked, vertical wins.
                if (cfg.hMirroring) byteflag6 |= 0x00;
                if (cfg.vMirroring) byteflag6 |= 0x01;
                // The battery bit is set only when there is PRG-RAM to back. A battery with 0 KB
                // of RAM leaves it clear.
                if (cfg.HasBatteryRam && cfg.PrgRamKb > 0) byteflag6 |= 0x02;

                // Example: mapper 163 (0xA3) puts 3 into the high nibble here, giving 0x30, and
                // 0xA0 into flags 7 below.
                byteflag6 |= (byte)((cfg.MapperNumber & 0x0F) << 4);

                byte byteflag7 = 0x00;
                byteflag7 |= (byte)(cfg.MapperNumber & 0xF0);
                // 0x08 sets bits 2-3 of flags 7 to binary 10, the NES 2.0 marker. Without it the
                // plain iNES header is written, with bytes 8 to 15 all zero.
                if (cfg.force20Header) byteflag7 |= 0x08;

                // NES 2.0 byte 8 holds the submapper in the high nibble and mapper bits 8-11 in
                // the low nibble. Mapper 300 (0x12C) puts 1 in the low nibble.
                byte byteflag8 = 0x00;
                byteflag8 |= (byte)((cfg.SubMapperNumber & 0x0F) << 4);
                byteflag8 |= (byte)((cfg.MapperNumber >> 8) & 0x0F);

                int prgRAM = 0x00; // Volatile PRG-RAM size shift amount
                int sRAM = 0x00;   // Battery-backed PRG-RAM size shift amount

                int prgram = cfg.PrgRamKb;
                bool hassram = cfg.HasBatteryRam;

                // NES 2.0 stores RAM size as a shift count, with size = 64 << shift, and the loop
                // computes floor(log2(KB*1024/64)). For 8 KB that is 128 units and shift 7, and 64
                // << 7 is 8192. Sizes between powers of two round down, so 3 KB gives shift 5,
                // which is 2 KB. Only one of the two fields is filled, chosen by the battery flag.
                if (prgram > 0) {
                    int units = prgram * 1024 / 64; 
                    int shift = 0;
                    while (units > 1) { units >>= 1; shift++; }

                    if (hassram) sRAM = shift;
                    else prgRAM = shift;
                }
                int CHRRAMSIZE = 0; // CHR-RAM exists or not
                // The value 7 encodes 64 << 7 = 8192 bytes of CHR-RAM. It is used whenever the CHR
                // ROM size is 0.
                if (chrSizeBytes == 0) CHRRAMSIZE = 0x07; 

                // Byte 10 holds the battery-backed shift in the high nibble and the volatile shift
                // in the low nibble. Byte 11 holds the CHR-RAM shift.
                byte byteflag10 = (byte)(((sRAM << 4) | (prgRAM & 0x0F)));
                byte byteflag11 = (byte)(CHRRAMSIZE & 0x0F);
                // ROM sizes are counted in 16 KB units for PRG and 8 KB units for CHR, so 512 KB
                // of PRG and 256 KB of CHR both give 32. Integer division drops any part of a
                // unit.
                int combinedprg = ((prgSizeBytes / 1024) / 16);
                int combinedchr = ((chrSizeBytes / 1024) / 8);
                byte prgByte1 = (byte)(combinedprg & 0xFF);
                byte chrByte1 = (byte)(combinedchr & 0xFF);
                // NES 2.0 keeps bits 8-11 of each count in byte 9, PRG in the low nibble and CHR
                // in the high nibble. 4096 KB of PRG is 256 units, which gives 0 in byte 4 and 1
                // here. The plain iNES header has no such byte, so it keeps only the low byte of
                // the count.
                byte prgByte2 = (byte)((((combinedchr >> 8) & 0x0F) << 4) | ((combinedprg >> 8) & 0x0F));
                // Both headers start with the iNES signature "NES" followed by 0x1A. The NES 2.0
                // form fills bytes 8 to 11 and sets its last byte to 1.
                byte[] nesheader = { 0x4E, 0x45, 0x53, 0x1A, prgByte1, chrByte1, byteflag6, byteflag7, 0, 0, 0, 0, 0, 0, 0, 0 };
                byte[] nesheader2p0 = { 0x4E, 0x45, 0x53, 0x1A, prgByte1, chrByte1, byteflag6, byteflag7, byteflag8, prgByte2, byteflag10, byteflag11, 0, 0, 0, 1 };


                // Append mode adds to whatever filePath already holds. The header is written first
                // and the ROM data after it, so the order of these writes sets the file layout.
                FileStream outputstream = new FileStream(filePath, FileMode.Append, FileAccess.Write);

                if (cfg.force20Header) outputstream.Write(nesheader2p0, 0, nesheader2p0.Length);

                else outputstream.Write(nesheader, 0, nesheader.Length);
                outputstream.Flush();



                
                // The device is put into NES mode and given a second before the Init phase writes
                // any mapper register.
                SendUSBCommand(setupNES);
                Thread.Sleep(1000);

                // The Init phase runs once, with 0 for both bank numbers. Every register write the
                // script makes goes through WriteMapper.
                BankScriptEngine.ExecutePhase(BankScriptEngine.Phase.Init, 0, 0, scriptProgram,
                    (addr, val) => WriteMapper(addr, val));

                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();

                SetText("Dumping PRG...");

                // The whole PRG and CHR images are held in memory and written to the file only
                // once each is complete.
                byte[] prgoutputdata = new byte[prgSizeBytes];
                byte[] chroutputdata = new byte[chrSizeBytes];
           
                // The bar spans PRG and CHR bytes together, so CHR progress below is offset by
                // prgSizeBytes.
                progressBar1.BeginInvoke(new Action(() => { progressBar1.Maximum = prgSizeBytes + chrSizeBytes; }));
                progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = 0; }));

                int bank_num = 0;

                // Each outer pass selects one PRG bank through the script and reads PrgBankSize KB
                // of it. prgSizeBytes should be a multiple of the bank size, or the last read runs
                // past the array.
                for (int fullFile = 0; fullFile < prgSizeBytes; fullFile += PrgBankSize * 1024)
                {
                    // The Prg phase gets the current PRG bank number and 0 for CHR. bank_num
                    // counts from 0, so 512 KB read in 16 KB banks runs banks 0 to 31.
                    BankScriptEngine.ExecutePhase(BankScriptEngine.Phase.Prg, bank_num, 0, scriptProgram,
                        (addr, val) => WriteMapper(addr, val));

                    // Each request is one dumpCamerica command byte followed by the offset within
                    // the bank as decimal text ending in 'n'. A 16 KB bank takes 32 requests of
                    // 512 bytes, or 8 on the mini device.
                    for (int incoming = 0; incoming < (PrgBankSize * 1024); incoming += chunkSize)
                    {
                        myport.Write(dumpCamerica, 0, 1);
                        myport.Write(incoming + "n");

                        int bytesToRead = chunkSize;
                        progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = fullFile + incoming; }));

                        while (myport.BytesToRead < chunkSize) { Thread.Sleep(1); };

                        // At least chunkSize bytes are already buffered, so this read returns the
                        // full chunk and stores it at the bank's start plus the offset.
                        myport.Read(prgoutputdata, incoming + fullFile, bytesToRead);
                        if (isMini) { myport.Write("k"); }
                    }
                    bank_num++;
                }
                // The PRG image goes straight after the header, and the CHR image follows it.
                outputstream.Write(prgoutputdata, 0, prgoutputdata.Length);
                outputstream.Flush();
                AppendText("done!");

                bank_num = 0;

                // setupNES is sent again, followed by a one-second wait, between the PRG and CHR
                // passes. This time it goes directly to myport rather than through SendUSBCommand.
                myport.Write(setupNES, 0, 1);
                Thread.Sleep(1000);

                if (chrSizeBytes > 0)
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dumping CHR...");

                    for (int fullFile = 0; fullFile < chrSizeBytes; fullFile += ChrBankSize * 1024)
                    {
                        // The Chr phase gets 0 for PRG and the current CHR bank number, which
                        // counts from 0 again.
                        BankScriptEngine.ExecutePhase(BankScriptEngine.Phase.Chr, 0, bank_num, scriptProgram,
                            (addr, val) => WriteMapper(addr, val));

                        // CHR is read in 512-byte requests with readBankNES. On the mini device
                        // the end offset is also sent, and SerialWriteByte(1) follows each chunk.
                        // An 8 KB CHR bank takes 16 requests.
                        for (int incoming = 0; incoming < (ChrBankSize * 1024); incoming += 512)
                        {
                            myport.Write(readBankNES, 0, 1);
                            myport.Write(incoming + "n");
                            if (isMini) { myport.Write((incoming + 512) + "n"); }

                            int bytesToRead = 512;

                            progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = prgSizeBytes + fullFile + incoming; }));

                            while (myport.BytesToRead < 512) { Thread.Sleep(1); };

                            myport.Read(chroutputdata, incoming + fullFile, bytesToRead);
                            if (isMini) { SerialWriteByte(1); }
                        }
                        bank_num++;
                    }
                    outputstream.Write(chroutputdata, 0, chroutputdata.Length);
                    outputstream.Flush();
                    AppendText("done!");
                }

                // CHR-RAM boards skip the CHR block, so their file is only the header plus PRG.
                outputstream.Close();

                AppendText(Environment.NewLine);
                AppendText("Dump of '" + fileName + "' completed successfully!");
                stopWatch.Stop();
                TimeSpan ts = stopWatch.Elapsed;
                // The format uses arguments 1 to 3 only, so the text reads
                // minutes:seconds.hundredths. 2 min 5.376 s prints as 02:05.37.
                string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                AppendText(Environment.NewLine);
                AppendText("Elapsed Time: " + elapsedTime);
                if (!dontPlaySound.Checked) { playSimpleSound(); }
                RetroBlaster.myport.Close();
            }
            // Reached after a cancel as well as after a dump. The script-error path clears these
            // flags itself before it returns.
            isNES = false;
            busy = false;
        }

        /// <summary>
        /// Dumps PRG only from a board whose header marks mapper 163. The header gives 0 CHR banks,
        /// and PRG is read in 32 KB banks.
        /// </summary>
        private void NES_MAP163_dump(bool enable)
        {
            bool done = false;

            string prgInput = "0";

            string hassram = "N";

            int chunkSize = (isMini ? 2048 : 512);

            // The loop runs at most once; every path sets done or breaks.
            while (!done)
            {
                if (!gameFound)
                {
                    // Only the PRG size is asked for. Interaction.InputBox returns an empty string
                    // on cancel, and the check below treats that like a blank entry. hassram stays
                    // "N", so its part of the check always passes.
                    prgInput = Interaction.InputBox("Please enter the PRG file size, in KBytes.", "PRG File Size", "", -1, -1);

                    // short.TryParse rejects non-numeric text before Convert.ToInt16 uses it
                    // below.
                    if (string.IsNullOrEmpty(prgInput) || string.IsNullOrEmpty(hassram) || !short.TryParse(prgInput, out _))
                    {
                        done = true;
                        RetroBlaster.myport.Close();
                        MessageBox.Show("Input boxes cannot be left blank.");
                        break;
                    }
                }

                RetroBlaster.myport.DiscardInBuffer();
                RetroBlaster.myport.DiscardOutBuffer();

                // A known game supplies its size in bytes, otherwise the typed value is in KB.
                int prgSizeKb = ((gameFound) ? this.PRGSIZE / 1024 : Convert.ToInt16(prgInput));
                // PRG is counted in 16 KB units, so 1024 KB gives 64. Convert.ToByte throws for
                // counts above 255, which means sizes of 4096 KB or more.
                int combinedprg = ((prgSizeKb / 16));
                byte byteflag6 = 0x00;
                byte prgByte1 = Convert.ToByte(combinedprg);
                byte chrByte1 = Convert.ToByte(0);
                // 0x33 sets bit 0 (vertical mirroring), bit 1 (battery RAM) and mapper low nibble
                // 3. With 0xA0 in flags 7, the mapper reads 0xA3, which is 163.
                byteflag6 = 0x33;
                byte[] nesheader = { 0x4E, 0x45, 0x53, 0x1A, prgByte1, chrByte1, byteflag6, 0xA0, 0, 0, 0, 0, 0, 0, 0, 0 };

                FileStream outputstream = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                outputstream.Write(nesheader, 0, nesheader.Length);
                outputstream.Flush();

                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();

                SetText("Dumping PRG...");

                // setupNES is sent twice, with waits of 1000 ms and then 500 ms, before the first
                // register write.
                myport.Write(setupNES, 0, 1);
                Thread.Sleep(1000);

                int incoming = 0;
                int prgfileSize = prgSizeKb * 1024;
                byte[] prgoutputdata = new byte[prgfileSize];

                progressBar1.BeginInvoke(new Action(() => { progressBar1.Maximum = (prgfileSize); }));
                progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = 0; }));
                int bank_num = 0;
                myport.Write(setupNES, 0, 1);
                Thread.Sleep(500);
                // writeBankNES is followed by an address and then a value, each as decimal text
                // ending in 'n'. This write puts 7 at 21248 once, before the bank loop starts.
                myport.Write(writeBankNES, 0, 1);
                myport.Write("21248" + "n");
                myport.Write("7" + "n");

                // Each pass reads 32 KB (512 × 64), so the PRG size should be a multiple of 32 KB.
                // 1024 KB gives 32 passes, with bank_num running from 0 to 31.
                for (int fullFile = 0; fullFile < prgfileSize; fullFile += (512 * 64))
                {
                    // The bank number is split over two registers: bits 4-5 go to 20992 and bits
                    // 0-3 go to 20480. Bank 21 (0x15) writes 1 and then 5.
                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("20992" + "n");
                    myport.Write(((bank_num & 0x30) >> 4) + "n");
                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("20480" + "n");
                    myport.Write(((bank_num & 0x0F)) + "n");

                    // A 32 KB bank takes 64 requests of 512 bytes, or 16 on the mini device.
                    for (incoming = 0; incoming < (512 * 64); incoming += chunkSize)
                    {
                        myport.Write(dumpCamerica, 0, 1);
                        myport.Write(incoming + "n");
                        int bytesToRead = chunkSize;
                        progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = fullFile + incoming; }));
                        while (myport.BytesToRead < chunkSize) { Thread.Sleep(1); };
                        myport.Read(prgoutputdata, incoming + fullFile, bytesToRead);
                        if (isMini) { myport.Write("k"); }
                    }
                    bank_num++;
                }
                outputstream.Write(prgoutputdata, 0, prgoutputdata.Length);
                outputstream.Flush();
                outputstream.Close();
                AppendText("done!");
                Thread.Sleep(3000);

                // The expected length is the 16-byte header plus PRG, with no CHR. Because the
                // stream appends, a file that already held data also fails this check.
                if (((new FileInfo(filePath)).Length != ((prgfileSize) + (0) + 16)))
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");
                    stopWatch.Stop();
                    TimeSpan ts = stopWatch.Elapsed;
                    string failTime = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + failTime);
                    RetroBlaster.myport.Close();
                    done = true;
                    break;
                }

                AppendText(Environment.NewLine);
                AppendText("Dump of '" + fileName + "' completed successfully!");
                stopWatch.Stop();
                TimeSpan elapsed = stopWatch.Elapsed;
                string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}", elapsed.Hours, elapsed.Minutes, elapsed.Seconds, elapsed.Milliseconds / 10);
                AppendText(Environment.NewLine);
                AppendText("Elapsed Time: " + elapsedTime);
                if (!dontPlaySound.Checked) { playSimpleSound(); }
                RetroBlaster.myport.Close();
                // Setting done ends the loop after a single pass.
                done = true;
            }
            isNES = false;
            busy = false;
        }

        /// <summary>
        /// Dumps a mapper 69 board. The header's 0x50 (0x52 with battery)/0x40 flags give mapper
        /// 0x45 = 69 with horizontal mirroring.
        /// </summary>
        private void NES_MAP69_dump(bool enable)
        {
            bool done = false;

            string prgInput = "0";

            string chrInput = "0";

            string hassram = "N";

            int chunkSize = (isMini ? 2048 : 512);

            while (!done)
            {
                // When gameFound is set, the stored sizes and HASRAM are used and no questions are
                // asked.
                if (!gameFound)
                {
                    prgInput = Interaction.InputBox("Please enter the PRG file size, in KBytes.", "PRG File Size", "", -1, -1);
                    chrInput = Interaction.InputBox("Please enter the CHR file size, in KBytes. Enter 0 if game uses CHR-RAM.", "CHR File Size", "", -1, -1);
                    // Only "y" or "Y" counts as yes below; any other non-empty answer means no
                    // battery RAM.
                    hassram = Interaction.InputBox("Does this game use SRAM for battery-backed saving? Y for Yes, N for No.", "SRAM Saving", "", -1, -1);

                    // A cancelled box returns an empty string, and both sizes must parse as short.
                    // A blank or non-numeric entry ends the job here, before any header is
                    // written.
                    if (string.IsNullOrEmpty(prgInput) || string.IsNullOrEmpty(chrInput) || string.IsNullOrEmpty(hassram) || !short.TryParse(prgInput, out _) || !short.TryParse(chrInput, out _))
                    {
                        done = true;
                        RetroBlaster.myport.Close();
                        MessageBox.Show("Input boxes cannot be left blank.");
                        break;
                    }
                }

                RetroBlaster.myport.DiscardInBuffer();
                RetroBlaster.myport.DiscardOutBuffer();

                // Stored sizes are in bytes and typed sizes are in KB; both are turned into KB
                // here.
                int chrSizeKb = ((gameFound) ? this.CHRSIZE / 1024 : Convert.ToInt16(chrInput));
                int prgSizeKb = ((gameFound) ? this.PRGSIZE / 1024 : Convert.ToInt16(prgInput));
                // 256 KB of PRG gives 16 units and 256 KB of CHR gives 32. Convert.ToByte throws
                // for any count above 255.
                int combinedprg = ((prgSizeKb / 16));
                int combinedchr = ((chrSizeKb / 8));
                byte prgByte1 = Convert.ToByte(combinedprg);
                byte chrByte1 = Convert.ToByte(combinedchr);
                // Flags 6 is 0x52 with battery RAM and 0x50 without, as for mapper 19 below.
                byte byteflag6 = (gameFound ? HASRAM == 1 : (hassram == "y" | hassram == "Y")) ? (byte)0x52 : (byte)0x50;
                byte[] nesheader = { 0x4E, 0x45, 0x53, 0x1A, prgByte1, chrByte1, byteflag6, 0x40, 0, 0, 0, 0, 0, 0, 0, 0 };

                FileStream outputstream = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                outputstream.Write(nesheader, 0, nesheader.Length);
                outputstream.Flush();


                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();

                SetText("Dumping PRG...");

                myport.Write(setupNES, 0, 1);
                Thread.Sleep(1000);

                int incoming = 0;
                int prgfileSize = prgSizeKb * 1024;
                int chrfileSize = chrSizeKb * 1024;
                byte[] prgoutputdata = new byte[prgfileSize];
                byte[] chroutputdata = new byte[chrfileSize];

                progressBar1.BeginInvoke(new Action(() => { progressBar1.Maximum = (prgfileSize + chrfileSize); }));
                progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = 0; }));

                int bank_num = 0;
                // Register writes to this board come in pairs: a value at 32768 followed by a
                // value at 40960. This pair writes 8 and then 0, once, before any bank is read.
                myport.Write(setupNES, 0, 1);
                myport.Write(writeBankNES, 0, 1);
                myport.Write("32768" + "n");
                myport.Write("8" + "n");

                myport.Write(writeBankNES, 0, 1);
                myport.Write("40960" + "n");
                myport.Write("0" + "n");

                // PRG banks are 8 KB (512 × 16), so 256 KB takes 32 passes. Each pass writes 9 at
                // 32768 and then the bank number at 40960.
                for (int fullFile = 0; fullFile < prgfileSize; fullFile += (512 * 16))
                {
                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("32768" + "n");
                    myport.Write("9" + "n");

                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("40960" + "n");
                    myport.Write(bank_num + "n");

                    // setupNES is sent again after the bank writes and before the reads of each
                    // bank.
                    myport.Write(setupNES, 0, 1);
                    // An 8 KB bank takes 16 requests of 512 bytes, or 4 on the mini device.
                    for (incoming = 0; incoming < (512 * 16); incoming += chunkSize)
                    {
                        myport.Write(dumpCamerica, 0, 1);
                        myport.Write(incoming + "n");
                        int bytesToRead = chunkSize;
                        progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = fullFile + incoming; }));
                        while (myport.BytesToRead < chunkSize) { Thread.Sleep(1); };
                        myport.Read(prgoutputdata, incoming + fullFile, bytesToRead);
                        if (isMini) { myport.Write("k"); }
                    }
                    bank_num++;
                }
                outputstream.Write(prgoutputdata, 0, prgoutputdata.Length);
                outputstream.Flush();
                AppendText("done!");
                AppendText(Environment.NewLine);
                AppendText("Dumping CHR...");

                bank_num = 0;

                // CHR banks are 1 KB. Each is selected by writing 0 at 32768 and the bank number
                // at 40960, then read as two 512-byte requests. 256 KB of CHR takes 256 passes,
                // with bank_num running from 0 to 255.
                for (int fullFile = 0; fullFile < chrfileSize; fullFile += (1024))
                {
                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("32768" + "n");
                    myport.Write("0" + "n");

                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("40960" + "n");
                    myport.Write((bank_num) + "n");
                    for (incoming = 0; incoming < (1024); incoming += 512)
                    {
                        myport.Write(readBankNES, 0, 1);
                        myport.Write(incoming + "n");
                        // The mini device is also sent the end offset of each request.
                        if (isMini) { myport.Write((incoming + 512) + "n"); }
                        int bytesToRead = 512;
                        progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = prgfileSize + fullFile + incoming; }));
                        while (myport.BytesToRead < 512) { Thread.Sleep(1); };
                        myport.Read(chroutputdata, incoming + fullFile, bytesToRead);
                        if (isMini) { SerialWriteByte(1); }
                    }
                    bank_num++;
                    Thread.Sleep(1);
                }
                outputstream.Write(chroutputdata, 0, chroutputdata.Length);
                outputstream.Flush();
                outputstream.Close();
                AppendText("done!");
                Thread.Sleep(3000);

                // The expected length is header plus PRG plus CHR. With 256 KB of each, that is
                // 524304 bytes.
                if (((new FileInfo(filePath)).Length != ((prgfileSize) + (chrfileSize) + 16)))
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");
                    stopWatch.Stop();
                    TimeSpan ts = stopWatch.Elapsed;
                    string failTime = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + failTime);
                    RetroBlaster.myport.Close();
                    done = true;
                    break;
                }

                AppendText(Environment.NewLine);
                AppendText("Dump of '" + fileName + "' completed successfully!");
                stopWatch.Stop();
                TimeSpan elapsed = stopWatch.Elapsed;
                string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}", elapsed.Hours, elapsed.Minutes, elapsed.Seconds, elapsed.Milliseconds / 10);
                AppendText(Environment.NewLine);
                AppendText("Elapsed Time: " + elapsedTime);
                if (!dontPlaySound.Checked) { playSimpleSound(); }
                RetroBlaster.myport.Close();
                done = true;
            }
            isNES = false;
            busy = false;
        }

        /// <summary>
        /// Dumps a board whose header marks mapper 19. Flags 6 is 0x30, or 0x32 with battery RAM,
        /// and flags 7 is 0x10, so the mapper reads 0x13 and bit 0 leaves mirroring horizontal. PRG
        /// and CHR are both read in 8 KB passes.
        /// </summary>
        private void NES_MAP19_dump(bool enable)
        {
            bool done = false;

            string prgInput = "0";

            string chrInput = "0";

            string hassram = "N";


            int chunkSize = (isMini ? 2048 : 512);

            while (!done)
            {
                if (!gameFound)
                {
                    prgInput = Interaction.InputBox("Please enter the PRG file size, in KBytes.", "PRG File Size", "", -1, -1);
                    chrInput = Interaction.InputBox("Please enter the CHR file size, in KBytes. Enter 0 if game uses CHR-RAM.", "CHR File Size", "", -1, -1);
                    hassram = Interaction.InputBox("Does this game use SRAM for battery-backed saving? Y for Yes, N for No.", "SRAM Saving", "", -1, -1);

                    if (string.IsNullOrEmpty(prgInput) || string.IsNullOrEmpty(chrInput) || string.IsNullOrEmpty(hassram) || !short.TryParse(prgInput, out _) || !short.TryParse(chrInput, out _))
                    {
                        done = true;
                        RetroBlaster.myport.Close();
                        MessageBox.Show("Input boxes cannot be left blank.");
                        break;
                    }
                }

                RetroBlaster.myport.DiscardInBuffer();
                RetroBlaster.myport.DiscardOutBuffer();

                int chrSizeKb = ((gameFound) ? this.CHRSIZE / 1024 : Convert.ToInt16(chrInput));
                int prgSizeKb = ((gameFound) ? this.PRGSIZE / 1024 : Convert.ToInt16(prgInput));
                int combinedprg = ((prgSizeKb / 16));
                int combinedchr = ((chrSizeKb / 8));
                byte byteflag6 = 0x00;
                byte prgByte1 = Convert.ToByte(combinedprg);
                byte chrByte1 = Convert.ToByte(combinedchr);
                // Battery RAM comes from the typed answer when the game is unknown and from HASRAM
                // otherwise. Only "y", "Y" or HASRAM == 1 sets bit 1.
                if (!gameFound) { if (hassram == "y" | hassram == "Y") { byteflag6 = 0x32; } else { byteflag6 = 0x30; } }
                else if (HASRAM == 1) { byteflag6 = 0x32; } else { byteflag6 = 0x30; }

                byte[] nesheader = { 0x4E, 0x45, 0x53, 0x1A, prgByte1, chrByte1, byteflag6, 0x10, 0, 0, 0, 0, 0, 0, 0, 0 };

                FileStream outputstream = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                outputstream.Write(nesheader, 0, nesheader.Length);
                outputstream.Flush();

                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();

                SetText("Dumping PRG...");

                myport.Write(setupNES, 0, 1);
                Thread.Sleep(1000);

                int incoming = 0;
                int prgfileSize = prgSizeKb * 1024;
                int chrfileSize = chrSizeKb * 1024;
                byte[] prgoutputdata = new byte[prgfileSize];
                byte[] chroutputdata = new byte[chrfileSize];

                progressBar1.BeginInvoke(new Action(() => { progressBar1.Maximum = (prgfileSize + chrfileSize); }));
                progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = 0; }));

                int bank_num = 0;
                myport.Write(setupNES, 0, 1);

                // Writes 0 at 57344 sixty-four times before the first bank is selected.
                for (int i = 0; i < 64; i++)
                {
                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("57344" + "n");
                    myport.Write("0" + "n");
                }

                // Each 8 KB pass writes the bank number at 57344 and sends setupNES again before
                // reading. 512 KB of PRG gives 64 passes.
                for (int fullFile = 0; fullFile < prgfileSize; fullFile += (512 * 16))
                {
                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("57344" + "n");
                    myport.Write(bank_num + "n");

                    myport.Write(setupNES, 0, 1);
                    // An 8 KB bank takes 16 requests of 512 bytes, or 4 on the mini device.
                    for (incoming = 0; incoming < (512 * 16); incoming += chunkSize)
                    {
                        myport.Write(dumpCamerica, 0, 1);
                        myport.Write(incoming + "n");
                        int bytesToRead = chunkSize;
                        progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = fullFile + incoming; }));
                        while (myport.BytesToRead < chunkSize) { Thread.Sleep(1); };
                        myport.Read(prgoutputdata, incoming + fullFile, bytesToRead);
                        if (isMini) { myport.Write("k"); }
                    }
                    bank_num++;
                }
                outputstream.Write(prgoutputdata, 0, prgoutputdata.Length);
                outputstream.Flush();
                AppendText("done!");
                AppendText(Environment.NewLine);
                AppendText("Dumping CHR...");

                // Before CHR is read, 192 is written at 59392 sixty-five times in all: 64 in this
                // loop and one more after it.
                for (int i = 0; i < 64; i++)
                {
                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("59392" + "n");
                    myport.Write("192" + "n");
                }
                myport.Write(writeBankNES, 0, 1);
                myport.Write("59392" + "n");
                myport.Write("192" + "n");

                bank_num = 0;

                // Each pass fills 8 KB of CHR through eight registers spaced 2048 apart, from
                // 32768 to 47104, which get consecutive bank numbers. The first pass writes 0 to 7
                // and the second 8 to 15. The whole 8 KB window is then read as 16 requests of 512
                // bytes.
                for (int fullFile = 0; fullFile < chrfileSize; fullFile += (1024 * 8))
                {
                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("32768" + "n");
                    myport.Write((bank_num) + "n");

                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("34816" + "n");
                    myport.Write((bank_num + 1) + "n");

                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("36864" + "n");
                    myport.Write((bank_num + 2) + "n");

                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("38912" + "n");
                    myport.Write((bank_num + 3) + "n");

                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("40960" + "n");
                    myport.Write((bank_num + 4) + "n");

                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("43008" + "n");
                    myport.Write((bank_num + 5) + "n");

                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("45056" + "n");
                    myport.Write((bank_num + 6) + "n");

                    myport.Write(writeBankNES, 0, 1);
                    myport.Write("47104" + "n");
                    myport.Write((bank_num + 7) + "n");

                    for (incoming = 0; incoming < 1024 * 8; incoming += 512)
                    {
                        myport.Write(readBankNES, 0, 1);
                        myport.Write(incoming + "n");
                        if (isMini) { myport.Write((incoming + 512) + "n"); }
                        int bytesToRead = 512;
                        progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = prgfileSize + fullFile + incoming; }));
                        while (myport.BytesToRead < 512) { Thread.Sleep(1); };
                        myport.Read(chroutputdata, incoming + fullFile, bytesToRead);
                        if (isMini) { SerialWriteByte(1); }
                    }
                    // bank_num steps by 8 because each pass uses eight banks.
                    bank_num += 8;
                    Thread.Sleep(1);
                }
                outputstream.Write(chroutputdata, 0, chroutputdata.Length);
                outputstream.Flush();
                outputstream.Close();
                AppendText("done!");
                Thread.Sleep(3000);

                // The same size check as above: 256 KB of PRG and 128 KB of CHR should give 393232
                // bytes.
                if (((new FileInfo(filePath)).Length != ((prgfileSize) + (chrfileSize) + 16)))
                {
                    AppendText(Environment.NewLine);
                    AppendText("Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");
                    stopWatch.Stop();
                    TimeSpan ts = stopWatch.Elapsed;
                    string failTime = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + failTime);
                    RetroBlaster.myport.Close();
                    done = true;
                    break;
                }

                AppendText(Environment.NewLine);
                AppendText("Dump of '" + fileName + "' completed successfully!");
                stopWatch.Stop();
                TimeSpan elapsed = stopWatch.Elapsed;
                string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}", elapsed.Hours, elapsed.Minutes, elapsed.Seconds, elapsed.Milliseconds / 10);
                AppendText(Environment.NewLine);
                AppendText("Elapsed Time: " + elapsedTime);
                if (!dontPlaySound.Checked) { playSimpleSound(); }
                RetroBlaster.myport.Close();
                done = true;
            }
            // The flags are cleared after an input failure, a size failure and a success alike.
            isNES = false;
            busy = false;
        }
    }
}
