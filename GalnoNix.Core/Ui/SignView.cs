namespace GalnoNix.Core.Ui;

/// <summary>What the sign card shows of one request.</summary>
public sealed record SignView(string Origin, string DocumentLabel, string Fingerprint, string Signer, string Issuer)
{
    /// <summary>Every document's label when several are signed under one PIN; null for one document.</summary>
    public IReadOnlyList<string>? Documents { get; init; }
}
