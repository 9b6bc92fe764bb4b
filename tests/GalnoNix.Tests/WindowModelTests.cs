/*
 * Drives WindowModel through its pairing, signing, missing-certificate and failure screens with a
 * FakeTimeProvider. Confirmation delays and the time a finished screen stays up are passed by
 * advancing the fake clock. Each test gets a fresh model and clock from the constructor. The last
 * test instead runs the real window headless through TintaUi, asking from a worker thread and
 * clicking the rendered button.
 */
using Button = Avalonia.Controls.Button;
using WindowState = GalnoNix.Core.Ui.WindowState;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using GalnoNix.Core.Cards;
using GalnoNix.Core.Routes;
using GalnoNix.Core.Ui;
using GalnoNix.Ui;
using Microsoft.Extensions.Time.Testing;

namespace GalnoNix.Tests;

public sealed class WindowModelTests
{
    private readonly FakeTimeProvider _time = new();
    private readonly WindowModel _m;
    /// <summary>
    /// Sign request view reused by every signing test.
    /// </summary>
    private static readonly SignView View = new("https://e.si", "Pogodba.pdf", "AB12 CD34", "Ana", "CA");

    public WindowModelTests() => _m = new WindowModel(_time);

    [Fact]
    public void PairingIsAllowedOnlyAfterTheDelay()
    {
        // Only one dialog is open at a time: a second origin is turned away while the first is
        // open.
        Assert.True(_m.TryOpenPair("https://e.si"));
        Assert.False(_m.TryOpenPair("https://other.si"));
        // A Confirm before the delay is ignored, leaving both the state and the answer unchanged.
        _m.Confirm();
        Assert.Equal((WindowState.Pair, (PairAnswer?)null), (_m.State, _m.PairResult));
        // One second of fake time is enough for Confirm to take effect.
        _time.Advance(TimeSpan.FromSeconds(1));
        _m.Confirm();
        Assert.Equal((WindowState.Closed, (PairAnswer?)PairAnswer.Allow), (_m.State, _m.PairResult));
    }

    [Fact]
    public void PairingBlockedShowsTheRefusalAndEscapedDenies()
    {
        _m.TryOpenPair("https://e.si");
        _m.Reject();
        Assert.Equal((WindowState.Closed, (PairAnswer?)PairAnswer.Block), (_m.State, _m.PairResult));
        // After a Block, the window can show the refusal for the same origin as an error screen.
        _m.ShowBlocked("https://e.si");
        Assert.Equal((WindowState.Error, ErrorKind.Refused, true), (_m.State, _m.Error, _m.IsOpen));
        _m.Close();
        // Reopening clears the earlier answer, and Escape then counts as Deny, not Block.
        _m.TryOpenPair("https://e.si");
        Assert.Null(_m.PairResult);
        _m.Escape();
        Assert.Equal((WindowState.Closed, (PairAnswer?)PairAnswer.Deny), (_m.State, _m.PairResult));
    }

    /// <summary>
    /// Opens a sign request and confirms it after the delay, leaving the model in Signing with a
    /// Sign decision.
    /// </summary>
    private void ConfirmSign()
    {
        _m.TryOpenSign(View);
        _time.Advance(TimeSpan.FromSeconds(1));
        _m.Confirm();
    }

    [Fact]
    public void SignPinSignedAndThePagesResultsEndTheWindow()
    {
        ConfirmSign();
        Assert.Equal((WindowState.Signing, (SignDecision?)SignDecision.Sign), (_m.State, _m.SignResult));
        _m.PinRequested();
        Assert.Equal(WindowState.EnterPin, _m.State);
        _m.PinEntered();
        // A page result that arrives before Signed has been called is ignored, and the state stays
        // Signing.
        _m.Result(new SignResult(SignOutcome.Signed, ""));
        Assert.Equal(WindowState.Signing, _m.State);
        _m.Signed();
        _m.Result(new SignResult(SignOutcome.Signed, ""));
        Assert.Equal(WindowState.Done, _m.State);
        // Done stays open until DoneShown has elapsed and a Tick sees it.
        _m.Tick();
        Assert.True(_m.IsOpen);
        _time.Advance(WindowModel.DoneShown);
        _m.Tick();
        Assert.False(_m.IsOpen);

        _m.Close(); ConfirmSign(); _m.Signed();
        // An Error outcome shows the Failed screen with the page's message.
        _m.Result(new SignResult(SignOutcome.Error, "shranjevanje ni uspelo"));
        Assert.Equal((WindowState.Error, ErrorKind.Failed, "shranjevanje ni uspelo"), (_m.State, _m.Error, _m.Message));

        _m.Close(); ConfirmSign(); _m.Signed();
        // A null result ends in Cancelled rather than an error screen.
        _m.Result(null);
        Assert.Equal(WindowState.Cancelled, _m.State);
    }

    [Fact]
    public void NoCertificateWaitsForAgainAndANewDialogForgetsIt()
    {
        Assert.True(_m.ShowNoCertificate("https://e.si"));
        // Session is set while the screen is open; Again and Close keep it, along with
        // AgainRequested.
        _m.Session = "s1";
        Assert.Equal((WindowState.NeedsRetry, ErrorKind.NoToken, false), (_m.State, _m.Error, _m.AgainRequested));
        // A second call while the screen is open is refused.
        Assert.False(_m.ShowNoCertificate("https://e.si"));
        _m.Again();
        _m.Close();
        Assert.Equal(("s1", true), (_m.Session, _m.AgainRequested));
        // A new dialog resets both Session and AgainRequested.
        Assert.True(_m.ShowNoCertificate("https://e.si"));
        Assert.Equal(((string?)null, false), (_m.Session, _m.AgainRequested));
    }

    [Fact]
    public void APickThatThePageRevokesShowsRevokedButNotAfterSigning()
    {
        ConfirmSign();
        _m.Picked("Eva Kranjc", "Izdajatelj");
        // Before signing, a revoked outcome shows the Revoked screen with the page's text and the
        // signer picked just before.
        _m.PrepareFailed(new SignResult(SignOutcome.Revoked, "preklican 1. 3."));
        Assert.Equal((WindowState.Error, ErrorKind.Revoked, "preklican 1. 3.", "Eva Kranjc"), (_m.State, _m.Error, _m.Message, _m.Sign!.Signer));
        _m.Again();
        _m.Close();
        Assert.True(_m.AgainRequested);

        _m.Close(); ConfirmSign(); _m.Proceed("AB12 CD34"); _m.Signed();
        // Once Signed has been called, a late revoke and a choice timeout both leave the state in
        // Signing.
        _m.PrepareFailed(new SignResult(SignOutcome.Revoked, ""));
        _m.ChoiceTimeout();
        Assert.Equal(WindowState.Signing, _m.State);

        _m.Close(); ConfirmSign();
        // Without a pick, the choice timeout ends in a Failed error.
        _m.ChoiceTimeout();
        Assert.Equal((WindowState.Error, ErrorKind.Failed), (_m.State, _m.Error));
    }

    [Fact]
    public void SignFailuresPickTheirScreen()
    {
        ConfirmSign();
        // Each failure replaces the current screen: an incorrect PIN shows Pin with the tries
        // left, and a missing device shows Unplugged. A blocked PIN shows the general Failed
        // screen, and a cancel closes the window.
        _m.SignFailed(SignError.PinIncorrect, 2);
        Assert.Equal((WindowState.Error, ErrorKind.Pin, (int?)2), (_m.State, _m.Error, _m.PinTriesLeft));
        _m.SignFailed(SignError.DeviceMissing);
        Assert.Equal(ErrorKind.Unplugged, _m.Error);
        _m.SignFailed(SignError.PinBlocked);
        Assert.Equal(ErrorKind.Failed, _m.Error);
        _m.SignFailed(SignError.Cancelled);
        Assert.False(_m.IsOpen);
    }

    [AvaloniaFact]
    public async Task ThePairingCardAsksFromAWorkerAndItsButtonAllows()
    {
        var time = new FakeTimeProvider();
        // The sign handler only returns null, since only pairing is exercised here.
        var ui = new TintaUi(time, (_, _) => Task.FromResult<SignResult?>(null));
        // AskPairing runs on a worker thread while this thread keeps running the UI that builds
        // the window.
        var answer = Task.Run(() => ui.AskPairing("https://e.si"));
        // Yields up to 10,000 times for the window and its confirm button to appear, then goes on
        // either way; a missing window then fails at the first dereference.
        for (var i = 0; i < 10_000 && ui.Window?.ConfirmButton is null; i++) await Task.Yield();
        time.Advance(TimeSpan.FromSeconds(1));
        // The clock moves past the confirmation delay and the window is ticked before the click,
        // so the click is taken as a confirmation.
        ui.Window!.Tick();
        ui.Window.ConfirmButton!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(PairAnswer.Allow, await answer);
        // Answering hides the window.
        Assert.False(ui.Window.IsVisible);
    }
}
