/*
 * Builds the app's shared WinUI visuals in code: cached fonts and hex-parsed brushes, text blocks,
 * template-stripped buttons with painted faces, and hover tooltips. Brush and Font form the base
 * layer that Text, Button, Gradient and Decorate build on, so colors go through one brush cache.
 * Button gets a bare button from CleanButton, wraps the caption in a bordered face and hands both
 * to Decorate, which repaints the face when pointer, press, enabled or focus state changes.
 * Tooltip builds a popup once per element and drives it through pointer, focus and unload events
 * and a one-shot timer. The static caches have no locking.
 */
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;

namespace RalveFen.DziennikPokladowy.Windows;

// Theme-independent controls, kept in one place so the app stays uniform.
static class JournalStyle
{
    /// <summary>
    /// Keyed by the exact string passed, so "#0b2233" and "0b2233" make two entries with equal
    /// colors.
    /// </summary>
    static readonly Dictionary<string, SolidColorBrush> brushes = [];

    static ControlTemplate? buttonTemplate;
    static FontFamily? regular;
    static FontFamily? bold;
    static FontFamily? title;

    /// <summary>
    /// Each family is created on first request and reused afterwards; the semibold string is a
    /// comma-separated fallback list naming the same file under two family names.
    /// </summary>
    internal static FontFamily Font(bool semibold = false) => semibold
        ? bold ??= new FontFamily("ms-appx:///Assets/Barlow-SemiBold.ttf#Barlow, ms-appx:///Assets/Barlow-SemiBold.ttf#Barlow SemiBold")
        : regular ??= new FontFamily("ms-appx:///Assets/Barlow-Regular.ttf#Barlow");

    // The font for the app title.
    internal static FontFamily TitleFont() => title ??= new FontFamily(
        "ms-appx:///Assets/Rajdhani-SemiBold.ttf#Rajdhani SemiBold, ms-appx:///Assets/Rajdhani-SemiBold.ttf#Rajdhani");

    internal static SolidColorBrush Brush(string hex)
    {
        if (brushes.TryGetValue(hex, out var cached)) return cached;
        // Leading '#' characters are dropped. Eight digits are read as AARRGGBB, any other length
        // as RRGGBB with alpha 255: "#edf5fa" gives 0xEDF5FA, so R=0xED, G=0xF5, B=0xFA. Text that
        // is not hex makes uint.Parse throw before anything is cached.
        var value = hex.AsSpan().TrimStart('#');
        var number = uint.Parse(value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        var color = value.Length == 8
            ? Color.FromArgb((byte)(number >> 24), (byte)(number >> 16), (byte)(number >> 8), (byte)number)
            : Color.FromArgb(255, (byte)(number >> 16), (byte)(number >> 8), (byte)number);
        return brushes[hex] = new SolidColorBrush(color);
    }

    /// <summary>
    /// Text scaling is off so the system text size never changes the given pixel size; wrapping is
    /// off unless a caller, like Tooltip, turns it on.
    /// </summary>
    internal static TextBlock Text(string value, double pixels = 14, bool semibold = false, string color = "#edf5fa") => new()
    {
        Text = value,
        FontFamily = Font(semibold),
        FontSize = pixels,
        FontWeight = semibold ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = Brush(color),
        TextWrapping = TextWrapping.NoWrap,
        IsTextScaleFactorEnabled = false,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// The template is a bare ContentPresenter, so none of the default button visuals appear; its
    /// Transparent background keeps the whole area hit-testable. The template is parsed once and
    /// shared by every button.
    /// </summary>
    internal static Button CleanButton()
    {
        var button = new Button();
        button.Template = buttonTemplate ??= (ControlTemplate)XamlReader.Load("""
            <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" TargetType="Button">
                <ContentPresenter Background="Transparent" Content="{TemplateBinding Content}"
                                  HorizontalContentAlignment="Stretch" VerticalContentAlignment="Stretch"/>
            </ControlTemplate>
            """);
        button.Padding = new(0);
        button.MinWidth = 0;
        button.MinHeight = 0;
        button.BorderThickness = new(0);
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.VerticalContentAlignment = VerticalAlignment.Stretch;
        button.UseSystemFocusVisuals = false;
        button.FontFamily = Font();
        button.IsTextScaleFactorEnabled = false;
        return button;
    }

    /// <summary>
    /// Height is fixed at 34 and the width follows the caption plus 10 pixels of padding per side.
    /// </summary>
    internal static Button Button(string caption, Action clicked)
    {
        var label = Text(caption, semibold: true);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        var face = new Border
        {
            CornerRadius = new(6),
            BorderThickness = new(1),
            Padding = new(10, 0, 10, 0),
            Child = label,
        };
        var button = CleanButton();
        button.Content = face;
        button.Height = 34;
        // The handler ignores sender and event args and just runs the callback.
        button.Click += delegate { clicked(); };
        // The content is a Border rather than a string, so the caption is also set as the
        // automation name.
        AutomationProperties.SetName(button, caption);
        // The face gets no background or border brush here; Decorate supplies both.
        Decorate(button, face);
        return button;
    }

    /// <summary>
    /// A vertical gradient down the horizontal middle; both colors go through the brush cache.
    /// </summary>
    internal static LinearGradientBrush Gradient(string top, string bottom) => new()
    {
        StartPoint = new(0.5, 0),
        EndPoint = new(0.5, 1),
        GradientStops =
        {
            new() { Offset = 0, Color = Brush(top).Color },
            new() { Offset = 1, Color = Brush(bottom).Color },
        },
    };

    // Paints the gradient, hover state, and focus ring. Returns a refresh action.
    internal static Action Decorate(Button button, Border face, Func<bool>? selected = null)
    {
        // New gradient brushes are made per call, so each decorated button has its own.
        var normal = Gradient("#153247", "#0b2233");
        var hover = Gradient("#1b4056", "#112d40");
        var down = Gradient("#0e2738", "#0b2233");
        void refresh()
        {
            // selected lets a caller hold the hover look, such as for a current item; its changes
            // are not observed, so the caller must run the returned refresh. Pressed beats lifted
            // for the background, and keyboard focus beats lifted for the border.
            var lifted = button.IsPointerOver || (selected?.Invoke() ?? false);
            face.Background = button.IsPressed ? down : lifted ? hover : normal;
            face.BorderBrush = Brush(button.FocusState == FocusState.Keyboard ? "#7aa2f7" : lifted ? "#548298" : "#34566a");
            face.Opacity = button.IsEnabled ? 1 : 0.55;
        }
        // One callback per property; the registrations are never removed.
        foreach (var property in new[] { ButtonBase.IsPointerOverProperty, ButtonBase.IsPressedProperty, Control.IsEnabledProperty, UIElement.FocusStateProperty })
            button.RegisterPropertyChangedCallback(property, delegate { refresh(); });
        refresh();
        return refresh;
    }

    // A compact tooltip shown after a short hover delay.
    // Calling again for the same element only updates the text of its existing tip.
    static readonly ConditionalWeakTable<FrameworkElement, TextBlock> tips = new();

    internal static void Tooltip(FrameworkElement element, string text, bool above = false,
        HorizontalAlignment alignment = HorizontalAlignment.Center, double gap = 5, FrameworkElement? anchor = null,
        bool showOnFocus = false)
    {
        // On a repeat call every argument other than text is ignored.
        if (tips.TryGetValue(element, out var existingLabel))
        {
            existingLabel.Text = text;
            return;
        }
        // The anchor only sets the position; events are still taken from element.
        anchor ??= element;

        var label = Text(text, 13);
        label.TextWrapping = TextWrapping.Wrap;
        // The weak table holds the label without keeping the element alive.
        tips.Add(element, label);
        var face = new Border
        {
            Child = label,
            MaxWidth = 230,
            Padding = new(8, 4, 8, 4),
            BorderBrush = Brush("#537c92"),
            BorderThickness = new(1),
            CornerRadius = new(5),
            Background = Brush("#0c2131"),
            IsHitTestVisible = false,
        };
        var popup = new Popup { Child = face, IsHitTestVisible = false };

        // A non-repeating 500 ms timer on the element's dispatcher queue; each tick calls place
        // once.
        var delay = element.DispatcherQueue.CreateTimer();
        delay.IsRepeating = false;
        delay.Interval = TimeSpan.FromMilliseconds(500);
        var hovered = false;

        bool wanted() => element.IsLoaded && element.Visibility == Visibility.Visible
            && (hovered || (showOnFocus && element.FocusState != FocusState.Unfocused));

        void place()
        {
            // The check runs again because hover or focus may have ended during the delay.
            var root = element.XamlRoot;
            if (root is null || !root.IsHostVisible || !wanted())
            {
                popup.IsOpen = false;
                return;
            }
            // Measure with the real wrapping width and compute an explicit position, so the
            // tooltip never clips against the window edge.
            var location = anchor.TransformToVisual(root.Content)
                .TransformPoint(new Point(0, 0));
            // The measure width is capped at 230 and at the window width minus 16, but never below
            // 1: a 200-wide window gives 184.
            face.Measure(new Size(Math.Min(230, Math.Max(1, root.Size.Width - 16)), double.PositiveInfinity));
            var size = face.DesiredSize;
            // For an anchor at x 100, 40 wide, and a 120-wide tip, centering gives 100 + (40 -
            // 120) / 2 = 60.
            var preferred = alignment switch
            {
                HorizontalAlignment.Left => location.X,
                HorizontalAlignment.Right => location.X + anchor.ActualWidth - size.Width,
                _ => location.X + (anchor.ActualWidth - size.Width) / 2,
            };
            var x = preferred;
            var y = above ? location.Y - gap - size.Height : location.Y + anchor.ActualHeight + gap;
            popup.XamlRoot = root;
            // This keeps an 8-pixel margin. The Max(8, ...) stops Math.Clamp from throwing when
            // the tip is wider than the window minus 16: in an 800-wide window, a 120-wide tip
            // lands between 8 and 672.
            popup.HorizontalOffset = Math.Clamp(x, 8, Math.Max(8, root.Size.Width - size.Width - 8));
            popup.VerticalOffset = Math.Clamp(y, 8, Math.Max(8, root.Size.Height - size.Height - 8));
            popup.IsOpen = true;
        }

        void assess()
        {
            if (!wanted())
            {
                delay.Stop();
                popup.IsOpen = false;
                return;
            }
            // The timer starts only if the tip is neither open nor pending, so repeated enter or
            // focus events do not restart the delay.
            if (!popup.IsOpen && !delay.IsRunning)
                delay.Start();
        }

        delay.Tick += delegate { place(); };
        element.PointerEntered += delegate { hovered = true; assess(); };
        element.PointerExited += delegate { hovered = false; assess(); };
        element.PointerCanceled += delegate { hovered = false; assess(); };
        element.GotFocus += delegate { assess(); };
        element.LostFocus += delegate { assess(); };
        // Unloading clears the hover flag and stops the timer so the tip cannot reopen on its own.
        element.Unloaded += delegate { hovered = false; delay.Stop(); popup.IsOpen = false; };
        // When the text is changed by a repeat call while the tip is open, it is measured and
        // placed again.
        label.SizeChanged += delegate { if (popup.IsOpen) place(); };
    }
}
