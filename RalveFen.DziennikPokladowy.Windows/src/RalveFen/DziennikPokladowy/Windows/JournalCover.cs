/*
 * Builds the panel's cover: a hero area with a backdrop image, brand link, minimize button,
 * heading, four site shortcuts and a status lamp, followed by the primary action button, a
 * message, instructions with a settings link, and a read-only code box. Refresh pulls state from
 * JournalModel, rearranges the layout for the current width, updates the action button and lamp
 * state, then calls RenderMotion to paint. All timing comes from one Stopwatch. While the lamp or
 * action reports ongoing motion, RenderMotion hooks CompositionTarget.Rendering to repaint every
 * frame; when idle, it arms a one-shot dispatcher timer for the next scheduled sweep instead.
 * Unloading the cover, or hiding the panel, stops both.
 */
using System.Diagnostics;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Text;
using Windows.Foundation;
using Windows.UI;

namespace RalveFen.DziennikPokladowy.Windows;

sealed class JournalCover
{
    /// <summary>
    /// Source of every caption, code, status and lamp state shown here; the cover reads it on each
    /// Refresh and only calls back into it for the settings link and the primary action.
    /// </summary>
    readonly JournalModel model;
    public FrameworkElement Content => root;
    readonly StackPanel root = new() { Spacing = 11 };
    readonly Grid hero;
    readonly Grid headingSlot;
    readonly TextBlock heading;
    readonly Grid shortcuts;
    /// <summary>
    /// Kept in creation order, so ArrangeCover can place the buttons by index 0 to 3.
    /// </summary>
    readonly List<Button> shortcutButtons = [];
    readonly Button minimizeButton;
    /// <summary>
    /// Raised when the left button is pressed on the transparent layer over the hero, so the host
    /// can start a window drag.
    /// </summary>
    public event Action? DragRequested;
    /// <summary>
    /// The setter rewrites the minimize button's name and tooltip only when the value actually
    /// changes.
    /// </summary>
    public bool KeepInTray { get => keepInTray; set { if (keepInTray != value) { keepInTray = value; SetMinimizeDescription(); } } }
    readonly TextBlock message;
    readonly TextBlock instructions;
    readonly TextBox code;
    /// <summary>
    /// Started at construction; every timestamp below is in milliseconds from this clock, so start
    /// times and now can be subtracted directly.
    /// </summary>
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// One-shot timer used only while nothing is animating, to wake RenderMotion when the next
    /// connected sweep is due.
    /// </summary>
    readonly DispatcherQueueTimer sweepWake;
    bool renderingMotion, keepInTray;
    /// <summary>
    /// Null until the first ArrangeCover, so that first call always builds the shortcut grid.
    /// </summary>
    bool? narrow;
    public JournalCover(JournalModel model, Action minimize)
    {
        this.model = model;
        // Field initializers run before this body, so root already exists and the timer uses its
        // dispatcher queue.
        sweepWake = root.DispatcherQueue.CreateTimer();
        sweepWake.IsRepeating = false;
        sweepWake.Tick += (_, _) => RenderMotion();
        hero = new Grid { Height = 246, CornerRadius = new CornerRadius(8) };
        headingSlot = new Grid { Height = 46 };
        heading = JournalStyle.Text("Dziennik pokładowy", 36, true, "#edf5fa");
        shortcuts = new Grid { ColumnSpacing = 6, RowSpacing = 6, UseLayoutRounding = false };
        message = JournalStyle.Text("", 14, false, "#a6bdcd"); instructions = JournalStyle.Text("", 14, false, "#a6bdcd");
        code = new TextBox { IsReadOnly = true, FontSize = 16, Height = 56, Padding = new Thickness(15, 0, 15, 0), VerticalContentAlignment = VerticalAlignment.Center, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Background = JournalStyle.Brush("#081726"), BorderBrush = JournalStyle.Brush("#525c67"), Foreground = JournalStyle.Brush("#ffffff"), IsTextScaleFactorEnabled = false };
        var backdrop = new Grid { Margin = new Thickness(1), CornerRadius = new CornerRadius(7) };
        backdrop.Background = new ImageBrush { ImageSource = new BitmapImage(new Uri("ms-appx:///Assets/centaurus.jpg")), Stretch = Stretch.UniformToFill, AlignmentX = AlignmentX.Center, AlignmentY = AlignmentY.Center };
        // The gradient overlay darkens the top and bottom of the image behind the brand link and
        // heading, leaving the middle lighter.
        hero.Background = JournalStyle.Brush("#0c2336"); hero.Children.Add(backdrop); hero.Children.Add(new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), BorderBrush = JournalStyle.Brush("#28495f"), Background = Gradient(new(0, 0), new(0, 1), (0, "#b305101b"), (.30, "#2005101b"), (.58, "#1605101b"), (1, "#f205101b")) });
        // Giving the layer a brush, rather than none, lets it receive pointer presses. Children
        // added after it (links, heading, lamp) lie above it and keep their own clicks.
        var drag = new Grid { Background = JournalStyle.Brush("#00000000") };
        drag.PointerPressed += (_, e) => { if (e.GetCurrentPoint(drag).Properties.IsLeftButtonPressed) DragRequested?.Invoke(); };
        hero.Children.Add(drag);
        // The logo is nudged up by one pixel inside its button.
        var logo = Image("RalveFenLogo.png", Stretch.Uniform); logo.Margin = new Thickness(12, 0, 12, 0); logo.RenderTransform = new TranslateTransform { Y = -1 };
        // All five colours are the same, so the brand link's frame looks identical at rest, on
        // hover, pressed and focused.
        var brandLink = MakeButton("ralveFenBrandLink", "Otwórz RalveFen.pl w przeglądarce", logo, () => RecorderHost.Open("/"), 5, "#00000000", "#00000000", "#00000000", "#00000000", "#00000000");
        Anchor(brandLink, HorizontalAlignment.Left, VerticalAlignment.Top, new(18, 18, 0, 0), 168, 34);
        JournalStyle.Tooltip(brandLink, "RalveFen.pl", false, HorizontalAlignment.Center, -2);
        hero.Children.Add(brandLink);
        var closeMark = new Border { Width = 12, Height = 2, CornerRadius = new CornerRadius(1), Background = JournalStyle.Brush("#edf5fa"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Runs the minimize callback passed to the constructor; its accessible name and tooltip
        // come from SetMinimizeDescription just below.
        minimizeButton = MakeButton("minimizePanel", "", closeMark, minimize, 6, "#65102534", "#901a3b50", "#b01b4359", "#483d5d72", "#537c92");
        Anchor(minimizeButton, HorizontalAlignment.Right, VerticalAlignment.Top, new(0, 19, 18, 0), 32, 32);
        SetMinimizeDescription(); hero.Children.Add(minimizeButton);
        var headingStack = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(18, 0, 0, 12) };
        heading.FontFamily = JournalStyle.TitleFont(); heading.FontWeight = FontWeights.SemiBold;
        heading.VerticalAlignment = VerticalAlignment.Center; heading.IsHitTestVisible = false;
        AutomationProperties.SetAccessibilityView(heading, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Content);
        headingSlot.Children.Add(heading);
        headingStack.Children.Add(headingSlot); headingStack.Children.Add(shortcuts);
        // Each entry is the caption, the asset base name (used for the icon and the automation
        // id), the site path opened on click, and a fixed button width.
        foreach (var (text, file, url, width) in new[]
        {
            ("Czytelnia", "reading", "/czytelnia", 89.1562500d),
            ("Pulpit", "dashboard", "/", 70.34375d),
            ("Narzędzia", "tools", "/narzedzia", 93.6093750d),
            ("Flota", "fleet", "/flota", 66.125d)
        })
        {
            var icon = Image(file + ".png", Stretch.Uniform); icon.Width = icon.Height = 15;
            var label = JournalStyle.Text(text, 13, true, "#edf5fa"); label.VerticalAlignment = VerticalAlignment.Center;
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(8, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(icon); content.Children.Add(label);
            // The dashboard shortcut gets a longer accessible name than its visible caption; the
            // others use the caption.
            var button = MakeButton("cover-" + file, file == "dashboard" ? "Pulpit — Centrum dowodzenia" : text, content, () => RecorderHost.Open(url), 6, "#eb0c2336", "#1a3b50", "#123242", "#2a4e63", "#537c92");
            // Turning off layout rounding lets the fractional widths above take effect as given,
            // rather than being snapped to whole pixels.
            button.UseLayoutRounding = false;
            button.Width = width; button.Height = 32; button.HorizontalAlignment = HorizontalAlignment.Left;
            shortcutButtons.Add(button);
            shortcuts.Children.Add(button);
        }
        hero.Children.Add(headingStack);
        hero.Children.Add(CreateLamp());
        root.Children.Add(hero);
        root.Children.Add(CreateAction());
        message.TextWrapping = instructions.TextWrapping = TextWrapping.Wrap;
        root.Children.Add(message);
        instructions.MinHeight = 17;
        instructions.Inlines.Add(new Run { Text = "Wpisz kod w " });
        var link = new Hyperlink { Foreground = JournalStyle.Brush("#7bd9f3") };
        // The settings link only forwards to the model's OpenJournal; nothing on the cover changes
        // until the next Refresh.
        link.Inlines.Add(new Run { Text = "ustawieniach urządzeń" }); link.Click += (_, _) => { model.OpenJournal(true, false); };
        instructions.Inlines.Add(link);
        instructions.Inlines.Add(new Run { Text = "." });
        root.Children.Add(instructions);
        AutomationProperties.SetName(code, "Kod połączenia"); code.FontFamily = JournalStyle.Font(false);
        root.Children.Add(code);
        // Resizing the hero re-runs the width-dependent layout.
        hero.SizeChanged += (_, _) => ArrangeCover();
        // Loaded refreshes and so restarts motion, and Unloaded stops it; the calls at the end
        // give the cover a layout and content before it is first shown.
        root.Loaded += (_, _) => Refresh(); root.Unloaded += (_, _) => StopMotion(); ArrangeCover(); Refresh();
    }
    /// <summary>
    /// Changes the wording between minimizing the window and hiding it to the tray, depending on
    /// KeepInTray.
    /// </summary>
    void SetMinimizeDescription()
    {
        var label = keepInTray ? "Schowaj do zasobnika" : "Minimalizuj okno";
        AutomationProperties.SetName(minimizeButton, label);
        JournalStyle.Tooltip(minimizeButton, label, false, HorizontalAlignment.Right, 5);
    }
    /// <summary>
    /// Until the hero has been measured, ActualWidth is 0 and a width of 448 is assumed, giving the
    /// wide layout. Below 410 the shortcuts form 2 columns by 2 rows, otherwise 4 columns by 1 row.
    /// The grid is rebuilt only when that choice flips, so repeated SizeChanged events are cheap.
    /// Example: compact, i = 3 gives column 3 % 2 = 1 and row 3 / 2 = 1.
    /// </summary>
    void ArrangeCover()
    {
        var width = hero.ActualWidth > 0 ? hero.ActualWidth : 448;
        var compact = width < 410;
        if (narrow != compact)
        {
            narrow = compact;
            shortcuts.ColumnDefinitions.Clear();
            shortcuts.RowDefinitions.Clear();
            var columns = compact ? 2 : 4;
            for (var i = 0; i < columns; i++)
                shortcuts.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (var row = 0; row < 4 / columns; row++)
                shortcuts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var i = 0; i < 4; i++)
            {
                Grid.SetColumn(shortcutButtons[i], i % columns);
                Grid.SetRow(shortcutButtons[i], i / columns);
            }
        }
        // Below 345 the heading and its slot shrink together, so the title still fits on one line
        // beside the hero edges.
        heading.FontSize = width < 345 ? 28 : 36;
        headingSlot.Height = width < 345 ? 36 : 46;
        // With no link code the hero keeps its full 246 height; once a code is shown it shrinks
        // (188 compact, 156 wide) to make room for the code box below.
        hero.Height = string.IsNullOrEmpty(model.LinkCode) ? 246 : compact ? 188 : 156;
    }
    /// <summary>
    /// Order matters: layout and the action and lamp state are updated first, and RenderMotion then
    /// paints from that state and decides whether to keep animating.
    /// </summary>
    public void Refresh()
    {
        ArrangeCover();
        var linking = model.Linking;
        message.Text = model.LinkMessage;
        // The message is hidden while linking, even if the model still holds one.
        message.Visibility = Visible(!linking && !string.IsNullOrEmpty(model.LinkMessage));
        // The code text is assigned only when it differs, so an unchanged code does not reset the
        // text box on every refresh.
        if (code.Text != model.LinkCode) code.Text = model.LinkCode;
        code.Visibility = instructions.Visibility = Visible(!string.IsNullOrEmpty(model.LinkCode));
        RefreshAction();
        RefreshLamp();
        RenderMotion();
    }
    static Visibility Visible(bool show) => show ? Visibility.Visible : Visibility.Collapsed;
    static Image Image(string filename, Stretch stretch) => new() { Source = new BitmapImage(new Uri("ms-appx:///Assets/" + filename)), Stretch = stretch };
    static void Anchor(FrameworkElement item, HorizontalAlignment h, VerticalAlignment v, Thickness margin, double width, double height)
    {
        item.HorizontalAlignment = h; item.VerticalAlignment = v; item.Margin = margin; item.Width = width; item.Height = height;
    }
    /// <summary>
    /// Parses the digits after '#'. A 7-character value (#rrggbb) gets full alpha; otherwise the
    /// top byte is taken as alpha. Example: "#b305101b" gives A 0xb3, R 0x05, G 0x10, B 0x1b.
    /// </summary>
    static Color ColorOf(string hex)
    {
        var value = uint.Parse(hex.AsSpan(1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        return Color.FromArgb(hex.Length == 7 ? (byte)0xff : (byte)((value & 0xff000000) >> 24), (byte)((value & 0xff0000) >> 16), (byte)((value & 0xff00) >> 8), (byte)(value & 0xff));
    }
    /// <summary>
    /// Each tuple is a stop offset in 0 to 1 and a hex colour passed to ColorOf.
    /// </summary>
    static LinearGradientBrush Gradient(Point start, Point end, params (double Position, string Color)[] stops)
    {
        var brush = new LinearGradientBrush { StartPoint = start, EndPoint = end };
        foreach (var (position, color) in stops) brush.GradientStops.Add(new() { Offset = position, Color = ColorOf(color) });
        return brush;
    }
    /// <summary>
    /// Wraps the contents above a bordered frame inside a fresh styled button. The background
    /// follows the state in this order: pressed, then hover, then normal. The border uses a fixed
    /// colour under keyboard focus, then the hover border, then the normal one. System focus
    /// visuals are turned off because this frame draws focus itself. The property callbacks and
    /// focus events repaint the frame, and the final Refresh sets its initial colours.
    /// </summary>
    static Button MakeButton(string id, string name, UIElement contents, Action click, double radius, string normal, string hover, string down, string border, string hoverBorder)
    {
        var button = JournalStyle.CleanButton();
        var frame = new Border { CornerRadius = new CornerRadius(radius), BorderThickness = new Thickness(1) };
        void Refresh() { frame.Background = JournalStyle.Brush(button.IsPressed ? down : button.IsPointerOver ? hover : normal); RefreshFocus(); }
        void RefreshFocus() => frame.BorderBrush = JournalStyle.Brush(button.FocusState == FocusState.Keyboard ? "#7aa2f7" : button.IsPointerOver ? hoverBorder : border);
        var stack = new Grid(); stack.Children.Add(frame); stack.Children.Add(contents); button.Content = stack;
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch; button.VerticalContentAlignment = VerticalAlignment.Stretch;
        button.UseSystemFocusVisuals = false;
        AutomationProperties.SetName(button, name); AutomationProperties.SetAutomationId(button, id);
        button.RegisterPropertyChangedCallback(ButtonBase.IsPointerOverProperty, (_, _) => Refresh());
        button.RegisterPropertyChangedCallback(ButtonBase.IsPressedProperty, (_, _) => Refresh());
        button.GotFocus += (_, _) => Refresh(); button.LostFocus += (_, _) => Refresh();
        button.Click += (_, _) => click(); Refresh(); return button;
    }
    /// <summary>
    /// The guard keeps OnRendering attached at most once and makes repeated stops harmless.
    /// </summary>
    void SetRendering(bool enabled)
    {
        if (renderingMotion == enabled) return;
        renderingMotion = enabled;
        if (enabled) CompositionTarget.Rendering += OnRendering;
        else CompositionTarget.Rendering -= OnRendering;
    }
    void OnRendering(object? sender, object args) => RenderMotion();
    void StopMotion()
    {
        SetRendering(false);
        sweepWake.Stop();
    }
    /// <summary>
    /// Painting happens first even when the cover is unloaded or the panel is hidden; only then is
    /// all motion stopped. When painting reports motion, per-frame rendering runs and the timer is
    /// stopped. When idle with a sweep scheduled, the timer is armed for the remaining time, at
    /// least 1 ms. A timer that is already running is left alone, so it keeps its earlier deadline.
    /// Example: now 12000, nextSweepAt 40000 arms it for 28000 ms.
    /// </summary>
    void RenderMotion()
    {
        var now = clock.Elapsed.TotalMilliseconds;
        var lampAnimating = PaintLamp(now);
        var actionAnimating = PaintAction(now);
        if (!root.IsLoaded || !model.PanelVisible) { StopMotion(); return; }
        var animating = lampAnimating || actionAnimating; SetRendering(animating);
        if (animating || double.IsInfinity(nextSweepAt)) sweepWake.Stop();
        else if (!sweepWake.IsRunning)
        {
            sweepWake.Interval = TimeSpan.FromMilliseconds(Math.Max(1, nextSweepAt - now));
            sweepWake.Start();
        }
    }

    // Action button: two glassy streaks, hover lift, connect sheen and edge sweep.
    readonly Button action = JournalStyle.CleanButton();
    /// <summary>
    /// Holds the painted layers of the action; it ignores hit testing, and its transform lifts
    /// everything together on hover.
    /// </summary>
    readonly Grid actionVisual = new();
    /// <summary>
    /// Stacked glow rings under the face; index 0 spreads widest and is faintest.
    /// </summary>
    readonly Border[] actionGlow = new Border[8];
    readonly Border actionFace = new() { CornerRadius = new CornerRadius(11), BorderThickness = new Thickness(1) };
    /// <summary>
    /// Clips the moving stripes and the cursor glow to the face, inset by its 1-pixel border.
    /// </summary>
    readonly Grid bands = new() { Margin = new Thickness(1), CornerRadius = new CornerRadius(10), IsHitTestVisible = false };
    readonly Border firstBand = new(), secondBand = new(), edgeBand = new() { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(2) }, cursorGlow = new();
    readonly TranslateTransform actionOffset = new();
    readonly TextBlock actionCaption = JournalStyle.Text("", 19, true, "#041923");
    readonly LinearGradientBrush actionFill = Gradient(new(0, .5), new(1, .5), (0, "#34cdea"), (1, "#159bcb"));
    /// <summary>
    /// Each stripe brush is moved by MoveStripe in absolute pixel coordinates.
    /// </summary>
    readonly LinearGradientBrush firstStripe = Stripe("#65aff3ff"), secondStripe = Stripe("#4b8befff"), edgeStripe = Stripe("#f0fcff");
    /// <summary>
    /// Absolute mapping lets the radial light be centred at the pointer's pixel position.
    /// </summary>
    readonly RadialGradientBrush cursorLight = new() { MappingMode = BrushMappingMode.Absolute, RadiusX = 100, RadiusY = 100 };
    Point cursorPosition;
    bool actionOver, actionDown, connecting, connected, sweepEnabled;
    (double Hover, bool Down, bool Enabled, bool Focused)? displayedFace;
    /// <summary>
    /// Times are milliseconds on clock. NegativeInfinity marks an effect that has not started, so
    /// its elapsed-time checks stay false; PositiveInfinity for nextSweepAt means no sweep is
    /// scheduled.
    /// </summary>
    double hoverProgress, hoverFrom, hoverTarget, hoverStart, connectStart, sweepStart = double.NegativeInfinity, edgeStart = double.NegativeInfinity, nextSweepAt = double.PositiveInfinity;
    /// <summary>
    /// The local grid named action shadows the button field, which is reached here as this.action.
    /// The button is added after the visuals so it sits on top and takes all input.
    /// </summary>
    Grid CreateAction()
    {
        var action = new Grid { Height = 56 };
        actionVisual.IsHitTestVisible = false;
        actionVisual.RenderTransform = actionOffset;
        action.Children.Add(actionVisual);
        for (var i = 0; i < actionGlow.Length; i++)
        {
            actionGlow[i] = new Border { Background = JournalStyle.Brush("#15bce8") };
            actionVisual.Children.Add(actionGlow[i]);
        }
        actionVisual.Children.Add(actionFace);
        actionVisual.Children.Add(bands);
        firstBand.Background = firstStripe;
        secondBand.Background = secondStripe;
        edgeBand.BorderBrush = edgeStripe;
        cursorLight.GradientStops.Add(new GradientStop { Color = ColorOf("#70ddfaff"), Offset = 0 });
        cursorLight.GradientStops.Add(new GradientStop { Color = ColorOf("#00ddfaff"), Offset = 1 });
        cursorGlow.Background = cursorLight;
        bands.Children.Add(firstBand); bands.Children.Add(secondBand); bands.Children.Add(cursorGlow); bands.Children.Add(edgeBand);
        actionCaption.HorizontalAlignment = HorizontalAlignment.Center; actionCaption.VerticalAlignment = VerticalAlignment.Center;
        actionCaption.TextAlignment = TextAlignment.Center;
        actionVisual.Children.Add(actionCaption);
        this.action.HorizontalAlignment = HorizontalAlignment.Stretch; this.action.VerticalAlignment = VerticalAlignment.Stretch;
        this.action.UseSystemFocusVisuals = false;
        AutomationProperties.SetAutomationId(this.action, "pairWithRalveFen");
        action.Children.Add(this.action);
        // The click only awaits the model's primary action; the caption and state follow on the
        // next Refresh.
        this.action.Click += async (_, _) => await model.PrimaryActionAsync();
        this.action.PointerEntered += (_, e) => SetCursor(e);
        this.action.PointerMoved += (_, e) => SetCursor(e);
        this.action.RegisterPropertyChangedCallback(ButtonBase.IsPointerOverProperty, (_, _) => { actionOver = this.action.IsPointerOver; TransitionHover(); });
        this.action.RegisterPropertyChangedCallback(ButtonBase.IsPressedProperty, (_, _) => SetActionDown(this.action.IsPressed));
        this.action.GotFocus += (_, _) => RenderMotion();
        // Losing focus clears the pressed look, so a press interrupted by a focus change does not
        // leave the face stuck down.
        this.action.LostFocus += (_, _) => SetActionDown(false);
        return action;
    }
    /// <summary>
    /// The pointer position is taken relative to the button, the same space the bands use.
    /// </summary>
    void SetCursor(PointerRoutedEventArgs e)
    {
        cursorPosition = e.GetCurrentPoint(action).Position;
        PositionCursorGlow();
    }
    /// <summary>
    /// One pixel is subtracted for the bands' margin. The current lift is removed because the bands
    /// move with the lifted visual, while the pointer is measured in the button's unmoved space.
    /// Example: pointer Y 20 at full lift (offset -2) gives a centre Y of 20 - 1 + 2 = 21.
    /// </summary>
    void PositionCursorGlow()
    {
        cursorLight.Center = cursorLight.GradientOrigin = new Point(cursorPosition.X - 1, cursorPosition.Y - 1 - actionOffset.Y);
    }
    /// <summary>
    /// The edge sweep starts only on a change from up to down while connected, not on repeated down
    /// notifications.
    /// </summary>
    void SetActionDown(bool down)
    {
        if (down && !actionDown && connected) edgeStart = clock.Elapsed.TotalMilliseconds;
        actionDown = down; TransitionHover();
    }
    /// <summary>
    /// The hover target is 1 only when the button is enabled, under the pointer and not pressed. A
    /// new target restarts the 180 ms ease from the current progress, so reversing midway does not
    /// jump.
    /// </summary>
    void TransitionHover()
    {
        int target = action.IsEnabled && actionOver && !actionDown ? 1 : 0;
        if (target != hoverTarget)
        {
            hoverFrom = hoverProgress;
            hoverTarget = target;
            hoverStart = clock.Elapsed.TotalMilliseconds;
        }
        if (actionDown || !action.IsEnabled)
        {
            // A press or disabled state lands on its target at once, so the face settles.
            hoverFrom = hoverProgress = hoverTarget;
        }
        RenderMotion();
    }

    /// <summary>
    /// The caption is chosen in this order: linking (login or connecting), linked, pending,
    /// unlinked, then checking or retry depending on the consent error and whether the status is
    /// unavailable. The button stays disabled while linking, or while there is neither a status nor
    /// a consent error.
    /// </summary>
    void RefreshAction()
    {
        var now = clock.Elapsed.TotalMilliseconds;
        var status = model.ConnectionStatus;
        var text = model.Linking ? (model.LoginRequired ? "Zaloguj się lub załóż konto" : "Łączenie ze RalveFenem…")
            : model.Linked ? "Otwórz dziennik"
            : status == "Pending" ? "Dokończ łączenie"
            : status == "Unlinked" ? "Połącz ze RalveFenem"
            : (string.IsNullOrEmpty(model.ConsentError) && status != "Unavailable") ? "Sprawdzanie połączenia…" : "Sprawdź połączenie";
        actionCaption.Text = text; AutomationProperties.SetName(action, text);
        action.IsEnabled = !model.Linking && (status.Length > 0 || model.ConsentError.Length > 0);
        var linking = model.Linking && model.PanelVisible;
        // connectStart is reset only when linking begins, so the spark cycle keeps its phase
        // across later refreshes.
        if (linking && !connecting) connectStart = now;
        connecting = linking;
        connected = model.PanelVisible && model.Linked && !model.Linking;
        var sweep = connected && model.ConnectedSweepEnabled;
        // When the sweep turns on, one sweep starts immediately and the next is due 30000 ms
        // later; turning it off clears both.
        if (sweep != sweepEnabled) { sweepEnabled = sweep; sweepStart = sweep ? now : double.NegativeInfinity; nextSweepAt = sweep ? now + 30000 : double.PositiveInfinity; }
        // Leaving the connected state cancels any running edge sweep.
        if (!connected) edgeStart = double.NegativeInfinity;
        TransitionHover();
    }

    /// <summary>
    /// A horizontal stripe that fades from transparent to the given colour at its middle and back
    /// to transparent.
    /// </summary>
    static LinearGradientBrush Stripe(string hex)
    {
        var brush = Gradient(new(0, 0), new(1, 0), (0, "#00000000"), (.5, hex), (1, "#00000000"));
        brush.MappingMode = BrushMappingMode.Absolute;
        return brush;
    }

    /// <summary>
    /// As progress goes from 0 to 1, the centre travels from -margin to width + margin, so the
    /// stripe enters and leaves fully outside the face. The gradient axis is tilted by slope around
    /// the vertical middle. Example: width 400, margin 34, progress 0.5 gives a centre of 0.5 × 468
    /// - 34 = 200.
    /// </summary>
    void MoveStripe(LinearGradientBrush brush, double progress, double margin, double halfWidth, double slope)
    {
        var center = progress * (bands.ActualWidth + 2 * margin) - margin;
        var middle = bands.ActualHeight / 2;
        brush.StartPoint = new(center - halfWidth, middle - halfWidth * slope);
        brush.EndPoint = new(center + halfWidth, middle + halfWidth * slope);
    }

    /// <summary>
    /// Linear blend of each channel, including alpha: fraction 0 returns a and 1 returns b.
    /// Example: 0x34 and 0x52 at 0.5 give 67, which is 0x43.
    /// </summary>
    static Color Mix(Color a, Color b, double fraction)
    {
        byte Blend(byte x, byte y) => (byte)Math.Round(x + (y - x) * fraction);
        return Color.FromArgb(Blend(a.A, b.A), Blend(a.R, b.R), Blend(a.G, b.G), Blend(a.B, b.B));
    }

    /// <summary>
    /// Hover progress eases cubic-out over 180 ms; for example, half the time elapsed gives 1 -
    /// 0.5³ = 0.875 of the way.
    /// </summary>
    bool PaintAction(double now)
    {
        var progress = Math.Clamp((now - hoverStart) / 180, 0, 1);
        hoverProgress = hoverFrom + (hoverTarget - hoverFrom) * (1 - Math.Pow(1 - progress, 3));
        // While connecting, the face is painted as enabled even though the button itself is
        // disabled.
        bool enabled = action.IsEnabled || connecting;
        var focused = action.FocusState == FocusState.Keyboard;

        if (displayedFace is not { } face || face.Hover != hoverProgress || face.Down != actionDown
            || face.Enabled != enabled || face.Focused != focused)
        {
            actionOffset.Y = -2 * hoverProgress;
            PositionCursorGlow();
            for (var i = 0; i < actionGlow.Length; i++)
            {
                // At rest, the outermost ring (i = 0) spreads 8 × 1.5 = 12 pixels and the
                // innermost 1.5; hover widens each ring by up to 20 percent. Opacity rises with i,
                // so the inner rings are the brightest.
                var spread = (actionGlow.Length - i) * (1.5 + 0.3 * hoverProgress);
                actionGlow[i].Margin = new Thickness(-spread);
                actionGlow[i].CornerRadius = new CornerRadius(11 + spread);
                actionGlow[i].Opacity = enabled ? (i + 1) * (actionDown ? 0.003 : 0.007 + 0.005 * hoverProgress) : 0;
            }
            Color start = actionDown ? ColorOf("#21b9dc") : Mix(ColorOf("#34cdea"), ColorOf("#52def5"), hoverProgress);
            Color end = actionDown ? ColorOf("#168eb8") : Mix(ColorOf("#159bcb"), ColorOf("#2eb9e1"), hoverProgress);
            actionFill.GradientStops[0].Color = start; actionFill.GradientStops[1].Color = end;
            actionFace.Background = enabled ? actionFill : JournalStyle.Brush("#102638");
            actionFace.BorderBrush = JournalStyle.Brush(focused ? "#c6f7ff" : enabled ? "#5ad7f2" : "#2a4e63");
            actionCaption.Foreground = JournalStyle.Brush(enabled ? "#041923" : "#a6bdcd");
            displayedFace = (hoverProgress, actionDown, enabled, focused);
        }

        // This is where the 30000 ms sweep is rescheduled; the timer in RenderMotion only wakes
        // painting at this moment.
        if (sweepEnabled && now >= nextSweepAt) { sweepStart = now; nextSweepAt = now + 30000; }
        var sweeping = connected && now - sweepStart < 800;
        var edging = connected && now - edgeStart < 720;
        // The connect cycle repeats every 2450 ms: the two stripes cross in opposite directions
        // during the first 1050 ms, then pause.
        var phase = (now - connectStart) % 2450;
        var connectSparks = connecting && phase < 1050;
        firstBand.Visibility = Visible(connectSparks || sweeping);
        secondBand.Visibility = Visible(connectSparks);
        edgeBand.Visibility = Visible(edging);
        cursorGlow.Visibility = Visible(connected && actionOver && !actionDown);
        if (connectSparks)
        {
            // A cosine ease taking the stripe from 0 to 1 with a slow start and a slow stop.
            var along = (1 - Math.Cos(Math.PI * phase / 1050)) / 2;
            // The colour is set on every branch because the first stripe is shared by the connect
            // sparks and the sweep, each with its own tint.
            firstStripe.GradientStops[1].Color = ColorOf("#65aff3ff");
            MoveStripe(firstStripe, along, 34, 32, 0.72);
            MoveStripe(secondStripe, 1 - along, 52, 40, -0.57);
        }
        else if (sweeping)
        {
            firstStripe.GradientStops[1].Color = ColorOf("#52d8f8ff");
            MoveStripe(firstStripe, (1 - Math.Cos(Math.PI * (now - sweepStart) / 800)) / 2, 56, 38, 0.65);
        }
        // The edge sweep runs cubic-out over 720 ms.
        if (edging) MoveStripe(edgeStripe, 1 - Math.Pow(1 - (now - edgeStart) / 720, 3), 65, 62, 0.65);
        // Connecting keeps per-frame rendering on even during the pause between sparks; otherwise,
        // motion lasts only while a sweep, an edge or a hover ease is in progress.
        return connecting || sweeping || edging || (hoverTarget != hoverFrom && progress < 1);
    }

    /// <summary>
    /// Six translucent discs drawn behind the dot to form its glow.
    /// </summary>
    readonly Ellipse[] lampHalo = new Ellipse[6];
    readonly Ellipse lampDot = new() { Width = 9, Height = 9, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(11, 11, 0, 0) }, lampRing = new() { StrokeThickness = 1, Opacity = 0 };
    readonly ContentControl lamp = new() { IsTabStop = true, UseSystemFocusVisuals = false };
    string? lampState, lampLabel;
    /// <summary>
    /// Starting at NegativeInfinity, the first ring is allowed at once and none shows until one is
    /// triggered.
    /// </summary>
    double lampStarted, ringStarted = double.NegativeInfinity, previousRingAt = double.NegativeInfinity;
    bool lampAnimated;
    /// <summary>
    /// The first status seen after priming resets only records the attempt time, so an attempt that
    /// already exists when the panel opens does not ring.
    /// </summary>
    bool deliveryPrimed;
    double displayedGlow = double.NaN, displayedFlash = double.NaN;
    DateTimeOffset? previousAttempt;
    /// <summary>
    /// The lamp is a tab stop, so keyboard users can reach it and its name and tooltip.
    /// </summary>
    FrameworkElement CreateLamp()
    {
        Anchor(lamp, HorizontalAlignment.Right, VerticalAlignment.Bottom, new(0, 0, 14, 14), 32, 32);
        var stack = new Grid { Width = 32, Height = 32 };
        for (var i = 0; i < lampHalo.Length; i++)
        {
            lampHalo[i] = new Ellipse();
            stack.Children.Add(lampHalo[i]);
        }
        stack.Children.Add(lampRing); stack.Children.Add(lampDot);
        lamp.Content = stack; lamp.HorizontalContentAlignment = HorizontalAlignment.Center; lamp.VerticalContentAlignment = VerticalAlignment.Center;
        lamp.Padding = new Thickness(0);
        AutomationProperties.SetAutomationId(lamp, "activityLamp");
        return lamp;
    }
    /// <summary>
    /// A change of lamp state or animation restarts lampStarted, so the pulse begins from its low
    /// point, and recolours every part of the lamp. Unknown states fall back to a neutral colour.
    /// </summary>
    void RefreshLamp()
    {
        var now = clock.Elapsed.TotalMilliseconds;
        var animated = model.PanelVisible && model.ActiveGame;
        if (lampState != model.LampState || lampAnimated != animated)
        {
            lampState = model.LampState; lampAnimated = animated; lampStarted = now;
            if (!animated || lampState != "active") ringStarted = double.NegativeInfinity;
            var brush = JournalStyle.Brush(lampState switch { "active" => "#64efa7", "retry" or "paused" => "#ffba68", "error" or "disconnected" => "#ff8785", _ => "#7294a8" });
            foreach (var dot in lampHalo) dot.Fill = brush;
            lampDot.Fill = lampRing.Stroke = brush;
        }
        // A hidden panel, a missing status or a status error clears priming, so the next good
        // status primes again without ringing.
        if (!model.PanelVisible || !model.HasStatus || !string.IsNullOrEmpty(model.StatusError)) { deliveryPrimed = false; return; }
        var attempt = model.LastDeliveryAttemptAt;
        var changed = deliveryPrimed && previousAttempt != attempt && JournalModel.RecentDelivery(attempt);
        // A ring fires only for a new, recent delivery attempt while the lamp is active and
        // animated, and at most once every 8400 ms.
        if (changed && animated && lampState == "active" && now - previousRingAt >= 8400)
            previousRingAt = ringStarted = now;
        previousAttempt = attempt; deliveryPrimed = true;
    }
    /// <summary>
    /// Returns whether the lamp still needs per-frame painting. Glow pulses between 0.68 and 1.0,
    /// with a period of 2800 ms when paused and 4200 ms when active. Alert states dim twice in
    /// every 5200 ms cycle: flash falls to 0.34 at 4315 and at 5025 and is back to 1 about 175 ms
    /// either side. Example: position 4140 gives 0.34 + 0.66 × 175 / 175 = 1.
    /// </summary>
    bool PaintLamp(double now)
    {
        var elapsed = now - lampStarted;
        var glow = .72; var flash = 1d;
        var pulsing = lampAnimated && (lampState is "active" or "paused");
        var alert = lampAnimated && (lampState is "error" or "retry");
        if (pulsing) glow = .68 + .16 * (1 - Math.Cos(Math.PI * elapsed / (lampState == "paused" ? 1400d : 2100d)));
        if (alert)
        {
            var position = elapsed % 5200;
            if (position is >= 4140 and < 4490) flash = 0.34 + 0.66 * Math.Abs(position - 4315) / 175;
            else if (position is >= 4850)       flash = 0.34 + 0.66 * Math.Abs(position - 5025) / 175;
        }
        // Halo sizes and opacities are written only when glow or flash changed since the last
        // paint.
        if (glow != displayedGlow || flash != displayedFlash)
        {
            for (var i = 0; i < lampHalo.Length; i++)
            {
                // Example: at glow 1, the outermost disc (i = 5) is 12 + 6 × 3.75 = 34.5 pixels
                // wide.
                if (glow != displayedGlow) lampHalo[i].Width = lampHalo[i].Height = 12 + (i + 1) * (2.1 + 1.65 * glow);
                lampHalo[i].Opacity = (.18 - i * .026) * glow * flash;
            }
            lampDot.Opacity = flash; displayedGlow = glow; displayedFlash = flash;
        }
        // A ring expands from 14 to 38 pixels over 3864 ms, easing out and fading from 0.62
        // opacity to nothing.
        var ringPhase = (now - ringStarted) / 3864;
        var ringing = lampAnimated && lampState == "active" && ringPhase < 1;
        if (ringing)
        {
            var ease = 1 - Math.Pow(1 - ringPhase, 2);
            lampRing.Width = lampRing.Height = 14 + ease * 24;
            lampRing.Opacity = .62 * (1 - ease);
        }
        else lampRing.Opacity = 0;
        // While a ring runs, the label reports sending; otherwise it shows the model's detail. The
        // name and tooltip are rewritten only on change.
        var label = ringing ? "W grze. Wysyłanie danych." : model.LampDetail;
        if (lampLabel != label)
        {
            lampLabel = label;
            AutomationProperties.SetName(lamp, label);
            JournalStyle.Tooltip(lamp, label, true, HorizontalAlignment.Center, 5, lampDot, true);
        }
        return pulsing || alert || ringing;
    }
}
