/*
 * Shows a borderless, topmost card with the current command's icon and name over the main window,
 * fading it in and out with a timer-driven smoothstep animation. ShowCommand sizes and places the
 * card, reloads the icon only when the command id changes, shows the window at zero opacity if it
 * is hidden, then fades it to full opacity. HideAnimated fades it to zero and hides the window
 * when the fade ends. Dragging moves the card and dragging its bottom-right corner changes a
 * shared scale; both are written to plugin settings and read back in the constructor. On Windows
 * opacity goes through the native control by reflection, with the Eto Opacity property as
 * fallback.
 */
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Runtime;
using Rhino.UI;

namespace CommandMoment;

internal sealed class EtoCommandToast : ICommandToast
{
    private const double FadeInSeconds = 1.0;
    private const double FadeOutSeconds = 1.0;
    /// <summary>
    /// Unscaled card height; heights and scales convert through it, so scale 1.5 gives 78 pixels.
    /// </summary>
    private const int BaseHeight = 52;

    private readonly FloatingForm _window;
    private readonly Drawable _surface;
    private readonly UITimer _timer;
    /// <summary>
    /// Used both as the window background and as the paint clear colour, so the surface and window
    /// edges match.
    /// </summary>
    private static readonly Color CardColor = Color.FromArgb(232, 232, 232, 255);
    private static readonly Color TextColor = Color.FromArgb(35, 35, 35, 255);
    private DateTime _animationStarted;
    private double _fromOpacity;
    private double _toOpacity;
    /// <summary>
    /// Last opacity actually applied; the next animation starts from it, so a fade reversed midway
    /// continues instead of jumping.
    /// </summary>
    private double _visualOpacity;
    /// <summary>
    /// Chooses the fade-out duration, makes the last frame hide the window, and is checked again on
    /// mouse up.
    /// </summary>
    private bool _hideWhenFinished;
    private CommandMomentState? _currentState;
    private Guid _iconCommandId;
    private Image? _iconImage;
    private bool _dragging;
    private PointF _dragPointerOrigin;
    private Point _dragWindowOrigin;
    /// <summary>
    /// Null until the user drags the card or a saved position loads; when set it replaces the
    /// centred default position.
    /// </summary>
    private Point? _customLocation;
    private bool _resizing;
    private PointF _resizePointerOrigin;
    private Size _resizeWindowOrigin;
    private double _resizeScaleOrigin;
    /// <summary>
    /// True while the code itself resizes the window, so SizeChanged does not treat that as a user
    /// resize and overwrite the scale.
    /// </summary>
    private bool _settingWindowSize;
    private string _commandName = "Command";
    /// <summary>
    /// Multiplier for window size, icon, font and hit area, kept within 0.75 to 3.
    /// </summary>
    private double _userScale = 1.0;

    internal EtoCommandToast()
    {
        _surface = new Drawable { Size = new Size(280, BaseHeight) };
        _surface.Paint += PaintSurface;
        _surface.MouseDown += OnMouseDown;
        _surface.MouseMove += OnMouseMove;
        _surface.MouseUp += OnMouseUp;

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
            ClientSize = new Size(280, BaseHeight),
            BackgroundColor = CardColor,
            Content = _surface,
            Opacity = HostUtils.RunningOnWindows ? 1.0 : 0.0
        };
        // A Windows size change not made by SetWindowSize comes from the native frame, so the
        // scale is taken from height: 78 pixels gives 78 / 52 = 1.5, clamped and saved.
        _window.SizeChanged += (_, _) =>
        {
            _surface.Size = _window.ClientSize;
            if (HostUtils.RunningOnWindows && !_settingWindowSize)
            {
                if (_window.ClientSize.Height > 0)
                {
                    _userScale = Math.Clamp((double)_window.ClientSize.Height / BaseHeight, .75, 3);
                    SaveScale(_userScale);
                }
            }

            _surface.Invalidate();
        };
        // About sixty frames per second.
        _timer = new UITimer { Interval = 1.0 / 60.0 };
        _timer.Elapsed += OnAnimationFrame;
        LoadPreferences();
    }

    public void ShowCommand(CommandMomentState state)
    {
        _currentState = state;
        _commandName = state.Name;
        ResizeAndPosition();
        UpdateIcon();

        // Opacity is forced to zero on both sides of Show and the animation start reset to zero,
        // so the fade-in begins from invisible.
        if (!_window.Visible)
        {
            _window.Owner = RhinoEtoApp.MainWindow;
            if (HostUtils.RunningOnWindows)
            {
                SetWindowsNativeOpacity(0.0);
            }
            else
            {
                _window.Opacity = 0.0;
            }
            _window.Show();
            if (HostUtils.RunningOnWindows)
            {
                SetWindowsNativeOpacity(0.0);
            }
            else
            {
                _window.Opacity = 0.0;
            }
            _visualOpacity = 0.0;
        }

        _surface.Invalidate();
        _window.BringToFront();
        // For a card already visible, the fade starts from its current opacity, so a card halfway
        // through fading out turns back smoothly.
        Animate(_visualOpacity, 1.0, false);
    }

    public void HideAnimated()
    {
        // A hidden card needs no fade, so no timer is started.
        if (!_window.Visible)
        {
            return;
        }

        Animate(_visualOpacity, 0.0, true);
    }

    public void Dispose()
    {
        // The timer stops first so no animation frame runs against a closed window.
        _timer.Stop();
        _iconImage?.Dispose();
        _window.Close();
        _timer.Dispose();
        _window.Dispose();
    }

    private void ResizeAndPosition()
    {
        // Width is 96 plus 8 per character, clamped to 190–420: a 4-character name gives 190, a
        // 20-character name 256, which at scale 1.5 becomes 384 by 78.
        var width = Math.Clamp(96 + (_commandName.Length * 8), 190, 420);
        var windowSize = new Size((int)Math.Round(width * _userScale), (int)Math.Round(BaseHeight * _userScale));
        SetWindowSize(windowSize);
        var mainBounds = RhinoEtoApp.MainWindow.Bounds;
        // The default spot is centred horizontally, 78 pixels below the main window's top; a card
        // wider than the window starts at its left edge.
        _window.Location = _customLocation ?? new Point(
            mainBounds.X + Math.Max(0, (mainBounds.Width - windowSize.Width) / 2),
            mainBounds.Y + 78);
    }

    private void PaintSurface(object? sender, PaintEventArgs e)
    {
        var scale = (float)_userScale;
        e.Graphics.Clear(CardColor);

        // Icon side is 40 times the scale but never under 24, so scale 0.75 gives 30.
        var iconSize = Math.Max(24, (int)Math.Round(40 * scale));
        var iconX = Math.Max(6, (int)Math.Round(8 * scale));
        // Without an icon the name is still drawn, in the same place.
        if (_iconImage is not null)
        {
            var iconY = Math.Max(0, (_surface.Height - iconSize) / 2);
            e.Graphics.ImageInterpolation = ImageInterpolation.High;
            e.Graphics.DrawImage(_iconImage, new RectangleF(iconX, iconY, iconSize, iconSize));
        }

        // At scale 1 the text starts at 8 + 40 + 8 = 56; the font is 14 times the scale, at least
        // 9, and is centred vertically from its measured height.
        var textX = iconX + iconSize + Math.Max(6, (int)Math.Round(8 * scale));
        using var font = new Font(SystemFont.Bold, Math.Max(9, 14 * scale));
        var measured = e.Graphics.MeasureString(font, _commandName);
        var textY = Math.Max(0, (_surface.Height - measured.Height) / 2);
        e.Graphics.DrawText(font, TextColor, textX, textY, _commandName);
    }

    private void UpdateIcon()
    {
        // The icon is fetched once per command id; repeated shows of the same command keep the
        // loaded image.
        if (_currentState is null || _iconCommandId == _currentState.CommandId)
        {
            return;
        }

        // The old image is disposed only after the new one is assigned.
        var previousIcon = _iconImage;
        _iconImage = RhinoCommandIconProvider.Get(_currentState, 32);
        _iconCommandId = _currentState.CommandId;
        previousIcon?.Dispose();
        _surface.Invalidate();
    }

    private void Animate(double fromOpacity, double toOpacity, bool hide)
    {
        // Restarting stops any running fade, clamps both ends to 0–1 and records the start time
        // for the frame handler.
        _timer.Stop();
        _fromOpacity = Math.Clamp(fromOpacity, 0.0, 1.0);
        _toOpacity = Math.Clamp(toOpacity, 0.0, 1.0);
        _hideWhenFinished = hide;
        _animationStarted = DateTime.UtcNow;
        _timer.Start();
    }

    private void OnAnimationFrame(object? sender, EventArgs e)
    {
        var duration = _hideWhenFinished ? FadeOutSeconds : FadeInSeconds;
        var progress = Math.Clamp((DateTime.UtcNow - _animationStarted).TotalSeconds / duration, 0.0, 1.0);
        // Smoothstep easing 3p² − 2p³: progress 0.25 gives 0.15625, 0.5 gives 0.5.
        var eased = progress * progress * (3.0 - 2.0 * progress);
        SetVisualOpacity(_fromOpacity + ((_toOpacity - _fromOpacity) * eased));

        if (progress < 1.0)
        {
            return;
        }

        // The last frame snaps to the exact target; after a fade-out the window is hidden and the
        // active document's views redrawn.
        _timer.Stop();
        SetVisualOpacity(_toOpacity);
        if (_hideWhenFinished)
        {
            _window.Visible = false;
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }
    }

    private void SetVisualOpacity(double opacity)
    {
        _visualOpacity = Math.Clamp(opacity, 0.0, 1.0);
        // Off Windows, or when the native call returns false, the Eto Opacity property is used
        // instead.
        if (HostUtils.RunningOnWindows && SetWindowsNativeOpacity(_visualOpacity))
        {
            return;
        }

        _window.Opacity = _visualOpacity;
    }

    private bool SetWindowsNativeOpacity(double opacity)
    {
        try
        {
            // Reflection sets a writable Opacity property on the native control; a missing
            // control, missing or read-only property, or any exception returns false.
            var control = _window.ControlObject;
            if (control is null)
            {
                return false;
            }

            var property = control.GetType().GetProperty("Opacity");
            if (property is null || !property.CanWrite)
            {
                return false;
            }

            property.SetValue(control, Math.Clamp(opacity, 0.0, 1.0));
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void OnMouseDown(object? sender, MouseEventArgs e)
    {
        // Only primary-button presses start a gesture, and only where mouse input is supported.
        if ((e.Buttons & MouseButtons.Primary) == 0 || !Mouse.IsSupported)
        {
            return;
        }

        // A press stops any fade and makes the card fully opaque; origins use screen coordinates
        // so deltas stay valid while the window moves under the pointer.
        _timer.Stop();
        SetVisualOpacity(1.0);
        if (IsResizeArea(e.Location))
        {
            _resizing = true;
            _resizePointerOrigin = Mouse.Position;
            _resizeWindowOrigin = _window.ClientSize;
            _resizeScaleOrigin = _userScale;
        }
        else
        {
            _dragging = true;
            _dragPointerOrigin = Mouse.Position;
            _dragWindowOrigin = _window.Location;
        }
        _surface.CaptureMouse();
        e.Handled = true;
    }

    private void OnMouseMove(object? sender, MouseEventArgs e)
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

        // With no gesture active, the cursor only hints at the corner resize area.
        _surface.Cursor = IsResizeArea(e.Location) ? Cursors.SizeBottomRight : Cursors.Default;
    }

    private void OnMouseUp(object? sender, MouseEventArgs e)
    {
        // Ending a resize saves the scale, ending a drag stores and saves the location; a release
        // with no gesture is left unhandled.
        if (_resizing)
        {
            _resizing = false;
            SaveScale(_userScale);
        }
        else if (_dragging)
        {
            _dragging = false;
            _customLocation = _window.Location;
            SavePosition(_window.Location);
        }
        else
        {
            return;
        }

        if (_surface.IsMouseCaptured)
        {
            _surface.ReleaseMouseCapture();
        }
        // A fade-out that the press cancelled starts again, so the card still hides.
        if (_hideWhenFinished)
        {
            HideAnimated();
        }
        e.Handled = true;
    }

    private void ResizeFromPointer()
    {
        if ((Mouse.Buttons & MouseButtons.Primary) == 0)
        {
            return;
        }

        var pointer = Mouse.Position;
        var dx = pointer.X - _resizePointerOrigin.X;
        var dy = pointer.Y - _resizePointerOrigin.Y;
        // The pointer delta is projected onto the window diagonal: for 280 by 52, a move of (28,
        // 5.2) gives 8110.4 / 81104 = 0.1, so scale 1 becomes 1.1.
        var lengthSquared = (_resizeWindowOrigin.Width * _resizeWindowOrigin.Width) + (_resizeWindowOrigin.Height * _resizeWindowOrigin.Height);
        var projection = lengthSquared <= 0 ? 0 : ((dx * _resizeWindowOrigin.Width) + (dy * _resizeWindowOrigin.Height)) / lengthSquared;
        _userScale = Math.Clamp(_resizeScaleOrigin * (1f + projection), .75, 3);
        // Dividing by the starting scale recovers the unscaled size, so the width chosen for the
        // current name is kept.
        var baseWidth = _resizeWindowOrigin.Width / _resizeScaleOrigin;
        var baseHeight = _resizeWindowOrigin.Height / _resizeScaleOrigin;
        var size = new Size((int)Math.Round(baseWidth * _userScale), (int)Math.Round(baseHeight * _userScale));
        SetWindowSize(size);
        UpdateIcon();
        _surface.Invalidate();
    }

    private void MoveFromPointer()
    {
        if ((Mouse.Buttons & MouseButtons.Primary) == 0)
        {
            return;
        }

        var pointer = Mouse.Position;
        // New location is the starting location plus the pointer's screen movement since the
        // press.
        _window.Location = new Point(
            (int)Math.Round(_dragWindowOrigin.X + pointer.X - _dragPointerOrigin.X),
            (int)Math.Round(_dragWindowOrigin.Y + pointer.Y - _dragPointerOrigin.Y));
    }

    private bool IsResizeArea(PointF point)
    {
        // The resize corner is a square of 24 times the scale, never smaller than 24.
        var area = Math.Max(24, (int)Math.Round(24 * _userScale));
        return point.X >= _surface.Width - area && point.Y >= _surface.Height - area;
    }

    private void SetWindowSize(Size size)
    {
        _settingWindowSize = true;
        try
        {
            _window.ClientSize = size;
            _surface.Size = size;
        }
        finally
        {
            _settingWindowSize = false;
        }
    }

    private void LoadPreferences()
    {
        var settings = CommandMomentPlugin.Instance?.Settings;
        if (settings is null)
        {
            return;
        }

        // A position is restored only when both coordinates are stored.
        if (settings.TryGetInteger("ToastX", out var x) && settings.TryGetInteger("ToastY", out var y))
        {
            _customLocation = new Point(x, y);
        }

        // ToastScale is preferred; ToastHeight is converted through BaseHeight, so 104 gives 2.0.
        if (settings.TryGetDouble("ToastScale", out var scale))
        {
            _userScale = Math.Clamp(scale, .75, 3);
        }
        else if (settings.TryGetInteger("ToastHeight", out var height))
        {
            _userScale = Math.Clamp(height / (double)BaseHeight, .75, 3);
        }
    }

    private static void SavePosition(Point position)
    {
        var settings = CommandMomentPlugin.Instance?.Settings;
        if (settings is null)
        {
            return;
        }

        settings.SetInteger("ToastX", position.X);
        settings.SetInteger("ToastY", position.Y);
    }

    private static void SaveScale(double scale)
    {
        // Nothing is saved when no plugin instance exists.
        CommandMomentPlugin.Instance?.Settings.SetDouble("ToastScale", scale);
    }
}
