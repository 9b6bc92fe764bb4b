namespace GalnoNix.Ui;

/// <summary>Brand mark path and its fixed colour for each theme.</summary>
public static class TintaMark
{
    /// <summary>
    /// This is SVG path data, so it can be given straight to a path geometry.
    /// </summary>
    public const string MarkPath = "M32 3L48.45 31.5A19 19 0 0 1 33.6 59.93V41.31A4.6 4.6 0 1 0 30.4 41.31V59.93A19 19 0 0 1 15.55 31.5Z";

    public const string MarkLight = "#2E4BE0";
    public const string MarkDark = "#9DB0FF";
}
