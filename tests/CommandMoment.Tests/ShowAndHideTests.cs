/*
 * Runs commands through the helper session and reads the on-screen card after each step, on both
 * the Mac and Windows paths. The card shows the current command's name and icon, with its width
 * set by the name. It hides once no command runs and at least 2 s have passed since it was shown.
 * Handlers added to Command.BeginCommand and EndCommand are added after the plug-in's own, so they
 * see the card after the plug-in has acted.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using FloatingForm = Eto.Forms.FloatingForm;
using Rhino.Commands;
using Xunit;

namespace CommandMoment.Tests
{
    /// <summary>
    /// The card shows the running command on each path, and hides when the last one ends, no
    /// sooner than 2 s after it was shown.
    /// </summary>
    public class ShowAndHideTests
    {
        [Fact]
        public void MacCardShowsTheCommandCentredOnTheMainWindow()
        {
            using var rhino = RhinoSession.Fresh(windows: false);
            rhino.Run("Line");
            var card = RhinoSession.Card;
            Assert.Equal(new[] { "Line" }, card.Texts);
            Assert.Equal(new[] { new Size(56, 56) }, card.ImageSizes);
            Assert.Equal(new Size(246, 78), card.ClientSize);
            Assert.Equal(RhinoSession.DefaultPlace(card.ClientSize), card.Location);
            // It stays above other windows and does not take focus when shown.
            Assert.True(card.Window.Topmost);
            Assert.False(((FloatingForm)card.Window).ShowActivated);
            // 14 characters: 130 + 14 * 16 = 354, past the 240 minimum.
            rhino.Run("ExtrudeSurface");
            // The card already on screen is resized for the longer name.
            Assert.Equal(new Size(360, 78), RhinoSession.Card.ClientSize);
        }

        [Fact]
        public void WindowsCardShowsTheCommandAtHalfScaleBelowTheMainWindowTop()
        {
            using var rhino = RhinoSession.Fresh(windows: true);
            rhino.Run("Line");
            var card = RhinoSession.Card;
            Assert.Equal(new[] { "Line" }, card.Texts);
            Assert.Equal(new[] { new Size(48, 48) }, card.ImageSizes);
            // Half scale: 51 is half of the full 102 px height.
            Assert.Equal(new Size(143, 51), card.ClientSize);
            Assert.Equal(RhinoSession.DefaultPlace(card.ClientSize), card.Location);
            // 14 characters: (150 + 14 * 21) / 2 = 222, plus a 3 px shadow.
            rhino.Run("ExtrudeSurface");
            Assert.Equal(new Size(225, 51), RhinoSession.Card.ClientSize);
        }

        [Fact]
        public void CardHidesTwoSecondsAfterItWasShown()
        {
            using var rhino = RhinoSession.Fresh(windows: false);
            rhino.Run("Line");
            // Line has already ended, so only the 2 s hold keeps the card up at 1.7 s. By 2.2 s it
            // is gone.
            rhino.Wait(1.7);
            Assert.NotNull(RhinoSession.Card);
            rhino.Wait(0.5);
            Assert.Null(RhinoSession.Card);
        }

        [Fact]
        public void CommandThatBeginsWhileTheCardIsHeldKeepsItUp()
        {
            using var rhino = RhinoSession.Fresh(windows: true);
            rhino.Run("Line");
            // 0.5 s in, Line's hide is due 1.5 s from now.
            rhino.Wait(0.5);
            // Circle runs for 2.2 s, as a command does while the user picks points, past the time
            // when Line's held hide was due.
            IReadOnlyList<string> shown = null;
            // This runs inside Circle's BeginCommand, after the plug-in has shown Circle. Waiting
            // 2.2 s passes Line's due hide while Circle still runs.
            EventHandler<CommandEventArgs> pickPoints = (sender, e) =>
            {
                rhino.Wait(2.2);
                shown = RhinoSession.Card?.Texts;
            };
            Command.BeginCommand += pickPoints;
            try
            {
                rhino.Run("Circle");
            }
            finally
            {
                Command.BeginCommand -= pickPoints;
            }
            // Line's due hide left the card up while Circle ran. Circle was shown over 2 s before
            // it ended, so the card goes as soon as Circle ends.
            Assert.Equal(new[] { "Circle" }, shown);
            Assert.Null(RhinoSession.Card);
        }

        [Fact]
        public void CardShowsTheOuterCommandAgainWhenANestedOneEnds()
        {
            using var rhino = RhinoSession.Fresh(windows: false);
            var seen = new List<string>();
            // Records the card's text at each begin and end, or an empty string when no card is
            // shown.
            EventHandler<CommandEventArgs> look = (sender, e) => seen.Add(string.Join(" ", RhinoSession.Card?.Texts ?? new string[0]));
            Command.BeginCommand += look;
            Command.EndCommand += look;
            try
            {
                // The apostrophe runs Zoom nested inside Line.
                rhino.Run("Line 'Zoom");
            }
            finally
            {
                Command.BeginCommand -= look;
                Command.EndCommand -= look;
            }
            // Begin Line, begin Zoom, end Zoom with Line shown again, then end Line with the card
            // still held.
            Assert.Equal(new[] { "Line", "Zoom", "Line", "Line" }, seen);
            rhino.Wait(2.2);
            Assert.Null(RhinoSession.Card);
        }
    }
}
