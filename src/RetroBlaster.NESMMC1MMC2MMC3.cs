/*
 * Dumps and writes NES cartridge data over a serial link for three mapper families: MMC3 save RAM
 * (dump and restore), MMC2 (PRG/CHR dump and flash write) and MMC1 (flash write). Every method
 * drives the shared port myport with one-byte command arrays followed by decimal numbers ending in
 * "n". Before each fixed-size Read, a method polls BytesToRead until the bytes have arrived. The
 * isMini flag picks 2048-byte chunks with a one-byte reply per chunk; otherwise chunks are 512
 * bytes. Progress goes to progressBar1 through BeginInvoke and text through SetText/AppendText.
 * Once past any enable check, the methods finish by closing the port and clearing the isNES and
 * busy flags.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic;

namespace RetroBlaster2._0._1
{
	public partial class RetroBlaster : Form
	{
		/// <summary>
		/// Reads the cart's 8 KB PRG-RAM save into filePath after probing a PRG bank to tell MMC3
		/// from MMC6; the enable parameter is not read.
		/// </summary>
		private void NES_MMC3_Save_Dump(bool enable)
		{
			bool cancelled = false;
			bool isMmc6 = false;
			// Mini hardware answers each request with 2048 bytes, the other board with 512, and
			// every wait loop and Read below expects exactly this many bytes per request.
			int chunkSize = this.isMini ? 2048 : 512;
			if (!cancelled)
			{
				byte[] probe = new byte[chunkSize];
				// Both buffers are emptied so the probe Read sees only the reply to the request
				// that follows.
				RetroBlaster.myport.DiscardInBuffer();
				RetroBlaster.myport.DiscardOutBuffer();
				RetroBlaster.myport.Write(this.setupNES, 0, 1);
				// The MMC3 bank select register is $8000 (32768) and bank data is $8001 (32769);
				// writing 6 then 31 sets bank register R6 to 31.
				RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
				RetroBlaster.myport.Write("32768n");
				RetroBlaster.myport.Write("6n");
				RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
				RetroBlaster.myport.Write("32769n");
				RetroBlaster.myport.Write("31n");
				RetroBlaster.myport.Write(this.setupNES, 0, 1);
				RetroBlaster.myport.Write(this.dumpCamerica, 0, 1);
				// 253952 equals 31 × 8192.
				RetroBlaster.myport.Write("253952n");
				// Polls every millisecond until a whole chunk is buffered, so the single Read call
				// receives the full chunk.
				do
				{
					Thread.Sleep(1);
				}
				while (RetroBlaster.myport.BytesToRead < chunkSize);
				RetroBlaster.myport.Read(probe, 0, chunkSize);
				// A four-byte signature at offsets 10 to 13 of the probe marks the cart as MMC6,
				// which this method turns away with a message.
				if (probe[10] == 83 && probe[11] == 84 && probe[12] == 65 && probe[13] == 82)
				{
					isMmc6 = true;
				}
				// sramSize stays 0 only on the MMC6 path; the MMC3 path uses 8192 bytes.
				int sramSize = 0;
				if (isMmc6)
				{
					cancelled = true;
					SetText("Use the MMC6 option from the dropdown box.");
					RetroBlaster.myport.Close();
				}
				else
				{
					sramSize = 8192;
				}
				if (!cancelled)
				{
					// Append mode adds bytes after whatever filePath already holds, and the size
					// check below measures the whole file.
					FileStream fileStream = new FileStream(this.filePath, FileMode.Append, FileAccess.Write);
					Stopwatch stopwatch = new Stopwatch();
					stopwatch.Start();
					SetText(isMmc6 ? "Dumping MMC6 PRG-RAM..." : "Dumping MMC3 PRG-RAM...");
					RetroBlaster.myport.Write(this.setupNES, 0, 1);
					Thread.Sleep(1000);
					byte[] sram = new byte[sramSize];
					if (isMmc6)
					{
						int address = 0;
						this.progressBar1.BeginInvoke(new Action(delegate()
						{
							this.progressBar1.Maximum = sramSize;
						}));
						this.progressBar1.BeginInvoke(new Action(delegate()
						{
							this.progressBar1.Value = 0;
						}));
						RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
						RetroBlaster.myport.Write("32768n");
						RetroBlaster.myport.Write("32n");
						RetroBlaster.myport.Write(this.setupNES, 0, 1);
						RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
						RetroBlaster.myport.Write("32768n");
						RetroBlaster.myport.Write("32n");
						RetroBlaster.myport.Write(this.setupNES, 0, 1);
						RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
						RetroBlaster.myport.Write("40961n");
						RetroBlaster.myport.Write("32n");
						address = 29184;
						while (address < 29696)
						{
							RetroBlaster.myport.Write(this.readGenericNesSram, 0, 1);
							RetroBlaster.myport.Write(address.ToString() + "n");
							int count = 512;
							this.progressBar1.BeginInvoke(new Action(delegate()
							{
								this.progressBar1.Value = 512;
							}));
							do
							{
								Thread.Sleep(1);
							}
							while (RetroBlaster.myport.BytesToRead < 512);
							RetroBlaster.myport.Read(sram, 0, count);
							address += 512;
						}
						RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
						RetroBlaster.myport.Write("32768n");
						RetroBlaster.myport.Write("32n");
						RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
						RetroBlaster.myport.Write("40961n");
						RetroBlaster.myport.Write("128n");
						address = 28672;
						while (address < 29184)
						{
							RetroBlaster.myport.Write(this.readGenericNesSram, 0, 1);
							RetroBlaster.myport.Write(address.ToString() + "n");
							int count = 512;
							this.progressBar1.BeginInvoke(new Action(delegate()
							{
								this.progressBar1.Value = 1024;
							}));
							do
							{
								Thread.Sleep(1);
							}
							while (RetroBlaster.myport.BytesToRead < 512);
							RetroBlaster.myport.Read(sram, 512, count);
							address += 512;
						}
						RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
						RetroBlaster.myport.Write("32768n");
						RetroBlaster.myport.Write("6n");
						RetroBlaster.myport.Write(this.setupNES, 0, 1);
					}
					else
					{
						// Requests the 8 KB at offsets 0, chunkSize, 2×chunkSize and so on: four
						// 2048-byte reads on mini, sixteen 512-byte reads otherwise. Each chunk is
						// stored at sram[incoming].
						int incoming = 0;
						this.progressBar1.BeginInvoke(new Action(delegate()
						{
							this.progressBar1.Maximum = sramSize;
						}));
						this.progressBar1.BeginInvoke(new Action(delegate()
						{
							this.progressBar1.Value = 0;
						}));
						incoming = 0;
						while (incoming < sramSize)
						{
							RetroBlaster.myport.Write(this.dumpMMC3_SRAM, 0, 1);
							RetroBlaster.myport.Write(incoming.ToString() + "n");
							int count = chunkSize;
							// The lambda captures the variable incoming rather than its current
							// value, so the bar shows whatever incoming holds when the UI thread
							// runs it.
							this.progressBar1.BeginInvoke(new Action(delegate()
							{
								this.progressBar1.Value = incoming;
							}));
							do
							{
								Thread.Sleep(1);
							}
							while (RetroBlaster.myport.BytesToRead < chunkSize);
							RetroBlaster.myport.Read(sram, incoming, count);
							// On mini, a byte of 1 goes back to the device after each chunk has
							// been read.
							if (this.isMini)
							{
								SerialWriteByte(1);
							}
							incoming += chunkSize;
						}
					}
					// All 8192 bytes are written and the stream is closed, so FileInfo below sees
					// the final length.
					fileStream.Write(sram, 0, sram.Length);
					fileStream.Flush();
					fileStream.Close();
					AppendText("done!");
					Thread.Sleep(3000);
					// A file that started empty ends at exactly 8192 bytes; any earlier content
					// makes it longer and sends the flow to the failure message.
					if (new FileInfo(this.filePath).Length != sramSize)
					{
						AppendText(Environment.NewLine);
						AppendText("Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");
						stopwatch.Stop();
						TimeSpan elapsed = stopwatch.Elapsed;
						// The format uses only indices 1 to 3 (minutes, seconds, hundredths), so 1
						// minute 5.437 seconds prints as "01:05.43".
						string timeTaken = string.Format("{1:00}:{2:00}.{3:00}", new object[]
						{
							elapsed.Hours,
							elapsed.Minutes,
							elapsed.Seconds,
							elapsed.Milliseconds / 10
						});
						AppendText(Environment.NewLine);
						AppendText("Elapsed Time: " + timeTaken);
						RetroBlaster.myport.Close();
					}
					else
					{
						AppendText(Environment.NewLine);
						AppendText("Dump of '" + this.fileName + "' completed successfully!");
						stopwatch.Stop();
						TimeSpan elapsed = stopwatch.Elapsed;
						string timeTaken = string.Format("{1:00}:{2:00}.{3:00}", new object[]
						{
							elapsed.Hours,
							elapsed.Minutes,
							elapsed.Seconds,
							elapsed.Milliseconds / 10
						});
						AppendText(Environment.NewLine);
						AppendText("Elapsed Time: " + timeTaken);
						RetroBlaster.myport.Close();
					}
					if (!this.dontPlaySound.Checked)
					{
						playSimpleSound();
					}
				}
			}
			// These flags are cleared on both the MMC6 path and the dump path.
			this.isNES = false;
			this.busy = false;
		}

		/// <summary>
		/// Writes the save held in nesgame into the cart's PRG-RAM, only when enable is true, after
		/// repeating the MMC6 probe used by NES_MMC3_Save_Dump.
		/// </summary>
		private void NES_MMC3_Save_Write(bool enable)
		{
			bool cancelled = false;
			int chunkSize = this.isMini ? 2048 : 512;
			if (enable)
			{
				Stopwatch stopwatch = new Stopwatch();
				stopwatch.Start();
				// Rejects lengths that are not a multiple of 8192, for example 8200 bytes; a
				// 16384-byte file passes, but the mini path below sends only its first 8192 bytes.
				if (this.nesgame.Length % 8192 != 0)
				{
					MessageBox.Show("The selected save is an invalid file size. Size must be 8192 KBytes");
					cancelled = true;
				}
				// The bank setup and probe match the dump's exactly, so the signature test reads
				// the same bytes.
				byte[] probe = new byte[chunkSize];
				RetroBlaster.myport.DiscardInBuffer();
				RetroBlaster.myport.DiscardOutBuffer();
				RetroBlaster.myport.Write(this.setupNES, 0, 1);
				RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
				RetroBlaster.myport.Write("32768n");
				RetroBlaster.myport.Write("6n");
				RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
				RetroBlaster.myport.Write("32769n");
				RetroBlaster.myport.Write("31n");
				RetroBlaster.myport.Write(this.setupNES, 0, 1);
				RetroBlaster.myport.Write(this.dumpCamerica, 0, 1);
				RetroBlaster.myport.Write("253952n");
				do
				{
					Thread.Sleep(1);
				}
				while (RetroBlaster.myport.BytesToRead < chunkSize);
				RetroBlaster.myport.Read(probe, 0, chunkSize);
				if (probe[10] == 83 && probe[11] == 84 && probe[12] == 65 && probe[13] == 82)
				{
					cancelled = true;
					SetText("MMC6 SRAM support not yet available.");
				}
				if (!cancelled)
				{
					SetText("Writing PRG-RAM, please wait...");
					// Mini sends four 2048-byte blocks at offsets 0, 2048, 4096 and 6144, and
					// blocks on ReadChar for a one-character reply after each.
					if (this.isMini)
					{
						RetroBlaster.myport.Write(this.setup_MMC3, 0, 1);
						RetroBlaster.myport.Write(this.writeMMC3_SRAM, 0, 1);
						for (int offset = 0; offset < 8192; offset += 2048)
						{
							RetroBlaster.myport.Write(this.nesgame, offset, 2048);
							RetroBlaster.myport.ReadChar();
						}
					}
					else
					{
						RetroBlaster.myport.DiscardOutBuffer();
						this.progressBar1.BeginInvoke(new Action(delegate()
						{
							this.progressBar1.Maximum = this.nesgame.Length;
						}));
						// The other board receives setup_MMC3, a one-second pause, the write
						// command and then the whole save in a single Write.
						RetroBlaster.myport.Write(this.setup_MMC3, 0, 1);
						Thread.Sleep(1000);
						RetroBlaster.myport.Write(this.writeMMC3_SRAM, 0, 1);
						RetroBlaster.myport.Write(this.nesgame, 0, this.nesgame.Length);
						this.progressBar1.BeginInvoke(new Action(delegate()
						{
							this.progressBar1.Value = 0;
						}));
						// This loop only paces the bar, one step per millisecond sleep up to
						// nesgame.Length (8192 steps for a normal save); it reads nothing from the
						// device.
						int position = 0;
						while (position < this.nesgame.Length)
						{
							Thread.Sleep(1);
							this.progressBar1.BeginInvoke(new Action(delegate()
							{
								this.progressBar1.Value = position;
							}));
							position = position + 1;
						}
					}
					AppendText(Environment.NewLine);
					AppendText("Write completed successfully!");
					AppendText(Environment.NewLine);
					AppendText("Finished writing '" + this.fileName + "'");
					RetroBlaster.myport.Close();
					stopwatch.Stop();
					TimeSpan elapsed = stopwatch.Elapsed;
					string timeTaken = string.Format("{1:00}:{2:00}.{3:00}", new object[]
					{
						elapsed.Hours,
						elapsed.Minutes,
						elapsed.Seconds,
						elapsed.Milliseconds / 10
					});
					AppendText(Environment.NewLine);
					AppendText("Elapsed Time: " + timeTaken);
					if (!this.dontPlaySound.Checked)
					{
						playSimpleSound();
					}
				}
				else
				{
					// On either rejection the message is already shown, so only the port is closed
					// here.
					RetroBlaster.myport.Close();
				}
				this.isNES = false;
				this.busy = false;
			}
		}

		/// <summary>
		/// Targets flashing an MMC2 image from nesgame onto a writable cart; enable is not read. It
		/// first sets the MMC2 bank registers, then reads a chip ID and goes further only for
		/// listed IDs.
		/// </summary>
		private void NES_MMC2_Write(bool enable)
		{
			Stopwatch stopwatch = new Stopwatch();
			stopwatch.Start();
			bool cancelled = true;
			RetroBlaster.myport.Write(this.setupNES, 0, 1);
			// MMC2 registers: $A000 (40960) selects the PRG bank; $B000, $C000, $D000 and $E000
			// (45056, 49152, 53248, 57344) select CHR banks. Each write is followed by a 10 ms
			// pause.
			RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
			RetroBlaster.myport.Write("40960n");
			RetroBlaster.myport.Write("0n");
			Thread.Sleep(10);
			RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
			RetroBlaster.myport.Write("45056n");
			RetroBlaster.myport.Write("2n");
			Thread.Sleep(10);
			RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
			RetroBlaster.myport.Write("49152n");
			RetroBlaster.myport.Write("2n");
			Thread.Sleep(10);
			RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
			RetroBlaster.myport.Write("53248n");
			RetroBlaster.myport.Write("5n");
			Thread.Sleep(10);
			RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
			RetroBlaster.myport.Write("57344n");
			RetroBlaster.myport.Write("5n");
			Thread.Sleep(10);
			// idPRG_NROM asks for the flash chip ID; after one second the reply byte is formatted
			// as uppercase hex, so 182 becomes "B6".
			RetroBlaster.myport.Write(this.idPRG_NROM, 0, 1);
			Thread.Sleep(1000);
			int chipId = RetroBlaster.myport.ReadByte();
			string chip = chipId.ToString("X");
			// Only these six hex strings count as a writable cart; any other ID shows the
			// not-recognized message.
			if (chip == "B6" || chip == "B5" || chip == "B7" || chip == "D7" || chip == "20" || chip == "A4")
			{
				if (!cancelled)
				{
					// Header byte 6 must be 144, the same value NES_MMC2_dump writes into its
					// header.
					if (this.nesgame[6] == 144)
					{
						SetText("Erasing cart, please wait...");
						// Two erase commands go out back to back, and a single reply character of
						// 1 means the erase succeeded.
						RetroBlaster.myport.Write(this.eraseChrMMC4, 0, 1);
						RetroBlaster.myport.Write(this.erasePRG_AxROM, 0, 1);
						if (RetroBlaster.myport.ReadChar() != 1)
						{
							AppendText(Environment.NewLine);
							AppendText("Erase Failed");
							cancelled = true;
						}
						else
						{
							AppendText(Environment.NewLine);
							AppendText("Erase Successful");
						}
					}
					else
					{
						SetText("This game is not NES MMC2 mapper. Please select an MMC4 game.");
						cancelled = true;
					}
					if (!cancelled)
					{
						AppendText(Environment.NewLine);
						AppendText("Writing MMC2 cart, please wait...");
						RetroBlaster.myport.DiscardOutBuffer();
						// Header byte 4 counts 16 KB PRG units and byte 5 counts 8 KB CHR units;
						// prgBanks is in 8 KB, so a byte-4 value of 8 gives 131072 bytes and 16
						// banks.
						int prgSize = Convert.ToInt16(this.nesgame[4]) * 16384;
						int chrSize = Convert.ToInt16(this.nesgame[5]) * 8192;
						int prgBanks = prgSize / 8192;
						this.progressBar1.BeginInvoke(new Action(delegate()
						{
							this.progressBar1.Maximum = 100;
						}));
						this.progressBar1.BeginInvoke(new Action(delegate()
						{
							this.progressBar1.Value = 10;
						}));
						AppendText(Environment.NewLine);
						AppendText("Writing PRG...");
						RetroBlaster.myport.Write(this.writePrgMMC2, 0, 1);
						RetroBlaster.myport.Write(prgBanks.ToString() + "n");
						// PRG starts right after the 16-byte header and CHR right after PRG, hence
						// offsets 16 and 16 + prgSize.
						RetroBlaster.myport.Write(this.nesgame, 16, prgSize);
						AppendText("done!");
						this.progressBar1.BeginInvoke(new Action(delegate()
						{
							this.progressBar1.Value = 65;
						}));
						AppendText(Environment.NewLine);
						AppendText("Writing CHR...");
						RetroBlaster.myport.Write(this.writeChrMMC4, 0, 1);
						RetroBlaster.myport.Write(this.nesgame, 16 + prgSize, chrSize);
						this.progressBar1.BeginInvoke(new Action(delegate()
						{
							this.progressBar1.Value = 99;
						}));
						Thread.Sleep(1000);
						this.progressBar1.BeginInvoke(new Action(delegate()
						{
							this.progressBar1.Value = 100;
						}));
						AppendText("done!");
						stopwatch.Stop();
						AppendText(Environment.NewLine);
						AppendText("Finished writing '" + this.fileName + "'");
						TimeSpan elapsed = stopwatch.Elapsed;
						string timeTaken = string.Format("{1:00}:{2:00}.{3:00}", new object[]
						{
							elapsed.Hours,
							elapsed.Minutes,
							elapsed.Seconds,
							elapsed.Milliseconds / 10
						});
						AppendText(Environment.NewLine);
						AppendText("Elapsed Time: " + timeTaken);
						if (!this.dontPlaySound.Checked)
						{
							playSimpleSound();
						}
						this.busy = false;
					}
				}
			}
			else
			{
				SetText("NES Blaster not recognized. Normal game carts cannot be rewritten!");
				cancelled = true;
			}
			// The message, flag reset and port close run on every path through the method, after
			// success as well as failure.
			SetText("Please use the 'MMC Blaster Lite' option for writing MMC2 games.");
			this.busy = false;
			RetroBlaster.myport.Close();
			this.isNES = false;
		}

		/// <summary>
		/// Dumps an MMC2 cart to filePath as a 16-byte header followed by PRG and then CHR; enable
		/// is not read. Sizes come from PRGSIZE/CHRSIZE when gameFound is set, otherwise from two
		/// input boxes in KB.
		/// </summary>
		private void NES_MMC2_dump(bool enable)
		{
			bool cancelled = false;
			string prgInput = "0";
			string chrInput = "0";
			int chunkSize = this.isMini ? 2048 : 512;
			if (!this.gameFound)
			{
				prgInput = Interaction.InputBox("Please enter the PRG file size, in KBytes.", "PRG File Size", "", -1, -1);
				chrInput = Interaction.InputBox("Please enter the CHR file size, in KBytes.", "CHR File Size", "", -1, -1);
				// A blank or cancelled input box returns an empty string, which stops the dump
				// before any port traffic except the close.
				if (string.IsNullOrEmpty(prgInput) || string.IsNullOrEmpty(chrInput))
				{
					cancelled = true;
					RetroBlaster.myport.Close();
					MessageBox.Show("Input boxes cannot be left blank.");
				}
			}
			if (!cancelled)
			{
				RetroBlaster.myport.DiscardInBuffer();
				RetroBlaster.myport.DiscardOutBuffer();
				// Values are in KB; Convert.ToInt16 throws FormatException for text that is not a
				// number.
				int chrKBytes = this.gameFound ? this.CHRSIZE / 1024 : Convert.ToInt16(chrInput);
				int prgKBytes = this.gameFound ? this.PRGSIZE / 1024 : Convert.ToInt16(prgInput);
				// Header counts: PRG in 16 KB units and CHR in 8 KB units, so 128 KB of each gives
				// 8 and 16. Convert.ToByte throws if a count exceeds 255.
				int prgBanks = prgKBytes / 16;
				int chrBanks = chrKBytes / 8;
				byte prgBankCount = Convert.ToByte(prgBanks);
				byte chrBankCount = Convert.ToByte(chrBanks);
				// Bytes 4 and 5 take the bank counts, byte 6 is 144 (the value NES_MMC2_Write
				// checks), and bytes 7 to 15 are zero.
				byte[] header = new byte[]
				{
					78,
					69,
					83,
					26,
					prgBankCount,
					chrBankCount,
					144,
					0,
					0,
					0,
					0,
					0,
					0,
					0,
					0,
					0
				};
				// The header is written and flushed first, so the file holds 16 bytes before any
				// PRG data.
				FileStream fileStream = new FileStream(this.filePath, FileMode.Append, FileAccess.Write);
				fileStream.Write(header, 0, header.Length);
				fileStream.Flush();
				Stopwatch stopwatch = new Stopwatch();
				stopwatch.Start();
				SetText("Dumping PRG...");
				RetroBlaster.myport.Write(this.setupNES, 0, 1);
				Thread.Sleep(1000);
				int incoming = 0;
				int prgfileSize = prgKBytes * 1024;
				int chrfileSize = chrKBytes * 1024;
				byte[] prgData = new byte[prgfileSize];
				byte[] chrData = new byte[chrfileSize];
				// The bar spans PRG plus CHR bytes, so CHR progress below is offset by
				// prgfileSize.
				this.progressBar1.BeginInvoke(new Action(delegate()
				{
					this.progressBar1.Maximum = prgfileSize + chrfileSize;
				}));
				this.progressBar1.BeginInvoke(new Action(delegate()
				{
					this.progressBar1.Value = 0;
				}));
				int bank = 0;
				int chrBankRegister;
				int latchAddress;
				int count;
				{
					int fullFile = 0;
					// PRG is read in 8 KB banks. Before every chunk the bank number is rewritten
					// to $A000, then the chunk at offset incoming is requested and stored at
					// fullFile + incoming. For 128 KB this covers banks 0 to 15.
					while (fullFile < prgfileSize)
					{
						incoming = 0;
						while (incoming < 8192)
						{
							RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
							RetroBlaster.myport.Write("40960n");
							RetroBlaster.myport.Write(bank.ToString() + "n");
							RetroBlaster.myport.Write(this.dumpCamerica, 0, 1);
							RetroBlaster.myport.Write(incoming.ToString() + "n");
							count = chunkSize;
							this.progressBar1.BeginInvoke(new Action(delegate()
							{
								this.progressBar1.Value = fullFile + incoming;
							}));
							do
							{
								Thread.Sleep(1);
							}
							while (RetroBlaster.myport.BytesToRead < chunkSize);
							RetroBlaster.myport.Read(prgData, incoming + fullFile, count);
							if (this.isMini)
							{
								SerialWriteByte(1);
							}
							incoming += chunkSize;
						}
						bank++;
						fullFile += 8192;
					}
				}
				fileStream.Write(prgData, 0, prgData.Length);
				fileStream.Flush();
				AppendText("done!");
				// Setup is sent again, with a one-second pause, between the PRG and CHR phases.
				RetroBlaster.myport.Write(this.setupNES, 0, 1);
				Thread.Sleep(1000);
				AppendText(Environment.NewLine);
				AppendText("Dumping CHR...");
				bank = 0;
				// CHR is read in 4 KB banks, with the same bank number written to $B000 and to
				// $C000 (chrBankRegister + 4096). That way the lower pattern window shows that
				// bank whichever MMC2 latch state is active.
				chrBankRegister = 45056;
				latchAddress = 4072;
				{
					int fullFile = 0;
					while (fullFile < chrfileSize)
					{
						// Only the non-mini board first reads latchAddress 4072 ($0FE8) through
						// genericReadNES before setting the banks.
						if (!this.isMini)
						{
							RetroBlaster.myport.Write(this.genericReadNES, 0, 1);
							RetroBlaster.myport.Write(latchAddress.ToString() + "n");
						}
						RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
						RetroBlaster.myport.Write(chrBankRegister.ToString() + "n");
						RetroBlaster.myport.Write(bank.ToString() + "n");
						RetroBlaster.myport.Write(this.writeBankNES, 0, 1);
						RetroBlaster.myport.Write((chrBankRegister + 4096).ToString() + "n");
						RetroBlaster.myport.Write(bank.ToString() + "n");
						incoming = 0;
						// Each 4 KB bank is read in 512-byte pieces on both boards; mini is sent
						// the start and end offsets, the other board only the start. 128 KB of CHR
						// means 32 banks of 8 reads each.
						while (incoming < 4096)
						{
							RetroBlaster.myport.Write(this.readBankNES, 0, 1);
							RetroBlaster.myport.Write(incoming.ToString() + "n");
							if (this.isMini)
							{
								RetroBlaster.myport.Write((incoming + 512).ToString() + "n");
							}
							count = 512;
							this.progressBar1.BeginInvoke(new Action(delegate()
							{
								this.progressBar1.Value = prgfileSize + fullFile + incoming;
							}));
							do
							{
								Thread.Sleep(1);
							}
							while (RetroBlaster.myport.BytesToRead < 512);
							RetroBlaster.myport.Read(chrData, incoming + fullFile, count);
							if (this.isMini)
							{
								SerialWriteByte(1);
							}
							incoming += 512;
						}
						bank++;
						fullFile += 4096;
					}
				}
				fileStream.Write(chrData, 0, chrData.Length);
				fileStream.Flush();
				fileStream.Close();
				AppendText("done!");
				Thread.Sleep(3000);
				// The expected length is header plus PRG plus CHR, for example 16 + 131072 +
				// 131072 = 262160.
				if (new FileInfo(this.filePath).Length != prgfileSize + chrfileSize + 16)
				{
					AppendText(Environment.NewLine);
					AppendText("Dump failed! File is the wrong size. Make sure you selected the right mapper and PRG/CHR sizes.");
					stopwatch.Stop();
					TimeSpan elapsed = stopwatch.Elapsed;
					string timeTaken = string.Format("{1:00}:{2:00}.{3:00}", new object[]
					{
						elapsed.Hours,
						elapsed.Minutes,
						elapsed.Seconds,
						elapsed.Milliseconds / 10
					});
					AppendText(Environment.NewLine);
					AppendText("Elapsed Time: " + timeTaken);
					RetroBlaster.myport.Close();
				}
				else
				{
					AppendText(Environment.NewLine);
					AppendText("Dump of '" + this.fileName + "' completed successfully!");
					stopwatch.Stop();
					TimeSpan elapsed = stopwatch.Elapsed;
					string timeTaken = string.Format("{1:00}:{2:00}.{3:00}", new object[]
					{
						elapsed.Hours,
						elapsed.Minutes,
						elapsed.Seconds,
						elapsed.Milliseconds / 10
					});
					AppendText(Environment.NewLine);
					AppendText("Elapsed Time: " + timeTaken);
					RetroBlaster.myport.Close();
				}
			}
			// The sound and flag reset also run on the blank-input path.
			if (!this.dontPlaySound.Checked)
			{
				playSimpleSound();
			}
			this.isNES = false;
			this.busy = false;
		}

		/// <summary>
		/// Flashes an MMC1 image from nesgame onto a writable cart when enable is true. The chip ID
		/// read through idPRG_MMC1 picks the erase command, the PRG block count and the data
		/// layout.
		/// </summary>
		private void NES_MMC1_Write(bool enable)
		{
			if (enable)
			{
				bool cancelled = true;
				RetroBlaster.myport.Write(this.idPRG_MMC1, 0, 1);
				Thread.Sleep(1000);
				int chipId = RetroBlaster.myport.ReadByte();
				string chip = chipId.ToString("X");
				// The same six IDs as in NES_MMC2_Write count as a writable cart.
				if (chip != "B6" && chip != "B5" && chip != "B7" && chip != "D7" && chip != "20" && chip != "A4")
				{
					SetText("NES Blaster not recognized. Normal game carts cannot be rewritten!");
					cancelled = true;
				}
				else
				{
					Stopwatch stopwatch = new Stopwatch();
					stopwatch.Start();
					// The loop serves as a breakable block: every path inside ends in break, so
					// the body runs at most once.
					while (!cancelled)
					{
						byte mapper = this.nesgame[6];
						int prgSize = Convert.ToInt16(this.nesgame[4]) * 16384;
						int chrSize = Convert.ToInt16(this.nesgame[5]) * 8192;
						// Header byte 6 values from 16 to 31 are accepted as MMC1.
						if (mapper >= 16 && mapper < 32)
						{
							SetText("Erasing cart, please wait...");
							// B5, B6, B7 and D7 chips erase PRG and CHR when the image has CHR, or
							// PRG only when chrSize is 0. IDs 20 and A4 reach the else branch and
							// stop.
							if ((chip == "B6" || chip == "B5" || chip == "B7" || chip == "D7") && chrSize > 0)
							{
								RetroBlaster.myport.Write(this.setup_MMC1, 0, 1);
								RetroBlaster.myport.Write(this.erasePRGCHR_MMC1, 0, 1);
							}
							else if ((chip == "B7" || chip == "D7" || chip == "B6" || chip == "B5") && chrSize == 0)
							{
								RetroBlaster.myport.Write(this.setup_MMC1, 0, 1);
								RetroBlaster.myport.Write(this.erasePRG_MMC1, 0, 1);
							}
							else
							{
								SetText("Chip ID " + chip + " not recognized. Please replug USB and Blaster cartridge and try again.");
								break;
							}
							if (RetroBlaster.myport.ReadChar() != 1)
							{
								AppendText(Environment.NewLine);
								AppendText("Erase Failed");
								break;
							}
							AppendText(Environment.NewLine);
							AppendText("Erase Successful");
						}
						else
						{
							SetText("This game is not NES MMC1 mapper. Please select an MMC1 game.");
							break;
						}
						AppendText(Environment.NewLine);
						AppendText("Writing MMC1 cart, please wait...");
						RetroBlaster.myport.DiscardOutBuffer();
						// prgBlocks counts 32 KB blocks per PRG write: 4 on B5 (131072 bytes), 8
						// otherwise (262144 bytes).
						int prgBlocks;
						if (chip == "B5")
						{
							prgBlocks = 4;
						}
						else
						{
							prgBlocks = 8;
						}
						this.progressBar1.BeginInvoke(new Action(delegate()
						{
							this.progressBar1.Maximum = 100;
						}));
						if (chip == "B5" || chip == "B6")
						{
							// Images under 128 KB are mirrored to fill the chip: PRG repeated 16
							// times and CHR 32 times into 1 MB buffers, so 32 KB of PRG fills 512
							// KB. Only 131072 CHR bytes and 32768 × prgBlocks PRG bytes are sent.
							if (prgSize < 131072 && chrSize < 131072)
							{
								byte[] prgData = new byte[1048576];
								for (int i = 0; i < 16; i++)
								{
									Array.ConstrainedCopy(this.nesgame, 16, prgData, i * prgSize, prgSize);
								}
								byte[] chrData = new byte[1048576];
								for (int j = 0; j < 32; j++)
								{
									Array.ConstrainedCopy(this.nesgame, prgSize + 16, chrData, j * chrSize, chrSize);
								}
								AppendText(Environment.NewLine);
								AppendText("Writing CHR...");
								RetroBlaster.myport.Write(this.setup_MMC1, 0, 1);
								RetroBlaster.myport.Write(this.writeCHR_MMC1, 0, 1);
								RetroBlaster.myport.Write(chrData, 0, 131072);
								this.progressBar1.BeginInvoke(new Action(delegate()
								{
									this.progressBar1.Value = 50;
								}));
								AppendText("done!");
								RetroBlaster.myport.Write(this.setup_MMC1, 0, 1);
								AppendText(Environment.NewLine);
								AppendText("Writing PRG...");
								RetroBlaster.myport.Write(this.writePRG_MMC1, 0, 1);
								RetroBlaster.myport.Write(prgBlocks.ToString() + "n");
								RetroBlaster.myport.Write(prgData, 0, 32768 * prgBlocks);
								this.progressBar1.BeginInvoke(new Action(delegate()
								{
									this.progressBar1.Value = 100;
								}));
								AppendText("done!");
							}
							else if (prgSize == 131072 && chrSize == 131072)
							{
								// For 128 KB of PRG and 128 KB of CHR, three PRG copies fill 384
								// KB of the buffer, and CHR is taken from offset 131088 (16 +
								// 131072).
								byte[] prgData = new byte[524288];
								for (int k = 0; k < 3; k++)
								{
									Array.ConstrainedCopy(this.nesgame, 16, prgData, k * prgSize, prgSize);
								}
								byte[] chrData = new byte[131072];
								Array.ConstrainedCopy(this.nesgame, 131088, chrData, 0, 131072);
								AppendText(Environment.NewLine);
								AppendText("Writing CHR...");
								RetroBlaster.myport.Write(this.writeCHR_MMC1, 0, 1);
								RetroBlaster.myport.Write(chrData, 0, chrData.Length);
								this.progressBar1.BeginInvoke(new Action(delegate()
								{
									this.progressBar1.Value = 50;
								}));
								AppendText("done!");
								AppendText(Environment.NewLine);
								AppendText("Writing PRG...");
								RetroBlaster.myport.Write(this.writePRG_MMC1, 0, 1);
								RetroBlaster.myport.Write(prgBlocks.ToString() + "n");
								RetroBlaster.myport.Write(prgData, 0, 32768 * prgBlocks);
								this.progressBar1.BeginInvoke(new Action(delegate()
								{
									this.progressBar1.Value = 100;
								}));
								AppendText("done!");
							}
							else if (prgSize == 262144 && chrSize == 131072)
							{
								// PRG of 256 KB is copied twice to fill 512 KB, and CHR is taken
								// from offset 262160 (16 + 262144).
								byte[] prgData = new byte[524288];
								byte[] chrData = new byte[262144];
								Array.ConstrainedCopy(this.nesgame, 262160, chrData, 0, 131072);
								Array.ConstrainedCopy(this.nesgame, 16, prgData, 0, 262144);
								Array.ConstrainedCopy(this.nesgame, 16, prgData, 262144, 262144);
								RetroBlaster.myport.Write(this.setup_MMC1, 0, 1);
								AppendText(Environment.NewLine);
								AppendText("Writing CHR...");
								RetroBlaster.myport.Write(this.writeCHR_MMC1, 0, 1);
								RetroBlaster.myport.Write(chrData, 0, chrData.Length);
								this.progressBar1.BeginInvoke(new Action(delegate()
								{
									this.progressBar1.Value = 50;
								}));
								RetroBlaster.myport.DiscardOutBuffer();
								AppendText("done!");
								RetroBlaster.myport.Write(this.setup_MMC1, 0, 1);
								AppendText(Environment.NewLine);
								AppendText("Writing PRG...");
								RetroBlaster.myport.Write(this.writePRG_MMC1, 0, 1);
								RetroBlaster.myport.Write(prgBlocks.ToString() + "n");
								RetroBlaster.myport.Write(prgData, 0, 32768 * prgBlocks);
								this.progressBar1.BeginInvoke(new Action(delegate()
								{
									this.progressBar1.Value = 100;
								}));
								AppendText("done!");
							}
							else if (chrSize == 0)
							{
								// Images without CHR: 128 KB of PRG is mirrored three times, 256
								// KB is used once; other PRG sizes write nothing in this branch.
								if (prgSize == 131072)
								{
									byte[] prgData = new byte[524288];
									for (int l = 0; l < 3; l++)
									{
										Array.ConstrainedCopy(this.nesgame, 16, prgData, l * prgSize, prgSize);
									}
									AppendText(Environment.NewLine);
									AppendText("Writing PRG...");
									RetroBlaster.myport.Write(this.writePRG_MMC1, 0, 1);
									RetroBlaster.myport.Write(prgBlocks.ToString() + "n");
									RetroBlaster.myport.Write(prgData, 0, 32768 * prgBlocks);
									AppendText("done!");
								}
								else if (prgSize == 262144)
								{
									byte[] prgData = new byte[524288];
									for (int m = 0; m < 1; m++)
									{
										Array.ConstrainedCopy(this.nesgame, 16, prgData, m * prgSize, prgSize);
									}
									Array.ConstrainedCopy(this.nesgame, 16, prgData, 0, 262144);
									RetroBlaster.myport.Write(this.setup_MMC1, 0, 1);
									AppendText(Environment.NewLine);
									AppendText("Writing PRG...");
									RetroBlaster.myport.Write(this.writePRG_MMC1, 0, 1);
									RetroBlaster.myport.Write(prgBlocks.ToString() + "n");
									RetroBlaster.myport.Write(prgData, 0, 32768 * prgBlocks);
									this.progressBar1.BeginInvoke(new Action(delegate()
									{
										this.progressBar1.Value = 40;
									}));
									AppendText("done!");
								}
							}
							else
							{
								// Any other size pair shows a message box and then continues to
								// the finish text below.
								MessageBox.Show("Unexpected PRG or CHR size.");
							}
						}
						else if (chrSize > 0 || prgSize != 524288)
						{
							AppendText(Environment.NewLine);
							AppendText("Cannot write that game on a MMC1 board with 512KB of PRG-ROM. 512KB Only for SUROM,SXROM games.");
							AppendText(Environment.NewLine);
							AppendText("Writing Cancelled.");
							break;
						}
						else
						{
							// The 512 KB image goes out in two 256 KB halves: writeSXROM_MMC1_lo
							// with bytes 0 to 262143, then writeSXROM_MMC1_hi with bytes from
							// 262144. Each half is 32768 × 8 bytes.
							byte[] prgData = new byte[524288];
							Array.ConstrainedCopy(this.nesgame, 16, prgData, 0, 524288);
							AppendText(Environment.NewLine);
							AppendText("Writing PRG...");
							RetroBlaster.myport.Write(this.writeSXROM_MMC1_lo, 0, 1);
							RetroBlaster.myport.Write(this.writePRG_MMC1, 0, 1);
							RetroBlaster.myport.Write(prgBlocks.ToString() + "n");
							RetroBlaster.myport.Write(prgData, 0, 32768 * prgBlocks);
							this.progressBar1.BeginInvoke(new Action(delegate()
							{
								this.progressBar1.Value = 50;
							}));
							RetroBlaster.myport.Write(this.writeSXROM_MMC1_hi, 0, 1);
							RetroBlaster.myport.Write(this.writePRG_MMC1, 0, 1);
							RetroBlaster.myport.Write(prgBlocks.ToString() + "n");
							RetroBlaster.myport.Write(prgData, 262144, 32768 * prgBlocks);
							this.progressBar1.BeginInvoke(new Action(delegate()
							{
								this.progressBar1.Value = 100;
							}));
							AppendText("done!");
						}
						stopwatch.Stop();
						AppendText(Environment.NewLine);
						AppendText("Finished writing '" + this.fileName + "'");
						TimeSpan elapsed = stopwatch.Elapsed;
						string timeTaken = string.Format("{1:00}:{2:00}.{3:00}", new object[]
						{
							elapsed.Hours,
							elapsed.Minutes,
							elapsed.Seconds,
							elapsed.Milliseconds / 10
						});
						AppendText(Environment.NewLine);
						AppendText("Elapsed Time: " + timeTaken);
						if (!this.dontPlaySound.Checked)
						{
							playSimpleSound();
						}
						this.busy = false;
						break;
					}
				}
				// These closing steps run after the loop on every enabled path, including a
				// completed write.
				SetText("Please use the 'MMC Blaster Lite' option for writing MMC1 games.");
				this.busy = false;
				RetroBlaster.myport.Close();
				this.isNES = false;
			}
		}
	}
}
