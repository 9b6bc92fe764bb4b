namespace GalnoNix.Core;

/// <summary>Certificate fingerprint presentation — one formatting rule for
/// every surface that shows or pastes a fingerprint.</summary>
public static class Fingerprint
{
    /// <summary>First 8 hex characters of a SHA-256 thumbprint, upper-cased and
    /// divided into two groups of four. <c>null</c> for a value shorter than
    /// eight characters or containing anything but hex digits there.</summary>
    public static string? Format(string? sha256Hex) =>
        sha256Hex is { Length: >= 8 } s && s[..8].All(Uri.IsHexDigit)
            ? $"{s[..4]} {s[4..8]}".ToUpperInvariant()
            : null;
}
