/*
 * Shows a borderless, topmost floating card inside Rhino with the current command's icon and name.
 * ShowCommand sets the text, widens the card to fit the name, rescales it and places it. On
 * Windows the card jumps into place; elsewhere a 60 Hz timer slides it down with easing.
 * HideAnimated keeps the card up for a minimum time, using a second polling timer, then hides it
 * or slides it out. Mouse handlers on every child let the user drag the card or resize it from its
 * bottom-right corner. Position and scale are saved to plugin settings and read back in the
 * constructor; every size is a base constant multiplied by the shared user scale.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Runtime;
using RhinoEtoApp = Rhino.UI.RhinoEtoApp;

namespace CommandMoment
{
    internal sealed class WindowsSimpleToast : ICommandToast, IDisposable
    {
        private static readonly Color CardColor = Colors.White;
        /// <summary>
        /// Ink colours both the label text and the card border; ShadowDark fills the whole window,
        /// so it shows wherever the card does not cover it.
        /// </summary>
        private static readonly Color Ink = Color.FromArgb(74, 59, 47);
        private static readonly Color ShadowDark = Color.FromArgb(74, 52, 40);
        /// <summary>
        /// Unscaled pixel sizes. The text starts at the card height, so the icon sits in a square
        /// of that height: 8 + 56 + 8 = 72.
        /// </summary>
        private const int BaseCardHeight = 72;
        private const int BaseShadowSize = 6;
        private const int BaseSlideDistance = 36;
        private const int BaseIconSize = 56;
        private const int BaseMargin = 8;
        private const int BaseTextStart = BaseCardHeight;
        private const double SlideSeconds = 0.28;
        private const double MinimumDisplaySeconds = 2.0;

        private readonly FloatingForm _window;
        private readonly PixelLayout _root;
        private readonly Drawable _background;
        private readonly ImageView _icon;
        private readonly Label _name;
        private readonly UITimer _timer;
        private readonly UITimer _holdTimer;
        /// <summary>
        /// The last shown state, kept so UpdateIcon can reload the icon at a new size during a
        /// resize.
        /// </summary>
        private CommandMomentState _currentState;
        private Image _currentIcon;
        private Font _currentFont;
        private Guid _iconCommandId;
        private int _currentIconSize;
        private int _currentFontSize;
        private bool _dragging;
        private bool _resizing;
        private PointF _pointerOrigin;
        private Point _windowOrigin;
        private Size _resizeWindowOrigin;
        private double _resizeScaleOrigin;
        /// <summary>
        /// Set by a finished drag or by saved settings; while null, GetTargetLocation centres the
        /// card on the main window.
        /// </summary>
        private Point? _customLocation;
        private Point _targetLocation;
        private int _slideFromY;
        private int _slideToY;
        private DateTime _slideStarted;
        private DateTime _commandShownAt;
        /// <summary>
        /// True for a slide-out. OnMouseUp also reads it to restart a hide that a mouse press
        /// interrupted.
        /// </summary>
        private bool _hideAfterSlide;
        private bool _hideRequested;
        /// <summary>
        /// Unscaled card width without the shadow strip; ShowCommand recomputes it for each command
        /// name.
        /// </summary>
        private int _baseCardWidth = 280;
        private double _userScale = 1.0;

        /// <summary>
        /// The scale loaded here is first applied by ApplyScale in ShowCommand. Until then the
        /// window keeps the unscaled size set below.
        /// </summary>
        internal WindowsSimpleToast()
        {
            _background = new Drawable();
            _background.Paint += PaintBackground;

            _icon = new ImageView();
            _name = new Label
            {
                TextColor = Ink,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Wrap = WrapMode.None
            };

            _root = new PixelLayout();
            _root.Add(_background, 0, 0);
            _root.Add(_icon, BaseMargin, BaseMargin);
            _root.Add(_name, BaseTextStart, 0);

            _window = new FloatingForm
            {
                Title = string.Empty,
                WindowStyle = WindowStyle.None,
                ShowInTaskbar = false,
                ShowActivated = false,
                CanFocus = false,
                Topmost = true,
                Resizable = false,
                Minimizable = false,
                Maximizable = false,
                Closeable = false,
                ClientSize = new Size(_baseCardWidth + BaseShadowSize, BaseCardHeight + BaseShadowSize),
                BackgroundColor = ShadowDark,
                Content = _root,
                Opacity = 1.0
            };
            // All three children get the handlers, so a press anywhere on the card starts a drag
            // or resize.
            AttachPointerEvents(_background);
            AttachPointerEvents(_icon);
            AttachPointerEvents(_name);

            // About 60 ticks per second. OnSlideFrame derives each position from elapsed time, so
            // late ticks do not lengthen the slide.
            _timer = new UITimer { Interval = 1.0 / 60.0 };
            _timer.Elapsed += OnSlideFrame;
            _holdTimer = new UITimer { Interval = 0.05 };
            _holdTimer.Elapsed += OnHoldFrame;
            LoadPreferences();
        }

        /// <summary>
        /// Stopping the hold timer and clearing the request cancels any pending delayed hide, so a
        /// new command keeps the card up.
        /// </summary>
        public void ShowCommand(CommandMomentState state)
        {
            _holdTimer.Stop();
            _hideRequested = false;
            _commandShownAt = DateTime.UtcNow;
            _currentState = state;
            _name.Text = state.Name;
            // For example, a 12-character name gives 130 + 120 = 250; 5 characters give 180,
            // raised to 240; 40 characters give 530, cut to 480.
            _baseCardWidth = Math.Clamp(130 + (state.Name.Length * 10), 240, 480);
            UpdateIcon();
            // ApplyScale must run before the next line, because the centred target uses the new
            // client width.
            ApplyScale();
            _targetLocation = GetTargetLocation(_window.ClientSize.Width);
            if (!_window.Visible)
            {
                _window.Owner = RhinoEtoApp.MainWindow;
                // Off Windows, the card first appears one slide distance above its target, so the
                // slide below moves it down into place.
                _window.Location = HostUtils.RunningOnWindows
                    ? _targetLocation
                    : new Point(_targetLocation.X, _targetLocation.Y - Scaled(BaseSlideDistance));
                _window.Show();
            }

            if (HostUtils.RunningOnWindows)
            {
                _timer.Stop();
                _window.Location = _targetLocation;
            }
            else
            {
                // The slide starts from the current Y, so a running slide-out reverses smoothly
                // instead of jumping.
                StartSlide(_window.Location.Y, _targetLocation.Y, false);
            }

            _background.Invalidate();
            _window.BringToFront();
        }

        public void HideAnimated()
        {
            if (!_window.Visible)
                return;

            // For example, if the card was shown 0.5 s ago, the hide is deferred and OnHoldFrame
            // performs it once 2.0 s have passed.
            if ((DateTime.UtcNow - _commandShownAt).TotalSeconds < MinimumDisplaySeconds)
            {
                _hideRequested = true;
                _holdTimer.Start();
                return;
            }

            BeginHide();
        }

        /// <summary>
        /// The timers stop first so no tick moves the window while it closes. The icon and font are
        /// disposed here because this class creates and replaces them.
        /// </summary>
        public void Dispose()
        {
            _timer.Stop();
            _holdTimer.Stop();
            _currentIcon?.Dispose();
            _currentFont?.Dispose();
            _window.Close();
            _timer.Dispose();
            _holdTimer.Dispose();
            _window.Dispose();
        }

        private void ApplyScale()
        {
            // At scale 1.5 with a base width of 280, the client becomes 429 × 117 (286 × 1.5 by 78
            // × 1.5).
            Size clientSize = new Size(Scaled(_baseCardWidth + BaseShadowSize), Scaled(BaseCardHeight + BaseShadowSize));
            _window.ClientSize = clientSize;
            _root.Size = clientSize;
            _background.Size = clientSize;

            int iconSize = Scaled(BaseIconSize);
            int margin = Scaled(BaseMargin);
            int textStart = Scaled(BaseTextStart);
            int cardHeight = Scaled(BaseCardHeight);
            int cardWidth = Scaled(_baseCardWidth);
            _icon.Size = new Size(iconSize, iconSize);
            // The icon is centred in the card height, not the shadow; at scale 1 its offset is (72
            // − 56) / 2 = 8.
            _root.Move(_icon, margin, Math.Max(0, (cardHeight - iconSize) / 2));
            // 16 points scaled, so 0.75 gives 12 and 3.0 gives 48. A new font is built only when
            // the rounded size changes, and the old one is disposed after the label switches.
            int fontSize = Math.Max(10, (int)Math.Round(16 * _userScale));
            if (_currentFont == null || fontSize != _currentFontSize)
            {
                Font oldFont = _currentFont;
                _currentFont = Fonts.Monospace(fontSize, FontStyle.Bold);
                _currentFontSize = fontSize;
                _name.Font = _currentFont;
                oldFont?.Dispose();
            }
            // The label fills the card to the right of the icon square at full card height;
            // centring is horizontal only because VerticalAlignment is Top.
            _name.Size = new Size(Math.Max(1, cardWidth - textStart), cardHeight);
            _root.Move(_name, textStart, 0);
            _background.Invalidate();
        }

        /// <summary>
        /// The drawable covers card plus shadow. Clearing to ShadowDark and filling only the card
        /// leaves a dark strip along the right and bottom edges.
        /// </summary>
        private void PaintBackground(object sender, PaintEventArgs e)
        {
            if (sender is not Drawable drawable)
                return;

            int shadowSize = Scaled(BaseShadowSize);
            int cardWidth = Math.Max(1, drawable.Width - shadowSize);
            int cardHeight = Math.Max(1, drawable.Height - shadowSize);
            e.Graphics.Clear(ShadowDark);
            e.Graphics.FillRectangle(CardColor, 0, 0, cardWidth, cardHeight);
            using Pen pen = new Pen(Ink, Math.Max(1, Scaled(2)));
            e.Graphics.DrawRectangle(pen, 1, 1, Math.Max(1, cardWidth - 2), Math.Max(1, cardHeight - 2));
        }

        /// <summary>
        /// The icon is cached by command id and pixel size. A new image is fetched only when either
        /// changes, and the old one is disposed after the view shows the new one.
        /// </summary>
        private void UpdateIcon()
        {
            if (_currentState == null)
                return;

            int iconSize = Scaled(BaseIconSize);
            if (_currentIcon != null && _iconCommandId == _currentState.CommandId && _currentIconSize == iconSize)
                return;

            Image oldIcon = _currentIcon;
            _currentIcon = RhinoCommandIconProvider.Get(_currentState, iconSize);
            _iconCommandId = _currentState.CommandId;
            _currentIconSize = iconSize;
            _icon.Image = _currentIcon;
            oldIcon?.Dispose();
        }

        /// <summary>
        /// If ShowCommand has cleared the request, the timer just stops; otherwise it waits for the
        /// minimum display time, then hides.
        /// </summary>
        private void OnHoldFrame(object sender, EventArgs e)
        {
            if (!_hideRequested)
            {
                _holdTimer.Stop();
                return;
            }

            if ((DateTime.UtcNow - _commandShownAt).TotalSeconds < MinimumDisplaySeconds)
                return;

            _holdTimer.Stop();
            _hideRequested = false;
            BeginHide();
        }

        /// <summary>
        /// On Windows the card vanishes at once and the active document's views are redrawn.
        /// Elsewhere it slides up one scaled slide distance above its target and is hidden when the
        /// slide ends.
        /// </summary>
        private void BeginHide()
        {
            if (HostUtils.RunningOnWindows)
            {
                _timer.Stop();
                _window.Visible = false;
                RhinoDoc.ActiveDoc?.Views.Redraw();
                return;
            }

            StartSlide(_window.Location.Y, _targetLocation.Y - Scaled(BaseSlideDistance), true);
        }

        /// <summary>
        /// Any running slide is replaced, and progress is measured from the new start time.
        /// </summary>
        private void StartSlide(int fromY, int toY, bool hide)
        {
            _timer.Stop();
            _slideFromY = fromY;
            _slideToY = toY;
            _hideAfterSlide = hide;
            _slideStarted = DateTime.UtcNow;
            _timer.Start();
        }

        private void OnSlideFrame(object sender, EventArgs e)
        {
            // Progress runs from 0 to 1 over 0.28 s. At 0.14 s a show eases to 1 − 0.5³ = 0.875
            // (decelerating), while a hide reaches 0.5³ = 0.125 (accelerating).
            double progress = Math.Clamp((DateTime.UtcNow - _slideStarted).TotalSeconds / SlideSeconds, 0, 1);
            double eased = _hideAfterSlide
                ? progress * progress * progress
                : 1 - Math.Pow(1 - progress, 3);
            int y = (int)Math.Round(_slideFromY + ((_slideToY - _slideFromY) * eased));
            _window.Location = new Point(_targetLocation.X, y);

            if (progress < 1.0)
                return;

            _timer.Stop();
            if (!_hideAfterSlide)
            {
                _window.Location = _targetLocation;
                return;
            }

            // After hiding, the window returns to its target, so it is not left at the slid-out
            // position.
            _window.Visible = false;
            _window.Location = _targetLocation;
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        private void AttachPointerEvents(Control control)
        {
            control.MouseDown += OnMouseDown;
            control.MouseMove += OnMouseMove;
            control.MouseUp += OnMouseUp;
        }

        /// <summary>
        /// Only the primary button counts, and only where the global mouse position is available.
        /// Stopping the slide timer keeps the animation from fighting the pointer.
        /// </summary>
        private void OnMouseDown(object sender, MouseEventArgs e)
        {
            if ((e.Buttons & MouseButtons.Primary) == 0 || !Mouse.IsSupported)
                return;

            _timer.Stop();
            _pointerOrigin = Mouse.Position;
            // Corner presses resize; any other press drags. Capturing the mouse keeps the moves
            // flowing to this control when the pointer leaves it.
            if (IsResizeArea())
            {
                _resizing = true;
                _resizeWindowOrigin = _window.ClientSize;
                _resizeScaleOrigin = _userScale;
            }
            else
            {
                _dragging = true;
                _windowOrigin = _window.Location;
            }
            if (sender is Control control)
                control.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// When no press is active, the cursor changes to a resize arrow over the corner handle.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (_resizing)
            {
                ResizeFromPointer();
                e.Handled = true;
                return;
            }

            if (_dragging)
            {
                MoveFromPointer();
                e.Handled = true;
                return;
            }

            if (sender is Control control)
                control.Cursor = IsResizeArea() ? Cursors.SizeBottomRight : Cursors.Default;
        }

        /// <summary>
        /// A resize stores the new scale. A drag pins the card at its new place as both custom and
        /// target location and saves it. Without a press, the event is left unhandled.
        /// </summary>
        private void OnMouseUp(object sender, MouseEventArgs e)
        {
            if (_resizing)
            {
                _resizing = false;
                SaveScale(_userScale);
            }
            else if (_dragging)
            {
                _dragging = false;
                _customLocation = _window.Location;
                _targetLocation = _window.Location;
                SavePosition(_window.Location);
            }
            else
            {
                return;
            }

            if (sender is Control control && control.IsMouseCaptured)
                control.ReleaseMouseCapture();
            // A hiding slide that the press stopped starts again, so the card still hides.
            if (_hideAfterSlide)
                BeginHide();
            e.Handled = true;
        }

        /// <summary>
        /// Uses screen coordinates, so moving the window under the pointer does not disturb the
        /// offset. The move stops once the primary button is released.
        /// </summary>
        private void MoveFromPointer()
        {
            if ((Mouse.Buttons & MouseButtons.Primary) == 0)
                return;

            PointF current = Mouse.Position;
            _window.Location = new Point(
                (int)Math.Round(_windowOrigin.X + (current.X - _pointerOrigin.X)),
                (int)Math.Round(_windowOrigin.Y + (current.Y - _pointerOrigin.Y)));
        }

        private void ResizeFromPointer()
        {
            if ((Mouse.Buttons & MouseButtons.Primary) == 0)
                return;

            PointF current = Mouse.Position;
            float deltaX = current.X - _pointerOrigin.X;
            float deltaY = current.Y - _pointerOrigin.Y;
            // The pointer offset is projected onto the diagonal of the client size at the press.
            // Dragging by (286, 78) from a 286 × 78 start gives 1, doubling the scale; dragging by
            // (143, 0) gives 40898 / 87880 ≈ 0.465.
            int denominator = (_resizeWindowOrigin.Width * _resizeWindowOrigin.Width) + (_resizeWindowOrigin.Height * _resizeWindowOrigin.Height);
            float projectedDelta = denominator <= 0 ? 0 : ((deltaX * _resizeWindowOrigin.Width) + (deltaY * _resizeWindowOrigin.Height)) / denominator;
            _userScale = Math.Clamp(_resizeScaleOrigin * (1 + projectedDelta), 0.75, 3.0);
            UpdateIcon();
            ApplyScale();
            // The target follows the resized card so later slides end where it now stands.
            _targetLocation = _window.Location;
        }

        private bool IsResizeArea()
        {
            // A square of at least 18 pixels at the window's bottom-right, tested in screen
            // coordinates.
            int handleSize = Math.Max(18, Scaled(18));
            PointF mouse = Mouse.Position;
            return mouse.X >= _window.Location.X + _window.ClientSize.Width - handleSize
                && mouse.Y >= _window.Location.Y + _window.ClientSize.Height - handleSize;
        }

        /// <summary>
        /// Never below 1. Math.Round rounds halves to even, so 6 at scale 0.75 (4.5) becomes 4.
        /// </summary>
        private int Scaled(int value)
        {
            return Math.Max(1, (int)Math.Round(value * _userScale));
        }

        /// <summary>
        /// Without a saved place, the card is centred horizontally on the main window, 78 unscaled
        /// pixels below its top edge.
        /// </summary>
        private Point GetTargetLocation(int width)
        {
            if (_customLocation.HasValue)
                return _customLocation.Value;

            Rectangle bounds = RhinoEtoApp.MainWindow.Bounds;
            return new Point(
                bounds.X + Math.Max(0, (bounds.Width - width) / 2),
                bounds.Y + BaseCardHeight + BaseShadowSize);
        }

        /// <summary>
        /// A position is restored only when both coordinates are stored. The scale comes from
        /// ToastScale if finite; otherwise a stored height divided by 78 sets it, so 117 gives 1.5.
        /// </summary>
        private void LoadPreferences()
        {
            PersistentSettings settings = CommandMomentPlugin.Instance?.Settings;
            if (settings == null)
                return;

            if (settings.TryGetInteger("ToastX", out int x) && settings.TryGetInteger("ToastY", out int y))
                _customLocation = new Point(x, y);

            if (settings.TryGetDouble("ToastScale", out double scale) && double.IsFinite(scale))
                _userScale = Math.Clamp(scale, 0.75, 3.0);
            else if (settings.TryGetInteger("ToastHeight", out int height))
                _userScale = Math.Clamp(height / (double)(BaseCardHeight + BaseShadowSize), 0.75, 3.0);
        }

        /// <summary>
        /// Writes nothing when the plugin instance or its settings are absent.
        /// </summary>
        private static void SavePosition(Point position)
        {
            PersistentSettings settings = CommandMomentPlugin.Instance?.Settings;
            if (settings is null)
                return;

            settings.SetInteger("ToastX", position.X);
            settings.SetInteger("ToastY", position.Y);
        }

        private static void SaveScale(double scale)
        {
            CommandMomentPlugin.Instance?.Settings.SetDouble("ToastScale", scale);
        }
    }
}
