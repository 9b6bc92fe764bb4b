/*
 * Reason is null for selectable rows and set for unsuitable ones.
 */
namespace GalnoNix.Core.Ui;

public sealed record CertRow(string Id, string Title, string Detail, CertKind Kind, bool LastUsed,
    string? Reason);
