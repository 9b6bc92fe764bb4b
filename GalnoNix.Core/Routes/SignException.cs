namespace GalnoNix.Core.Routes;

public sealed class SignException(SignError error, string message) : Exception(message)
{
    /// <summary>
    /// Callers branch on this value instead of on the message text.
    /// </summary>
    public SignError Error { get; } = error;

    /// <summary>Set when known; otherwise the PIN prompt names the route's retry budget.</summary>
    public int? TriesLeft { get; init; }
}
