/*
 * Decides which certificates may be offered for signing and describes them. Listable and
 * IsSigningCandidate both reject CA certificates, and IsSigningCandidate also checks key usage,
 * the validity period and that the key is RSA or EC. UnsuitableReason turns a rejection into a
 * short message. The other helpers report the non-repudiation bit, a marker in one extension, and
 * a key label.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GalnoNix.Core.Routes;

public static class CertificateFilter
{
    /// <summary>
    /// Only the basic-constraints CA flag is checked, so a certificate without that extension is
    /// listable.
    /// </summary>
    public static bool Listable(X509Certificate2 c) =>
        !c.Extensions.OfType<X509BasicConstraintsExtension>().Any(b => b.CertificateAuthority);

    public static string? UnsuitableReason(X509Certificate2 c, DateTime now, KeyUsageMode keyUsage)
    {
        // The validity bounds are converted to UTC before comparing, so now must be UTC. Expiry is
        // tested before not-yet-valid.
        if (now > c.NotAfter.ToUniversalTime()) return "potekel";
        if (now < c.NotBefore.ToUniversalTime()) return "še ne velja";
        // Dates already passed above, so includeExpired true skips testing them again. What is
        // left is the CA, key-usage or key-type test, and the message only tells RSA/EC keys from
        // others: a CA or key-usage rejection with an RSA key gets the first message.
        if (!IsSigningCandidate(c, true, now, keyUsage))
            return c.GetRSAPublicKey() != null || c.GetECDsaPublicKey() != null ? "samo za prijavo, ne za podpis" : "ključ ni RSA ali EC";
        return null;
    }

    public static bool IsSigningCandidate(X509Certificate2 c, bool includeExpired, DateTime now, KeyUsageMode keyUsage = KeyUsageMode.NonRepudiation)
    {
        if (c.Extensions.OfType<X509BasicConstraintsExtension>().Any(b => b.CertificateAuthority)) return false;
        var ku = c.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
        // Example: a certificate whose key usage is DigitalSignature alone is rejected in
        // NonRepudiation mode but accepted in the other mode, which takes either bit.
        var need = keyUsage == KeyUsageMode.NonRepudiation ? X509KeyUsageFlags.NonRepudiation : X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation;
        // A certificate with no key-usage extension passes this test.
        if (ku != null && (ku.KeyUsages & need) == 0) return false;
        if (!includeExpired && (now < c.NotBefore.ToUniversalTime() || now > c.NotAfter.ToUniversalTime())) return false;
        return c.GetRSAPublicKey() != null || c.GetECDsaPublicKey() != null;
    }

    public static bool NonRepudiation(X509Certificate2 c)
        => c.Extensions.OfType<X509KeyUsageExtension>().Any(k => (k.KeyUsages & X509KeyUsageFlags.NonRepudiation) != 0);

    public static bool Qualified(X509Certificate2 c)
    {
        // The extension is looked up by OID string. The marker is then found by a plain byte
        // search of its raw value, without parsing it.
        var ext = c.Extensions["1.3.6.1.5.5.7.1.3"];
        if (ext == null) return false;
        byte[] oid = { 0x06, 0x06, 0x04, 0x00, 0x8E, 0x46, 0x01, 0x01 };
        return ext.RawData.AsSpan().IndexOf(oid) >= 0;
    }

    public static string KeyAlgorithm(X509Certificate2 c)
    {
        var rsa = c.GetRSAPublicKey();
        if (rsa != null) return $"RSA-{rsa.KeySize}";
        var ec = c.GetECDsaPublicKey();
        // Known sizes map to curve labels, so 384 gives EC-P384. Other sizes give EC-size, and a
        // certificate with neither key type gives unknown.
        if (ec != null) return ec.KeySize switch { 256 => "EC-P256", 384 => "EC-P384", 521 => "EC-P521", _ => $"EC-{ec.KeySize}" };
        return "unknown";
    }
}
