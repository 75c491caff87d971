using System;
using System.IO;
using System.Linq;
using Eto.Headless;
using Rhino;
using Rhino.PlugIns;
using Rhino.Runtime;
using Rhino.Runtime.InProcess;

namespace CommandMoment.Example
{
    /// <summary>
    /// Does Rhino's part and no more: starts the stand-in Rhino, loads the plug-in, and runs each line
    /// of standard input as a command typed at Rhino's command line.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // Without --windows this is Rhino for the OS it runs on, which is the Mac path off Windows.
            if (args.Contains("--windows"))
            {
                HostUtils.RunningOnWindows = true;
            }
            using (var core = new RhinoCore())
            {
                PlugIn.LoadPlugIn(Path.Combine(AppContext.BaseDirectory, "CommandMoment.dll"), out _);
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    RhinoApp.RunScript(line, true);
                    PrintScreen();
                }
                // The card hides no sooner than 2 s after it was shown, so the loop runs past that.
                core.Run(TimeSpan.FromSeconds(3));
                Console.WriteLine("After 3 s:");
                PrintScreen();
            }
        }

        private static void PrintScreen()
        {
            var shown = HeadlessPlatform.OnScreen();
            if (shown.Count == 0)
            {
                Console.WriteLine("  no card is up");
            }
            foreach (var window in shown)
            {
                var icons = string.Join(", ", window.ImageSizes.Select(s => $"{s.Width}x{s.Height}"));
                Console.WriteLine($"  card \"{string.Join(" ", window.Texts)}\" at {window.Location.X},{window.Location.Y}, " +
                                  $"size {window.ClientSize.Width}x{window.ClientSize.Height}, icon {icons}");
            }
        }
    }
}
