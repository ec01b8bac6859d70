using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace RetroBlaster2._0._1
{
    public partial class RetroBlaster : Form
    {
        // NROM, UxROM, CNROM and AxROM games are written to the discrete Blaster, the board that
        // NES_discretePro_write serves: it is the only board with commands to write discrete-mapper
        // PRG and CHR (writeDiscretePro_PRG/CHR), and it is identified and erased with
        // idPRG_NROM and erasePRGCHR_NROM. Each drop-down entry only adds its own mapper check.
        private void NES_NROM_Write(bool enable)
        {
            NES_Discrete_Write(0, "NROM");
        }

        private void NES_UxROM_Write(bool enable)
        {
            NES_Discrete_Write(2, "UxROM");
        }

        private void NES_CNROM_Write(bool enable)
        {
            NES_Discrete_Write(3, "CNROM");
        }

        private void NES_AxROM_Write(bool enable)
        {
            NES_Discrete_Write(7, "AxROM");
        }

        /// <summary>
        /// Refuses an image whose iNES mapper is not the one selected, before the cartridge is
        /// touched; otherwise writes it with NES_discretePro_write, which clears busy and isNES
        /// and closes the port itself.
        /// </summary>
        private void NES_Discrete_Write(int mapper, string name)
        {
            // Same mapper number as NES_discretePro_write builds: high nibble of flags 7 joined to
            // the high nibble of flags 6.
            int mapperID = ((nesgame[7] & 0xF0) | ((nesgame[6] & 0xF0) >> 4));
            if (mapperID != mapper)
            {
                SetText("This game is not NES " + name + " mapper (its header says mapper " + mapperID + "). Please select a game that uses the " + name + " mapper.");
                busy = false;
                myport.Close();
                isNES = false;
                return;
            }
            NES_discretePro_write(true);
        }

        /// <summary>
        /// Starts the generic NES SRAM write, as in NES_MMC4_Save_write: the Mini takes command 0x84,
        /// the other model writeGenericNesSram, then the start and end addresses 0x6000 and 0x8000.
        /// </summary>
        private void StartGenericNesSramWrite()
        {
            SendUSBCommand(isMini ? new byte[] { 0x84 } : writeGenericNesSram);
            myport.Write("24576n");
            myport.Write("32768n");
        }

        /// <summary>
        /// Writes an 8 KB MMC1 save to the PRG-RAM at 0x6000-0x7FFF. The MMC1 is first loaded so
        /// that the RAM is enabled. isNES and busy are cleared and the port closed on every path.
        /// </summary>
        private void NES_MMC1_Save_Write(bool enable)
        {
            bool exit = false;
            int chunkSize = isMini ? 2048 : 512;
            if (enable)
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();

                if (nesgame.Length != 8192)
                {
                    MessageBox.Show("The selected save is an invalid file size. Size must be 8192 bytes.");
                    exit = true;
                }

                if (!exit)
                {
                    SetText("Writing MMC1 PRG-RAM, please wait...");
                    myport.DiscardInBuffer();
                    myport.DiscardOutBuffer();
                    progressBar1.BeginInvoke((Action)(() => progressBar1.Maximum = nesgame.Length));
                    progressBar1.BeginInvoke((Action)(() => progressBar1.Value = 0));

                    myport.Write(setupNES, 0, 1);
                    Thread.Sleep(1000);

                    // A value with bit 7 set resets the MMC1 shift register. Each register is then
                    // loaded by five writes of bit 0, least significant bit first. Zero in the PRG
                    // register (0xE000) and in CHR bank 0 (0xA000, the RAM enable of SNROM boards)
                    // leaves bit 4 clear, which enables the RAM.
                    nesCommand(0x8000, 0x80);
                    for (int i = 0; i < 5; i++)
                    {
                        nesCommand(0xE000, 0);
                    }
                    for (int i = 0; i < 5; i++)
                    {
                        nesCommand(0xA000, 0);
                    }

                    StartGenericNesSramWrite();

                    for (int offset = 0; offset < nesgame.Length; offset += chunkSize)
                    {
                        myport.Write(nesgame, offset, chunkSize);
                        int done = offset + chunkSize;
                        progressBar1.BeginInvoke((Action)(() => progressBar1.Value = done));
                    }

                    AppendText(Environment.NewLine);
                    AppendText("Write completed successfully!");
                    AppendText(Environment.NewLine);
                    AppendText("Finished writing '" + fileName + "'");

                    sw.Stop();
                    TimeSpan ts = sw.Elapsed;
                    String timeTaken = String.Format("{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                    AppendText(Environment.NewLine);
                    AppendText("Elapsed Time: " + timeTaken);

                    if (!dontPlaySound.Checked)
                    {
                        playSimpleSound();
                    }
                }
            }
            myport.Close();
            isNES = false;
            busy = false;
        }
    }
}
