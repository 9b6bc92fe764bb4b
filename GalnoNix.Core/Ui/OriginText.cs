using System.Net;

namespace GalnoNix.Core.Ui;

public static class OriginText
{
    /// <summary>Drugonivojske končnice, v katerih je sekundarna domena celotna registrirana domena.</summary>
    private static readonly HashSet<string> TwoLevel = new(StringComparer.OrdinalIgnoreCase)
    {
        "gov.si", "co.uk", "org.uk", "ac.uk", "gov.uk",
        "com.hr", "from.hr", "iz.hr",
        "co.at", "or.at", "gv.at",
        "com.au", "co.rs", "org.rs", "edu.rs",
    };

    /// <summary>Razčleni izvor na sekundarno domeno in končnico. Uporablja se izključno za prikaz.</summary>
    public static (string Secondary, string Tld) Split(string origin)
    {
        var host = Uri.TryCreate(origin, UriKind.Absolute, out var uri) ? uri.Host : origin;
        // IP addresses and single-label hosts are not split, and the host is returned whole as the
        // suffix.
        if (IPAddress.TryParse(host.Trim('[', ']'), out _) || !host.Contains('.')) return ("", host);

        var labels = host.Split('.');
        var take = labels.Length >= 3 && TwoLevel.Contains($"{labels[^2]}.{labels[^1]}") ? 3 : 2;
        // A bare registrable name such as "example.si" gives an empty secondary part and the whole
        // host as suffix.
        if (labels.Length <= take) return ("", host);

        var tld = string.Join('.', labels[^take..]);
        // The secondary part keeps its trailing dot, so joining both parts gives back the host.
        return (host[..^tld.Length], tld);
    }
}
