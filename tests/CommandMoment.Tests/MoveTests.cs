/*
 * Drives headless Rhino sessions through RhinoSession and Pointer and checks where the command
 * card appears. A drag moves the card by the pointer's travel and saves its offset under position
 * version 4; any other saved version is ignored. Tests marked windows: true use a saved place only
 * while the card would overlap the main window. The Mac card is placed again when the main window
 * moves or resizes, but not while a drag holds it.
 */
using Eto.Drawing;
using Eto.Headless;
using Rhino.Runtime.InProcess;
using Rhino.UI;
using Xunit;

namespace CommandMoment.Tests
{
    /// <summary>
    /// Dragging the card, the place it keeps, and the Mac card following the main window.
    /// </summary>
    public class MoveTests
    {
        [Fact]
        public void DraggingTheCardMovesItAndLaterSessionsKeepThePlace()
        {
            // Declared outside both sessions so the second session can compare against the place
            // the first one saved.
            Point placed;
            using (var rhino = RhinoSession.Fresh(windows: false))
            {
                rhino.Run("Line");
                var start = RhinoSession.Card.Location;
                Pointer.Press(start + new Size(20, 20));
                // The pointer moves (-150, 40) from the press, so the card should move by that
                // same amount.
                Pointer.MoveTo(start + new Size(-130, 60));
                Pointer.Release();
                placed = start + new Size(-150, 40);
                Assert.Equal(placed, RhinoSession.Card.Location);
                // The X offset runs from the main window's right edge to the card's right edge,
                // taking 246 as the card width.
                Assert.Equal(RhinoSession.Main.Right - (placed.X + 246), RhinoSession.SavedInteger("ToastOffsetX"));
                Assert.Equal(placed.Y - RhinoSession.Main.Y, RhinoSession.SavedInteger("ToastOffsetY"));
                Assert.Equal(4, RhinoSession.SavedInteger("ToastPositionVersion"));
            }
            // The second session is built with new rather than Fresh, and StoredSettings outlive a
            // session in the same process, so it reads the saved offsets.
            using (var rhino = new RhinoSession(windows: false))
            {
                rhino.Run("Circle");
                Assert.Equal(placed, RhinoSession.Card.Location);
            }
        }

        [Fact]
        public void OffsetSavedUnderAnotherVersionIsIgnored()
        {
            RhinoCore.DeleteSettings();
            RhinoSession.SaveOffset(50, 50, 3);
            using (var rhino = new RhinoSession(windows: false))
            {
                rhino.Run("Line");
                Assert.Equal(RhinoSession.DefaultPlace(new Size(246, 78)), RhinoSession.Card.Location);
                Assert.Equal(4, RhinoSession.SavedInteger("ToastPositionVersion"));
            }
            // With no drag in between, a later session must not take the old offsets for version 4.
            using (var rhino = new RhinoSession(windows: false))
            {
                rhino.Run("Line");
                Assert.Equal(RhinoSession.DefaultPlace(new Size(246, 78)), RhinoSession.Card.Location);
            }
        }

        [Fact]
        public void WindowsUsesASavedPlaceOnlyWhileItOverlapsTheMainWindow()
        {
            RhinoCore.DeleteSettings();
            // Offset (100, 50) gives x = Main.Right - 100 - 143, taking 143 as the Windows card
            // width, and y = Main.Y + 50.
            RhinoSession.SaveOffset(100, 50, 4);
            using (var rhino = new RhinoSession(windows: true))
            {
                rhino.Run("Line");
                Assert.Equal(new Point(RhinoSession.Main.Right - 100 - 143, RhinoSession.Main.Y + 50), RhinoSession.Card.Location);
            }
            // An X offset of -5000 would put the card 4857 beyond the main window's right edge, so
            // no overlap and the default place is used.
            RhinoSession.SaveOffset(-5000, 50, 4);
            using (var rhino = new RhinoSession(windows: true))
            {
                rhino.Run("Line");
                Assert.Equal(RhinoSession.DefaultPlace(new Size(143, 51)), RhinoSession.Card.Location);
            }
        }

        [Fact]
        public void MovesAfterAReleaseOutsideTheCardAreIgnoredUntilTheNextPress()
        {
            using var rhino = RhinoSession.Fresh(windows: false);
            rhino.Run("Line");
            var start = RhinoSession.Card.Location;
            Pointer.Press(start + new Size(100, 30));
            // The capture is dropped and no MouseUp arrives, so the drag must end without a
            // release event.
            Pointer.ReleaseOutside();
            Pointer.MoveTo(start + new Size(60, 30));
            Assert.Equal(start, RhinoSession.Card.Location);
            Pointer.Press(start + new Size(100, 30));
            Pointer.MoveTo(start + new Size(60, 30));
            Pointer.Release();
            // The second press at x + 100 and move to x + 60 shift the card 40 to the left.
            Assert.Equal(start + new Size(-40, 0), RhinoSession.Card.Location);
        }

        [Fact]
        public void MacCardFollowsTheMainWindowExceptWhileDragged()
        {
            using var rhino = RhinoSession.Fresh(windows: false);
            rhino.Run("Line");
            var main = RhinoEtoApp.MainWindow;
            main.Location += new Size(40, 30);
            Assert.Equal(RhinoSession.DefaultPlace(new Size(246, 78)), RhinoSession.Card.Location);
            main.ClientSize = new Size(1200, 700);
            var followed = RhinoSession.Card.Location;
            Assert.Equal(RhinoSession.DefaultPlace(new Size(246, 78)), followed);
            Pointer.Press(followed + new Size(100, 30));
            // A press on the card holds it, so moving the main window here must leave the card at
            // followed.
            main.Location += new Size(40, 30);
            Assert.Equal(followed, RhinoSession.Card.Location);
            Pointer.Release();
        }
    }
}
