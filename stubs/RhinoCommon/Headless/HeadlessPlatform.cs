// Stand-in for Eto's platform, which Rhino supplies in Rhino: a headless one. It has handlers only
// for what the plug-in and Rhino's part create, runs the UI loop when the host lets it, and lists
// what a screen would show.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;

namespace Eto.Headless
{
    /// <summary>
    /// A window as the screen shows it: its place, client size, the text of its labels and the
    /// size of its images.
    /// </summary>
    public sealed record ShownWindow(Window Window, Point Location, Size ClientSize, IReadOnlyList<string> Texts, IReadOnlyList<Size> ImageSizes);

    public sealed class HeadlessPlatform : Platform
    {
        private static readonly Type[] HandlerTypes =
        {
            typeof(Application.IHandler), typeof(Form.IHandler), typeof(FloatingForm.IHandler),
            typeof(PixelLayout.IHandler), typeof(Drawable.IHandler), typeof(ImageView.IHandler),
            typeof(Label.IHandler), typeof(UITimer.IHandler), typeof(Bitmap.IHandler),
            typeof(Graphics.IHandler), typeof(Font.IHandler), typeof(FontFamily.IHandler),
            typeof(SolidBrush.IHandler), typeof(Cursor.IHandler), typeof(Mouse.IHandler)
        };

        public HeadlessPlatform()
        {
            foreach (var type in HandlerTypes)
            {
                Add(type, () => HeadlessHandler.Create(type, this));
            }
        }

        public override string ID => "headless";

        internal ConcurrentQueue<Action> Queue { get; } = new ConcurrentQueue<Action>();

        internal HashSet<HeadlessHandler> Timers { get; } = new HashSet<HeadlessHandler>();

        internal List<Window> Windows { get; } = new List<Window>();

        internal Control Captured { get; set; }

        internal static HeadlessPlatform Current => (HeadlessPlatform)Instance;

        /// <summary>
        /// Each shown window but Rhino's main one, as the screen shows it now.
        /// </summary>
        public static IReadOnlyList<ShownWindow> OnScreen() =>
            Current.Windows
                .Where(w => !w.IsDisposed && w.Visible && w != RhinoEtoApp.MainWindow)
                .Select(w => new ShownWindow(
                    w,
                    w.Location,
                    w.ClientSize,
                    w.Children.OfType<Label>().Select(l => l.Text).ToList(),
                    w.Children.OfType<ImageView>().Where(i => i.Image != null).Select(i => i.Image.Size).ToList()))
                .ToList();

        internal void RunIteration()
        {
            while (Queue.TryDequeue(out var action))
            {
                action();
            }
            foreach (var timer in Timers.ToList())
            {
                timer.Tick();
            }
        }
    }
}
