namespace GalnoNix.Core;

public static class OriginPolicy
{
    public static string? Normalise(string origin)
    {
        if (string.IsNullOrWhiteSpace(origin) || origin == "null") return null;
        return Uri.TryCreate(origin, UriKind.Absolute, out var u)
            && u.AbsolutePath == "/" && string.IsNullOrEmpty(u.Query) && string.IsNullOrEmpty(u.UserInfo)
            ? (u.IsDefaultPort
                ? $"{u.Scheme}://{u.Host}"
                : $"{u.Scheme}://{u.Host}:{u.Port}").ToLowerInvariant()
            : null;
    }

    public static OriginDecision Decide(string origin, HelperOptions o)
    {
        var n = Normalise(origin);
        if (n is null) return OriginDecision.Refused;
        var u = new Uri(n);
        // Plain http is allowed only in Dev mode and only for localhost or 127.0.0.1.
        var dev = o.Dev && u.Scheme == "http" && (u.Host == "localhost" || u.Host == "127.0.0.1");
        var secure = u.Scheme == "https";
        if (!secure && !dev) return OriginDecision.Refused;
        // Block list wins over the allow list; entries are normalised on each comparison.
        if (o.BlockedOrigins.Any(b => Normalise(b) == n)) return OriginDecision.Refused;
        // With the allow list off, every secure, unblocked origin is allowed.
        if (!o.AllowListEnabled) return OriginDecision.Allowed;
        return o.AllowedOrigins.Any(a => Normalise(a) == n)
            ? OriginDecision.Allowed : OriginDecision.NeedsPairing;
    }
}
