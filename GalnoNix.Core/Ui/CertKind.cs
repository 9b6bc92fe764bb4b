namespace GalnoNix.Core.Ui;

/// <summary>Where a certificate's key is kept: on a card or token, or in a store.</summary>
public enum CertKind
{
    Hardware,
    Store,
}
