using System.Collections.Concurrent;
using GalnoNix.Core.Routes;
using GalnoNix.Core.Ui;
using GalnoNix.Ui;

namespace GalnoNix.Helper;

/// <summary>Confirmation, pairing, choice and PIN through the window.</summary>
public sealed class AvaloniaConfirmer(IWindowUi ui, LastUsedCertificates lastUsed) : IConfirmer, IPinPrompt, ISignObserver, IChooser
{
    /// <summary>
    /// Origins compare case-insensitively, so a page's pairing covers its origin written in any
    /// letter case.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _paired = new(StringComparer.OrdinalIgnoreCase);

    /// Id of the one certificate option a sign confirmation offers.
    public const string PageChoice = "page";

    public bool ConfirmSign(ConfirmRequest r)
    {
        // The request's DocumentSha256Short is shown as the fingerprint in the sign view.
        var (origin, document, fp, signer, issuer, notAfter, onCard) = r;
        // A missing NotAfter becomes MaxValue, so the option never appears expired.
        var suitable = new CertOption(PageChoice, signer, issuer,
                                      notAfter ?? DateTimeOffset.MaxValue,
                                      onCard ? CertKind.Hardware : CertKind.Store, null);
        // Only the single page option is offered; any non-null pick counts as consent, whatever id
        // comes back.
        return ui.AskSign(new SignView(origin, document, fp, signer, issuer) { Documents = r.Documents },
                          [suitable], lastUsed.Get(origin)) is not null;
    }

    public PairAnswer AskPairing(string origin)
    {
        var answer = ui.AskPairing(origin);
        // Only an allowed pairing is remembered; any other answer leaves later listing questions
        // in place.
        if (answer == PairAnswer.Allow) _paired[origin] = true;   //the listing question for this page is then skipped
        return answer;
    }

    public bool ConfirmPairing(string origin) => AskPairing(origin) == PairAnswer.Allow;

    public bool ConfirmListing(string origin)
    {
        // The memo is never cleared, so an origin stays paired for as long as this confirmer
        // lives.
        if (_paired.ContainsKey(origin)) return true;   //pairing follows in the same pass, no second question
        if (ui.AskListing(origin) != PairAnswer.Allow) return false;
        _paired[origin] = true;                          //and that pairing question is then skipped
        return true;
    }

    public string? Choose(ChooseRequest r, Func<IReadOnlyList<CertOption>> list)
        => ui.AskChoose(new SignView(r.Origin, r.DocumentLabel, r.Fingerprint ?? "", "", ""),
                        list, lastUsed.Get(r.Origin), r.SessionId, r.After);

    /// <summary>
    /// The session id is not passed on; the window proceeds by fingerprint alone.
    /// </summary>
    public void Proceed(string sessionId, string fingerprint) => ui.Proceed(fingerprint);

    public byte[]? Ask(string tokenLabel, string signerName) => ui.AskPin($"PIN za {tokenLabel} ({signerName})");

    public void Signed(string sessionId, string origin, string certificateId)
    {
        lastUsed.Set(origin, certificateId);
        ui.Signed(sessionId);
    }

    public void Failed(SignError error) => ui.Failed(error);

    public void Failed(SignError error, int? triesLeft) => ui.Failed(error, triesLeft);
}
