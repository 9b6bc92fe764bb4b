namespace GalnoNix.Core.Cards;

/// <summary>The user's answer on the sign card.</summary>
public enum SignDecision
{
    Sign,
    Deny,
}
