using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GalnoNix.Core.Routes;

/// <summary>Injectable so the Classification map is testable without a card.</summary>
public interface IMacIdentitySource
{
    IReadOnlyList<byte[]> ListCertificates();
    byte[] Sign(byte[] certDer, string algorithm, byte[] data);
}

public static class MacErrors
{
    // -128 user canceled · -25293 auth failed · -25300 item not found · -7 device missing.
    public static SignError Classify(long code) => code switch
    {
        -128 or -4 or -25293 => SignError.Cancelled,
        -25300 => SignError.KeyNotFound,
        -7 => SignError.DeviceMissing,
        _ => SignError.Failed,
    };
}

/// <summary>
/// macOS native route: certificates and signing through the in-process Security.framework
/// P/Invoke (`MacSecurityNative`), not a shelled-out helper.
/// </summary>
public sealed class MacTokenRoute : IKeyRoute
{
    private IMacIdentitySource src;
    private string routeName;
    public MacTokenRoute(IMacIdentitySource source, string name = "macos-token") { src = source; routeName = name; }
    public string Name => routeName;

    public IEnumerable<CertificateEntry> List()
        => src.ListCertificates().Select(der =>
            new CertificateEntry(Name, X509CertificateLoader.LoadCertificate(der), der)).ToList();

    /// <summary>
    /// Re-lists before signing, so every sign costs one extra identity search.
    /// </summary>
    public byte[] Sign(CertificateEntry entry, byte[] data, HashAlgorithmName hash, IPinPrompt pin)
    {
        var der = entry.Certificate.RawData;
        // A card removed between list and sign must fail as DeviceMissing, not the item-not-found it would be.
        if (!src.ListCertificates().Any(c => c.AsSpan().SequenceEqual(der)))
            throw new SignException(SignError.DeviceMissing, "card removed or identity no longer present");
        // The hash only picks the algorithm string, e.g. SHA256 gives "...:SHA256"; data is not
        // hashed here.
        try { return src.Sign(der, Algorithm(entry.Certificate, hash), data); }
        catch (MacSecurityException ex) { throw new SignException(MacErrors.Classify(ex.Code), $"{ex.Message} ({ex.Code})"); }
    }

    /// <summary>
    /// Any key that is not RSA gets the ECDSA algorithm string.
    /// </summary>
    public static string Algorithm(X509Certificate2 c, HashAlgorithmName h)
        => (c.GetRSAPublicKey() != null ? "algid:sign:RSA:message-PKCS1v15:" : "algid:sign:ECDSA:message-X962:") + h.Name;
}

public static class MacRoutes
{
    /// <summary>
    /// The keychain route comes first, then the token route. The distinct names record where each
    /// entry came from.
    /// </summary>
    public static IKeyRoute[] Create(IMacIdentitySource loginKeychain, IMacIdentitySource token)
        => new IKeyRoute[] { new MacTokenRoute(loginKeychain, "macos-keychain"), new MacTokenRoute(token, "macos-token") };

    public static IKeyRoute[] CreateNative() => Create(
        new MacSecurityNative(MacIdentityScope.LoginKeychain),
        new MacSecurityNative(MacIdentityScope.Token));
}
