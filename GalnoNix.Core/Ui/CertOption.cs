namespace GalnoNix.Core.Ui;

/// <summary>One row of the certificate picker, from any store.</summary>
public sealed record CertOption(
    string Id, string Name, string Issuer, DateTimeOffset NotAfter,
    CertKind Kind, string? Unsuitable);
