using GalnoNix.Core.Cards;
using GalnoNix.Core.Routes;

namespace GalnoNix.Core.Ui;

/// <summary>The screens the signing window draws. ChoosingCertificate is the sign screen while a
/// certificate is being chosen, NeedsRetry an error screen that a retry may follow.</summary>
public enum WindowState
{
    Closed,
    Pair,
    Sign,
    EnterPin,
    Signing,
    Done,
    /// <summary>The signature went out; the page has not said whether it kept it.</summary>
    Cancelled,
    Error,
    ChoosingCertificate = Sign,
    NeedsRetry = Error,
}

/// <summary>What the error screen tells; Failed is the plain failure.</summary>
public enum ErrorKind
{
    Failed,
    Pin,
    Unplugged,
    Revoked,
    NoToken,
    Refused,
}

/// <summary>
/// The signing window's state, without Avalonia: one dialog at a time, its answers, and the
/// screens it moves through. Every change the window must draw raises <see cref="Changed"/>.
/// </summary>
public sealed class WindowModel(TimeProvider time)
{
    /// <summary>A pair or sign card takes no answer before this, so a click meant for another
    /// window cannot answer it.</summary>
    public static readonly TimeSpan ConfirmDelay = TimeSpan.FromSeconds(1);
    /// <summary>How long "Dokument je podpisan" stays before the window closes itself.</summary>
    public static readonly TimeSpan DoneShown = TimeSpan.FromSeconds(4);

    private DateTimeOffset _shown;
    private bool _signed;

    public event Action? Changed;

    public WindowState State { get; private set; }
    public bool IsOpen => State != WindowState.Closed;
    public string? Origin { get; private set; }
    public SignView? Sign { get; private set; }
    public ErrorKind Error { get; private set; }
    public string? Message { get; private set; }
    public int? PinTriesLeft { get; private set; }
    public string? Session { get; set; }
    public bool AgainRequested { get; private set; }
    public PairAnswer? PairResult { get; private set; }
    public SignDecision? SignResult { get; private set; }

    public bool CanConfirm => State is WindowState.Pair or WindowState.Sign
        && time.GetUtcNow() - _shown >= ConfirmDelay;

    public bool TryOpenPair(string origin)
    {
        if (!Start(origin)) return false;
        Show(WindowState.Pair);
        return true;
    }

    public bool TryOpenSign(SignView view)
    {
        if (!Start(view.Origin)) return false;
        Sign = view;
        Show(WindowState.Sign);
        return true;
    }

    /// <summary>"Ni ustreznega certifikata" for the origin, when no dialog is open.</summary>
    public bool ShowNoCertificate(string origin)
    {
        if (!Start(origin)) return false;
        Fail(ErrorKind.NoToken);
        return true;
    }

    public void ShowBlocked(string origin)
    {
        Origin = origin;
        Fail(ErrorKind.Refused);
    }

    public void Confirm()
    {
        if (!CanConfirm) return;
        if (State == WindowState.Pair)
        {
            PairResult = PairAnswer.Allow;
            Show(WindowState.Closed);
        }
        else
        {
            SignResult = SignDecision.Sign;
            Show(WindowState.Signing);
        }
    }

    public void Reject()
    {
        if (State != WindowState.Pair) return;
        PairResult = PairAnswer.Block;
        Show(WindowState.Closed);
    }

    /// <summary>Answers the open question no, then closes.</summary>
    public void Escape()
    {
        if (State == WindowState.Pair) PairResult = PairAnswer.Deny;
        else if (State == WindowState.Sign) SignResult = SignDecision.Deny;
        // On the PIN screen no PIN is taken: the window simply closes.
        Show(WindowState.Closed);
    }

    /// <summary>Closes without an answer; the session and a retry already asked for stay.</summary>
    public void Close()
    {
        if (IsOpen) Show(WindowState.Closed);
    }

    public void Picked(string name, string issuer)
    {
        if (Sign is null) return;
        Sign = Sign with { Signer = name, Issuer = issuer };
        Changed?.Invoke();
    }

    public void Proceed(string fingerprint)
    {
        if (Sign is not null) Sign = Sign with { Fingerprint = fingerprint };
        Show(WindowState.Signing);
    }

    public void PinRequested() => Show(WindowState.EnterPin);

    public void PinEntered() => Show(WindowState.Signing);

    /// <summary>The signature went to the page; the window waits for the page's result.</summary>
    public void Signed() => _signed = true;

    public void Result(SignResult? r)
    {
        if (!_signed || State != WindowState.Signing) return;
        switch (r?.Outcome)
        {
            case null: Show(WindowState.Cancelled); break;
            case SignOutcome.Signed: Show(WindowState.Done); break;
            case SignOutcome.Revoked: Fail(ErrorKind.Revoked, r.Message); break;
            default: Fail(ErrorKind.Failed, r.Message); break;
        }
    }

    /// <summary>The page's answer after a pick, before anything was signed.</summary>
    public void PrepareFailed(SignResult r)
    {
        if (_signed || State != WindowState.Signing) return;
        if (r.Outcome == SignOutcome.Revoked) Fail(ErrorKind.Revoked, r.Message);
        else if (r.Outcome == SignOutcome.Error) Fail(ErrorKind.Failed, r.Message);
    }

    /// <summary>The page stayed silent after a pick, before anything was signed.</summary>
    public void ChoiceTimeout()
    {
        if (!_signed && State == WindowState.Signing) Fail(ErrorKind.Failed);
    }

    public void SignFailed(SignError e, int? triesLeft = null)
    {
        switch (e)
        {
            case SignError.PinIncorrect:
                PinTriesLeft = triesLeft;
                Fail(ErrorKind.Pin);
                break;
            case SignError.DeviceMissing: Fail(ErrorKind.Unplugged); break;
            case SignError.Cancelled: Close(); break;
            default: Fail(ErrorKind.Failed); break;
        }
    }

    /// <summary>The user asks to try again.</summary>
    public void Again()
    {
        AgainRequested = true;
        Changed?.Invoke();
    }

    /// <summary>Called by the window's timer: closes "Dokument je podpisan" after a while.</summary>
    public void Tick()
    {
        if (State == WindowState.Done && time.GetUtcNow() - _shown >= DoneShown) Close();
    }

    /// <summary>A new dialog, when none is open: the last one's answers are forgotten.</summary>
    private bool Start(string origin)
    {
        if (IsOpen) return false;
        Origin = origin;
        Sign = null;
        Session = null;
        Message = null;
        PinTriesLeft = null;
        PairResult = null;
        SignResult = null;
        AgainRequested = false;
        _signed = false;
        return true;
    }

    private void Fail(ErrorKind kind, string? message = null)
    {
        Error = kind;
        Message = message;
        Show(WindowState.Error);
    }

    private void Show(WindowState state)
    {
        State = state;
        _shown = time.GetUtcNow();
        Changed?.Invoke();
    }
}
