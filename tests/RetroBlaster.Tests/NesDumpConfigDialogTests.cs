/*
 * Sets every control of the NES dump configuration dialog, then clicks OK or Cancel and checks
 * what reached the NesDumpConfig it was given: OK must copy the values back, and Cancel must leave
 * the config as it was built.
 */
using System.Windows.Forms;
using RetroBlaster2._0._1;
using Xunit;

namespace RetroBlaster.Tests
{
    public class NesDumpConfigDialogTests
    {
        static T Find<T>(Form dlg, string name) where T : Control
        {
            // Searches child controls at any depth and takes the first match, so a missing name
            // throws from the index.
            return (T)dlg.Controls.Find(name, true)[0];
        }

        [Theory]
        [InlineData("okButton", 16, "RAM:\nWRITE $A000 PRG_BANK")]
        [InlineData("cancelButton", 0, "")]
        public void OkWritesTheControlsBackAndCancelKeepsTheConfig(string button, int ramKb, string script)
        {
            var cfg = new NesDumpConfig();
            using (var dlg = new NesDumpConfigDialog(cfg, NesScriptDialogMode.DumpRom))
            {
                // Showing the dialog lets its buttons be selected, which PerformClick needs before
                // it raises Click.
                dlg.Show();
                Find<NumericUpDown>(dlg, "prgRamKb").Value = 16;
                Find<TextBox>(dlg, "mapperScript").Text = "RAM:\nWRITE $A000 PRG_BANK";
                Find<RadioButton>(dlg, "vMirroring").Checked = true;
                Find<CheckBox>(dlg, "hasBatteryRam").Checked = true;
                Find<Button>(dlg, button).PerformClick();
            }
            Assert.Equal(ramKb, cfg.PrgRamKb);
            Assert.Equal(script, cfg.MapperScript);
            // ramKb > 0 holds only for the OK row, so OK must keep both ticks and Cancel must drop
            // at least one.
            Assert.Equal(ramKb > 0, cfg.vMirroring && cfg.HasBatteryRam);
            // The PRG ROM size is never touched, so both rows expect the 32 KB the config holds
            // from construction.
            Assert.Equal(32, cfg.PrgRomKb);
        }
    }
}
