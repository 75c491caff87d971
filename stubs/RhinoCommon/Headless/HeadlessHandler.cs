// Stand-in for Eto's platform, which Rhino supplies in Rhino: one handler for every kind of widget.
// It draws nothing; it keeps what is set on it and returns it when read, and acts only where the
// plug-in relies on what a platform does.
using System;
using System.Collections.Generic;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless
{
    public class HeadlessHandler : DispatchProxy
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private DateTime _due;

        private HeadlessPlatform Platform { get; set; }

        private Widget Widget => Get("Widget") as Widget;

        private Size Size => Get("Size") is Size size ? size : Size.Empty;

        internal static object Create(Type handlerType, HeadlessPlatform platform)
        {
            var handler = (HeadlessHandler)Create(handlerType, typeof(HeadlessHandler));
            handler.Platform = platform;
            return handler;
        }

        /// <summary>
        /// A window's client size, size and bounds are one: there is no frame here.
        /// </summary>
        private object Get(string name) => name switch
        {
            "ClientSize" => Size,
            "Width" => Size.Width,
            "Height" => Size.Height,
            "Bounds" => new Rectangle(Get("Location") is Point location ? location : Point.Empty, Size),
            "IsMouseCaptured" => Platform.Captured == Widget,
            _ => _values.TryGetValue(name, out var value) ? value : null
        };

        /// <summary>
        /// Changing a window's size or place raises SizeChanged or LocationChanged at once, as real
        /// platforms do, whoever changed it.
        /// </summary>
        internal void Set(string name, object value)
        {
            switch (name)
            {
                case "ClientSize":
                    Set("Size", value);
                    return;
                case "Width":
                    Set("Size", new Size((int)value, Size.Height));
                    return;
                case "Height":
                    Set("Size", new Size(Size.Width, (int)value));
                    return;
                case "Bounds":
                    Set("Location", ((Rectangle)value).Location);
                    Set("Size", ((Rectangle)value).Size);
                    return;
            }
            var changed = (name == "Size" || name == "Location") && !Equals(Get(name), value);
            _values[name] = value;
            if (name == "Widget" && value is Window created)
            {
                Platform.Windows.Add(created);
            }
            if (changed && name == "Size" && Widget is Control control)
            {
                CallbackOf<Control.ICallback>(control).OnSizeChanged(control, EventArgs.Empty);
            }
            if (changed && name == "Location" && Widget is Window window)
            {
                CallbackOf<Window.ICallback>(window).OnLocationChanged(window, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Fires a started timer once its interval has passed; a disposed timer stops, as it does
        /// on real platforms.
        /// </summary>
        internal void Tick()
        {
            if (Widget is not UITimer timer || timer.IsDisposed)
            {
                Platform.Timers.Remove(this);
                return;
            }
            if (DateTime.UtcNow < _due) return;
            _due = DateTime.UtcNow.AddSeconds(timer.Interval);
            CallbackOf<UITimer.ICallback>(timer).OnElapsed(timer, EventArgs.Empty);
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            var name = method.Name;
            if (name.StartsWith("get_")) return Get(name.Substring(4)) ?? Default(method.ReturnType);
            if (name.StartsWith("set_"))
            {
                Set(name.Substring(4), args[0]);
                return null;
            }
            switch (name)
            {
                case "Create":
                    // A bitmap made with a width and height has that size.
                    if (args.Length > 1 && args[0] is int width && args[1] is int height) _values["Size"] = new Size(width, height);
                    break;
                case "Show":
                    Set("Visible", true);
                    break;
                case "Close":
                    Set("Visible", false);
                    break;
                case "Start":
                    _due = DateTime.UtcNow.AddSeconds(((UITimer)Widget).Interval);
                    Platform.Timers.Add(this);
                    break;
                case "Stop":
                    Platform.Timers.Remove(this);
                    break;
                case "CaptureMouse":
                    Platform.Captured = (Control)Widget;
                    return true;
                case "ReleaseMouseCapture":
                    if (Platform.Captured == Widget) Platform.Captured = null;
                    break;
                case "AsyncInvoke":
                    Platform.Queue.Enqueue((Action)args[0]);
                    break;
                case "RunIteration":
                    Platform.RunIteration();
                    break;
            }
            return Default(method.ReturnType);
        }

        /// <summary>
        /// What a platform calls to raise a widget's events.
        /// </summary>
        internal static T CallbackOf<T>(Widget widget) => (T)((ICallbackSource)widget).Callback;

        private static object Default(Type type) =>
            type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}
