/*
 * Reads a cartridge's program and graphics memory over the shared serial port and appends it,
 * after a 16-byte header, to the file at filePath. Each routine clears the port buffers and sends
 * the setupNES byte. It then selects banks by sending writeBankNES followed by an address and a
 * value, each as decimal text ending in "n". For each chunk it sends a read command and sleeps 1
 * ms at a time until enough bytes are buffered. Once the data is written, the file length is
 * compared with the expected size, a result and the elapsed time are printed, the port is closed,
 * and isNES and busy are cleared.
 */
using System;
using System.Linq;
using System.Threading;
using System.IO.Ports;
using System.IO;
using System.Windows.Forms;
using System.Management;
using System.Linq.Expressions;
using System.Drawing;
using System.Diagnostics;
using Microsoft.VisualBasic;

namespace RetroBlaster2._0._1
{
  public partial class RetroBlaster : Form
  {
    /// <summary>
    /// Dumps a fixed 1048576 bytes of program data and no graphics data. Header byte 4 comes from
    /// PRGSIZE when a game was detected, otherwise from the 1024 KiB default, so the default gives
    /// 1024 / 16 = 64. The amount read is always prgLength, whatever PRGSIZE holds.
    /// </summary>
    private void NES_MAP470_dump(bool enable)
    {
      // Nothing in this method changes cancel, and no prompt is shown, so the block below always
      // runs.
      int cancel = 0;
      string InputBoxResult = "1024";
      // Chunk size per request: the mini reader sends 2048 bytes at a time, the other reader 512.
      int readSize = this.isMini ? 2048 : 512;
      if (cancel == 0)
      {
        // Clearing both buffers first means BytesToRead counts only replies to this dump's
        // requests.
        RetroBlaster.myport.DiscardInBuffer();
        RetroBlaster.myport.DiscardOutBuffer();
        // Convert.ToByte throws OverflowException above 255, so the bank count must be at most
        // 255, meaning a size under 4096 KiB.
        byte prgBanksOut = Convert.ToByte((this.gameFound ? this.PRGSIZE / 1024 : Convert.ToInt16(InputBoxResult)) / 16);
        byte[] header = new byte[16]{78, 69, 83, 26, prgBanksOut, 0, 96, 216, 1, 0, 0, 112, 0, 0, 0, 1};
        // FileMode.Append creates the file if it is missing. Any bytes already in the file stay in
        // front of the header and count toward the size check below.
        FileStream fileStream = new FileStream(this.filePath, FileMode.Append, FileAccess.Write);
        fileStream.Write(header, 0, header.Length);
        fileStream.Flush();
        Stopwatch stopwatch = new Stopwatch();
        stopwatch.Start();
        this.SetText("Dumping Mapper 470 (retro-bit)...");
        // The setup byte goes first, and the one-second pause comes before any bank-select
        // command.
        RetroBlaster.myport.Write(this.setupNES, 0, 1);
        Thread.Sleep(1000);
        int windowOffset = 0;
        int prgLength = 1048576;
        byte[] prgData = new byte[prgLength];
        // BeginInvoke queues these updates onto the progress bar's UI thread without waiting for
        // them.
        this.progressBar1.BeginInvoke(new Action(() => this.progressBar1.Maximum = prgLength));
        this.progressBar1.BeginInvoke(new Action(() => this.progressBar1.Value = 0));
        int windowIndex = 0;
        int outerBase = 0;
        int outerBank;
        // Four iterations of 262144 bytes fill the 1048576-byte buffer exactly. outerBase carries the
        // 256 KiB base offset for each outer bank.
        for (outerBank = 0; outerBank < 4; ++outerBank)
        {
          // Writes outerBank to register 20480 before its eight windows are read. The command
          // byte, the address and the value must be sent in this order.
          RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
          RetroBlaster.myport.Write(Convert.ToString(20480) + "n");
          RetroBlaster.myport.Write(Convert.ToString(outerBank) + "n");
          int windowBase = 0;
          // Eight 32 KiB windows per outer bank. windowIndex is never reset, so the window index keeps
          // counting across outer banks (0 to 31 over the whole dump).
          while (windowBase < 262144)
          {
            windowOffset = 0;
            while (windowOffset < 32768)
            {
              // A window read sends the dumpUxROM command byte, then offset, window index and
              // length as "n"-terminated decimal text.
              RetroBlaster.myport.Write(this.dumpUxROM, 0, 1);
              RetroBlaster.myport.Write(Convert.ToString(windowOffset) + "n");
              RetroBlaster.myport.Write(Convert.ToString(windowIndex) + "n");
              // Each request names offset, window index and a 32768 length, but only readSize bytes
              // are read per request, so the loop issues 32768 / readSize requests per window.
              RetroBlaster.myport.Write(Convert.ToString(32768) + "n");
              // The progress value is the absolute buffer offset, matching a Maximum of prgLength.
              this.progressBar1.BeginInvoke(new Action<int>(value => this.progressBar1.Value = value), windowBase + windowOffset + outerBase);
              // The loop has no timeout, so it keeps polling until a full chunk is buffered.
              do
              {
                Thread.Sleep(1);
              }
              while (RetroBlaster.myport.BytesToRead < readSize);
              // Stores the chunk at its absolute offset. For example, outer bank 1, window 2 and
              // offset 512 give 262144 + 65536 + 512 = 328192.
              RetroBlaster.myport.Read(prgData, windowOffset + windowBase + outerBase, readSize);
              // The mini reader gets "k" after each chunk before it sends the next.
              if (this.isMini)
                RetroBlaster.myport.Write("k");
              windowOffset += readSize;
            }
            ++windowIndex;
            windowBase += 32768;
          }
          outerBase += 262144;
        }
        // The whole buffer is written in one call, only after every chunk has been read.
        fileStream.Write(prgData, 0, prgData.Length);
        fileStream.Flush();
        fileStream.Close();
        this.AppendText("done!");
        // Pauses three seconds before the file length is measured.
        Thread.Sleep(3000);
        // Expected length is 1048576 data bytes plus the 16-byte header, which is 1048592.
        if (new FileInfo(this.filePath).Length != prgLength + 16)
        {
          this.AppendText(Environment.NewLine);
          this.AppendText("Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");
          stopwatch.Stop();
          TimeSpan timeSpan = stopwatch.Elapsed;
          // Only arguments 1 to 3 appear in the format, so hours are not shown. For example, 2 min
          // 5.37 s prints "02:05.37".
          string elapsedTime = string.Format("{1:00}:{2:00}.{3:00}", timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds, timeSpan.Milliseconds / 10);
          this.AppendText(Environment.NewLine);
          this.AppendText("Elapsed Time: " + elapsedTime);
          RetroBlaster.myport.Close();
        }
        else
        {
          this.AppendText(Environment.NewLine);
          this.AppendText("Dump of '" + this.fileName + "' completed successfully!");
          stopwatch.Stop();
          TimeSpan timeSpan = stopwatch.Elapsed;
          string elapsedTime = string.Format("{1:00}:{2:00}.{3:00}", timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds, timeSpan.Milliseconds / 10);
          this.AppendText(Environment.NewLine);
          this.AppendText("Elapsed Time: " + elapsedTime);
          RetroBlaster.myport.Close();
        }
      }
      // Here the sound plays after both outcomes, while the VRC routines play it only on success.
      if (!this.dontPlaySound.Checked)
        this.playSimpleSound();
      // Both flags are cleared at the end of the only path through this method.
      this.isNES = false;
      this.busy = false;
    }

    /// <summary>
    /// Dumps a VRC7 board: program data in 8 KiB banks, then graphics data in 8 KiB groups of
    /// eight 1 KiB banks. Sizes come from the detected game or from three prompts.
    /// </summary>
    private void NES_VRC7_dump(bool enable)
    {
      // The defaults are replaced only when prompting. When a game was detected, sizes come from
      // PRGSIZE and CHRSIZE and the battery choice from HASRAM.
      bool cancel = false;
      string prgInput = "0";
      string chrInput = "0";
      string sramInput = "Y";
      int readSize = this.isMini ? 2048 : 512;
      // Set when the board has no battery RAM. It chooses the graphics register layout, while
      // this.isMini selects the reader's chunk protocol.
      bool noBatteryRam = false;
      // The three prompts appear only when no game was detected. InputBox returns an empty string
      // when the dialog is cancelled, which leads to the cancel branch below.
      if (!this.gameFound)
      {
        prgInput = Interaction.InputBox("Please enter the PRG file size, in KBytes.", "PRG File Size", "", -1, -1);
        chrInput = Interaction.InputBox("Please enter the CHR file size, in KBytes. Enter 0 if game uses CHR-RAM.", "CHR File Size", "", -1, -1);
        sramInput = Interaction.InputBox("Does this game use SRAM for battery-backed saving? Y for Yes, N for No.", "SRAM Saving", "", -1, -1);
        // A size that Convert.ToInt16 below cannot read (text, or above 32767) counts as blank.
        if ((prgInput == "" || prgInput == null) | (chrInput == "" || chrInput == null) | (sramInput == "" || sramInput == null) | !short.TryParse(prgInput, out short _) | !short.TryParse(chrInput, out short _))
        {
          cancel = true;
          // The port is closed before the message. The flags are still cleared at the end of the
          // method.
          RetroBlaster.myport.Close();
          MessageBox.Show("Input boxes cannot be left blank.");
        }
      }
      if (!cancel)
      {
        RetroBlaster.myport.DiscardInBuffer();
        RetroBlaster.myport.DiscardOutBuffer();
        // Both sizes are in KiB. Detected sizes are in bytes, so they are divided by 1024.
        int chrSizeKb = this.gameFound ? this.CHRSIZE / 1024 : Convert.ToInt16(chrInput);
        int prgSizeKb = this.gameFound ? this.PRGSIZE / 1024 : Convert.ToInt16(prgInput);
        // The header counts program data in 16 KiB units, although the read loop uses 8 KiB banks.
        // For example, 128 KiB gives 8 in the header and 16 banks read. Integer division drops any
        // remainder.
        int prgBanks = prgSizeKb / 16;
        // Graphics data is counted in 8 KiB units, and 0 KiB gives 0.
        int chrBanks = chrSizeKb / 8;
        byte mapperFlags = 0;
        byte prgBanksOut = Convert.ToByte(prgBanks);
        byte chrBanksOut = Convert.ToByte(chrBanks);
        // For a typed answer, only "y" or "Y" means yes. Any other non-empty text takes the no
        // branch and sets noBatteryRam.
        if (!this.gameFound)
        {
          if (sramInput == "y" || sramInput == "Y")
            mapperFlags = 82;
          else
          {
            mapperFlags = 80;
            noBatteryRam = true;
          }
        }
        else if (this.HASRAM == 1)
          mapperFlags = 82;
        else
        {
          mapperFlags = 80;
          noBatteryRam = true;
        }
        // Bytes 4 and 5 hold the two bank counts and byte 6 the value chosen above. Byte 7 is a
        // fixed 80 and the rest are zero.
        byte[] header = new byte[16]{78, 69, 83, 26, prgBanksOut, chrBanksOut, mapperFlags, 80, 0, 0, 0, 0, 0, 0, 0, 0};
        FileStream fileStream = new FileStream(this.filePath, FileMode.Append, FileAccess.Write);
        fileStream.Write(header, 0, header.Length);
        fileStream.Flush();
        Stopwatch stopwatch = new Stopwatch();
        stopwatch.Start();
        this.SetText("Dumping PRG...");
        RetroBlaster.myport.Write(this.setupNES, 0, 1);
        Thread.Sleep(1000);
        int bankOffset = 0;
        int prgLength = prgSizeKb * 1024;
        int chrLength = chrSizeKb * 1024;
        byte[] prgData = new byte[prgLength];
        byte[] chrData = new byte[chrLength];
        this.progressBar1.BeginInvoke(new Action(() => this.progressBar1.Maximum = (prgLength + chrLength)));
        this.progressBar1.BeginInvoke(new Action(() => this.progressBar1.Value = 0));
        int bank = 0;
        // The setup byte is sent again here and again after each bank select, before that bank's
        // chunks are requested.
        RetroBlaster.myport.Write(this.setupNES, 0, 1);
        int prgOffset;
        // For example, 128 KiB gives prgLength 131072, so 16 passes select banks 0 to 15.
        for (prgOffset = 0; prgOffset < prgLength; prgOffset += 8192)
        {
          RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
          // Selects the 8 KiB program bank through the register at 32768 (0x8000), then reads the
          // whole bank.
          RetroBlaster.myport.Write(Convert.ToString(32768) + "n");
          RetroBlaster.myport.Write(Convert.ToString(bank) + "n");
          RetroBlaster.myport.Write(this.setupNES, 0, 1);
          bankOffset = 0;
          while (bankOffset < 8192)
          {
            // The dumpCamerica command takes only an offset. An 8 KiB bank needs 4 requests on the
            // mini reader and 16 otherwise.
            RetroBlaster.myport.Write(this.dumpCamerica, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(bankOffset) + "n");
            this.progressBar1.BeginInvoke(new Action<int>(value => this.progressBar1.Value = value), prgOffset + bankOffset);
            do
            {
              Thread.Sleep(1);
            }
            while (RetroBlaster.myport.BytesToRead < readSize);
            RetroBlaster.myport.Read(prgData, bankOffset + prgOffset, readSize);
            if (this.isMini)
              RetroBlaster.myport.Write("k");
            bankOffset += readSize;
          }
          ++bank;
        }
        // Program data is written before graphics are read, so the file order is header, program,
        // graphics.
        fileStream.Write(prgData, 0, prgData.Length);
        fileStream.Flush();
        this.AppendText("done!");
        this.AppendText(Environment.NewLine);
        this.AppendText("Dumping CHR...");
        // Writes 0 to register 45059 once, before any graphics bank is selected.
        RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
        RetroBlaster.myport.Write(Convert.ToString(45059) + "n");
        RetroBlaster.myport.Write("0n");
        bank = 0;
        // Each pass points eight registers at banks bank to bank+7, then reads 8192 bytes. With
        // chrLength 0 the loop body never runs.
        for (int chrOffset = 0; chrOffset < chrLength; chrOffset += 8192)
        {
          // The two register layouts differ only in each second address: 40968, 45064, 49160 and
          // 53256 here, and 40976, 45072, 49168 and 53264 in the other branch.
          if (noBatteryRam)
          {
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(40960) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(40968) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 1) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(45056) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 2) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(45064) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 3) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(49152) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 4) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(49160) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 5) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(53248) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 6) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(53256) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 7) + "n");
          }
          else
          {
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(40960) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(40976) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 1) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(45056) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 2) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(45072) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 3) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(49152) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 4) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(49168) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 5) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(53248) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 6) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(53264) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 7) + "n");
          }
          bankOffset = 0;
          while (bankOffset < 8192)
          {
            // The readBankNES request carries the offset. The mini reader also receives the end
            // offset, offset + 512.
            RetroBlaster.myport.Write(this.readBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(bankOffset) + "n");
            if (this.isMini)
              RetroBlaster.myport.Write(Convert.ToString(bankOffset + 512) + "n");
            this.progressBar1.BeginInvoke(new Action<int>(value => this.progressBar1.Value = value), prgLength + chrOffset + bankOffset);
            do
            {
              Thread.Sleep(1);
            }
            while (RetroBlaster.myport.BytesToRead < 512);
            RetroBlaster.myport.Read(chrData, bankOffset + chrOffset, 512);
            // In this loop the mini reader is acknowledged with SerialWriteByte(1) rather than
            // "k".
            if (this.isMini)
              this.SerialWriteByte(1);
            bankOffset += 512;
          }
          // Advancing by 8 keeps the bank numbers in step with the 8192-byte buffer step. For
          // example, 32 KiB of graphics takes 4 passes covering banks 0 to 31.
          bank += 8;
          Thread.Sleep(1);
        }
        fileStream.Write(chrData, 0, chrData.Length);
        fileStream.Flush();
        fileStream.Close();
        this.AppendText("done!");
        Thread.Sleep(3000);
        // When chrLength is 0 (graphics RAM), the graphics loop is skipped and only program data
        // plus the header are expected.
        if (new FileInfo(this.filePath).Length != prgLength + chrLength + 16)
        {
          this.AppendText(Environment.NewLine);
          this.AppendText("Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");
          stopwatch.Stop();
          TimeSpan timeSpan = stopwatch.Elapsed;
          string elapsedTime = string.Format("{1:00}:{2:00}.{3:00}", timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds, timeSpan.Milliseconds / 10);
          this.AppendText(Environment.NewLine);
          this.AppendText("Elapsed Time: " + elapsedTime);
          RetroBlaster.myport.Close();
        }
        else
        {
          this.AppendText(Environment.NewLine);
          this.AppendText("Dump of '" + this.fileName + "' completed successfully!");
          stopwatch.Stop();
          TimeSpan timeSpan = stopwatch.Elapsed;
          string elapsedTime = string.Format("{1:00}:{2:00}.{3:00}", timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds, timeSpan.Milliseconds / 10);
          this.AppendText(Environment.NewLine);
          this.AppendText("Elapsed Time: " + elapsedTime);
          // The sound is played only when the size check passes.
          if (!this.dontPlaySound.Checked)
            this.playSimpleSound();
          RetroBlaster.myport.Close();
        }
      }
      // Both flags are cleared on every path, including the cancelled one.
      this.isNES = false;
      this.busy = false;
    }

    /// <summary>
    /// Dumps a VRC6 board. It matches the VRC7 routine, except that program data is in 16 KiB
    /// banks and graphics are read in 4 KiB groups of four banks, or 8 KiB groups of eight when
    /// the board has no battery RAM.
    /// </summary>
    private void NES_VRC6_dump(bool enable)
    {
      bool cancel = false;
      bool noBatteryRam = false;
      string prgInput = "0";
      string chrInput = "0";
      // This default is read only when prompting replaces it, because a detected game decides the
      // battery question through HASRAM.
      string sramInput = "V";
      int readSize = this.isMini ? 2048 : 512;
      if (!this.gameFound)
      {
        prgInput = Interaction.InputBox("Please enter the PRG file size, in KBytes.", "PRG File Size", "", -1, -1);
        chrInput = Interaction.InputBox("Please enter the CHR file size, in KBytes. Enter 0 if game uses CHR-RAM.", "CHR File Size", "", -1, -1);
        sramInput = Interaction.InputBox("Does this game use SRAM for battery-backed saving? Y for Yes, N for No.", "SRAM Saving", "", -1, -1);
        if ((prgInput == "" || prgInput == null) | (chrInput == "" || chrInput == null) | (sramInput == "" || sramInput == null) | !short.TryParse(prgInput, out short _) | !short.TryParse(chrInput, out short _))
        {
          cancel = true;
          RetroBlaster.myport.Close();
          MessageBox.Show("Input boxes cannot be left blank.");
        }
      }
      if (!cancel)
      {
        RetroBlaster.myport.DiscardInBuffer();
        RetroBlaster.myport.DiscardOutBuffer();
        int chrSizeKb = this.gameFound ? this.CHRSIZE / 1024 : Convert.ToInt16(chrInput);
        int prgSizeKb = this.gameFound ? this.PRGSIZE / 1024 : Convert.ToInt16(prgInput);
        // Here the header unit and the read bank size are both 16 KiB. For example, 256 KiB gives
        // 16 in the header and 16 banks read.
        int prgBanks = prgSizeKb / 16;
        int chrBanks = chrSizeKb / 8;
        byte mapperFlags = 0;
        byte prgBanksOut = Convert.ToByte(prgBanks);
        byte chrBanksOut = Convert.ToByte(chrBanks);
        if (!this.gameFound)
        {
          // The battery answer chooses between header values 162 and 128 and also chooses the
          // graphics register layout below.
          if (sramInput == "y" || sramInput == "Y")
            mapperFlags = 162;
          else
          {
            mapperFlags = 128;
            noBatteryRam = true;
          }
        }
        else if (this.HASRAM == 1)
          mapperFlags = 162;
        else
        {
          mapperFlags = 128;
          noBatteryRam = true;
        }
        // Same header shape as the VRC7 routine, but byte 7 is fixed at 16.
        byte[] header = new byte[16]{78, 69, 83, 26, prgBanksOut, chrBanksOut, mapperFlags, 16, 0, 0, 0, 0, 0, 0, 0, 0};
        FileStream fileStream = new FileStream(this.filePath, FileMode.Append, FileAccess.Write);
        fileStream.Write(header, 0, header.Length);
        fileStream.Flush();
        Stopwatch stopwatch = new Stopwatch();
        stopwatch.Start();
        this.SetText("Dumping PRG...");
        RetroBlaster.myport.Write(this.setupNES, 0, 1);
        Thread.Sleep(1000);
        int bankOffset = 0;
        int prgLength = prgSizeKb * 1024;
        int chrLength = chrSizeKb * 1024;
        byte[] prgData = new byte[prgLength];
        byte[] chrData = new byte[chrLength];
        this.progressBar1.BeginInvoke(new Action(() => this.progressBar1.Maximum = (prgLength + chrLength)));
        this.progressBar1.BeginInvoke(new Action(() => this.progressBar1.Value = 0));
        int bank = 0;
        RetroBlaster.myport.Write(this.setupNES, 0, 1);
        int prgOffset;
        // Each pass selects a 16 KiB bank through register 32768. For example, 128 KiB gives 8
        // passes, banks 0 to 7.
        for (prgOffset = 0; prgOffset < prgLength; prgOffset += 16384)
        {
          RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
          RetroBlaster.myport.Write(Convert.ToString(32768) + "n");
          RetroBlaster.myport.Write(Convert.ToString(bank) + "n");
          RetroBlaster.myport.Write(this.setupNES, 0, 1);
          bankOffset = 0;
          // A 16 KiB bank needs 8 requests on the mini reader and 32 otherwise.
          while (bankOffset < 16384)
          {
            RetroBlaster.myport.Write(this.dumpCamerica, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(bankOffset) + "n");
            this.progressBar1.BeginInvoke(new Action<int>(value => this.progressBar1.Value = value), prgOffset + bankOffset);
            do
            {
              Thread.Sleep(1);
            }
            while (RetroBlaster.myport.BytesToRead < readSize);
            RetroBlaster.myport.Read(prgData, bankOffset + prgOffset, readSize);
            if (this.isMini)
              RetroBlaster.myport.Write("k");
            bankOffset += readSize;
          }
          ++bank;
        }
        fileStream.Write(prgData, 0, prgData.Length);
        fileStream.Flush();
        this.AppendText("done!");
        this.AppendText(Environment.NewLine);
        this.AppendText("Dumping CHR...");
        RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
        RetroBlaster.myport.Write(Convert.ToString(45059) + "n");
        RetroBlaster.myport.Write("0n");
        bank = 0;
        // The step size must match the count added to bank below and the inner read length.
        // Changing one without the others misaligns the banks with the buffer offsets.
        for (int chrOffset = 0; chrOffset < chrLength; chrOffset += noBatteryRam ? 8192 : 4096)
        {
          // Without battery RAM, registers 53248 to 53251 get bank to bank+3 in address order. The
          // other branch writes 53250 before 53249, giving 53250 bank+1 and 53249 bank+2.
          if (noBatteryRam)
          {
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(53248) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(53249) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 1) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(53250) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 2) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(53251) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 3) + "n");
            // This command byte has no address after it inside this block. The address is the
            // 57344 sent at the start of the next noBatteryRam block, so the two blocks must stay
            // adjacent and in this order.
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
          }
          else
          {
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(53248) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(53250) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 1) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(53249) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 2) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(53251) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 3) + "n");
          }
          // Registers 57344 to 57347 get bank+4 to bank+7. This fills out the eight 1 KiB banks of
          // an 8 KiB group.
          if (noBatteryRam)
          {
            RetroBlaster.myport.Write(Convert.ToString(57344) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 4) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(57345) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 5) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(57346) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 6) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(57347) + "n");
            RetroBlaster.myport.Write(Convert.ToString(bank + 7) + "n");
          }
          bankOffset = 0;
          // Reads 8192 bytes, 16 chunks of 512, without battery RAM, and 4096 bytes, 8 chunks,
          // with it.
          while (bankOffset < (noBatteryRam ? 8192 : 4096))
          {
            RetroBlaster.myport.Write(this.readBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(bankOffset) + "n");
            if (this.isMini)
              RetroBlaster.myport.Write(Convert.ToString(bankOffset + 512) + "n");
            this.progressBar1.BeginInvoke(new Action<int>(value => this.progressBar1.Value = value), prgLength + chrOffset + bankOffset);
            do
            {
              Thread.Sleep(1);
            }
            while (RetroBlaster.myport.BytesToRead < 512);
            RetroBlaster.myport.Read(chrData, bankOffset + chrOffset, 512);
            if (this.isMini)
              this.SerialWriteByte(1);
            bankOffset += 512;
          }
          // For example, 16 KiB of graphics with battery RAM takes 4 passes of 4096 bytes. Without
          // it, 2 passes of 8192 are needed. Both cover banks 0 to 15.
          bank += noBatteryRam ? 8 : 4;
          Thread.Sleep(1);
        }
        fileStream.Write(chrData, 0, chrData.Length);
        fileStream.Flush();
        fileStream.Close();
        this.AppendText("done!");
        Thread.Sleep(3000);
        // Expected length is header plus both buffers. For example, 128 KiB of program and 128 KiB
        // of graphics give 262160 bytes.
        if (new FileInfo(this.filePath).Length != prgLength + chrLength + 16)
        {
          this.AppendText(Environment.NewLine);
          this.AppendText("Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");
          stopwatch.Stop();
          TimeSpan timeSpan = stopwatch.Elapsed;
          string elapsedTime = string.Format("{1:00}:{2:00}.{3:00}", timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds, timeSpan.Milliseconds / 10);
          this.AppendText(Environment.NewLine);
          this.AppendText("Elapsed Time: " + elapsedTime);
          RetroBlaster.myport.Close();
        }
        else
        {
          this.AppendText(Environment.NewLine);
          this.AppendText("Dump of '" + this.fileName + "' completed successfully!");
          stopwatch.Stop();
          TimeSpan timeSpan = stopwatch.Elapsed;
          string elapsedTime = string.Format("{1:00}:{2:00}.{3:00}", timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds, timeSpan.Milliseconds / 10);
          this.AppendText(Environment.NewLine);
          this.AppendText("Elapsed Time: " + elapsedTime);
          // As in the VRC7 routine, the sound plays only after a correctly sized dump.
          if (!this.dontPlaySound.Checked)
            this.playSimpleSound();
          RetroBlaster.myport.Close();
        }
      }
      // Reached after both the cancel path and a completed dump.
      this.isNES = false;
      this.busy = false;
    }
  }
}
