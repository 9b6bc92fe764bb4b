namespace GalnoNix.Helper;

/// <summary>JSON body for <c>/v1/certificates</c>; all of it optional.</summary>
public sealed record CertificatesRequest(
    List<string>? Issuers,
    string? KeyUsage,
    bool IncludeExpired,
    string? RequestId);

/// <summary>JSON body for <c>/v1/sign</c>: one document, or a batch in <see cref="Items"/>.
/// ToBeSigned is the base64 DER of the CMS SignedAttributes.</summary>
public sealed record SignRequest(
    string? RequestId,
    string? CertificateId,
    string? HashAlgorithm,
    string? ToBeSigned,
    string? DocumentSha256,
    string? DocumentLabel,
    string? ChoiceId = null,
    List<SignItem>? Items = null);

/// <summary>One document of a batch.</summary>
public sealed record SignItem(string? ToBeSigned, string? DocumentSha256, string? DocumentLabel);

/// <summary>JSON body for <c>/v1/result</c>: how the page's use of a signature ended.</summary>
public sealed record ResultRequest(string? SessionId, string? Outcome, string? Message);

/// <summary>What the chooser shows for <c>/v1/choose</c>.</summary>
public sealed record ChooseRequest(
    string Origin,
    string DocumentLabel,
    string? Fingerprint,
    string SessionId,
    string? After);
