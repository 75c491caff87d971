// Stand-in for Eto's platform, which Rhino supplies in Rhino: what the user's pointer does, in
// screen coordinates. Events go to the control under the pointer, or to the one that captured it.
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless
{
    public static class Pointer
    {
        private static HeadlessHandler MouseHandler => (HeadlessHandler)HeadlessPlatform.Current.CreateShared<Mouse.IHandler>();

        public static void Press(PointF position)
        {
            MouseHandler.Set("Buttons", MouseButtons.Primary);
            Send(position, (callback, control, e) => callback.OnMouseDown(control, e));
        }

        public static void MoveTo(PointF position) =>
            Send(position, (callback, control, e) => callback.OnMouseMove(control, e));

        public static void Release()
        {
            MouseHandler.Set("Buttons", MouseButtons.None);
            Send(Mouse.Position, (callback, control, e) => callback.OnMouseUp(control, e));
            HeadlessPlatform.Current.Captured = null;
        }

        /// <summary>
        /// The button comes up away from the card, where another window takes the release: the
        /// capture is lost and no MouseUp arrives.
        /// </summary>
        public static void ReleaseOutside()
        {
            MouseHandler.Set("Buttons", MouseButtons.None);
            HeadlessPlatform.Current.Captured = null;
        }

        private static void Send(PointF position, System.Action<Control.ICallback, Control, MouseEventArgs> raise)
        {
            MouseHandler.Set("Position", position);
            var control = HeadlessPlatform.Current.Captured ?? ControlAt(position);
            if (control == null) return;
            var e = new MouseEventArgs(Mouse.Buttons, Keys.None, position - ScreenOrigin(control));
            raise(HeadlessHandler.CallbackOf<Control.ICallback>(control), control, e);
        }

        /// <summary>
        /// The innermost control of a shown window whose area holds the point.
        /// </summary>
        private static Control ControlAt(PointF position) =>
            HeadlessPlatform.OnScreen()
                .SelectMany(w => w.Window.Children)
                .LastOrDefault(c => new RectangleF(ScreenOrigin(c), c.Size).Contains(position));

        private static Point ScreenOrigin(Control control)
        {
            var origin = Point.Empty;
            for (var c = control; c != null; c = c.Parent)
            {
                origin += c is Window window ? window.Location : PixelLayout.GetLocation(c);
            }
            return origin;
        }
    }
}
