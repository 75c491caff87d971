/*
 * Drives the card's scaling on both paths. On Windows a script sets the window's client size, and
 * the scale is saved once resizing has been quiet for a while. On Mac a drag near the bottom-right
 * corner scales the card, and the scale is saved on release. Saved scales carry into later
 * sessions, and the Mac label's fonts are checked for disposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Eto.Headless;
using Rhino.Runtime.InProcess;
using Xunit;

namespace CommandMoment.Tests
{
    /// <summary>
    /// Scaling the card on each path, the saved scale, and the fonts that scaling makes.
    /// </summary>
    public class ScaleTests
    {
        [Fact]
        public void WindowsResizeScalesTheCardAndSavesOnceResizingSettles()
        {
            using var rhino = RhinoSession.Fresh(windows: true);
            rhino.Run("Line");
            var window = RhinoSession.Card.Window;
            // 400 / 102 is past the largest scale, 1.5.
            window.ClientSize = new Size(143, 400);
            // 153 is 102 × 1.5. The resize is answered at once, before any wait.
            Assert.Equal(new Size(429, 153), RhinoSession.Card.ClientSize);
            rhino.Wait(0.1);
            window.ClientSize = new Size(143, 50);
            rhino.Wait(0.1);
            // The last resize was only 0.1 s ago, so nothing is saved yet. By the next wait, 0.35
            // s after it, the scale is saved.
            Assert.False(RhinoSession.Settings.TryGetDouble("WindowsToastScale", out _));
            // The image keeps its 48 px size until resizing settles.
            Assert.Equal(new[] { new Size(48, 48) }, RhinoSession.Card.ImageSizes);
            rhino.Wait(0.25);
            Assert.True(RhinoSession.Settings.TryGetDouble("WindowsToastScale", out var scale));
            // The saved scale is the height over 102: 50 / 102 ≈ 0.490.
            Assert.Equal(50 / 102.0, scale, 6);
            // Once settled the image follows the scale: 48 px at 0.5 becomes 47 px at 0.49.
            Assert.Equal(new[] { new Size(47, 47) }, RhinoSession.Card.ImageSizes);
            Assert.Equal(new Size(140, 50), RhinoSession.Card.ClientSize);
        }

        [Fact]
        public void MacCornerDragScalesTheCardAndSavesOnRelease()
        {
            using var rhino = RhinoSession.Fresh(windows: false);
            rhino.Run("Line");
            var start = RhinoSession.Card.Location;
            // Press 6 px in from each side of the 246 × 78 card's bottom-right corner.
            Pointer.Press(start + new Size(240, 72));
            // The whole diagonal doubles the scale, which stops at 1.5.
            Pointer.MoveTo(start + new Size(240 + 246, 72 + 78));
            // 246 × 1.5 = 369 and 78 × 1.5 = 117. The size changes during the drag, but nothing is
            // saved before release.
            Assert.Equal(new Size(369, 117), RhinoSession.Card.ClientSize);
            Assert.False(RhinoSession.Settings.TryGetDouble("MacToastScale", out _));
            Pointer.Release();
            Assert.True(RhinoSession.Settings.TryGetDouble("MacToastScale", out var scale));
            Assert.Equal(1.5, scale);
            Assert.Equal(new[] { new Size(84, 84) }, RhinoSession.Card.ImageSizes);
            // The card grows right and down from a top-left corner that stays put.
            Assert.Equal(start, RhinoSession.Card.Location);
            // The saved X offset runs from the card's right edge to the main window's right edge.
            Assert.Equal(RhinoSession.Main.Right - (start.X + 369), RhinoSession.SavedInteger("ToastOffsetX"));
        }

        [Fact]
        public void SavedScaleIsUsedInLaterSessionsUnlessItIsNotFinite()
        {
            // Settings are cleared by hand rather than through Fresh, so a scale can be stored
            // before the plug-in loads.
            RhinoCore.DeleteSettings();
            RhinoSession.Settings.SetDouble("MacToastScale", 1.5);
            using (var rhino = new RhinoSession(windows: false))
            {
                rhino.Run("Line");
                Assert.Equal(new Size(369, 117), RhinoSession.Card.ClientSize);
            }
            // A NaN scale is left in the carried-over settings. The next session ignores it and
            // uses the default 246 × 78.
            RhinoSession.Settings.SetDouble("MacToastScale", double.NaN);
            using (var rhino = new RhinoSession(windows: false))
            {
                rhino.Run("Line");
                Assert.Equal(new Size(246, 78), RhinoSession.Card.ClientSize);
            }
        }

        [Fact]
        public void MacCardNeverShowsADisposedFontAndDisposesAllItMade()
        {
            // No using declaration, because the fonts must be checked both before and after
            // disposal.
            var rhino = RhinoSession.Fresh(windows: false);
            rhino.Run("Line");
            var start = RhinoSession.Card.Location;
            var label = RhinoSession.Card.Window.Children.OfType<Label>().Single();
            var fonts = new List<Font> { label.Font };
            Pointer.Press(start + new Size(240, 72));
            // Down through a dozen font sizes and back up through the same ones.
            foreach (var step in Enumerable.Range(1, 12).Concat(Enumerable.Range(0, 12).Reverse()))
            {
                // Each step moves 10 px left and 3 px up, shrinking the card. Reading the font
                // after every move catches one already disposed.
                Pointer.MoveTo(start + new Size(240 - 10 * step, 72 - 3 * step));
                Assert.False(label.Font.IsDisposed);
                fonts.Add(label.Font);
            }
            Pointer.Release();
            // Distinct by reference, since one font object is recorded at many steps.
            var made = fonts.Distinct(ReferenceEqualityComparer.Instance).Cast<Font>().ToList();
            Assert.True(made.Count > 12);
            // While the card lives it keeps its font and the last eight it retired.
            Assert.Equal(9, made.Count(font => !font.IsDisposed));
            rhino.Dispose();
            // Disposing the session disposes the current font and every retired one still kept.
            Assert.All(made, font => Assert.True(font.IsDisposed));
        }
    }
}
