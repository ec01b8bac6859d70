using System;
using System.Drawing;
using System.Windows.Forms;

namespace RetroBlaster2._0._1
{
    /// <summary>
    /// DumpRom asks for every value of a Custom cartridge dump; RamOnly asks only for the PRG-RAM
    /// size and the script of a Custom save dump.
    /// </summary>
    public enum NesScriptDialogMode { DumpRom, RamOnly }

    /// <summary>
    /// Shows the values of the config it is handed. OK writes the controls back into that same
    /// config; Cancel leaves it as it was.
    /// </summary>
    public partial class NesDumpConfigDialog : Form
    {
        private readonly NesDumpConfig config;

        public NesDumpConfigDialog(NesDumpConfig config, NesScriptDialogMode mode)
        {
            InitializeComponent();
            this.config = config;

            prgRamKb.Value = config.PrgRamKb;
            prgRomKb.Value = config.PrgRomKb;
            chrKb.Value = config.ChrKb;
            prgBankKb.Value = config.PrgBankKb;
            chrBankKb.Value = config.ChrBankKb;
            mapperNumber.Value = config.MapperNumber;
            subMapperNumber.Value = config.SubMapperNumber;
            hasBatteryRam.Checked = config.HasBatteryRam;
            force20Header.Checked = config.force20Header;
            hMirroring.Checked = config.hMirroring;
            vMirroring.Checked = config.vMirroring;
            mapperMirroring.Checked = config.mapperMirroring;
            mapperScript.Text = config.MapperScript;

            if (mode == NesScriptDialogMode.RamOnly)
            {
                foreach (Control c in new Control[] { label2, prgRomKb, label3, chrKb, label4, prgBankKb, label5, chrBankKb,
                    label6, mapperNumber, label7, subMapperNumber, hasBatteryRam, force20Header, mirroringGroup })
                {
                    c.Visible = false;
                }
                // The script and the buttons are anchored to the bottom, so they move up under the
                // PRG-RAM size.
                base.ClientSize = new Size(base.ClientSize.Width, base.ClientSize.Height - 160);
                this.Text = "Custom PRG-RAM Dump";
            }
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            config.PrgRamKb = (int)prgRamKb.Value;
            config.PrgRomKb = (int)prgRomKb.Value;
            config.ChrKb = (int)chrKb.Value;
            config.PrgBankKb = (int)prgBankKb.Value;
            config.ChrBankKb = (int)chrBankKb.Value;
            config.MapperNumber = (int)mapperNumber.Value;
            config.SubMapperNumber = (int)subMapperNumber.Value;
            config.HasBatteryRam = hasBatteryRam.Checked;
            config.force20Header = force20Header.Checked;
            config.hMirroring = hMirroring.Checked;
            config.vMirroring = vMirroring.Checked;
            config.mapperMirroring = mapperMirroring.Checked;
            config.MapperScript = mapperScript.Text;
        }
    }
}
