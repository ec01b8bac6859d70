/*
 * Starts each RetroBlaster transfer from a menu or button click. Every handler except the COM
 * override refuses to run while busy is set. It then connects with Init(AutodetectRetroBlaster()),
 * opens myport with DTR and RTS raised, and asks for a file. A dump handler deletes any existing
 * file at the chosen path and stores that path in fileName and filePath. A write handler reads the
 * whole chosen file into gameboygame, tg16game or n64game. Each then sets one console flag, starts
 * one of four BackgroundWorkers and leaves busy set; cancelling the dialog clears busy and closes
 * the port.
 */
using System;
using System.Net.Http;
using System.IO;
using System.IO.Ports;
using System.Media;
using System.Drawing;
using System.Windows.Forms;
using System.Management;
using Microsoft.VisualBasic;

namespace RetroBlaster2._0._1 {
    public partial class RetroBlaster : Form {

        /// <summary>
        /// Dumps SNES save RAM. After connecting, it asks where to save, records that path, sets
        /// isSNES and hands off to dumpSaveBackground. The handler returns as soon as the worker is
        /// started, so the transfer itself runs off the UI thread.
        /// </summary>
        private void dumpSRAM_SNES_Click(object sender, EventArgs e) {
            // Refuses a second transfer while one is running and returns before the port or any
            // shared field is touched. Without this check, a click during a run could call
            // RunWorkerAsync on a worker that is still running, and BackgroundWorker throws
            // InvalidOperationException in that case.
            if (busy == true) {
                MessageBox.Show("Programmer is running!");
                return;
            }
            bool error = false;
            // Any exception from detection, Init or Open lands here and becomes the error flag.
            // That includes a NullReferenceException if myport is null when IsOpen is read. A
            // failed connection therefore ends in the status message further down instead of an
            // unhandled exception.
            try {
                Init(AutodetectRetroBlaster());
                // This parses as (!myport.IsOpen) == true, so the port is opened only when it is
                // closed. A port left open by an earlier run is reused, which matters because
                // SerialPort.Open throws InvalidOperationException on a port that is already open.
                if (!myport.IsOpen == true) {
                    // DTR and RTS are set before Open, so both control lines are raised as soon as
                    // the port opens.
                    myport.DtrEnable = true;
                    myport.RtsEnable = true;
                    myport.Open();
                }
            } catch (Exception) {
                error = true;
            }
            if (error == false) {
                SetText("");
                // busy is set before the dialog. It stays set when a worker is started; in this
                // handler, only the cancel branch clears it again.
                busy = true;
                SaveFileDialog save1 = new SaveFileDialog();
                save1.InitialDirectory = "C:/";
                // FilterIndex counts from 1. With the pairs "All files" and "SNES Save files",
                // index 2 preselects the *.srm entry, and DefaultExt supplies the extension when
                // the typed name has none.
                save1.Filter = "All files (*.*)|*.*|SNES Save files |*.srm";
                save1.FilterIndex = 2;
                save1.DefaultExt = ".srm";
                save1.RestoreDirectory = true;
                if (save1.ShowDialog() == DialogResult.OK) {
                    // SaveFileDialog's default overwrite prompt has already asked the user about
                    // an existing file. Deleting it means the dump starts with no file at that
                    // path, so nothing of the old contents remains.
                    if (File.Exists(save1.FileName)) {
                        File.Delete(save1.FileName);
                    }
                    string savePath = save1.FileName;
                    // For dumps, fileName holds the full path, the same value as filePath. The
                    // write handlers instead store only the bare name in fileName.
                    fileName = save1.FileName;
                    filePath = savePath;
                    isSNES = true;
                    // All shared fields are assigned before this call. RunWorkerAsync returns
                    // immediately and runs the worker's DoWork on a thread-pool thread, so
                    // everything it needs must already be in place.
                    dumpSaveBackground.RunWorkerAsync();
                } else {
                    SetText("No save file created.");
                    busy = false;
                    // No worker will run on this path, so the port opened above is released here
                    // together with the busy flag.
                    myport.Close();
                }
            } else {
                // busy was never set on this path, so the user can retry at once after
                // reconnecting the device.
                SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
            }
        }

        /// <summary>
        /// Programs a GB/GBC image. The chosen file is read whole into gameboygame, isGBC is set,
        /// and writeRomBackground performs the transfer.
        /// </summary>
        private void writeROM_GBC_Click(object sender, EventArgs e) {
            if (busy == true) {
                MessageBox.Show("Programmer is running!");
                return;
            }
            bool error = false;
            try {
                Init(AutodetectRetroBlaster());
                if (!myport.IsOpen == true) {
                    myport.DtrEnable = true;
                    myport.RtsEnable = true;
                    myport.Open();
                }
            } catch (Exception) {
                error = true;
            }
            if (error == false) {
                SetText("");
                busy = true;
                OpenFileDialog open1 = new OpenFileDialog();
                open1.InitialDirectory = "C:/";
                // The semicolon puts two patterns into one entry, so index 2 lists both .gb and
                // .gbc files.
                open1.Filter = "All files (*.*)|*.*|GB/GBC ROM files |*.gb;*.gbc";
                open1.FilterIndex = 2;
                open1.RestoreDirectory = true;

                if (open1.ShowDialog() == DialogResult.OK) {
                    // This local filePath hides the field of the same name, so this handler leaves
                    // the filePath field as it was.
                    string filePath = open1.FileName;
                    // SafeFileName is only the name and extension. For example, C:\roms\tetris.gb
                    // gives tetris.gb, not the full path that the dump handlers store.
                    fileName = open1.SafeFileName;
                    // ReadAllBytes loads the entire image into memory before the worker starts. An
                    // empty file yields an empty array rather than null.
                    gameboygame = File.ReadAllBytes(filePath);
                    isGBC = true;
                    writeRomBackground.RunWorkerAsync();
                } else {
                    SetText("Error opening file.");
                    busy = false;
                    myport.Close();
                }
            } else {
                SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
            }
        }
        /// <summary>
        /// Same flow as the GB/GBC write and the same worker and data array. The two handlers
        /// differ only in their file filter and in setting isGBA instead of isGBC.
        /// </summary>
        private void writeROM_GBA_Click(object sender, EventArgs e) {
            if (busy == true) {
                MessageBox.Show("Programmer is running!");
                return;
            }
            bool error = false;
            try {
                Init(AutodetectRetroBlaster());
                if (!myport.IsOpen == true) {
                    myport.DtrEnable = true;
                    myport.RtsEnable = true;
                    myport.Open();
                }
            } catch (Exception) {
                error = true;
            }
            if (error == false) {
                SetText("");
                busy = true;
                OpenFileDialog open1 = new OpenFileDialog();
                open1.InitialDirectory = "C:/";
                open1.Filter = "All files (*.*)|*.*|GBA ROM files |*.gba";
                open1.FilterIndex = 2;
                open1.RestoreDirectory = true;

                if (open1.ShowDialog() == DialogResult.OK) {
                    string filePath = open1.FileName;
                    fileName = open1.SafeFileName;
                    gameboygame = File.ReadAllBytes(filePath);
                    isGBA = true;
                    writeRomBackground.RunWorkerAsync();
                } else {
                    SetText("Error opening file.");
                    busy = false;
                    myport.Close();
                }
            } else {
                SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
            }
        }
        /// <summary>
        /// Dumps a GBA cartridge ROM through dumpRomBackground with isGBA set. The GBA SRAM
        /// handlers set the same flag but start dumpSaveBackground or writeSaveBackground instead,
        /// so the worker chosen is what separates ROM from save transfers here.
        /// </summary>
        private void dumpROM_GBA_Click(object sender, EventArgs e) {
            if (busy == true) {
                MessageBox.Show("Programmer is running!");
                return;
            }
            bool error = false;
            try {
                Init(AutodetectRetroBlaster());
                if (!myport.IsOpen == true) {
                    myport.DtrEnable = true;
                    myport.RtsEnable = true;
                    myport.Open();
                }
            } catch (Exception) {
                error = true;
            }
            if (error == false) {
                SetText("");
                busy = true;
                SaveFileDialog save1 = new SaveFileDialog();
                save1.InitialDirectory = "C:/";
                save1.Filter = "All files (*.*)|*.*|GBA ROM files |*.gba";
                save1.FilterIndex = 2;
                save1.DefaultExt = ".gba";
                save1.RestoreDirectory = true;
                if (save1.ShowDialog() == DialogResult.OK) {
                    if (File.Exists(save1.FileName)) {
                        File.Delete(save1.FileName);
                    }
                    string savePath = save1.FileName;
                    // The full output path goes into both fileName and filePath before the worker
                    // starts.
                    fileName = save1.FileName;
                    filePath = savePath;
                    isGBA = true;
                    dumpRomBackground.RunWorkerAsync();
                } else {
                    SetText("No save file created.");
                    busy = false;
                    myport.Close();
                }
            } else {
                SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
            }
        }
        /// <summary>
        /// Writes a save file back to GBA cartridge RAM via writeSaveBackground. It differs from
        /// the other write handlers by also copying the chosen path into the filePath field.
        /// </summary>
        private void writeSRAM_GBA_Click(object sender, EventArgs e) {
            if (busy == true) {
                MessageBox.Show("Programmer is running!");
                return;
            }
            bool error = false;
            try {
                Init(AutodetectRetroBlaster());
                if (!myport.IsOpen == true) {
                    myport.DtrEnable = true;
                    myport.RtsEnable = true;
                    myport.Open();
                }
            } catch (Exception) {
                error = true;
            }
            if (error == false) {
                SetText("");
                busy = true;
                OpenFileDialog open1 = new OpenFileDialog();
                open1.InitialDirectory = "C:/";
                // Both *.sav and *.srm are listed under index 2, so either save extension can be
                // picked without switching to "All files".
                open1.Filter = "All files (*.*)|*.*|GBA SRAM files |*.sav;*.srm";
                open1.FilterIndex = 2;
                open1.RestoreDirectory = true;

                if (open1.ShowDialog() == DialogResult.OK) {
                    string filePath = open1.FileName;
                    fileName = open1.SafeFileName;
                    gameboygame = File.ReadAllBytes(filePath);
                    // "this." is needed because the local filePath declared just above hides the
                    // field. Without it, the assignment would target the local and the field would
                    // keep its old value.
                    this.filePath = filePath;
                    isGBA = true;
                    writeSaveBackground.RunWorkerAsync();
                } else {
                    SetText("Error opening file.");
                    busy = false;
                    myport.Close();
                }
            } else {
                SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
            }
        }

        /// <summary>
        /// Dumps GBA save RAM into a file through dumpSaveBackground with isGBA set.
        /// </summary>
        private void dumpSRAM_GBA_Click(object sender, EventArgs e) {
            if (busy == true) {
                MessageBox.Show("Programmer is running!");
                return;
            }
            bool error = false;
            try {
                Init(AutodetectRetroBlaster());
                if (!myport.IsOpen == true) {
                    myport.DtrEnable = true;
                    myport.RtsEnable = true;
                    myport.Open();
                }
            } catch (Exception) {
                error = true;
            }
            if (error == false) {
                SetText("");
                busy = true;
                SaveFileDialog save1 = new SaveFileDialog();
                save1.InitialDirectory = "C:/";
                // This list has two entries and no "All files" entry. FilterIndex 2 preselects the
                // .srm entry, while DefaultExt is .sav and AddExtension is set explicitly.
                save1.Filter = "GBA Emulator Saves |*.sav|GBA Blaster SRAM files |*.srm";
                save1.FilterIndex = 2;
                save1.DefaultExt = ".sav";
                save1.AddExtension = true;
                save1.RestoreDirectory = true;
                if (save1.ShowDialog() == DialogResult.OK) {
                    if (File.Exists(save1.FileName)) {
                        File.Delete(save1.FileName);
                    }
                    string savePath = save1.FileName;
                    fileName = save1.FileName;
                    filePath = savePath;
                    isGBA = true;
                    dumpSaveBackground.RunWorkerAsync();
                } else {
                    SetText("No save file created.");
                    busy = false;
                    myport.Close();
                }
            } else {
                SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
            }
        }
        /// <summary>
        /// Dumps a GB/GBC cartridge ROM through dumpRomBackground with isGBC set. That is the same
        /// flag the GB/GBC write and save handlers use.
        /// </summary>
        private void dumpROM_GBC_Click(object sender, EventArgs e) {
            if (busy == true) {
                MessageBox.Show("Programmer is running!");
                return;
            }
            bool error = false;
            try {
                Init(AutodetectRetroBlaster());
                if (!myport.IsOpen == true) {
                    myport.DtrEnable = true;
                    myport.RtsEnable = true;
                    myport.Open();
                }
            } catch (Exception) {
                error = true;
            }
            if (error == false) {
                SetText("");
                busy = true;
                SaveFileDialog save1 = new SaveFileDialog();
                save1.InitialDirectory = "C:/";
                // Index 2 preselects the plain GameBoy .gb entry, which matches DefaultExt .gb.
                save1.Filter = "GameBoy Color ROM |*.gbc|GameBoy ROM |*.gb";
                save1.FilterIndex = 2;
                save1.DefaultExt = ".gb";
                save1.AddExtension = true;
                save1.RestoreDirectory = true;
                if (save1.ShowDialog() == DialogResult.OK) {
                    if (File.Exists(save1.FileName)) {
                        File.Delete(save1.FileName);
                    }
                    string savePath = save1.FileName;
                    fileName = save1.FileName;
                    filePath = savePath;
                    isGBC = true;
                    dumpRomBackground.RunWorkerAsync();
                } else {
                    SetText("No save file created.");
                    busy = false;
                    myport.Close();
                }
            } else {
                SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
            }
        }
        /// <summary>
        /// Dumps GB/GBC save RAM through dumpSaveBackground with isGBC set.
        /// </summary>
        private void dumpSRAM_GBC_Click(object sender, EventArgs e) {
            if (busy == true) {
                MessageBox.Show("Programmer is running!");
                return;
            }
            bool error = false;
            try {
                Init(AutodetectRetroBlaster());
                if (!myport.IsOpen == true) {
                    myport.DtrEnable = true;
                    myport.RtsEnable = true;
                    myport.Open();
                }
            } catch (Exception) {
                error = true;
            }
            if (error == false) {
                SetText("");
                busy = true;
                SaveFileDialog save1 = new SaveFileDialog();
                save1.InitialDirectory = "C:/";
                // With a single entry, FilterIndex 1 is the only choice, and it restricts the
                // dialog to .sav names.
                save1.Filter = "GameBoy/GBC SRAM file |*.sav";
                save1.FilterIndex = 1;
                save1.DefaultExt = ".sav";
                save1.AddExtension = true;
                save1.RestoreDirectory = true;
                if (save1.ShowDialog() == DialogResult.OK) {
                    if (File.Exists(save1.FileName)) {
                        File.Delete(save1.FileName);
                    }
                    string savePath = save1.FileName;
                    fileName = save1.FileName;
                    filePath = savePath;
                    isGBC = true;
                    dumpSaveBackground.RunWorkerAsync();
                } else {
                    SetText("No save file created.");
                    busy = false;
                    myport.Close();
                }
            } else {
                SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
            }
        }
        /// <summary>
        /// Mirrors the GBA save write but sets isGBC, and it leaves the filePath field unchanged
        /// because the local filePath hides it. The image and its bare name go to gameboygame and
        /// fileName as in the other write handlers.
        /// </summary>
        private void writeSRAM_GBC_Click(object sender, EventArgs e) {
            if (busy == true) {
                MessageBox.Show("Programmer is running!");
                return;
            }
            bool error = false;
            try {
                Init(AutodetectRetroBlaster());
                if (!myport.IsOpen == true) {
                    myport.DtrEnable = true;
                    myport.RtsEnable = true;
                    myport.Open();
                }
            } catch (Exception) {
                error = true;
            }
            if (error == false) {
                SetText("");
                busy = true;
                OpenFileDialog open1 = new OpenFileDialog();
                open1.InitialDirectory = "C:/";
                open1.Filter = "All files (*.*)|*.*|GB/GBC SRAM files |*.sav";
                open1.FilterIndex = 2;
                open1.RestoreDirectory = true;

                if (open1.ShowDialog() == DialogResult.OK) {
                    string filePath = open1.FileName;
                    fileName = open1.SafeFileName;
                    gameboygame = File.ReadAllBytes(filePath);
                    isGBC = true;
                    writeSaveBackground.RunWorkerAsync();
                } else {
                    SetText("Error opening file.");
                    busy = false;
                    myport.Close();
                }
            } else {
                SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
            }
        }

        /// <summary>
        /// Dumps a HuCard into a .pce file through dumpRomBackground with isPCE set. Its dialog
        /// setup is the same as dumpTG16_Click at the end of this file; the only difference is the
        /// flag, isPCE here and isTG16 there.
        /// </summary>
        private void dumpHuCard_Click(object sender, EventArgs e) {
            if (busy == true) {
                MessageBox.Show("Programmer is running!");
                return;
            }
            bool error = false;
            try {
                Init(AutodetectRetroBlaster());
                if (!myport.IsOpen == true) {
                    myport.DtrEnable = true;
                    myport.RtsEnable = true;
                    myport.Open();
                }
            } catch (Exception) {
                error = true;
            }
            if (error == false) {
                SetText("");
                busy = true;
                SaveFileDialog save1 = new SaveFileDialog();
                save1.InitialDirectory = "C:/";
                save1.Filter = "TurboGrafx-16 / PC-Engine ROM |*.pce";
                save1.FilterIndex = 2;
                save1.DefaultExt = ".pce";
                save1.AddExtension = true;
                save1.RestoreDirectory = true;
                if (save1.ShowDialog() == DialogResult.OK) {
                    if (File.Exists(save1.FileName)) {
                        File.Delete(save1.FileName);
                    }
                    string savePath = save1.FileName;
                    fileName = save1.FileName;
                    filePath = savePath;
                    isPCE = true;
                    dumpRomBackground.RunWorkerAsync();
                } else {
                    SetText("No save file created.");
                    busy = false;
                    myport.Close();
                }
            } else {
                SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
            }
        }
        /// <summary>
        /// Writes a .pce image through writeRomBackground. It reads into tg16game instead of
        /// gameboygame and sets isTG16, the flag dumpTG16_Click also sets.
        /// </summary>
        private void writeTG16Blaster_Click(object sender, EventArgs e) {
            if (busy == true) {
                MessageBox.Show("Programmer is running!");
                return;
            }
            bool error = false;
            try {
                Init(AutodetectRetroBlaster());
                if (!myport.IsOpen == true) {
                    myport.DtrEnable = true;
                    myport.RtsEnable = true;
                    myport.Open();
                }
            } catch (Exception) {
                error = true;
            }
            if (error == false) {
                SetText("");
                busy = true;
                OpenFileDialog open1 = new OpenFileDialog();
                open1.InitialDirectory = "C:/";
                open1.Filter = "All files (*.*)|*.*|TG-16 / PCE ROM files |*.pce";
                open1.FilterIndex = 2;
                open1.RestoreDirectory = true;
                if (open1.ShowDialog() == DialogResult.OK) {
                    string filePath = open1.FileName;
                    fileName = open1.SafeFileName;
                    // The whole image is loaded into tg16game, separate from the Game Boy and N64
                    // buffers.
                    tg16game = File.ReadAllBytes(filePath);
                    isTG16 = true;
                    writeRomBackground.RunWorkerAsync();
                } else {
                    SetText("Error opening file.");
                    busy = false;
                    myport.Close();
                }
            } else {
                SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
            }
        }

        /// <summary>
        /// Applies the menu item's current check state. When checked, it asks for a port name and
        /// keeps the check only if that name appears in SerialPort.GetPortNames(). When unchecked,
        /// it clears both forceComport and comport. It never opens a port and does not check busy.
        /// </summary>
        private void forceCOMToolStripMenuItem_Click(object sender, EventArgs e) {
            bool comInUse = false;
            if (forceCOMToolStripMenuItem.CheckState == CheckState.Checked) {
                // forceComport is set before the prompt and set back to false on each rejection
                // path below. It ends up true only when a listed port is accepted.
                forceComport = true;
                string enteredPort = Interaction.InputBox("Please enter the COM port in ALL CAPS (eg 'COM3')", "Force COM Port");
                // If input is left null either due to cancel or due to empty input, disable force com
                if (string.IsNullOrEmpty(enteredPort)) {
                    MessageBox.Show("Input boxes cannot be left blank.");
                    forceComport = false;
                    forceCOMToolStripMenuItem.Checked = false;
                    return;
                }
                // GetPortNames reflects the ports present at this moment. A device attached
                // afterwards can only be matched by using the menu again.
                string[] ports = SerialPort.GetPortNames();
                foreach (string port in ports) {
                    // An exact, case-sensitive match, which is why the prompt asks for capitals.
                    // "com3" never matches "COM3", and "COM1" never matches a listed "COM10".
                    if (port == enteredPort) {
                        comInUse = true;
                        break;
                    }
                }
                if (comInUse) {
                    MessageBox.Show(enteredPort + " is assigned!");
                    // comport is assigned only on a match. A rejected entry turns the option off
                    // but leaves any earlier comport value in place; only unchecking sets it to
                    // null.
                    comport = enteredPort;
                } else {
                    MessageBox.Show("This port doesn't seem to be available! Check your 'Device Manager' for available COM ports.");
                    forceComport = false;
                    forceCOMToolStripMenuItem.Checked = false;
                }
            } else {
                forceComport = false;
                comport = null;
            }
        }

        /// <summary>
        /// Dumps GBA EEPROM save data through dumpSaveBackground with isGBAEEPROM set instead of
        /// isGBA.
        /// </summary>
        private void dumpEEPROM_GBA_Click(object sender, EventArgs e) {
            if (busy == true) {
                MessageBox.Show("Programmer is running!");
                return;
            }
            bool error = false;
            try {
                Init(AutodetectRetroBlaster());
                if (!myport.IsOpen == true) {
                    myport.DtrEnable = true;
                    myport.RtsEnable = true;
                    myport.Open();
                }
            } catch (Exception) {
                error = true;
            }
            if (error == false) {
                SetText("");
                busy = true;
                SaveFileDialog save1 = new SaveFileDialog();
                save1.InitialDirectory = "C:/";
                // Index 2 preselects the "GBA Emulator Saves" entry, which matches DefaultExt
                // .sav.
                save1.Filter = "GBA EEPROM Saves |*.eep |GBA Emulator Saves |*.sav";
                save1.FilterIndex = 2;
                save1.DefaultExt = ".sav";
                save1.AddExtension = true;
                save1.RestoreDirectory = true;
                if (save1.ShowDialog() == DialogResult.OK) {
                    if (File.Exists(save1.FileName)) {
                        File.Delete(save1.FileName);
                    }
                    string savePath = save1.FileName;
                    fileName = save1.FileName;
                    filePath = savePath;
                    isGBAEEPROM = true;
                    dumpSaveBackground.RunWorkerAsync();
                } else {
                    SetText("No save file created.");
                    busy = false;
                    myport.Close();
                }
            } else {
                SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
            }
        }

        /// <summary>
        /// Dumps GBA flash save data through dumpSaveBackground with isGBAFlash set. The single
        /// filter entry accepts both .sav and .fla names.
        /// </summary>
        private void dumpFlash_GBA_Click(object sender, EventArgs e) {
            if (busy == true) {
                MessageBox.Show("Programmer is running!");
                return;
            }
            bool error = false;
            try {
                Init(AutodetectRetroBlaster());
                if (!myport.IsOpen == true) {
                    myport.DtrEnable = true;
                    myport.RtsEnable = true;
                    myport.Open();
                }
            } catch (Exception) {
                error = true;
            }
            if (error == false) {
                SetText("");
                busy = true;
                SaveFileDialog save1 = new SaveFileDialog();
                save1.InitialDirectory = "C:/";
                save1.Filter = "GBA Flash Saves |*.sav; *.fla";
                save1.FilterIndex = 2;
                save1.DefaultExt = ".sav";
                save1.AddExtension = true;
                save1.RestoreDirectory = true;
                if (save1.ShowDialog() == DialogResult.OK) {
                    if (File.Exists(save1.FileName)) {
                        File.Delete(save1.FileName);
                    }
                    string savePath = save1.FileName;
                    fileName = save1.FileName;
                    filePath = savePath;
                    isGBAFlash = true;
                    dumpSaveBackground.RunWorkerAsync();
                } else {
                    SetText("No save file created.");
                    busy = false;
                    myport.Close();
                }
            } else {
                SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
            }
        }

        /// <summary>
        /// Writes a flash save image from gameboygame through writeSaveBackground with isGBAFlash
        /// set. writeSaveBackground is shared by the GB/GBC, GBA SRAM, GBA flash and GBA EEPROM
        /// writes, and the flag set in each handler is what tells them apart.
        /// </summary>
        private void writeFlash_GBA_Click(object sender, EventArgs e) {
            if (busy == true) {
                MessageBox.Show("Programmer is running!");
                return;
            }
            bool error = false;
            try {
                Init(AutodetectRetroBlaster());
                if (!myport.IsOpen == true) {
                    myport.DtrEnable = true;
                    myport.RtsEnable = true;
                    myport.Open();
                }
            } catch (Exception) {
                error = true;
            }
            if (error == false) {
                SetText("");
                busy = true;
                OpenFileDialog open1 = new OpenFileDialog();
                open1.InitialDirectory = "C:/";
                open1.Filter = "All files (*.*)|*.*|GBA Flash files |*.sav;*.fla";
                open1.FilterIndex = 2;
                open1.RestoreDirectory = true;
                if (open1.ShowDialog() == DialogResult.OK) {
                    string filePath = open1.FileName;
                    fileName = open1.SafeFileName;
                    // The save image shares the gameboygame buffer with the ROM writes, so each
                    // write replaces whatever an earlier one loaded.
                    gameboygame = File.ReadAllBytes(filePath);
                    isGBAFlash = true;
                    writeSaveBackground.RunWorkerAsync();
                } else {
                    SetText("Error opening file.");
                    busy = false;
                    myport.Close();
                }
            } else {
                SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
            }
        }

        /// <summary>
        /// Writes an EEPROM save image from gameboygame through writeSaveBackground with
        /// isGBAEEPROM set. .sav and .eep files are both offered under index 2.
        /// </summary>
        private void writeEEPROM_GBA_Click(object sender, EventArgs e) {
            if (busy == true) {
                MessageBox.Show("Programmer is running!");
                return;
            }
            bool error = false;
            try {
                Init(AutodetectRetroBlaster());
                if (!myport.IsOpen == true) {
                    myport.DtrEnable = true;
                    myport.RtsEnable = true;
                    myport.Open();
                }
            } catch (Exception) {
                error = true;
            }
            if (error == false) {
                SetText("");
                busy = true;
                OpenFileDialog open1 = new OpenFileDialog();
                open1.InitialDirectory = "C:/";
                open1.Filter = "All files (*.*)|*.*|GBA EEPROM files |*.sav;*.eep";
                open1.FilterIndex = 2;
                open1.RestoreDirectory = true;

                if (open1.ShowDialog() == DialogResult.OK) {
                    string filePath = open1.FileName;
                    fileName = open1.SafeFileName;
                    gameboygame = File.ReadAllBytes(filePath);
                    isGBAEEPROM = true;
                    writeSaveBackground.RunWorkerAsync();
                } else {
                    SetText("Error opening file.");
                    busy = false;
                    myport.Close();
                }
            } else {
                SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
            }
        }

        /// <summary>
        /// Dumps the N64 GameShark firmware into a file through dumpRomBackground with
        /// isN64GameShark set. No file data is loaded on this path; only the output path is
        /// recorded.
        /// </summary>
        private void dumpN64Gameshark_Click(object sender, EventArgs e) {
            if (busy == true) {
                MessageBox.Show("Programmer is running!");
                return;
            }
            bool error = false;
            try {
                Init(AutodetectRetroBlaster());
                if (!myport.IsOpen == true) {
                    myport.DtrEnable = true;
                    myport.RtsEnable = true;
                    myport.Open();
                }
            } catch (Exception) {
                error = true;
            }
            if (error == false) {
                SetText("");
                busy = true;
                SaveFileDialog save1 = new SaveFileDialog();
                save1.InitialDirectory = "C:/";
                save1.Filter = "All files (*.*)|*.*|N64 ROM files |*.z64;*.n64";
                save1.FilterIndex = 2;
                save1.DefaultExt = ".n64";
                save1.RestoreDirectory = true;
                if (save1.ShowDialog() == DialogResult.OK) {
                    if (File.Exists(save1.FileName)) {
                        File.Delete(save1.FileName);
                    }
                    string savePath = save1.FileName;
                    fileName = save1.FileName;
                    filePath = savePath;
                    isN64GameShark = true;
                    dumpRomBackground.RunWorkerAsync();
                } else {
                    SetText("No save file created.");
                    busy = false;
                    myport.Close();
                }
            } else {
                SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
            }
        }

        /// <summary>
        /// Writes new GameShark firmware from n64game through writeRomBackground. First it shows a
        /// warning asking the user to back up the existing firmware.
        /// </summary>
        private void writeN64Gameshark_Click(object sender, EventArgs e) {
            if (busy == true) {
                MessageBox.Show("Programmer is running!");
                return;
            }
            bool error = false;
            try {
                Init(AutodetectRetroBlaster());
                if (!myport.IsOpen == true) {
                    myport.DtrEnable = true;
                    myport.RtsEnable = true;
                    myport.Open();
                }
            } catch (Exception) {
                error = true;
            }
            if (error == false) {
                // The warning appears only after the connection has succeeded. Cancelling the file
                // dialog that follows is the user's way out: it clears busy and closes the port
                // without writing anything.
                MessageBox.Show("MAKE SURE YOU'VE BACKED UP YOUR EXISTING GAMESHARK FIRMWARE BEFORE WRITING A NEW ONE!"
                                + Environment.NewLine + "HIT CANCEL ON THE NEXT DIALOG IF YOU NEED TO BACKUP YOUR EXISTING FIRMWARE FIRST.");
                SetText("");
                busy = true;
                OpenFileDialog open1 = new OpenFileDialog();
                open1.InitialDirectory = "C:/Users/Talrelia/";
                open1.Filter = "All files (*.*)|*.*|N64 ROM files |*.z64;*.n64";
                open1.FilterIndex = 2;
                open1.RestoreDirectory = true;

                if (open1.ShowDialog() == DialogResult.OK) {
                    string filePath = open1.FileName;
                    fileName = open1.SafeFileName;
                    // The whole firmware file goes into n64game, separate from gameboygame and
                    // tg16game.
                    n64game = File.ReadAllBytes(filePath);
                    isN64GameShark = true;
                    writeRomBackground.RunWorkerAsync();
                } else {
                    SetText("File selection cancelled.");
                    busy = false;
                    myport.Close();
                }
            } else {
                SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
            }
        }

        /// <summary>
        /// Dumps a TG16 card into a .pce file through dumpRomBackground with isTG16 set. This is
        /// the same dialog as dumpHuCard_Click, which sets isPCE instead.
        /// </summary>
        private void dumpTG16_Click(object sender, EventArgs e) {
            if (busy == true) {
                MessageBox.Show("Programmer is running!");
                return;
            }
            bool error = false;
            try {
                Init(AutodetectRetroBlaster());
                if (!myport.IsOpen == true) {
                    myport.DtrEnable = true;
                    myport.RtsEnable = true;
                    myport.Open();
                }
            } catch (Exception) {
                error = true;
            }
            if (error == false) {
                SetText("");
                busy = true;
                SaveFileDialog save1 = new SaveFileDialog();
                save1.InitialDirectory = "C:/";
                save1.Filter = "TurboGrafx-16 / PC-Engine ROM |*.pce";
                save1.FilterIndex = 2;
                save1.DefaultExt = ".pce";
                save1.AddExtension = true;
                save1.RestoreDirectory = true;
                if (save1.ShowDialog() == DialogResult.OK) {
                    if (File.Exists(save1.FileName)) {
                        File.Delete(save1.FileName);
                    }
                    string savePath = save1.FileName;
                    fileName = save1.FileName;
                    filePath = savePath;
                    // isTG16 is also the flag writeTG16Blaster_Click sets, so dump and write of
                    // this card type carry the same flag to their workers.
                    isTG16 = true;
                    dumpRomBackground.RunWorkerAsync();
                } else {
                    SetText("No save file created.");
                    busy = false;
                    myport.Close();
                }
            } else {
                SetText("Failed to connect to RetroBlaster. Please reboot RetroBlaster, reboot this software, and then try again.");
            }
        }
    }
}
