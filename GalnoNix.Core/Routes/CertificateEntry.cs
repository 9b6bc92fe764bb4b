using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GalnoNix.Core.Routes;

/// <summary>One certificate found on a route: the bytes plus whatever locates its private key there.</summary>
public sealed record CertificateEntry(string Route, X509Certificate2 Certificate, object Locator)
{
    /// <summary>SHA-256 of the DER, lowercase hex — the immutable half of an entry's identity.</summary>
    public string Thumbprint =>
        Convert.ToHexString(SHA256.HashData(Certificate.RawData)).ToLowerInvariant();

    /// <summary>Route and thumbprint, joined by ':'.</summary>
    public string Id => Route + ":" + Thumbprint;
}
