using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace RetroBlaster2._0._1
{
	public partial class RetroBlaster : Form
	{
		private void dumpRomBackground_DoWork(object sender, DoWorkEventArgs e)
		{
			if (this.isN64ROM)
			{
				this.dumpN64ROM(true);
			}
			else
			{
				if (this.isN64GameShark)
				{
					this.dumpN64GameShark(true);
				}
				else
				{
					if (this.isNES)
					{
						switch (this.mapperSelected)
						{
						case 0:
							this.NES_NROM_Dump(true);
							return;
						case 1:
							this.NES_MMC1_dump(true);
							return;
						case 2:
							this.NES_UxROM_dump(true);
							return;
						case 3:
							this.NES_CNROM_Dump(true);
							return;
						case 4:
							this.NES_MMC3_Dump(true);
							return;
						case 5:
							this.NES_MMC5_dump(true);
							return;
						case 6:
							this.NES_MMC6_Dump(true);
							return;
						case 7:
							this.NES_AxROM_dump(true);
							return;
						case 9:
							this.NES_MMC2_dump(true);
							return;
						case 10:
							this.NES_MMC4_dump(true);
							return;
						case 11:
							this.NES_CDREAMS_dump(true);
							return;
						case 19:
							this.NES_MAP19_dump(true);
							return;
						case 22:
							this.NES_VRC2_dump(true);
							return;
						case 24:
							this.NES_VRC6_dump(true);
							return;
						case 25:
							this.NES_VRC4_dump(true);
							return;
						case 30:
							this.dump_NESMAKER(true);
							return;
						case 34:
							this.NES_BNROM_dump(true);
							return;
						case 66:
							this.NES_MHROM_dump(true);
							return;
						case 69:
							this.NES_MAP69_dump(true);
							return;
						case 71:
							this.NES_Camerica_dump(true);
							return;
						case 85:
							this.NES_VRC7_dump(true);
							return;
						case 162:
						case 163:
							this.NES_MAP163_dump(true);
							return;
						case 206:
							this.NES_Mapper206_dump(true);
							return;
						case 470:
							this.NES_MAP470_dump(true);
							return;
						case 9999:
							this.NES_CUSTOM_DUMP(true);
							return;
						}
					}
					else if (this.isSNES)
					{
						this.dump_SNES_ROM(true);
					}
					else if (this.isSegaMD)
					{
						this.dumpSegaMD(true);
					}
					else if (this.isGBC)
					{
						this.dump_GBC_ROM(true);
					}
					else if (this.isGBA)
					{
						this.dump_GBA_ROM(true);
					}
					else if (this.isTG16 || this.isPCE)
					{
						// One routine reads both; isTG16 makes it bit-swap the data.
						this.dump_HuCard(true);
					}
				}
			}
		}

		private void dumpSaveBackground_DoWork(object sender, DoWorkEventArgs e)
		{
			if (this.isN64SRAM)
			{
				this.dumpN64SRAMSave(true);
			}
			else
			{
				if (this.isN64EEPROM)
				{
					this.dumpN64EEPROMSave(true);
				}
				else
				{
					if (this.isNES)
					{
						switch (this.mapperSelected)
						{
						case 1:
							this.NES_MMC1_Save_dump(true);
							return;
						case 4:
							this.NES_MMC3_Save_Dump(true);
							return;
						case 6:
							this.NES_MMC6_Save_dump(true);
							return;
						case 10:
							this.NES_MMC4_Save_dump(true);
							return;
						case 9999:
							this.NES_CUSTOM_SRAM_DUMP(true);
							return;
						}
					}
					else if (this.isGBA)
					{
						this.dump_GBA_SRAM(true);
					}
					else if (this.isGBAEEPROM)
					{
						this.dump_GBA_EEPROM(true);
					}
					else if (this.isGBAFlash)
					{
						this.dump_GBA_Flash(true);
					}
					else if (this.isGBC)
					{
						this.dump_GBC_SRAM(true);
					}
					else if (this.isN64FlashRAM)
					{
						this.dumpN64FlashRAMSave(true);
					}
					else if (this.isSNES)
					{
						this.dump_SNES_SRAM(true);
					}
					else if (this.isSegaMD)
					{
						this.dumpSegaMDSave(true);
					}
					else
					{
						this.SetText("Error!");
					}
				}
			}
		}

		private void dumpSaveBackground_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			this.progressBar1.BeginInvoke(new Action(delegate
			{
				this.progressBar1.Value = 0;
			}));
		}

		private void dumpSaveBackground_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			this.progressBar1.Value = e.ProgressPercentage;
		}
	}
}
