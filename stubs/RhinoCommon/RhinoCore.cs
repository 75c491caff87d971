// Stand-in for Rhino: RhinoCore starts Rhino inside a program, here with the headless Eto platform
// and a main window, and does Rhino's part as host while the program runs.
using System;
using System.Diagnostics;
using System.Threading;
using Eto.Drawing;
using Eto.Forms;
using Eto.Headless;
using Rhino.PlugIns;
using Rhino.UI;

namespace Rhino.Runtime.InProcess
{
    public sealed class RhinoCore : IDisposable
    {
        /// <summary>
        /// Eto allows one platform and one application a process, so a later session reuses them.
        /// </summary>
        public RhinoCore()
        {
            if (Application.Instance == null)
            {
                new Application(new HeadlessPlatform());
            }
            RhinoApp.UiThread = Thread.CurrentThread;
            RhinoDoc.ActiveDoc = new RhinoDoc();
            var main = new Form { Title = "Rhino", Location = new Point(100, 60), ClientSize = new Size(1600, 900) };
            main.Show();
            RhinoEtoApp.MainWindow = main;
        }

        /// <summary>
        /// As deleting Rhino's settings file: what every plug-in saved is forgotten.
        /// </summary>
        public static void DeleteSettings() => PlugIn.StoredSettings.Clear();

        /// <summary>
        /// Lets the UI loop run for a while, so that timers fire and queued work is done.
        /// </summary>
        public void Run(TimeSpan duration)
        {
            var clock = Stopwatch.StartNew();
            do
            {
                Application.Instance.RunIteration();
                Thread.Sleep(5);
            }
            while (clock.Elapsed < duration);
            Application.Instance.RunIteration();
        }

        public void Dispose()
        {
            PlugIn.ShutdownAll();
            Application.Instance.RunIteration();
            RhinoEtoApp.MainWindow.Close();
            RhinoEtoApp.MainWindow.Dispose();
        }
    }
}
