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
        /// Loads an MMC1 register: five writes to its address, each carrying one bit of the value
        /// in bit 0, lowest bit first. For 0x0C the writes are 0, 0, 1, 1, 0.
        /// </summary>
        private void NES_MMC1_Register(int address, int value)
        {
            for (int i = 0; i < 5; i++)
            {
                nesCommand(address, (value >> i) & 1);
            }
        }

        /// <summary>
        /// Waits until a whole block is buffered, reads it into buffer at offset, and on the Mini
        /// acknowledges it so that the next one comes.
        /// </summary>
        private void NES_ReadBlock(byte[] buffer, int offset, int size)
        {
            do
            {
                Thread.Sleep(1);
            } while (myport.BytesToRead < size);

            myport.Read(buffer, offset, size);
            if (isMini)
            {
                SerialWriteByte(1);
            }
        }

        /// <summary>
        /// Reports a finished dump: a file of another length than expected is a failed dump. The
        /// elapsed time follows, and the sound plays after a good dump when the box is unchecked.
        /// </summary>
        private void NES_DumpReport(long expectedLength, Stopwatch watch)
        {
            AppendText(Environment.NewLine);
            bool good = new FileInfo(filePath).Length == expectedLength;
            AppendText(good ? "Dump of '" + fileName + "' completed successfully!" : "Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");
            watch.Stop();
            TimeSpan ts = watch.Elapsed;
            AppendText(Environment.NewLine);
            AppendText("Elapsed Time: " + String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10));
            if (good && dontPlaySound.Checked == false)
            {
                playSimpleSound();
            }
        }


        /// <summary>
        /// Dumps an MMC1 board: PRG in 16 KB banks read at $8000, then CHR in 8 KB banks read at
        /// PPU $0000. 512 KB boards take the 256 KB half from bit 4 of CHR bank 0.
        /// </summary>
        private void NES_MMC1_dump(bool enable)
        {
            bool exit = false;
            string prgInput = "0";
            string chrInput = "0";
            string sramInput = "N";

            if (gameFound == false)
            {
                prgInput = Interaction.InputBox("Please enter the PRG file size, in KBytes.", "PRG File Size", "", -1, -1);
                chrInput = Interaction.InputBox("Please enter the CHR file size, in KBytes. Enter 0 if game uses CHR-RAM.", "CHR File Size", "", -1, -1);
                sramInput = Interaction.InputBox("Does this game use SRAM for battery-backed saving? Y for Yes, N for No.", "SRAM Saving", "", -1, -1);

                if (string.IsNullOrEmpty(prgInput) || string.IsNullOrEmpty(chrInput) || string.IsNullOrEmpty(sramInput))
                {
                    exit = true;
                    MessageBox.Show("Input boxes cannot be left blank.");
                }
            }
            if (exit == false)
            {
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                int prgsize = gameFound ? PRGSIZE / 1024 : Convert.ToInt16(prgInput);
                int chrsize = gameFound ? CHRSIZE / 1024 : Convert.ToInt16(chrInput);
                bool battery = gameFound ? HASRAM == 1 : (sramInput == "Y" || sramInput == "y");

                // 0x10 is mapper 1 in byte 6; 0x12 also sets the battery-backed RAM bit.
                byte[] header = { 0x4E, 0x45, 0x53, 0x1A, Convert.ToByte(prgsize / 16), Convert.ToByte(chrsize / 8), (byte)(battery ? 0x12 : 0x10), 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

                FileStream fs = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                fs.Write(header, 0, header.Length);
                fs.Flush();

                Stopwatch mywatch = new Stopwatch();
                mywatch.Start();

                SetText("Dumping PRG...");
                myport.Write(setupNES, 0, 1);
                Thread.Sleep(1000);
                myport.Write(setup_MMC1, 0, 1);
                myport.Write(setupNES, 0, 1);

                // A value with bit 7 set resets the shift register. The control register then gets
                // 16 KB PRG banks at $8000 with the last bank fixed at $C000, and 8 KB CHR banks.
                nesCommand(32768, 128);
                NES_MMC1_Register(32768, 0x0C);

                int bufferSize = isMini ? 2048 : 512;
                int incoming = 0;
                int prgfileSize = prgsize * 1024;
                int chrfileSize = chrsize * 1024;
                byte[] prgarray = new byte[prgfileSize];
                byte[] chrarray = new byte[chrfileSize];

                progressBar1.BeginInvoke(new Action(() => progressBar1.Maximum = prgfileSize + chrfileSize));
                progressBar1.BeginInvoke(new Action(() => progressBar1.Value = 0));

                int Bank = 0;
                int fullFile = 0;
                while (fullFile < prgfileSize)
                {
                    if (prgsize > 256)
                    {
                        NES_MMC1_Register(40960, Bank & 0x10);
                    }
                    // PRG bank register at $E000. Bit 4 stays clear, which keeps PRG-RAM enabled.
                    NES_MMC1_Register(57344, Bank & 0x0F);

                    incoming = 0;
                    while (incoming < 16384)
                    {
                        myport.Write(dumpCamerica, 0, 1);
                        myport.Write(incoming.ToString() + "n");

                        progressBar1.BeginInvoke(new Action(() => progressBar1.Value = fullFile + incoming));

                        NES_ReadBlock(prgarray, incoming + fullFile, bufferSize);
                        incoming = incoming + bufferSize;
                    }
                    Bank = Bank + 1;
                    fullFile = fullFile + 16384;
                }

                fs.Write(prgarray, 0, prgarray.Length);
                fs.Flush();
                AppendText("done!");

                if (chrfileSize > 0)
                {
                    myport.Write(setupNES, 0, 1);
                    Thread.Sleep(1000);
                    AppendText(Environment.NewLine);
                    AppendText("Dumping CHR...");

                    Bank = 0;
                    fullFile = 0;
                    while (fullFile < chrfileSize)
                    {
                        // In 8 KB mode CHR bank 0 ignores bit 0, so 8 KB bank n is value 2n.
                        NES_MMC1_Register(40960, Bank * 2);

                        incoming = 0;
                        while (incoming < 8192)
                        {
                            myport.Write(readBankNES, 0, 1);
                            myport.Write(incoming + "n");
                            if (isMini)
                            {
                                myport.Write((incoming + 512) + "n");
                            }

                            progressBar1.BeginInvoke(new Action(() => progressBar1.Value = prgfileSize + fullFile + incoming));

                            NES_ReadBlock(chrarray, incoming + fullFile, 512);
                            incoming = incoming + 512;
                        }
                        Bank = Bank + 1;
                        fullFile = fullFile + 8192;
                    }

                    fs.Write(chrarray, 0, chrarray.Length);
                    fs.Flush();
                    AppendText("done!");
                }
                fs.Close();

                Thread.Sleep(3000);

                NES_DumpReport(prgfileSize + chrfileSize + 16, mywatch);
                myport.Close();
            }
            else
            {
                myport.Close();
            }
            isNES = false;
            busy = false;
        }

        /// <summary>
        /// Copies the 8 KB of MMC1 PRG-RAM at $6000-$7FFF to filePath after enabling it.
        /// </summary>
        private void NES_MMC1_Save_dump(bool enable)
        {
            myport.DiscardInBuffer();
            myport.DiscardOutBuffer();

            int packetsize = isMini ? 2048 : 512;
            int sramSize = 8 * 1024;

            FileStream fst = new FileStream(filePath, FileMode.Append, FileAccess.Write);

            Stopwatch sw = new Stopwatch();
            sw.Start();

            SetText("Dumping PRG-RAM...");
            myport.Write(setupNES, 0, 1);
            Thread.Sleep(1000);
            myport.Write(setup_MMC1, 0, 1);
            myport.Write(setupNES, 0, 1);

            // Reset, 8 KB CHR mode, then bit 4 clear in CHR bank 0 (SNROM RAM enable, RAM bank 0
            // on SOROM/SXROM) and in the PRG bank register (PRG-RAM enable).
            nesCommand(32768, 128);
            NES_MMC1_Register(32768, 0x0C);
            NES_MMC1_Register(40960, 0);
            NES_MMC1_Register(57344, 0);

            byte[] prgram = new byte[sramSize];

            progressBar1.BeginInvoke(new Action(() => progressBar1.Maximum = sramSize));
            progressBar1.BeginInvoke(new Action(() => progressBar1.Value = 0));

            int incoming = 0;
            while (incoming < sramSize)
            {
                if (isMini)
                {
                    SerialWriteByte(0x83);
                }
                else
                {
                    myport.Write(readGenericNesSram, 0, 1);
                }
                myport.Write((incoming + 0x6000) + "n");

                progressBar1.BeginInvoke(new Action(() => progressBar1.Value = incoming));

                do
                {
                    Thread.Sleep(1);
                } while (myport.BytesToRead < packetsize);

                myport.Read(prgram, incoming, packetsize);

                incoming += packetsize;
            }

            fst.Write(prgram, 0, prgram.Length);
            fst.Flush();
            fst.Close();

            AppendText("done!");

            Thread.Sleep(3000);

            NES_DumpReport(sramSize, sw);
            myport.Close();
            isNES = false;
            busy = false;
        }

        /// <summary>
        /// Dumps a UxROM board (CHR-RAM): each 16 KB PRG bank is selected and read at $8000 with
        /// dumpUxROM. On the Mini the bank goes to an address in the fixed bank at $C000 that
        /// already holds the bank number, so the write does not clash with the ROM output.
        /// </summary>
        private void NES_UxROM_dump(bool enable)
        {
            bool errorTrue = false;
            string prgInput = "0";
            string mirInput = "V";

            if (gameFound == false)
            {
                prgInput = Interaction.InputBox("Please enter the PRG file size, in KBytes.", "PRG File Size", "", -1, -1);
                mirInput = Interaction.InputBox("Please enter the mirroring type. Enter V for Vertical, or H for Horizontal mirroring.", "Mirroring type", "", -1, -1);

                if (string.IsNullOrEmpty(prgInput) || string.IsNullOrEmpty(mirInput))
                {
                    errorTrue = true;
                }
            }

            if (errorTrue == false)
            {
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                int prgsize = gameFound ? PRGSIZE / 1024 : Convert.ToInt16(prgInput);
                bool vertical = gameFound ? MIRROR == 1 : (mirInput == "V" || mirInput == "v");
                int bufferSize = isMini ? 2048 : 512;
                int[] bankcheck = new int[prgsize / 16];

                // 0x20 is mapper 2 in byte 6; bit 0 is vertical mirroring.
                byte[] iNESHeader = { 0x4E, 0x45, 0x53, 0x1A, Convert.ToByte(prgsize / 16), 0x00, (byte)(vertical ? 0x21 : 0x20), 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

                FileStream fs = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                fs.Write(iNESHeader, 0, iNESHeader.Length);
                fs.Flush();

                myport.Write(setupNES, 0, 1);
                Thread.Sleep(1000);

                if (isMini)
                {
                    // Reads 2 KB of the fixed bank ($C000, offset 16384). Writing 0 never clashes.
                    byte[] data = new byte[2048];
                    myport.Write(dumpUxROM, 0, 1);
                    myport.Write("16384n");
                    myport.Write("0n");
                    myport.Write("32768n");

                    NES_ReadBlock(data, 0, 2048);

                    // IndexOf gives -1 for a value that is absent, which becomes address 49151.
                    for (int i = 0; i < bankcheck.Length; i++)
                    {
                        bankcheck[i] = Array.IndexOf(data, (byte)i);
                    }
                }

                Stopwatch mywatch = new Stopwatch();
                mywatch.Start();

                SetText("Dumping PRG...");

                int incoming = 0;
                int prgfileSize = prgsize * 1024;
                byte[] prgarray = new byte[prgfileSize];

                progressBar1.BeginInvoke(new Action(() => progressBar1.Maximum = prgfileSize));
                progressBar1.BeginInvoke(new Action(() => progressBar1.Value = 0));

                int Bank = 0;
                int fullFile = 0;
                while (fullFile < prgfileSize)
                {
                    incoming = 0;
                    while (incoming < 16384)
                    {
                        myport.Write(dumpUxROM, 0, 1);
                        myport.Write(incoming.ToString() + "n");
                        myport.Write(Bank.ToString() + "n");
                        if (isMini)
                        {
                            myport.Write((bankcheck[Bank] + 49152).ToString() + "n");
                        }

                        progressBar1.BeginInvoke(new Action(() => progressBar1.Value = fullFile + incoming));

                        NES_ReadBlock(prgarray, incoming + fullFile, bufferSize);
                        incoming = incoming + bufferSize;
                    }
                    Bank = Bank + 1;
                    fullFile = fullFile + 16384;
                }

                fs.Write(prgarray, 0, prgarray.Length);
                fs.Flush();
                fs.Close();

                AppendText("done!");

                Thread.Sleep(3000);

                NES_DumpReport(prgfileSize + 16, mywatch);
            }
            myport.Close();
            isNES = false;
            busy = false;
        }

        /// <summary>
        /// Dumps a CNROM board: fixed PRG read like NROM, then each 8 KB CHR bank selected with
        /// dumpCNROM_CHR. On the Mini the bank goes to a PRG address that already holds the bank
        /// number, found in the PRG just read.
        /// </summary>
        private void NES_CNROM_Dump(bool enable)
        {
            bool errorTrue = false;
            string prgInput = "0";
            string chrInput = "0";
            string mirInput = "V";

            if (gameFound == false)
            {
                prgInput = Interaction.InputBox("Please enter the PRG file size, in KBytes.", "PRG File Size", "", -1, -1);
                chrInput = Interaction.InputBox("Please enter the CHR file size, in KBytes.", "CHR File Size", "", -1, -1);
                mirInput = Interaction.InputBox("Please enter the mirroring type. Enter V for Vertical, or H for Horizontal mirroring.", "Mirroring type", "", -1, -1);

                if (string.IsNullOrEmpty(prgInput) || string.IsNullOrEmpty(chrInput) || string.IsNullOrEmpty(mirInput))
                {
                    errorTrue = true;
                }
            }

            if (errorTrue == false)
            {
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                int chrprgsize = gameFound ? CHRSIZE / 1024 : Convert.ToInt16(chrInput);
                int prgsize = gameFound ? PRGSIZE / 1024 : Convert.ToInt16(prgInput);
                bool vertical = gameFound ? MIRROR == 1 : (mirInput == "V" || mirInput == "v");

                // 0x30 is mapper 3 in byte 6; bit 0 is vertical mirroring.
                byte[] iNESHeader = { 0x4E, 0x45, 0x53, 0x1A, Convert.ToByte(prgsize / 16), Convert.ToByte(chrprgsize / 8), (byte)(vertical ? 0x31 : 0x30), 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

                FileStream fs = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                fs.Write(iNESHeader, 0, iNESHeader.Length);
                fs.Flush();

                Stopwatch mywatch = new Stopwatch();
                mywatch.Start();

                SetText("Dumping PRG...");

                myport.Write(setupNES, 0, 1);
                Thread.Sleep(1000);

                int bufferSize = isMini ? 2048 : 512;
                int incoming = 0;
                int prgfileSize = prgsize * 1024;
                int chrfileSize = chrprgsize * 1024;
                byte[] prgarray = new byte[prgfileSize];
                byte[] chrarray = new byte[chrfileSize];

                progressBar1.BeginInvoke(new Action(() => progressBar1.Maximum = prgfileSize + chrfileSize));
                progressBar1.BeginInvoke(new Action(() => progressBar1.Value = 0));

                while (incoming < prgfileSize)
                {
                    myport.Write(dumpNROM_PRG, 0, 1);
                    myport.Write(incoming.ToString() + "n");

                    progressBar1.BeginInvoke(new Action(() => progressBar1.Value = incoming));

                    NES_ReadBlock(prgarray, incoming, bufferSize);
                    incoming = incoming + bufferSize;
                }

                fs.Write(prgarray, 0, prgarray.Length);
                fs.Flush();

                AppendText("done!");

                myport.Write(setupNES, 0, 1);
                Thread.Sleep(1000);
                AppendText(Environment.NewLine);
                AppendText("Dumping CHR...");

                int Bank = 0;
                int fullFile = 0;
                while (fullFile < chrfileSize)
                {
                    // PRG is fixed, so the offset of the bank number in it is an address at $8000
                    // that reads back the same value. -1 (absent) falls back to $8000.
                    int bankAddress = Math.Max(Array.IndexOf(prgarray, (byte)Bank), 0) + 32768;

                    incoming = 0;
                    while (incoming < 8192)
                    {
                        myport.Write(dumpCNROM_CHR, 0, 1);
                        myport.Write(incoming.ToString() + "n");
                        myport.Write(Bank.ToString() + "n");
                        if (isMini)
                        {
                            myport.Write(bankAddress.ToString() + "n");
                        }

                        progressBar1.BeginInvoke(new Action(() => progressBar1.Value = prgfileSize + fullFile + incoming));

                        NES_ReadBlock(chrarray, incoming + fullFile, bufferSize);
                        incoming = incoming + bufferSize;
                    }
                    Bank = Bank + 1;
                    fullFile = fullFile + 8192;
                }

                fs.Write(chrarray, 0, chrarray.Length);
                fs.Flush();
                fs.Close();

                AppendText("done!");

                Thread.Sleep(3000);

                NES_DumpReport(prgfileSize + chrfileSize + 16, mywatch);
            }
            myport.Close();
            isNES = false;
            busy = false;
        }

        /// <summary>
        /// Dumps an AxROM board (CHR-RAM, mapper-controlled one-screen mirroring): each 32 KB PRG
        /// bank is selected with writeBankNES and read at $8000 with dumpCamerica.
        /// </summary>
        private void NES_AxROM_dump(bool enable)
        {
            bool errorTrue = false;
            string prgInput = "0";

            if (gameFound == false)
            {
                prgInput = Interaction.InputBox("Please enter the PRG file size, in KBytes.", "PRG File Size", "", -1, -1);

                if (string.IsNullOrEmpty(prgInput))
                {
                    errorTrue = true;
                }
            }

            if (errorTrue == false)
            {
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();

                int prgsize = gameFound ? PRGSIZE / 1024 : Convert.ToInt16(prgInput);
                int bufferSize = isMini ? 2048 : 512;

                // 0x70 is mapper 7 in byte 6. The mirroring bit is left clear since the mapper
                // sets it.
                byte[] iNESHeader = { 0x4E, 0x45, 0x53, 0x1A, Convert.ToByte(prgsize / 16), 0x00, 0x70, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

                FileStream fs = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                fs.Write(iNESHeader, 0, iNESHeader.Length);
                fs.Flush();

                Stopwatch mywatch = new Stopwatch();
                mywatch.Start();

                SetText("Dumping PRG...");

                myport.Write(setupNES, 0, 1);
                Thread.Sleep(1000);

                int incoming = 0;
                int prgfileSize = prgsize * 1024;
                byte[] prgarray = new byte[prgfileSize];

                progressBar1.BeginInvoke(new Action(() => progressBar1.Maximum = prgfileSize));
                progressBar1.BeginInvoke(new Action(() => progressBar1.Value = 0));

                int Bank = 0;
                int fullFile = 0;
                while (fullFile < prgfileSize)
                {
                    // Bank 0 can be written anywhere (0 never clashes with the ROM output). Each
                    // later bank goes to an address whose byte in the bank still mapped, the one
                    // just read, equals the bank number; -1 (absent) falls back to $8000.
                    int bankAddress = 32768;
                    if (Bank > 0)
                    {
                        bankAddress += Math.Max(Array.IndexOf(prgarray, (byte)Bank, fullFile - 32768, 32768) - (fullFile - 32768), 0);
                    }
                    myport.Write(writeBankNES, 0, 1);
                    myport.Write(bankAddress.ToString() + "n");
                    myport.Write(Bank.ToString() + "n");

                    incoming = 0;
                    while (incoming < 32768)
                    {
                        myport.Write(dumpCamerica, 0, 1);
                        myport.Write(incoming.ToString() + "n");

                        progressBar1.BeginInvoke(new Action(() => progressBar1.Value = fullFile + incoming));

                        NES_ReadBlock(prgarray, incoming + fullFile, bufferSize);
                        incoming = incoming + bufferSize;
                    }
                    Bank = Bank + 1;
                    fullFile = fullFile + 32768;
                }

                fs.Write(prgarray, 0, prgarray.Length);
                fs.Flush();
                fs.Close();

                AppendText("done!");

                Thread.Sleep(3000);

                NES_DumpReport(prgfileSize + 16, mywatch);
            }
            myport.Close();
            isNES = false;
            busy = false;
        }
    }
}
