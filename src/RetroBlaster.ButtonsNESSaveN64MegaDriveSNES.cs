/*
 * Handles the button clicks that write or dump NES, N64, Mega Drive and SNES cartridge data
 * through the RetroBlaster serial device. Each handler refuses to start while the shared busy flag
 * is set, finds and opens the serial port, and then asks the user for a file through a standard
 * dialog. Write handlers load the chosen file's bytes into a shared field (nesgame, n64game,
 * segagame or snesgame), set a console or memory-type flag, and start writeRomBackground or
 * writeSaveBackground. Dump handlers store the destination path in fileName and filePath and start
 * dumpRomBackground or dumpSaveBackground. The NES save writer can also read 4096 bytes from the
 * cartridge first and look up their checksum in a built-in database and an optional external one,
 * to choose the mapper before the save job starts. When a job is started, busy stays set and the
 * port stays open, while each cancel or rejected-mapper branch clears busy and closes the port
 * itself.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;

namespace RetroBlaster2._0._1
{
    public partial class RetroBlaster : System.Windows.Forms.Form
    {
        /// <summary>
        /// Writes a chosen save file to an NES cartridge. In "Auto Detect" mode it reads 4096 bytes
        /// from the cartridge, checksums them, and parses the matching database entry to find the
        /// mapper. Otherwise it takes the mapper from the nesType list. Only mapper numbers 1, 4, 6
        /// and 10, plus the "Custom" choice, lead to writeSaveBackground being started.
        /// </summary>
        private void writeSRAM_NES_Click(object sender, EventArgs e)
        {
            // busy is shared by every handler in this class, so a job already running on any
            // console blocks this click with a message box.
            if (busy)
            {
                MessageBox.Show("Programmer is running!");

            }
            else
            {
                // failure records whether detecting, initialising or opening the port threw. The
                // exception itself is discarded, and only one generic message is shown later.
                bool failure = false;
                try
                {
                    // The lines after this use the myport field, not the local port, so Init(port)
                    // has to run before the IsOpen check.
                    var port = AutodetectRetroBlaster();
                    Init(port);

                    // The port is opened only if it is not open already, so a port left open by an
                    // earlier job is reused. DTR and RTS are set before Open so they are asserted
                    // as soon as the connection starts.
                    if (!myport.IsOpen)
                    {
                        myport.DtrEnable = true;
                        myport.RtsEnable = true;
                        myport.Open();
                    }
                }
                catch (Exception)
                {
                    failure = true;
                }

                if (!failure)
                {
                    SetText(""); //Clears the LOG
                    // Every branch from here on that stops without starting a background job has
                    // to clear busy and close myport itself.
                    busy = true;
                    // gameFound is reset on each click, so a match from an earlier run cannot
                    // carry over. Only a database match below sets it again.
                    gameFound = false;
                    OpenFileDialog openFileDialog1 = new OpenFileDialog();
                    openFileDialog1.InitialDirectory = "C:/Users/Talrelia/";
                    openFileDialog1.Filter = "All files (*.*)|*.*|NES Save Game files |*.sav";
                    // FilterIndex is 1-based and counts the filter pairs, so 2 selects the second
                    // pair in the filter string, the .sav filter, rather than "All files".
                    openFileDialog1.FilterIndex = 2;
                    openFileDialog1.RestoreDirectory = true;
                    if (openFileDialog1.ShowDialog() == DialogResult.OK)
                    {
                        string filePath = openFileDialog1.FileName;
                        fileName = openFileDialog1.SafeFileName;

                        // The whole file is read into the nesgame field in one call. Nothing here
                        // checks its length against the cartridge's save size.
                        nesgame = File.ReadAllBytes(filePath);

                        // The choice is made by comparing the selected item's text. A list entry
                        // whose text differs from these literals falls through to the final else
                        // branches below.
                        if (nesType.SelectedItem.Equals("Auto Detect"))
                        {
                            //brute force setup...
                            myport.Write(setupNES, 0, 1);
                            // This runs on the UI thread, so the window does not respond during
                            // this one-second sleep or during the dump loop that follows.
                            System.Threading.Thread.Sleep(1000); //wait for configuration menu
                            // Both setup bytes are sent back to back with no wait between them.
                            // Each Write(array, 0, 1) call sends only the first byte of its array.
                            myport.Write(setup_MMC1, 0, 1);
                            myport.Write(setup_MMC3, 0, 1);

                            //bankswitching set to 0
                            myport.Write(writeBankNES, 0, 1);
                            // Numbers go to the device as decimal text, each ended by the
                            // character 'n', so "20736n" is six characters on the wire.
                            myport.Write("20736n");
                            myport.Write("3n");

                            //switch to header ID area bank
                            myport.Write(setupNES, 0, 1);
                            myport.Write(writeBankNES, 0, 1);
                            myport.Write("20756n");
                            myport.Write("128" + "n");

                            //Switch Bank to 0 of 32kb PRG ROM (initial power-up state)
                            myport.Write(setupNES, 0, 1);
                            myport.Write(writeBankNES, 0, 1);
                            myport.Write("49152n");
                            myport.Write("0n");

                            //NROM/CNROM
                            myport.Write(setupNES, 0, 1);
                            myport.Write(writeBankNES, 0, 1);
                            myport.Write("32768n"); // 1 higher than MMC1/3
                            myport.Write("0n");
                            //NROM/CNROM


                            myport.Write(setupNES, 0, 1);

                            //data dumping...
                            int buffersize = 512;
                            // The chunk size must divide 4096 evenly for the loop below to fill
                            // the buffer exactly. Both 512 and 2048 do.
                            if (isMini)
                                buffersize = 2048;

                            int offset = 0;
                            // The buffer is a fixed 4096 bytes, and the checksum is always taken
                            // over all of it, including any bytes the device did not send.
                            byte[] buffer = new byte[4096];

                            offset = 0;
                            // With buffersize 512 this runs 8 times, at offsets 0, 512, … 3584.
                            // With 2048 it runs twice, at offsets 0 and 2048. In both cases the
                            // last chunk ends at byte 4095.
                            while (offset < 4096)
                            {
                                // Each chunk is requested with one command byte followed by the
                                // chunk's start offset as 'n'-terminated decimal text, for example
                                // "1024n" for the third 512-byte chunk.
                                myport.Write(dumpCamerica, 0, 1);
                                myport.Write(offset + "n");
                                int toRead = buffersize;
                                // The loop polls the port's receive buffer once per millisecond
                                // and exits only when a full chunk has arrived. A short chunk from
                                // the device keeps it waiting.
                                while (true)
                                {
                                    System.Threading.Thread.Sleep(1);
                                    if (myport.BytesToRead >= toRead)
                                        break;

                                }
                                // The chunk is stored at its offset, so the buffer is filled in
                                // cartridge order. The checksum depends on that order.
                                myport.Read(buffer, offset, toRead);

                                // On the mini device the 2048-byte chunks need an extra reset byte
                                // after each read before the next request.
                                if (isMini)
                                {
                                    SerialWriteByte(0x01);  //this resets the big buffer to grab the next chunk of data. after every 2k chunk!
                                }

                                offset += buffersize;
                            }





                            // The checksum bytes are turned into uppercase hex, two characters per
                            // byte, so a byte 0x0A becomes "0A". The +8 offsets below rely on this
                            // string being eight characters long.
                            string dumpedChecksum = "";

                            // The using block disposes the checksum object once the hash has been
                            // computed.
                            using (var checksum32 = new checksum32())
                            {
                                foreach (var b in checksum32.ComputeHash(buffer))
                                    dumpedChecksum += b.ToString("X2").ToUpper();
                            }

                            // The built-in database is a text resource. The external database is
                            // read only when its file exists, and otherwise stays an empty string.
                            string file_nes_crc = Properties.Resources.nescrc32;
                            string crc_external = "";

                            if (File.Exists(nesExternalDBPath))
                                crc_external = File.ReadAllText(nesExternalDBPath);

                            // The built-in text is searched first, so a checksum found in both
                            // databases always uses the built-in entry. Contains matches the
                            // checksum anywhere in the text, not only at the start of an entry.
                            // The one excluded checksum value sends the cartridge to the "unknown"
                            // branch even when a database lists it.
                            if (file_nes_crc.Contains(dumpedChecksum) & (!dumpedChecksum.Equals("F154670A")))
                            {
                                // The +8 skips the eight checksum characters, so the entry text
                                // starts right after the checksum. The window is 200 - 8 - 1 = 191
                                // characters, or up to the end of the text for an entry near it.
                                int start = file_nes_crc.IndexOf(dumpedChecksum)+8;
                                int end = Math.Min(file_nes_crc.IndexOf(dumpedChecksum) + 200, file_nes_crc.Length + 1);
                                string whole_entry = file_nes_crc.Substring(start, end - start - 1);


                                
                                // The length passed here equals the mapper's length only when the
                                // entry text begins with "<". For example, in "<4>256!…" "<" is at
                                // 0 and ">" is at 2, so the length is 2 - 1 = 1 and the mapper is
                                // "4".
                                string mapper = whole_entry.Substring(whole_entry.IndexOf("<") + 1, whole_entry.IndexOf(">") - 1);
                                // Each later field's length is the position of its closing
                                // delimiter minus all earlier fields and delimiters. This only
                                // comes out right when the entry is laid out contiguously as
                                // <mapper>pgm!chr~prg@sram#=notes; with no extra characters. In
                                // "<4>256!…" "!" is at 6, so the pgm length is 6 - 1 - 2 = 3,
                                // giving "256".
                                string pgm = whole_entry.Substring(whole_entry.IndexOf(">") + 1, whole_entry.IndexOf("!") - mapper.Length - 2);
                                string chr = whole_entry.Substring(whole_entry.IndexOf("!") + 1, whole_entry.IndexOf("~") - mapper.Length - pgm.Length - 3);
                                string prg_bankswitch = whole_entry.Substring(whole_entry.IndexOf("~") + 1, whole_entry.IndexOf("@") - mapper.Length - pgm.Length - chr.Length - 4);
                                string sram = whole_entry.Substring(whole_entry.IndexOf("@") + 1, whole_entry.IndexOf("#") - mapper.Length - pgm.Length - chr.Length - prg_bankswitch.Length - 5);
                                // The -7 counts the delimiters < > ! ~ @ # =, so "=" must directly
                                // follow "#" for notes to start and end at the right place.
                                string notes = whole_entry.Substring(whole_entry.IndexOf("=") + 1, whole_entry.IndexOf(";") - mapper.Length - pgm.Length - chr.Length - prg_bankswitch.Length - sram.Length - 7);



                                // gameFound and MAPPER are set from the database value before any
                                // mapper check, so they still hold it when this handler rejects
                                // the mapper below.
                                gameFound = true;
                                // MAPPER keeps the database mapper number, while saveMapper may be
                                // overridden for the save job.
                                this.MAPPER = Convert.ToInt32(mapper);

                                int saveMapper = Convert.ToInt32(mapper);

                                // A notes field containing "StarTropics" makes the save job run as
                                // mapper 6, whatever the database mapper number was.
                                if (notes.Contains("StarTropics"))
                                    saveMapper = 6;

                                // Mapper 5 is rejected before the switch, with its own message and
                                // an immediate return.
                                if (saveMapper == 5)
                                {
                                    SetText("MMC5 SRAM writing not yet supported.");
                                    busy = false;
                                    myport.Close();
                                    return;
                                }


                                // Only mapper numbers 1, 4, 6 and 10 start a save job. The
                                // accepted number goes to mapperSelected, which is the field the
                                // manual path below fills in too.
                                switch (saveMapper)
                                {
                                    case (1):
                                    case (4):
                                    case (6):
                                    case (10):
                                        {
                                            //supported for now...
                                            mapperSelected = saveMapper;

                                            // isNES is set before RunWorkerAsync so the job can
                                            // tell which console this is. The other console flags
                                            // are not cleared here.
                                            isNES = true;

                                            // On this path busy stays true and myport stays open,
                                            // because the background job is still using the
                                            // device.
                                            writeSaveBackground.RunWorkerAsync();

                                            break;
                                        }
                                    default:
                                        {
                                            // Any other mapper number ends the run here: the
                                            // message is shown, busy is cleared and the port is
                                            // closed. Nothing follows the switch, so no return is
                                            // needed.
                                            SetText("This mapper doesn't support SRAM saves, or this mapper isn't yet supported.");
                                            busy = false;
                                            myport.Close();
                                            break;
                                        }

                                }
                            }
                            else if (crc_external.Contains(dumpedChecksum) & (!dumpedChecksum.Equals("F154670A")))
                            {
                                // This uses the same entry format and offsets as the built-in
                                // database, so the same window applies to the external file.
                                int start = crc_external.IndexOf(dumpedChecksum) + 8;
                                // For an entry near the end of the external text, end is capped at
                                // length + 1, so the -1 below still ends the substring on the last
                                // character.
                                int end = Math.Min(crc_external.IndexOf(dumpedChecksum) + 200, crc_external.Length + 1);
                                string whole_entry = crc_external.Substring(start, end - start - 1);



                                // The field parsing repeats the built-in branch character for
                                // character, so external entries must use the exact same delimiter
                                // layout.
                                string mapper = whole_entry.Substring(whole_entry.IndexOf("<") + 1, whole_entry.IndexOf(">") - 1);
                                string pgm = whole_entry.Substring(whole_entry.IndexOf(">") + 1, whole_entry.IndexOf("!") - mapper.Length - 2);
                                string chr = whole_entry.Substring(whole_entry.IndexOf("!") + 1, whole_entry.IndexOf("~") - mapper.Length - pgm.Length - 3);
                                string prg_bankswitch = whole_entry.Substring(whole_entry.IndexOf("~") + 1, whole_entry.IndexOf("@") - mapper.Length - pgm.Length - chr.Length - 4);
                                string sram = whole_entry.Substring(whole_entry.IndexOf("@") + 1, whole_entry.IndexOf("#") - mapper.Length - pgm.Length - chr.Length - prg_bankswitch.Length - 5);
                                string notes = whole_entry.Substring(whole_entry.IndexOf("=") + 1, whole_entry.IndexOf(";") - mapper.Length - pgm.Length - chr.Length - prg_bankswitch.Length - sram.Length - 7);



                                // From here the handling is the same as for a built-in match,
                                // including the StarTropics override and the mapper 5 rejection.
                                gameFound = true;
                                this.MAPPER = Convert.ToInt32(mapper);

                                int saveMapper = Convert.ToInt32(mapper);

                                if (notes.Contains("StarTropics"))
                                    saveMapper = 6;

                                if (saveMapper == 5)
                                {
                                    SetText("MMC5 SRAM writing not yet supported.");
                                    busy = false;
                                    myport.Close();
                                    return;
                                }


                                // The accepted mapper numbers are the same four as in the built-in
                                // branch.
                                switch (saveMapper)
                                {
                                    case (1):
                                    case (4):
                                    case (6):
                                    case (10):
                                        {
                                            //supported for now...
                                            mapperSelected = saveMapper;

                                            isNES = true;

                                            writeSaveBackground.RunWorkerAsync();

                                            break;
                                        }
                                    default:
                                        {
                                            SetText("This mapper doesn't support SRAM saves, or this mapper isn't yet supported.");
                                            busy = false;
                                            myport.Close();
                                            break;
                                        }

                                }
                            }
                            else
                            {
                                // This is reached when neither database contains the checksum or
                                // the checksum is the excluded value. Nothing is written, busy is
                                // cleared and the port is closed.
                                SetText("Game cartridge unknown. Try manual writing using the mapper drop-down box, and/or clean your game's connectors.");
                                AppendText(Environment.NewLine);
                                AppendText("If manually writing, refer to RetroBlaster User Guide (link in Help menu).");
                                busy = false;
                                myport.Close();

                            }
                        }

                        else
                        {

                            //Check for "mapper supported"

                            if (nesType.SelectedItem.Equals("MMC5"))
                            {
                                // MMC5 returns right away instead of setting failure, so its
                                // message is not replaced by a later one.
                                SetText("MMC5 SRAM writing not yet supported.");
                                busy = false;
                                myport.Close();
                                return;
                            }
                            else if (nesType.SelectedItem.Equals("Custom"))
                            {
                                // "Custom" passes mapper number 9999 to the save job. That value
                                // is not in the auto-detect switch, so only a manual choice can
                                // produce it.
                                mapperSelected = 9999;
                            }
                            else if (nesType.SelectedItem.Equals("NROM"))
                            {
                                // Rejected mappers only set failure and a message here. The shared
                                // check after this chain does the cleanup and return.
                                SetText("This mapper doesn't support SRAM saves.");
                                failure = true;
                            }
                            else if (nesType.SelectedItem.Equals("CNROM"))
                            {
                                SetText("This mapper doesn't support SRAM saves.");
                                failure = true;
                            }
                            else if (nesType.SelectedItem.Equals("UxROM"))
                            {
                                SetText("This mapper doesn't support SRAM saves.");
                                failure = true;
                            }
                            else if (nesType.SelectedItem.Equals("AxROM"))
                            {
                                SetText("This mapper doesn't support SRAM saves.");
                                failure = true;
                            }
                            else if (nesType.SelectedItem.Equals("MMC1"))
                            {
                                // The manual list maps names to the same numbers the auto-detect
                                // switch accepts: MMC1 → 1, MMC3 → 4, MMC4 → 10 and MMC6 → 6.
                                mapperSelected = 1;
                            }
                            else if (nesType.SelectedItem.Equals("MMC2"))
                            {
                                SetText("This mapper doesn't support SRAM saves, except for the VS version, which isn't supported currently.");
                                failure = true;
                            }
                            else if (nesType.SelectedItem.Equals("MMC3"))
                            {
                                mapperSelected = 4;
                            }
                            else if (nesType.SelectedItem.Equals("MMC4"))
                            {
                                mapperSelected = 10;
                            }
                            else if (nesType.SelectedItem.Equals("MMC6"))
                            {
                                mapperSelected = 6;
                            }
                            else if (nesType.SelectedItem.Equals("ColorDreams/WisdomTree"))
                            {
                                SetText("This mapper doesn't support SRAM saves.");
                                failure = true;
                            }
                            else if (nesType.SelectedItem.Equals("GNROM/MHROM"))
                            {
                                SetText("This mapper doesn't support SRAM saves.");
                                failure = true;
                            }
                            else if (nesType.SelectedItem.Equals("Camerica"))
                            {
                                SetText("This mapper doesn't support SRAM saves.");
                                failure = true;
                            }
                            else
                            {
                                // Any list text not named above is rejected with a general
                                // message.
                                failure = true;
                                SetText("This mapper doesn't support SRAM saves or support hasn't been added yet.");
                            }


                            // This is the single exit for every mapper rejected in the chain
                            // above: busy is cleared and the port closed before returning.
                            if (failure)
                            {
                                busy = false;
                                myport.Close();
                                return;
                            }

                            // The manual path starts the write without reading or checksumming the
                            // cartridge, so the chosen mapper is trusted as given.
                            isNES = true;

                            writeSaveBackground.RunWorkerAsync();
                        }

                    }
                    else
                    {

                        // This branch runs whenever the dialog does not return OK, which includes
                        // the user cancelling it.
                        SetText("Error opening file.");
                        busy = false;
                        myport.Close();
                        return;
                    }
                }
                else
                {
                    // When connecting fails, busy was never set and myport is not closed here, so
                    // the next click repeats detection from the start.
                    SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
                }
            }
        }

        /// <summary>
        /// Writes a chosen .z64 or .n64 file to an N64 cartridge. The bytes are loaded into
        /// n64game, isN64Blaster is set, and writeRomBackground is started. The file's size and
        /// byte order are not checked here.
        /// </summary>
        private void writeROM_N64_Click(object sender, EventArgs e)
        {
            if (busy)
            {
                MessageBox.Show("Programmer is running!");

            }
            else
            {
                bool failure = false;
                try
                {
                    var port = AutodetectRetroBlaster();
                    Init(port);

                    // This is the same open-if-closed sequence used by every handler: DTR and RTS
                    // are set, then the port is opened.
                    if (!myport.IsOpen)
                    {
                        myport.DtrEnable = true;
                        myport.RtsEnable = true;
                        myport.Open();
                    }
                }
                catch (Exception)
                {
                    failure = true;
                }

                if (!failure)
                {
                    // The log is cleared and busy is set only after the connection succeeded.
                    SetText("");
                    busy = true;
                    OpenFileDialog openFileDialog1 = new OpenFileDialog();
                    openFileDialog1.InitialDirectory = "C:/Users/Talrelia/";
                    openFileDialog1.Filter = "All files (*.*)|*.*|N64 ROM files |*.z64;*.n64";
                    openFileDialog1.FilterIndex = 2;
                    openFileDialog1.RestoreDirectory = true;
                    if (openFileDialog1.ShowDialog() == DialogResult.OK)
                    {
                        string filePath = openFileDialog1.FileName;
                        fileName = openFileDialog1.SafeFileName;

                        // n64game is shared with the N64 save handlers, so whichever handler ran
                        // last decides what the buffer holds.
                        n64game = File.ReadAllBytes(filePath);

                        // isN64Blaster selects the N64 ROM path of the write job. This handler
                        // only ever sets it to true.
                        isN64Blaster = true;
                        writeRomBackground.RunWorkerAsync();
                    }
                    else
                    {
                        SetText("Error opening file.");
                        busy = false;
                        myport.Close();
                        return;
                    }
                }
                else
                {
                    SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
                }
            }
        }

        /// <summary>
        /// Writes an N64 SRAM save (.sra or .srm) through writeSaveBackground. The file goes into
        /// the same n64game field the ROM writer uses, and isN64SRAM tells the job which memory
        /// type to write.
        /// </summary>
        private void writeSRAM_N64_Click(object sender, EventArgs e)
        {


            if (busy)
            {
                MessageBox.Show("Programmer is running!");

            }
            else
            {
                bool failure = false;
                try
                {
                    var port = AutodetectRetroBlaster();
                    Init(port);

                    if (!myport.IsOpen)
                    {
                        myport.DtrEnable = true;
                        myport.RtsEnable = true;
                        myport.Open();
                    }
                }
                catch (Exception)
                {
                    failure = true;
                }

                if (!failure)
                {
                    SetText("");
                    busy = true;
                    OpenFileDialog openFileDialog1 = new OpenFileDialog();
                    openFileDialog1.InitialDirectory = "C:/Users/Talrelia/";
                    // The second filter pair lists both .sra and .srm, separated by a semicolon,
                    // and FilterIndex 2 makes it the default.
                    openFileDialog1.Filter = "All files (*.*)|*.*|N64 SRAM files |*.sra;*.srm";
                    openFileDialog1.FilterIndex = 2;
                    openFileDialog1.RestoreDirectory = true;
                    if (openFileDialog1.ShowDialog() == DialogResult.OK)
                    {
                        string filePath = openFileDialog1.FileName;
                        fileName = openFileDialog1.SafeFileName;

                        n64game = File.ReadAllBytes(filePath);


                        // isN64SRAM is set to true here and never cleared in this handler.
                        isN64SRAM = true;
                        writeSaveBackground.RunWorkerAsync();
                    }
                    else
                    {
                        SetText("Error opening file.");
                        busy = false;
                        myport.Close();
                        return;
                    }
                }
                else
                {
                    SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
                }
            }
        }

        /// <summary>
        /// Writes an N64 FlashRAM save (.fla). It follows the same steps as the SRAM writer, but
        /// sets isN64FlashRAM before starting writeSaveBackground.
        /// </summary>
        private void writeFlashRAM_N64_Click(object sender, EventArgs e)
        {
            if (busy)
            {
                MessageBox.Show("Programmer is running!");

            }
            else
            {
                bool failure = false;
                try
                {
                    var port = AutodetectRetroBlaster();
                    Init(port);

                    if (!myport.IsOpen)
                    {
                        myport.DtrEnable = true;
                        myport.RtsEnable = true;
                        myport.Open();
                    }
                }
                catch (Exception)
                {
                    failure = true;
                }

                if (!failure)
                {
                    SetText("");
                    busy = true;
                    OpenFileDialog openFileDialog1 = new OpenFileDialog();
                    openFileDialog1.InitialDirectory = "C:/Users/Talrelia/";
                    openFileDialog1.Filter = "All files (*.*)|*.*|N64 FlashRAM files |*.fla";
                    openFileDialog1.FilterIndex = 2;
                    openFileDialog1.RestoreDirectory = true;
                    if (openFileDialog1.ShowDialog() == DialogResult.OK)
                    {
                        string filePath = openFileDialog1.FileName;
                        fileName = openFileDialog1.SafeFileName;

                        // The whole file is loaded into n64game. Its size is not compared with the
                        // cartridge's FlashRAM size here.
                        n64game = File.ReadAllBytes(filePath);

                        isN64FlashRAM = true;
                        writeSaveBackground.RunWorkerAsync();
                    }
                    else
                    {
                        SetText("Error opening file.");
                        busy = false;
                        myport.Close();
                        return;
                    }
                }
                else
                {
                    SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
                }
            }
        }

        /// <summary>
        /// Writes an N64 EEPROM save (.eep). It loads n64game and sets isN64EEPROM before starting
        /// the save job.
        /// </summary>
        private void writeEEPROM_N64_Click(object sender, EventArgs e)
        {
            if (busy)
            {
                MessageBox.Show("Programmer is running!");

            }
            else
            {
                bool failure = false;
                try
                {
                    var port = AutodetectRetroBlaster();
                    Init(port);

                    if (!myport.IsOpen)
                    {
                        myport.DtrEnable = true;
                        myport.RtsEnable = true;
                        myport.Open();
                    }
                }
                catch (Exception)
                {
                    failure = true;
                }

                if (!failure)
                {
                    SetText("");
                    busy = true;
                    OpenFileDialog openFileDialog1 = new OpenFileDialog();
                    openFileDialog1.InitialDirectory = "C:/Users/Talrelia/";
                    openFileDialog1.Filter = "All files (*.*)|*.*|N64 EEPROM files |*.eep";
                    openFileDialog1.FilterIndex = 2;
                    openFileDialog1.RestoreDirectory = true;
                    if (openFileDialog1.ShowDialog() == DialogResult.OK)
                    {
                        string filePath = openFileDialog1.FileName;
                        fileName = openFileDialog1.SafeFileName;


                        // As in the other N64 writers, the file bytes replace whatever n64game
                        // held before.
                        n64game = File.ReadAllBytes(filePath);

                        isN64EEPROM = true;
                        writeSaveBackground.RunWorkerAsync();
                    }
                    else
                    {
                        SetText("Error opening file.");
                        busy = false;
                        myport.Close();
                        return;
                    }
                }
                else
                {
                    SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
                }
            }
        }

        /// <summary>
        /// Dumps the cartridge's N64 EEPROM to a chosen file. The full path is stored in both
        /// fileName and filePath, and dumpSaveBackground is started with isN64EEPROM set.
        /// </summary>
        private void dumpEEPROM_N64_Click(object sender, EventArgs e)
        {
            if (busy)
            {
                MessageBox.Show("Programmer is running!");

            }
            else
            {
                bool failure = false;
                try
                {
                    var port = AutodetectRetroBlaster();
                    Init(port);

                    if (!myport.IsOpen)
                    {
                        myport.DtrEnable = true;
                        myport.RtsEnable = true;
                        myport.Open();
                    }
                }
                catch (Exception)
                {
                    failure = true;
                }

                if (!failure)
                {
                    SetText("");
                    busy = true;
                    SaveFileDialog saveFileDialog1 = new SaveFileDialog();
                    saveFileDialog1.InitialDirectory = "C:/";
                    saveFileDialog1.Filter = "All files (*.*)|*.*|N64 EEPROM files |*.eep";
                    saveFileDialog1.FilterIndex = 2;
                    // DefaultExt is added when the user types a name without an extension, so
                    // "save" becomes "save.eep".
                    saveFileDialog1.DefaultExt = ".eep";
                    saveFileDialog1.RestoreDirectory = true;
                    if (saveFileDialog1.ShowDialog() == DialogResult.OK)
                    {
                        // An existing file at the chosen path is deleted first, so the dump starts
                        // from no file rather than overwriting part of an old one.
                        if (File.Exists(saveFileDialog1.FileName))
                        {
                            File.Delete(saveFileDialog1.FileName);
                        }

                        string filePath = saveFileDialog1.FileName;
                        // Unlike the write handlers, which store SafeFileName (the name only),
                        // dump handlers put the full path in fileName.
                        fileName = saveFileDialog1.FileName;
                        this.filePath = filePath;


                        isN64EEPROM = true;
                        dumpSaveBackground.RunWorkerAsync();
                    }
                    else
                    {
                        // Cancelling the dialog creates no file, clears busy and closes the port.
                        SetText("No save file created.");
                        busy = false;
                        myport.Close();
                    }
                }
                else
                {
                    SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
                }
            }
        }

        /// <summary>
        /// Dumps N64 SRAM to a .sra file, or another name the user picks, through
        /// dumpSaveBackground with isN64SRAM set.
        /// </summary>
        private void dumpSRAM_N64_Click(object sender, EventArgs e)
        {
            if (busy)
            {
                MessageBox.Show("Programmer is running!");

            }
            else
            {
                bool failure = false;
                try
                {
                    var port = AutodetectRetroBlaster();
                    Init(port);

                    if (!myport.IsOpen)
                    {
                        myport.DtrEnable = true;
                        myport.RtsEnable = true;
                        myport.Open();
                    }
                }
                catch (Exception)
                {
                    failure = true;
                }

                if (!failure)
                {
                    SetText("");
                    busy = true;
                    SaveFileDialog saveFileDialog1 = new SaveFileDialog();
                    saveFileDialog1.InitialDirectory = "C:/";
                    saveFileDialog1.Filter = "All files (*.*)|*.*|N64 SRAM files |*.sra;*.srm";
                    saveFileDialog1.FilterIndex = 2;
                    // With no extension typed, ".sra" is added even though the filter also shows
                    // .srm.
                    saveFileDialog1.DefaultExt = ".sra";
                    saveFileDialog1.RestoreDirectory = true;
                    if (saveFileDialog1.ShowDialog() == DialogResult.OK)
                    {
                        if (File.Exists(saveFileDialog1.FileName))
                        {
                            File.Delete(saveFileDialog1.FileName);
                        }

                        string filePath = saveFileDialog1.FileName;
                        fileName = saveFileDialog1.FileName;
                        this.filePath = filePath;


                        // The same isN64SRAM flag is used by the SRAM writer. Which background
                        // worker is started decides whether the save is read or written.
                        isN64SRAM = true;
                        dumpSaveBackground.RunWorkerAsync();

                    }
                    else
                    {
                        SetText("No save file created.");
                        busy = false;
                        myport.Close();
                    }
                }
                else
                {
                    SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
                }
            }
        }

        /// <summary>
        /// Dumps an N64 ROM to a file. The byte order of the output is chosen from the file name: a
        /// name containing ".n64" sets little_endian, and anything else leaves it false.
        /// </summary>
        private void dumpROM_N64_Click(object sender, EventArgs e)
        {
            if (busy)
            {
                MessageBox.Show("Programmer is running!");

            }
            else
            {
                bool failure = false;
                try
                {
                    var port = AutodetectRetroBlaster();
                    Init(port);

                    if (!myport.IsOpen)
                    {
                        myport.DtrEnable = true;
                        myport.RtsEnable = true;
                        myport.Open();
                    }
                }
                catch (Exception)
                {
                    failure = true;
                }

                if (!failure)
                {
                    SetText("");
                    busy = true;
                    SaveFileDialog saveFileDialog1 = new SaveFileDialog();
                    saveFileDialog1.InitialDirectory = "C:/";
                    // The filter has only two pairs, so FilterIndex 2 selects the .z64 pair, and
                    // .z64 is also the default extension.
                    saveFileDialog1.Filter = ".N64 ROM (little endian format) | *.n64 | .Z64 ROM (big endian format) |*.z64";
                    saveFileDialog1.FilterIndex = 2;
                    saveFileDialog1.DefaultExt = ".z64";
                    saveFileDialog1.RestoreDirectory = true;
                    if (saveFileDialog1.ShowDialog() == DialogResult.OK)
                    {
                        if (File.Exists(saveFileDialog1.FileName))
                        {
                            File.Delete(saveFileDialog1.FileName);
                        }

                        string filePath = saveFileDialog1.FileName;
                        this.fileName = saveFileDialog1.FileName;
                        this.filePath = filePath;

                        // Contains is a case-sensitive ordinal search over the whole path.
                        // "game.n64" sets little_endian, while "game.N64" or "game.z64" leave it
                        // false.
                        if (fileName.Contains(".n64"))
                            little_endian = true;
                        else
                            little_endian = false;

                        // isN64ROM tells dumpRomBackground to read an N64 cartridge. The flag is
                        // set here and not cleared.
                        isN64ROM = true;
                        dumpRomBackground.RunWorkerAsync();
                    }
                    else
                    {
                        SetText("No save file created.");
                        busy = false;
                        myport.Close();
                    }
                }
                else
                {
                    SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
                }
            }
        }

        /// <summary>
        /// Dumps N64 FlashRAM to a .fla file through dumpSaveBackground with isN64FlashRAM set.
        /// </summary>
        private void dumpFlashRAM_N64_Click(object sender, EventArgs e)
        {
            if (busy)
            {
                MessageBox.Show("Programmer is running!");

            }
            else
            {
                bool failure = false;
                try
                {
                    var port = AutodetectRetroBlaster();
                    Init(port);

                    if (!myport.IsOpen)
                    {
                        myport.DtrEnable = true;
                        myport.RtsEnable = true;
                        myport.Open();
                    }
                }
                catch (Exception)
                {
                    failure = true;
                }

                if (!failure)
                {
                    SetText("");
                    busy = true;
                    SaveFileDialog saveFileDialog1 = new SaveFileDialog();
                    saveFileDialog1.InitialDirectory = "C:/";
                    saveFileDialog1.Filter = "All files (*.*)|*.*|N64 FlashRAM files |*.fla";
                    saveFileDialog1.FilterIndex = 2;
                    saveFileDialog1.DefaultExt = ".fla";
                    saveFileDialog1.RestoreDirectory = true;
                    if (saveFileDialog1.ShowDialog() == DialogResult.OK)
                    {
                        if (File.Exists(saveFileDialog1.FileName))
                        {
                            File.Delete(saveFileDialog1.FileName);
                        }

                        string filePath = saveFileDialog1.FileName;
                        this.fileName = saveFileDialog1.FileName;
                        this.filePath = filePath;

                        isN64FlashRAM = true;
                        dumpSaveBackground.RunWorkerAsync();
                    }
                    else
                    {
                        // Cancelling here shows "Error opening file." rather than "No save file
                        // created.", and then clears busy and closes the port like the other
                        // handlers.
                        SetText("Error opening file.");
                        busy = false;
                        myport.Close();
                        return;
                    }
                }
                else
                {
                    SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
                }
            }
        }

        /// <summary>
        /// Writes a Mega Drive ROM file to the cartridge. The bytes are loaded into segagame,
        /// isSegaMD is set, and writeRomBackground is started.
        /// </summary>
        private void writeMD_Click(object sender, EventArgs e)
        {
            if (busy)
            {
                MessageBox.Show("Programmer is running!");

            }
            else
            {
                bool failure = false;
                try
                {
                    var port = AutodetectRetroBlaster();
                    Init(port);

                    if (!myport.IsOpen)
                    {
                        myport.DtrEnable = true;
                        myport.RtsEnable = true;
                        myport.Open();
                    }
                }
                catch (Exception)
                {
                    failure = true;
                }

                if (!failure)
                {
                    SetText("");
                    busy = true;
                    OpenFileDialog openFileDialog1 = new OpenFileDialog();
                    openFileDialog1.InitialDirectory = "C:/";
                    // The second filter pair lists .bin, .smd, .md and a 32x pattern, and
                    // FilterIndex 2 shows it by default.
                    openFileDialog1.Filter = "All files (*.*)|*.*|Sega ROM files |*.bin;*.smd;*.md;*32x";
                    openFileDialog1.FilterIndex = 2;
                    openFileDialog1.RestoreDirectory = true;
                    if (openFileDialog1.ShowDialog() == DialogResult.OK)
                    {
                        string filePath = openFileDialog1.FileName;
                        fileName = openFileDialog1.SafeFileName;

                        // segagame is also used by the Mega Drive save writer below, so each write
                        // replaces its contents.
                        segagame = File.ReadAllBytes(filePath);

                        isSegaMD = true;
                        writeRomBackground.RunWorkerAsync();
                    }
                    else
                    {
                        SetText("Error opening file.");
                        busy = false;
                        myport.Close();
                        return;
                    }
                }
                else
                {
                    SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
                }
            }
        }

        /// <summary>
        /// Dumps a Mega Drive ROM to a chosen file through dumpRomBackground with isSegaMD set.
        /// </summary>
        private void dumpMD_Click(object sender, EventArgs e)
        {
            if (busy)
            {
                MessageBox.Show("Programmer is running!");

            }
            else
            {
                bool failure = false;
                try
                {
                    var port = AutodetectRetroBlaster();
                    Init(port);

                    if (!myport.IsOpen)
                    {
                        myport.DtrEnable = true;
                        myport.RtsEnable = true;
                        myport.Open();
                    }
                }
                catch (Exception)
                {
                    failure = true;
                }

                if (!failure)
                {
                    SetText("");
                    busy = true;
                    SaveFileDialog saveFileDialog1 = new SaveFileDialog();
                    saveFileDialog1.InitialDirectory = "C:/";
                    // Here FilterIndex 1 selects the first pair, the .md filter, and .md is also
                    // the extension added when none is typed.
                    saveFileDialog1.Filter = "Sega Genesis/MD ROM |*.md | Sega 32X ROM |*.32x | Binary file |*.bin";
                    saveFileDialog1.FilterIndex = 1;
                    saveFileDialog1.DefaultExt = ".md";
                    saveFileDialog1.RestoreDirectory = true;
                    if (saveFileDialog1.ShowDialog() == DialogResult.OK)
                    {
                        if (File.Exists(saveFileDialog1.FileName))
                        {
                            File.Delete(saveFileDialog1.FileName);
                        }

                        string filePath = saveFileDialog1.FileName;
                        this.fileName = saveFileDialog1.FileName;
                        this.filePath = filePath;


                        // isSegaMD is the same flag the save handlers set. The worker that is
                        // started tells ROM work from save work.
                        isSegaMD = true;
                        dumpRomBackground.RunWorkerAsync();
                    }
                    else
                    {
                        SetText("No save file created.");
                        busy = false;
                        myport.Close();
                    }
                }
                else
                {
                    SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
                }
            }
        }

        /// <summary>
        /// Dumps the Mega Drive cartridge's save to a .srm file through dumpSaveBackground with
        /// isSegaMD set.
        /// </summary>
        private void dumpSaveMD_Click(object sender, EventArgs e)
        {
            if (busy)
            {
                MessageBox.Show("Programmer is running!");

            }
            else
            {
                bool failure = false;
                try
                {
                    var port = AutodetectRetroBlaster();
                    Init(port);

                    if (!myport.IsOpen)
                    {
                        myport.DtrEnable = true;
                        myport.RtsEnable = true;
                        myport.Open();
                    }
                }
                catch (Exception)
                {
                    failure = true;
                }

                if (!failure)
                {
                    SetText("");
                    busy = true;
                    SaveFileDialog saveFileDialog1 = new SaveFileDialog();
                    saveFileDialog1.InitialDirectory = "C:/";
                    saveFileDialog1.Filter = "All files (*.*)|*.*|Sega Genesis Save files |*.srm";
                    saveFileDialog1.FilterIndex = 2;
                    saveFileDialog1.DefaultExt = ".srm";
                    saveFileDialog1.RestoreDirectory = true;
                    if (saveFileDialog1.ShowDialog() == DialogResult.OK)
                    {
                        if (File.Exists(saveFileDialog1.FileName))
                        {
                            // As in the other dump handlers, an existing file at that path is
                            // deleted before the job starts.
                            File.Delete(saveFileDialog1.FileName);
                        }

                        string filePath = saveFileDialog1.FileName;
                        fileName = saveFileDialog1.FileName;
                        this.filePath = filePath;

                        isSegaMD = true;
                        dumpSaveBackground.RunWorkerAsync();

                    }
                    else
                    {
                        SetText("No save file created.");
                        busy = false;
                        myport.Close();
                    }
                }
                else
                {
                    SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
                }
            }
        }

        /// <summary>
        /// Writes a .srm save file to a Mega Drive cartridge. The bytes are loaded into segagame,
        /// and writeSaveBackground is started with isSegaMD set.
        /// </summary>
        private void writeSaveMD_Click(object sender, EventArgs e)
        {
            if (busy)
            {
                MessageBox.Show("Programmer is running!");

            }
            else
            {
                bool failure = false;
                try
                {
                    var port = AutodetectRetroBlaster();
                    Init(port);

                    if (!myport.IsOpen)
                    {
                        myport.DtrEnable = true;
                        myport.RtsEnable = true;
                        myport.Open();
                    }
                }
                catch (Exception)
                {
                    failure = true;
                }

                if (!failure)
                {
                    SetText("");
                    busy = true;
                    OpenFileDialog openFileDialog1 = new OpenFileDialog();
                    openFileDialog1.InitialDirectory = "C:/";
                    openFileDialog1.Filter = "All files (*.*)|*.*|Sega SRAM files |*.srm";
                    openFileDialog1.FilterIndex = 2;
                    openFileDialog1.RestoreDirectory = true;
                    if (openFileDialog1.ShowDialog() == DialogResult.OK)
                    {
                        string filePath = openFileDialog1.FileName;
                        fileName = openFileDialog1.SafeFileName;

                        // The whole save file replaces segagame. Its size is not checked against
                        // the cartridge here.
                        segagame = File.ReadAllBytes(filePath);

                        isSegaMD = true;
                        writeSaveBackground.RunWorkerAsync();
                    }
                    else
                    {
                        SetText("Error opening file.");
                        busy = false;
                        myport.Close();
                        return;
                    }
                }
                else
                {
                    SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
                }
            }
        }

        /// <summary>
        /// Dumps a SNES ROM to a .sfc file through dumpRomBackground with isSNES set.
        /// </summary>
        private void dumpROM_SNES_Click(object sender, EventArgs e)
        {
            if (busy)
            {
                MessageBox.Show("Programmer is running!");

            }
            else
            {
                bool failure = false;
                try
                {
                    var port = AutodetectRetroBlaster();
                    Init(port);

                    if (!myport.IsOpen)
                    {
                        myport.DtrEnable = true;
                        myport.RtsEnable = true;
                        myport.Open();
                    }
                }
                catch (Exception)
                {
                    failure = true;
                }

                if (!failure)
                {
                    SetText("");
                    busy = true;
                    SaveFileDialog saveFileDialog1 = new SaveFileDialog();
                    saveFileDialog1.InitialDirectory = "C:/";
                    saveFileDialog1.Filter = "All files (*.*)|*.*|SNES ROM files |*.sfc";
                    saveFileDialog1.FilterIndex = 2;
                    saveFileDialog1.DefaultExt = ".sfc";
                    saveFileDialog1.RestoreDirectory = true;
                    if (saveFileDialog1.ShowDialog() == DialogResult.OK)
                    {
                        if (File.Exists(saveFileDialog1.FileName))
                        {
                            File.Delete(saveFileDialog1.FileName);
                        }

                        string filePath = saveFileDialog1.FileName;
                        // fileName gets the full chosen path, the same as filePath, as in every
                        // dump handler.
                        fileName = saveFileDialog1.FileName;
                        this.filePath = filePath;


                        isSNES = true;
                        dumpRomBackground.RunWorkerAsync();
                    }
                    else
                    {
                        SetText("No save file created.");
                        busy = false;
                        myport.Close();
                    }
                }
                else
                {
                    SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
                }
            }
        }

        /// <summary>
        /// Writes a SNES ROM file. A file whose length is not a multiple of 0x400 is taken to carry
        /// a 0x200-byte header, which is removed before the data goes into snesgame. That header's
        /// first byte can also mark a multicart.
        /// </summary>
        private void writeROM_SNES_Click(object sender, EventArgs e)
        {
            if (busy)
            {
                MessageBox.Show("Programmer is running!");

            }
            else
            {
                bool failure = false;
                try
                {
                    var port = AutodetectRetroBlaster();
                    Init(port);

                    if (!myport.IsOpen)
                    {
                        myport.DtrEnable = true;
                        myport.RtsEnable = true;
                        myport.Open();
                    }
                }
                catch (Exception)
                {
                    failure = true;
                }

                if (!failure)
                {
                    SetText("");
                    busy = true;
                    OpenFileDialog openFileDialog1 = new OpenFileDialog();
                    openFileDialog1.InitialDirectory = "C:/";
                    openFileDialog1.Filter = "All files (*.*)|*.*|SNES ROM files |*.smc;*.sfc";
                    openFileDialog1.FilterIndex = 2;
                    openFileDialog1.RestoreDirectory = true;
                    if (openFileDialog1.ShowDialog() == DialogResult.OK)
                    {
                        string filePath = openFileDialog1.FileName;
                        fileName = openFileDialog1.SafeFileName;

                        // snesgame_headered keeps the file exactly as read, and snesgame receives
                        // the data that is written.
                        snesgame_headered = File.ReadAllBytes(filePath);
                        // A length that is a multiple of 0x400 (1024 bytes) is used as is. For
                        // example, 1,048,576 bytes pass unchanged, while 1,049,088 bytes leave a
                        // remainder of 512 and take the header branch.
                        if (snesgame_headered.Length % 0x400 == 0)
                        {
                            // In the headerless case both fields refer to the same array, not to
                            // two copies.
                            snesgame = snesgame_headered;
                        }
                        else
                        {
                            // The data array is 0x200 bytes shorter than the file, so 1,049,088
                            // bytes give 1,048,576 bytes of data.
                            snesgame = new byte[snesgame_headered.Length - 0x200];

                            // A first header byte of 0xAA marks a multicart. Header bytes 1 and 2
                            // are then saved as its config byte and its odd-number-of-games value.
                            if (snesgame_headered[0] == 0xAA)
                            {
                                // snesMulticart is only ever set to true here. A later headerless
                                // file does not clear it in this handler.
                                snesMulticart = true;
                                snesMulticartConfigByte = snesgame_headered[1];
                                snesMulticartOddNumberGames = snesgame_headered[2];

                            }

                            // The copy starts at offset 0x200 in the file, so the 512 header bytes
                            // are left out and the data starts at index 0.
                            System.Buffer.BlockCopy(snesgame_headered, 0x200, snesgame, 0, (snesgame_headered.Length - 0x200));
                        }
                        // isSNES selects the SNES path in writeRomBackground. The SNES save
                        // handler sets the same flag.
                        isSNES = true;
                        writeRomBackground.RunWorkerAsync();
                    }
                    else
                    {
                        SetText("Error opening file.");
                        busy = false;
                        myport.Close();
                        return;
                    }
                }
                else
                {
                    SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
                }
            }
        }

        /// <summary>
        /// Writes a .srm save file to a SNES cartridge through writeSaveBackground. No header is
        /// removed here: the whole file goes into snesgame.
        /// </summary>
        private void writeSRAM_SNES_Click(object sender, EventArgs e)
        {
            if (busy)
            {
                MessageBox.Show("Programmer is running!");

            }
            else
            {
                bool failure = false;
                try
                {
                    var port = AutodetectRetroBlaster();
                    Init(port);

                    if (!myport.IsOpen)
                    {
                        myport.DtrEnable = true;
                        myport.RtsEnable = true;
                        myport.Open();
                    }
                }
                catch (Exception)
                {
                    failure = true;
                }

                if (!failure)
                {
                    SetText("");
                    busy = true;
                    OpenFileDialog openFileDialog1 = new OpenFileDialog();
                    openFileDialog1.InitialDirectory = "C:/";
                    openFileDialog1.Filter = "All files (*.*)|*.*|SNES sram files |*.srm";
                    openFileDialog1.FilterIndex = 2;
                    openFileDialog1.RestoreDirectory = true;
                    if (openFileDialog1.ShowDialog() == DialogResult.OK)
                    {
                        string filePath = openFileDialog1.FileName;
                        fileName = openFileDialog1.SafeFileName;

                        // This replaces snesgame, the same field the ROM writer fills, with the
                        // raw save bytes.
                        snesgame = File.ReadAllBytes(filePath);
                        isSNES = true;
                        writeSaveBackground.RunWorkerAsync();
                    }
                    else
                    {
                        SetText("Error opening file.");
                        busy = false;
                        myport.Close();
                        return;
                    }
                }
                else
                {
                    SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
                }
            }
        }
    }
}
