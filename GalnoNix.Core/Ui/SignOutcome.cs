namespace GalnoNix.Core.Ui;

/// <summary>How a signature ended, as far as the page reported it.</summary>
public enum SignOutcome { Sent, Signed, Revoked, Error }

public sealed record SignResult(SignOutcome Outcome, string Message);

public static class SignOutcomes
{
    /// <summary>
    /// Matching is exact and case-sensitive; any other value, including null, gives null.
    /// </summary>
    public static SignOutcome? Parse(string? s) => s switch
    {
        "signed" => SignOutcome.Signed,
        "revoked" => SignOutcome.Revoked,
        "error" => SignOutcome.Error,
        _ => null,
    };
}
