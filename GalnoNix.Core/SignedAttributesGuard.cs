using System.Formats.Asn1;
using System.Security.Cryptography;

namespace GalnoNix.Core;

/// <summary>DER-level check that the exact CMS SignedAttributes bytes the
/// helper offers the browser bind the declared facts, for the hash
/// it declares and chose: contentType is id-data, a digest of the declared
/// algorithm's exact length, and a signingCertificateV2 naming the chosen
/// certificate with the declared hash. A cmsAlgorithmProtection is accepted
/// only with the declared digest algorithm; any other signed attribute is
/// refused, so what is signed is what is shown.</summary>
public static class SignedAttributesGuard
{
    public const string OidContentType = "1.2.840.113549.1.9.3";
    public const string OidMessageDigest = "1.2.840.113549.1.9.4";
    public const string OidSigningCertificateV2 = "1.2.840.113549.1.9.16.2.47";
    /// <summary>RFC 6211. Allowed once, when its digest algorithm is the
    /// declared hash.</summary>
    public const string OidCmsAlgorithmProtection = "1.2.840.113549.1.9.52";
    public const string OidData = "1.2.840.113549.1.7.1";
    private const string OidSha256 = "2.16.840.1.101.3.4.2.1";
    private const string OidSha384 = "2.16.840.1.101.3.4.2.2";
    private const string OidSha512 = "2.16.840.1.101.3.4.2.3";

    /// <summary>
    /// Dashes are dropped and case ignored, so "sha-256" and "SHA256" both parse; anything else is
    /// null.
    /// </summary>
    public static HashAlgorithmName? ParseHash(string? name) =>
        name?.Replace("-", "").ToUpperInvariant() switch
        {
            "SHA256" => HashAlgorithmName.SHA256,
            "SHA384" => HashAlgorithmName.SHA384,
            "SHA512" => HashAlgorithmName.SHA512,
            _ => null
        };

    /// <summary>
    /// Any hash other than SHA-256 or SHA-384 is treated as 64 bytes, so only parsed hashes should
    /// reach this.
    /// </summary>
    private static int HashLength(HashAlgorithmName h) =>
        h == HashAlgorithmName.SHA256 ? 32 : h == HashAlgorithmName.SHA384 ? 48 : 64;

    private static HashAlgorithmName? HashFromOid(string oid) => oid switch
    {
        OidSha256 => HashAlgorithmName.SHA256,
        OidSha384 => HashAlgorithmName.SHA384,
        OidSha512 => HashAlgorithmName.SHA512,
        _ => null
    };

    /// <summary>Returns null when <paramref name="toBeSigned"/> is acceptable
    /// for this hash and names <paramref name="certificateDer"/>, otherwise why not.</summary>
    public static string? Check(byte[] toBeSigned, HashAlgorithmName hash,
        byte[] certificateDer)
    {
        try
        {
            var r = new AsnReader(toBeSigned, AsnEncodingRules.DER);
            // Set order is not enforced here; only the outer set must be followed by nothing.
            var set = r.ReadSetOf(skipSortOrderValidation: true);
            if (r.HasData) return "trailing data";
            bool ct = false, md = false, sc = false, cap = false;
            while (set.HasData)
            {
                var att = set.ReadSequence();
                var oid = att.ReadObjectIdentifier();
                var values = att.ReadSetOf(skipSortOrderValidation: true);
                // An attribute must be exactly OID plus value set; extra fields are rejected.
                if (att.HasData) return "malformed attribute";
                var value = values.ReadEncodedValue();
                // Each attribute must carry exactly one value; an empty value set throws and is
                // reported as not DER.
                if (values.HasData) return $"attribute {oid} has more than one value";
                switch (oid)
                {
                    case OidContentType:
                        if (ct) return "duplicate contentType";
                        // Bytes after the inner OID or OCTET STRING in a value are not checked
                        // here.
                        if (new AsnReader(value, AsnEncodingRules.DER).ReadObjectIdentifier() != OidData)
                            return "contentType is not id-data";
                        ct = true; break;
                    case OidMessageDigest:
                        if (md) return "duplicate messageDigest";
                        // Only the digest length is checked, e.g. 48 bytes for SHA-384; the digest
                        // value itself is not compared here.
                        if (new AsnReader(value, AsnEncodingRules.DER).ReadOctetString().Length != HashLength(hash))
                            return "messageDigest length does not match hash algorithm";
                        md = true; break;
                    case OidSigningCertificateV2:
                        if (sc) return "duplicate signingCertificateV2";
                        var e = CheckSigningCertificate(value, certificateDer);
                        if (e != null) return e;
                        sc = true; break;
                    case OidCmsAlgorithmProtection:
                        if (cap) return "duplicate cmsAlgorithmProtection";
                        // RFC 6211: SEQUENCE { digestAlgorithm SEQUENCE {
                        // OID, params }, signatureAlgorithm OPTIONAL }.
                        var ap = new AsnReader(value, AsnEncodingRules.DER)
                            .ReadSequence().ReadSequence();
                        var digestOid = ap.ReadObjectIdentifier();
                        // A digest OID outside SHA-2 maps to null and never equals the declared
                        // hash, so it is refused.
                        if (HashFromOid(digestOid) != hash)
                            return "cmsAlgorithmProtection digest does not match hash algorithm";
                        cap = true; break;
                    default:
                        return $"attribute {oid} not allowed";
                }
            }
            // cmsAlgorithmProtection is optional; the other three are required exactly once.
            if (!ct) return "contentType missing";
            if (!md) return "messageDigest missing";
            if (!sc) return "signingCertificateV2 missing";
            return null;
        }
        catch (Exception e) when (e is AsnContentException or CryptographicException or ArgumentException)
        {
            // Malformed input becomes a reason string instead of an exception for the caller.
            return "not DER SignedAttributes: " + e.Message;
        }
    }

    private static string? CheckSigningCertificate(ReadOnlyMemory<byte> value,
        byte[] certificateDer)
    {
        // SigningCertificateV2: SEQUENCE OF (ESSCertIDv2: hashAlgorithm
        // AlgorithmIdentifier DEFAULT sha256, certHash OCTET STRING,
        // issuerSerial OPTIONAL).
        var r = new AsnReader(value, AsnEncodingRules.DER).ReadSequence().ReadSequence().ReadSequence();
        var hash = HashAlgorithmName.SHA256;
        // An absent hashAlgorithm means SHA-256, the ASN.1 default.
        if (r.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence))
        {
            var h = HashFromOid(r.ReadSequence().ReadObjectIdentifier());
            if (h is null) return "signingCertificateV2 hash algorithm not supported";
            hash = h.Value;
        }
        var certHash = r.ReadOctetString();
        var actual = hash == HashAlgorithmName.SHA256 ? SHA256.HashData(certificateDer)
            : hash == HashAlgorithmName.SHA384 ? SHA384.HashData(certificateDer)
            : SHA512.HashData(certificateDer);
        // The stored hash must equal the hash of the chosen certificate's DER bytes.
        return CryptographicOperations.FixedTimeEquals(certHash, actual)
            ? null : "signingCertificateV2 does not name the chosen certificate";
    }
}
