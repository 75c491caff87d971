using System;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Headless;
using Rhino;
using Rhino.PlugIns;
using Rhino.Runtime;
using Rhino.Runtime.InProcess;
using Rhino.UI;

// The plug-in's controller and Eto's platform are static, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CommandMoment.Tests
{
    /// <summary>
    /// One Rhino session through the stand-in: Rhino started and CommandMoment loaded from its file,
    /// as Rhino loads it.
    /// </summary>
    internal sealed class RhinoSession : IDisposable
    {
        private readonly RhinoCore _core;

        /// <summary>
        /// Turns the card on at once, as most tests need it on.
        /// </summary>
        internal RhinoSession(bool windows, bool cardOn = true)
        {
            HostUtils.RunningOnWindows = windows;
            _core = new RhinoCore();
            PlugIn.LoadPlugIn(Path.Combine(AppContext.BaseDirectory, "CommandMoment.dll"), out _);
            if (cardOn) Run("CommandMoment");
        }

        /// <summary>
        /// The plug-in's settings, which outlive a session as Rhino's settings file does.
        /// </summary>
        internal static PersistentSettings Settings => PlugIn.GetPluginSettings(typeof(CommandMomentPlugin).GUID, true);

        internal static Rectangle Main => RhinoEtoApp.MainWindow.Bounds;

        internal static ShownWindow Card => HeadlessPlatform.OnScreen().SingleOrDefault();

        /// <summary>
        /// Where each path places a card of this size when nothing is saved: on Mac centred on the
        /// main window's client area, on Windows centred across it and 78 px below its top.
        /// </summary>
        internal static Point DefaultPlace(Size card) => HostUtils.RunningOnWindows
            ? new Point(Main.X + (Main.Width - card.Width) / 2, Main.Y + 78)
            : new Point(Main.X + (Main.Width - card.Width) / 2, Main.Y + (Main.Height - card.Height) / 2);

        /// <summary>
        /// Saves the card's place as the plug-in does, under the given version.
        /// </summary>
        internal static void SaveOffset(int x, int y, int version)
        {
            Settings.SetInteger("ToastOffsetX", x);
            Settings.SetInteger("ToastOffsetY", y);
            Settings.SetInteger("ToastPositionVersion", version);
        }

        internal static int SavedInteger(string key) => Settings.TryGetInteger(key, out var value) ? value : int.MinValue;

        internal static RhinoSession Fresh(bool windows, bool cardOn = true)
        {
            RhinoCore.DeleteSettings();
            return new RhinoSession(windows, cardOn);
        }

        internal void Run(string script) => RhinoApp.RunScript(script, false);

        internal void Wait(double seconds) => _core.Run(TimeSpan.FromSeconds(seconds));

        public void Dispose() => _core.Dispose();
    }
}
