namespace GalnoNix.Core.Routes;

/// <summary>
/// Whether a signing key must carry the nonRepudiation key usage bit, or whether either
/// digitalSignature or nonRepudiation is enough.
/// </summary>
public static class KeyUsagePolicy
{
    public const string Strict = "nonRepudiation";
    public const string Looser = "digitalSignatureOrNonRepudiation";

    /// <summary>Unrecognized → <see cref="Strict"/>: never loosen by default.</summary>
    public static KeyUsageMode Parse(string? value) =>
        string.Equals(value?.Trim(), Looser, StringComparison.OrdinalIgnoreCase)
            ? KeyUsageMode.DigitalSignatureOrNonRepudiation
            : KeyUsageMode.NonRepudiation;

    /// <summary>Config is the default; the flag applies per signing run, unless config is strict.</summary>
    public static KeyUsageMode Effective(string? config, string? request)
    {
        var mode = Parse(config);
        // A strict config cannot be loosened by a request; a blank request keeps the config mode.
        if (mode == KeyUsageMode.NonRepudiation || string.IsNullOrWhiteSpace(request))
            return mode;
        // A request can loosen a looser config, or tighten it back to strict, since any
        // unrecognized value parses as strict.
        return Parse(request);
    }
}
