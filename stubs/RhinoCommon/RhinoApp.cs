// Stand-in for Rhino: RhinoApp from RhinoCommon. Rhino's command line is standard output here.
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Rhino.Commands;

namespace Rhino
{
    public static class RhinoApp
    {
        private static readonly StringBuilder _history = new StringBuilder();

        /// <summary>
        /// The thread that started Rhino, which runs its UI.
        /// </summary>
        internal static Thread UiThread { get; set; }

        /// <summary>
        /// All that the command line has printed since Rhino started.
        /// </summary>
        public static string CommandHistoryWindowText => _history.ToString();

        public static void WriteLine(string message)
        {
            _history.AppendLine(message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Called on the UI thread, the delegate runs at once; from any other thread it waits for
        /// the UI loop.
        /// </summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            if (Thread.CurrentThread == UiThread)
            {
                method.DynamicInvoke(args);
                return;
            }
            Eto.Forms.Application.Instance.AsyncInvoke(() => method.DynamicInvoke(args));
        }

        /// <summary>
        /// Runs the commands in a script as if typed: each word is a command that ends before the
        /// next begins, unless the next starts with an apostrophe, which runs it inside the one
        /// before, as Rhino runs a transparent command ("Line 'Zoom").
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            var words = script.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < words.Length; i++)
            {
                var transparent = words.Skip(i + 1).TakeWhile(w => w.StartsWith('\'')).ToList();
                if (echo) WriteLine("Command: " + string.Join(" ", words.Skip(i).Take(transparent.Count + 1)));
                Command.Execute(words[i], transparent);
                i += transparent.Count;
            }
            return true;
        }
    }
}
