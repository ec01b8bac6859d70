using System.Configuration;
using System.Windows.Forms;
using Xunit;

namespace RetroBlaster.Tests
{
    public class StartTests
    {
        private static ApplicationSettingsBase Settings =>
            (ApplicationSettingsBase)typeof(RetroBlaster2._0._1.RetroBlaster).Assembly
                .GetType("RetroBlaster2._0._1.Properties.Settings").GetProperty("Default").GetValue(null);

        private static void Leave(int tab, bool quiet, bool bitSwap, bool autoUpdate)
        {
            using (var form = FormAccess.New())
            {
                form.Show();
                form.Get<TabControl>("tabControl1").SelectedIndex = tab;
                form.Get<CheckBox>("dontPlaySound").Checked = quiet;
                form.Get<CheckBox>("TG_BITSWAP").Checked = bitSwap;
                form.Get<ToolStripMenuItem>("autocheckForUpdatesToolStripMenuItem").Checked = autoUpdate;
                form.Close();
            }
            Settings.Reload();
        }

        [Fact]
        public void WhatOneFormLeavesOnClosingTheNextShows()
        {
            Leave(4, true, true, false);
            using (var form = FormAccess.New(null))
            {
                form.Show();
                Assert.Equal(8, form.Get<TabControl>("tabControl1").TabCount);
                Assert.Equal(4, form.Get<TabControl>("tabControl1").SelectedIndex);
                Assert.True(form.Get<CheckBox>("dontPlaySound").Checked);
                Assert.True(form.Get<CheckBox>("TG_BITSWAP").Checked);
                Assert.False(form.Get<ToolStripMenuItem>("autocheckForUpdatesToolStripMenuItem").Checked);
                form.Close();
            }
            Leave(0, false, false, true);
        }
    }
}
