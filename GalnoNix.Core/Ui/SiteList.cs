namespace GalnoNix.Core.Ui;

public enum SiteStatus
{
    Allowed,
    Denied,
}

public sealed record SiteEntry(string Origin, SiteStatus Status);

/// <summary>
/// The sites the settings remember, as the tray's "Dovoljene strani" shows them. The callers hold
/// the options lock and save.
/// </summary>
public static class SiteList
{
    /// <summary>Paired or listing-consented origins as Allowed, each once; blocked ones as Denied.</summary>
    public static List<SiteEntry> Entries(HelperOptions o) =>
        o.AllowedOrigins.Concat(o.ListingConsentOrigins).Distinct()
            .Select(x => new SiteEntry(x, SiteStatus.Allowed))
            .Concat(o.BlockedOrigins.Distinct().Select(x => new SiteEntry(x, SiteStatus.Denied)))
            .ToList();

    /// <summary>Forgets the origin everywhere, so it is asked again next time.</summary>
    public static void Remove(HelperOptions o, string origin)
    {
        o.AllowedOrigins.RemoveAll(x => Same(x, origin));
        o.ListingConsentOrigins.RemoveAll(x => Same(x, origin));
        o.BlockedOrigins.RemoveAll(x => Same(x, origin));
    }

    /// <summary>Blocks the origin: refused from now on, and no longer allowed.</summary>
    public static void Block(HelperOptions o, string origin)
    {
        o.AllowedOrigins.RemoveAll(x => Same(x, origin));
        o.ListingConsentOrigins.RemoveAll(x => Same(x, origin));
        if (!o.BlockedOrigins.Any(x => Same(x, origin))) o.BlockedOrigins.Add(origin);
    }

    private static bool Same(string a, string b) =>
        (OriginPolicy.Normalise(a) ?? a) == (OriginPolicy.Normalise(b) ?? b);
}
