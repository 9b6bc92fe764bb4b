using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;
using GalnoNix.Core.Ui;

namespace GalnoNix.Ui;

/// Allowed sites, log, status and about: small stand-alone windows behind one
/// <see cref="Make(string,double,Func{Window,Palette,Control})"/> that carries
/// the theme wiring and the Escape-closes rule for all of them.
public static class SmallWindows
{
    /// <summary>
    /// The palette follows the window's actual theme variant, not the requested one, so a window
    /// left on the system default still picks Dark or Light correctly.
    /// </summary>
    static Palette P(Window w) =>
        w.ActualThemeVariant == global::Avalonia.Styling.ThemeVariant.Dark ? Palette.Dark : Palette.Light;

    /// <summary>A window of the given width around <paramref name="body"/>, themed and escape-closable.
    /// The content is rebuilt whenever the actual theme variant changes while the window is open.</summary>
    static Window Make(string title, double width, Func<Window, Palette, Control> body)
    {
        var w = new Window { Title = title, Width = width, SizeToContent = global::Avalonia.Controls.SizeToContent.Height, CanResize = false, ShowInTaskbar = true,
            WindowStartupLocation = WindowStartupLocation.CenterScreen };

        // Rebuilds the whole content with a fresh palette, because every brush below is created
        // once from fixed colours and would not follow a theme change on its own.
        void apply()
        {
            var p = P(w);
            w.Background = Ui.B(p.Bg);
            w.Content = new Border { Padding = new Thickness(20, 16), Child = body(w, p) };
        }
        // Subscribed before the first apply, so a variant change arriving at any point after
        // construction still rebuilds the content.
        w.ActualThemeVariantChanged += (_, _) => apply();
        // Escape closes every window built here, including those with no focused button.
        w.KeyDown += (_, e) => { if (e.Key == Key.Escape) w.Close(); };
        apply();
        return w;
    }

    static Control Foot(Window w, Palette p) => new StackPanel
    {
        HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0),
        Children = { Ui.Btn("Zapri", p, primary: true, w.Close) },
    };

    // ----- Dovoljene strani -----

    /// <summary>The sites that may request a signature, each with <c>Odstrani</c>. A removal
    /// closes the window and opens a fresh one, so the list shown is always current.</summary>
    public static Window Sites(TrayHost h) => Make("TintaSign – dovoljene strani", 460, (w, p) =>
    {
        var body = new StackPanel { Spacing = 10, Children = { Ui.T(UiText.SitesLead, p.Fg2, 13, wrap: true) } };
        // The list is read once per build; a removal does not refresh it in place, so the window
        // is replaced instead.
        var sites = h.Sites();
        if (sites.Count == 0)
            body.Children.Add(Ui.T(UiText.NoSites, p.Fg2, 13, wrap: true));
        foreach (var it in sites)
        {
            // Split gives the part shown plain and the registrable domain shown in bold, so the
            // owning domain stands out in a long origin.
            var (prefix, reg) = OriginText.Split(it.Origin);
            var left = new StackPanel { Spacing = 2, Children = { Ui.Host(prefix, reg, p.Fg, 13.5),
                Ui.T(it.Status == SiteStatus.Denied ? "Zavrnjeno" : "Dovoljeno",
                     it.Status == SiteStatus.Denied ? p.Err : p.Ok, 12, wrap: true) } };
            // The star column takes the origin text and the Auto column keeps the remove button at
            // its natural width on the right.
            var grid = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 10, Children = { left } };
            var rm = Ui.Btn("Odstrani", p, primary: false, () =>
            {
                h.RemoveSite(it.Origin);
                // Clearing the content before closing drops this window's rows and handlers before
                // the replacement opens.
                w.Content = null; w.Close();
                Sites(h).Show();   // rebuild from a fresh list rather than trust the row we were holding
            });
            rm.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(rm, 1);
            grid.Children.Add(rm);
            body.Children.Add(Ui.Card(grid, p.Card, p.Line, 1, 10));
        }
        body.Children.Add(Foot(w, p));
        return body;
    });

    // ----- Dnevnik -----

    /// <summary>The last 40 lines of the log, with the log file's path above them.</summary>
    public static Window Log(TrayHost h) => Make("TintaSign – dnevnik", 560, (w, p) =>
    {
        string text;
        // Only the last 40 lines are kept, joined with a bare newline; a missing file shows a
        // placeholder rather than an empty box.
        try { text = File.Exists(h.LogFile) ? string.Join('\n', File.ReadLines(h.LogFile).TakeLast(40)) : "Dnevnik je prazen."; }
        catch (IOException) { text = "Dnevnika ni mogoče prebrati."; }
        // No wrapping and a monospace face keep each log line on one row, with the fixed height
        // giving the box its own scrolling.
        var box = new TextBox
        {
            Text = text, IsReadOnly = true, TextWrapping = TextWrapping.NoWrap,
            FontFamily = new("Cascadia Mono,Menlo,DejaVu Sans Mono,monospace"), FontSize = 11.5, Height = 260,
            Background = Ui.B(p.Card), Foreground = Ui.B(p.Fg),
        };
        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(Ui.T(h.LogFile, p.Fg2, 11.5, wrap: true));
        body.Children.Add(box);
        body.Children.Add(Foot(w, p));
        return body;
    });

    // ----- Stanje in stvari okrog -----

    /// <summary>The status window a casual open gets: what it is and that it works, plus three buttons.</summary>
    public static Window Status(TrayHost h, Action sites, Action log) => Make("TintaSign", 480, (w, p) =>
    {
        // Only the first entry is shown, so the shown summary relies on Recent listing the newest
        // signature first.
        var recent = h.Recent();
        var body = new StackPanel { Spacing = 8, Children = {
            Ui.T("TintaSign", p.Fg, 18, FontWeight.SemiBold),
            Ui.T(UiText.Running + " · različica " + h.Version, p.Ok, 13, wrap: true),
            Ui.T(UiText.StatusLead, p.Fg2, 12.5, wrap: true),
            Ui.T(recent.Count > 0
                ? $"Zadnji podpis: {recent[0].DocumentLabel} · {recent[0].Time.ToLocalTime():d. M. HH:mm} · {UiText.Outcome(recent[0].Outcome)}"
                : "Ni podpisov v tej seji.", p.Fg2, 12, wrap: true),
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 6, 0, 0), Children = {
                    Ui.Btn(UiText.Sites, p, primary: false, sites),
                    Ui.Btn(UiText.Log, p, primary: false, log),
                    Ui.Btn("Zapri", p, primary: true, w.Close),
                } },
        } };
        return body;
    });

    // ----- O programu -----

    public static Window About(TrayHost h) => Make(UiText.About, 360, (w, p) =>
    {
        // macOS gets its own icon asset; both are loaded from the assembly's resources.
        var asset = OperatingSystem.IsMacOS() ? "avares://GalnoNix.Ui/Assets/app-icon-mac-256.png" : "avares://GalnoNix.Ui/Assets/app-icon-256.png";
        // The stream is disposed when the builder returns, after the bitmap has been made from it.
        using var s = AssetLoader.Open(new Uri(asset));
        var img = new Image { Source = new Bitmap(s), Width = 72, Height = 72, HorizontalAlignment = HorizontalAlignment.Center };
        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(img);
        body.Children.Add(Center(Ui.T("TintaSign", p.Fg, 18, FontWeight.SemiBold)));
        body.Children.Add(Center(Ui.T(UiText.Subtitle, p.Fg2, 12.5, wrap: true)));
        body.Children.Add(Center(Ui.T("Različica " + h.Version, p.Fg2, 12)));
        body.Children.Add(Center(Ui.T("© Priravio d.o.o. · Avalonia (MIT)", p.Fg2, 11.5, wrap: true)));
        body.Children.Add(Foot(w, p));
        return body;
    });

    /// <summary>
    /// Text blocks also need their own text alignment centred, since centring the control alone
    /// leaves wrapped lines left-aligned.
    /// </summary>
    internal static Control Center(Control c) { c.HorizontalAlignment = HorizontalAlignment.Center;
        if (c is TextBlock t) t.TextAlignment = TextAlignment.Center; return c; }
}
