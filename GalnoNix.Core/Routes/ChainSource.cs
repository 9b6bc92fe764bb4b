namespace GalnoNix.Core.Routes;

/// <summary>Where <see cref="IssuerChain.Build"/> found the issuers it linked.</summary>
public enum ChainSource
{
    None,
    Store,
    Aia,
    StoreAndAia,
}
