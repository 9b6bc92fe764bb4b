/*
 * Builds an issuer chain for a leaf by repeatedly searching a candidate pool for a certificate
 * whose subject equals the current certificate's issuer and whose public key verifies the current
 * signature. Link drives the walk and Signed does the check by parsing the child's DER itself, so
 * only RSA PKCS#1 and ECDSA signatures with the listed hashes can link. The returned list holds
 * issuers only, nearest first, never the leaf.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GalnoNix.Core.Routes;

/// <summary>
/// Link an ordered chain for a leaf from a candidate pool. Each next certificate's subject is the
/// current one's issuer, and its public key verifies the current one's signature. A self-issued
/// certificate ends the chain.
/// </summary>
public static class ChainLinker
{
    /// <summary>
    /// An empty result means the leaf is self-issued or nothing in the pool links to it; with the
    /// default maxDepth of 8, at most eight issuers are returned.
    /// </summary>
    public static List<X509Certificate2> Link(
        X509Certificate2 leaf,
        IEnumerable<X509Certificate2> candidates,
        int maxDepth = 8)
    {
        // Materialized once because the lookup below enumerates the pool on every step.
        var pool = candidates.ToList();
        var chain = new List<X509Certificate2>();
        var current = leaf;

        while (chain.Count < maxDepth && !SelfIssued(current))
        {
            // The first match in pool order wins, so a pool holding two valid issuers yields
            // whichever comes first.
            var issuer = pool.FirstOrDefault(c =>
                c.SubjectName.RawData.AsSpan().SequenceEqual(current.IssuerName.RawData)
                && !c.RawData.AsSpan().SequenceEqual(current.RawData)
                && Signed(current, c));
            // An issuer already in the chain ends the walk, so two certificates that issue each
            // other cannot repeat until maxDepth.
            if (issuer is null || chain.Any(x => x.RawData.AsSpan().SequenceEqual(issuer.RawData)))
                break;
            chain.Add(issuer);
            current = issuer;
        }

        return chain;
    }

    private static bool SelfIssued(X509Certificate2 c) =>
        c.SubjectName.RawData.AsSpan().SequenceEqual(c.IssuerName.RawData);

    /// <summary>
    /// True iff <paramref name="issuer"/>'s public key verifies <paramref name="child"/>'s
    /// signature over its TBSCertificate, read straight from the DER.
    /// </summary>
    public static bool Signed(X509Certificate2 child, X509Certificate2 issuer)
    {
        try
        {
            // The TBSCertificate is kept as its encoded bytes because the signature covers exactly
            // those bytes; re-encoding could change them.
            var reader = new AsnReader(child.RawData, AsnEncodingRules.DER).ReadSequence(); // Certificate
            var tbs = reader.ReadEncodedValue().ToArray();                                   // verbatim
            var sigAlg = reader.ReadSequence();
            var sigOid = sigAlg.ReadObjectIdentifier();
            // The unused-bit count is discarded and the signature bits are taken as whole bytes.
            var sig = reader.ReadBitString(out _);

            // The signature OID fixes the digest; an unlisted OID leaves the default name and is
            // rejected below.
            var hash = sigOid switch
            {
                "1.2.840.113549.1.1.5" or "1.2.840.10045.4.1" => HashAlgorithmName.SHA1,
                "1.2.840.113549.1.1.11" or "1.2.840.10045.4.3.2" => HashAlgorithmName.SHA256,
                "1.2.840.113549.1.1.12" or "1.2.840.10045.4.3.3" => HashAlgorithmName.SHA384,
                "1.2.840.113549.1.1.13" or "1.2.840.10045.4.3.4" => HashAlgorithmName.SHA512,
                _ => default,
            };
            if (hash == default) return false;

            // The OID prefix picks the key type; an issuer whose key type does not match falls
            // through to false instead of throwing.
            if (sigOid.StartsWith("1.2.840.113549."))
            {
                using var rsa = issuer.GetRSAPublicKey();
                if (rsa is not null)
                    return rsa.VerifyData(tbs, sig, hash, RSASignaturePadding.Pkcs1);
            }
            if (sigOid.StartsWith("1.2.840.10045."))
            {
                using var ecdsa = issuer.GetECDsaPublicKey();
                // Certificate ECDSA signatures are DER-encoded r,s pairs, hence the
                // Rfc3279DerSequence format.
                if (ecdsa is not null)
                    return ecdsa.VerifyData(tbs, sig, hash, DSASignatureFormat.Rfc3279DerSequence);
            }
            return false;
        }
        catch (Exception ex) when (ex is AsnContentException or CryptographicException)
        {
            // Malformed DER or an unusable key counts as not signed, so one bad candidate is
            // skipped rather than aborting the walk.
            return false;
        }
    }
}
