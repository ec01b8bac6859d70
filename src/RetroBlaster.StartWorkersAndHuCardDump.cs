/*
 * Runs the background-worker handlers that pick a write routine by console flag and NES mapper,
 * sets up the shared serial port, restores and saves user settings, checks a server for software
 * or firmware updates, and dumps a HuCard over the serial link. The DoWork handlers read flags and
 * mapperSelected set elsewhere and hand off to one routine per board, always passing true. Their
 * ProgressChanged handlers copy the worker's value into progressBar1, and the Completed handlers
 * reset it to zero. Init must build the static myport before any serial call. dump_HuCard probes
 * for mirrored blocks to size the card, reads it in fixed blocks, reverses the bits of each byte
 * when isTG16 is set, appends the result to filePath and then clears isTG16, isPCE and busy.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Media;
using System.Net.Http;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using RetroBlaster2._0._1.Properties;

namespace RetroBlaster2._0._1
{
	public partial class RetroBlaster : Form
	{
		/// <summary>
		/// Resets the bar through BeginInvoke, which queues the change on the control's UI thread,
		/// so the next job starts from an empty bar.
		/// </summary>
		private void dumpRomBackground_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			this.progressBar1.BeginInvoke(new Action(delegate
			{
				this.progressBar1.Value = 0;
			}));
		}

		/// <summary>
		/// BackgroundWorker raises ProgressChanged on the thread that started it, so the bar is set
		/// directly; the value must lie within the bar's Minimum and Maximum or the setter throws.
		/// </summary>
		private void dumpRomBackground_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			this.progressBar1.Value = e.ProgressPercentage;
		}

		/// <summary>
		/// Flags are tested in a fixed order (N64 SRAM, N64 EEPROM, NES, GBA SRAM, GBA EEPROM, GBA
		/// Flash, GBC, N64 FlashRAM, SNES, Sega), so if several are set the first one wins.
		/// Branches that only show a message clear busy themselves; branches that call a write
		/// routine leave busy alone here.
		/// </summary>
		private void writeSaveBackground_DoWork(object sender, DoWorkEventArgs e)
		{
			if (this.isN64SRAM)
			{
				this.writeN64SRAMSave(true);
			}
			else
			{
				if (this.isN64EEPROM)
				{
					this.writeN64EEPROMSave(true);
				}
				else
				{
					if (this.isNES)
					{
						// Values 0 to 11, 66 and 71 match the board names in the messages below;
						// 9999 selects the custom SRAM routine.
						int mapper = this.mapperSelected;
						if (mapper <= 6)
						{
							if (mapper == 0)
							{
								MessageBox.Show("No SRAM to write - NROM doesn't use SRAM.");
								this.busy = false;
								return;
							}
							if (mapper == 1)
							{
								this.NES_MMC1_Save_Write(true);
								return;
							}
							if (mapper == 2)
							{
								MessageBox.Show("No SRAM to write - UxROM doesn't use SRAM.");
								this.busy = false;
								return;
							}
							if (mapper == 3)
							{
								MessageBox.Show("No SRAM to write - CNROM doesn't use SRAM.");
								this.busy = false;
								return;
							}
							if (mapper == 4)
							{
								this.NES_MMC3_Save_Write(true);
								return;
							}
							if (mapper == 5)
							{
								this.NES_MMC5_Save_write(true);
								return;
							}
							if (mapper == 6)
							{
								this.NES_MMC6_Save_write(true);
								return;
							}
						}
						else
						{
							switch (mapper)
							{
							case 7:
								MessageBox.Show("No SRAM to write - AxROM doesn't use SRAM.");
								this.busy = false;
								return;
							case 8:
								break;
							case 9:
								MessageBox.Show("No SRAM to write - MMC2 doesn't use SRAM (except for PlayChoice version, which isn't yet supported here).");
								this.busy = false;
								return;
							case 10:
								this.NES_MMC4_Save_write(true);
								return;
							case 11:
								MessageBox.Show("No SRAM to write - ColorDreams / Wisdom Tree doesn't use SRAM.");
								this.busy = false;
								return;
							case 9999:
								this.NES_CUSTOM_SRAM_WRITE(true);
								return;
							default:
								if (mapper == 66)
								{
									MessageBox.Show("No SRAM to write - GNROM/MHROM doesn't use SRAM.");
									this.busy = false;
									return;
								}
								if (mapper == 71)
								{
									MessageBox.Show("No SRAM to write - Camerica/CodeMasters doesn't use SRAM.");
									this.busy = false;
									return;
								}
								break;
							}
						}
					}
					else if (this.isGBA)
					{
						this.write_GBA_SRAM(true);
					}
					else if (this.isGBAEEPROM)
					{
						this.write_GBA_EEPROM(true);
					}
					else if (this.isGBAFlash)
					{
						this.write_GBA_Flash(true);
					}
					else if (this.isGBC)
					{
						this.write_GBC_SRAM(true);
					}
					else if (this.isN64FlashRAM)
					{
						this.writeN64FlashRAMSave(true);
					}
					else if (this.isSNES)
					{
						this.write_SNES_SRAM(true);
					}
					else if (this.isSegaMD)
					{
						this.writeSegaMDSave(true);
					}
					else
					{
						// Reached when none of the listed flags is set; only the status text
						// changes.
						this.SetText("Error!");
					}
				}
			}
		}

		private void writeSaveBackground_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			this.progressBar1.BeginInvoke(new Action(delegate
			{
				this.progressBar1.Value = 0;
			}));
		}

		private void writeSaveBackground_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			this.progressBar1.Value = e.ProgressPercentage;
		}

		/// <summary>
		/// Same pattern as the save worker: N64 Blaster and GameShark first, then NES by mapper,
		/// then SNES, Sega, GBC, GBA and TG16. isUpdate is tested last, so a firmware update also
		/// runs on this worker and drives the same progress handlers.
		/// </summary>
		private void writeRomBackground_DoWork(object sender, DoWorkEventArgs e)
		{
			if (this.isN64Blaster)
			{
				this.writeN64Blaster2_0(true);
			}
			else
			{
				if (this.isN64GameShark)
				{
					this.writeN64GameShark(true);
				}
				else
				{
					if (this.isNES)
					{
						int mapper = this.mapperSelected;
						if (mapper <= 6)
						{
							if (mapper == 0)
							{
								this.NES_NROM_Write(true);
								return;
							}
							if (mapper == 1)
							{
								this.NES_MMC1_Write(true);
								return;
							}
							if (mapper == 2)
							{
								this.NES_UxROM_Write(true);
								return;
							}
							if (mapper == 3)
							{
								this.NES_CNROM_Write(true);
								return;
							}
							if (mapper == 4)
							{
								this.NES_MMC3_Write(true);
								return;
							}
						}
						else
						{
							switch (mapper)
							{
							case 7:
								this.NES_AxROM_Write(true);
								return;
							case 8:
								break;
							case 9:
								this.NES_MMC2_Write(true);
								return;
							case 10:
								this.NES_MMC4_Write(true);
								return;
							default:
								// Mappers above 10 land in this inner switch, where 30, 997 and
								// 998 pick their own routines.
								switch (mapper)
								{
								case 30:
									this.write_NESMAKER(true);
									return;
								case 997:
									this.NES_discretePro_write(true);
									return;
								case 998:
									this.write_NES_MMC_LITE(true);
									return;
								}
								break;
							}
						}
					}
					else if (this.isSNES)
					{
						this.write_SNESBlaster(true);
					}
					else if (this.isSegaMD)
					{
						this.writeSegaMD(true);
					}
					else if (this.isGBC)
					{
						this.write_GBCBlaster(true);
					}
					else if (this.isGBA)
					{
						this.write_GBABlaster(true);
					}
					else if (this.isTG16)
					{
						this.write_TGBlaster(true);
					}
					else if (this.isUpdate)
					{
						this.updateFirmware(true);
					}
				}
			}
		}

		private void writeRomBackground_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			this.progressBar1.Value = e.ProgressPercentage;
		}

		private void writeRomBackground_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			this.progressBar1.BeginInvoke(new Action(delegate
			{
				this.progressBar1.Value = 0;
			}));
		}

		/// <summary>
		/// Each call makes a new port object and replaces the shared static one without opening it,
		/// so the caller must open it before any Write. Settings are 115200 baud, 8 data bits, no
		/// parity, one stop bit, no flow control.
		/// </summary>
		private void Init(string portName)
		{
			RetroBlaster.myport = new SerialPort(portName);
			RetroBlaster.myport.BaudRate = 115200;
			RetroBlaster.myport.Parity = Parity.None;
			RetroBlaster.myport.DataBits = 8;
			RetroBlaster.myport.StopBits = StopBits.One;
			RetroBlaster.myport.Handshake = Handshake.None;
			try
			{
				RetroBlaster.myport.ReceivedBytesThreshold = 2048;
			}
			catch (NotImplementedException)
			{
				// Mono's SerialPort has no such setting; nothing here waits on DataReceived.
			}
			// A blocking Read or Write waits up to 300000 ms (five minutes) before throwing
			// TimeoutException.
			RetroBlaster.myport.WriteTimeout = 300000;
			RetroBlaster.myport.ReadTimeout = 300000;
			RetroBlaster.myport.DtrEnable = true;
			RetroBlaster.myport.RtsEnable = true;
		}

		private void RetroBlaster_Load(object sender, EventArgs e)
		{
			// playSoundbox feeds the dontPlaySound box directly, so a stored true means the
			// completion sound is off; FormClosing writes it back the same way.
			this.tabControl1.SelectedIndex = Settings.Default.tabIndex;
			if (Settings.Default.playSoundbox)
			{
				this.dontPlaySound.Checked = true;
			}
			else
			{
				this.dontPlaySound.Checked = false;
			}
			if (Settings.Default.tgBitSwap)
			{
				this.TG_BITSWAP.Checked = true;
			}
			else
			{
				this.TG_BITSWAP.Checked = false;
			}
			// forceComport and comport are set only when the setting is on; otherwise they keep
			// their earlier values.
			if (Settings.Default.forceCOM)
			{
				this.forceCOMToolStripMenuItem.Checked = true;
				this.forceComport = true;
				this.comport = Settings.Default.comName;
			}
			else
			{
				this.forceCOMToolStripMenuItem.Checked = false;
			}
			if (Settings.Default.autoUpdate)
			{
				this.autocheckForUpdatesToolStripMenuItem.Checked = true;
				// CheckForUpdates is async void, so Load carries on without waiting, and its
				// errors are handled inside it.
				this.CheckForUpdates();
			}
			else
			{
				this.autocheckForUpdatesToolStripMenuItem.Checked = false;
			}
		}

		/// <summary>
		/// Has two paths. A Mini with miniUpdate set compares firmware versions; any other case
		/// compares software versions. Network, HTTP status and parse errors all fall into the bare
		/// catch, which shows one message.
		/// </summary>
		private async void CheckForUpdates()
		{
			HttpClient httpClient = new HttpClient();
			// SecurityProtocol is process-wide, so this choice of TLS versions also applies to
			// every later connection the application makes.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			try
			{
				if (this.isMini && this.miniUpdate)
				{
					// The regex keeps the first number, with an optional decimal part, e.g. "v1.25
					// beta" gives "1.25". Invariant culture makes the dot parse as a decimal point
					// in any locale.
					string currentFwString = Regex.Match(this.currentFirmware, "(\\d+(\\.\\d+)?)|(\\.\\d+)").Value;
					string firmVersionText = await httpClient.GetStringAsync(Settings.Default.updateServer + "firmversion.txt");
					string newestFwString = Regex.Match(firmVersionText, "(\\d+(\\.\\d+)?)|(\\.\\d+)").Value;
					double currentFW = Convert.ToDouble(currentFwString, System.Globalization.CultureInfo.InvariantCulture);
					if (Convert.ToDouble(newestFwString, System.Globalization.CultureInfo.InvariantCulture) > currentFW)
					{
						// Cleared before the prompt, so later calls take the software-version path
						// even if the user declines.
						this.miniUpdate = false;
						if (MessageBox.Show("A firmware update is available for your RetroBlaster Mini! Would you like to download the update?", "Download Update?", MessageBoxButtons.YesNo) == DialogResult.Yes)
						{
							SaveFileDialog firmwareSaveDialog = new SaveFileDialog();
							firmwareSaveDialog.FileName = "RetroBlaster_Mini_fw" + newestFwString + ".bin";
							firmwareSaveDialog.InitialDirectory = "C:/";
							firmwareSaveDialog.Filter = "Binary files |*.bin";
							firmwareSaveDialog.FilterIndex = 1;
							firmwareSaveDialog.DefaultExt = ".bin";
							firmwareSaveDialog.AddExtension = true;
							firmwareSaveDialog.RestoreDirectory = true;
							if (firmwareSaveDialog.ShowDialog() == DialogResult.OK)
							{
								// The download is written with FileMode.Append below; deleting
								// first stops the new bytes from being added after an old file's
								// contents.
								if (File.Exists(firmwareSaveDialog.FileName))
								{
									File.Delete(firmwareSaveDialog.FileName);
								}
								string destination = firmwareSaveDialog.FileName;
								this.fileName = firmwareSaveDialog.FileName;
								this.filePath = destination;
							}
							else
							{
								httpClient.Dispose();
								return;
							}
							HttpResponseMessage response = await httpClient.GetAsync(Settings.Default.updateServer + "fwupdate.bin");
							// A non-success status throws here and lands in the catch.
							response.EnsureSuccessStatusCode();
							using (FileStream fs = new FileStream(this.filePath, FileMode.Append, System.IO.FileAccess.Write))
							{
								await response.Content.CopyToAsync(fs);
							}
							response.Dispose();
							// Fires the firmware-update menu item's click once filePath names the
							// downloaded file.
							this.updateFirmwareToolStripMenuItem.PerformClick();
							return;
						}
					}
				}
				else
				{
					string softVersionText = await httpClient.GetStringAsync(Settings.Default.updateServer + "softversion.txt");
					// Both strings must parse as whole numbers within the Int16 range. Surrounding
					// whitespace such as a trailing newline is accepted, but "2.1" throws
					// FormatException and goes to the catch.
					int currentVersion = Convert.ToInt16(this.softwareNumber);
					int newestVersion = Convert.ToInt16(softVersionText);
					if (newestVersion > currentVersion)
					{
						if (MessageBox.Show("A new version is available! Would you like to update?", "Update Software?", MessageBoxButtons.YesNo) == DialogResult.Yes)
						{
							SaveFileDialog updateSaveDialog = new SaveFileDialog();
							updateSaveDialog.FileName = "RetroBlaster_v" + newestVersion + ".zip";
							updateSaveDialog.InitialDirectory = "C:/";
							updateSaveDialog.Filter = "Zip files |*.zip";
							updateSaveDialog.FilterIndex = 1;
							updateSaveDialog.DefaultExt = ".zip";
							updateSaveDialog.AddExtension = true;
							updateSaveDialog.RestoreDirectory = true;
							if (updateSaveDialog.ShowDialog() == DialogResult.OK)
							{
								if (File.Exists(updateSaveDialog.FileName))
								{
									File.Delete(updateSaveDialog.FileName);
								}
								string destination = updateSaveDialog.FileName;
								this.fileName = updateSaveDialog.FileName;
								this.filePath = destination;
							}
							else
							{
								httpClient.Dispose();
								return;
							}
							HttpResponseMessage response = await httpClient.GetAsync(Settings.Default.updateServer + "update.zip");
							response.EnsureSuccessStatusCode();
							using (FileStream fs = new FileStream(this.filePath, FileMode.Append, System.IO.FileAccess.Write))
							{
								await response.Content.CopyToAsync(fs);
							}
							response.Dispose();
							MessageBox.Show("Download complete! Please unzip and launch the new software. This application will now close.");
							// Closes the app once the zip is saved, so the user can unpack and run
							// the new version.
							Application.Exit();
							return;
						}
						httpClient.Dispose();
					}
				}
			}
			catch
			{
				MessageBox.Show("Unable to reach server to check for updates.");
				httpClient.Dispose();
			}
			finally
			{
				httpClient.Dispose();
			}
		}

		private void RetroBlaster_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Mirrors RetroBlaster_Load field for field; Save persists the values for the next
			// Load.
			Settings.Default.tabIndex = this.tabControl1.SelectedIndex;
			if (this.dontPlaySound.Checked)
			{
				Settings.Default.playSoundbox = true;
			}
			else
			{
				Settings.Default.playSoundbox = false;
			}
			if (this.TG_BITSWAP.Checked)
			{
				Settings.Default.tgBitSwap = true;
			}
			else
			{
				Settings.Default.tgBitSwap = false;
			}
			if (this.forceCOMToolStripMenuItem.Checked)
			{
				Settings.Default.forceCOM = true;
				Settings.Default.comName = this.comport;
			}
			else
			{
				Settings.Default.forceCOM = false;
			}
			if (this.autocheckForUpdatesToolStripMenuItem.Checked)
			{
				Settings.Default.autoUpdate = true;
			}
			else
			{
				Settings.Default.autoUpdate = false;
			}
			Settings.Default.Save();
		}

		/// <summary>
		/// Worker threads call this. Off the UI thread it calls itself again through Invoke, which
		/// is synchronous, so the worker waits until the text box has been updated.
		/// </summary>
		private void SetText(string text)
		{
			if (this.textBox1.InvokeRequired)
			{
				RetroBlaster.SetTextCallback method = new RetroBlaster.SetTextCallback(this.SetText);
				this.Invoke(method, new object[]
				{
					text
				});
			}
			else
			{
				this.textBox1.Text = text;
			}
		}

		/// <summary>
		/// Same marshalling as SetText, but it adds to the existing text instead of replacing it.
		/// </summary>
		private void AppendText(string text)
		{
			if (this.textBox1.InvokeRequired)
			{
				RetroBlaster.SetTextCallback method = new RetroBlaster.SetTextCallback(this.AppendText);
				this.Invoke(method, new object[]
				{
					text
				});
			}
			else
			{
				this.textBox1.AppendText(text);
			}
		}

		private void playSimpleSound()
		{
			// Play returns at once and plays the embedded sound on another thread.
			SoundPlayer simpleSound = new SoundPlayer(Resources.complete);
			simpleSound.Play();
		}

		private void dump_HuCard(bool enable)
		{
			bool pad = false;
			// Probe addresses start at 128K and rise by 128K per step. testByteLength is 2048 on
			// the Mini and 512 otherwise, and is also the block size for the dump itself.
			int eightTestStartAddress = 131072;
			int testByteLength = this.isMini ? 2048 : 512;
			bool cdBios = false;
			bool eightEqual = false;
			bool twentyEight12 = false;
			bool twentyEight21 = false;
			bool twentyEight02 = false;
			bool twentyEight17 = false;
			// The default of 1 MB stays unless a probe below proves a smaller or larger size.
			int sizeCheckingGame = 1048576;
			bool doCheck = !pad;
			if (doCheck)
			{
				byte[] comparisonArray = new byte[testByteLength];
				byte[] populatedArray = new byte[testByteLength];
				// Sends the one-byte setup command and waits 500 ms. Then it asks for the block at
				// address 0: the read command byte, followed by the decimal address ending in 'n'.
				RetroBlaster.myport.Write(this.setupTG16, 0, 1);
				Thread.Sleep(500);
				RetroBlaster.myport.Write(this.readTG16, 0, 1);
				RetroBlaster.myport.Write("0n");
				// This loop has no limit of its own; it polls every millisecond until a whole
				// block is buffered, and every read below waits the same way.
				do
				{
					Thread.Sleep(1);
				}
				while (RetroBlaster.myport.BytesToRead < testByteLength);
				RetroBlaster.myport.Read(comparisonArray, 0, testByteLength);
				if (this.isMini)
				{
					// On the Mini a 1 byte is sent after each block is read, and every later read
					// does the same before the next request.
					this.SerialWriteByte(1);
				}
				// Reads up to eight blocks at 128K steps and compares each with the block at 0;
				// the first repeat is taken as the point where the card wraps. Traces: a match at
				// 128K gives 128K. A match at 256K leads to a check at 512K, which gives 256K if
				// it also matches and 384K if not. A match at 512K gives 512K or 768K. A match
				// anywhere else gives 1 MB.
				for (int y = 0; y < 8; y++)
				{
					RetroBlaster.myport.Write(this.readTG16, 0, 1);
					RetroBlaster.myport.Write(eightTestStartAddress.ToString() + "n");
					do
					{
						Thread.Sleep(1);
					}
					while (RetroBlaster.myport.BytesToRead < testByteLength);
					RetroBlaster.myport.Read(populatedArray, 0, testByteLength);
					if (this.isMini)
					{
						this.SerialWriteByte(1);
					}
					bool arraysEqual = populatedArray.SequenceEqual(comparisonArray);
					if (arraysEqual)
					{
						if (eightTestStartAddress == 131072)
						{
							eightEqual = true;
							sizeCheckingGame = 131072;
							break;
						}
						else
						{
							if (eightTestStartAddress == 262144)
							{
								RetroBlaster.myport.Write(this.readTG16, 0, 1);
								RetroBlaster.myport.Write("524288n");
								do
								{
									Thread.Sleep(1);
								}
								while (RetroBlaster.myport.BytesToRead < testByteLength);
								RetroBlaster.myport.Read(populatedArray, 0, testByteLength);
								if (this.isMini)
								{
									this.SerialWriteByte(1);
								}
								bool at512KSameAs0 = populatedArray.SequenceEqual(comparisonArray);
								if (at512KSameAs0)
								{
									//256
									twentyEight02 = true;
									sizeCheckingGame = 262144;
									break;
								}
								else
								{
									twentyEight12 = true;
									sizeCheckingGame = 393216;
									break;
								}
							}
							else
							{
								if (eightTestStartAddress == 524288)
								{
									RetroBlaster.myport.Write(this.readTG16, 0, 1);
									// Reads 512K again, the same address just compared; a second
									// match gives 512K, a mismatch gives 768K.
									RetroBlaster.myport.Write("524288n");
									do
									{
										Thread.Sleep(1);
									}
									while (RetroBlaster.myport.BytesToRead < testByteLength);
									RetroBlaster.myport.Read(populatedArray, 0, testByteLength);
									if (this.isMini)
									{
										this.SerialWriteByte(1);
									}
									bool at512KSameAs0 = populatedArray.SequenceEqual(comparisonArray);
									if (at512KSameAs0)
									{
										twentyEight17 = true;
										sizeCheckingGame = 524288;
										break;
									}
									else
									{
										twentyEight21 = true;
										sizeCheckingGame = 786432;
										break;
									}
								}
								else
								{
									sizeCheckingGame = 1048576;
									// 1024
									break;
								}
							}
						}
					}
					else
					{
						// On a mismatch at 512K, the block at 768K is compared with the 512K
						// block; if they are equal, the card is sized 768K.
						if (eightTestStartAddress == 524288 && twentyEight21 == false)
						{
							byte[] bytesAt768K = new byte[testByteLength];
							RetroBlaster.myport.Write(this.readTG16, 0, 1);
							RetroBlaster.myport.Write("786432n");
							do
							{
								Thread.Sleep(1);
							}
							while (RetroBlaster.myport.BytesToRead < testByteLength);
							RetroBlaster.myport.Read(bytesAt768K, 0, testByteLength);
							if (this.isMini)
							{
								this.SerialWriteByte(1);
							}
							bool at768KSameAs512K = bytesAt768K.SequenceEqual(populatedArray);
							if (at768KSameAs512K)
							{
								twentyEight21 = true;
								sizeCheckingGame = 786432;
								break;
							}
						}
					}
					// Advances to the next 128K step. The block at 384K, if it matches, falls to
					// the 1 MB branch above.
					eightTestStartAddress += 131072;
				}
				// For cards of 512K and up, reads the block that ends just below 512K, e.g. from
				// 523776 with 512-byte blocks, and checks its first seven bytes against two fixed
				// patterns.
				if (sizeCheckingGame >= 524288)
				{
					RetroBlaster.myport.Write(this.readTG16, 0, 1);
					RetroBlaster.myport.Write((524288 - testByteLength).ToString() + "n");
					do
					{
						Thread.Sleep(1);
					}
					while (RetroBlaster.myport.BytesToRead < testByteLength);
					RetroBlaster.myport.Read(populatedArray, 0, testByteLength);
					if (this.isMini)
					{
						this.SerialWriteByte(1);
					}
					if ((populatedArray[0] == 32 && populatedArray[1] == 78 && populatedArray[2] == 69 && populatedArray[3] == 67 && populatedArray[4] == 32 && populatedArray[5] == 72 && populatedArray[6] == 69) || (populatedArray[0] == 4 && populatedArray[1] == 114 && populatedArray[2] == 162 && populatedArray[3] == 194 && populatedArray[4] == 4 && populatedArray[5] == 18 && populatedArray[6] == 162))
					{
						//CD BIOS
						cdBios = true;
						// 2621440 is five 512K banks, read by the bank loop below.
						sizeCheckingGame = 2621440;
					}
				}
				// If no size flag was set, for example because none of the eight probes matched,
				// the dump is forced to 1 MB.
				if (!eightEqual && !twentyEight02 && !twentyEight12 && !twentyEight17 && !twentyEight21 && !cdBios)
				{
					sizeCheckingGame = 1048576;
					//1024
				}
			}

			int dumpSize = sizeCheckingGame;

			if (!pad)
			{
				this.SetText("Dumping Hucard...");
				// Clears the probe's leftover bytes so none of them end up in the dump.
				RetroBlaster.myport.DiscardInBuffer();
				RetroBlaster.myport.DiscardOutBuffer();
				Stopwatch stopWatch = new Stopwatch();
				stopWatch.Start();
				RetroBlaster.myport.Write(this.setupTG16, 0, 1);
				Thread.Sleep(1000);
				this.progressBar1.BeginInvoke(new Action(delegate
				{
					this.progressBar1.Maximum = dumpSize;
				}));
				this.progressBar1.BeginInvoke(new Action(delegate
				{
					this.progressBar1.Value = 0;
				}));
				byte[] cartArray = new byte[dumpSize];
				int readDistance;
				// A 384K card is stored as 0 to 256K followed by 512K to 640K. For example, device
				// address 524288 lands at array offset 262144, so the file is 393216 bytes with no
				// gap.
				if (sizeCheckingGame == 393216)
				{
					//Dump 256
					for (readDistance = 0; readDistance < 262144; readDistance += testByteLength)
					{
						RetroBlaster.myport.Write(this.readTG16, 0, 1);
						RetroBlaster.myport.Write(readDistance.ToString() + "n");
						int readLen = testByteLength;
						this.progressBar1.BeginInvoke(new Action(delegate
						{
							this.progressBar1.Value = readDistance;
						}));
						do
						{
							Thread.Sleep(1);
						}
						while (RetroBlaster.myport.BytesToRead < testByteLength);
						RetroBlaster.myport.Read(cartArray, readDistance, readLen);
						if (this.isMini)
						{
							this.SerialWriteByte(1);
						}
					}
					for (readDistance = 524288; readDistance < 655360; readDistance += testByteLength)
					{
						RetroBlaster.myport.Write(this.readTG16, 0, 1);
						RetroBlaster.myport.Write(readDistance.ToString() + "n");
						int readLen = testByteLength;
						this.progressBar1.BeginInvoke(new Action(delegate
						{
							this.progressBar1.Value = readDistance - 524288 + 262144;
						}));
						do
						{
							Thread.Sleep(1);
						}
						while (RetroBlaster.myport.BytesToRead < testByteLength);
						RetroBlaster.myport.Read(cartArray, readDistance - 524288 + 262144, readLen);
						if (this.isMini)
						{
							this.SerialWriteByte(1);
						}
					}
				}
				else
				{
					// Five passes of 512K each. Pass 0 reads addresses 0 to 512K directly. Each
					// later pass first sends the bank-change command with 8176 plus the bank
					// counter and then 255, and reads from 512K upward. Pass n fills array offsets
					// n*524288 onward, 2621440 bytes in total.
					if (cdBios)
					{
						int loopingBank = 0;
						int nextBank = 0;
						for (int i = 0; i < 5; i++)
						{
							if (loopingBank != 0)
							{
								this.SendUSBCommand(this.changeBankTG16);
								RetroBlaster.myport.Write((8176 + nextBank).ToString() + "n");
								RetroBlaster.myport.Write(255.ToString() + "n");
								nextBank++;
							}
							for (readDistance = 0; readDistance < 524288; readDistance += testByteLength)
							{
								RetroBlaster.myport.Write(this.readTG16, 0, 1);
								if (nextBank > 0)
								{
									RetroBlaster.myport.Write((readDistance + 524288).ToString() + "n");
								}
								else
								{
									RetroBlaster.myport.Write(readDistance.ToString() + "n");
								}
								int readLen = testByteLength;
								// The offset is copied into a local so the queued bar update shows
								// this block's position.
								int progress = readDistance + loopingBank;
								this.progressBar1.BeginInvoke(new Action(delegate
								{
									this.progressBar1.Value = progress;
								}));
								do
								{
									Thread.Sleep(1);
								}
								while (RetroBlaster.myport.BytesToRead < testByteLength);
								RetroBlaster.myport.Read(cartArray, readDistance + loopingBank, readLen);
								if (this.isMini)
								{
									this.SerialWriteByte(1);
								}
							}
							loopingBank += 524288;
						}
					}
					else
					{
						//Dump all bytes
						for (readDistance = 0; readDistance < dumpSize; readDistance += testByteLength)
						{
							RetroBlaster.myport.Write(this.readTG16, 0, 1);
							RetroBlaster.myport.Write(readDistance.ToString() + "n");
							int readLen = testByteLength;
							this.progressBar1.BeginInvoke(new Action(delegate
							{
								this.progressBar1.Value = readDistance;
							}));
							do
							{
								Thread.Sleep(1);
							}
							while (RetroBlaster.myport.BytesToRead < testByteLength);
							RetroBlaster.myport.Read(cartArray, readDistance, readLen);
							if (this.isMini)
							{
								this.SerialWriteByte(1);
							}
						}
					}
				}
				// Reverses the bit order of every byte: bit n moves to bit 7-n, so 0x01 becomes
				// 0x80 and 6 (00000110) becomes 96 (01100000). When isTG16 is false the raw array
				// is written instead.
				byte[] reversedBytes = new byte[dumpSize];
				int[] bitswap = new int[dumpSize];
				if (this.isTG16)
				{
					for (int i = 0; i < dumpSize; i++)
					{
						bitswap[i] = ((cartArray[i] & 1) << 7 | (cartArray[i] & 2) << 5 | (cartArray[i] & 4) << 3 | (cartArray[i] & 8) << 1 | (cartArray[i] & 16) >> 1 | (cartArray[i] & 32) >> 3 | (cartArray[i] & 64) >> 5 | (cartArray[i] & 128) >> 7);
					}
					for (int i = 0; i < dumpSize; i++)
					{
						reversedBytes[i] = Convert.ToByte(bitswap[i]);
					}
				}
				// Append keeps whatever the file already held, so the length check below passes
				// only if the file was empty and the whole dump was written.
				FileStream fileStream = new FileStream(this.filePath, FileMode.Append, System.IO.FileAccess.Write);
				fileStream.Write(this.isTG16 ? reversedBytes : cartArray, 0, dumpSize);
				fileStream.Flush();
				fileStream.Close();
				this.AppendText("OK!");
				Thread.Sleep(3000);
				if (new FileInfo(this.filePath).Length != dumpSize)
				{
					this.AppendText(Environment.NewLine);
					this.AppendText("Dump failed! Dump is the wrong size. Disconnect and reconnect the programmer, and try again.");
					stopWatch.Stop();
					TimeSpan ts = stopWatch.Elapsed;
					// Only arguments 1 to 3 appear, giving minutes:seconds.hundredths, e.g. 65.37
					// s shows as 01:05.37.
					string elapsedTime = string.Format("{1:00}:{2:00}.{3:00}", new object[]
					{
						ts.Hours,
						ts.Minutes,
						ts.Seconds,
						ts.Milliseconds / 10
					});
					this.AppendText(Environment.NewLine);
					this.AppendText("Elapsed Time: " + elapsedTime);
					RetroBlaster.myport.Close();
				}
				else
				{
					this.AppendText(Environment.NewLine);
					this.AppendText("Dump of '" + this.fileName + "' completed successfully!");
					stopWatch.Stop();
					TimeSpan ts = stopWatch.Elapsed;
					string elapsedTime = string.Format("{1:00}:{2:00}.{3:00}", new object[]
					{
						ts.Hours,
						ts.Minutes,
						ts.Seconds,
						ts.Milliseconds / 10
					});
					this.AppendText(Environment.NewLine);
					this.AppendText("Elapsed Time: " + elapsedTime);
					if (!this.dontPlaySound.Checked)
					{
						this.playSimpleSound();
					}
					RetroBlaster.myport.Close();
				}
			}
			// Runs on every path; it closes the port and clears the console flags and busy, so a
			// new job can start.
			RetroBlaster.myport.Close();
			this.isTG16 = false;
			this.isPCE = false;
			this.busy = false;
		}
	}
}
