/*
 * Shows a floating card with the current command's name and icon over Rhino's main window.
 * CommandToastController keeps one lazily created StableCommandToast and runs every publish on the
 * UI thread: a null state hides the card, and any other state shows it, but only while enabled.
 * The card stays up at least two seconds before a hide takes effect, and a timer finishes any hide
 * that was deferred. Users can drag the card on both systems. On macOS they can also resize it
 * from its bottom-right corner, and on Windows by resizing the native window; either way the
 * platform's scale factor changes. The position is stored as an offset from the main window's
 * right and top edges, and the position and scale persist in plug-in settings.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Runtime;
using Rhino.UI;

namespace CommandMoment
{
    /// <summary>
    /// Owns the single card. It is created, used and disposed inside InvokeOnUiThread callbacks,
    /// except for the hide in SetEnabled, which runs on the caller's thread.
    /// </summary>
    internal static class CommandToastController
    {
        private static ICommandToast _toast;
        /// <summary>
        /// Starts false, so Publish drops show requests until SetEnabled(true) or Toggle is called.
        /// Hide requests (a null state) still pass through.
        /// </summary>
        internal static bool Enabled { get; private set; }
        internal static void Initialize()
        {
            // The card is built on the UI thread because it creates Eto controls. Later calls to
            // EnsureToast reuse it.
            RhinoApp.InvokeOnUiThread(EnsureToast);
        }

        internal static void SetEnabled(bool enabled)
        {
            Enabled = enabled;
            if (!Enabled)
            {
                // Disabling hides the card right away, but still subject to the card's two-second
                // minimum display.
                _toast?.HideAnimated();
            }
        }
        internal static bool Toggle()
        {
            SetEnabled(!Enabled);
            return Enabled;
        }

        internal static void Publish(CommandMomentState state)
        {
            // A null state means hide. It is let through even when disabled, so a card already on
            // screen can still go away.
            if (!Enabled && state != null)
            {
                return;
            }

            RhinoApp.InvokeOnUiThread(
                () =>
                {
                    // Rebuilds the card if it was never made or if Shutdown cleared it.
                    EnsureToast();
                    (state == null ? (System.Action)_toast.HideAnimated : () => _toast.ShowCommand(state))();
                });
        }

        internal static void Shutdown()
        {
            // Clearing the field lets a later EnsureToast create a fresh card.
            RhinoApp.InvokeOnUiThread(() => { _toast?.Dispose(); _toast = null; });
        }

        /// <summary>
        /// Create-once accessor. Every caller reaches it inside a UI-thread callback, so it takes
        /// no lock.
        /// </summary>
        private static ICommandToast EnsureToast() => _toast ?? (_toast = CreateToast());

        private static ICommandToast CreateToast()
        {
            return new StableCommandToast();
        }
    }

    /// <summary>
    /// One borderless, non-activating, topmost card window. Windows and macOS follow separate paths
    /// almost everywhere. Windows sizes are base constants times _windowsScale (set by native
    /// window resizing), and macOS sizes are base constants times _macScale (set by dragging the
    /// corner).
    /// </summary>
    internal sealed class StableCommandToast : ICommandToast, System.IDisposable
    {
        /// <summary>
        /// Stored offsets are accepted only when the saved ToastPositionVersion equals this value.
        /// </summary>
        private const int PositionSettingsVersion = 4;
        private const int CardHeight = 72;
        /// <summary>
        /// The Windows card height at scale 1. The icon is a square of this size, so the default
        /// _windowsScale of 0.5 makes it 48 pixels.
        /// </summary>
        private const int WindowsCardHeight = 96;
        /// <summary>
        /// Added to the card's width and height, so the dark strip left along the right and bottom
        /// edges reads as a shadow.
        /// </summary>
        private const int ShadowSize = 6;
        private static readonly Color CardColor = Color.FromArgb(255, 255, 255);
        private static readonly Color Ink = Color.FromArgb(74, 59, 47);
        private static readonly Color ShadowDark = Color.FromArgb(74, 52, 40);
        /// <summary>
        /// An earlier hide request is deferred to the hold timer until this much time has passed
        /// since the last ShowCommand.
        /// </summary>
        private const double MinimumDisplaySeconds = 2.0;
        /// <summary>
        /// Both scales are clamped to these bounds, whether loaded from settings or set by
        /// resizing.
        /// </summary>
        private const double MinimumScale = 0.25;
        private const double MaximumScale = 1.5;

        private readonly FloatingForm _window;
        private readonly PixelLayout _root;
        private readonly Drawable _background;
        private readonly ImageView _icon;
        private readonly Label _name;
        private readonly UITimer _holdTimer;
        private readonly UITimer _resizeTimer;
        private CommandMomentState _currentState;
        private Image _currentIcon;
        private Font _currentFont;
        /// <summary>
        /// Let UpdateIcon tell whether the current image still matches the command and size.
        /// </summary>
        private System.Guid _iconCommandId;
        private int _currentIconSize;
        private int _currentFontSize;
        /// <summary>
        /// True while the code itself sets the window size, so that OnWindowSizeChanged ignores the
        /// event rather than treating it as a user resize.
        /// </summary>
        private bool _settingSize;
        private bool _dragging;
        private bool _resizing;
        /// <summary>
        /// Screen pointer position and window state captured at mouse down. Moves are computed as
        /// total travel from these, not from per-event deltas.
        /// </summary>
        private PointF _pointerOrigin;
        private Point _windowOrigin;
        private Size _resizeWindowOrigin;
        private double _resizeScaleOrigin;
        /// <summary>
        /// X is the gap from the card's right edge to the main window's right edge, and Y is the
        /// distance from the main window's top. The value is null until the user moves the card or
        /// a matching saved offset loads.
        /// </summary>
        private Point? _customLocation;
        private Point _targetLocation;
        private System.DateTime _commandShownAt;
        private bool _hideRequested;
        /// <summary>
        /// Replaced Windows icons and replaced fonts on both systems wait here instead of being
        /// disposed at once. Dispose frees whatever remains.
        /// </summary>
        private readonly System.Collections.Generic.List<Image> _retiredIcons = new System.Collections.Generic.List<Image>();
        private readonly System.Collections.Generic.List<Font> _retiredFonts = new System.Collections.Generic.List<Font>();
        /// <summary>
        /// Unscaled card width. ShowCommand derives it from the name length, and Windows resizes
        /// reuse it.
        /// </summary>
        private int _baseCardWidth = 280;
        /// <summary>
        /// Defaults used until LoadPreferences finds a saved value.
        /// </summary>
        private double _windowsScale = 0.5;
        private double _macScale = 1.0;

        /// <summary>
        /// Sizes here use the default scales, because LoadPreferences runs near the end. On Windows
        /// the Layout call after it redoes all sizes with the loaded scale, and on macOS LayoutMac
        /// does so on the first show.
        /// </summary>
        internal StableCommandToast()
        {
            var iconSize = HostUtils.RunningOnWindows ? WindowsScaled(WindowsCardHeight) : MacScaled(56);
            var iconInset = HostUtils.RunningOnWindows ? 0 : MacScaled(8);
            var fontSize = HostUtils.RunningOnWindows ? WindowsScaled(36) : MacScaled(26);
            var cardHeight = HostUtils.RunningOnWindows ? WindowsScaled(WindowsCardHeight) : MacScaled(CardHeight);
            var shadowSize = HostUtils.RunningOnWindows ? WindowsScaled(ShadowSize) : MacScaled(ShadowSize);
            _currentFont = new Font(FontFamilies.Monospace, fontSize, FontStyle.Bold);
            _currentFontSize = fontSize;
            _background = new Drawable();
            _background.Paint += PaintBackground;
            _icon = new ImageView { Size = new Size(iconSize, iconSize) };
            _name = new Label
            {
                Font = _currentFont,
                TextColor = Ink,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Wrap = WrapMode.None
            };
            _root = new PixelLayout();
            _root.Add(_background, 0, 0);
            _root.Add(_icon, iconInset, iconInset);
            // The label starts to the right of the icon: at 104 scaled units on Windows, and at
            // the card height on macOS.
            _root.Add(_name, HostUtils.RunningOnWindows ? WindowsScaled(104) : MacScaled(CardHeight), 0);
            _window = new FloatingForm
            {
                Title = string.Empty,
                WindowStyle = WindowStyle.None,
                ShowInTaskbar = false,
                ShowActivated = false,
                CanFocus = false,
                Topmost = true,
                Resizable = HostUtils.RunningOnWindows,
                Minimizable = false,
                Maximizable = false,
                Closeable = false,
                ClientSize = new Size(
                    HostUtils.RunningOnWindows ? WindowsScaled(286) : MacScaled(287),
                    cardHeight + shadowSize),
                BackgroundColor = ShadowDark,
                Content = _root,
                Opacity = 1.0
            };
            // On macOS the card follows the main window when it moves or resizes. Dispose removes
            // these handlers.
            if (!HostUtils.RunningOnWindows)
            {
                var main = RhinoEtoApp.MainWindow;
                main.LocationChanged += OnMainWindowChanged;
                main.SizeChanged += OnMainWindowChanged;
            }
            // All three child controls accept drags, because any of them can be under the pointer.
            AttachDrag(_background);
            AttachDrag(_icon);
            AttachDrag(_name);
            // The hold timer checks every 50 ms whether a deferred hide may run. The resize timer
            // fires 200 ms after the last Windows resize event.
            _holdTimer = new UITimer { Interval = 0.05 };
            _holdTimer.Elapsed += OnHoldFrame;
            _resizeTimer = new UITimer { Interval = 0.20 };
            _resizeTimer.Elapsed += OnResizeSettled;
            LoadPreferences();
            if (HostUtils.RunningOnWindows)
            {
                Layout(_baseCardWidth);
                // Subscribed only after the first Layout, so the initial sizing raises no resize
                // handling.
                _window.SizeChanged += OnWindowSizeChanged;
            }
        }

        /// <summary>
        /// Cancels any pending deferred hide and restarts the minimum display clock, so each new
        /// command keeps the card up for at least another two seconds.
        /// </summary>
        public void ShowCommand(CommandMomentState state)
        {
            _holdTimer.Stop();
            _resizeTimer.Stop();
            _hideRequested = false;
            _commandShownAt = System.DateTime.UtcNow;
            if (!HostUtils.RunningOnWindows)
            {
                ShowMacCommand(state);
                return;
            }
            _name.Text = state.Name;
            _currentState = state;
            // On Windows the width grows by 21 units per character, clamped to 280 to 900. For
            // example, a 10-letter name gives 150 + 210 = 360, before WindowsScaled.
            _baseCardWidth = HostUtils.RunningOnWindows
                ? System.Math.Clamp(150 + state.Name.Length * 21, 280, 900)
                : System.Math.Clamp(130 + state.Name.Length * 16, 240, 640);
            UpdateIcon();
            Layout(_baseCardWidth);
            // Computed after Layout, because both centring and the right-edge offset depend on the
            // final width.
            _targetLocation = GetTargetLocation(_window.ClientSize.Width);
            if (!_window.Visible)
            {
                // Owner and location are set before Show so a new card appears in place. The
                // location is set again below for a card that was already visible.
                _window.Owner = RhinoEtoApp.MainWindow;
                _window.Location = _targetLocation;
                _window.Show();
            }
            _window.Location = _targetLocation;
            _window.BringToFront();
        }

        /// <summary>
        /// Hiding itself is immediate, since BeginHide just clears Visible. Within two seconds of
        /// ShowCommand this only marks the hide as requested, and OnHoldFrame finishes it later.
        /// </summary>
        public void HideAnimated()
        {
            if (!_window.Visible) return;
            if ((System.DateTime.UtcNow - _commandShownAt).TotalSeconds < MinimumDisplaySeconds)
            {
                _hideRequested = true;
                _holdTimer.Start();
                return;
            }
            BeginHide();
        }

        /// <summary>
        /// The hold timer is stopped first so that a pending deferred hide cannot act during
        /// disposal. On macOS, icons are disposed when they are replaced, so only the current icon
        /// is freed here.
        /// </summary>
        public void Dispose()
        {
            _holdTimer.Stop();
            if (!HostUtils.RunningOnWindows)
            {
                var main = RhinoEtoApp.MainWindow;
                main.LocationChanged -= OnMainWindowChanged;
                main.SizeChanged -= OnMainWindowChanged;
                _currentIcon?.Dispose();
                _currentFont?.Dispose();
                foreach (var font in _retiredFonts) font.Dispose();
                _window.Close();
                _holdTimer.Dispose();
                _resizeTimer.Dispose();
                _window.Dispose();
                return;
            }
            _window.SizeChanged -= OnWindowSizeChanged;
            _window.Close();
            _currentIcon?.Dispose();
            _currentFont?.Dispose();
            foreach (var image in _retiredIcons) image.Dispose();
            foreach (var font in _retiredFonts) font.Dispose();
            _holdTimer.Dispose();
            _resizeTimer.Dispose();
            _window.Dispose();
        }

        /// <summary>
        /// Always fetches a fresh icon at the current macOS scale and disposes the old one straight
        /// away, with no reuse check or retirement queue.
        /// </summary>
        private void ShowMacCommand(CommandMomentState state)
        {
            _currentState = state;
            _name.Text = state.Name;
            var previousIcon = _currentIcon;
            _currentIcon = RhinoCommandIconProvider.Get(state, MacScaled(56));
            _icon.Image = _currentIcon;
            previousIcon?.Dispose();
            // On macOS the width grows by 16 units per character, clamped to 240 to 640. A
            // 10-letter name gives 130 + 160 = 290.
            var cardWidth = System.Math.Clamp(130 + state.Name.Length * 16, 240, 640);
            LayoutMac(cardWidth);
            _targetLocation = GetTargetLocation(_window.ClientSize.Width);
            if (!_window.Visible)
            {
                _window.Owner = RhinoEtoApp.MainWindow;
                _window.Location = _targetLocation;
                _window.Show();
            }
            _window.Location = _targetLocation;
            _window.BringToFront();
        }

        /// <summary>
        /// Every size comes from _macScale, with the shadow margin added to both window dimensions.
        /// At scale 1 and cardWidth 290, the window is 296 by 78.
        /// </summary>
        private void LayoutMac(int cardWidth)
        {
            var width = MacScaled(cardWidth);
            var height = MacScaled(CardHeight);
            var shadow = MacScaled(ShadowSize);
            var iconSize = MacScaled(56);
            var iconInset = MacScaled(8);
            var iconGap = MacScaled(CardHeight);
            var totalSize = new Size(width + shadow, height + shadow);
            // Set directly, because on macOS no SizeChanged handler is attached that the
            // _settingSize guard would need to silence.
            _window.ClientSize = totalSize;
            _root.Size = totalSize;
            _background.Size = totalSize;
            _icon.Size = new Size(iconSize, iconSize);
            _root.Move(_icon, iconInset, iconInset);
            UpdateFont();
            _name.Size = new Size(System.Math.Max(1, width - iconGap), height);
            _root.Move(_name, iconGap, 0);
            _background.Invalidate();
        }

        /// <summary>
        /// Windows layout: every dimension is a base unit times _windowsScale. At the default 0.5
        /// with base width 280, the window is 140 + 3 = 143 by 48 + 3 = 51.
        /// </summary>
        private void Layout(int cardWidth)
        {
            var iconSize = HostUtils.RunningOnWindows ? WindowsScaled(WindowsCardHeight) : 56;
            var iconInset = HostUtils.RunningOnWindows ? 0 : 8;
            var iconGap = HostUtils.RunningOnWindows ? WindowsScaled(104) : CardHeight;
            var height = HostUtils.RunningOnWindows ? WindowsScaled(WindowsCardHeight) : CardHeight;
            var shadow = HostUtils.RunningOnWindows ? WindowsScaled(ShadowSize) : ShadowSize;
            var width = HostUtils.RunningOnWindows ? WindowsScaled(cardWidth) : cardWidth;
            var totalSize = new Size(
                width + shadow,
                height + shadow);
            // Goes through SetWindowSize so that OnWindowSizeChanged does not take this size
            // change for a user resize and run Layout again.
            SetWindowSize(totalSize);
            _root.Size = totalSize;
            _background.Size = totalSize;
            _icon.Size = new Size(iconSize, iconSize);
            _root.Move(_icon, iconInset, iconInset);
            UpdateFont();
            _name.Size = new Size(System.Math.Max(1, width - iconGap), height);
            _root.Move(_name, iconGap, 0);
            _background.Invalidate();
        }

        /// <summary>
        /// Clears the whole drawable to the shadow colour, then paints the white card at the
        /// top-left and draws an ink border inset by half the stroke, so the stroke stays inside
        /// the card. The uncovered strip on the right and bottom is the shadow.
        /// </summary>
        private void PaintBackground(object sender, PaintEventArgs e)
        {
            if (!(sender is Drawable drawable))
            {
                return;
            }
            if (!HostUtils.RunningOnWindows)
            {
                var height = MacScaled(CardHeight);
                var offset = MacScaled(ShadowSize);
                var drawWidth = drawable.Width - offset;
                var strokeWidth = MacScaled(2);
                // At scale 1 the stroke is 2 and the inset is 1. Max keeps the inset at one pixel
                // when half the stroke rounds down to 0.
                var inset = System.Math.Max(1, strokeWidth / 2);
                e.Graphics.Clear(ShadowDark);
                e.Graphics.FillRectangle(CardColor, 0, 0, drawWidth, height);
                using (var pen = new Pen(Ink, strokeWidth))
                {
                    e.Graphics.DrawRectangle(
                        pen,
                        inset,
                        inset,
                        System.Math.Max(1, drawWidth - inset * 2),
                        System.Math.Max(1, height - inset * 2));
                }
                return;
            }
            var cardHeight = HostUtils.RunningOnWindows ? WindowsScaled(WindowsCardHeight) : CardHeight;
            var shadowSize = HostUtils.RunningOnWindows ? WindowsScaled(ShadowSize) : ShadowSize;
            // The card's width is whatever the drawable has left after the shadow strip, so the
            // card follows the size Layout set.
            var cardWidth = drawable.Width - shadowSize;
            var border = HostUtils.RunningOnWindows ? WindowsScaled(2) : 2;
            var borderInset = System.Math.Max(1, border / 2);
            e.Graphics.Clear(ShadowDark);
            e.Graphics.FillRectangle(CardColor, 0, 0, cardWidth, cardHeight);
            using (var pen = new Pen(Ink, border))
            {
                e.Graphics.DrawRectangle(pen, borderInset, borderInset, System.Math.Max(1, cardWidth - borderInset * 2), System.Math.Max(1, cardHeight - borderInset * 2));
            }
        }

        /// <summary>
        /// Fetches a new icon only when there is none, the command changed, or the scaled size
        /// changed. The replaced image goes to RetireIcon instead of being disposed here.
        /// </summary>
        private void UpdateIcon()
        {
            if (_currentState == null) return;
            var iconSize = HostUtils.RunningOnWindows ? WindowsScaled(WindowsCardHeight) : 56;
            if (_currentIcon != null && _iconCommandId == _currentState.CommandId && _currentIconSize == iconSize) return;
            var retired = _currentIcon;
            _currentIcon = RhinoCommandIconProvider.Get(_currentState, iconSize);
            _iconCommandId = _currentState.CommandId;
            _currentIconSize = iconSize;
            _icon.Image = _currentIcon;
            RetireIcon(retired);
        }

        /// <summary>
        /// Creates a new font only when the scaled size differs from the current one. At the
        /// default Windows scale, 36 becomes 18.
        /// </summary>
        private void UpdateFont()
        {
            var size = HostUtils.RunningOnWindows ? WindowsScaled(36) : MacScaled(26);
            if (_currentFont != null && _currentFontSize == size) return;
            var retired = _currentFont;
            // A font of the card's own, not the shared one that Fonts.Monospace caches, because the
            // card disposes the fonts it retires.
            _currentFont = new Font(FontFamilies.Monospace, size, FontStyle.Bold);
            _currentFontSize = size;
            _name.Font = _currentFont;
            RetireFont(retired);
        }

        /// <summary>
        /// Derives the new scale from the client height alone, so the width keeps following the
        /// name. For example, a height of 153 gives 153 / 102 = 1.5, the maximum. Layout then sets
        /// the window to that scale's exact size. The resize timer restarts on every event, so
        /// OnResizeSettled runs only once resizing pauses.
        /// </summary>
        private void OnWindowSizeChanged(object sender, System.EventArgs e)
        {
            if (!HostUtils.RunningOnWindows || _settingSize) return;
            var clientHeight = _window.ClientSize.Height;
            if (clientHeight <= 0) return;
            _windowsScale = System.Math.Clamp(
                clientHeight / (double)(WindowsCardHeight + ShadowSize),
                MinimumScale,
                MaximumScale);
            Layout(_baseCardWidth);
            _targetLocation = _window.Location;
            _resizeTimer.Stop();
            _resizeTimer.Start();
        }

        /// <summary>
        /// Refreshes the icon at the new size and saves the scale. If the card already had a custom
        /// position, it re-saves the offset, because X is measured from the card's right edge and
        /// so shifts when the width changes.
        /// </summary>
        private void OnResizeSettled(object sender, System.EventArgs e)
        {
            _resizeTimer.Stop();
            if (!HostUtils.RunningOnWindows) return;
            UpdateIcon();
            Layout(_baseCardWidth);
            SaveWindowsScale(_windowsScale);
            if (!_customLocation.HasValue) return;
            _customLocation = ToStoredPosition(_window.Location);
            SavePosition(_window.Location);
            _targetLocation = _window.Location;
        }

        /// <summary>
        /// The flag is cleared in finally, so an exception from the size change cannot leave resize
        /// handling switched off.
        /// </summary>
        private void SetWindowSize(Size size)
        {
            _settingSize = true;
            try { _window.ClientSize = size; }
            finally { _settingSize = false; }
        }

        /// <summary>
        /// Rounds to the nearest integer and never returns less than 1. At scale 0.25, a value of 6
        /// gives Round(1.5) = 2.
        /// </summary>
        private int WindowsScaled(int value) =>
            System.Math.Max(1, (int)System.Math.Round(value * _windowsScale));

        private int MacScaled(int value) =>
            System.Math.Max(1, (int)System.Math.Round(value * _macScale));

        /// <summary>
        /// On macOS the image is disposed at once. On Windows the last eight are kept, and the
        /// oldest is disposed when a ninth arrives.
        /// </summary>
        private void RetireIcon(Image image)
        {
            if (image == null) return;
            if (!HostUtils.RunningOnWindows)
            {
                image.Dispose();
                return;
            }
            _retiredIcons.Add(image);
            if (_retiredIcons.Count <= 8) return;
            _retiredIcons[0].Dispose();
            _retiredIcons.RemoveAt(0);
        }

        private void RetireFont(Font font)
        {
            if (font == null) return;
            // As with icons on Windows, the queue keeps the last eight retired fonts on both
            // systems; the oldest is disposed when a ninth is added, and Dispose frees the rest.
            _retiredFonts.Add(font);
            if (_retiredFonts.Count <= 8) return;
            _retiredFonts[0].Dispose();
            _retiredFonts.RemoveAt(0);
        }

        /// <summary>
        /// Stops if ShowCommand cleared the request. Otherwise it keeps ticking until two seconds
        /// have passed since the show, then hides once.
        /// </summary>
        private void OnHoldFrame(object sender, System.EventArgs e)
        {
            if (!_hideRequested)
            {
                _holdTimer.Stop();
                return;
            }
            if ((System.DateTime.UtcNow - _commandShownAt).TotalSeconds < MinimumDisplaySeconds)
            {
                return;
            }
            _holdTimer.Stop();
            _hideRequested = false;
            BeginHide();
        }

        private void BeginHide()
        {
            _window.Visible = false;
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        private void AttachDrag(Control control)
        {
            control.MouseDown += OnMouseDown;
            control.MouseMove += OnMouseMove;
            control.MouseUp += OnMouseUp;
        }

        /// <summary>
        /// Only the primary button starts an interaction. The pointer is read in screen
        /// coordinates, so later moves still track correctly while the window moves under the
        /// pointer. Capturing the mouse keeps move and up events on this control after the pointer
        /// leaves it.
        /// </summary>
        private void OnMouseDown(object sender, MouseEventArgs e)
        {
            if ((e.Buttons & MouseButtons.Primary) == 0 || !Mouse.IsSupported) return;
            _pointerOrigin = Mouse.Position;
            if (IsMacResizeArea(sender, e.Location))
            {
                _resizing = true;
                _resizeWindowOrigin = _window.ClientSize;
                _resizeScaleOrigin = _macScale;
            }
            else
            {
                _dragging = true;
                _windowOrigin = _window.Location;
            }
            if (sender is Control control) control.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// When nothing is active, this only switches the cursor to mark the macOS resize corner.
        /// While dragging, the new location is the window origin plus the pointer's total travel,
        /// and moves with the primary button released are ignored.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (_resizing)
            {
                ResizeMacFromPointer();
                e.Handled = true;
                return;
            }
            if (!_dragging)
            {
                if (sender is Control hoverControl)
                {
                    hoverControl.Cursor = IsMacResizeArea(sender, e.Location) ? Cursors.SizeBottomRight : Cursors.Default;
                }
                return;
            }
            if ((Mouse.Buttons & MouseButtons.Primary) == 0) return;
            var position = Mouse.Position;
            _window.Location = new Point(
                (int)System.Math.Round(_windowOrigin.X + position.X - _pointerOrigin.X),
                (int)System.Math.Round(_windowOrigin.Y + position.Y - _pointerOrigin.Y));
            e.Handled = true;
        }

        /// <summary>
        /// Ending a resize refreshes the icon at the final scale and saves both scale and position.
        /// Ending a drag saves only the position. Both convert the location to an offset through
        /// ToStoredPosition, so the card follows the main window later.
        /// </summary>
        private void OnMouseUp(object sender, MouseEventArgs e)
        {
            if (_resizing)
            {
                _resizing = false;
                RefreshMacIcon();
                SaveMacScale(_macScale);
                SavePosition(_window.Location);
                _customLocation = ToStoredPosition(_window.Location);
                _targetLocation = _window.Location;
                if (sender is Control activeControl && activeControl.IsMouseCaptured)
                {
                    activeControl.ReleaseMouseCapture();
                }
                e.Handled = true;
                return;
            }
            if (!_dragging) return;
            _dragging = false;
            _customLocation = ToStoredPosition(_window.Location);
            _targetLocation = _window.Location;
            SavePosition(_window.Location);
            if (sender is Control control && control.IsMouseCaptured) control.ReleaseMouseCapture();
            e.Handled = true;
        }

        /// <summary>
        /// Projects the pointer's travel onto the window's diagonal: progress is the dot product of
        /// the travel and the starting size, divided by the squared diagonal. For example, a 296 by
        /// 78 window dragged 296 right and 78 down gives progress 1, so the scale doubles from its
        /// origin, then is clamped to 1.5.
        /// </summary>
        private void ResizeMacFromPointer()
        {
            if ((Mouse.Buttons & MouseButtons.Primary) == 0)
            {
                return;
            }
            var position = Mouse.Position;
            var deltaX = position.X - _pointerOrigin.X;
            var deltaY = position.Y - _pointerOrigin.Y;
            var lengthSquared = _resizeWindowOrigin.Width * _resizeWindowOrigin.Width +
                                _resizeWindowOrigin.Height * _resizeWindowOrigin.Height;
            // A zero-size starting window would divide by zero, so progress is 0 in that case.
            var progress = lengthSquared <= 0
                ? 0f
                : (deltaX * _resizeWindowOrigin.Width + deltaY * _resizeWindowOrigin.Height) / lengthSquared;
            _macScale = System.Math.Clamp(
                _resizeScaleOrigin * (1f + progress), MinimumScale, MaximumScale);
            var cardWidth = System.Math.Clamp(130 + _name.Text.Length * 16, 240, 640);
            LayoutMac(cardWidth);
            _targetLocation = _window.Location;
        }

        /// <summary>
        /// The corner zone is at least 18 pixels and grows with the macOS scale. It is tested in
        /// the sender's own coordinates, and only on the background and the label, so a press on
        /// the icon always drags.
        /// </summary>
        private bool IsMacResizeArea(object sender, PointF location)
        {
            if (HostUtils.RunningOnWindows)
            {
                return false;
            }
            var margin = System.Math.Max(18, MacScaled(18));
            if (sender == _background)
            {
                return location.X >= _background.Width - margin &&
                       location.Y >= _background.Height - margin;
            }
            return sender == _name && location.X >= _name.Width - margin && location.Y >= _name.Height - margin;
        }

        private void RefreshMacIcon()
        {
            if (_currentState == null)
            {
                return;
            }
            var previousIcon = _currentIcon;
            _currentIcon = RhinoCommandIconProvider.Get(_currentState, MacScaled(56));
            _icon.Image = _currentIcon;
            previousIcon?.Dispose();
        }

        /// <summary>
        /// On Windows a saved offset is used only if the card would still overlap the main window.
        /// Otherwise the card is centred horizontally, 78 pixels below the main window's top. On
        /// macOS a saved offset is applied without that check, and otherwise the card is centred
        /// both ways. For example, bounds at X 0 with width 1920 and a 143-wide card give X = 1777
        /// / 2 = 888.
        /// </summary>
        private Point GetTargetLocation(int width)
        {
            var bounds = MainWindowBounds();
            if (HostUtils.RunningOnWindows)
            {
                if (_customLocation is Point lastOffset)
                {
                    var restored = new Point(
                        bounds.Right - lastOffset.X - width,
                        bounds.Y + lastOffset.Y);
                    if (IsVisibleWindowsPosition(restored)) return restored;
                }
                return new Point(
                    bounds.X + System.Math.Max(0, (bounds.Width - width) / 2),
                    bounds.Y + 78);
            }
            if (_customLocation is Point offset)
            {
                return new Point(
                    bounds.Right - offset.X - width,
                    bounds.Y + offset.Y);
            }
            return new Point(
                bounds.X + System.Math.Max(0, (bounds.Width - width) / 2),
                bounds.Y + System.Math.Max(0, (bounds.Height - _window.ClientSize.Height) / 2));
        }

        /// <summary>
        /// macOS uses the location plus the client size, and Windows uses the full window bounds.
        /// Stored offsets are relative to whichever rectangle applies.
        /// </summary>
        private static Rectangle MainWindowBounds()
        {
            var main = RhinoEtoApp.MainWindow;
            if (!HostUtils.RunningOnWindows)
            {
                return new Rectangle(main.Location, main.ClientSize);
            }
            return main.Bounds;
        }

        /// <summary>
        /// Re-places the card when the main window changes, except while the card is hidden or the
        /// user is dragging or resizing it.
        /// </summary>
        private void OnMainWindowChanged(object sender, System.EventArgs e)
        {
            if (HostUtils.RunningOnWindows) return;
            if (!_window.Visible || _dragging || _resizing) return;
            _targetLocation = GetTargetLocation(_window.ClientSize.Width);
            _window.Location = _targetLocation;
        }

        /// <summary>
        /// Inverse of the offset applied in GetTargetLocation. For example, with the main window's
        /// right edge at 1920 and a 200-wide card at X 1700, the X offset is 1920 - 1900 = 20.
        /// </summary>
        private Point ToStoredPosition(Point absolutePosition)
        {
            var bounds = MainWindowBounds();
            return new Point(
                bounds.Right - (absolutePosition.X + _window.ClientSize.Width),
                absolutePosition.Y - bounds.Y);
        }

        /// <summary>
        /// True when the card's rectangle overlaps the main window at all, so a card that is only
        /// partly inside still counts.
        /// </summary>
        private bool IsVisibleWindowsPosition(Point position)
        {
            var bounds = RhinoEtoApp.MainWindow.Bounds;
            return position.X < bounds.Right &&
                   position.Y < bounds.Bottom &&
                   position.X + _window.ClientSize.Width > bounds.Left &&
                   position.Y + _window.ClientSize.Height > bounds.Top;
        }

        /// <summary>
        /// Reads only the current platform's scale, skipping non-finite values and clamping the
        /// rest. With no plug-in instance nothing is read and the defaults stay.
        /// </summary>
        private void LoadPreferences()
        {
            var settings = CommandMomentPlugin.Instance?.Settings;
            if (settings == null) return;
            if (HostUtils.RunningOnWindows &&
                settings.TryGetDouble("WindowsToastScale", out var windowsScale) &&
                double.IsFinite(windowsScale))
            {
                _windowsScale = System.Math.Clamp(windowsScale, MinimumScale, MaximumScale);
            }
            if (!HostUtils.RunningOnWindows &&
                settings.TryGetDouble("MacToastScale", out var macScale) &&
                double.IsFinite(macScale))
            {
                _macScale = System.Math.Clamp(macScale, MinimumScale, MaximumScale);
            }
            if (settings.TryGetInteger("ToastPositionVersion", out var version) &&
                version == PositionSettingsVersion &&
                settings.TryGetInteger("ToastOffsetX", out var x) &&
                settings.TryGetInteger("ToastOffsetY", out var y))
            {
                _customLocation = new Point(x, y);
            }
            else
            {
                // Without a matching version, any old offsets are removed and the current version
                // is written, so that only offsets saved from now on are accepted.
                settings.DeleteItem("ToastOffsetX");
                settings.DeleteItem("ToastOffsetY");
                settings.SetInteger("ToastPositionVersion", PositionSettingsVersion);
            }
        }

        /// <summary>
        /// Writes the version together with the offset, so LoadPreferences accepts this offset on
        /// the next load.
        /// </summary>
        private void SavePosition(Point position)
        {
            var settings = CommandMomentPlugin.Instance?.Settings;
            var offset = ToStoredPosition(position);
            settings?.SetInteger("ToastOffsetX", offset.X);
            settings?.SetInteger("ToastOffsetY", offset.Y);
            settings?.SetInteger("ToastPositionVersion", PositionSettingsVersion);
        }

        /// <summary>
        /// Does nothing if the plug-in instance is gone.
        /// </summary>
        private static void SaveMacScale(double scale)
        {
            CommandMomentPlugin.Instance?.Settings.SetDouble("MacToastScale", scale);
        }

        private static void SaveWindowsScale(double scale)
        {
            CommandMomentPlugin.Instance?.Settings.SetDouble("WindowsToastScale", scale);
        }
    }
}
