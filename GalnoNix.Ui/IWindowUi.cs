using GalnoNix.Core.Routes;
using GalnoNix.Core.Ui;

namespace GalnoNix.Ui;

/// <summary>
/// Visual-layer port: Core talks to the window only through this. Each method is
/// called from the route's service thread. Route order (pair → choose → sign →
/// pick cert → PIN) is enforced by Core; the window has no pairing of its own.
/// </summary>
public interface IWindowUi
{
    /// <summary>Native Allow card for an origin that asks to pair.</summary>
    PairAnswer AskPairing(string origin);
    /// <summary>
    /// Allow card for the list-read route. By default it is the same card as
    /// <see cref="AskPairing(string)"/>.
    /// </summary>
    PairAnswer AskListing(string origin) => AskPairing(origin);
    /// <summary>
    /// Choose (real only): the standalone picker. A separate method with its own
    /// default, so an implementer that hasn't opted into choose keeps working;
    /// the default returns no choice.
    /// </summary>
    string? AskChoose(SignView view, Func<IReadOnlyList<CertOption>> list, string? lastUsed, string sessionId, string? after) => null;
    /// <summary>
    /// Cert choice, native, with the origin present and every SignView field shown.
    /// lastUsed is a trust hint only. Real-only (Console never calls it). Returns
    /// the fingerprint of the chosen certificate.
    /// </summary>
    string AskSign(SignView view, IReadOnlyList<CertOption> certs, string? lastUsed);
    /// <summary>
    /// Real-only hook that follows the cert choice with its fingerprint. Does
    /// nothing by default.
    /// </summary>
    public void Proceed(string fingerprint) { }
    /// <summary>
    /// PIN, separate window, password-masked. Real `pin` route only; the returned
    /// bytes are handed on to the OS gate.
    /// </summary>
    byte[]? AskPin(string label);
    /// <summary>
    /// Failure with the retries remaining when known (null = unknown), so the
    /// window can word a wrong-PIN retry. By default it forwards to
    /// <see cref="Failed(SignError)"/>.
    /// </summary>
    void Failed(SignError e, int? triesLeft) => Failed(e);
    /// <summary>
    /// Success surface for the route with the given session id; it has no default, so every
    /// implementer supplies it.
    /// </summary>
    void Signed(string sessionId);
    /// <summary>Failure surface so each driver sends its route's own SignError.</summary>
    void Failed(SignError e);
}
