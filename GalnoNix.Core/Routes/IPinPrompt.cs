namespace GalnoNix.Core.Routes;

/// <summary>Asks the user for a token's PIN.</summary>
public interface IPinPrompt
{
    /// <summary>The PIN's bytes, or null when the user cancelled.</summary>
    byte[]? Ask(string tokenLabel, string signerName);
}
