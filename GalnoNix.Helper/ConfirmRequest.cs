namespace GalnoNix.Helper;

/// The page's wording travels with the request so every confirmer shows the same thing
/// in its own style.
public sealed record ConfirmRequest(
    string Origin,
    string DocumentLabel,
    string DocumentSha256Short,
    string Signer,
    string Issuer,
    DateTimeOffset? NotAfter = null,
    bool OnCard = false)
{
    /// <summary>Every label of a signJWS package – the page's item titles. Null off a package,
    /// which the card then renders as the one label.</summary>
    public IReadOnlyList<string>? Documents { get; init; }
}
