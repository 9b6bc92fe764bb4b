namespace GalnoNix.Core.Routes;

/// <summary>Why a route could not sign; callers branch on it, not on the message.</summary>
public enum SignError
{
    Failed,
    Cancelled,
    KeyNotFound,
    DeviceMissing,
    PinBlocked,
    PinIncorrect,
    PinPerSignature,
    CertNotFound,
    KeyInUse,
}
