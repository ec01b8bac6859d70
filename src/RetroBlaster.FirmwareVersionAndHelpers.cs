/*
 * Helpers of the main form that talk to the cartridge programmer over the shared serial port
 * myport and inspect game images loaded into shared byte-array fields. checkNESHeaders hashes the
 * PRG and CHR data of an iNES image in nesgame and looks the hash up in the embedded nes20db text.
 * If that fails it asks the user or reads the header, and it returns a one-byte code. The firmware
 * menu handler validates a .bin file into n64game and starts background work, and updateFirmware
 * pads that array and streams it in 2048-byte chunks to the device's bootloader before
 * reconnecting to read the version. GBA_SCAN_FILE classifies an image from which fixed byte
 * patterns Search finds. The click handlers check and set the busy flag before touching the port,
 * and later code clears it when the work ends.
 */
namespace RetroBlaster2._0._1
{
    using System;
    using System.IO.Ports;
    using System.Windows.Forms;
    using System.Drawing;
    using System.IO;
    using System.Text;

    public partial class RetroBlaster : Form
    {
        /// <summary>
        /// Returns a one-byte code chosen from the iNES header in nesgame and the mapper argument;
        /// only mapper 1 and 4 are handled. When header byte 5 is zero only the PRG hash is looked
        /// up, otherwise the PRG hash is tried first and the CHR hash second. A hit in nes20db
        /// decides the code from a two-character field of the matching record, and a miss falls
        /// back to asking the user or, for mapper 4 without CHR, to header byte 6. nesgame is only
        /// read.
        /// </summary>
        private byte checkNESHeaders(int mapper)
        {
            // Header byte 4 counts PRG units of 0x4000 (16384) bytes, and the data starts after
            // the 16-byte header, so a value of 16 copies 262144 bytes from offset 16. The image
            // must be at least that long or ConstrainedCopy throws.
            int iNESPRGSize = (nesgame[4] * 0x4000);
            byte[] NESPRGROM = new byte[iNESPRGSize];
            Array.ConstrainedCopy(nesgame, 16, NESPRGROM, 0, iNESPRGSize);

            string chrHash = "";
            // Byte 5 counts CHR units of 0x2000 bytes, placed right after the PRG data; with byte
            // 5 equal to 0 this array is empty and the copy moves nothing.
            int iNESCHRSize = (nesgame[5] * 0x2000);
            byte[] NESCHRROM = new byte[iNESCHRSize];
            Array.ConstrainedCopy(nesgame, 16 + iNESPRGSize, NESCHRROM, 0, iNESCHRSize);

            string prgHash = "";

            // Stays 0x00 unless one of the mapper 1 or 4 branches below assigns it.
            byte sendHeader = 0x00;

            // Zero CHR units: only the PRG can be hashed here, and for mapper 4 the header byte 6
            // replaces the user prompt.
            if (nesgame[5] == 0x00)
            {
                // The hash bytes become uppercase two-digit hex text, so the lookup below can
                // match the database as a plain substring.
                using (checksum32 crypto = new checksum32())
                {
                    var hash = crypto.ComputeHash(NESPRGROM);
                    foreach (byte b in hash)
                    {
                        prgHash += b.ToString("X2", System.Globalization.CultureInfo.CurrentCulture); ;
                    }
                }
                // The whole database is one string resource; Contains and IndexOf find the first
                // occurrence of the hex text anywhere in it, not only at the start of a record.
                string nes20db = Properties.Resources.nes20db;
                if (mapper == 1)
                {
                    if (nes20db.Contains(prgHash) == true)
                    {
                        // Worked example: a hash found at index 1000 gives startPos 1008 and
                        // endPos 1200, so boardStuff is the 191 characters from 1008 to 1198.
                        int startPos = nes20db.IndexOf(prgHash) + 8;
                        // This is always going to be the same length, I think.
                        int endPos = nes20db.IndexOf(prgHash) + 200;
                        string boardStuff = nes20db.Substring(startPos, endPos - startPos - 1);
                        // Takes the first "4E" inside that window, keeps 22 characters from it and
                        // then the last two of those (offsets 20 and 21). The window must contain
                        // "4E" with at least 21 more characters after it, or Substring throws.
                        string header = boardStuff.Substring(boardStuff.IndexOf("4E"), 22).Substring(20, 2);
                        // Both orderings of the two characters lead to the same case, so "70" and
                        // "07" give the same code.
                        switch (header)
                        {
                            case "70":
                            case "07":
                                // 262144 bytes is sixteen 0x4000 units; only a PRG larger than
                                // that picks 0x14 instead of 0x12.
                                if (iNESPRGSize > 262144)
                                {
                                    sendHeader = 0x14;
                                }
                                else
                                {
                                    sendHeader = 0x12;
                                }
                                break;
                            case "77":
                                sendHeader = 0x13;
                                break;
                            case "90":
                            case "09":
                                sendHeader = 0x15;
                                break;
                            default:
                                sendHeader = 0x16;
                                break;
                        }
                    }
                    else
                    {
                        // No database match, so the user is asked. A cancelled box returns an
                        // empty string, and an empty answer or any answer other than Y or y ends
                        // at 0x16 through the else below as well, so the emptiness check only sets
                        // the same value earlier.
                        var userInput = Microsoft.VisualBasic.Interaction.InputBox("Does this game use WRAM and/or have a save feature? Y for yes, N for no.", "Has WRAM?");
                        if (String.IsNullOrEmpty(userInput))
                        {
                            sendHeader = 0x16;
                        }
                        if (userInput == "Y" || userInput == "y")
                        {
                            // Same PRG byte count as iNESPRGSize, recomputed from header byte 4.
                            int prgSizeCheck = Convert.ToInt16(nesgame[4]) * 16384;
                            var wramSize = Microsoft.VisualBasic.Interaction.InputBox("Please enter WRAM size in KB (8, 16 or 32).", "WRAM Size");
                            // Only the exact strings 8, 16 and 32 are recognised. An answer of 32
                            // with a PRG of 262144 bytes or less, and any other text, falls to the
                            // final else and gives 0x12, the same as 8 KB on a small PRG.
                            if (wramSize == "8" && prgSizeCheck > 262144)
                            {
                                sendHeader = 0x14;
                            }
                            else if (wramSize == "8")
                            {
                                sendHeader = 0x12;
                            }
                            else if (wramSize == "16")
                            {
                                sendHeader = 0x13;
                            }
                            else if (wramSize == "32" && prgSizeCheck > 262144)
                            {
                                sendHeader = 0x15;
                            }
                            else
                            {
                                sendHeader = 0x12;
                            }
                        }
                        else
                        {
                            sendHeader = 0x16;
                        }
                    }
                }
                else if (mapper == 4)
                {
                    // Mapper 4 with no CHR data uses the same record lookup; only a "70" or "07"
                    // field gives 0x43, and every other field gives 0x44.
                    if (nes20db.Contains(prgHash) == true)
                    {
                        int startPos = nes20db.IndexOf(prgHash) + 8;
                        // This is always going to be the same length, I think.
                        int endPos = nes20db.IndexOf(prgHash) + 200;
                        string boardStuff = nes20db.Substring(startPos, endPos - startPos - 1);
                        string header = boardStuff.Substring(boardStuff.IndexOf("4E"), 22).Substring(20, 2);
                        switch (header)
                        {
                            case "70":
                            case "07":
                                sendHeader = 0x43;
                                break;

                            default:
                                sendHeader = 0x44;
                                break;
                        }
                    }
                    else
                    {
                        // Without a database hit the header decides and the user is not asked:
                        // only the exact value 0x42 in byte 6 gives 0x43, and any other flag byte
                        // gives 0x44.
                        if (nesgame[6] == 0x42)
                        {
                            sendHeader = 0x43;
                        }
                        else
                        {
                            sendHeader = 0x44;
                        }
                    }
                }
            }
            else if (mapper == 1)
            {
                // With CHR data present both PRG and CHR are hashed up front, so a PRG miss can
                // still be resolved through the CHR hash.
                using (checksum32 crypto = new checksum32())
                {
                    var hash = crypto.ComputeHash(NESPRGROM);
                    foreach (byte b in hash)
                    {
                        prgHash += b.ToString("X2", System.Globalization.CultureInfo.CurrentCulture); ;
                    }
                }
                using (checksum32 crypto = new checksum32())
                {
                    var hash = crypto.ComputeHash(NESCHRROM);
                    foreach (byte b in hash)
                    {
                        chrHash += b.ToString("X2", System.Globalization.CultureInfo.CurrentCulture); ;
                    }
                }
                {
                    // The CHR hash is used only when the PRG hash occurs nowhere in the database.
                    string nes20db = Properties.Resources.nes20db;
                    if (nes20db.Contains(prgHash) == true)
                    {
                        int startPos = nes20db.IndexOf(prgHash) + 8;
                        // This is always going to be the same length, I think.
                        int endPos = nes20db.IndexOf(prgHash) + 200;
                        string boardStuff = nes20db.Substring(startPos, endPos - startPos - 1);
                        string header = boardStuff.Substring(boardStuff.IndexOf("4E"), 22).Substring(20, 2);
                        // For mapper 1 with CHR data the field chooses between only two codes,
                        // 0x11 for "70" or "07" and 0x10 otherwise; PRG size plays no part here.
                        switch (header)
                        {
                            case "70":
                            case "07":
                                sendHeader = 0x11;
                                break;

                            default:
                                sendHeader = 0x10;
                                break;
                        }
                    }
                    else if (nes20db.Contains(chrHash) == true)
                    {
                        // Same window and field extraction as above, anchored on the first
                        // occurrence of the CHR hash instead.
                        int startPos = nes20db.IndexOf(chrHash) + 8;
                        // This is always going to be the same length, I think.
                        int endPos = nes20db.IndexOf(chrHash) + 200;
                        string boardStuff = nes20db.Substring(startPos, endPos - startPos - 1);
                        string header = boardStuff.Substring(boardStuff.IndexOf("4E"), 22).Substring(20, 2);
                        switch (header)
                        {
                            case "70":
                            case "07":
                                sendHeader = 0x11;
                                break;

                            default:
                                sendHeader = 0x10;
                                break;
                        }
                    }
                    else
                    {
                        // Without a match, a Y or y answer gives 0x11; a cancelled box, empty text
                        // or any other answer gives 0x10.
                        var userInput = Microsoft.VisualBasic.Interaction.InputBox("Does this game use WRAM and/or have a save feature? Y for yes, N for no.", "Has WRAM?");
                        if (String.IsNullOrEmpty(userInput))
                        {
                            sendHeader = 0x10;
                        }
                        if (userInput == "Y" || userInput == "y")
                        {
                            sendHeader = 0x11;
                        }
                        else
                        {
                            sendHeader = 0x10;
                        }
                    }
                }
            }
            else if (mapper == 4)
            {
                // Mapper 4 with CHR data follows the mapper 1 path step for step, but maps the two
                // outcomes to 0x42 and 0x41.
                using (checksum32 crypto = new checksum32())
                {
                    var hash = crypto.ComputeHash(NESPRGROM);
                    foreach (byte b in hash)
                    {
                        prgHash += b.ToString("X2", System.Globalization.CultureInfo.CurrentCulture); ;
                    }
                }
                using (checksum32 crypto = new checksum32())
                {
                    var hash = crypto.ComputeHash(NESCHRROM);
                    foreach (byte b in hash)
                    {
                        chrHash += b.ToString("X2", System.Globalization.CultureInfo.CurrentCulture); ;
                    }
                }
                {
                    string nes20db = Properties.Resources.nes20db;
                    if (nes20db.Contains(prgHash) == true)
                    {
                        int startPos = nes20db.IndexOf(prgHash) + 8;
                        // This is always going to be the same length, I think.
                        int endPos = nes20db.IndexOf(prgHash) + 200;
                        string boardStuff = nes20db.Substring(startPos, endPos - startPos - 1);
                        string header = boardStuff.Substring(boardStuff.IndexOf("4E"), 22).Substring(20, 2);
                        switch (header)
                        {
                            case "70":
                            case "07":
                                sendHeader = 0x42;
                                break;

                            default:
                                sendHeader = 0x41;
                                break;
                        }
                    }
                    else if (nes20db.Contains(chrHash) == true)
                    {
                        int startPos = nes20db.IndexOf(chrHash) + 8;
                        // This is always going to be the same length, I think.
                        int endPos = nes20db.IndexOf(chrHash) + 200;
                        string boardStuff = nes20db.Substring(startPos, endPos - startPos - 1);
                        string header = boardStuff.Substring(boardStuff.IndexOf("4E"), 22).Substring(20, 2);
                        switch (header)
                        {
                            case "70":
                            case "07":
                                sendHeader = 0x42;
                                break;

                            default:
                                sendHeader = 0x41;
                                break;
                        }
                    }
                    else
                    {
                        // Y or y gives 0x42; anything else, including a cancelled box, gives 0x41.
                        var userInput = Microsoft.VisualBasic.Interaction.InputBox("Does this game use WRAM and/or have a save feature? Y for yes, N for no.", "Has WRAM?");
                        if (String.IsNullOrEmpty(userInput))
                        {
                            sendHeader = 0x41;
                        }
                        if (userInput == "Y" || userInput == "y")
                        {
                            sendHeader = 0x42;
                        }
                        else
                        {
                            sendHeader = 0x41;
                        }
                    }
                }

            }
            // Callers receive 0x00 for any mapper other than 1 or 4, because no branch assigns
            // sendHeader then.
            return sendHeader;
        }

        /// <summary>
        /// Sends a pair of bytes, setup then mapper, times times; with times at 0 or below nothing
        /// is written. Each pair starts with the first byte of setupSoftSerialN64 when isMini is
        /// set, else of setupSoftSerialNES, and myport must already be open.
        /// </summary>
        private void updateMapper(byte mapper, int times)
        {
            for (int timesRun = 0; timesRun < times; timesRun++)
            {
                byte[] sendCommand = { mapper };
                if (isMini == true)
                {
                    myport.Write(this.setupSoftSerialN64, 0, 1);
                }
                else
                {
                    myport.Write(setupSoftSerialNES, 0, 1);
                }
                myport.Write(sendCommand, 0, 1);
            }
        }
        /// <summary>
        /// Passes a web address to Process.Start, which leaves opening it to the system's default
        /// handler for addresses of that kind.
        /// </summary>
        private void userGuideToolStripMenuItem_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("https://github.com/talrelia/RetroBlaster/wiki");
        }
        /// <summary>
        /// Checks busy, asks for confirmation, lets the user pick a .bin file and loads it into
        /// n64game, then opens the port and starts writeRomBackground with isUpdate set. busy is
        /// set once a file is chosen and stays set on the success path, and updateFirmware clears
        /// it at its end. Answering No or cancelling the file dialog returns without touching busy
        /// or the port.
        /// </summary>
        private void updateFirmwareToolStripMenuItem_Click(object sender, EventArgs e)
        {
            bool portBug = false;
            if (busy == true)
            {
                MessageBox.Show("Programmer is running!");
                return;
            }
            if (MessageBox.Show("Are you sure you want to update the firmware?", "Update firmware?", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                {
                    OpenFileDialog file = new OpenFileDialog();
                    file.InitialDirectory = "C:/";
                    file.Filter = "BIN files |*.bin";
                    file.FilterIndex = 1;
                    file.RestoreDirectory = true;

                    if (file.ShowDialog() == DialogResult.OK)
                    {
                        busy = true;
                        string filePath = file.FileName;
                        fileName = file.SafeFileName;
                        // n64game holds the firmware image from here on; updateFirmware pads and
                        // sends whatever this field holds when it runs.
                        n64game = File.ReadAllBytes(filePath);

                        // ASCII decoding replaces every byte above 0x7F with a substitute
                        // character, which leaves the plain-text marker searched for below
                        // unaffected.
                        string ourFile = System.Text.Encoding.ASCII.GetString(n64game);

                        string searchFor = "Firmware version";

                        string errorMessage = "Failed to connect to RetroBlaster. Please reboot RetroBlaster (unplug/plug in USB cable), reboot this software, and then try again.";

                        // A file with no ASCII text "Firmware version" anywhere in it, or larger
                        // than the 229376 bytes updateFirmware can send, is rejected before the
                        // port is touched.
                        if (!ourFile.Contains(searchFor) || n64game.Length > 229376)
                        {
                            // portBug doubles as the invalid-file flag, so the shared error path
                            // below shows this text instead of the connection message.
                            errorMessage = "This file doesn't appear to be a valid RetroBlaster update file.";
                            portBug = true;
                        }
                        else
                        {
                            try
                            {
                                // Any exception from detection, Init or Open sets portBug, and
                                // errorMessage keeps the connection text for that case.
                                Init(AutodetectRetroBlaster());
                                if (!myport.IsOpen)
                                {
                                    // DTR and RTS are raised before Open; the other click handlers
                                    // here open the port the same way.
                                    myport.DtrEnable = true;
                                    myport.RtsEnable = true;
                                    myport.Open();
                                }
                            }
                            catch (Exception)
                            {
                                portBug = true;
                            }
                        }
                        if (portBug == false)
                        {
                            // The update starts only when isMini is set. The handler then returns
                            // at once, leaving the port open and busy set for the background
                            // worker.
                            if (isMini == true)
                            {
                                isUpdate = true;
                                writeRomBackground.RunWorkerAsync();
                                return;
                            }
                            else
                            {
                                // On any other model the port opened above is closed and busy
                                // cleared, so later commands are not blocked.
                                MessageBox.Show("This feature is not available for your RetroBlaster model (RetroBlaster 2.0)");
                                busy = false;
                                myport.Close();
                                return;
                            }
                        }
                        else
                        {
                            // errorMessage separates a rejected file from a failed connection, and
                            // busy is cleared so the user can try again.
                            SetText(errorMessage);
                            busy = false;
                        }
                    }
                    else
                    {
                        SetText("No file selected. Update aborted.");
                    }
                }
            }
        }

        /// <summary>
        /// SerialPort.Write takes a buffer, so the byte is wrapped in a one-element array.
        /// </summary>
        private void SerialWriteByte(byte value)
        {
            byte[] valueArr = { value };
            myport.Write(valueArr, 0, 1);
        }

        /// <summary>
        /// Sends only value[0] and ignores any further elements, so every array passed here acts as
        /// a single-byte command.
        /// </summary>
        private void SendUSBCommand(byte[] value)
        {
            myport.Write(value, 0, 1);
        }

        /// <summary>
        /// Opens the port, sends the first byte of firmwareCheck and, after a fixed one-second
        /// wait, shows whatever text the device has sent so far next to SoftWareVersion. miniUpdate
        /// is set before CheckForUpdates runs, and then the port is closed and busy cleared. On a
        /// failed connection busy is never set and only the status text changes.
        /// </summary>
        private void checkVersionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            int attempts = 0;
            if (busy == true)
            {
                MessageBox.Show("Programmer is running!");
                return;
            }
            if (attempts < 30)
            {
                bool portBug = false;
                try
                {
                    Init(AutodetectRetroBlaster());
                    if (!myport.IsOpen)
                    {
                        myport.DtrEnable = true;
                        myport.RtsEnable = true;
                        myport.Open();
                    }
                }
                catch (Exception)
                {
                    portBug = true;
                }
                if (portBug == false)
                {
                    busy = true;
                    SendUSBCommand(firmwareCheck);
                    // There is no read loop or terminator: ReadExisting returns only what arrived
                    // within this second, which may be nothing.
                    System.Threading.Thread.Sleep(1000);
                    MessageBox.Show(myport.ReadExisting() + System.Environment.NewLine + SoftWareVersion);
                    miniUpdate = true;
                    CheckForUpdates();
                    myport.Close();
                    busy = false;
                }
                else
                {
                    SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
                }
            }
        }

        /// <summary>
        /// Returns the lowest start index where the whole pattern occurs in src, or -1. Candidates
        /// are filtered on the first byte, and the rest is compared from the last byte back to
        /// index 1, returning when index 1 matches. maxFirstCharSlot keeps src[i + j] in range:
        /// with 10 source bytes and a 3-byte pattern it is 8, so starts 0 to 7 are tried, and a
        /// pattern longer than src gives no candidates and -1.
        /// </summary>
        int Search(byte[] src, byte[] pattern)
        {
            int maxFirstCharSlot = src.Length - pattern.Length + 1;
            for (int i = 0; i < maxFirstCharSlot; i++)
            {
                if (src[i] != pattern[0]) // compare only first byte
                    continue;

                // found a match on first byte, now try to match rest of the pattern
                for (int j = pattern.Length - 1; j >= 1; j--)
                {
                    // A mismatch only leaves the inner loop; the outer loop moves on by one, so
                    // overlapping candidates are still checked.
                    if (src[i + j] != pattern[j]) break;
                    if (j == 1) return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Classifies the image in game as an int from 0 to 9 by which fixed byte patterns occur
        /// anywhere in it, with 0 when none of the tested combinations is found. All 23 searches
        /// are made before any decision, and the if chain below then applies a fixed precedence.
        /// </summary>
        int GBA_SCAN_FILE(byte[] game)
        {
            int type = 0;

            byte[] patternFLASH512 = { 0xA2, 0xB0, 0x0D, 0x1C, 0x00, 0x04, 0x03, 0x0C, 0x03, 0x48, 0x00, 0x68, 0x80, 0x88, 0x83, 0x42, 0x05, 0xD3, 0x01, 0x48 };
            byte[] patternFLASH1M = { 0x30, 0xB5, 0xA9, 0xB0, 0x0D, 0x1C, 0x00, 0x04, 0x04, 0x0C, 0x03, 0x48, 0x00, 0x68, 0x80, 0x88, 0x84, 0x42, 0x05, 0xD3, 0x01, 0x48 };
            byte[] patternFLASH512_131 = { 0xF0, 0xB5, 0xAC, 0xB0, 0x0D, 0x1C, 0x00, 0x04, 0x01, 0x0C, 0x12, 0x06, 0x17, 0x0E, 0x03, 0x48, 0x00, 0x68, 0x80, 0x88, 0x81, 0x42 };
            byte[] patternFLASH1M_1_1 = { 0xF0, 0xB5, 0x47, 0x46, 0x80, 0xB4, 0xAC, 0xB0, 0x0E, 0x1C, 0x00, 0x04, 0x05, 0x0C, 0x12, 0x06, 0x12, 0x0E, 0x90, 0x46, 0x03, 0x48 };
            byte[] sdk_pattern_repeat = { 0x0E, 0x48, 0x39, 0x68, 0x01, 0x60, 0x0E, 0x48 };
            byte[] sdk_pattern_es = { 0x27, 0xE0, 0xD0, 0x20, 0x00, 0x05, 0x01, 0x88 };

            // Each result is an offset or -1, and only whether it is -1 is used later, never the
            // position.
            int foundFLASH512 = Search(game, patternFLASH512);
            int foundSdkRepeat = Search(game, sdk_pattern_repeat);
            int foundSdkEs = Search(game, sdk_pattern_es);
            int foundFLASH1M = Search(game, patternFLASH1M);
            int foundFLASH512_131 = Search(game, patternFLASH512_131);
            int foundFLASH1M_1_1 = Search(game, patternFLASH1M_1_1);

            byte[] patternLARGE_ID = { 0xF0, 0xB5, 0xA0, 0xB0, 0x0D, 0x1C, 0x16, 0x1C, 0x1F, 0x1C, 0x03, 0x04, 0x1C, 0x0C, 0x0F, 0x4A, 0x10, 0x88, 0x0F, 0x49, 0x08, 0x40, 0x03, 0x21, 0x08, 0x43, 0x10, 0x80, 0x0D, 0x48, 0x00, 0x68, 0x01, 0x68, 0x80, 0x20, 0x80, 0x02 };
            byte[] patternFLASH512_2_1 = { 0xFF, 0xF7, 0x88, 0xFD, 0x00, 0x04, 0x03, 0x0C };
            byte[] patternFLASH512_2Pattern = { 0x70, 0xB5, 0x90, 0xB0, 0x15, 0x4D, 0x29, 0x88 };
            byte[] patternFLASH512_2Pattern_2 = { 0x70, 0xB5, 0x46, 0x46, 0x40, 0xB4, 0x90, 0xB0 };
            byte[] patternType5 = { 0xF0, 0xB5, 0x90, 0xB0, 0x0F, 0x1C, 0x00, 0x04, 0x04, 0x0C, 0x03, 0x48, 0x00, 0x68, 0x40, 0x89, 0x84, 0x42, 0x05, 0xD3, 0x01, 0x48, 0x41, 0xE0 };

            int foundLARGE_ID = Search(game, patternLARGE_ID);
            int foundFLASH512_2_1 = Search(game, patternFLASH512_2_1);
            int foundFLASH512_2Pattern = Search(game, patternFLASH512_2Pattern);
            int foundFLASH512_2Pattern_2 = Search(game, patternFLASH512_2Pattern_2);
            int foundType5 = Search(game, patternType5);

            byte[] patternFLASH1Mx_2_1 = { 0xFF, 0xF7, 0xAA, 0xFF, 0x00, 0x04, 0x03, 0x0C };
            byte[] patternType6 = { 0xF0, 0xB5, 0x90, 0xB0, 0x0F, 0x1C, 0x00, 0x04, 0x04, 0x0C, 0x0F, 0x2C, 0x04, 0xD9, 0x01, 0x48, 0x40, 0xE0, 0x00, 0x00, 0xFF, 0x80, 0x00, 0x00, 0x20, 0x1C, 0xFF, 0xF7, 0xD7, 0xFE, 0x00, 0x04, 0x05, 0x0C, 0x00, 0x2D, 0x35, 0xD1 };

            int foundFLASH1Mx_2_1 = Search(game, patternFLASH1Mx_2_1);
            int foundType6 = Search(game, patternType6);

            byte[] patternType7 = { 0x80, 0xB5, 0x94, 0xB0, 0x6F, 0x46, 0x39, 0x1C, 0x08, 0x80, 0x38, 0x1C, 0x01, 0x88, 0x0F, 0x29, 0x04, 0xD9, 0x01, 0x48, 0x56, 0xE0, 0x00, 0x00, 0xFF, 0x80, 0x00, 0x00, 0x23, 0x48, 0x23, 0x49, 0x0A, 0x88, 0x23 };

            int foundType7 = Search(game, patternType7);

            byte[] patternType8A = { 0xAA, 0x21, 0x19, 0x70, 0x05, 0x4A, 0x55, 0x21, 0x11, 0x70, 0xB0, 0x21, 0x19, 0x70, 0xE0, 0x21, 0x09, 0x05, 0x08, 0x70, 0x70, 0x47, 0x55, 0x55, 0x00, 0x0E, 0xAA, 0x2A, 0x00, 0x0E, 0x30, 0xB5, 0x91, 0xB0, 0x68, 0x46, 0x00, 0xF0, 0xF3, 0xF8, 0x6D, 0x46, 0x01, 0x35, 0x06, 0x4A, 0xAA, 0x20 };
            byte[] patternType8B = { 0x14, 0x49, 0xAA, 0x24, 0x0C, 0x70, 0x13, 0x4B, 0x55, 0x22, 0x1A, 0x70, 0x80, 0x20, 0x08, 0x70, 0x0C, 0x70, 0x1A, 0x70, 0x10, 0x20, 0x08, 0x70 };
            byte[] patternType8C = { 0xAA, 0x25, 0x0D, 0x70, 0x13, 0x4B, 0x55, 0x22, 0x1A, 0x70, 0x80, 0x20, 0x08, 0x70, 0x0D, 0x70, 0x1A, 0x70, 0x30, 0x20, 0x20, 0x70 };
            byte[] patternType8D = { 0x22, 0x70, 0x09, 0x4B, 0x55, 0x22, 0x1A, 0x70, 0xA0, 0x22, 0x22, 0x70 };
            byte[] patternType9A = { 0x05, 0x4B, 0xAA, 0x21, 0x19, 0x70, 0x05, 0x4A, 0x55, 0x21,
                                     0x11, 0x70, 0xB0, 0x21, 0x19, 0x70, 0xE0, 0x21, 0x09, 0x05,
                                     0x08, 0x70, 0x70, 0x47, 0x55, 0x55, 0x00, 0x0E, 0xAA, 0x2A,
                                     0x00, 0x0E, 0x30, 0xB5, 0x91, 0xB0, 0x68, 0x46, 0x00, 0xF0,
                                     0xF3, 0xF8, 0x6D, 0x46, 0x01, 0x35, 0x06, 0x4A, 0xAA, 0x20,
                                     0x10, 0x70, 0x05, 0x49, 0x55, 0x20, 0x08, 0x70, 0x90, 0x20,
                                     0x10, 0x70, 0x10, 0xA9, 0x03, 0x4A, 0x10, 0x1C, 0x08, 0xE0,
                                     0x00, 0x00, 0x55, 0x55, 0x00, 0x0E, 0xAA, 0x2A, 0x00, 0x0E,
                                     0x20, 0x4E, 0x00, 0x00, 0x08, 0x88, 0x01, 0x38, 0x08, 0x80,
                                     0x08, 0x88, 0x00, 0x28, 0xF9, 0xD1, 0x0C, 0x48 };
            byte[] patternType9B = { 0x14, 0x49, 0xAA, 0x24, 0x0C, 0x70, 0x13, 0x4B, 0x55, 0x22, 0x1A, 0x70, 0x80, 0x20, 0x08, 0x70, 0x0C, 0x70, 0x1A, 0x70, 0x10, 0x20, 0x08, 0x70 };
            byte[] patternType9C = { 0xAA, 0x25, 0x0D, 0x70, 0x14, 0x4B, 0x55, 0x22, 0x1A, 0x70, 0x80, 0x20, 0x08, 0x70, 0x0D, 0x70, 0x1A, 0x70, 0x30, 0x20, 0x20, 0x70 };
            byte[] patternType9D = { 0x10, 0x70, 0x0B, 0x49, 0x55, 0x20, 0x08, 0x70, 0xA0, 0x20, 0x10, 0x70 };
            byte[] patternType9E = { 0x22, 0x70, 0x09, 0x4B, 0x55, 0x22, 0x1A, 0x70, 0xA0, 0x22, 0x22, 0x70 };

            int foundType8A = Search(game, patternType8A);
            int foundType8B = Search(game, patternType8B);
            int foundType8C = Search(game, patternType8C);
            int foundType8D = Search(game, patternType8D);
            int foundType9A = Search(game, patternType9A);
            int foundType9B = Search(game, patternType9B);
            int foundType9C = Search(game, patternType9C);
            int foundType9D = Search(game, patternType9D);
            int foundType9E = Search(game, patternType9E);

            // The first group wins whenever its entry test holds, even if later groups would also
            // match. Its entry needs patternFLASH512 alone, or both sdk patterns together. Inside
            // it, the FLASH1M, FLASH512_131 and FLASH1M_1_1 results pick 1, 2 or 3 in that order,
            // and 4 is the fallback.
            if ((foundFLASH512 != -1) || ((foundSdkRepeat != -1) && (foundSdkEs != -1)))
            {
                // Example: an image containing patternFLASH512 and patternFLASH512_131 but not
                // patternFLASH1M returns 2, whatever the patterns for types 5 to 9 show.
                if (foundFLASH1M != -1)
                    type = 1;
                else if (foundFLASH512_131 != -1)
                    type = 2;
                else if (foundFLASH1M_1_1 != -1)
                    type = 3;
                else
                    type = 4;
            }
            else if ((foundLARGE_ID != -1) && (foundFLASH512_2_1 != -1) && (foundFLASH512_2Pattern != -1) && (foundFLASH512_2Pattern_2 != -1) && (foundType5 != -1))
                type = 5;
            else if ((foundFLASH1Mx_2_1 != -1) && (foundType6 != -1))
                type = 6;
            else if (foundType7 != -1)
                type = 7;
            else if ((foundType8A != -1) && (foundType8B != -1) && (foundType8C != -1) && (foundType8D != -1))
                type = 8;
            else if ((foundType9A != -1) && (foundType9B != -1) && (foundType9C != -1) && (foundType9D != -1) && (foundType9E != -1))
                type = 9;
            else
                type = 0;
            // Types 5, 8 and 9 need every one of their patterns, type 6 both of its two, and type
            // 7 its single pattern. Tests run in numeric order, so an image meeting several
            // conditions returns the lowest number.
            return type;
        }

        /// <summary>
        /// Opens the port before asking for a file, then loads the chosen save into gameboygame,
        /// stores its path in the filePath field, sets isGBA and starts writeSaveBackground. That
        /// path returns with busy set and the port open. If the dialog is cancelled, busy is
        /// cleared and the port closed again; a failed connection shows a message without setting
        /// busy.
        /// </summary>
        private void gbaBlasterWriteSave_Click(object sender, EventArgs e)
        {
            int attempts = 0;
            if (busy == true)
            {
                MessageBox.Show("Programmer is running!");
                return;
            }
            if (attempts < 30)
            {
                bool portBug = false;
                try
                {
                    Init(AutodetectRetroBlaster());
                    if (!myport.IsOpen)
                    {
                        myport.DtrEnable = true;
                        myport.RtsEnable = true;
                        myport.Open();
                    }
                }
                catch (Exception)
                {
                    portBug = true;
                }
                if (portBug == false)
                {
                    SetText("");
                    busy = true;
                    OpenFileDialog file = new OpenFileDialog();
                    file.InitialDirectory = "C:/";
                    file.Filter = "All files (*.*)|*.*|GBA SRAM files |*.sav;*.srm";
                    // FilterIndex is 1-based, so 2 selects the .sav/.srm filter rather than All
                    // files.
                    file.FilterIndex = 2;
                    file.RestoreDirectory = true;

                    if (file.ShowDialog() == DialogResult.OK)
                    {
                        var filePath = file.FileName;
                        fileName = file.SafeFileName;
                        gameboygame = File.ReadAllBytes(filePath);
                        // The local filePath shadows the field of the same name, hence
                        // this.filePath for the assignment.
                        this.filePath = filePath;
                        isGBA = true;
                        writeSaveBackground.RunWorkerAsync();
                        return;
                    }
                    else
                    {
                        SetText("Error opening file.");
                        busy = false;
                        myport.Close();
                    }
                }
                else
                {
                    SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
                }
            }
            else
            {
                MessageBox.Show("Please connect your RetroBlaster programmer.");
            }
        }

        /// <summary>
        /// Streams n64game to the device's bootloader, then reconnects and checks what the device
        /// reports. The image is padded to 229376 bytes with 0xFF and rounded up to a transfer size
        /// of 65536, 131072 or 229376, and an image under 32768 bytes is refused. Progress-bar
        /// changes are posted through BeginInvoke, and every path that returns normally ends by
        /// clearing busy and isUpdate.
        /// </summary>
        private void updateFirmware(bool enable)
        {
            bool portBug = false;
            // n64game must be at most 229376 bytes, which the menu handler checks; a longer array
            // would make ConstrainedCopy throw.
            byte[] paddedFirmware = new byte[229376];
            Array.ConstrainedCopy(n64game, 0, paddedFirmware, 0, n64game.Length);
            // Every byte after the image is set to 0xFF, so the unused tail of the last chunk goes
            // out as 0xFF filler rather than zeros.
            for (int i = 0; i < paddedFirmware.Length - n64game.Length; i++)
            {
                var paddingByte = new byte[] { 0xFF };
                Array.ConstrainedCopy(paddingByte, 0, paddedFirmware, i + n64game.Length, 1);
            }
            int totalSize = 0;
            // Example: a 100000-byte image falls in the 65537 to 131072 range, so totalSize is
            // 131072 and bytes 100000 to 131071 go out as 0xFF. All three sizes are whole
            // multiples of 2048 (32, 64 and 112 chunks), so the chunk loop never reads past
            // paddedFirmware.
            if (n64game.Length < 32768)
            {
                portBug = true;
                // A too-small file closes the port here and skips straight to the size message at
                // the end.
                myport.Close();
            }
            else if (n64game.Length <= 65536)
            {
                totalSize = 65536;
            }
            else if (n64game.Length > 65536 && n64game.Length <= 131072)
            {
                totalSize = 131072;
            }
            else
            {
                totalSize = 229376;
            }

            if (portBug != true) // make sure file wasn't an invalid 
            {
                SetText("  !!!!DO NOT UNPLUG YOUR RETROBLASTER!!!!");
                AppendText(System.Environment.NewLine);
                AppendText(System.Environment.NewLine);
                AppendText("You may hear 1-2 USB connect/disconnect sounds - this is normal.");
                AppendText(System.Environment.NewLine);
                AppendText(System.Environment.NewLine);
                AppendText("Writing firmware...");
                // BeginInvoke queues these on the bar's UI thread without waiting, and they run in
                // the order posted.
                progressBar1.BeginInvoke(new Action(() => {
                    {
                        progressBar1.Value = 0;
                    }
                }));
                progressBar1.BeginInvoke(new Action(() => {
                    {
                        progressBar1.Maximum = totalSize + 1; // our programmer sends character 13 (a linebreak?) to symbolize completion
                                                              // so we add 1 to the progress bar to make sure it "105%" completes
                    }
                }));
                byte[] enableBootloader = { 0xFF };
                byte[] enableDecompression = { 0xFA };
                // Both command bytes go out while the port is still open; the reopen below expects
                // the device to come back in bootloader mode after the close.
                myport.Write(enableBootloader, 0, 1);
                myport.Write(enableDecompression, 0, 1);

                myport.Close(); // close port to refresh settings - auto-reconnect typically overrides parameters
                System.Threading.Thread.Sleep(3000); // give it a sec to reconnect in bootloader mode
                try
                {
                    // Reopens on connectedPort rather than autodetecting again; any failure here
                    // ends in the bootloader-mode message.
                    Init(connectedPort);
                    myport.Open();
                }
                catch (Exception)
                {
                    portBug = true;
                }
                // These 15-second timeouts apply to every later Write and ReadChar, so a silent
                // device ends the chunk loop after at most 15 s on one chunk instead of hanging.
                myport.ReadTimeout = 15000;
                myport.WriteTimeout = 15000;

                if (portBug != true)
                {
                    byte[] updateStart = { 0x55 };
                    myport.Write(updateStart, 0, 1); // start firmware update command

                    // totalSize is sent as four bytes, lowest first: 131072 (0x00020000) goes out
                    // as 00 00 02 00.
                    int LL16 = (totalSize) & 0xff;
                    int LH16 = ((totalSize) >> 8) & 0xff;
                    int HL16 = ((totalSize) >> 16) & 0xff;
                    int HH16 = ((totalSize) >> 24) & 0xff;

                    //Send firmware length (4 byte) -> send directly as 32 bit word
                    byte[] updateLength = { Convert.ToByte(LL16), Convert.ToByte(LH16), Convert.ToByte(HL16), Convert.ToByte(HH16) };
                    myport.Write(updateLength, 0, updateLength.Length); // send bootloader the file length

                    for (int i = 0; i < totalSize; i += 2048) // sends firmware in 2048 byte chunks at a time
                    {
                        try
                        {
                            myport.Write(paddedFirmware, i, 2048);
                            myport.ReadChar(); // this is a needed delay, but also verifies data being sent in
                                               // sends a character after each chunk, and we await it to continue
                            progressBar1.BeginInvoke(new Action(() => // update progress bar
                            {
                                // The write phase fills the bar only about halfway: with totalSize
                                // 65536, the last chunk at i 63488 sets Value 31744, and the
                                // verify loop below fills the rest.
                                progressBar1.Value = i / 2;
                            }));
                        }
                        catch (TimeoutException)
                        {
                            // A missed acknowledgement closes the port and stops sending, and the
                            // later steps are skipped straight to the reconnect-failure message.
                            portBug = true;
                            myport.Close();
                            break;
                        }
                    }
                    if (portBug == false)
                    {
                        myport.Close(); // this finishes programming and goes into firmware 
                        AppendText("done!");
                        AppendText(System.Environment.NewLine);
                        AppendText(System.Environment.NewLine);
                        AppendText("Verifying firmware...");
                        int timeout = 0;
                        // Waits 200 ms per pass while the device restarts. timeout reaches 6000
                        // after 30 passes, before the 32 passes that iterations allows, so unless
                        // the bar already reads totalSize this pause lasts about six seconds.
                        // Value is set to totalSize/2 plus iterations, for example 32768 + 1024
                        // per pass for a 65536 image.
                        for (int iterations = 0; iterations < 32768; iterations += 1024)
                        {
                            System.Threading.Thread.Sleep(200);
                            progressBar1.BeginInvoke(new Action(() => {
                                {
                                    progressBar1.Value = totalSize / 2 + iterations;
                                }
                            }));
                            timeout += 200;
                            if ((progressBar1.Value == totalSize) || timeout == 6000)
                            {
                                break;
                            }
                        }
                        try
                        {
                            // The device is expected to appear again under the same port name; if
                            // Open fails, the update is reported as not reconnected rather than as
                            // failed.
                            Init(connectedPort);
                            myport.Open();
                        }
                        catch (Exception)
                        {
                            portBug = true;
                        }
                    }
                    if (portBug == false)
                    {
                        AppendText("done!");
                        System.Threading.Thread.Sleep(1000); // wait for RetroBlaster to reconnect and load settings
                        myport.Write(firmwareCheck, 0, 1); // verify connection works, and check firmware version
                        System.Threading.Thread.Sleep(1000); // wait for RetroBlaster to send a response
                        string response = myport.ReadExisting();
                        // Order matters: a reply containing "Bootloader" counts as failure even if
                        // it also holds the success marker checked next. A reply with neither
                        // marker, including an empty one, is a failure too.
                        if (response.Contains("Bootloader"))
                        {
                            progressBar1.BeginInvoke(new Action(() => { // update progress bar so it doesn't look hung when it fails
                                {
                                    // totalSize + 1 equals Maximum, so the bar shows full
                                    // whichever way the update ends.
                                    progressBar1.Value = totalSize + 1;
                                }
                            }));
                            SetText("Update Failed!!");
                            AppendText(System.Environment.NewLine);
                            AppendText("Make sure you used an official RetroBlaster firmware update file.");
                            AppendText(System.Environment.NewLine);
                            AppendText("Reboot your RetroBlaster, reboot this software, verify your update file was official, and try to update again.");
                            AppendText(System.Environment.NewLine);
                            AppendText("Contact TalreLia support for assistance if issue persists.");
                            myport.Close(); // Close to release COM port handle
                        }
                        else if (response.Contains("RetroBlaster"))
                        {
                            progressBar1.BeginInvoke(new Action(() => { // update progress bar
                                {
                                    progressBar1.Value = totalSize + 1;
                                }
                            }));
                            MessageBox.Show("Update Completed Successfully!" + System.Environment.NewLine + System.Environment.NewLine + response);
                            SetText("");
                            myport.Close(); // Close to release COM port handle
                        }
                        else
                        {
                            progressBar1.BeginInvoke(new Action(() => { // update progress bar so it doesn't look hung when it fails
                                {
                                    progressBar1.Value = totalSize + 1;
                                }
                            }));
                            SetText("Update Failed!!");
                            AppendText(System.Environment.NewLine);
                            AppendText("Make sure you used an official RetroBlaster firmware update file.");
                            AppendText(System.Environment.NewLine);
                            AppendText("Reboot your RetroBlaster, reboot this software, verify your update file was official, and try to update again.");
                            AppendText(System.Environment.NewLine);
                            AppendText("Contact TalreLia support for assistance if issue persists.");
                            myport.Close(); // Close to release COM port handle
                        }
                    }
                    else
                    {
                        SetText("Failed to reconnect automatically. Reboot your RetroBlaster and check the firmware version - if it matches the new update number, no other action is required. Otherwise, run update again.");
                    }
                }
                else
                {
                    SetText("Failed to connect in Bootloader mode, update aborted. Contact TalreLia support for assistance.");
                }
            }
            else
            {
                SetText("File size was too small, aborted update. Check that you have an official RetroBlaster update file.");
            }
            // Reached on every path that returns normally, so busy and isUpdate are cleared after
            // failures and after the size message too.
            busy = false;
            isUpdate = false;
        }

        /// <summary>
        /// Turns a string of two-digit hex pairs into characters, one per pair: "4142" becomes
        /// "AB". Any error, such as an odd length leaving a one-character last pair, a non-hex
        /// digit or a null string, is swallowed and yields an empty string rather than a partial
        /// result. Empty input also returns empty.
        /// </summary>
        public static string ConvertHex(String hexString)
        {
            try
            {
                string ascii = string.Empty;

                for (int i = 0; i < hexString.Length; i += 2)
                {
                    String hexPair = string.Empty;

                    hexPair = hexString.Substring(i, 2);
                    // Two hex digits give 0 to 255, so each character falls in the first 256 code
                    // points.
                    uint decval = System.Convert.ToUInt32(hexPair, 16);
                    char character = System.Convert.ToChar(decval);
                    ascii += character;

                }

                return ascii;
            }
            catch (Exception) { }

            return string.Empty;
        }


        /// <summary>
        /// Returns the first offset at or after index where the whole pattern matches, or -1. The
        /// last start tried is AllBytes.Length - searchByteArray.Length. For example, with 10
        /// bytes and a 3-byte pattern, starts up to 7 are tried.
        /// </summary>
        int CheckForIndexOf(int index, byte[] AllBytes, byte[] searchByteArray)
        {
            // i stops at AllBytes.Length - searchByteArray.Length so that i + j never passes the
            // end of AllBytes.
            for (int i = index; i <= AllBytes.Length - searchByteArray.Length; i++)
            {
                for (int j = 0; j <= searchByteArray.Length - 1; j++)
                {

                    // Bytes are compared front to back, and a match is reported only once the last
                    // pattern byte also matches. An empty pattern never reaches that return, so it
                    // yields -1.
                    if (AllBytes[i + j] != searchByteArray[j])
                        break;
                    else if (j + 1 == searchByteArray.Length)

                        return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Sends the first byte of writeBankNES, then the address and the value as decimal text,
        /// each followed by "n". For example, address 0x8000 and value 0x0F go out as "32768n" and
        /// "15n". The string overload of Write encodes that text with the port's Encoding.
        /// </summary>
        void WriteMapper(UInt16 address, Byte value)
        {
            myport.Write(writeBankNES, 0, 1);
            myport.Write(address.ToString() + "n");
            myport.Write(value.ToString() + "n");
        }

        /// <summary>
        /// Disposes the designer-created components only when called through Dispose rather than a
        /// finalizer, then lets Form release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components stays null when no designer components were created, hence the check.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
