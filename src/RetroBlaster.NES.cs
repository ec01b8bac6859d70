/*
 * Runs the three NES actions of the RetroBlaster form: writing a ROM file to a cartridge, dumping
 * a cartridge's ROM to a file, and dumping its save RAM. Each handler refuses to run while busy is
 * set, connects and opens the serial port, asks for a file, turns the nesType drop-down choice
 * into a mapperSelected code, sets isNES and starts a BackgroundWorker. In Auto Detect mode the
 * two dump handlers send a fixed command sequence, read back 4096 bytes, hash them and look the
 * hash up first in a built-in text table and then in an optional external file, taking the mapper
 * and sizes from the matching record. Each rejection after busy is set clears busy again and
 * closes the port. The fields set here (mapperSelected, MAPPER, PRGSIZE, CHRSIZE, HASRAM, MIRROR,
 * gameFound, fileName, filePath, nesgame) are left for the workers and other class code.
 */
namespace RetroBlaster2._0._1
{
    using Microsoft.VisualBasic.CompilerServices;
    using System;
    using System.Drawing;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Windows.Forms;

    public partial class RetroBlaster : Form
    {
        /// <summary>
        /// Starts a cartridge write. After connecting, it reads the chosen ROM file into nesgame,
        /// maps the drop-down choice to a mapperSelected code and starts writeRomBackground. Auto
        /// Detect and Custom are refused, but only after the file has already been read.
        /// </summary>
        private void writeROM_NES_Click(object sender, EventArgs e)
        {
            // busy is set only after a successful connection, and it stays set once a worker has
            // started. A second click during a transfer therefore only shows this message and
            // touches neither the port nor the fields.
            if (busy == true)
            {
                MessageBox.Show("Programmer is running!");
                return;
            }

            bool error = false;
            // Any exception from detection, Init or opening the port is swallowed, and error then
            // selects the connection-failure message at the end. DTR and RTS are raised only when
            // the port is not already open, so an already-open port is reused as it is.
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
            catch
            {
                error = true;
            }
            if (!error)
            {
                // Clears the output box before any messages from this run are written.
                SetText("");
                busy = true;

                // FilterIndex is 1-based, so 2 preselects the second filter pair, the .nes filter,
                // rather than All files.
                OpenFileDialog openFileDialog1 = new OpenFileDialog
                {
                    InitialDirectory = @"C:/Users/user/",
                    Filter = "All files (*.*)|*.*|NES ROM files |*.nes",
                    FilterIndex = 2,
                    RestoreDirectory = true
                };
                DialogResult r = openFileDialog1.ShowDialog();
                if (r == DialogResult.OK)
                {
                    string sourcefile = openFileDialog1.FileName;
                    // SafeFileName holds only the name without its folder. The dump handlers store
                    // the full path in fileName instead.
                    fileName = openFileDialog1.SafeFileName;
                    // The whole file is loaded before the mapper choice is checked. A rejected
                    // choice below leaves these bytes in nesgame.
                    nesgame = File.ReadAllBytes(sourcefile);

                    // The drop-down item is matched against exact literal strings, so renaming an
                    // item in the designer without changing it here sends that choice to the
                    // unsupported branch.
                    if (nesType.SelectedItem.Equals("Auto Detect"))
                    {
                        MessageBox.Show("Not supported for writing games. Please select a mapper or cartridge configuration from the drop down box and try again.");
                        busy = false;
                        myport.Close();
                        return;
                    }
                    if (nesType.SelectedItem.Equals("Custom"))
                    {
                        MessageBox.Show("Not supported for writing games. Please select a mapper or Blaster cartridge configuration from the drop down box and try again.");
                        busy = false;
                        myport.Close();
                        return;
                    }
                    // The named boards map to their mapper numbers (NROM 0, MMC1 1, UxROM 2, CNROM
                    // 3, MMC3 4, AxROM 7, MMC2 9, MMC4 10, mapper 30). The codes 997 and 998
                    // select the two Blaster boards and go to the worker as they are.
                    if (nesType.SelectedItem.Equals("NROM"))
                    {
                        mapperSelected = 0;
                    }
                    else if (nesType.SelectedItem.Equals("CNROM"))
                    {
                        mapperSelected = 3;
                    }
                    else if (nesType.SelectedItem.Equals("UxROM"))
                    {
                        mapperSelected = 2;
                    }
                    else if (nesType.SelectedItem.Equals("AxROM"))
                    {
                        mapperSelected = 7;
                    }
                    else if (nesType.SelectedItem.Equals("MMC1"))
                    {
                        mapperSelected = 1;
                    }
                    else if (nesType.SelectedItem.Equals("MMC2"))
                    {
                        mapperSelected = 9;
                    }
                    else if (nesType.SelectedItem.Equals("MMC3"))
                    {
                        mapperSelected = 4;
                    }
                    else if (nesType.SelectedItem.Equals("MMC4"))
                    {
                        mapperSelected = 10;
                    }
                    else if (nesType.SelectedItem.Equals("NES MAKER (mapper 30)"))
                    {
                        mapperSelected = 30;
                    }
                    else if (nesType.SelectedItem.Equals("NES Discrete Blaster Pro"))
                    {
                        mapperSelected = 997;
                    }
                    else if (nesType.SelectedItem.Equals("NES MMC Blaster Lite"))
                    {
                        mapperSelected = 998;
                    }
                    else
                    {
                        // error stays true here, so the !error test below skips the worker. This
                        // branch clears busy and closes the port itself rather than returning.
                        SetText("This mapper is not yet supported.");
                        error = true;
                        busy = false;
                        myport.Close();
                    }

                    if (!error)
                    {
                        // isNES is set right before the worker starts, and only on the path that
                        // starts it.
                        isNES = true;
                        writeRomBackground.RunWorkerAsync();
                    }
                }
                else
                {
                    // A cancelled dialog also lands here. busy and the port are reset because both
                    // were taken before the dialog opened.
                    SetText("Error opening file.");
                    busy = false;
                    myport.Close();
                    return;
                }
            }
            else
            {
                // On a connection failure busy was never set and the port is not closed, so the
                // user can simply click again.
                SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
            }
        }

        /// <summary>
        /// Starts a ROM dump. With Auto Detect it identifies the cartridge from a 4096-byte sample
        /// and a checksum table and sets the sizes and mapper from the table. Otherwise it maps the
        /// drop-down choice to mapperSelected. On success it starts dumpRomBackground.
        /// </summary>
        private void dumpROM_NES_Click(object sender, EventArgs e)
        {
            if (busy == true)
            {
                MessageBox.Show("Programmer is running!");
                return;
            }

            bool error = false;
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
            catch
            {
                error = true;
            }
            if (!error)
            {
                SetText("");
                busy = true;

                SaveFileDialog saveFileDialog1 = new SaveFileDialog
                {
                    InitialDirectory = @"C:/",
                    Filter = "All files (*.*)|*.*|NES ROM files |*.nes",
                    FilterIndex = 2,
                    RestoreDirectory = true
                };
                // The sample below is fetched in chunks of this size. 4096 / 2048 = 2 requests
                // when isMini is set, and 4096 / 512 = 8 requests otherwise.
                int chunkSize = 0;
                if (isMini)
                {
                    chunkSize = 2048;
                }
                else
                {
                    chunkSize = 512;
                }
                // Reset before any lookup, so gameFound is true only after a table match in this
                // run.
                gameFound = false;
                
                DialogResult r = saveFileDialog1.ShowDialog();
                if (r == DialogResult.OK)
                {
                    // The existing file is removed as soon as the dialog is confirmed, before the
                    // cartridge is read or the mapper checked. A later rejection still leaves it
                    // deleted.
                    if (File.Exists(saveFileDialog1.FileName))
                    {
                        File.Delete(saveFileDialog1.FileName);
                    }

                    string sourcefile = saveFileDialog1.FileName;
                    // fileName and filePath both get the full path here.
                    fileName = saveFileDialog1.FileName;
                    filePath = sourcefile;

                    // The whole Auto Detect block ends in the return further down, so the manual
                    // mapper selection after it never runs in this mode.
                    if (nesType.SelectedItem.Equals("Auto Detect"))
                    {
                        // Each command is the first byte of its array. The one-second sleep runs
                        // on the UI thread, so the form does not respond during it. setup_MMC1 and
                        // setup_MMC3 follow without delay.
                        myport.Write(setupNES, 0, 1);
                        Thread.Sleep(1000);
                        myport.Write(setup_MMC1, 0, 1);
                        myport.Write(setup_MMC3, 0, 1);

                        // Each writeBankNES byte is followed by two decimal numbers, each ending
                        // in 'n'. Here they are 20*1024+0x200 = 20480+512 = 20992 and 3. In the
                        // next group they are 21012 and 128.
                        myport.Write(writeBankNES, 0, 1);
                        myport.Write((20*1024+0x200)+"n");
                        myport.Write("3n");

                        myport.Write(setupNES, 0, 1);
                        myport.Write(writeBankNES, 0, 1);
                        myport.Write((20*1024+0x214) + "n");
                        myport.Write(128 + "n");

                        //Dump First PRG Bank
                        myport.Write(setupNES, 0, 1);
                        // The same pattern sends 49152 (0xC000) and then 32768 (0x8000), each
                        // followed by 0.
                        myport.Write(writeBankNES, 0, 1);
                        myport.Write("49152n");
                        myport.Write("0n");

                        //Dump Last PRG Bank
                        myport.Write(setupNES, 0, 1);
                        myport.Write(writeBankNES, 0, 1);
                        myport.Write("32768n");
                        myport.Write("0n");
                        
                        //Allow read
                        myport.Write(setupNES, 0, 1);
                        //Begin Dump CHR Bank

                        int k = 0;
                        // The sample is a fixed 4096 bytes. Its checksum is the only key used to
                        // find the cartridge in the tables.
                        byte[] sample = new byte[4096];
                        for (k = 0; k < 4096; k = k + chunkSize)
                        {
                            // Each request sends the dumpCamerica byte and then the offset k as
                            // decimal text ending in 'n'. With chunkSize 512 the offsets are 0,
                            // 512, ..., 3584.
                            myport.Write(dumpCamerica, 0, 1);
                            myport.Write(k+"n");

                            int size = chunkSize;

                            // Polls every millisecond until a full chunk is buffered. It then
                            // reads that chunk into sample at offset k, so chunk i fills bytes
                            // i*chunkSize onward.
                            do
                            {
                                Thread.Sleep(1);
                            }
                            while (myport.BytesToRead < chunkSize);
                            myport.Read(sample, k, size);
                            
                            // In isMini mode SerialWriteByte(1) follows every chunk, the last one
                            // included.
                            if (isMini)
                            {
                                SerialWriteByte(1);
                            }
                        }

                        string checksum = "";

                        //calculate checksum
                        using (checksum32 csum = new checksum32())
                        {
                            // The whole sample is hashed, and each hash byte is appended as two
                            // uppercase hex digits. The table parsing below skips exactly eight
                            // characters after the key.
                            byte[] hashBytes = csum.ComputeHash(sample);
                            foreach (byte b in hashBytes)
                            {
                                checksum += b.ToString("X2").ToUpper(); ;
                            }
                        }

                        //get database
                        string db = RetroBlaster2._0._1.Properties.Resources.nescrc32;
                        string externalDb = "";
                        // The external table is optional. When the file is missing, externalDb stays
                        // empty and only the built-in table can match.
                        if (File.Exists(nesExternalDBPath))
                        {
                            externalDb = File.ReadAllText(nesExternalDBPath);
                        }
                        // The built-in table takes precedence, and the external text is searched
                        // only when the built-in one lacks the key. A sample whose checksum is
                        // F154670A matches neither table and ends in the unknown-cartridge
                        // message.
                        if (db.Contains(checksum) && (checksum != "F154670A"))
                        {
                            // The record text starts right after the eight-character key and is
                            // cut to at most 191 characters. Example: a key at index 1000 in a
                            // long table gives fromcheck 1008, tocheck 1200 and a length of
                            // 1200-1008-1 = 191. Near the end of the table, tocheck is clamped to
                            // Length+1, so the record runs to the end of the text.
                            int fromcheck = db.IndexOf(checksum) + 8;
                            int tocheck = Math.Min(db.IndexOf(checksum) + 200, db.Length + 1);
                            string data = db.Substring(fromcheck, tocheck - fromcheck - 1);
                            // Each length assumes '<' at index 0 and every field directly after
                            // its delimiter. Take "<4>128!128~1@0#=Name;": it gives map "4" (1
                            // char at 1), PRG "128" (6-1-2 = 3 at 3), CHR "128" (10-1-3-3 = 3 at
                            // 7), RAM "1", mirror "0". The name starts after '=' with length
                            // indexOf(";")-16, which is correct only when '=' directly follows
                            // '#'.
                            string igMap = data.Substring(data.IndexOf("<") + 1, data.IndexOf(">") - 1);
                            string igPRG = data.Substring(data.IndexOf(">") + 1, data.IndexOf("!") - igMap.Length - 2);
                            string igCHR = data.Substring(data.IndexOf("!") + 1, data.IndexOf("~") - igMap.Length - igPRG.Length - 3);
                            string igRAM = data.Substring(data.IndexOf("~") + 1, data.IndexOf("@") - igMap.Length - igPRG.Length - igCHR.Length - 4);
                            string igMir = data.Substring(data.IndexOf("@") + 1, data.IndexOf("#") - igMap.Length - igPRG.Length - igCHR.Length - igRAM.Length - 5);
                            string igName = data.Substring(data.IndexOf("=") + 1, data.IndexOf(";") - igMap.Length - igPRG.Length - igCHR.Length - igRAM.Length - igMir.Length - 7);

                            // These fields are set before the support check, so they keep the
                            // table values even when the game is rejected below.
                            gameFound = true;
                            PRGSIZE = Convert.ToInt32(igPRG);
                            CHRSIZE = Convert.ToInt32(igCHR);
                            HASRAM = Convert.ToInt32(igRAM);
                            MIRROR = Convert.ToInt32(igMir);
                            MAPPER = Convert.ToInt32(igMap);

                            int dbMapper = Convert.ToInt32(igMap);
                            // The first branch that matches wins. A mapper-4 StarTropics title
                            // becomes 6 before the name list is tried. A title in the name list
                            // becomes 206 whatever its table mapper, as long as it is not 232 or
                            // 71 and not a mapper-4 StarTropics title.
                            if ((dbMapper == 232) || (dbMapper == 71))
                            {
                                //Camerica
                                mapperSelected = 71;
                            }
                            else if ((dbMapper == 4) && (igName.Contains("StarTropics")))
                            {
                                //mmc6
                                mapperSelected = 6;
                            }
                            else if ((igName == "Karnov") || (igName == "Gauntlet") || (igName == "Indiana Jones and the Temple of Doom") || (igName.Contains("R.B.I")) || (igName == "Fantasy Zone") || (igName == "Pac-Mania"))
                            {
                                //mapper 206 (digital devil story)
                                if (igName == "Gauntlet")
                                {
                                    // Only Gauntlet gets this override of the table's mirroring
                                    // value, and only in the 206 branch.
                                    MIRROR = 8;
                                }
                                mapperSelected = 206;
                            }
                            else if ((dbMapper == 21) || (dbMapper == 22) || (dbMapper == 23) || (dbMapper == 25))
                            {
                                // Mappers 21, 22, 23 and 25 go to 25 or 22 by the titles listed,
                                // any other title by its mapper (see the last branch).
                                if ((igName == "Wai Wai World 2 - SOS!! Paseri Jou") || (igName == "Bio Miracle Bokutte Upa") || (igName == "Gradius II") || (igName == "Ganbare Goemon Gaiden 2 - Tenka no Zaihou") || (igName == "Teenage Mutant Ninja Turtles") || (igName == "Akumajou Special - Boku Dracula-kun") || (igName == "Tiny Toon Adventures"))
                                {
                                    //VRC4
                                    mapperSelected = 25;
                                }
                                else if ((igName == "Ganbare Pennant Race!") || (igName == "TwinBee 3 - Poko Poko Daimaou") || (igName == "Wai Wai World") || (igName == "Ganbare Goemon Gaiden - Kieta Ougon Kiseru"))
                                {
                                    //VRC2
                                    mapperSelected = 22;
                                }
                                else
                                {
                                    // Mapper 22 is VRC2. The VRC4 dump's default CHR register
                                    // ($B001) fits mapper 23's wiring, the VRC2 dump's ($B00A)
                                    // that of mappers 21 and 25.
                                    mapperSelected = (dbMapper == 23) ? 25 : 22;
                                }
                            }
                            else
                            {
                                // Mappers not redirected above are passed on unchanged as
                                // mapperSelected.
                                mapperSelected = dbMapper;
                            }

                            // Support is checked against the database mapper number dbMapper, not
                            // against the redirected mapperSelected.
                            if (supportMappers.Contains(dbMapper))
                            {
                                isNES = true;
                                // On this path busy stays true and the port stays open for the
                                // worker. This handler does not reset either of them here.
                                dumpRomBackground.RunWorkerAsync();
                            }
                            else
                            {
                                // The mirroring code is shown as V only when it is 1. Any other
                                // value, 0 for example, is shown as H.
                                int mirrorCode = Convert.ToInt32(igMir);

                                //display error
                                SetText("Possible Mapper: " + igMap);
                                AppendText(Environment.NewLine);
                                AppendText("Possible PRG Size: " + igPRG);
                                AppendText(Environment.NewLine);
                                AppendText("Possible CHR Size: " + igCHR);
                                AppendText(Environment.NewLine);
                                AppendText("Possible WRAM usage : " + igRAM);
                                AppendText(Environment.NewLine);
                                AppendText("Possible Mirroring : " + (mirrorCode == 1 ? "V" : "H"));
                                AppendText(Environment.NewLine);
                                AppendText("Possible Name: " + igName);
                                AppendText(Environment.NewLine);
                                AppendText("Error, game not supported.");
                                // No error flag is needed because the return ends the handler. The
                                // parsed sizes and gameFound stay set from the lookup above.
                                myport.Close();
                                busy = false;
                                return;
                            }
                        }
                        else if (externalDb.Contains(checksum) && (checksum != "F154670A"))
                        {
                            // The external table is parsed with the same record layout and the
                            // same redirects. Its branch differs from the built-in one in two
                            // ways: the redirect of 162 to 163, and a generic unsupported message
                            // that names the mapper number.
                            int fromcheck = externalDb.IndexOf(checksum) + 8;
                            int tocheck = Math.Min(externalDb.IndexOf(checksum) + 200, externalDb.Length + 1);
                            string data = externalDb.Substring(fromcheck, tocheck - fromcheck - 1);
                            string igMap = data.Substring(data.IndexOf("<") + 1, data.IndexOf(">") - 1);
                            string igPRG = data.Substring(data.IndexOf(">") + 1, data.IndexOf("!") - igMap.Length - 2);
                            string igCHR = data.Substring(data.IndexOf("!") + 1, data.IndexOf("~") - igMap.Length - igPRG.Length - 3);
                            string igRAM = data.Substring(data.IndexOf("~") + 1, data.IndexOf("@") - igMap.Length - igPRG.Length - igCHR.Length - 4);
                            string igMir = data.Substring(data.IndexOf("@") + 1, data.IndexOf("#") - igMap.Length - igPRG.Length - igCHR.Length - igRAM.Length - 5);
                            string igName = data.Substring(data.IndexOf("=") + 1, data.IndexOf(";") - igMap.Length - igPRG.Length - igCHR.Length - igRAM.Length - igMir.Length - 7);

                            gameFound = true;
                            PRGSIZE = Convert.ToInt32(igPRG);
                            CHRSIZE = Convert.ToInt32(igCHR);
                            HASRAM = Convert.ToInt32(igRAM);
                            MIRROR = Convert.ToInt32(igMir);
                            MAPPER = Convert.ToInt32(igMap);

                            int dbMapper = Convert.ToInt32(igMap);
                            if ((dbMapper == 232) || (dbMapper == 71))
                            {
                                //Camerica
                                mapperSelected = 71;
                            }
                            else if ((dbMapper == 4) && (igName.Contains("StarTropics")))
                            {
                                //mmc6
                                mapperSelected = 6;
                            }
                            else if ((igName == "Karnov") || (igName == "Gauntlet") || (igName == "Indiana Jones and the Temple of Doom") || (igName.Contains("R.B.I")) || (igName == "Fantasy Zone") || (igName == "Pac-Mania"))
                            {
                                //mapper 206 (digital devil story)
                                if (igName == "Gauntlet")
                                {
                                    MIRROR = 8;
                                }
                                mapperSelected = 206;
                            }
                            else if ((dbMapper == 21) || (dbMapper == 22) || (dbMapper == 23) || (dbMapper == 25))
                            {
                                if ((igName == "Wai Wai World 2 - SOS!! Paseri Jou") || (igName == "Bio Miracle Bokutte Upa") || (igName == "Gradius II") || (igName == "Ganbare Goemon Gaiden 2 - Tenka no Zaihou") || (igName == "Teenage Mutant Ninja Turtles") || (igName == "Akumajou Special - Boku Dracula-kun") || (igName == "Tiny Toon Adventures"))
                                {
                                    //VRC4
                                    mapperSelected = 25;
                                }
                                else if ((igName == "Ganbare Pennant Race!") || (igName == "TwinBee 3 - Poko Poko Daimaou") || (igName == "Wai Wai World") || (igName == "Ganbare Goemon Gaiden - Kieta Ougon Kiseru"))
                                {
                                    //VRC2
                                    mapperSelected = 22;
                                }
                                else
                                {
                                    mapperSelected = (dbMapper == 23) ? 25 : 22;
                                }
                            }
                            else
                            {
                                mapperSelected = dbMapper;
                            }

                            //workaround for iNes number and reality
                            if (dbMapper == 162)
                            {
                                // This runs after the branch chain and overrides what the chain
                                // picked for 162, which reaches the pass-through branch anyway.
                                mapperSelected = 163;
                            }

                            // The test still uses dbMapper, so the 162 entry must itself be in
                            // supportMappers for the redirect to apply.
                            if (supportMappers.Contains(dbMapper))
                            {
                                isNES = true;
                                dumpRomBackground.RunWorkerAsync();
                            }
                            else
                            {
                                // The unsupported external match reports only the mapper number,
                                // not the parsed sizes. error is set, but the return after this
                                // block ends the handler in any case.
                                SetText("Game cartridge unknown. Try manual dumping using the mapper drop-down box, and/or clean your game's connector.");
                                AppendText(Environment.NewLine);
                                AppendText("If manually dumping, refer to RetroBlaster User Guide (link in Help menu).");
                                AppendText(Environment.NewLine);
                                AppendText("The game appears to use mapper " + dbMapper + ".");
                                busy = false;
                                error = true;
                                myport.Close();
                            }
                        }
                        else
                        {
                            // Reached when neither table holds the key, including the excluded
                            // F154670A checksum. gameFound stays false.
                            SetText("Game cartridge unknown. Try manual dumping using the mapper drop-down box, and/or clean your game's connector.");
                            AppendText(Environment.NewLine);
                            AppendText("If manually dumping, refer to RetroBlaster User Guide (link in Help menu).");
                            busy = false;
                            myport.Close();
                        }
                        return;
                    }
                    // The manual list covers more boards than the write handler. Custom becomes
                    // 9999 and the named boards become their mapper numbers. "Mapper 162/163"
                    // sends 163, the same value the external auto-detect redirect uses for 162.
                    if (nesType.SelectedItem.Equals("Custom"))
                    {
                        mapperSelected = 9999;
                    }
                    else if (nesType.SelectedItem.Equals("NROM"))
                    {
                        mapperSelected = 0;
                    }
                    else if (nesType.SelectedItem.Equals("CNROM"))
                    {
                        mapperSelected = 3;
                    }
                    else if (nesType.SelectedItem.Equals("UxROM"))
                    {
                        mapperSelected = 2;
                    }
                    else if (nesType.SelectedItem.Equals("AxROM"))
                    {
                        mapperSelected = 7;
                    }
                    else if (nesType.SelectedItem.Equals("MMC1"))
                    {
                        mapperSelected = 1;
                    }
                    else if (nesType.SelectedItem.Equals("MMC3"))
                    {
                        mapperSelected = 4;
                    }
                    else if (nesType.SelectedItem.Equals("MMC2"))
                    {
                        mapperSelected = 9;
                    }
                    else if (nesType.SelectedItem.Equals("MMC4"))
                    {
                        mapperSelected = 10;
                    }
                    else if (nesType.SelectedItem.Equals("MMC5"))
                    {
                        mapperSelected = 5;
                    }
                    else if (nesType.SelectedItem.Equals("MMC6"))
                    {
                        mapperSelected = 6;
                    }
                    else if (nesType.SelectedItem.Equals("ColorDreams/WisdomTree"))
                    {
                        mapperSelected = 11;
                    }
                    else if (nesType.SelectedItem.Equals("Camerica"))
                    {
                        mapperSelected = 71;
                    }
                    else if (nesType.SelectedItem.Equals("GNROM/MHROM"))
                    {
                        mapperSelected = 66;
                    }
                    else if (nesType.SelectedItem.Equals("Mapper 206 (MMC3 variant)"))
                    {
                        mapperSelected = 206;
                    }
                    else if (nesType.SelectedItem.Equals("BNROM"))
                    {
                        mapperSelected = 34;
                    }
                    else if (nesType.SelectedItem.Equals("NES MAKER (mapper 30)"))
                    {
                        mapperSelected = 30;
                    }
                    else if (nesType.SelectedItem.Equals("Mapper 69 (FME-7/Sunsoft)"))
                    {
                        mapperSelected = 69;
                    }
                    else if (nesType.SelectedItem.Equals("VRC6"))
                    {
                        mapperSelected = 24;
                    }
                    else if (nesType.SelectedItem.Equals("VRC4"))
                    {
                        mapperSelected = 25;
                    }
                    else if (nesType.SelectedItem.Equals("VRC2"))
                    {
                        mapperSelected = 22;
                    }
                    else if (nesType.SelectedItem.Equals("VRC7"))
                    {
                        mapperSelected = 85;
                    }
                    else if (nesType.SelectedItem.Equals("Mapper 19 (Namco 129/163)"))
                    {
                        mapperSelected = 19;
                    }
                    else if (nesType.SelectedItem.Equals("Mapper 162/163 (Nanjing)"))
                    {
                        mapperSelected = 163;
                    }
                    else if (nesType.SelectedItem.Equals("Mapper 470 (retro-bit)"))
                    {
                        mapperSelected = 470;
                    }
                    else if (nesType.SelectedItem.Equals("NES Discrete Blaster Pro"))
                    {
                        // A Blaster board cannot be dumped by its board entry. Setting error keeps
                        // the worker from starting below.
                        SetText("Select the mapper the game on this Blaster uses from the dropdown list, and dump normally.");
                        error = true;
                        busy = false;
                        myport.Close();
                    }
                    else if (nesType.SelectedItem.Equals("NES MMC Blaster Lite"))
                    {
                        SetText("Select the mapper the game on this Blaster uses from the dropdown list, and dump normally.");
                        error = true;
                        busy = false;
                        myport.Close();
                    }

                    // Reached for every manual choice that did not set error above.
                    if (!error)
                    {
                        isNES = true;
                        dumpRomBackground.RunWorkerAsync();
                    }
                }
                else
                {
                    // A cancelled save dialog resets busy and the port, which were taken before
                    // the dialog opened.
                    SetText("No save file created.");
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

        /// <summary>
        /// Starts a save-RAM dump. Only MMC1, MMC3, MMC4 and MMC6, their table mappers 1, 4, 10 and
        /// 6, or Custom reach dumpSaveBackground. Other choices end with a message, the port closed
        /// and busy cleared.
        /// </summary>
        private void dumpSRAM_NES_Click(object sender, EventArgs e)
        {
            if (busy == true)
            {
                MessageBox.Show("Programmer is running!");
                return;
            }

            bool error = false;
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
            catch
            {
                error = true;
            }
            if (!error)
            {
                // Only the manual Custom, MMC1, MMC3, MMC4 and MMC6 branches set this. The Auto
                // Detect path decides on its own and returns.
                bool gameWillSave = false;
                gameFound = false;
                SetText("");
                busy = true;

                SaveFileDialog saveFileDialog1 = new SaveFileDialog
                {
                    InitialDirectory = @"C:/",
                    Filter = "All files (*.*)|*.*|NES Save Game files |*.sav",
                    FilterIndex = 2,
                    RestoreDirectory = true
                };
                
                DialogResult r = saveFileDialog1.ShowDialog();
                if (r == DialogResult.OK)
                {
                    // As in the ROM dump, an existing save file is removed before the mapper
                    // checks, so a refused mapper still leaves it deleted.
                    if (File.Exists(saveFileDialog1.FileName))
                    {
                        File.Delete(saveFileDialog1.FileName);
                    }

                    string sourcefile = saveFileDialog1.FileName;
                    fileName = saveFileDialog1.FileName;
                    filePath = sourcefile;

                    if (nesType.SelectedItem.Equals("Auto Detect"))
                    {
                        // The identification sequence is the same as in the ROM dump: the same
                        // commands, the same one-second sleep and the same 4096-byte sample.
                        myport.Write(setupNES, 0, 1);
                        Thread.Sleep(1000);
                        myport.Write(setup_MMC1, 0, 1);
                        myport.Write(setup_MMC3, 0, 1);

                        myport.Write(writeBankNES, 0, 1);
                        myport.Write((20*1024+0x200)+"n");
                        myport.Write("3n");

                        myport.Write(setupNES, 0, 1);
                        myport.Write(writeBankNES, 0, 1);
                        myport.Write((20*1024+0x214) + "n");
                        myport.Write(128 + "n");

                        //Dump First PRG Bank
                        myport.Write(setupNES, 0, 1);
                        myport.Write(writeBankNES, 0, 1);
                        myport.Write("49152n");
                        myport.Write("0n");

                        //Dump Last PRG Bank
                        myport.Write(setupNES, 0, 1);
                        myport.Write(writeBankNES, 0, 1);
                        myport.Write("32768n");
                        myport.Write("0n");
                        
                        //Allow read
                        myport.Write(setupNES, 0, 1);
                        //Begin Dump CHR Bank
                        int chunkSize = 0;
                        // The chunk size here is chosen only inside Auto Detect, because the
                        // manual path never reads a sample.
                        if (isMini)
                        {
                            chunkSize = 2048;
                        }
                        else
                        {
                            chunkSize = 512;
                        }
                        int k = 0;
                        byte[] sample = new byte[4096];
                        for (k = 0; k < 4096; k = k + chunkSize)
                        {
                            myport.Write(dumpCamerica, 0, 1);
                            myport.Write(k+"n");

                            int size = chunkSize;
                                                        
                            do
                            {
                                Thread.Sleep(1);
                            }
                            while (myport.BytesToRead < chunkSize);
                            myport.Read(sample, k, size);

                            if (isMini)
                            {
                                SerialWriteByte(1);
                            }
                        }

                        string checksum = "";

                        //calculate checksum
                        using (checksum32 csum = new checksum32())
                        {
                            byte[] hashBytes = csum.ComputeHash(sample);
                            foreach (byte b in hashBytes)
                            {
                                checksum += b.ToString("X2").ToUpper(); ;
                            }
                        }

                        //get database
                        string db = RetroBlaster2._0._1.Properties.Resources.nescrc32;
                        string externalDb = "";
                        if (File.Exists(nesExternalDBPath))
                        {
                            externalDb = File.ReadAllText(nesExternalDBPath);
                        }
                        if (db.Contains(checksum) && (checksum != "F154670A"))
                        {
                            int fromcheck = db.IndexOf(checksum) + 8;
                            int tocheck = Math.Min(db.IndexOf(checksum) + 200, db.Length + 1);
                            string data = db.Substring(fromcheck, tocheck - fromcheck - 1);
                            string igMap = data.Substring(data.IndexOf("<") + 1, data.IndexOf(">") - 1);
                            string igPRG = data.Substring(data.IndexOf(">") + 1, data.IndexOf("!") - igMap.Length - 2);
                            string igCHR = data.Substring(data.IndexOf("!") + 1, data.IndexOf("~") - igMap.Length - igPRG.Length - 3);
                            string igRAM = data.Substring(data.IndexOf("~") + 1, data.IndexOf("@") - igMap.Length - igPRG.Length - igCHR.Length - 4);
                            string igMir = data.Substring(data.IndexOf("@") + 1, data.IndexOf("#") - igMap.Length - igPRG.Length - igCHR.Length - igRAM.Length - 5);
                            string igName = data.Substring(data.IndexOf("=") + 1, data.IndexOf(";") - igMap.Length - igPRG.Length - igCHR.Length - igRAM.Length - igMir.Length - 7);

                            // Only gameFound and MAPPER are set here. PRGSIZE, CHRSIZE, HASRAM and
                            // MIRROR keep their earlier values.
                            gameFound = true;
                            MAPPER = Convert.ToInt32(igMap);

                            int dbMapper = Convert.ToInt32(igMap);
                            // Any title whose name contains StarTropics becomes 6, whatever its
                            // table mapper. The changed dbMapper drives the checks below, while
                            // MAPPER keeps the table value.
                            if ((igName.Contains("StarTropics")))
                            {
                                //mmc6
                                dbMapper = 6;
                            }
                            // MMC5 gets its own message before the general check, which would
                            // otherwise reject it with the generic one.
                            if (dbMapper == 5)
                            {
                                //sram mmc5 not supported
                                SetText("MMC5 SRAM dumping not yet supported.");
                                busy = false;
                                myport.Close();
                                return;
                            }
                            // Only 1, 4, 6 and 10 go on. A table mapper of 0, for example, gets
                            // the generic message and ends the handler.
                            if ((dbMapper == 1) || (dbMapper == 4) || (dbMapper == 6) || (dbMapper == 10))
                            {
                                //continue
                            }
                            else
                            {
                                SetText("This mapper doesn't support SRAM saves, or this mapper isn't yet supported.");
                                busy = false;
                                myport.Close();
                                return;
                            }

                            // The checked value, with StarTropics already turned into 6, becomes
                            // mapperSelected for dumpSaveBackground.
                            mapperSelected = dbMapper;
                            isNES = true;
                            dumpSaveBackground.RunWorkerAsync();
                            return;
                        }
                        else if (externalDb.Contains(checksum) && (checksum != "F154670A"))
                        {
                            // The external table is parsed and checked exactly like the built-in
                            // match above, with no 162 redirect on this path.
                            int fromcheck = externalDb.IndexOf(checksum) + 8;
                            int tocheck = Math.Min(externalDb.IndexOf(checksum) + 200, externalDb.Length + 1);
                            string data = externalDb.Substring(fromcheck, tocheck - fromcheck - 1);
                            string igMap = data.Substring(data.IndexOf("<") + 1, data.IndexOf(">") - 1);
                            string igPRG = data.Substring(data.IndexOf(">") + 1, data.IndexOf("!") - igMap.Length - 2);
                            string igCHR = data.Substring(data.IndexOf("!") + 1, data.IndexOf("~") - igMap.Length - igPRG.Length - 3);
                            string igRAM = data.Substring(data.IndexOf("~") + 1, data.IndexOf("@") - igMap.Length - igPRG.Length - igCHR.Length - 4);
                            string igMir = data.Substring(data.IndexOf("@") + 1, data.IndexOf("#") - igMap.Length - igPRG.Length - igCHR.Length - igRAM.Length - 5);
                            string igName = data.Substring(data.IndexOf("=") + 1, data.IndexOf(";") - igMap.Length - igPRG.Length - igCHR.Length - igRAM.Length - igMir.Length - 7);

                            gameFound = true;
                            MAPPER = Convert.ToInt32(igMap);

                            int dbMapper = Convert.ToInt32(igMap);
                            if ((igName.Contains("StarTropics")))
                            {
                                //mmc6
                                dbMapper = 6;
                            }
                            if (dbMapper == 5)
                            {
                                //sram mmc5 not supported
                                SetText("MMC5 SRAM dumping not yet supported.");
                                busy = false;
                                myport.Close();
                                return;
                            }
                            if ((dbMapper == 1) || (dbMapper == 4) || (dbMapper == 6) || (dbMapper == 10))
                            {
                                //continue
                            }
                            else
                            {
                                SetText("This mapper doesn't support SRAM saves, or this mapper isn't yet supported.");
                                busy = false;
                                myport.Close();
                                return;
                            }

                            mapperSelected = dbMapper;
                            isNES = true;
                            dumpSaveBackground.RunWorkerAsync();
                            return;
                        }
                        else
                        {
                            // Reached when neither table holds the key. Nothing is dumped, and the
                            // return below ends the Auto Detect path.
                            SetText("Game cartridge unknown. Try manual dumping using the mapper drop-down box, and/or clean your game's connector.");
                            AppendText(Environment.NewLine);
                            AppendText("If manually dumping, refer to RetroBlaster User Guide (link in Help menu).");
                            busy = false;
                            myport.Close();
                        }
                        return;
                    }
                    // MMC5 is refused before the chain below, which has no MMC5 entry.
                    if(nesType.SelectedItem.Equals("MMC5"))
                    {
                        SetText("MMC5 SRAM dumping not yet supported.");
                        busy = false;
                        myport.Close();
                        return;
                    }
                    // Custom becomes 9999 and is allowed to dump save RAM. The other items either
                    // set mapperSelected with gameWillSave or only write a message.
                    if (nesType.SelectedItem.Equals("Custom"))
                    {
                        mapperSelected = 9999;
                        gameWillSave = true;
                    }
                    else if (nesType.SelectedItem.Equals("NROM")) { 
                        SetText("This mapper doesn't support SRAM saves.");
                    }
                    else if (nesType.SelectedItem.Equals("CNROM")) { 
                        SetText("This mapper doesn't support SRAM saves.");
                    }
                    else if (nesType.SelectedItem.Equals("UxROM")) { 
                        SetText("This mapper doesn't support SRAM saves.");
                    }
                    else if (nesType.SelectedItem.Equals("AxROM")) { 
                        SetText("This mapper doesn't support SRAM saves.");
                    }
                    else if (nesType.SelectedItem.Equals("MMC1"))
                    {
                        mapperSelected = 1;
                        gameWillSave = true;
                    }
                    else if (nesType.SelectedItem.Equals("MMC2")) { 
                        SetText("This mapper doesn't support SRAM saves, except for the VS version, which isn't supported currently.");
                    }
                    else if (nesType.SelectedItem.Equals("MMC3"))
                    {
                        mapperSelected = 4;
                        gameWillSave = true;
                    }
                    else if (nesType.SelectedItem.Equals("MMC4"))
                    {
                        mapperSelected = 10;
                        gameWillSave = true;
                    }
                    else if (nesType.SelectedItem.Equals("MMC6"))
                    {
                        mapperSelected = 6;
                        gameWillSave = true;
                    }
                    else if (nesType.SelectedItem.Equals("ColorDreams/WisdomTree")) { 
                        SetText("This mapper doesn't support SRAM saves.");
                    }
                    else if (nesType.SelectedItem.Equals("GNROM/MHROM")) {
                        SetText("This mapper doesn't support SRAM saves.");
                    }
                    else if (nesType.SelectedItem.Equals("Camerica")) {
                        SetText("This mapper doesn't support SRAM saves.");
                    }
                    else if (nesType.SelectedItem.Equals("NES Discrete Blaster Pro"))
                    {
                        SetText("This Blaster doesn't use SRAM, and mapper 30 Flash saves cannot be backed up.");
                    }
                    else if (nesType.SelectedItem.Equals("NES MMC Blaster Lite"))
                    {
                        SetText("Check the back of your MMC Blaster and select that mapper to dump normally.");
                    }
                    else {
                        // This covers every remaining item, including boards the ROM dump
                        // supports, such as VRC6 or mapper 69.
                        SetText("This mapper doesn't support SRAM saves or support hasn't been added yet.");
                    }


                    // When gameWillSave is false, the message chosen above stays in the output
                    // while the port is closed and busy is cleared.
                    if (gameWillSave)
                    {
                        isNES = true;
                        dumpSaveBackground.RunWorkerAsync();
                        return;
                    }
                    else
                    {
                        myport.Close();
                        busy = false;
                        return;
                    }
                }
                else
                {
                    // A cancelled dialog resets busy and the port, which were both taken before
                    // the dialog opened.
                    SetText("No save file created.");
                    busy = false;
                    myport.Close();
                    return;
                }
            }
            else
            {
                // busy was never set on this path, so nothing needs resetting.
                SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
            }
        }
    }
}
