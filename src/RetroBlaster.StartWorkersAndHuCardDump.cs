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
		private void dumpRomBackground_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			this.progressBar1.BeginInvoke(new Action(delegate
			{
				this.progressBar1.Value = 0;
			}));
		}

		private void dumpRomBackground_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			this.progressBar1.Value = e.ProgressPercentage;
		}

		private void writeSaveBackground_DoWork(object sender, DoWorkEventArgs e)
		{
			bool flag = this.isN64SRAM;
			if (flag)
			{
				this.writeN64SRAMSave(true);
			}
			else
			{
				bool flag2 = this.isN64EEPROM;
				if (flag2)
				{
					this.writeN64EEPROMSave(true);
				}
				else
				{
					bool flag3 = this.isNES;
					if (flag3)
					{
						int num = this.mapperSelected;
						if (num <= 6)
						{
							if (num == 0)
							{
								MessageBox.Show("No SRAM to write - NROM doesn't use SRAM.");
								this.busy = false;
								return;
							}
							if (num == 1)
							{
								this.NES_MMC1_Save_Write(true);
								return;
							}
							if (num == 2)
							{
								MessageBox.Show("No SRAM to write - UxROM doesn't use SRAM.");
								this.busy = false;
								return;
							}
							if (num == 3)
							{
								MessageBox.Show("No SRAM to write - CNROM doesn't use SRAM.");
								this.busy = false;
								return;
							}
							if (num == 4)
							{
								this.NES_MMC3_Save_Write(true);
								return;
							}
							if (num == 5)
							{
								this.NES_MMC5_Save_write(true);
								return;
							}
							if (num == 6)
							{
								this.NES_MMC6_Save_write(true);
								return;
							}
						}
						else
						{
							switch (num)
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
								if (num == 66)
								{
									MessageBox.Show("No SRAM to write - GNROM/MHROM doesn't use SRAM.");
									this.busy = false;
									return;
								}
								if (num == 71)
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

		private void writeRomBackground_DoWork(object sender, DoWorkEventArgs e)
		{
			bool flag = this.isN64Blaster;
			if (flag)
			{
				this.writeN64Blaster2_0(true);
			}
			else
			{
				bool flag2 = this.isN64GameShark;
				if (flag2)
				{
					this.writeN64GameShark(true);
				}
				else
				{
					bool flag3 = this.isNES;
					if (flag3)
					{
						int num = this.mapperSelected;
						if (num <= 6)
						{
							if (num == 0)
							{
								this.NES_NROM_Write(true);
								return;
							}
							if (num == 1)
							{
								this.NES_MMC1_Write(true);
								return;
							}
							if (num == 2)
							{
								this.NES_UxROM_Write(true);
								return;
							}
							if (num == 3)
							{
								this.NES_CNROM_Write(true);
								return;
							}
							if (num == 4)
							{
								this.NES_MMC3_Write(true);
								return;
							}
						}
						else
						{
							switch (num)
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
								switch (num)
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
			RetroBlaster.myport.WriteTimeout = 300000;
			RetroBlaster.myport.ReadTimeout = 300000;
			RetroBlaster.myport.DtrEnable = true;
			RetroBlaster.myport.RtsEnable = true;
		}

		private void Form1_Load(object sender, EventArgs e)
		{
			this.tabControl1.SelectedIndex = Settings.Default.tabIndex;
			bool playSoundbox = Settings.Default.playSoundbox;
			if (playSoundbox)
			{
				this.playsound.Checked = true;
			}
			else
			{
				this.playsound.Checked = false;
			}
			bool tgBitSwap = Settings.Default.tgBitSwap;
			if (tgBitSwap)
			{
				this.TG_BITSWAP.Checked = true;
			}
			else
			{
				this.TG_BITSWAP.Checked = false;
			}
			bool forceCOM = Settings.Default.forceCOM;
			if (forceCOM)
			{
				this.forceCOMToolStripMenuItem.Checked = true;
				this.forceComport = true;
				this.comport = Settings.Default.comName;
			}
			else
			{
				this.forceCOMToolStripMenuItem.Checked = false;
			}
			bool autoUpdate = Settings.Default.autoUpdate;
			if (autoUpdate)
			{
				this.autocheckForUpdatesToolStripMenuItem.Checked = true;
				this.CheckForUpdates();
			}
			else
			{
				this.autocheckForUpdatesToolStripMenuItem.Checked = false;
			}
		}

		private async void CheckForUpdates()
		{
			HttpClient httpClient = new HttpClient();
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			try
			{
				bool flag = this.isMini && this.miniUpdate;
				if (flag)
				{
					string input = Regex.Match(this.currentFirmware, "(\\d+(\\.\\d+)?)|(\\.\\d+)").Value;
					string empotyString = await httpClient.GetStringAsync(Settings.Default.updateServer + "firmversion.txt");
					string newestFwString = Regex.Match(empotyString, "(\\d+(\\.\\d+)?)|(\\.\\d+)").Value;
					double currentFW = Convert.ToDouble(input, System.Globalization.CultureInfo.InvariantCulture);
					bool flag2 = Convert.ToDouble(newestFwString, System.Globalization.CultureInfo.InvariantCulture) > currentFW;
					if (flag2)
					{
						this.miniUpdate = false;
						bool flag3 = MessageBox.Show("A firmware update is available for your RetroBlaster Mini! Would you like to download the update?", "Download Update?", MessageBoxButtons.YesNo) == DialogResult.Yes;
						if (flag3)
						{
							SaveFileDialog s1 = new SaveFileDialog();
							s1.FileName = "RetroBlaster_Mini_fw" + newestFwString + ".bin";
							s1.InitialDirectory = "C:/";
							s1.Filter = "Binary files |*.bin";
							s1.FilterIndex = 1;
							s1.DefaultExt = ".bin";
							s1.AddExtension = true;
							s1.RestoreDirectory = true;
							bool flag4 = s1.ShowDialog() == DialogResult.OK;
							if (flag4)
							{
								bool flag5 = File.Exists(s1.FileName);
								if (flag5)
								{
									File.Delete(s1.FileName);
								}
								string destination = s1.FileName;
								this.fileName = s1.FileName;
								this.filePath = destination;
							}
							else
							{
								httpClient.Dispose();
								return;
							}
							HttpResponseMessage response = await httpClient.GetAsync(Settings.Default.updateServer + "fwupdate.bin");
							response.EnsureSuccessStatusCode();
							using (FileStream fs = new FileStream(this.filePath, FileMode.Append, System.IO.FileAccess.Write))
							{
								await response.Content.CopyToAsync(fs);
							}
							response.Dispose();
							this.updateFirmwareToolStripMenuItem.PerformClick();
							return;
						}
					}
				}
				else
				{
					string ver = await httpClient.GetStringAsync(Settings.Default.updateServer + "softversion.txt");
					int currentVersion = Convert.ToInt16(this.softwareNumber);
					int newestVersion = Convert.ToInt16(ver);
					bool flag6 = newestVersion > currentVersion;
					if (flag6)
					{
						bool flag7 = MessageBox.Show("A new version is available! Would you like to update?", "Update Software?", MessageBoxButtons.YesNo) == DialogResult.Yes;
						if (flag7)
						{
							SaveFileDialog s2 = new SaveFileDialog();
							s2.FileName = "RetroBlaster_v" + newestVersion + ".zip";
							s2.InitialDirectory = "C:/";
							s2.Filter = "Zip files |*.zip";
							s2.FilterIndex = 1;
							s2.DefaultExt = ".zip";
							s2.AddExtension = true;
							s2.RestoreDirectory = true;
							bool flag8 = s2.ShowDialog() == DialogResult.OK;
							if (flag8)
							{
								bool flag9 = File.Exists(s2.FileName);
								if (flag9)
								{
									File.Delete(s2.FileName);
								}
								string destination2 = s2.FileName;
								this.fileName = s2.FileName;
								this.filePath = destination2;
							}
							else
							{
								httpClient.Dispose();
								return;
							}
							HttpResponseMessage response2 = await httpClient.GetAsync(Settings.Default.updateServer + "update.zip");
							response2.EnsureSuccessStatusCode();
							using (FileStream fs2 = new FileStream(this.filePath, FileMode.Append, System.IO.FileAccess.Write))
							{
								await response2.Content.CopyToAsync(fs2);
							}
							response2.Dispose();
							MessageBox.Show("Download complete! Please unzip and launch the new software. This application will now close.");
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
			Settings.Default.tabIndex = this.tabControl1.SelectedIndex;
			bool @checked = this.playsound.Checked;
			if (@checked)
			{
				Settings.Default.playSoundbox = true;
			}
			else
			{
				Settings.Default.playSoundbox = false;
			}
			bool @checked2 = this.TG_BITSWAP.Checked;
			if (@checked2)
			{
				Settings.Default.tgBitSwap = true;
			}
			else
			{
				Settings.Default.tgBitSwap = false;
			}
			bool @checked3 = this.forceCOMToolStripMenuItem.Checked;
			if (@checked3)
			{
				Settings.Default.forceCOM = true;
				Settings.Default.comName = this.comport;
			}
			else
			{
				Settings.Default.forceCOM = false;
			}
			bool @checked4 = this.autocheckForUpdatesToolStripMenuItem.Checked;
			if (@checked4)
			{
				Settings.Default.autoUpdate = true;
			}
			else
			{
				Settings.Default.autoUpdate = false;
			}
			Settings.Default.Save();
		}

		private void SetText(string text)
		{
			bool invokeRequired = this.textBox1.InvokeRequired;
			if (invokeRequired)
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

		private void AppendText(string text)
		{
			bool invokeRequired = this.textBox1.InvokeRequired;
			if (invokeRequired)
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
			SoundPlayer simpleSound = new SoundPlayer(Resources.complete);
			simpleSound.Play();
		}

		private void dump_HuCard(bool enable)
		{
			bool pad = false;
			int eightTestStartAddress = 131072;
			int testByteLength = this.isMini ? 2048 : 512;
			bool cdBios = false;
			bool eightEqual = false;
			bool twentyEight12 = false;
			bool twentyEight21 = false;
			bool twentyEight02 = false;
			bool twentyEight17 = false;
			int sizeCheckingGame = 1048576;
			bool doCheck = !pad;
			bool flag = doCheck;
			if (flag)
			{
				byte[] comparisonArray = new byte[testByteLength];
				byte[] populatedArray = new byte[testByteLength];
				RetroBlaster.myport.Write(this.setupTG16, 0, 1);
				Thread.Sleep(500);
				RetroBlaster.myport.Write(this.readTG16, 0, 1);
				RetroBlaster.myport.Write("0n");
				do
				{
					Thread.Sleep(1);
				}
				while (RetroBlaster.myport.BytesToRead < testByteLength);
				RetroBlaster.myport.Read(comparisonArray, 0, testByteLength);
				bool flag4 = this.isMini;
				if (flag4)
				{
					this.SerialWriteByte(1);
				}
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
					bool flag5 = this.isMini;
					if (flag5)
					{
						this.SerialWriteByte(1);
					}
					bool arraysEqual = populatedArray.SequenceEqual(comparisonArray);
					bool flag6 = arraysEqual;
					if (flag6)
					{
						bool flag7 = eightTestStartAddress == 131072;
						if (flag7)
						{
							eightEqual = true;
							sizeCheckingGame = 131072;
							break;
						}
						else
						{
							bool flag8 = eightTestStartAddress == 262144;
							if (flag8)
							{
								RetroBlaster.myport.Write(this.readTG16, 0, 1);
								RetroBlaster.myport.Write("524288n");
								do
								{
									Thread.Sleep(1);
								}
								while (RetroBlaster.myport.BytesToRead < testByteLength);
								RetroBlaster.myport.Read(populatedArray, 0, testByteLength);
								bool flag19 = this.isMini;
								if (flag19)
								{
									this.SerialWriteByte(1);
								}
								bool arraysEqual6 = populatedArray.SequenceEqual(comparisonArray);
								bool flag20 = arraysEqual6;
								if (flag20)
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
								bool flag9 = eightTestStartAddress == 524288;
								if (flag9)
								{
									RetroBlaster.myport.Write(this.readTG16, 0, 1);
									RetroBlaster.myport.Write("524288n");
									do
									{
										Thread.Sleep(1);
									}
									while (RetroBlaster.myport.BytesToRead < testByteLength);
									RetroBlaster.myport.Read(populatedArray, 0, testByteLength);
									bool flag21 = this.isMini;
									if (flag21)
									{
										this.SerialWriteByte(1);
									}
									bool arraysEqual7 = populatedArray.SequenceEqual(comparisonArray);
									bool flag22 = arraysEqual7;
									if (flag22)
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
						bool flag10 = eightTestStartAddress == 524288 && twentyEight21 == false;
						if (flag10)
						{
							byte[] comparisonArray2 = new byte[testByteLength];
							RetroBlaster.myport.Write(this.readTG16, 0, 1);
							RetroBlaster.myport.Write("786432n");
							do
							{
								Thread.Sleep(1);
							}
							while (RetroBlaster.myport.BytesToRead < testByteLength);
							RetroBlaster.myport.Read(comparisonArray2, 0, testByteLength);
							bool flag22 = this.isMini;
							if (flag22)
							{
								this.SerialWriteByte(1);
							}
							bool arraysEqual2 = comparisonArray2.SequenceEqual(populatedArray);
							bool flag23 = arraysEqual2;
							if (flag23)
							{
								twentyEight21 = true;
								sizeCheckingGame = 786432;
								break;
							}
						}
					}
					eightTestStartAddress += 131072;
				}
				bool flag12 = sizeCheckingGame >= 524288;
				if (flag12)
				{
					RetroBlaster.myport.Write(this.readTG16, 0, 1);
					RetroBlaster.myport.Write((524288 - testByteLength).ToString() + "n");
					do
					{
						Thread.Sleep(1);
					}
					while (RetroBlaster.myport.BytesToRead < testByteLength);
					RetroBlaster.myport.Read(populatedArray, 0, testByteLength);
					bool flag13 = this.isMini;
					if (flag13)
					{
						this.SerialWriteByte(1);
					}
					bool flag14 = (populatedArray[0] == 32 && populatedArray[1] == 78 && populatedArray[2] == 69 && populatedArray[3] == 67 && populatedArray[4] == 32 && populatedArray[5] == 72 && populatedArray[6] == 69) || (populatedArray[0] == 4 && populatedArray[1] == 114 && populatedArray[2] == 162 && populatedArray[3] == 194 && populatedArray[4] == 4 && populatedArray[5] == 18 && populatedArray[6] == 162);
					if (flag14)
					{
						//CD BIOS
						cdBios = true;
						sizeCheckingGame = 2621440;
					}
				}
				bool flag15 = !eightEqual && !twentyEight02 && !twentyEight12 && !twentyEight17 && !twentyEight21 && !cdBios;
				if (flag15)
				{
					sizeCheckingGame = 1048576;
					//1024
				}
			}

			int dumpGame = sizeCheckingGame;

			bool flag25 = !pad;
			bool flag26 = flag25;
			if (flag26)
			{
				this.SetText("Dumping Hucard...");
				RetroBlaster.myport.DiscardInBuffer();
				RetroBlaster.myport.DiscardOutBuffer();
				Stopwatch stopWatch = new Stopwatch();
				stopWatch.Start();
				RetroBlaster.myport.Write(this.setupTG16, 0, 1);
				Thread.Sleep(1000);
				this.progressBar1.BeginInvoke(new Action(delegate
				{
					this.progressBar1.Maximum = dumpGame;
				}));
				this.progressBar1.BeginInvoke(new Action(delegate
				{
					this.progressBar1.Value = 0;
				}));
				byte[] cartArray = new byte[dumpGame];
				bool flag27 = sizeCheckingGame == 393216;
				int readDistance;
				if (flag27)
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
						bool flag28 = this.isMini;
						if (flag28)
						{
							this.SerialWriteByte(1);
						}
					}
					for (readDistance = 524288; readDistance < 655360; readDistance += testByteLength)
					{
						RetroBlaster.myport.Write(this.readTG16, 0, 1);
						RetroBlaster.myport.Write(readDistance.ToString() + "n");
						int readLen2 = testByteLength;
						this.progressBar1.BeginInvoke(new Action(delegate
						{
							this.progressBar1.Value = readDistance - 524288 + 262144;
						}));
						do
						{
							Thread.Sleep(1);
						}
						while (RetroBlaster.myport.BytesToRead < testByteLength);
						RetroBlaster.myport.Read(cartArray, readDistance - 524288 + 262144, readLen2);
						bool flag30 = this.isMini;
						if (flag30)
						{
							this.SerialWriteByte(1);
						}
					}
				}
				else
				{
					bool flag31 = cdBios;
					if (flag31)
					{
						int loopingBank = 0;
						int nextBank = 0;
						for (int i = 0; i < 5; i++)
						{
							bool flag32 = loopingBank != 0;
							if (flag32)
							{
								this.SendUSBCommand(this.changeBankTG16);
								RetroBlaster.myport.Write((8176 + nextBank).ToString() + "n");
								RetroBlaster.myport.Write(255.ToString() + "n");
								nextBank++;
							}
							for (readDistance = 0; readDistance < 524288; readDistance += testByteLength)
							{
								RetroBlaster.myport.Write(this.readTG16, 0, 1);
								bool flag33 = nextBank > 0;
								if (flag33)
								{
									RetroBlaster.myport.Write((readDistance + 524288).ToString() + "n");
								}
								else
								{
									RetroBlaster.myport.Write(readDistance.ToString() + "n");
								}
								int readLen3 = testByteLength;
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
								RetroBlaster.myport.Read(cartArray, readDistance + loopingBank, readLen3);
								bool flag35 = this.isMini;
								if (flag35)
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
						for (readDistance = 0; readDistance < dumpGame; readDistance += testByteLength)
						{
							RetroBlaster.myport.Write(this.readTG16, 0, 1);
							RetroBlaster.myport.Write(readDistance.ToString() + "n");
							int readLen4 = testByteLength;
							this.progressBar1.BeginInvoke(new Action(delegate
							{
								this.progressBar1.Value = readDistance;
							}));
							do
							{
								Thread.Sleep(1);
							}
							while (RetroBlaster.myport.BytesToRead < testByteLength);
							RetroBlaster.myport.Read(cartArray, readDistance, readLen4);
							bool flag37 = this.isMini;
							if (flag37)
							{
								this.SerialWriteByte(1);
							}
						}
					}
				}
				byte[] write = new byte[dumpGame];
				int[] bitswap = new int[dumpGame];
				bool flag38 = this.isTG16;
				if (flag38)
				{
					for (int i = 0; i < dumpGame; i++)
					{
						bitswap[i] = (((int)cartArray[i] & 1) << 7 | ((int)cartArray[i] & 2) << 5 | ((int)cartArray[i] & 4) << 3 | ((int)cartArray[i] & 8) << 1 | ((int)cartArray[i] & 16) >> 1 | ((int)cartArray[i] & 32) >> 3 | ((int)cartArray[i] & 64) >> 5 | ((int)cartArray[i] & 128) >> 7);
					}
					for (int i = 0; i < dumpGame; i++)
					{
						write[i] = Convert.ToByte(bitswap[i]);
					}
				}
				FileStream fileStream = new FileStream(this.filePath, FileMode.Append, System.IO.FileAccess.Write);
				fileStream.Write(this.isTG16 ? write : cartArray, 0, dumpGame);
				fileStream.Flush();
				fileStream.Close();
				this.AppendText("OK!");
				Thread.Sleep(3000);
				bool flag34 = new FileInfo(this.filePath).Length != (long)dumpGame;
				if (flag34)
				{
					this.AppendText(Environment.NewLine);
					this.AppendText("Dump failed! Dump is the wrong size. Disconnect and reconnect the programmer, and try again.");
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
					RetroBlaster.myport.Close();
				}
				else
				{
					this.AppendText(Environment.NewLine);
					this.AppendText("Dump of '" + this.fileName + "' completed successfully!");
					stopWatch.Stop();
					TimeSpan ts2 = stopWatch.Elapsed;
					string elapsedTime2 = string.Format("{1:00}:{2:00}.{3:00}", new object[]
					{
						ts2.Hours,
						ts2.Minutes,
						ts2.Seconds,
						ts2.Milliseconds / 10
					});
					this.AppendText(Environment.NewLine);
					this.AppendText("Elapsed Time: " + elapsedTime2);
					bool flag35 = !this.playsound.Checked;
					if (flag35)
					{
						this.playSimpleSound();
					}
					RetroBlaster.myport.Close();
				}
			}
			RetroBlaster.myport.Close();
			this.isTG16 = false;
			this.isPCE = false;
			this.busy = false;
		}
	}
}
