namespace GalnoNix.Core.Ui;

/// <summary>The answer to a page that asks to pair: Deny when the question was closed unanswered.</summary>
public enum PairAnswer
{
    Allow,
    Deny,
    Block,
}
