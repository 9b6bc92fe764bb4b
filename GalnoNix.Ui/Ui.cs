/*
 * Builds the small Avalonia controls that the windows are made from: brushes, text blocks, cards,
 * chips, buttons, stroked path icons, a round badge, a PDF tile and a radio dot. Each helper
 * returns a newly constructed control, with colours taken from a Palette or an explicit Color,
 * which fits how SmallWindows rebuilds a window's content on a theme change. The icon constants
 * are path data for Glyph and Big. Big compares its argument with Bang by value and draws text in
 * that case.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalnoNix.Ui;

/// Building blocks shared by the windows: the little line icons, a card, a chip, a
/// button and the host-first URL that carries the information.
internal static class Ui
{
    // Icon path data, 16x16, stroke outline.
    public const string LockIcon = "M4,7 V5 A4,4 0 0 1 12,5 V7 M2.5,7 H13.5 V15 H2.5 Z";
    public const string CardIcon = "M1,3 H15 V13 H1 Z M3,6 H7 V10 H3 Z M9,7 H13 M9,9 H12";
    public const string Shield = "M8,1 L14,3.5 V8 C14,11.5 11.5,14 8,15 C4.5,14 2,11.5 2,8 V3.5 Z M5.5,8 L7.3,9.8 L10.8,6.3";
    public const string Check = "M3,8.5 L6.5,12 L13,4.5";
    /// <summary>
    /// When this string is passed to Big, it is never parsed, because Big draws a "!" text glyph
    /// for it instead.
    /// </summary>
    public const string Bang = "M8,3 V9.5 M8,12.5 V12.6";
    public const string Cross = "M4,4 L12,12 M12,4 L4,12";
    public const string Chevron = "M6,3.5 L10.5,8 L6,12.5";
    public const string ChevronDown = "M3.5,6 L8,10.5 L12.5,6";

    /// <summary>
    /// Each call allocates a new brush, so no two controls share one.
    /// </summary>
    public static IBrush B(Color c) => new SolidColorBrush(c);

    /// <summary>
    /// When wrap is true, text wraps and is never trimmed. When it is false, text stays on one line
    /// and overflow ends in a character ellipsis. Wrap defaults to true, so a caller must pass
    /// false to get an ellipsis.
    /// </summary>
    public static TextBlock T(string text, Color fg, double size = 13,
                              FontWeight w = FontWeight.Normal, bool wrap = true) =>
        new()
        {
            Text = text, Foreground = B(fg), FontSize = size, FontWeight = w,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };

    /// <summary>
    /// Wrapping and trimming are not set here, so the TextBlock defaults apply.
    /// </summary>
    public static TextBlock Label(string text, Palette p) =>
        new()
        {
            Text = text, Foreground = B(p.Fg2), FontSize = 11, FontWeight = FontWeight.SemiBold,
            LetterSpacing = 0.8,
        };

    /// <summary>
    /// Thick and pad apply equally to all four sides, and the corner radius is fixed at 8. For
    /// example, Sites passes 1 and 10 for a 1 px border and 10 px padding.
    /// </summary>
    public static Border Card(Control child, Color bg, Color border,
                              double thick = 1, double pad = 12) =>
        new()
        {
            Child = child, Background = B(bg), BorderBrush = B(border),
            BorderThickness = new(thick), CornerRadius = new(8), Padding = new(pad),
        };

    /// <summary>
    /// Setting mono switches to the monospace font stack at 12.5 with letter spacing 1. Otherwise
    /// the text uses the default font at 11.5 with no spacing.
    /// </summary>
    public static Border Chip(string text, Color fg, Color bg, bool mono = false) =>
        new()
        {
            Background = B(bg), CornerRadius = new(4), Padding = new(6, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = text, Foreground = B(fg), FontSize = mono ? 12.5 : 11.5,
                FontFamily = mono ? new("Cascadia Mono,Menlo,DejaVu Sans Mono,monospace") : FontFamily.Default,
                LetterSpacing = mono ? 1 : 0,
            },
        };

    /// A button; <paramref name="key"/> renders a 1px-bordered shortcut hint inside it.
    public static Button Btn(string text, Palette p, bool primary, Action click, string? key = null)
    {
        // The label is always the first child. A shortcut hint, if one is given, is added to its
        // right, 6 px away.
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Children =
            {
                new TextBlock { Text = text, FontWeight = primary ? FontWeight.SemiBold : FontWeight.Normal,
                                VerticalAlignment = VerticalAlignment.Center },
            },
        };
        // Only a null key omits the hint. An empty string still draws the bordered box.
        if (key is not null)
            content.Children.Add(new Border
            {
                BorderBrush = B(p.Line), BorderThickness = new(1), CornerRadius = new(3),
                Padding = new(4, 0),
                Child = new TextBlock { Text = key, FontSize = 10.5, Foreground = B(p.Fg2) },
            });

        // A primary button gets a Primary fill and border with white text. A secondary one gets a
        // Card fill, a Line border and Fg text. MinWidth 96 stops short labels from producing
        // narrow buttons.
        var b = new Button
        {
            Content = content, MinWidth = 96, Padding = new(16, 7),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            CornerRadius = new(6),
            Background = B(primary ? p.Primary : p.Card),
            Foreground = B(primary ? Colors.White : p.Fg),
            BorderBrush = B(primary ? p.Primary : p.Line),
            BorderThickness = new(1),
        };
        // The action takes no arguments, so callers capture whatever they need, as Sites does with
        // the row's origin.
        b.Click += (_, _) => click();
        return b;
    }

    /// host-first: the plain prefix followed by the registrable domain in bold, for URL text.
    public static TextBlock Host(string prefix, string registrable, Color fg, double size) =>
        new()
        {
            FontSize = size, Foreground = B(fg), TextWrapping = TextWrapping.Wrap,
            Inlines = new Avalonia.Controls.Documents.InlineCollection
                      { new Avalonia.Controls.Documents.Run(prefix),
                        new Avalonia.Controls.Documents.Run(registrable) { FontWeight = FontWeight.Bold } },
        };

    /// <summary>
    /// The default size of 16 matches the 16x16 box of the icon constants. Stretch.Uniform scales
    /// any other size while keeping the aspect ratio.
    /// </summary>
    public static Control Glyph(string data, Color c, double size = 16, double stroke = 1.5) =>
        new global::Avalonia.Controls.Shapes.Path
        {
            // The path text is parsed again on every call.
            Data = Geometry.Parse(data), Stroke = B(c), StrokeThickness = stroke,
            Width = size, Height = size, Stretch = Stretch.Uniform,
            StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
            VerticalAlignment = VerticalAlignment.Center,
        };

    /// <summary>
    /// A 52x52 border with a corner radius of 26 gives a circle. The Bang test is string equality,
    /// so any path text identical to Bang also gets the "!" text.
    /// </summary>
    public static Control Big(string glyph, Color fg, Color bg) =>
        new Border
        {
            Width = 52, Height = 52, CornerRadius = new(26), Background = B(bg),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = glyph == Bang
                ? new TextBlock { Text = "!", FontSize = 28, FontWeight = FontWeight.Bold,
                                  Foreground = B(fg), HorizontalAlignment = HorizontalAlignment.Center,
                                  VerticalAlignment = VerticalAlignment.Center }
                : new global::Avalonia.Controls.Shapes.Path
                {
                    // Any other glyph is scaled into a 24x24 box with a heavier stroke of 2.6.
                    Data = Geometry.Parse(glyph), Stroke = B(fg), StrokeThickness = 2.6,
                    Width = 24, Height = 24, Stretch = Stretch.Uniform,
                    StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
        };

    /// <summary>
    /// The red colour is fixed and ignores the palette, so the tile looks the same in light and
    /// dark themes.
    /// </summary>
    public static Control Pdf() =>
        new Border
        {
            Width = 30, Height = 34, CornerRadius = new(3),
            Background = B(Color.Parse("#D92D20")), VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = "PDF", Foreground = Brushes.White, FontSize = 9, FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new(0, 0, 0, 4),
            },
        };

    /// <summary>
    /// When on, a stroke of 5 in SelBorder around a Card fill leaves a small centre dot inside the
    /// 16 px circle. When off, it draws a thin Fg2 ring. The top margin moves it 2 px down.
    /// </summary>
    public static Ellipse Radio(bool on, Palette p) =>
        new()
        {
            Width = 16, Height = 16, Stroke = B(on ? p.SelBorder : p.Fg2),
            StrokeThickness = on ? 5 : 1.4, Fill = B(p.Card),
            VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 2, 0, 0),
        };
}
