using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GalnoNix.Core.Routes;

public static class SignatureFormat
{
    // Yes, hardcoded hex. RFC 8017 §9.2, notes 1 and 2 — the DigestInfo prefixes for SHA-256/384/512.
    // It's two OIDs and a NULL parameter; the DER is simpler than the code that would generate it.
    public static byte[] DigestInfo(HashAlgorithmName h, byte[] data)
    {
        // Any hash other than SHA-256 or SHA-384 falls through to SHA-512, and Hash does the same.
        var (prefix, digest) = h == HashAlgorithmName.SHA256 ? (Convert.FromHexString("3031300d060960864801650304020105000420"), SHA256.HashData(data))
            : h == HashAlgorithmName.SHA384 ? (Convert.FromHexString("3041300d060960864801650304020205000430"), SHA384.HashData(data))
            : (Convert.FromHexString("3051300d060960864801650304020305000440"), SHA512.HashData(data));
        // The output is the prefix followed by the digest: for SHA-256, 19 + 32 = 51 bytes.
        return [.. prefix, .. digest];
    }

    public static byte[] Hash(HashAlgorithmName h, byte[] data)
        => h == HashAlgorithmName.SHA256 ? SHA256.HashData(data)
         : h == HashAlgorithmName.SHA384 ? SHA384.HashData(data) : SHA512.HashData(data);

    // Raw r||s from the signer becomes a DER SEQUENCE of two INTEGERs, the form CMS expects.
    public static byte[] EcdsaRawToDer(byte[] raw)
    {
        // r and s must have the same width: a P-256 signature of 64 bytes splits into 32 and 32.
        // With an odd length, s gets the extra byte.
        int half = raw.Length / 2;
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        {
            w.WriteIntegerUnsigned(TrimLeadingZeros(raw.AsSpan(0, half)));
            w.WriteIntegerUnsigned(TrimLeadingZeros(raw.AsSpan(half)));
        }
        return w.Encode();
    }

    // WriteIntegerUnsigned adds back a single 0x00 that DER positive-integer encoding needs anyway,
    // so losing the leading zeros here doesn't cost the caller its canonical form.
    private static ReadOnlySpan<byte> TrimLeadingZeros(ReadOnlySpan<byte> b)
    {
        int i = 0;
        while (i < b.Length - 1 && b[i] == 0) i++;
        return b[i..];
    }

    /// <summary>
    /// Any key that is not RSA gets the ECDSA label.
    /// </summary>
    public static string Name(X509Certificate2 c, HashAlgorithmName h)
    {
        using var rsa = c.GetRSAPublicKey();
        return (rsa != null ? "RSA-PKCS1-" : "ECDSA-") + h.Name;
    }
}
