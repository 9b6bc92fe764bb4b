namespace GalnoNix.Helper;

/// <summary>
/// JSON body for <c>/v1/choose</c>. All fields are optional. <paramref name="Issuers"/> is
/// the issuer list, <paramref name="KeyUsage"/> an optional key usage preference
/// (null = either).
/// </summary>
public sealed record ChooseBody(
    string? DocumentLabel,
    string? DocumentSha256,
    List<string>? Issuers = null,
    string? KeyUsage = null,
    string? RequestId = null,
    string? After = null);
