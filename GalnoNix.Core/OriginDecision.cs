namespace GalnoNix.Core;

/// <summary>What <see cref="OriginPolicy.Decide"/> makes of a page's origin.</summary>
public enum OriginDecision
{
    Allowed,
    Refused,
    NeedsPairing,
}
