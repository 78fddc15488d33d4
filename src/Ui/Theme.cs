/*
 * Gives the window its shared look. Palette holds one brush per role, and every control that reads
 * a role reuses that same brush. Two Border-based buttons draw their own hover and press feedback
 * instead of using standard buttons. Both raise Click only when a press that began on them ends
 * inside their bounds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace ZenbeLix.Ui;

public static class Palette
{
    public static readonly IBrush Window = new SolidColorBrush(Color.Parse("#0F1317"));
    public static readonly IBrush Bar = new SolidColorBrush(Color.Parse("#181D23"));
    public static readonly IBrush BarLine = new SolidColorBrush(Color.Parse("#262C34"));
    public static readonly IBrush Icon = new SolidColorBrush(Color.Parse("#C6CED8"));
    public static readonly IBrush IconDim = new SolidColorBrush(Color.Parse("#6F7985"));
    public static readonly IBrush Hover = new SolidColorBrush(Color.Parse("#2A313A"));
    public static readonly IBrush Pressed = new SolidColorBrush(Color.Parse("#39424D"));
    public static readonly IBrush Accent = new SolidColorBrush(Color.Parse("#3DDC84"));
    public static readonly IBrush AccentText = new SolidColorBrush(Color.Parse("#06281A"));
    public static readonly IBrush Card = new SolidColorBrush(Color.Parse("#F01B2128"));
    public static readonly IBrush Text = new SolidColorBrush(Color.Parse("#E8EDF2"));
    public static readonly IBrush TextDim = new SolidColorBrush(Color.Parse("#A3AEBB"));
    public static readonly IBrush Good = new SolidColorBrush(Color.Parse("#3DDC84"));
    public static readonly IBrush Wait = new SolidColorBrush(Color.Parse("#F5C04A"));
    public static readonly IBrush Bad = new SolidColorBrush(Color.Parse("#F0655C"));
}

/// <summary>Квадратная кнопка со значком из векторной линии.</summary>
public sealed class IconButton : Border
{
    /// <summary>
    /// The vector path drawn inside the button; Icon and Active change it in place.
    /// </summary>
    private readonly Avalonia.Controls.Shapes.Path _path;
    /// <summary>
    /// The background comes from _pressed and _hover, while _active only affects the stroke colour.
    /// </summary>
    private bool _pressed, _hover, _active;

    public IconButton(Geometry icon, string tip)
    {
        // A 40 by 40 square with the 24 by 24 icon centred, leaving 8 pixels on each side.
        Width = 40; Height = 40;
        CornerRadius = new CornerRadius(9);
        Background = Brushes.Transparent;
        Cursor = new Cursor(StandardCursorType.Hand);
        _path = new Avalonia.Controls.Shapes.Path
        {
            Data = icon,
            Stroke = Palette.Icon,
            StrokeThickness = 1.7,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Width = 24, Height = 24,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        Child = _path;
        ToolTip.SetTip(this, tip);
        // The tooltip appears after half a second of hovering.
        ToolTip.SetShowDelay(this, 500);
    }

    public Geometry Icon { get => _path.Data; set => _path.Data = value; }
    /// <summary>
    /// Write-only: the tip is not kept here, only handed to ToolTip.
    /// </summary>
    public string Tip { set => ToolTip.SetTip(this, value); }

    public bool Active
    {
        get => _active;
        // Active swaps the icon stroke to the accent colour; the background still follows hover
        // and press.
        set { _active = value; _path.Stroke = value ? Palette.Accent : Palette.Icon; }
    }

    public event Action? Click;

    /// <summary>
    /// Pressed wins over hover, so a held button keeps the darker shade while the pointer is over
    /// it.
    /// </summary>
    private void Refresh() => Background = _pressed ? Palette.Pressed
        : _hover ? Palette.Hover : Brushes.Transparent;

    protected override void OnPointerEntered(PointerEventArgs e) { base.OnPointerEntered(e); _hover = true; Refresh(); }
    /// <summary>
    /// Leaving the button clears the press as well, so a release after dragging off does nothing.
    /// </summary>
    protected override void OnPointerExited(PointerEventArgs e) { base.OnPointerExited(e); _hover = false; _pressed = false; Refresh(); }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only the left button starts a press; other buttons fall through without being marked
        // handled.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _pressed = true;
        Refresh();
        // Marking the press handled keeps containers from reacting to the same press.
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // A release with no matching press here, such as after leaving or after a right click, is
        // ignored.
        if (!_pressed) return;
        _pressed = false;
        Refresh();
        e.Handled = true;
        // Click fires only if the release point is still inside the button's own size, measured
        // from its top-left corner.
        if (new Rect(Bounds.Size).Contains(e.GetPosition(this))) Click?.Invoke();
    }
}

/// <summary>Кнопка-таблетка: текст на зелёной или тёмной подложке.</summary>
public sealed class PillButton : Border
{
    private readonly TextBlock _label;
    private bool _pressed;

    public PillButton(string text, bool primary = true)
    {
        CornerRadius = new CornerRadius(17);
        Padding = new Thickness(18, 7);
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        Cursor = new Cursor(StandardCursorType.Hand);
        // Primary pills use the accent background with dark text, and the others use the hover
        // shade with normal text.
        Background = primary ? Palette.Accent : Palette.Hover;
        _label = new TextBlock
        {
            Text = text, FontSize = 13.5, FontWeight = FontWeight.SemiBold,
            Foreground = primary ? Palette.AccentText : Palette.Text
        };
        Child = _label;
    }

    public string Text { get => _label.Text ?? ""; set => _label.Text = value; }
    public event Action? Click;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Any pointer button starts a press here, shown by dimming to 80% opacity.
        _pressed = true; Opacity = 0.8; e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Opacity is restored on every release, before the press check.
        Opacity = 1;
        if (!_pressed) return;
        _pressed = false; e.Handled = true;
        // Leaving the pill does not cancel the press; only the release position decides whether
        // Click fires.
        if (new Rect(Bounds.Size).Contains(e.GetPosition(this))) Click?.Invoke();
    }
}
