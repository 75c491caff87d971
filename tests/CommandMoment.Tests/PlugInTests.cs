/*
 * Checks the plug-in's lifecycle through the helper session. After load, running a command puts
 * the card on screen, and once the session is disposed the card's window is disposed and later
 * scripts show no card. The CommandMoment command toggles the card and reports its state in the
 * command history. Turning it off leaves a card that is already shown to its timed hide.
 */
using System;
using Rhino;
using Xunit;

namespace CommandMoment.Tests
{
    /// <summary>
    /// Loading and unloading the plug-in, and its CommandMoment command.
    /// </summary>
    public class PlugInTests
    {
        [Fact]
        public void LoadHooksCommandsToTheCardAndShutdownLetsThemGo()
        {
            var rhino = RhinoSession.Fresh(windows: false);
            rhino.Run("Line");
            var card = RhinoSession.Card.Window;
            Assert.Equal(new[] { "Line" }, RhinoSession.Card.Texts);
            rhino.Dispose();
            Assert.True(card.IsDisposed);
            // The session is already disposed, so the script goes straight to RhinoApp. A null
            // card here shows the plug-in no longer reacts to commands.
            RhinoApp.RunScript("Circle", false);
            Assert.Null(RhinoSession.Card);
        }

        [Fact]
        public void CommandMomentTurnsTheCardOnAndOffAndSaysSo()
        {
            using var rhino = RhinoSession.Fresh(windows: false, cardOn: false);
            rhino.Run("Line");
            Assert.Null(RhinoSession.Card);
            rhino.Run("CommandMoment");
            Assert.EndsWith("CommandMoment is on." + Environment.NewLine, RhinoApp.CommandHistoryWindowText);
            rhino.Run("Line");
            Assert.NotNull(RhinoSession.Card);
            rhino.Run("CommandMoment");
            Assert.EndsWith("CommandMoment is off." + Environment.NewLine, RhinoApp.CommandHistoryWindowText);
            // Switching off does not close the card that is up. It goes only when its hold runs
            // out.
            Assert.NotNull(RhinoSession.Card);
            rhino.Wait(2.2);
            Assert.Null(RhinoSession.Card);
            rhino.Run("Circle");
            Assert.Null(RhinoSession.Card);
        }
    }
}
