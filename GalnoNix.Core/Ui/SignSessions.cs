using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace GalnoNix.Core.Ui;

/// <summary>How a page's report on a session was taken.</summary>
public enum ResultReport
{
    Ok,
    Unknown,
    Invalid,
    Repeated,
}

/// <summary>
/// Sessions a page reports the fate of its signature on (<c>/v1/result</c>), each owned by the
/// origin that opened it.
/// </summary>
public sealed class SignSessions(TimeProvider time)
{
    private sealed record Session(string Origin)
    {
        public TaskCompletionSource<SignResult> Result { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private readonly ConcurrentDictionary<string, Session> _sessions = new();

    /// <summary>Told of every result taken, with its session id.</summary>
    public event Action<string, SignResult>? Reported;

    /// <summary>A new session owned by <paramref name="origin"/>; the id cannot be guessed.</summary>
    public string Open(string origin)
    {
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _sessions[id] = new Session(origin);
        return id;
    }

    public ResultReport Report(string sessionId, string origin, string? outcome, string? message)
    {
        if (!_sessions.TryGetValue(sessionId, out var s) || s.Origin != origin) return ResultReport.Unknown;
        if (SignOutcomes.Parse(outcome) is not { } o) return ResultReport.Invalid;
        var r = new SignResult(o, message ?? "");
        if (!s.Result.TrySetResult(r)) return ResultReport.Repeated;
        Reported?.Invoke(sessionId, r);
        return ResultReport.Ok;
    }

    /// <summary>The session's result once reported, or null when <paramref name="timeout"/>
    /// passes first (or the session is unknown).</summary>
    public async Task<SignResult?> WaitAsync(string sessionId, TimeSpan timeout)
    {
        if (!_sessions.TryGetValue(sessionId, out var s)) return null;
        using var cancel = new CancellationTokenSource();
        var delay = Task.Delay(timeout, time, cancel.Token);
        var first = await Task.WhenAny(s.Result.Task, delay);
        cancel.Cancel();
        return first == s.Result.Task ? s.Result.Task.Result : null;
    }
}
