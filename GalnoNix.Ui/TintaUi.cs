/*
 * Connects blocking calls from worker threads to an Avalonia window driven by a WindowModel. Each
 * Ask-style method puts the model into a state on the UI thread, then blocks its caller until the
 * model yields an answer, or closes and gives a fallback. Every Model.Changed event updates
 * BusyChanged and shows or hides the window. Background tasks wait for sign results through the
 * injected callback and pass the outcomes back to the model. Certificates reported as revoked are
 * remembered, so later lists mark them unsuitable. SignDetails holds the certificate rows and PIN
 * label that the window renders.
 */
using System.Text;
using Avalonia.Threading;
using GalnoNix.Core.Cards;
using GalnoNix.Core.Routes;
using GalnoNix.Core.Ui;

namespace GalnoNix.Ui;

public sealed class TintaUi : IWindowUi
{
    /// <summary>
    /// How long Follow and Signed wait through _waitResult before they treat the result as missing.
    /// </summary>
    public static readonly TimeSpan ResultTimeout = TimeSpan.FromSeconds(60);

    private readonly Func<string, TimeSpan, Task<SignResult?>> _waitResult;
    private TintaWindow? _window;
    /// <summary>
    /// Written by OnConfirm and read by AskPin once the model leaves EnterPin.
    /// </summary>
    private byte[]? _pin;
    private readonly Action<string> _log;
    /// <summary>
    /// Certificate ids that a Follow result reported as Revoked; a background task and AskChoose
    /// both use it, so every access locks the set itself.
    /// </summary>
    private readonly HashSet<string> _revoked = new();

    public WindowModel Model { get; }
    public SignDetails Details { get; private set; } = new();
    public TintaWindow? Window => _window;
    public event Action<bool>? BusyChanged;

    public TintaUi(TimeProvider time,
        Func<string, TimeSpan, Task<SignResult?>> waitResult,
        Action<string>? log = null)
    {
        _waitResult = waitResult;
        _log = log ?? (static _ => { });
        Model = new WindowModel(time);
        Model.Changed += () =>
        {
            // Not only on open/close: "needs PIN" is a transition WITHIN the open window.
            BusyChanged?.Invoke(Model.IsOpen);
            OnUi(() => { if (Model.IsOpen) Show(); else _window?.Hide(); });
        };
    }

    public PairAnswer AskPairing(string origin)
    {
        // Closes any earlier prompt and clears the details before opening. If the model refuses to
        // open, or closes without an answer, the result is Deny; a Block answer also makes the
        // model show the blocked notice for the origin.
        var answer = Ask(
            open: () => { Model.Close(); Details = new(); return Model.TryOpenPair(origin); },
            answer: () => Model.PairResult,
            fallback: PairAnswer.Deny);
        if (answer == PairAnswer.Block) OnUi(() => Model.ShowBlocked(origin));
        return answer;
    }

    public string? AskSign(SignView view, IReadOnlyList<CertOption> certs, string? lastUsed)
    {
        // On Sign the returned id is the selected one, else the first usable one, else the literal
        // "page"; any other decision returns null.
        var (usable, off, pre) = CertChoice.Build(certs, lastUsed);
        string? chosen = null;
        return Ask(
            open: () => { Model.Close(); Details = new() { Usable = usable, Unsuitable = off, Selected = pre }; return Model.TryOpenSign(view); },
            answer: () => { if (Model.SignResult == SignDecision.Sign) chosen = Details.Selected ?? usable.FirstOrDefault()?.Id; return Model.SignResult; },
            fallback: SignDecision.Deny) == SignDecision.Sign
            ? (chosen ?? "page")
            : null;
    }

    /// <summary>
    /// Same prompt as AskPairing, but a Block answer triggers no notice.
    /// </summary>
    public PairAnswer AskListing(string origin) => Ask(
        open: () => { Model.Close(); Details = new(); return Model.TryOpenPair(origin); },
        answer: () => Model.PairResult,
        fallback: PairAnswer.Deny);

    public string? AskChoose(SignView view, Func<IReadOnlyList<CertOption>> list, string? lastUsed, string sessionId, string? after)
    {
        // When a previous session is given, this first waits for the user to ask again on it.
        if (after is not null && !WaitAgain(after)) return null;
        while (true)
        {
            // Revocation seen in earlier results is applied here; a reason the card already
            // reports is kept as it is. The set is read under the lock that Follow adds under.
            var offered = list();
            List<CertOption> all;
            lock (_revoked) all = offered.Select(c => c with
            {
                Unsuitable = c.Unsuitable is null && _revoked.Contains(c.Id) ? "preklican" : c.Unsuitable,
            }).ToList();
            var (usable, off, pre) = CertChoice.Build(all, lastUsed);
            // With nothing usable, the loop shows the no-certificate state tied to this session
            // and waits for a retry, then lists the certificates again; it returns null if the
            // state can't be shown or the window closes.
            if (usable.Count == 0)
            {
                var shown = false;
                OnUi(() =>
                {
                    Model.Close(); Details = new() { Unsuitable = off };
                    shown = Model.ShowNoCertificate(view.Origin);
                    if (shown) Model.Session = sessionId;
                });
                if (!shown) return null;
                if (!WaitAgain(sessionId)) return null;
                continue;
            }
            string? chosen = null;
            if (Ask(
                    open: () =>
                    {
                        Model.Close();
                        Details = new() { Usable = usable, Unsuitable = off, Selected = pre };
                        if (!Model.TryOpenSign(view)) return false;
                        Model.Session = sessionId;
                        return true;
                    },
                    answer: () =>
                    {
                        if (Model.SignResult == SignDecision.Sign)
                            chosen = Details.Selected ?? usable[0].Id;
                        return Model.SignResult;
                    },
                    fallback: SignDecision.Deny) != SignDecision.Sign || chosen is null) return null;
            // The name and issuer are shown at once, while Follow waits for the session outcome in
            // the background.
            var c = all.First(x => x.Id == chosen);
            OnUi(() => Model.Picked(c.Name, c.Issuer));
            Follow(sessionId, chosen);
            return chosen;
        }
    }

    public void Proceed(string fingerprint) => OnUi(() => Model.Proceed(fingerprint));

    // Revoked cache is in-memory only.
    private void Follow(string sessionId, string certId) => _ = Task.Run(async () =>
    {
        // Exceptions are logged and treated as no result. The model is updated only while it still
        // shows this session, so a late outcome can't overwrite a newer prompt.
        SignResult? r = null;
        try { r = await _waitResult(sessionId, ResultTimeout); } catch (Exception e) { _log($"choice wait failed: {e.Message}"); }
        if (r?.Outcome == SignOutcome.Revoked) lock (_revoked) _revoked.Add(certId);
        OnUi(() =>
        {
            if (Model.Session != sessionId) return;
            if (r is null) Model.ChoiceTimeout();
            else Model.PrepareFailed(r);
        });
    });

    /// <summary>
    /// Opens only for the same session when a retry is pending or possible; it yields true once
    /// AgainRequested is set, and false if the window closes first.
    /// </summary>
    private bool WaitAgain(string sessionId) => Ask(
        open: () => Model.Session == sessionId && (Model.AgainRequested || Model.State is WindowState.ChoosingCertificate or WindowState.NeedsRetry),
        answer: () => Model.AgainRequested ? true : null,
        fallback: false);

    public byte[]? AskPin(string label)
    {
        // Cleared so a PIN from an earlier prompt is never returned.
        _pin = null;
        // The answer stays pending while the state is EnterPin; after that it is true only if a
        // PIN was captured, so a cancel gives null.
        if (!Ask(
                open: () => { Details.PinLabel = label; Model.PinRequested(); return Model.State == WindowState.EnterPin; },
                answer: () => Model.State != WindowState.EnterPin ? _pin is not null : null,
                fallback: false))
            return null;
        return _pin;
    }

    public void Signed(string sessionId)
    {
        // The window is marked signed at once; a null result after a timeout or failure is still
        // passed to Model.Result.
        OnUi(Model.Signed);
        _ = Task.Run(async () =>
        {
            SignResult? r = null;
            try { r = await _waitResult(sessionId, ResultTimeout); }
            catch (Exception e) { _log($"result wait failed, window shows 'poslano': {e.Message}"); }
            OnUi(() => Model.Result(r));
        });
    }

    public void Failed(SignError e) => OnUi(() => Model.SignFailed(e));
    public void Failed(SignError e, int? triesLeft) => OnUi(() => Model.SignFailed(e, triesLeft));

    /// <summary>
    /// The window and its handlers are created once; each call pushes the current Details, renders,
    /// shows if hidden and activates.
    /// </summary>
    private void Show()
    {
        if (_window is null)
        {
            _window = new TintaWindow(Model);
            _window.ConfirmClicked += OnConfirm;
            _window.RetryClicked += () => Model.Again();
        }
        _window.Details = Details;
        _window.Render();
        if (!_window.IsVisible) _window.Show();
        _window.Activate();
    }

    private void OnConfirm()
    {
        if (Model.State == WindowState.EnterPin)
        {
            // Stored before PinEntered, so any answer check that its change triggers already sees
            // the PIN.
            _pin = Encoding.UTF8.GetBytes(_window!.PinText);
            Model.PinEntered();
            return;
        }
        Model.Confirm();
    }

    // Model.Changed is attached AFTER open() on the UI thread; a card answer arrives between those points.
    private T Ask<T>(Func<bool> open, Func<T?> answer, T fallback) where T : struct
    {
        // Must be called off the UI thread: the blocking GetResult below would stall the
        // dispatcher that completes it, unless open or the first answer check already finished it.
        // TrySetResult lets only the first completion count.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action handler = () => OnUi(() => { if (answer() is { } a) tcs.TrySetResult(a); else if (!Model.IsOpen) tcs.TrySetResult(fallback); });
        OnUi(() =>
        {
            if (!open()) { tcs.TrySetResult(fallback); return; }
            Model.Changed += handler;
            if (answer() is { } a) tcs.TrySetResult(a);
        });
        try { return tcs.Task.GetAwaiter().GetResult(); }
        finally { Model.Changed -= handler; }
    }

    private static void OnUi(Action a)
    {
        // Invoke is synchronous, so callers such as AskChoose can read values set inside the
        // action right after it returns.
        if (Dispatcher.UIThread.CheckAccess()) a();
        else Dispatcher.UIThread.Invoke(a);
    }
}

/// <summary>
/// Per-prompt data for the window; each open replaces it with a new instance, while AskPin sets
/// PinLabel on the current one.
/// </summary>
public sealed class SignDetails
{
    public IReadOnlyList<CertRow> Usable { get; init; } = Array.Empty<CertRow>();
    public IReadOnlyList<CertRow> Unsuitable { get; init; } = Array.Empty<CertRow>();
    // The one to select at open: the current one if usable, otherwise the last one used.
    public string? Selected { get; set; }
    // Who is signing when asking for PIN.
    public string? PinLabel { get; set; }
    public string? RevokedOn { get; init; }
}
