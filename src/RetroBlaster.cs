using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace RetroBlaster2._0._1
{
    public partial class RetroBlaster : Form
    {
        #region NES_CUSTOM_SRAM_DUMP

        /// <summary>
        /// Reads the cartridge's PRG-RAM through the user's banking script and appends it to
        /// filePath. The enable argument is never read. isNES and busy are cleared on every path
        /// that reaches the end, and by the script-error path before it returns.
        /// </summary>
        private void NES_CUSTOM_SRAM_DUMP(bool enable)
        {
            bool userCancelled = false;
            // Each read request returns one block: 2048 bytes on the Mini, 512 on the other
            // programmer. Both sizes divide the 8192-byte window evenly, so a bank is 4 or 16
            // requests.
            int blockSize = isMini ? 2048 : 512;

            NesDumpConfig config = new NesDumpConfig();
            DialogResult dlgResult = DialogResult.Cancel;
            // The dialog has to be shown on the UI thread, because this method can run on a worker
            // thread. Invoke blocks until the dialog closes, so dlgResult is set before it is
            // tested.
            if (InvokeRequired)
            {
                Invoke((Action)(() =>
                {
                    using (var dlg = new NesDumpConfigDialog(config, NesScriptDialogMode.RamOnly))
                        dlgResult = dlg.ShowDialog(this);
                }));
            }
            else
            {
                using (var dlg = new NesDumpConfigDialog(config, NesScriptDialogMode.RamOnly))
                    dlgResult = dlg.ShowDialog(this);
            }

            // On cancel the port is closed here, but the script is still parsed below. A parse
            // error then shows its message box and ends the job with the flags cleared.
            if (dlgResult != DialogResult.OK)
            {
                userCancelled = true;
                myport.Close();
            }

            List<BankScriptEngine.ScriptInstruction> prgScript;
            try
            {
                // Parsing happens before any serial traffic, so a bad script never leaves the
                // mapper half-configured.
                prgScript = BankScriptEngine.Parse(config.MapperScript);
                BankScriptEngine.CheckPhases(prgScript, BankScriptEngine.Phase.Init, BankScriptEngine.Phase.Ram, BankScriptEngine.Phase.Finish);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Script error:\n\n" + ex.Message);
                isNES = false;
                busy = false;
                myport.Close();
                return;
            }

            if (!userCancelled)
            {
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();
                // For example, PrgRamKb = 32 gives ramSize 32768 and four 8 KB banks. A size that
                // is not a multiple of 8 KB leaves the tail of romBytes zero, and those zeros are
                // still written to the file.
                int ramSize = config.PrgRamKb * 1024;

                FileStream fs;

                // FileMode.Append adds to an existing file instead of replacing it, so dumping
                // twice to the same path doubles its length.
                fs = new FileStream(filePath, FileMode.Append, FileAccess.Write);

                SendUSBCommand(setupNES);
                // Gives the programmer time to switch into NES mode before any mapper writes
                // arrive.
                System.Threading.Thread.Sleep(1000);
                // The Init phase runs once, before any bank is selected.
                BankScriptEngine.ExecutePhase(BankScriptEngine.Phase.Init, 0, 0, prgScript,
                    (addr, val) => WriteMapper(addr, val));

                System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
                watch.Start();
                // iter is passed to the Ram phase as the bank index, so the script selects bank 0,
                // then 1, and so on. It rises in step with curBank.
                int iter = 0; //ensures we start at the first bank
                // bankOffset is the byte offset of the current bank within romBytes: 0, 0x2000,
                // 0x4000 and so on.
                int bankOffset = 0;

                SetText("Dumping PRG-RAM...");

                byte[] romBytes = new byte[ramSize];

                progressBar1.BeginInvoke((Action)(() => progressBar1.Maximum = ramSize));
                progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 0));

                for (int curBank = 0; curBank < (config.PrgRamKb / 8); curBank++)
                {
                    // The script switches in bank iter before its 8 KB window is read.
                    BankScriptEngine.ExecutePhase(BankScriptEngine.Phase.Ram, iter, 0, prgScript,
                        (addr, val) => WriteMapper(addr, val));

                    // Standard 8 KB window at 0x6000
                    for (int curAddr = 0; curAddr < 8192; curAddr += blockSize)
                    {
                        if (isMini)
                            SerialWriteByte(0x83);
                        else
                            myport.Write(readGenericNesSram, 0, 1);

                        // The address is sent as decimal ASCII text ending in 'n'. For example,
                        // curAddr 512 sends "25088n", which is 0x6200.
                        myport.Write((curAddr + 0x6000) + "n");
                        int bytesToRead = blockSize;

                        progressBar1.BeginInvoke((Action)(() =>
                            progressBar1.Value = curAddr + bankOffset));

                        // Busy-waits until a whole block is buffered. There is no timeout, so a
                        // device that stops responding hangs this loop.
                        do
                            System.Threading.Thread.Sleep(1);
                        while (myport.BytesToRead < blockSize);

                        // Assumes one Read returns the full block, since the wait above guaranteed
                        // at least blockSize bytes are buffered.
                        myport.Read(romBytes, curAddr + bankOffset, bytesToRead);
                    }

                    bankOffset += 0x2000;
                    iter++;
                }

                // The whole image is written in one call after all banks are read, so an exception
                // mid-dump leaves nothing appended to the file.
                fs.Write(romBytes, 0, romBytes.Length);
                fs.Flush();

                AppendText("done!");
                fs.Close();

                // The Finish phase runs after the file is closed, while the port is still open.
                BankScriptEngine.ExecutePhase(BankScriptEngine.Phase.Finish, 0, 0, prgScript,
                    (addr, val) => WriteMapper(addr, val));

                AppendText(Environment.NewLine);
                AppendText("Dump of '" + fileName + "' completed successfully!");
                watch.Stop();
                TimeSpan ts = watch.Elapsed;
                // Format index 0 (Hours) is skipped, so the text reads mm:ss.cc. For example, 1
                // min 5.37 s shows as "01:05.37".
                string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}",
                    ts.Hours, ts.Minutes, ts.Seconds,
                    ts.Milliseconds / 10);
                AppendText(Environment.NewLine);
                AppendText("Elapsed Time: " + elapsedTime);
                // The sound plays when the checkbox is unchecked.
                if (dontPlaySound.Checked == false) { playSimpleSound(); }
                myport.Close();
            }

            isNES = false;
            busy = false;
        }

        /// <summary>
        /// Writes the save in nesgame to the cartridge's PRG-RAM through the user's banking script,
        /// as NES_CUSTOM_SRAM_DUMP reads it: the Init phase once, then for each 8 KB bank the Ram
        /// phase and that bank's part of the file to 0x6000-0x8000, then the Finish phase.
        /// </summary>
        private void NES_CUSTOM_SRAM_WRITE(bool enable)
        {
            NesDumpConfig config = new NesDumpConfig();
            DialogResult dlgResult = DialogResult.Cancel;
            Invoke((Action)(() =>
            {
                using (var dlg = new NesDumpConfigDialog(config, NesScriptDialogMode.RamOnly))
                    dlgResult = dlg.ShowDialog(this);
            }));
            List<BankScriptEngine.ScriptInstruction> script = null;
            try
            {
                script = BankScriptEngine.Parse(config.MapperScript);
                BankScriptEngine.CheckPhases(script, BankScriptEngine.Phase.Init, BankScriptEngine.Phase.Ram, BankScriptEngine.Phase.Finish);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Script error:\n\n" + ex.Message);
                dlgResult = DialogResult.Cancel;
            }
            if (dlgResult == DialogResult.OK && nesgame.Length != config.PrgRamKb * 1024)
            {
                MessageBox.Show("The selected save is an invalid file size. Size must be " + config.PrgRamKb * 1024 + " bytes.");
            }
            else if (dlgResult == DialogResult.OK)
            {
                SetText("Writing PRG-RAM, please wait...");
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();
                SendUSBCommand(setupNES);
                System.Threading.Thread.Sleep(1000);
                BankScriptEngine.ExecutePhase(BankScriptEngine.Phase.Init, 0, 0, script, WriteMapper);
                for (int bank = 0; bank < config.PrgRamKb / 8; bank++)
                {
                    BankScriptEngine.ExecutePhase(BankScriptEngine.Phase.Ram, bank, 0, script, WriteMapper);
                    StartGenericNesSramWrite();
                    myport.Write(nesgame, bank * 8192, 8192);
                }
                BankScriptEngine.ExecutePhase(BankScriptEngine.Phase.Finish, 0, 0, script, WriteMapper);
                AppendText(Environment.NewLine + "Write completed successfully!");
                AppendText(Environment.NewLine + "Finished writing '" + fileName + "'");
                if (dontPlaySound.Checked == false) { playSimpleSound(); }
            }
            myport.Close();
            isNES = false;
            busy = false;
        }
        #endregion 

        #region write_TGBlaster
        /// <summary>
        /// Flashes tg16game onto a Turbo Blaster card. Images of 1 MB or less are first padded or
        /// mirrored to 1.5 MB, or to 1 MB in the else-branch, so the address space is filled.
        /// </summary>
        private void write_TGBlaster(bool enable)
        {
            if (enable)
            {
                bool err = false;
                bool isSwapped = false;
                bool isMirrored = false;
                bool isPadded = false;
                bool isTBlaster = false;

                if (TG_BITSWAP.Checked)
                    isSwapped = true;

                // setupTG16 puts the programmer in TG16 mode. The following sleep lets it settle
                // before the ID query.
                myport.Write(setupTG16, 0, 1);

                System.Threading.Thread.Sleep(1000);

                myport.Write(idTGBlaster, 0, 1);
                System.Threading.Thread.Sleep(500);
                // Reads four ID bytes. ReadByte blocks until each byte arrives.
                int arIdA = myport.ReadByte();
                int arIdB = myport.ReadByte();
                int arIdC = myport.ReadByte();
                int arIdD = myport.ReadByte();

                // "X" gives uppercase hex without padding, so 0x0A becomes "A". The comparisons
                // below rely on that format.
                String IdA = arIdA.ToString("X");
                String IdB = arIdB.ToString("X");
                String IdC = arIdC.ToString("X");
                String IdD = arIdD.ToString("X");

                // A second ID byte of 0x7E marks a Turbo Blaster, and only that case leads to
                // writing.
                if (IdB == "7E")
                {
                    isTBlaster = true;
                }
                else if (!(IdA == "80" && IdB == "1A") && IdB != "6B")  //added 80-1A combination for some turbografx games
                {
                    SetText("Turbo Blaster not recognized. Normal HuCards cannot be rewritten!");
                    AppendText(Environment.NewLine);
                    AppendText("Error code: ");
                    AppendText(IdA + IdB + IdC + IdD);
                    AppendText(Environment.NewLine);
                    AppendText("Try reseating your Turbo Blaster in the slot, or email TalreLia support if issue persists.");
                    err = true;
                }

                if (isTBlaster)
                {
                    // The 1.5 MB (0x180000) buffer is the target for plain padding.
                    tg16gamepadded = new byte[1572864];
                    if (tg16game.Length <= 1048576)
                    {
                        System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
                        watch.Start();
                        int opBuffer = 0;

                        // Only a size that divides by 1024 gets a buffer size. Otherwise opBuffer
                        // stays 0, and err stops the write before any loop could step by 0.
                        if (tg16game.Length % 1024 == 0)
                        {
                            opBuffer = 0x80000; //512 KB Write Buffer
                        }
                        else
                        {
                            MessageBox.Show("The selected game is a invalid file size. Size must be divisible by 1024.");
                            err = true;
                        }

                        // A 128 KB image is repeated 12 times to fill 1.5 MB.
                        if (tg16game.Length == 0x20000)
                        {
                            for (int k = 0; k < 0x180000; k += 0x20000)
                                Array.ConstrainedCopy(tg16game, 0, tg16gamepadded, k, 0x20000);

                            isPadded = true;
                        }

                        if (tg16game.Length == 0x40000)
                        {
                            // A 256 KB image is repeated 6 times.
                            for (int k = 0; k < 0x180000; k += 0x40000)
                                Array.ConstrainedCopy(tg16game, 0, tg16gamepadded, k, 0x40000);

                            isPadded = true;
                        }

                        // A 384 KB image is treated as 256 KB + 128 KB. The first 256 KB is
                        // doubled into 0–0x80000, and the last 128 KB is repeated 8 times over
                        // 0x80000–0x180000.
                        if (tg16game.Length == 0x60000)
                        {
                            tg16gamemirrored = new byte[0x180000];
                            Array.ConstrainedCopy(tg16game, 0, tg16gamemirrored, 0, 0x40000);
                            Array.ConstrainedCopy(tg16game, 0, tg16gamemirrored, 0x40000, 0x40000);

                            for (int k = 0x80000; k < 0x180000; k += 0x20000)
                                Array.ConstrainedCopy(tg16game, 0x40000, tg16gamemirrored, k, 0x20000);

                            isMirrored = true;
                        }

                        if (tg16game.Length == 0x80000)
                        {
                            // A 512 KB image is repeated 3 times.
                            for (int k = 0; k < 0x180000; k += 0x80000)
                                Array.ConstrainedCopy(tg16game, 0, tg16gamepadded, k, 0x80000);

                            isPadded = true;
                        }

                        // A 768 KB image keeps its first 512 KB. Its two 128 KB tail blocks are
                        // laid out twice over 0x80000–0x100000, and then the first 512 KB repeats
                        // at 0x100000.
                        if (tg16game.Length == 0xC0000)
                        {
                            tg16gamemirrored = new byte[0x180000];
                            Array.ConstrainedCopy(tg16game, 0, tg16gamemirrored, 0, 0x80000);
                            Array.ConstrainedCopy(tg16game, 0x80000, tg16gamemirrored, 0x80000, 0x20000);
                            Array.ConstrainedCopy(tg16game, 0xA0000, tg16gamemirrored, 0xA0000, 0x20000);
                            Array.ConstrainedCopy(tg16game, 0x80000, tg16gamemirrored, 0xC0000, 0x20000);
                            Array.ConstrainedCopy(tg16game, 0xA0000, tg16gamemirrored, 0xE0000, 0x20000);
                            Array.ConstrainedCopy(tg16game, 0, tg16gamemirrored, 0x100000, 0x80000);
                            isMirrored = true;
                        }

                        // A 1 MB image is followed by a second copy of its first 512 KB.
                        if (tg16game.Length == 0x100000)
                        {
                            Array.ConstrainedCopy(tg16game, 0, tg16gamepadded, 0, 0x100000);
                            Array.ConstrainedCopy(tg16game, 0, tg16gamepadded, 0x100000, 0x80000);
                            isPadded = true;
                        }

                        if (!err)
                        {
                            AppendText(Environment.NewLine);
                            SetText("Erasing cart, please wait...");
                            myport.Write(eraseTG16, 0, 1);
                            // ReadChar blocks for the erase status. A value of 1 means success,
                            // and a failure ends the job before anything is written.
                            int status = myport.ReadChar();

                            if (status == 1)
                            {
                                AppendText(Environment.NewLine);
                                AppendText("Erase Successful");
                            }
                            else
                            {
                                AppendText(Environment.NewLine);
                                AppendText("Erase Failed");
                                myport.Close();
                                isTG16 = false;
                                busy = false;
                                return;
                            }

                            AppendText(Environment.NewLine);

                            AppendText("Writing cart, please wait...");
                            myport.DiscardOutBuffer();
                            int bankTG16 = 0;

                            // This fixed command sequence is sent to the card before the first
                            // bank is selected. Its values are sent as decimal text, like the
                            // addresses.
                            myport.Write(changeBankTG16, 0, 1);
                            myport.Write("1655876n");
                            myport.Write("85n");
                            myport.Write(changeBankTG16, 0, 1);
                            myport.Write("1655876n");
                            myport.Write("85n");
                            myport.Write(changeBankTG16, 0, 1);
                            myport.Write("1660245n");
                            myport.Write(bankTG16 + "n");



                            if (isSwapped)
                            {
                                myport.Write(writeTGBlasterSwapped, 0, 1);
                                int curBlock = 1;
                                // Progress and the loop bound use whichever buffer was prepared. A
                                // mirrored buffer takes priority over a padded one.
                                progressBar1.BeginInvoke((Action)(() => progressBar1.Maximum = isMirrored ? tg16gamemirrored.Length : isPadded ? tg16gamepadded.Length : tg16game.Length));
                                progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 0));

                                // Each pass writes one 512 KB bank at offset 0 of the bank window.
                                // For 1.5 MB that is 3 banks. A size that is not a multiple of 512
                                // KB would make the last Write run past the end of the array.
                                for (int k = 0; k < (isMirrored ? tg16gamemirrored.Length : isPadded ? tg16gamepadded.Length : tg16game.Length); k += opBuffer)
                                {
                                    progressBar1.BeginInvoke((Action)(() => progressBar1.Value = k));
                                    // "524288n" is opBuffer (0x80000) sent as decimal text.
                                    myport.Write("0n");
                                    myport.Write("524288n");

                                    if (isMirrored)
                                        myport.Write(tg16gamemirrored, k, opBuffer);
                                    else if (isPadded)
                                        myport.Write(tg16gamepadded, k, opBuffer);
                                    else
                                        myport.Write(tg16game, k, opBuffer);

                                    // The next bank is selected, and the write command re-armed,
                                    // only between blocks, never after the last one.
                                    if (curBlock < (isMirrored ? tg16gamemirrored.Length : isPadded ? tg16gamepadded.Length : tg16game.Length) / opBuffer)
                                    {
                                        bankTG16 += 1;
                                        myport.Write(changeBankTG16, 0, 1);
                                        myport.Write("1660245n");
                                        myport.Write(bankTG16 + "n");
                                        myport.Write(writeTGBlasterSwapped, 0, 1);
                                        curBlock += 1;
                                    }
                                }
                            }
                            else
                            {
                                // This branch is the same as the swapped branch above but uses the
                                // unswapped write command.
                                myport.Write(writeTGBlaster, 0, 1);
                                int curBlock = 1;
                                progressBar1.BeginInvoke((Action)(() => progressBar1.Maximum = isMirrored ? tg16gamemirrored.Length : isPadded ? tg16gamepadded.Length : tg16game.Length));
                                progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 0));

                                for (int k = 0; k < (isMirrored ? tg16gamemirrored.Length : isPadded ? tg16gamepadded.Length : tg16game.Length); k += opBuffer)
                                {
                                    progressBar1.BeginInvoke((Action)(() => progressBar1.Value = k));
                                    myport.Write("0n");
                                    myport.Write("524288n");

                                    if (isMirrored)
                                        myport.Write(tg16gamemirrored, k, opBuffer);
                                    else if (isPadded)
                                        myport.Write(tg16gamepadded, k, opBuffer);
                                    else
                                        myport.Write(tg16game, k, opBuffer);

                                    if (curBlock < (isMirrored ? tg16gamemirrored.Length : isPadded ? tg16gamepadded.Length : tg16game.Length) / opBuffer)
                                    {
                                        bankTG16 += 1;
                                        myport.Write(changeBankTG16, 0, 1);
                                        myport.Write("1660245n");
                                        myport.Write(bankTG16 + "n");
                                        myport.Write(writeTGBlaster, 0, 1);
                                        curBlock += 1;
                                    }
                                }
                            }

                            AppendText(Environment.NewLine);
                            AppendText("Write completed successfully!");
                            AppendText(Environment.NewLine);
                            AppendText("Finished writing '" + fileName + "'");
                            myport.Close();
                            watch.Stop();
                            TimeSpan ts = watch.Elapsed;
                            string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}",
                            ts.Hours, ts.Minutes, ts.Seconds,
                            ts.Milliseconds / 10);
                            AppendText(Environment.NewLine);
                            AppendText("Elapsed Time: " + elapsedTime);
                            if (dontPlaySound.Checked == false) { playSimpleSound(); }

                        }
                        else
                        {
                            myport.Close();
                        }
                    }
                    ////-------------------------------------------------------------------------------------------------------
                    ////-------------------------------------------------------------------------------------------------------
                    ////If 16 Megabit Game, Mirroring Not Needed
                    ////-------------------------------------------------------------------------------------------------------
                    ////-------------------------------------------------------------------------------------------------------
                    else if (tg16game.Length > 1048576)
                    {
                        System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
                        watch.Start();
                        int opBuffer = 0;

                        if (tg16game.Length % 1024 == 0)
                        {
                            opBuffer = 0x80000; //512 KB Write Buffer
                        }
                        else
                        {
                            MessageBox.Show("The selected game is a invalid file size. Size must be divisible by 1024.");
                            err = true;
                        }

                        if (!err)
                        {

                            AppendText(Environment.NewLine);
                            SetText("Erasing cart, please wait...");
                            myport.Write(eraseTG16, 0, 1);
                            int status = myport.ReadChar();

                            if (status == 1)
                            {
                                AppendText(Environment.NewLine);
                                AppendText("Erase Successful");
                            }
                            else
                            {
                                AppendText(Environment.NewLine);
                                AppendText("Erase Failed");
                                myport.Close();
                                isTG16 = false;
                                busy = false;
                                return;
                            }

                            AppendText(Environment.NewLine);

                            AppendText("Writing Turbo Blaster, please wait...");
                            myport.DiscardOutBuffer();
                            int bankTG16 = 0;

                            myport.Write(changeBankTG16, 0, 1);
                            myport.Write("1655876n");
                            myport.Write("85n");
                            myport.Write(changeBankTG16, 0, 1);
                            myport.Write("1655876n");
                            myport.Write("85n");
                            myport.Write(changeBankTG16, 0, 1);
                            myport.Write("1660245n");
                            myport.Write(bankTG16 + "n");


                            if (isSwapped)
                            {
                                myport.Write(writeTGBlasterSwapped, 0, 1);
                                int curBlock = 1;
                                progressBar1.BeginInvoke((Action)(() => progressBar1.Maximum = tg16game.Length));
                                progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 0));

                                // The length must be a multiple of 512 KB. A 1.5 MB image gives
                                // three banks, and any remainder would overrun the Write.
                                for (int k = 0; k < tg16game.Length; k += opBuffer)
                                {
                                    progressBar1.BeginInvoke((Action)(() => progressBar1.Value = k));
                                    myport.Write("0n");
                                    myport.Write("524288n");
                                    myport.Write(tg16game, k, opBuffer);

                                    if (curBlock < tg16game.Length / opBuffer)
                                    {
                                        bankTG16 += 1;
                                        myport.Write(changeBankTG16, 0, 1);
                                        myport.Write("1660245n");
                                        myport.Write(bankTG16 + "n");
                                        myport.Write(writeTGBlasterSwapped, 0, 1);
                                        curBlock += 1;
                                    }
                                }
                            }
                            else
                            {
                                myport.Write(writeTGBlaster, 0, 1);
                                int curBlock = 1;
                                progressBar1.BeginInvoke((Action)(() => progressBar1.Maximum = isMirrored ? tg16gamemirrored.Length : tg16game.Length));
                                progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 0));

                                // As in the swapped branch, each 512 KB bank is written at offset 0
                                // of the bank window. isMirrored is always false here.
                                for (int k = 0; k < (isMirrored ? tg16gamemirrored.Length : tg16game.Length); k += opBuffer)
                                {
                                    progressBar1.BeginInvoke((Action)(() => progressBar1.Value = k));
                                    myport.Write("0n");
                                    myport.Write(opBuffer + "n");

                                    if (isMirrored)
                                        myport.Write(tg16gamemirrored, k, opBuffer);
                                    else
                                        myport.Write(tg16game, k, opBuffer);

                                    if (curBlock < (isMirrored ? tg16gamemirrored.Length : tg16game.Length) / opBuffer)
                                    {
                                        bankTG16 += 1;
                                        myport.Write(changeBankTG16, 0, 1);
                                        myport.Write("1660245n");
                                        myport.Write(bankTG16 + "n");
                                        myport.Write(writeTGBlaster, 0, 1);
                                        curBlock += 1;
                                    }
                                }
                            }

                            AppendText(Environment.NewLine);

                            AppendText("Write completed successfully!");
                            AppendText(Environment.NewLine);
                            AppendText("Finished writing '" + fileName + "'");
                            myport.Close();
                            watch.Stop();
                            TimeSpan ts = watch.Elapsed;

                            string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}",
                            ts.Hours, ts.Minutes, ts.Seconds,
                            ts.Milliseconds / 10);
                            AppendText(Environment.NewLine);
                            AppendText("Elapsed Time: " + elapsedTime);
                            if (dontPlaySound.Checked == false) { playSimpleSound(); }
                        }
                        // The port is closed again after the success path already closed it.
                        myport.Close();
                    }

                }
                else
                {
                    //mirroring here
                    tg16gamemirrored = new byte[0x100000];

                    // A 384 KB image becomes 1 MB: the first 256 KB is doubled, and the last 128
                    // KB is repeated 4 times.
                    if (tg16game.Length == 393216)
                    {
                        Array.ConstrainedCopy(tg16game, 0, tg16gamemirrored, 0, 0x40000);
                        Array.ConstrainedCopy(tg16game, 0, tg16gamemirrored, 0x40000, 0x40000);

                        for (int k = 0x80000; k < 0x100000; k += 0x20000)
                            Array.ConstrainedCopy(tg16game, 0x40000, tg16gamemirrored, k, 0x20000);

                        isMirrored = true;
                    }

                    // A 768 KB image keeps its first 512 KB, and its two 128 KB tail blocks are
                    // laid out twice to fill 1 MB.
                    if (tg16game.Length == 786432)
                    {
                        Array.ConstrainedCopy(tg16game, 0, tg16gamemirrored, 0, 0x80000);
                        Array.ConstrainedCopy(tg16game, 0x80000, tg16gamemirrored, 0x80000, 0x20000);
                        Array.ConstrainedCopy(tg16game, 0xA0000, tg16gamemirrored, 0xA0000, 0x20000);
                        Array.ConstrainedCopy(tg16game, 0x80000, tg16gamemirrored, 0xC0000, 0x20000);
                        Array.ConstrainedCopy(tg16game, 0xA0000, tg16gamemirrored, 0xE0000, 0x20000);
                        isMirrored = true;
                    }

                    if (tg16game.Length <= 1048576)
                    {
                        System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
                        watch.Start();
                        byte[] padROM = new byte[0x100000];
                        // padROM is filled by whole repeats only. For example, 1 MB / 384 KB = 2
                        // copies, leaving the tail zero, which is why the 384 KB and 768 KB sizes
                        // use the mirrored buffer instead. A zero-length tg16game makes this
                        // division throw.
                        for (int i = 0; i < (padROM.Length / tg16game.Length); i++)
                        {
                            Array.ConstrainedCopy(tg16game, 0, padROM, tg16game.Length * i, tg16game.Length);
                        }
                        int buffer = 0;

                        if (padROM.Length % 1024 == 0)
                        {
                            // Writes go in 2 KB chunks on the Mini and 128 KB chunks otherwise.
                            // Both divide 1 MB evenly.
                            buffer = isMini ? 0x800 : 0x20000;
                        }
                        else
                        {
                            MessageBox.Show("The selected game is a invalid file size. Size must be divisible by 1024.");
                            err = true;
                        }

                        if (!err)
                        {
                            AppendText(Environment.NewLine);
                            SetText("Erasing Turbo Blaster...");

                            myport.Write(eraseTG16, 0, 1);
                            int status = myport.ReadChar();
                            if (status == 1)
                            {
                                AppendText("OK!");
                            }
                            else
                            {
                                AppendText("Failed!");
                                myport.Close();
                                isTG16 = false;
                                busy = false;
                                return;
                            }
                            myport.DiscardOutBuffer();

                            if (isSwapped)
                            {
                                AppendText(Environment.NewLine);
                                AppendText("Region patching...");

                                if (isMirrored)
                                {
                                    // In the swapped mode, every match of the 5-byte sequence has
                                    // the byte right after it set to 0x80. The bound stops i + 5
                                    // from indexing past the array end.
                                    for (int i = 0; i < tg16gamemirrored.Length - 5; i++)
                                    {
                                        if (tg16gamemirrored[i] == 0xAD && tg16gamemirrored[i + 1] == 0x00 && tg16gamemirrored[i + 2] == 0x10 && tg16gamemirrored[i + 3] == 0x29 && tg16gamemirrored[i + 4] == 0x40)
                                        {
                                            Array.ConstrainedCopy(new byte[] { 0x80 }, 0, tg16gamemirrored, i + 5, 1);
                                        }
                                    }
                                }
                                else
                                {
                                    for (int i = 0; i < padROM.Length - 5; i++)
                                    {
                                        if (padROM[i] == 0xAD && padROM[i + 1] == 0x00 && padROM[i + 2] == 0x10 && padROM[i + 3] == 0x29 && padROM[i + 4] == 0x40)
                                        {
                                            Array.ConstrainedCopy(new byte[] { 0x80 }, 0, padROM, i + 5, 1);
                                        }
                                    }
                                }

                                AppendText("OK!");

                                AppendText(Environment.NewLine);
                                AppendText("Writing...");
                                myport.Write(writeTGBlasterSwapped, 0, 1);
                                int curBlock = 1;

                                progressBar1.BeginInvoke((Action)(() => progressBar1.Maximum = isMirrored ? tg16gamemirrored.Length : padROM.Length));
                                progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 0));

                                for (int k = 0; k < (isMirrored ? tg16gamemirrored.Length : padROM.Length); k += buffer)
                                {
                                    progressBar1.BeginInvoke((Action)(() => progressBar1.Value = k));
                                    // Each chunk is sent as decimal text for its offset and
                                    // length, followed by the chunk's raw bytes.
                                    myport.Write(k + "n");
                                    myport.Write(buffer + "n");

                                    if (isMirrored)
                                        myport.Write(tg16gamemirrored, k, buffer);
                                    else
                                        myport.Write(padROM, k, buffer);

                                    if (isMini) { //Mini occasionally drops an incoming write. This ensures it's acknowladging the writes before continuing.
                                        // The acknowledgement is read and discarded. It only paces
                                        // the host so the Mini does not drop a chunk.
                                        int ack = myport.ReadChar();
                                    }                                    

                                    // The write command is re-sent before every chunk except the
                                    // first, since it was already sent before the loop.
                                    if (curBlock < (isMirrored ? tg16gamemirrored.Length : padROM.Length) / buffer)
                                    {
                                        myport.Write(writeTGBlasterSwapped, 0, 1);
                                        curBlock += 1;
                                    }
                                }

                            }
                            else
                            {
                                AppendText(Environment.NewLine);
                                AppendText("Writing...");
                                myport.Write(writeTGBlaster, 0, 1);
                                int curBlock = 1;

                                progressBar1.BeginInvoke((Action)(() => progressBar1.Maximum = isMirrored ? tg16gamemirrored.Length : padROM.Length));
                                progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 0));

                                for (int k = 0; k < (isMirrored ? tg16gamemirrored.Length : padROM.Length); k += buffer)
                                {
                                    progressBar1.BeginInvoke((Action)(() => progressBar1.Value = k));
                                    myport.Write(k + "n");
                                    myport.Write(buffer + "n");

                                    if (isMirrored)
                                        myport.Write(tg16gamemirrored, k, buffer);
                                    else
                                        myport.Write(padROM, k, buffer);

                                    if (isMini){
                                        int ack = myport.ReadChar();
                                    }                                    

                                    if (curBlock < (isMirrored ? tg16gamemirrored.Length : padROM.Length) / buffer)
                                    {
                                        myport.Write(writeTGBlaster, 0, 1);
                                        curBlock += 1;
                                    }
                                }
                            }

                            AppendText("OK!");
                            AppendText(Environment.NewLine);
                            AppendText("Finished writing '" + fileName + "'");
                            myport.Close();
                            watch.Stop();
                            TimeSpan ts = watch.Elapsed;

                            string elapsedTime = String.Format("{1:00}:{2:00}.{3:00}",
                            ts.Hours, ts.Minutes, ts.Seconds,
                            ts.Milliseconds / 10);
                            AppendText(Environment.NewLine);
                            AppendText("Elapsed Time: " + elapsedTime);
                            if (dontPlaySound.Checked == false) { playSimpleSound(); }
                        }
                        else
                        {
                            myport.Close();
                        }
                    }

                }
                // Runs on every path through the enable branch, so the port ends closed even when
                // no write happened. isTG16 and busy are cleared the same way.
                myport.Close();
                isTG16 = false;
                busy = false;

            }

        }
        #endregion

       
    }
}
