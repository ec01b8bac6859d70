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
    /// Dumps a fixed 1 MiB program image as four 256 KiB outer banks, each read as eight 32 KiB
    /// windows. The header always announces 1024 KB of program data unless a detected game supplies
    /// PRGSIZE.
    /// </summary>
    private void NES_MAP470_dump(bool enable)
    {
      int num1 = 0;
      string InputBoxResult = "1024";
      int num2 = this.isMini ? 2048 : 512;
      if (num1 == 0)
      {
        RetroBlaster.myport.DiscardInBuffer();
        RetroBlaster.myport.DiscardOutBuffer();
        // Header byte 4 counts 16 KiB units, so 1024 KB becomes 64. A PRGSIZE above 4080 KB makes
        // the quotient exceed 255 and Convert.ToByte throws.
        byte num3 = Convert.ToByte((this.gameFound ? this.PRGSIZE / 1024 : (int) Convert.ToInt16(InputBoxResult)) / 16);
        // The first four bytes are the iNES magic and bytes 4 to 15 are the fixed flags for this
        // board. The header is written before any cartridge data so the final size check can count
        // on exactly 16 leading bytes.
        byte[] buffer1 = new byte[16]{(byte) 78, (byte) 69, (byte) 83, (byte) 26, num3, (byte) 0, (byte) 96, (byte) 216, (byte) 1, (byte) 0, (byte) 0, (byte) 112, (byte) 0, (byte) 0, (byte) 0, (byte) 1};
        // FileMode.Append adds to whatever is already at filePath, so an existing file makes the
        // final length check fail even when the dump itself is good.
        FileStream fileStream = new FileStream(this.filePath, FileMode.Append, FileAccess.Write);
        fileStream.Write(buffer1, 0, buffer1.Length);
        fileStream.Flush();
        Stopwatch stopwatch = new Stopwatch();
        stopwatch.Start();
        this.SetText("Dumping Mapper 470 (retro-bit)...");
        RetroBlaster.myport.Write(this.setupNES, 0, 1);
        // Gives the reader a second to finish the setup command before bank writes arrive.
        // Shortening it risks the first bank select being lost.
        Thread.Sleep(1000);
        int num4 = 0;
        // The buffer size is fixed at 1048576 regardless of the header value. A header computed
        // from a different PRGSIZE will not match the data written.
        int length1 = 1048576;
        byte[] buffer3 = new byte[length1];
        this.progressBar1.BeginInvoke((Delegate) new Action(() => this.progressBar1.Maximum = length1));
        this.progressBar1.BeginInvoke((Delegate) new Action(() => this.progressBar1.Value = 0));
        int num5 = 0;
        int num6 = 0;
        int index1;
        // Four iterations of 262144 bytes fill the 1048576-byte buffer exactly. num6 carries the
        // 256 KiB base offset for each outer bank.
        for (index1 = 0; index1 < 4; ++index1)
        {
          RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
          // Writes the outer bank number to address 20480 (0x5000). Numbers go out as decimal text
          // terminated by "n", which is the framing the reader parses.
          RetroBlaster.myport.Write(Convert.ToString(20480) + "n");
          RetroBlaster.myport.Write(Convert.ToString(index1) + "n");
          int num7 = 0;
          // Eight 32 KiB windows per outer bank. num5 is never reset, so the window index keeps
          // counting across outer banks (0 to 31 over the whole dump).
          while (num7 < 262144)
          {
            num4 = 0;
            while (num4 < 32768)
            {
              RetroBlaster.myport.Write(this.dumpUxROM, 0, 1);
              RetroBlaster.myport.Write(Convert.ToString(num4) + "n");
              RetroBlaster.myport.Write(Convert.ToString(num5) + "n");
              // Each request names offset, window index and a 32768 length, but only num2 bytes
              // are read per request, so the loop issues 32768 / num2 requests per window.
              RetroBlaster.myport.Write(Convert.ToString(32768) + "n");
              int size = num2;
              // The progress value is the absolute buffer offset, matching a Maximum of length1.
              this.progressBar1.BeginInvoke((Delegate) new Action<int>(value => this.progressBar1.Value = value), (object) (num7 + num4 + num6));
              // Polls until a whole chunk is buffered so the Read below returns the full size. The
              // loop has no timeout, so a reader that stops sending hangs this thread.
              do
              {
                Thread.Sleep(1);
              }
              while ((long) RetroBlaster.myport.BytesToRead < (long) num2);
              RetroBlaster.myport.Read(buffer3, num4 + num7 + num6, size);
              // The mini reader sends one chunk per acknowledgement and expects "k" before the
              // next.
              if (this.isMini)
                RetroBlaster.myport.Write("k");
              num4 += num2;
            }
            ++num5;
            num7 += 32768;
          }
          num6 += 262144;
        }
        fileStream.Write(buffer3, 0, buffer3.Length);
        fileStream.Flush();
        fileStream.Close();
        this.AppendText("done!");
        Thread.Sleep(3000);
        // The check runs after a three-second pause and compares the file length with the 1048576
        // data bytes plus the 16-byte header.
        if (new FileInfo(this.filePath).Length != (long) (length1 + 16))
        {
          this.AppendText(Environment.NewLine);
          this.AppendText("Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");
          stopwatch.Stop();
          TimeSpan timeSpan = stopwatch.Elapsed;
          // The hours argument at index 0 is not referenced in the format, so the output is
          // minutes, seconds and hundredths (for example 01:05.37). Runs of an hour or more wrap
          // the minutes.
          string str = string.Format("{1:00}:{2:00}.{3:00}", (object) timeSpan.Hours, (object) timeSpan.Minutes, (object) timeSpan.Seconds, (object) (timeSpan.Milliseconds / 10));
          this.AppendText(Environment.NewLine);
          this.AppendText("Elapsed Time: " + str);
          RetroBlaster.myport.Close();
        }
        else
        {
          this.AppendText(Environment.NewLine);
          this.AppendText("Dump of '" + this.fileName + "' completed successfully!");
          stopwatch.Stop();
          TimeSpan timeSpan = stopwatch.Elapsed;
          string str = string.Format("{1:00}:{2:00}.{3:00}", (object) timeSpan.Hours, (object) timeSpan.Minutes, (object) timeSpan.Seconds, (object) (timeSpan.Milliseconds / 10));
          this.AppendText(Environment.NewLine);
          this.AppendText("Elapsed Time: " + str);
          RetroBlaster.myport.Close();
        }
      }
      // The sound plays when the checkbox is unchecked, and it plays here on both outcomes.
      if (!this.playsound.Checked)
        this.playSimpleSound();
      this.isNES = false;
      this.busy = false;
    }

    /// <summary>
    /// Dumps a VRC7 board: program data in 8 KiB banks, then graphics data in 8 KiB groups of
    /// eight 1 KiB banks. Sizes come from the detected game or from three prompts.
    /// </summary>
    private void NES_VRC7_dump(bool enable)
    {
      bool flag = false;
      string InputBoxResult1 = "0";
      string InputBoxResult2 = "0";
      string InputBoxResult3 = "Y";
      int num1 = this.isMini ? 2048 : 512;
      // This local hides the isMini field. It is set when the board has no battery RAM and chooses
      // the graphics register layout, while this.isMini still selects the reader's chunk protocol.
      bool isMini = false;
      if (!this.gameFound)
      {
        InputBoxResult1 = Interaction.InputBox("Please enter the PRG file size, in KBytes.", "PRG File Size", "", -1, -1);
        InputBoxResult2 = Interaction.InputBox("Please enter the CHR file size, in KBytes. Enter 0 if game uses CHR-RAM.", "CHR File Size", "", -1, -1);
        InputBoxResult3 = Interaction.InputBox("Does this game use SRAM for battery-backed saving? Y for Yes, N for No.", "SRAM Saving", "", -1, -1);
        // A size that Convert.ToInt16 below cannot read (text, or above 32767) counts as blank.
        if ((InputBoxResult1 == "" || InputBoxResult1 == null) | (InputBoxResult2 == "" || InputBoxResult2 == null) | (InputBoxResult3 == "" || InputBoxResult3 == null) | !short.TryParse(InputBoxResult1, out short _) | !short.TryParse(InputBoxResult2, out short _))
        {
          flag = true;
          RetroBlaster.myport.Close();
          MessageBox.Show("Input boxes cannot be left blank.");
        }
      }
      if (!flag)
      {
        RetroBlaster.myport.DiscardInBuffer();
        RetroBlaster.myport.DiscardOutBuffer();
        int num2 = this.gameFound ? this.CHRSIZE / 1024 : (int) Convert.ToInt16(InputBoxResult2);
        int num3 = this.gameFound ? this.PRGSIZE / 1024 : (int) Convert.ToInt16(InputBoxResult1);
        // Header units are 16 KiB for program data and 8 KiB for graphics data. For example, 512
        // KB program and 128 KB graphics give bytes 64 and 16.
        int num4 = num3 / 16;
        int num5 = num2 / 8;
        byte num6 = (byte) 0;
        byte num7 = Convert.ToByte(num4);
        byte num8 = Convert.ToByte(num5);
        if (!this.gameFound)
        {
          if (InputBoxResult3 == "y" || InputBoxResult3 == "Y")
            num6 = (byte) 82;
          else
          {
            num6 = (byte) 80;
            isMini = true;
          }
        }
        else if (this.HASRAM == 1)
          num6 = (byte) 82;
        else
        {
          num6 = (byte) 80;
          isMini = true;
        }
        // Byte 7 value 80 supplies the high mapper nibble. Together with byte 6 this gives mapper
        // 0x55 (85).
        byte[] buffer1 = new byte[16]{(byte) 78, (byte) 69, (byte) 83, (byte) 26, num7, num8, num6, (byte) 80, (byte) 0, (byte) 0, (byte) 0, (byte) 0, (byte) 0, (byte) 0, (byte) 0, (byte) 0};
        FileStream fileStream = new FileStream(this.filePath, FileMode.Append, FileAccess.Write);
        fileStream.Write(buffer1, 0, buffer1.Length);
        fileStream.Flush();
        Stopwatch stopwatch = new Stopwatch();
        stopwatch.Start();
        this.SetText("Dumping PRG...");
        RetroBlaster.myport.Write(this.setupNES, 0, 1);
        Thread.Sleep(1000);
        int num9 = 0;
        int length1 = num3 * 1024;
        int length2 = num2 * 1024;
        byte[] buffer2 = new byte[length1];
        byte[] buffer3 = new byte[length2];
        this.progressBar1.BeginInvoke((Delegate) new Action(() => this.progressBar1.Maximum = (length1 + length2)));
        this.progressBar1.BeginInvoke((Delegate) new Action(() => this.progressBar1.Value = 0));
        int num10 = 0;
        // setupNES is sent again here and after every bank select below, re-arming the reader
        // after each register write.
        RetroBlaster.myport.Write(this.setupNES, 0, 1);
        int length3;
        int fullFile1;
        for (fullFile1 = 0; fullFile1 < length1; fullFile1 += 8192)
        {
          RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
          // Selects the 8 KiB program bank through the register at 32768 (0x8000), then reads the
          // whole bank.
          RetroBlaster.myport.Write(Convert.ToString(32768) + "n");
          RetroBlaster.myport.Write(Convert.ToString(num10) + "n");
          RetroBlaster.myport.Write(this.setupNES, 0, 1);
          num9 = 0;
          while (num9 < 8192)
          {
            RetroBlaster.myport.Write(this.dumpCamerica, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(num9) + "n");
            length3 = num1;
            this.progressBar1.BeginInvoke((Delegate) new Action<int>(value => this.progressBar1.Value = value), (object) (fullFile1 + num9));
            do
            {
              Thread.Sleep(1);
            }
            while ((long) RetroBlaster.myport.BytesToRead < (long) num1);
            RetroBlaster.myport.Read(buffer2, num9 + fullFile1, length3);
            if (this.isMini)
              RetroBlaster.myport.Write("k");
            num9 += num1;
          }
          ++num10;
        }
        fileStream.Write(buffer2, 0, buffer2.Length);
        fileStream.Flush();
        this.AppendText("done!");
        this.AppendText(Environment.NewLine);
        this.AppendText("Dumping CHR...");
        // Writes 0 to 45059 (0xB003) before any graphics bank is selected.
        RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
        RetroBlaster.myport.Write(Convert.ToString(45059) + "n");
        RetroBlaster.myport.Write("0n");
        num10 = 0;
        for (int fullFile2 = 0; fullFile2 < length2; fullFile2 += 8192)
        {
          // The two branches differ only in the second register of each pair: offset 8 for boards
          // without battery RAM and offset 16 otherwise. Presumably this matches which address
          // line the board decodes, so keep the pairing with the RAM answer.
          if (isMini)
          {
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(40960) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(40968) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 1) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(45056) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 2) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(45064) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 3) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(49152) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 4) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(49160) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 5) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(53248) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 6) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(53256) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 7) + "n");
          }
          else
          {
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(40960) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(40976) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 1) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(45056) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 2) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(45072) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 3) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(49152) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 4) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(49168) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 5) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(53248) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 6) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(53264) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 7) + "n");
          }
          num9 = 0;
          while (num9 < 8192)
          {
            RetroBlaster.myport.Write(this.readBankNES, 0, 1);
            // Graphics reads always come back in 512-byte chunks whatever the reader type. The
            // mini reader also takes the end offset.
            RetroBlaster.myport.Write(Convert.ToString(num9) + "n");
            if (this.isMini)
              RetroBlaster.myport.Write(Convert.ToString(num9 + 512) + "n");
            int size = 512;
            this.progressBar1.BeginInvoke((Delegate) new Action<int>(value => this.progressBar1.Value = value), (object) (length1 + fullFile2 + num9));
            do
            {
              Thread.Sleep(1);
            }
            while ((long) RetroBlaster.myport.BytesToRead < 512L);
            RetroBlaster.myport.Read(buffer3, num9 + fullFile2, size);
            // The mini reader is acknowledged with byte 1 here, where the program loop sends "k".
            if (this.isMini)
              this.SerialWriteByte(1);
            num9 += 512;
          }
          // Eight 1 KiB banks were mapped to fill the 8 KiB window, so the next group starts eight
          // banks later.
          num10 += 8;
          Thread.Sleep(1);
        }
        fileStream.Write(buffer3, 0, buffer3.Length);
        fileStream.Flush();
        fileStream.Close();
        this.AppendText("done!");
        Thread.Sleep(3000);
        // When length2 is 0 (graphics RAM), the graphics loop is skipped and only program data
        // plus the header are expected.
        if (new FileInfo(this.filePath).Length != (long) (length1 + length2 + 16))
        {
          this.AppendText(Environment.NewLine);
          this.AppendText("Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");
          stopwatch.Stop();
          TimeSpan timeSpan = stopwatch.Elapsed;
          string str = string.Format("{1:00}:{2:00}.{3:00}", (object) timeSpan.Hours, (object) timeSpan.Minutes, (object) timeSpan.Seconds, (object) (timeSpan.Milliseconds / 10));
          this.AppendText(Environment.NewLine);
          this.AppendText("Elapsed Time: " + str);
          RetroBlaster.myport.Close();
        }
        else
        {
          this.AppendText(Environment.NewLine);
          this.AppendText("Dump of '" + this.fileName + "' completed successfully!");
          stopwatch.Stop();
          TimeSpan timeSpan = stopwatch.Elapsed;
          string str = string.Format("{1:00}:{2:00}.{3:00}", (object) timeSpan.Hours, (object) timeSpan.Minutes, (object) timeSpan.Seconds, (object) (timeSpan.Milliseconds / 10));
          this.AppendText(Environment.NewLine);
          this.AppendText("Elapsed Time: " + str);
          if (!this.playsound.Checked)
            this.playSimpleSound();
          RetroBlaster.myport.Close();
        }
      }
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
      bool flag = false;
      bool isMini = false;
      string InputBoxResult1 = "0";
      string InputBoxResult2 = "0";
      string InputBoxResult3 = "V";
      int num1 = this.isMini ? 2048 : 512;
      if (!this.gameFound)
      {
        InputBoxResult1 = Interaction.InputBox("Please enter the PRG file size, in KBytes.", "PRG File Size", "", -1, -1);
        InputBoxResult2 = Interaction.InputBox("Please enter the CHR file size, in KBytes. Enter 0 if game uses CHR-RAM.", "CHR File Size", "", -1, -1);
        InputBoxResult3 = Interaction.InputBox("Does this game use SRAM for battery-backed saving? Y for Yes, N for No.", "SRAM Saving", "", -1, -1);
        if ((InputBoxResult1 == "" || InputBoxResult1 == null) | (InputBoxResult2 == "" || InputBoxResult2 == null) | (InputBoxResult3 == "" || InputBoxResult3 == null) | !short.TryParse(InputBoxResult1, out short _) | !short.TryParse(InputBoxResult2, out short _))
        {
          flag = true;
          RetroBlaster.myport.Close();
          MessageBox.Show("Input boxes cannot be left blank.");
        }
      }
      if (!flag)
      {
        RetroBlaster.myport.DiscardInBuffer();
        RetroBlaster.myport.DiscardOutBuffer();
        int num2 = this.gameFound ? this.CHRSIZE / 1024 : (int) Convert.ToInt16(InputBoxResult2);
        int num3 = this.gameFound ? this.PRGSIZE / 1024 : (int) Convert.ToInt16(InputBoxResult1);
        int num4 = num3 / 16;
        int num5 = num2 / 8;
        byte num6 = (byte) 0;
        byte num7 = Convert.ToByte(num4);
        byte num8 = Convert.ToByte(num5);
        if (!this.gameFound)
        {
          if (InputBoxResult3 == "y" || InputBoxResult3 == "Y")
            num6 = (byte) 162;
          else
          {
            num6 = (byte) 128;
            isMini = true;
          }
        }
        else if (this.HASRAM == 1)
          num6 = (byte) 162;
        else
        {
          num6 = (byte) 128;
          isMini = true;
        }
        byte[] buffer1 = new byte[16]{(byte) 78, (byte) 69, (byte) 83, (byte) 26, num7, num8, num6, (byte) 16, (byte) 0, (byte) 0, (byte) 0, (byte) 0, (byte) 0, (byte) 0, (byte) 0, (byte) 0};
        FileStream fileStream = new FileStream(this.filePath, FileMode.Append, FileAccess.Write);
        fileStream.Write(buffer1, 0, buffer1.Length);
        fileStream.Flush();
        Stopwatch stopwatch = new Stopwatch();
        stopwatch.Start();
        this.SetText("Dumping PRG...");
        RetroBlaster.myport.Write(this.setupNES, 0, 1);
        Thread.Sleep(1000);
        int num9 = 0;
        int length1 = num3 * 1024;
        int length2 = num2 * 1024;
        byte[] buffer2 = new byte[length1];
        byte[] buffer3 = new byte[length2];
        this.progressBar1.BeginInvoke((Delegate) new Action(() => this.progressBar1.Maximum = (length1 + length2)));
        this.progressBar1.BeginInvoke((Delegate) new Action(() => this.progressBar1.Value = 0));
        int num10 = 0;
        RetroBlaster.myport.Write(this.setupNES, 0, 1);
        int length3;
        int fullFile1;
        for (fullFile1 = 0; fullFile1 < length1; fullFile1 += 16384)
        {
          RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
          RetroBlaster.myport.Write(Convert.ToString(32768) + "n");
          RetroBlaster.myport.Write(Convert.ToString(num10) + "n");
          RetroBlaster.myport.Write(this.setupNES, 0, 1);
          num9 = 0;
          while (num9 < 16384)
          {
            RetroBlaster.myport.Write(this.dumpCamerica, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(num9) + "n");
            length3 = num1;
            this.progressBar1.BeginInvoke((Delegate) new Action<int>(value => this.progressBar1.Value = value), (object) (fullFile1 + num9));
            do
            {
              Thread.Sleep(1);
            }
            while ((long) RetroBlaster.myport.BytesToRead < (long) num1);
            RetroBlaster.myport.Read(buffer2, num9 + fullFile1, length3);
            if (this.isMini)
              RetroBlaster.myport.Write("k");
            num9 += num1;
          }
          ++num10;
        }
        fileStream.Write(buffer2, 0, buffer2.Length);
        fileStream.Flush();
        this.AppendText("done!");
        this.AppendText(Environment.NewLine);
        this.AppendText("Dumping CHR...");
        RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
        RetroBlaster.myport.Write(Convert.ToString(45059) + "n");
        RetroBlaster.myport.Write("0n");
        num10 = 0;
        // The step size must match the bank count added to num10 below and the inner read length.
        // Changing one without the others misaligns the banks with the buffer offsets.
        for (int fullFile2 = 0; fullFile2 < length2; fullFile2 += isMini ? 8192 : 4096)
        {
          if (isMini)
          {
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(53248) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(53249) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 1) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(53250) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 2) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(53251) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 3) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
          }
          else
          {
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(53248) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            // Without battery RAM the registers at 53248 to 53251 get consecutive banks. Here
            // registers 1 and 2 swap values, which presumably suits the other board's address-line
            // wiring.
            RetroBlaster.myport.Write(Convert.ToString(53250) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 1) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(53249) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 2) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(53251) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 3) + "n");
          }
          if (isMini)
          {
            RetroBlaster.myport.Write(Convert.ToString(57344) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 4) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(57345) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 5) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(57346) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 6) + "n");
            RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(57347) + "n");
            RetroBlaster.myport.Write(Convert.ToString(num10 + 7) + "n");
          }
          num9 = 0;
          while (num9 < (isMini ? 8192 : 4096))
          {
            RetroBlaster.myport.Write(this.readBankNES, 0, 1);
            RetroBlaster.myport.Write(Convert.ToString(num9) + "n");
            if (this.isMini)
              RetroBlaster.myport.Write(Convert.ToString(num9 + 512) + "n");
            int size = 512;
            this.progressBar1.BeginInvoke((Delegate) new Action<int>(value => this.progressBar1.Value = value), (object) (length1 + fullFile2 + num9));
            do
            {
              Thread.Sleep(1);
            }
            while ((long) RetroBlaster.myport.BytesToRead < 512L);
            RetroBlaster.myport.Read(buffer3, num9 + fullFile2, size);
            if (this.isMini)
              this.SerialWriteByte(1);
            num9 += 512;
          }
          num10 += isMini ? 8 : 4;
          Thread.Sleep(1);
        }
        fileStream.Write(buffer3, 0, buffer3.Length);
        fileStream.Flush();
        fileStream.Close();
        this.AppendText("done!");
        Thread.Sleep(3000);
        if (new FileInfo(this.filePath).Length != (long) (length1 + length2 + 16))
        {
          this.AppendText(Environment.NewLine);
          this.AppendText("Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");
          stopwatch.Stop();
          TimeSpan timeSpan = stopwatch.Elapsed;
          string str = string.Format("{1:00}:{2:00}.{3:00}", (object) timeSpan.Hours, (object) timeSpan.Minutes, (object) timeSpan.Seconds, (object) (timeSpan.Milliseconds / 10));
          this.AppendText(Environment.NewLine);
          this.AppendText("Elapsed Time: " + str);
          RetroBlaster.myport.Close();
        }
        else
        {
          this.AppendText(Environment.NewLine);
          this.AppendText("Dump of '" + this.fileName + "' completed successfully!");
          stopwatch.Stop();
          TimeSpan timeSpan = stopwatch.Elapsed;
          string str = string.Format("{1:00}:{2:00}.{3:00}", (object) timeSpan.Hours, (object) timeSpan.Minutes, (object) timeSpan.Seconds, (object) (timeSpan.Milliseconds / 10));
          this.AppendText(Environment.NewLine);
          this.AppendText("Elapsed Time: " + str);
          if (!this.playsound.Checked)
            this.playSimpleSound();
          RetroBlaster.myport.Close();
        }
      }
      this.isNES = false;
      this.busy = false;
    }
  }
}
