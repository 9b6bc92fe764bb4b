namespace GalnoNix.Helper;

/// The page's wording travels with the request so every confirmer shows the same thing
/// in its own style (ASK-11).
public sealed record ConfirmRequest(
    string Origin,
    string DocumentLabel,
    string DocumentSha256Short,
    string Signer,
    string Issuer,
    DateTimeOffset? NotAfter = null,
    bool OnCard = false)
{
    /// <summary>Every label of a signJWS package – the page's item titles (PKG-9). Null off a package,
    /// which the card then renders as the one label (TEXT-1).</summary>
    public IReadOnlyList<string>? Documents { get; init; }
}
