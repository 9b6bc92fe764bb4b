using Avalonia;
using Avalonia.Media;

namespace GalnoNix.Ui;

/// <summary>
/// The Tinta Sign palette — LIGHT and DARK, brand-owned: no OS semantic colors;
/// the signer's own window uses these colors.
/// </summary>
public sealed record Palette(
    Color Bg, Color Bg2, Color Fg, Color Fg2, Color Line, Color Card,
    Color Sel, Color SelBorder, Color Primary,
    Color Origin, Color OriginBorder,
    Color Warn, Color WarnBg, Color Err, Color ErrBg, Color Ok, Color OkBg)
{
    /// <summary>
    /// Parse throws on a malformed string, so a bad entry fails when the palette type first loads.
    /// </summary>
    static Color C(string hex) => Color.Parse(hex);

    /// <summary>
    /// Light and Dark share every field name, so a view reads one palette and swaps the whole
    /// scheme by choosing the instance.
    /// </summary>
    public static readonly Palette Light = new(
        Bg: C("#FBFBFC"), Bg2: C("#F3F3F5"), Fg: C("#1A1A1F"), Fg2: C("#5B5E6A"),
        Line: C("#E2E3E8"), Card: C("#FFFFFF"),
        Sel: C("#EEF1FF"), SelBorder: C("#3550D6"), Primary: C("#2B44C8"),
        Origin: C("#F0F3FF"), OriginBorder: C("#C9D2FF"),
        Warn: C("#9A5B00"), WarnBg: C("#FFF4E0"), Err: C("#B42318"), ErrBg: C("#FDECEA"),
        Ok: C("#137A3B"), OkBg: C("#E7F6EC"));

    /// <summary>
    /// In dark mode Bg2 is darker than Bg, the reverse of light; text tones are lighter so they
    /// stay readable against the dark backgrounds.
    /// </summary>
    public static readonly Palette Dark = new(
        Bg: C("#232328"), Bg2: C("#1C1C20"), Fg: C("#EDEDF2"), Fg2: C("#A4A7B4"),
        Line: C("#383943"), Card: C("#2B2B31"),
        Sel: C("#2A3160"), SelBorder: C("#8EA3FF"), Primary: C("#5A72F0"),
        Origin: C("#262C4F"), OriginBorder: C("#4152A8"),
        Warn: C("#F5B451"), WarnBg: C("#3A2E18"), Err: C("#FF8A80"), ErrBg: C("#3B2224"),
        Ok: C("#6DD49A"), OkBg: C("#1E3528"));

    /// <summary>The logo ink (#1C2C8C) — palette-constant, not a system color.</summary>
    public static readonly Color Ink = C("#1C2C8C");
}
