/*
 * Drives the main form's connection code with a StandIn built for a model, reading the form's
 * private fields through FormAccess and answering or capturing its dialogs through Dialogs. Each
 * test creates the StandIn first, so it exists while the form searches ports and is disposed last.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace RetroBlaster.Tests
{
    public class ConnectionTests
    {
        [Theory]
        [InlineData("mini", true, "Mini")]
        [InlineData("2.0", false, "2.0")]
        public void CheckVersionFindsTheProgrammerAndTellsItsModel(string model, bool mini, string named)
        {
            using (new StandIn(model))
            using (var form = FormAccess.New())
            using (var dialogs = new Dialogs())
            {
                // The twin of About > Check Version, without the update check that follows it.
                form.Call("versionToolStripMenuItem_Click", null, EventArgs.Empty);
                // The port found, the model flag and the model named in the first dialog must all
                // match the StandIn, and busy must be cleared afterwards.
                Assert.Equal(StandIn.Port, form.Get<string>("connectedPort"));
                Assert.Equal(mini, form.Get<bool>("isMini"));
                Assert.Contains(named, dialogs.Shown[0]);
                Assert.Contains("2.2.7", dialogs.Shown[0]);
                Assert.False(form.Get<bool>("busy"));
            }
        }

        /// <summary>
        /// The typed answer is kept only if it names a listed port. A missing port or a blank
        /// answer leaves the menu item unchecked and forceComport false. Once an answer is kept,
        /// AutodetectRetroBlaster returns that forced port.
        /// </summary>
        [Theory]
        [InlineData(StandIn.Port, true, StandIn.Port + " is assigned!")]
        [InlineData("/dev/nosuchport", false, "This port doesn't seem to be available! Check your 'Device Manager' for available COM ports.")]
        [InlineData("", false, "Input boxes cannot be left blank.")]
        public void ForceComKeepsOnlyAListedPort(string answer, bool kept, string message)
        {
            using (new StandIn("mini"))
            using (var form = FormAccess.New())
            using (var dialogs = new Dialogs(answer))
            {
                ToolStripMenuItem item = form.Get<ToolStripMenuItem>("forceCOMToolStripMenuItem");
                item.PerformClick();
                Assert.Equal(new[] { message }, dialogs.Shown);
                Assert.Equal(kept, item.Checked);
                Assert.Equal(kept, form.Get<bool>("forceComport"));
                if (kept)
                {
                    Assert.Equal(StandIn.Port, form.Call("AutodetectRetroBlaster"));
                }
            }
        }

        [Fact]
        public void WithNoProgrammerAButtonReportsTheFailedConnection()
        {
            // No StandIn is built here, so nothing answers on any port, and the failure must still
            // clear busy.
            using (var form = FormAccess.New())
            {
                form.Call("dumpROM_SNES_Click", null, EventArgs.Empty);
                Assert.StartsWith("Failed to connect to RetroBlaster.", form.Status());
                Assert.False(form.Get<bool>("busy"));
            }
        }
    }
}
