using GalnoNix.Core.Routes;
using GalnoNix.Core.Ui;

namespace GalnoNix.Helper;

/// <summary>Decides whether a certificate may sign and whether a page may pair or be listed.
/// Default with a desktop: the window (AvaloniaConfirmer).</summary>
public interface IConfirmer
{
    /// <summary>True if the user lets the certificate sign the document.</summary>
    bool ConfirmSign(ConfirmRequest r);
    /// <summary>
    /// The default AskPairing is built on this yes/no answer, so a confirmer needs only to
    /// implement this method.
    /// </summary>
    bool ConfirmPairing(string origin);
    bool ConfirmListing(string origin);
    /// <summary>The pairing choice. A confirmer that only knows yes/no
    /// answers through ConfirmPairing.</summary>
    PairAnswer AskPairing(string origin) => ConfirmPairing(origin) ? PairAnswer.Allow : PairAnswer.Deny;
}

/// <summary>Told how a signature ended.</summary>
public interface ISignObserver
{
    void Signed(string sessionId, string origin, string certificateId);
    void Failed(SignError error);
    /// <summary>
    /// By default the remaining-tries count is dropped and the plain Failed overload is called.
    /// </summary>
    void Failed(SignError error, int? triesLeft) => Failed(error);
}
