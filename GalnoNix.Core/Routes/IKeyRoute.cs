using System.Security.Cryptography;

namespace GalnoNix.Core.Routes;

/// <summary>One place a signing identity can live: in the OS store, on disk, or on a card.</summary>
public interface IKeyRoute
{
    string Name { get; }

    IEnumerable<CertificateEntry> List();

    byte[] Sign(CertificateEntry entry, byte[] data, HashAlgorithmName hash, IPinPrompt pin);

    /// <summary>
    /// Signs several inputs with one entry. By default each input is signed by its own call to
    /// <see cref="Sign"/>.
    /// </summary>
    public IReadOnlyList<byte[]> SignMany(
        CertificateEntry entry,
        IReadOnlyList<byte[]> data,
        HashAlgorithmName hash,
        IPinPrompt pin) =>
        data.Select(d => Sign(entry, d, hash, pin)).ToList();
}
