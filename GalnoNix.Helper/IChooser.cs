using GalnoNix.Core.Ui;

namespace GalnoNix.Helper;

/// <summary>
/// UI port; the platform side implements it, the core only sees this.
/// </summary>
public interface IChooser
{
    /// <summary>
    /// Shows the chooser and returns the fingerprint of the chosen certificate, or null on cancel.
    /// <paramref name="list"/> fetches the certificates to offer.
    /// </summary>
    string? Choose(ChooseRequest r, Func<IReadOnlyList<CertOption>> list);

    /// <summary>
    /// Both arguments are non-nullable, unlike the result of Choose, so a cancelled choice cannot
    /// be passed.
    /// </summary>
    void Proceed(string sessionId, string fingerprint);
}
