/*
 * Checks that a GBA Blaster answers on the serial port, then prepares the loaded GBA image and
 * streams it to the cart. write_GBABlaster sends setup and ID commands and picks a per-chunk
 * buffer size from the ID and isMini. It pads odd-sized images with 0xFF up to the next of four
 * fixed sizes, asks GBA_SCAN_FILE for a save signature, and overwrites byte runs found by Search
 * with replacement runs. It then sends an erase command with the size, a write header, and the
 * image in blocks, reporting through SetText, AppendText and progressBar1. The method shares
 * myport, gameboygame, paddedROM and several flags with the rest of the form; each branch ends by
 * closing myport, and isGBA and busy are cleared last.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using System.IO.Ports;
using System.Threading;
using System.Media;
using System.Management;

namespace RetroBlaster2._0._1
{
    public partial class RetroBlaster : Form
    {
        /// <summary>
        /// Does nothing when enable is false. With true it runs the whole exchange on the calling
        /// thread, blocking in Thread.Sleep and serial reads, while progress-bar changes are queued
        /// with BeginInvoke.
        /// </summary>
        private void write_GBABlaster(bool enable)
        {
            if (enable)
            {
                // error collects every failure before the port is closed: an unknown device, an
                // EEPROM pattern that cannot be found or placed, or a write error. Once set, it
                // suppresses all later success output.
                bool error = false;
                // padded records whether paddedROM rather than gameboygame is the buffer that is
                // patched, sized for erase and sent; every later 'padded ? paddedROM :
                // gameboygame' depends on it being set before patching starts.
                bool padded = false;
                // Sends the first byte of setupGBA, then waits one second before the ID request.
                myport.Write(setupGBA, 0, 1);
                Thread.Sleep(1000);
                // The ID command is followed by a half-second pause. The four ReadByte calls then
                // block until bytes arrive, or until the port's read timeout throws.
                myport.Write(idGBA, 0, 1);
                Thread.Sleep(500);
                int id1 = myport.ReadByte();
                int id2 = myport.ReadByte();
                int id3 = myport.ReadByte();
                int id4 = myport.ReadByte();
                // ToString("X") gives uppercase hex without leading zeros, so a first byte of 0x01
                // becomes "1", not "01". The checks below compare against those exact forms.
                string idreturn1 = id1.ToString("X");
                string idreturn2 = id2.ToString("X");
                string idreturn3 = id3.ToString("X");
                string idreturn4 = id4.ToString("X");
                // A device is accepted only when the first byte is 0xC2 or 0x01 and the second is
                // 0x7E. The third and fourth bytes take no part in the check and appear only in
                // the error code.
                if ((idreturn1 != "C2" && idreturn1 != "1") || idreturn2 != "7E")
                {
                    SetText("GBA Blaster not recognized. Normal game carts cannot be rewritten!");
                    AppendText(Environment.NewLine);
                    AppendText("Error code: ");
                    // The error code joins the four unpadded hex strings, so the bytes 0x01, 0x7E,
                    // 0x05, 0x0A print as "17E5A".
                    AppendText(idreturn1 + idreturn2 + idreturn3 + idreturn4);
                    error = true;
                }

                // Everything below runs only for a recognized device; otherwise control goes
                // straight to the close at the end.
                if (!error)
                {
                    // bufferSizeValue depends on the first ID byte and isMini. 0xC2 gives 31 on a
                    // mini and 64 otherwise; 0x01 gives 255 on a mini and 128 otherwise. The value
                    // is later sent as the single buffer byte after the write command.
                    if (idreturn1 == "C2")
                    {
                        if (isMini)
                        {
                            bufferSizeValue = 31;
                        }
                        else
                        {
                            bufferSizeValue = 64;
                        }
                    }
                    else
                    {
                        if (isMini)
                        {
                            bufferSizeValue = 255;
                        }
                        else
                        {
                            bufferSizeValue = 128;
                        }
                    }

                    // 33554432 bytes is the largest image accepted. Anything bigger goes to the
                    // message box, and the port is closed without erasing.
                    if (gameboygame.Length <= 33554432)
                    {
                        // Timing starts before padding and patching, so the reported elapsed time
                        // includes them as well as the erase and the write.
                        Stopwatch stopWatch = new Stopwatch();
                        stopWatch.Start();
                        // length is the block size the send loop advances by, and also the size of
                        // each Write on non-mini devices.
                        int length = 0;
                        int paddedsize;
                        int padding = 0;
                        // Sizes are tested from the largest divisor down, so a multiple of 4194304
                        // gets 262144-byte blocks before the smaller checks are reached. Example:
                        // a 3145728-byte image is not a multiple of 4194304 but is one of 1048576,
                        // so length is 131072 and the loop runs 24 times.
                        if ((gameboygame.Length % 4194304) == 0)
                        {
                            length = (512 * 512);
                        }
                        else if ((gameboygame.Length % 1048576) == 0)
                        {
                            length = (512 * 256);
                        }
                        else if ((gameboygame.Length % 131072) == 0)
                        {
                            // A multiple of 131072 that is not a multiple of 1048576, such as
                            // 393216, is also sent in 131072-byte blocks, here three of them.
                            length = (512 * 256);
                        }
                        else
                        {
                            // Any other size is rounded up to the next of 4194304, 8388608,
                            // 16777216 or 33554432 bytes. Example: 5000000 bytes is not under
                            // 4194304 but is under 8388608, so paddedsize is 8388608 and 3388608
                            // filler bytes follow the image.
                            if (gameboygame.Length < 4194304)
                            {
                                paddedsize = 4194304;
                            }
                            else if (gameboygame.Length < 8388608)
                            {
                                paddedsize = 8388608;
                            }
                            else if (gameboygame.Length < 16777216)
                            {
                                paddedsize = 16777216;
                            }
                            else
                            {
                                // The 33554432 limit checked above, together with the fact that
                                // 33554432 itself is a multiple of 4194304, means paddedsize is
                                // never smaller than the image and padding is never negative.
                                paddedsize = 33554432;
                            }
                            padding = paddedsize - gameboygame.Length;
                            padded = true;
                            // exPad is filled with 0xFF one byte at a time, by copying the
                            // single-byte addPad into each position.
                            byte[] exPad = new byte[padding];
                            byte[] addPad = new byte[] { 0xFF };
                            for (int p = 0; p < padding; p++)
                            {
                                Array.ConstrainedCopy(addPad, 0, exPad, p, 0x01);
                            }
                            // paddedROM is a new array holding the image at its start and the
                            // filler after it. When padding is used, gameboygame itself is left
                            // unchanged; unpadded images are patched in place in gameboygame
                            // below.
                            paddedROM = new byte[paddedsize];
                            Array.ConstrainedCopy(gameboygame, 0, paddedROM, 0x00, gameboygame.Length);
                            Array.ConstrainedCopy(exPad, 0, paddedROM, gameboygame.Length, padding);
                            // Every padded size is a multiple of 262144, so blocks of that size
                            // divide it exactly.
                            length = (512 * 512);
                        }
                        // GBA_SCAN_FILE classifies the buffer that will actually be sent. A result
                        // of 0 means no conversion; other codes pick one of the patch branches
                        // below.
                        int sigtype = GBA_SCAN_FILE(padded ? paddedROM : gameboygame);
                        if (sigtype > 0)
                        {
                            // This starts the status line. The backup type and " to SRAM done!"
                            // are appended after patching, giving for instance "Converting from
                            // EEPROM to SRAM done!".
                            SetText("Converting from ");
                        }
                        // Codes 1 through 4 enter this block. Inside it, only the four EEPROM
                        // signatures patch anything; any other code reaches default without
                        // change.
                        if (sigtype > 0 && sigtype < 5)
                        {
                            #region Convert 512

                            byte[] matchA = new byte[] { 0xa2, 0xb0, 0x0d, 0x1c, 0x00, 0x04, 0x03, 0x0c, 0x03, 0x48, 0x00, 0x68, 0x80, 0x88, 0x83, 0x42, 0x05, 0xd3, 0x01, 0x48 };
                            byte[] saveA1 = new byte[] { 0x00, 0x04, 0x0a, 0x1c, 0x40, 0x0b, 0xe0, 0x21, 0x09, 0x05, 0x41, 0x18, 0x07, 0x31, 0x00, 0x23, 0x08, 0x78, 0x10, 0x70, 0x01, 0x33, 0x01, 0x32, 0x01, 0x39, 0x07, 0x2b, 0xf8, 0xd9, 0x00, 0x20, 0x70, 0xbc, 0x02, 0xbc, 0x08, 0x47 };
                            byte[] saveA2 = new byte[] { 0x70, 0xb5, 0x00, 0x04, 0x0a, 0x1c, 0x40, 0x0b, 0xe0, 0x21, 0x09, 0x05, 0x41, 0x18, 0x07, 0x31, 0x00, 0x23, 0x10, 0x78, 0x08, 0x70, 0x01, 0x33, 0x01, 0x32, 0x01, 0x39, 0x07, 0x2b, 0xf8, 0xd9, 0x00, 0x20, 0x70, 0xbc, 0x02, 0xbc, 0x08, 0x47 };
                            byte[] matchB = new byte[] { 0x30, 0xb5, 0xa9, 0xb0, 0x0d, 0x1c, 0x00, 0x04, 0x04, 0x0c, 0x03, 0x48, 0x00, 0x68, 0x80, 0x88, 0x84, 0x42, 0x05, 0xd3, 0x01, 0x48 };
                            byte[] matchC1 = new byte[] { 0xf0, 0xb5, 0xac, 0xb0, 0x0d, 0x1c, 0x00, 0x04, 0x01, 0x0c, 0x12, 0x06, 0x17, 0x0e, 0x03, 0x48, 0x00, 0x68, 0x80, 0x88, 0x81, 0x42 };
                            byte[] matchC2 = new byte[] { 0xf0, 0xb5, 0x47, 0x46, 0x80, 0xb4, 0xac, 0xb0, 0x0e, 0x1c, 0x00, 0x04, 0x05, 0x0c, 0x12, 0x06, 0x12, 0x0e, 0x90, 0x46, 0x03, 0x48 };
                            byte[] matchD = new byte[] { 0x0e, 0x48, 0x39, 0x68, 0x01, 0x60, 0x0e, 0x48 };
                            byte[] matchG = new byte[] { 0x27, 0xe0, 0xd0, 0x20, 0x00, 0x05, 0x01, 0x88 };
                            // match1 and match2 hold Search results, and -1 is treated as not
                            // found.
                            int match1 = 0;
                            int match2 = 0;
                            switch (sigtype)
                            {
                                // EEPROM_V124, V126 and V30 share matchA, saveA1 and saveA2. They
                                // differ only in the second pattern searched for: matchB, matchC1
                                // or matchC2.
                                case (int)GBASignature.EEPROM_V124:
                                    match1 = Search(padded ? paddedROM : gameboygame, matchA);
                                    match2 = Search(padded ? paddedROM : gameboygame, matchB);
                                    // This break leaves the switch with error set, so no bytes are
                                    // written and the conversion-failed message is shown later
                                    // instead of erasing.
                                    if ((match1 == -1) || (match2 == -1))
                                    {
                                        error = true;
                                        break;
                                    }
                                    // saveA1 is written at the matchA position and saveA2 at the
                                    // second match, each for its own length, in the buffer that
                                    // will be sent.
                                    Array.ConstrainedCopy(saveA1, 0, padded ? paddedROM : gameboygame, match1, saveA1.Length);
                                    Array.ConstrainedCopy(saveA2, 0, padded ? paddedROM : gameboygame, match2, saveA2.Length);
                                    break;
                                case (int)GBASignature.EEPROM_V126:
                                    match1 = Search(padded ? paddedROM : gameboygame, matchA);
                                    match2 = Search(padded ? paddedROM : gameboygame, matchC1);
                                    if ((match1 == -1) || (match2 == -1))
                                    {
                                        error = true;
                                        break;
                                    }
                                    Array.ConstrainedCopy(saveA1, 0, padded ? paddedROM : gameboygame, match1, saveA1.Length);
                                    Array.ConstrainedCopy(saveA2, 0, padded ? paddedROM : gameboygame, match2, saveA2.Length);
                                    break;
                                case (int)GBASignature.EEPROM_V30:
                                    match1 = Search(padded ? paddedROM : gameboygame, matchA);
                                    match2 = Search(padded ? paddedROM : gameboygame, matchC2);
                                    if ((match1 == -1) || (match2 == -1))
                                    {
                                        error = true;
                                        break;
                                    }
                                    Array.ConstrainedCopy(saveA1, 0, padded ? paddedROM : gameboygame, match1, saveA1.Length);
                                    Array.ConstrainedCopy(saveA2, 0, padded ? paddedROM : gameboygame, match2, saveA2.Length);
                                    break;
                                // EEPROM_V111 writes a short block at the matchD position, a
                                // replacement at the matchG position, and a larger block into
                                // filler space after the last content byte of the image.
                                case (int)GBASignature.EEPROM_V111:
                                    match1 = Search(padded ? paddedROM : gameboygame, matchD);
                                    match2 = Search(padded ? paddedROM : gameboygame, matchG);
                                    // size is the length of the buffer being patched, padded or
                                    // not; the backward scan starts from its end.
                                    int size = padded ? paddedROM.Length : gameboygame.Length;
                                    bool keepgoing = true;
                                    // The scan moves backward while the byte before index is 0xFF
                                    // or 0x00, so index ends just after the last byte with any
                                    // other value. Example: if the last such byte is at 0x3FFFEF,
                                    // index stops at 0x3FFFF0.
                                    int index = size;
                                    while (keepgoing)
                                    {
                                        if ((padded ? paddedROM[index - 1] : gameboygame[index - 1]) == 0xff || (padded ? paddedROM[index - 1] : gameboygame[index - 1]) == 0x00)
                                        {
                                            index = index - 1;
                                        }
                                        else
                                        {
                                            keepgoing = false;
                                            break;
                                        }
                                    }
                                    // The new block goes 8 bytes past that point, so with index
                                    // 0x3FFFF0, placement is 0x3FFFF8.
                                    int placement = index + 0x08;
                                    int placement2 = match1 + 0x21;
                                    // Address bytes are taken low to high. reindexbyte1 is the low
                                    // byte of placement + 1; reindexbyte2 and reindexbyte3 are
                                    // bits 8-15 and 16-23 of placement. For placement 0x3FFFF8
                                    // they are 0xF9, 0xFF and 0x3F.
                                    byte reindexbyte1 = (byte)((placement + 1) & 0xFF);
                                    byte reindexbyte2 = (byte)((placement >> 8) & 0xFF);
                                    byte reindexbyte3 = (byte)((placement >> 16) & 0xFF);
                                    // reindexbytes 4 to 6 split placement2 the same way, without
                                    // the +1. For match1 = 0x1000, placement2 is 0x1021 and the
                                    // bytes are 0x21, 0x10, 0x00.
                                    byte reindexbyte4 = (byte)((placement2) & 0xFF);
                                    byte reindexbyte5 = (byte)((placement2 >> 8) & 0xFF);
                                    byte reindexbyte6 = (byte)((placement2 >> 16) & 0xFF);
                                    // These arrays are built from match1 and placement before the
                                    // not-found check runs. They are written only if that check
                                    // passes.
                                    byte[] addFunction1 = new byte[] { 0x00, 0x48, 0x00, 0x47, reindexbyte1, reindexbyte2, reindexbyte3, 0x08 };
                                    byte[] addFunction2 = new byte[] { 0x27, 0xe0, 0xe0, 0x20, 0x00, 0x05, 0x01, 0x88 };
                                    byte[] addFunction3 = new byte[] { 0x39, 0x68, 0x27, 0x48, 0x81, 0x42, 0x23, 0xd0, 0x89, 0x1c, 0x08, 0x88, 0x01, 0x28, 0x02, 0xd1, 0x24, 0x48, 0x78, 0x60, 0x33, 0xe0, 0x00, 0x23, 0x00, 0x22, 0x89, 0x1c, 0x10, 0xb4, 0x01, 0x24, 0x08, 0x68, 0x20, 0x40, 0x5b, 0x00, 0x03, 0x43, 0x89, 0x1c, 0x52, 0x1c, 0x06, 0x2a, 0xf7, 0xd1, 0x10, 0xbc, 0x39, 0x60, 0xdb, 0x01, 0x02, 0x20, 00, 0x02, 0x1b, 0x18, 0x0e, 0x20, 00, 0x06, 0x1b, 0x18, 0x7b, 0x60, 0x39, 0x1c, 0x08, 0x31, 0x08, 0x88, 0x09, 0x38, 0x08, 0x80, 0x16, 0xe0, 0x15, 0x49, 0x00, 0x23, 0x00, 0x22, 0x10, 0xb4, 0x01, 0x24, 0x08, 0x68, 0x20, 0x40, 0x5b, 0x00, 0x03, 0x43, 0x89, 0x1c, 0x52, 0x1c, 0x06, 0x2a, 0xf7, 0xd1, 0x10, 0xbc, 0xdb, 0x01, 0x02, 0x20, 00, 0x02, 0x1b, 0x18, 0x0e, 0x20, 00, 0x06, 0x1b, 0x18, 0x08, 0x3b, 0x3b, 0x60, 0x0b, 0x48, 0x39, 0x68, 0x01, 0x60, 0x0a, 0x48, 0x79, 0x68, 0x01, 0x60, 0x0a, 0x48, 0x39, 0x1c, 0x08, 0x31, 0x0a, 0x88, 0x80, 0x21, 0x09, 0x06, 0x0a, 0x43, 0x02, 0x60, 0x07, 0x48, 00, 0x47, 00, 00, 00, 00, 00, 0x0d, 00, 00, 00, 0x0e, 0x04, 00, 00, 0x0e, 0xd4, 00, 00, 0x04, 0xd8, 00, 00, 0x04, 0xdc, 00, 00, 0x04, reindexbyte4, reindexbyte5, reindexbyte6, 0x08 };
                                    // Both patterns must be found, and addFunction3 must also fit
                                    // between placement and the end of the buffer. If either
                                    // condition fails, error is set and nothing is written.
                                    if ((match1 == -1) || (match2 == -1) || (placement + addFunction3.Length > size))
                                    {
                                        error = true;
                                        break;
                                    }
                                    // addFunction1 and addFunction2 overwrite the bytes at their
                                    // matches, and addFunction3 fills the space past the old
                                    // content.
                                    Array.ConstrainedCopy(addFunction1, 0, padded ? paddedROM : gameboygame, match1, addFunction1.Length);
                                    Array.ConstrainedCopy(addFunction2, 0, padded ? paddedROM : gameboygame, match2, addFunction2.Length);
                                    Array.ConstrainedCopy(addFunction3, 0, padded ? paddedROM : gameboygame, placement, addFunction3.Length);
                                    break;
                                default:
                                    break;
                            }

                            #endregion
                        }
                        else if (sigtype == (int)GBASignature.FLASH_512)
                        {
                            // For FLASH_512, all five patterns are searched in the unpatched
                            // buffer first. Then all five replacements are copied in, each at its
                            // own match and for its own length.
                            byte[] matchH = new byte[] { 0xf0, 0xb5, 0xa0, 0xb0, 0x0d, 0x1c, 0x16, 0x1c, 0x1f, 0x1c, 0x03, 0x04, 0x1c, 0x0c, 0x0f, 0x4a, 0x10, 0x88, 0x0f, 0x49, 0x08, 0x40, 0x03, 0x21, 0x08, 0x43, 0x10, 0x80, 0x0d, 0x48, 0x00, 0x68, 0x01, 0x68, 0x80, 0x20, 0x80, 0x02 };
                            byte[] matchI = new byte[] { 0xff, 0xf7, 0x88, 0xfd, 0x00, 0x04, 0x03, 0x0c };
                            byte[] matchJ = new byte[] { 0x70, 0xb5, 0x90, 0xb0, 0x15, 0x4d, 0x29, 0x88 };
                            byte[] matchK = new byte[] { 0x70, 0xb5, 0x46, 0x46, 0x40, 0xb4, 0x90, 0xb0 };
                            byte[] matchL = new byte[] { 0xf0, 0xb5, 0x90, 0xb0, 0x0f, 0x1c, 0x00, 0x04, 0x04, 0x0c, 0x03, 0x48, 0x00, 0x68, 0x40, 0x89, 0x84, 0x42, 0x05, 0xd3, 0x01, 0x48, 0x41, 0xe0 };
                            byte[] ReplaceH = new byte[] { 0x70, 0xb5, 0xa0, 0xb0, 0x00, 0x03, 0x40, 0x18, 0xe0, 0x21, 0x09, 0x05, 0x09, 0x18, 0x08, 0x78, 0x10, 0x70, 0x01, 0x3b, 0x01, 0x32, 0x01, 0x31, 0x00, 0x2b, 0xf8, 0xd1, 0x00, 0x20, 0x20, 0xb0, 0x70, 0xbc, 0x02, 0xbc, 0x08, 0x47 };
                            byte[] ReplaceI = new byte[] { 0x1b, 0x23, 0x1b, 0x02, 0x32, 0x20, 0x03, 0x43 };
                            byte[] ReplaceJ = new byte[] { 0x00, 0xb5, 0x00, 0x20, 0x02, 0xbc, 0x08, 0x47 };
                            byte[] ReplaceK = new byte[] { 0x00, 0xb5, 0x00, 0x20, 0x02, 0xbc, 0x08, 0x47 };
                            byte[] ReplaceL = new byte[] { 0x7c, 0xb5, 0x90, 0xb0, 0x00, 0x03, 0x0a, 0x1c, 0xe0, 0x21, 0x09, 0x05, 0x09, 0x18, 0x01, 0x23, 0x1b, 0x03, 0x10, 0x78, 0x08, 0x70, 0x01, 0x3b, 0x01, 0x32, 0x01, 0x31, 0x00, 0x2b, 0xf8, 0xd1, 0x00, 0x20, 0x10, 0xb0, 0x7c, 0xbc, 0x02, 0xbc, 0x08, 0x47 };
                            int match1 = 0;
                            int match2 = 0;
                            int match3 = 0;
                            int match4 = 0;
                            int match5 = 0;
                            match1 = Search(padded ? paddedROM : gameboygame, matchH);
                            match2 = Search(padded ? paddedROM : gameboygame, matchI);
                            match3 = Search(padded ? paddedROM : gameboygame, matchJ);
                            match4 = Search(padded ? paddedROM : gameboygame, matchK);
                            match5 = Search(padded ? paddedROM : gameboygame, matchL);
                            Array.ConstrainedCopy(ReplaceH, 0, padded ? paddedROM : gameboygame, match1, ReplaceH.Length);
                            Array.ConstrainedCopy(ReplaceI, 0, padded ? paddedROM : gameboygame, match2, ReplaceI.Length);
                            Array.ConstrainedCopy(ReplaceJ, 0, padded ? paddedROM : gameboygame, match3, ReplaceJ.Length);
                            Array.ConstrainedCopy(ReplaceK, 0, padded ? paddedROM : gameboygame, match4, ReplaceK.Length);
                            Array.ConstrainedCopy(ReplaceL, 0, padded ? paddedROM : gameboygame, match5, ReplaceL.Length);
                        }
                        else if (sigtype == (int)GBASignature.FLASH_128)
                        {
                            // FLASH_128 handles two layouts. If matchO is present, M, O, P and S
                            // are patched; otherwise, if matchQ is present, M, Q, R and S are. If
                            // neither is found, no bytes change and error stays false.
                            byte[] matchM = new byte[] { 0xff, 0xf7, 0xaa, 0xff, 0x00, 0x04, 0x03, 0x0c };
                            byte[] ReplaceM = new byte[] { 0x1b, 0x23, 0x1b, 0x02, 0x32, 0x20, 0x03, 0x43 };
                            byte[] matchO = new byte[] { 0x70, 0xb5, 0x90, 0xb0, 0x15, 0x4d };
                            byte[] ReplaceO = new byte[] { 0x00, 0x20, 0x70, 0x47, 0x15, 0x4d };
                            byte[] matchP = new byte[] { 0x70, 0xb5, 0x46, 0x46, 0x40, 0xb4 };
                            byte[] ReplaceP = new byte[] { 0x00, 0x20, 0x70, 0x47, 0x40, 0xb4 };
                            byte[] matchQ = new byte[] { 0x00, 0x03, 0x70, 0xb5, 0x90, 0xb0, 0x15, 0x4d };
                            byte[] ReplaceQ = new byte[] { 0x00, 0x03, 0x00, 0x20, 0x70, 0x47, 0x15, 0x4d };
                            byte[] matchR = new byte[] { 0x00, 0x03, 0x70, 0xb5, 0x46, 0x46, 0x40, 0xb4 };
                            byte[] ReplaceR = new byte[] { 0x00, 0x03, 0x00, 0x20, 0x70, 0x47, 0x40, 0xb4 };
                            byte[] matchS = new byte[] { 0xf0, 0xb5, 0x90, 0xb0, 0x0f, 0x1c, 0x00, 0x04, 0x04, 0x0c, 0x0f, 0x2c, 0x04, 0xd9, 0x01, 0x48, 0x40, 0xe0, 0x00, 0x00, 0xff, 0x80, 0x00, 0x00, 0x20, 0x1c, 0xff, 0xf7, 0xd7, 0xfe, 0x00, 0x04, 0x05, 0x0c, 0x00, 0x2d, 0x35, 0xd1 };
                            byte[] ReplaceS = new byte[] { 0x70, 0xb5, 0x00, 0x03, 0x0a, 0x1c, 0xe0, 0x21, 0x09, 0x05, 0x41, 0x18, 0x01, 0x23, 0x1b, 0x03, 0x10, 0x78, 0x08, 0x70, 0x01, 0x3b, 0x01, 0x32, 0x01, 0x31, 0x00, 0x2b, 0xf8, 0xd1, 0x00, 0x20, 0x70, 0xbc, 0x02, 0xbc, 0x08, 0x47 };
                            // Both probes run on the unpatched buffer before either branch is
                            // taken.
                            int foundO = Search(padded ? paddedROM : gameboygame, matchO);
                            int foundQ = Search(padded ? paddedROM : gameboygame, matchQ);
                            if (foundO != -1)
                            {
                                int match1 = 0;
                                int match2 = 0;
                                int match3 = 0;
                                int match4 = 0;
                                match1 = Search(padded ? paddedROM : gameboygame, matchM);
                                match2 = Search(padded ? paddedROM : gameboygame, matchO);
                                match3 = Search(padded ? paddedROM : gameboygame, matchP);
                                match4 = Search(padded ? paddedROM : gameboygame, matchS);
                                Array.ConstrainedCopy(ReplaceM, 0, padded ? paddedROM : gameboygame, match1, ReplaceM.Length);
                                Array.ConstrainedCopy(ReplaceO, 0, padded ? paddedROM : gameboygame, match2, ReplaceO.Length);
                                Array.ConstrainedCopy(ReplaceP, 0, padded ? paddedROM : gameboygame, match3, ReplaceP.Length);
                                Array.ConstrainedCopy(ReplaceS, 0, padded ? paddedROM : gameboygame, match4, ReplaceS.Length);
                            }
                            else if (foundQ != -1)
                            {
                                int match1 = 0;
                                int match2 = 0;
                                int match3 = 0;
                                int match4 = 0;
                                match1 = Search(padded ? paddedROM : gameboygame, matchM);
                                match2 = Search(padded ? paddedROM : gameboygame, matchQ);
                                match3 = Search(padded ? paddedROM : gameboygame, matchR);
                                match4 = Search(padded ? paddedROM : gameboygame, matchS);
                                Array.ConstrainedCopy(ReplaceM, 0, padded ? paddedROM : gameboygame, match1, ReplaceM.Length);
                                Array.ConstrainedCopy(ReplaceQ, 0, padded ? paddedROM : gameboygame, match2, ReplaceQ.Length);
                                Array.ConstrainedCopy(ReplaceR, 0, padded ? paddedROM : gameboygame, match3, ReplaceR.Length);
                                Array.ConstrainedCopy(ReplaceS, 0, padded ? paddedROM : gameboygame, match4, ReplaceS.Length);
                            }
                        }
                        else if (sigtype == (int)GBASignature.FLASH_v123)
                        {
                            // FLASH_v123 patches three places, T, U and V. Each replacement is
                            // written at its pattern's match, after all three searches are done.
                            byte[] matchT = new byte[] { 0x90, 0xb5, 0x93, 0xb0, 0x6f, 0x46, 0x39, 0x1d, 0x08, 0x1c, 0x00, 0xf0 };
                            byte[] ReplaceT = new byte[] { 0x00, 0xb5, 0x3d, 0x20, 0x00, 0x02, 0x1f, 0x21, 0x08, 0x43, 0x02, 0xbc, 0x08, 0x47 };
                            byte[] matchU = new byte[] { 0x80, 0xb5, 0x94, 0xb0, 0x6f, 0x46, 0x39, 0x1c, 0x08, 0x80, 0x38, 0x1c, 0x01, 0x88, 0x0f, 0x29, 0x04, 0xd9, 0x01, 0x48, 0x56, 0xe0, 0x00, 0x00, 0xff, 0x80, 0x00, 0x00, 0x23, 0x48, 0x23, 0x49, 0x0a, 0x88, 0x23 };
                            byte[] ReplaceU = new byte[] { 0x7c, 0xb5, 0x00, 0x07, 0x00, 0x0c, 0xe0, 0x21, 0x09, 0x05, 0x09, 0x18, 0x01, 0x23, 0x1b, 0x03, 0xff, 0x20, 0x08, 0x70, 0x01, 0x3b, 0x01, 0x31, 0x00, 0x2b, 0xfa, 0xd1, 0x00, 0x20, 0x7c, 0xbc, 0x02, 0xbc, 0x08, 0x47 };
                            byte[] matchV = new byte[] { 0x80, 0xb5, 0x94, 0xb0, 0x6f, 0x46, 0x79, 0x60, 0x39, 0x1c, 0x08, 0x80, 0x38, 0x1c, 0x01, 0x88, 0x0f, 0x29, 0x03, 0xd9, 0x00, 0x48, 0x73, 0xe0, 0xff, 0x80, 0x00, 0x00, 0x38, 0x1c, 0x01, 0x88, 0x08, 0x1c, 0xff, 0xf7, 0x21, 0xfe, 0x39, 0x1c, 0x0c, 0x31 };
                            byte[] ReplaceV = new byte[] { 0x7c, 0xb5, 0x90, 0xb0, 0x00, 0x03, 0x0a, 0x1c, 0xe0, 0x21, 0x09, 0x05, 0x09, 0x18, 0x01, 0x23, 0x1b, 0x03, 0x10, 0x78, 0x08, 0x70, 0x01, 0x3b, 0x01, 0x32, 0x01, 0x31, 0x00, 0x2b, 0xf8, 0xd1, 0x00, 0x20, 0x10, 0xb0, 0x7c, 0xbc, 0x08, 0xbc, 0x08, 0x47 };
                            int match1 = 0;
                            int match2 = 0;
                            int match3 = 0;
                            match1 = Search(padded ? paddedROM : gameboygame, matchT);
                            match2 = Search(padded ? paddedROM : gameboygame, matchU);
                            match3 = Search(padded ? paddedROM : gameboygame, matchV);
                            Array.ConstrainedCopy(ReplaceT, 0, padded ? paddedROM : gameboygame, match1, ReplaceT.Length);
                            Array.ConstrainedCopy(ReplaceU, 0, padded ? paddedROM : gameboygame, match2, ReplaceU.Length);
                            Array.ConstrainedCopy(ReplaceV, 0, padded ? paddedROM : gameboygame, match3, ReplaceV.Length);
                        }
                        else if (sigtype == (int)GBASignature.FLASH1M_V102)
                        {
                            // FLASH1M_V102 patches four places, W, X, Y and Z. All four searches
                            // finish before any copy.
                            byte[] matchW = new byte[] { 0xaa, 0x21, 0x19, 0x70, 0x05, 0x4a, 0x55, 0x21, 0x11, 0x70, 0xb0, 0x21, 0x19, 0x70, 0xe0, 0x21, 0x09, 0x05, 0x08, 0x70, 0x70, 0x47, 0x55, 0x55, 0x00, 0x0e, 0xaa, 0x2a, 0x00, 0x0e, 0x30, 0xb5, 0x91, 0xb0, 0x68, 0x46, 0x00, 0xf0, 0xf3, 0xf8, 0x6d, 0x46, 0x01, 0x35, 0x06, 0x4a, 0xaa, 0x20 };
                            byte[] ReplaceW = new byte[] { 0x80, 0x21, 0x09, 0x02, 0x09, 0x22, 0x12, 0x06, 0x9f, 0x44, 0x11, 0x80, 0x03, 0x49, 0xc3, 0x02, 0xc9, 0x18, 0x11, 0x80, 0x70, 0x47, 0xfe, 0xff, 0xff, 0x01, 0x00, 0x00, 0x00, 0x00, 0x30, 0xb5, 0x91, 0xb0, 0x68, 0x46, 0x00, 0xf0, 0xf3, 0xf8, 0x6d, 0x46, 0x01, 0x35, 0x06, 0x4a, 0xaa, 0x20, 0x00, 0x00, 0x05, 0x49, 0x55, 0x20, 0x00, 0x00, 0x90, 0x20, 0x00, 0x00, 0x10, 0xa9, 0x03, 0x4a, 0x10, 0x1c, 0x08, 0xe0, 0x00, 0x00, 0x55, 0x55, 0x00, 0x0e, 0xaa, 0x2a, 0x00, 0x0e, 0x20, 0x4e, 0x00, 0x00, 0x08, 0x88, 0x01, 0x38, 0x08, 0x80, 0x08, 0x88, 0x00, 0x28, 0xf9, 0xd1, 0x0c, 0x48, 0x13, 0x20, 0x13, 0x20, 0x00, 0x06, 0x04, 0x0c, 0xe0, 0x20, 0x00, 0x05, 0x62, 0x20, 0x62, 0x20, 0x00, 0x06, 0x00, 0x0e, 0x04, 0x43, 0x07, 0x49, 0xaa, 0x20, 0x00, 0x00, 0x07, 0x4a, 0x55, 0x20, 0x00, 0x00, 0xf0, 0x20, 0x00, 0x00, 0x00, 0x00 };
                            byte[] matchX = new byte[] { 0x14, 0x49, 0xaa, 0x24, 0x0c, 0x70, 0x13, 0x4b, 0x55, 0x22, 0x1a, 0x70, 0x80, 0x20, 0x08, 0x70, 0x0c, 0x70, 0x1a, 0x70, 0x10, 0x20, 0x08, 0x70 };
                            byte[] ReplaceX = new byte[] { 0x0e, 0x21, 0x09, 0x06, 0xff, 0x24, 0x80, 0x22, 0x13, 0x4b, 0x52, 0x02, 0x01, 0x3a, 0x8c, 0x54, 0xfc, 0xd1, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                            byte[] matchY = new byte[] { 0xaa, 0x25, 0x0d, 0x70, 0x13, 0x4b, 0x55, 0x22, 0x1a, 0x70, 0x80, 0x20, 0x08, 0x70, 0x0d, 0x70, 0x1a, 0x70, 0x30, 0x20, 0x20, 0x70 };
                            byte[] ReplaceY = new byte[] { 0xff, 0x25, 0x08, 0x22, 0x00, 0x00, 0x52, 0x02, 0x01, 0x3a, 0xa5, 0x54, 0xfc, 0xd1, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                            byte[] matchZ = new byte[] { 0x22, 0x70, 0x09, 0x4b, 0x55, 0x22, 0x1a, 0x70, 0xa0, 0x22, 0x22, 0x70 };
                            byte[] ReplaceZ = new byte[] { 0x00, 0x00, 0x09, 0x4b, 0x55, 0x22, 0x00, 0x00, 0xa0, 0x22, 0x00, 0x00 };
                            int match1 = 0;
                            int match2 = 0;
                            int match3 = 0;
                            int match4 = 0;
                            match1 = Search(padded ? paddedROM : gameboygame, matchW);
                            match2 = Search(padded ? paddedROM : gameboygame, matchX);
                            match3 = Search(padded ? paddedROM : gameboygame, matchY);
                            match4 = Search(padded ? paddedROM : gameboygame, matchZ);
                            Array.ConstrainedCopy(ReplaceW, 0, padded ? paddedROM : gameboygame, match1, ReplaceW.Length);
                            Array.ConstrainedCopy(ReplaceX, 0, padded ? paddedROM : gameboygame, match2, ReplaceX.Length);
                            Array.ConstrainedCopy(ReplaceY, 0, padded ? paddedROM : gameboygame, match3, ReplaceY.Length);
                            Array.ConstrainedCopy(ReplaceZ, 0, padded ? paddedROM : gameboygame, match4, ReplaceZ.Length);
                        }
                        else if (sigtype == (int)GBASignature.FLASH1M_V103)
                        {
                            // FLASH1M_V103 uses the same X pair as V102, a longer W pattern, and a
                            // Y pattern that differs from V102's in one byte. It patches two Z
                            // variants, Z1 and Z2, for five places in all.
                            byte[] matchW = new byte[] { 0x05, 0x4b, 0xaa, 0x21, 0x19, 0x70, 0x05, 0x4a, 0x55, 0x21, 0x11, 0x70, 0xb0, 0x21, 0x19, 0x70, 0xe0, 0x21, 0x09, 0x05, 0x08, 0x70, 0x70, 0x47, 0x55, 0x55, 0x00, 0x0e, 0xaa, 0x2a, 0x00, 0x0e, 0x30, 0xb5, 0x91, 0xb0, 0x68, 0x46, 0x00, 0xf0, 0xf3, 0xf8, 0x6d, 0x46, 0x01, 0x35, 0x06, 0x4a, 0xaa, 0x20, 0x10, 0x70, 0x05, 0x49, 0x55, 0x20, 0x08, 0x70, 0x90, 0x20, 0x10, 0x70, 0x10, 0xa9, 0x03, 0x4a, 0x10, 0x1c, 0x08, 0xe0, 0x00, 0x00, 0x55, 0x55, 0x00, 0x0e, 0xaa, 0x2a, 0x00, 0x0e, 0x20, 0x4e, 0x00, 0x00, 0x08, 0x88, 0x01, 0x38, 0x08, 0x80, 0x08, 0x88, 0x00, 0x28, 0xf9, 0xd1, 0x0c, 0x48 };
                            byte[] ReplaceW = new byte[] { 0x05, 0x4b, 0x80, 0x21, 0x09, 0x02, 0x09, 0x22, 0x12, 0x06, 0x9f, 0x44, 0x11, 0x80, 0x03, 0x49, 0xc3, 0x02, 0xc9, 0x18, 0x11, 0x80, 0x70, 0x47, 0xfe, 0xff, 0xff, 0x01, 0x00, 0x00, 0x00, 0x00, 0x30, 0xb5, 0x91, 0xb0, 0x68, 0x46, 0x00, 0xf0, 0xf3, 0xf8, 0x6d, 0x46, 0x01, 0x35, 0x06, 0x4a, 0xaa, 0x20, 0x00, 0x00, 0x05, 0x49, 0x55, 0x20, 0x00, 0x00, 0x90, 0x20, 0x00, 0x00, 0x10, 0xa9, 0x03, 0x4a, 0x10, 0x1c, 0x08, 0xe0, 0x00, 0x00, 0x55, 0x55, 0x00, 0x0e, 0xaa, 0x2a, 0x00, 0x0e, 0x20, 0x4e, 0x00, 0x00, 0x08, 0x88, 0x01, 0x38, 0x08, 0x80, 0x08, 0x88, 0x00, 0x28, 0xf9, 0xd1, 0x0c, 0x48, 0x13, 0x20, 0x13, 0x20, 0x00, 0x06, 0x04, 0x0c, 0xe0, 0x20, 0x00, 0x05, 0x62, 0x20, 0x62, 0x20, 0x00, 0x06, 0x00, 0x0e, 0x04, 0x43, 0x07, 0x49, 0xaa, 0x20, 0x00, 0x00, 0x07, 0x4a, 0x55, 0x20, 0x00, 0x00, 0xf0, 0x20, 0x00, 0x00, 0x00, 0x00 };
                            byte[] matchX = new byte[] { 0x14, 0x49, 0xaa, 0x24, 0x0c, 0x70, 0x13, 0x4b, 0x55, 0x22, 0x1a, 0x70, 0x80, 0x20, 0x08, 0x70, 0x0c, 0x70, 0x1a, 0x70, 0x10, 0x20, 0x08, 0x70 };
                            byte[] ReplaceX = new byte[] { 0x0e, 0x21, 0x09, 0x06, 0xff, 0x24, 0x80, 0x22, 0x13, 0x4b, 0x52, 0x02, 0x01, 0x3a, 0x8c, 0x54, 0xfc, 0xd1, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                            byte[] matchY = new byte[] { 0xaa, 0x25, 0x0d, 0x70, 0x14, 0x4b, 0x55, 0x22, 0x1a, 0x70, 0x80, 0x20, 0x08, 0x70, 0x0d, 0x70, 0x1a, 0x70, 0x30, 0x20, 0x20, 0x70 };
                            byte[] ReplaceY = new byte[] { 0xff, 0x25, 0x08, 0x22, 0x00, 0x00, 0x52, 0x02, 0x01, 0x3a, 0xa5, 0x54, 0xfc, 0xd1, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                            byte[] matchZ1 = new byte[] { 0x10, 0x70, 0x0b, 0x49, 0x55, 0x20, 0x08, 0x70, 0xa0, 0x20, 0x10, 0x70 };
                            byte[] ReplaceZ1 = new byte[] { 0x00, 0x00, 0x0b, 0x49, 0x55, 0x20, 0x00, 0x00, 0xa0, 0x20, 0x00, 0x00 };
                            byte[] matchZ2 = new byte[] { 0x22, 0x70, 0x09, 0x4b, 0x55, 0x22, 0x1a, 0x70, 0xa0, 0x22, 0x22, 0x70 };
                            byte[] ReplaceZ2 = new byte[] { 0x00, 0x00, 0x09, 0x4b, 0x55, 0x22, 0x00, 0x00, 0xa0, 0x22, 0x00, 0x00 };
                            int match1 = 0;
                            int match2 = 0;
                            int match3 = 0;
                            int match4 = 0;
                            int match5 = 0;
                            match1 = Search(padded ? paddedROM : gameboygame, matchW);
                            match2 = Search(padded ? paddedROM : gameboygame, matchX);
                            match3 = Search(padded ? paddedROM : gameboygame, matchY);
                            match4 = Search(padded ? paddedROM : gameboygame, matchZ1);
                            match5 = Search(padded ? paddedROM : gameboygame, matchZ2);
                            Array.ConstrainedCopy(ReplaceW, 0, padded ? paddedROM : gameboygame, match1, ReplaceW.Length);
                            Array.ConstrainedCopy(ReplaceX, 0, padded ? paddedROM : gameboygame, match2, ReplaceX.Length);
                            Array.ConstrainedCopy(ReplaceY, 0, padded ? paddedROM : gameboygame, match3, ReplaceY.Length);
                            Array.ConstrainedCopy(ReplaceZ1, 0, padded ? paddedROM : gameboygame, match4, ReplaceZ1.Length);
                            Array.ConstrainedCopy(ReplaceZ2, 0, padded ? paddedROM : gameboygame, match5, ReplaceZ2.Length);
                        }
                        // backupTypestring stays empty when error is set or when sigtype matches
                        // none of the listed signatures. It only names the save type in the status
                        // text.
                        string backupTypestring = "";
                        if (error == false)
                        {
                            switch (sigtype)
                            {
                                case (int)GBASignature.EEPROM_V124:
                                case (int)GBASignature.EEPROM_V126:
                                case (int)GBASignature.EEPROM_V30:
                                case (int)GBASignature.EEPROM_V111:
                                    backupTypestring = "EEPROM";
                                    break;
                                case (int)GBASignature.FLASH_512:
                                case (int)GBASignature.FLASH_128:
                                case (int)GBASignature.FLASH_v123:
                                    // FLASH_512, FLASH_128 and FLASH_v123 are all reported as
                                    // "Flash 512kbit".
                                    backupTypestring = "Flash 512kbit";
                                    break;
                                case (int)GBASignature.FLASH1M_V102:
                                case (int)GBASignature.FLASH1M_V103:
                                    backupTypestring = "Flash 1MBit";
                                    break;
                                default:
                                    break;
                            }
                        }
                        if (error == false)
                        {
                            // With a conversion, the status continues the "Converting from " line.
                            // Without one (sigtype 0), the text box is replaced with the erase
                            // message.
                            if (sigtype != 0)
                            {
                                AppendText(backupTypestring);
                                AppendText(" to SRAM done!");
                                AppendText(Environment.NewLine);
                                AppendText("Erasing cart, please wait...");
                            }
                            else
                            {
                                SetText("Erasing cart, please wait...");
                            }
                            // The erase command byte is followed by the byte count as decimal text
                            // ending in 'n', so an 8388608-byte padded image sends "8388608n". The
                            // two branches differ only in which array's length is sent.
                            if (padded)
                            {
                                myport.Write(eraseGBA, 0, 1);
                                myport.Write(paddedROM.Length + "n");
                            }
                            else
                            {
                                myport.Write(eraseGBA, 0, 1);
                                myport.Write(gameboygame.Length + "n");
                            }
                            // ReadChar blocks for one reply. A value of 1 prints "done!" and
                            // anything else prints "failed!"; neither result stops the write that
                            // follows.
                            int flashstate = myport.ReadChar();
                            if (flashstate == 1)
                            {
                                AppendText("done!");
                            }
                            else
                            {
                                AppendText("failed!");
                            }
                            AppendText(Environment.NewLine);
                            AppendText("Writing GBA Blaster...");
                            // Clears anything still queued for output before the write header is
                            // sent.
                            myport.DiscardOutBuffer();
                            // breakerror is set only by the mini chunk loop and switches the outer
                            // loop into its closing branch.
                            bool breakerror = false;

                            // The buffer size goes out as a single byte, so it must fit in 0-255,
                            // as 31, 64, 128 and 255 do.
                            byte[] bufferSize = new byte[0x01] { bufferSizeValue };
                            // Progress-bar changes are queued to the UI thread with BeginInvoke.
                            // Maximum is the full size sent, padding included.
                            progressBar1.BeginInvoke(new Action(() => { progressBar1.Maximum = padded ? paddedROM.Length : gameboygame.Length; }));
                            progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = 0; }));
                            // The write header goes out in this order: command byte, buffer byte,
                            // start offset "0n", then the total length as decimal text ending in
                            // 'n'.
                            myport.Write(writeGBA, 0, 1);//Write
                            myport.Write(bufferSize, 0, 1); //Buffer
                            myport.Write("0n"); //Start at 0 to write
                            myport.Write((padded ? paddedROM.Length : gameboygame.Length) + "n");
                            // The loop advances by length bytes. A padded image is always a whole
                            // number of 262144-byte blocks, so the last block is never short. After
                            // a write error it takes one more pass, even past the last block.
                            for (int len = 0; breakerror || len < (padded ? paddedROM.Length : gameboygame.Length); len += length)
                            {
                                if (breakerror == false)
                                {
                                    // On a mini, each block is sent as 2048-byte chunks. A
                                    // 262144-byte block is 128 chunks, and each chunk is followed
                                    // by one ReadChar before the next is sent.
                                    if (isMini)
                                    {
                                        for (int x = 0; x < length; x += 2048)
                                        {
                                            myport.Write((padded ? paddedROM : gameboygame), len + x, 2048);
                                            // More than one byte waiting after a chunk is taken as
                                            // a write error. After a one-second pause the message
                                            // replaces the status, both port buffers are cleared,
                                            // and breakerror ends the chunk loop.
                                            if (myport.BytesToRead > 1)
                                            {
                                                Thread.Sleep(1000);
                                                SetText("Write error! Reboot your RetroBlaster, reseat your GBA Blaster and try again.");
                                                myport.DiscardOutBuffer();
                                                myport.DiscardInBuffer();
                                                breakerror = true;
                                                break;
                                            }
                                            // Reads the one byte expected per chunk, blocking
                                            // until it arrives or the read timeout throws.
                                            myport.ReadChar();
                                        }
                                    }
                                    else
                                    {
                                        // Other devices get the whole block in one Write call,
                                        // with no reply read between blocks.
                                        myport.Write(padded ? paddedROM : gameboygame, len, length);
                                    }
                                    progressBar1.BeginInvoke(new Action(() => { progressBar1.Value = len; }));
                                }
                                else
                                {
                                    // After a write error, error is set so no success message or
                                    // sound follows. The port is drained with ReadExisting before
                                    // it is closed, when anything is waiting: under Mono a
                                    // ReadExisting with nothing to read waits out the read timeout.
                                    error = true;
                                    // The stopwatch is stopped, but its time is not reported on
                                    // this path.
                                    stopWatch.Stop();
                                    if (myport.BytesToRead > 0)
                                    {
                                        myport.ReadExisting();
                                    }
                                    // After closing, break leaves the send loop, and error then
                                    // skips the success block below.
                                    myport.Close();
                                    break;
                                }
                            }
                            // Reached only after every block was sent without a write error.
                            if (error == false)
                            {
                                AppendText("done!");
                                AppendText(Environment.NewLine);
                                AppendText("Finished writing '" + fileName + "'");
                                // The port is closed before the stopwatch stops, so the elapsed
                                // time includes the close.
                                myport.Close();
                                stopWatch.Stop();
                                TimeSpan ts = stopWatch.Elapsed;
                                // The format uses arguments 1 to 3 only: minutes, seconds and
                                // hundredths. Hours are passed but not printed. Example: 83.456
                                // seconds shows as "01:23.45".
                                string elapsedTime = string.Format("{1:00}:{2:00}.{3:00}",
                                ts.Hours, ts.Minutes, ts.Seconds,
                                ts.Milliseconds / 10);
                                AppendText(Environment.NewLine);
                                AppendText("Elapsed Time: " + elapsedTime);
                                // The sound plays only when the dontPlaySound box is not checked.
                                if (!this.dontPlaySound.Checked)
                                {
                                    playSimpleSound();
                                }
                            }
                        }
                        else
                        {
                            // Reached when an EEPROM conversion set error. Nothing has been erased
                            // or written, and the port is closed.
                            SetText("Converting to SRAM failed! This game's save type cannot be converted.");
                            myport.Close();
                        }
                    }
                    else
                    {
                        // Reached for images over 33554432 bytes. The message box blocks until it
                        // is dismissed, then the port is closed.
                        MessageBox.Show("Game size too large for this Blaster. Max game size is 32MB.");
                        myport.Close();
                    }
                }
                else
                {
                    // Unrecognized device: the error code is already shown, and the port is closed
                    // without erasing.
                    myport.Close();
                }
                // These flags are cleared on every path once enable is true, after the port has
                // been closed.
                isGBA = false;
                busy = false;
            }
        }
    }
}
