namespace GalnoNix.Helper;

/// <summary>
/// A <c>tintasign:</c> launch reaches the command line as one argument, which is told apart from the
/// host's own arguments here.
/// </summary>
public static class AppArgs
{
    /// <summary>
    /// Case is ignored, so "TINTASIGN:" also counts as a scheme launch.
    /// </summary>
    public static bool IsScheme(string a) => a.StartsWith("tintasign:", StringComparison.OrdinalIgnoreCase);

    public static bool FromScheme(IEnumerable<string> args) => args.Any(IsScheme);

    /// <summary>The given arguments without the scheme launch arguments.</summary>
    public static string[] HostArgs(IEnumerable<string> args) => args.Where(a => !IsScheme(a)).ToArray();
}
