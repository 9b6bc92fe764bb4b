/*
 * Issues and persists a private root CA and a localhost TLS server certificate under the data
 * directory. EnsureServerCertificate loads the root PFX or creates a new one limited by
 * LoopbackNameConstraints, then reuses the stored server PFX or issues a fresh one; files holding
 * private keys go through WritePrivate.
 */
using System.Formats.Asn1;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GalnoNix.Core;

/// <summary>Own root CA for the helper's local endpoint: server certificate
/// only, localhost and 127.0.0.1 SANs, one-year lifetime and durable pfx/crt
/// paths.</summary>
public static class LocalTls
{
    public const string RootFile = "local-root.pfx";
    public const string RootCertFile = "local-root.crt";
    public const string ServerFile = "server.pfx";

    /// <summary>
    /// Overload that discards any legacy root, so its caller never learns that one was replaced.
    /// </summary>
    public static X509Certificate2 EnsureServerCertificate(string dataDir,
        DateTimeOffset now, out X509Certificate2 root, out bool rootCreated) =>
        EnsureServerCertificate(dataDir, now, out root, out rootCreated, out _);

    /// <summary>Loads-or-creates the own root and ensures a valid server
    /// certificate. A TintaSign-owned root carrying the legacy CN is handed
    /// back as <paramref name="legacyRoot"/> for the caller to remove.</summary>
    public static X509Certificate2 EnsureServerCertificate(string dataDir,
        DateTimeOffset now, out X509Certificate2 root, out bool rootCreated,
        out X509Certificate2? legacyRoot)
    {
        Directory.CreateDirectory(dataDir);
        var rootPfx = Path.Combine(dataDir, RootFile);
        rootCreated = false;
        legacyRoot = null;
        X509Certificate2? existingRoot = File.Exists(rootPfx)
            ? X509CertificateLoader.LoadPkcs12FromFile(rootPfx, null,
                X509KeyStorageFlags.Exportable)
            : null;
        if (existingRoot != null && Brand.IsLegacyRoot(existingRoot))
        {
            // Our own PFX with the pre-rename CN: a fresh root replaces it.
            legacyRoot = existingRoot;
            existingRoot = null;
        }
        if (existingRoot != null)
        {
            root = existingRoot;
        }
        else
        {
            using var rootKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // Six random bytes add twelve hex characters to the CN, so every newly created root
            // has its own subject name.
            var rootReq = new CertificateRequest(
                $"CN={Brand.RootCnPrefix} {Convert.ToHexString(RandomNumberGenerator.GetBytes(6))}, O=Priravio",
                rootKey, HashAlgorithmName.SHA256);
            // CA with path length zero, both critical: the root can sign end-entity certificates
            // but no intermediate CA.
            rootReq.CertificateExtensions.Add(
                new X509BasicConstraintsExtension(true, true, 0, true));
            rootReq.CertificateExtensions.Add(
                new X509KeyUsageExtension(X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.KeyCertSign, true));
            rootReq.CertificateExtensions.Add(
                new X509SubjectKeyIdentifierExtension(rootReq.PublicKey, false));
            rootReq.CertificateExtensions.Add(LoopbackNameConstraints());
            // Back-dated one day so modest clock skew does not make the root not yet valid; it
            // lasts ten years.
            root = rootReq.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
            // The PFX carries the private key and is owner-only; the PEM holds just the public
            // certificate.
            WritePrivate(rootPfx, root.Export(X509ContentType.Pfx));
            File.WriteAllText(Path.Combine(dataDir, RootCertFile), root.ExportCertificatePem());
            rootCreated = true;
        }

        var serverPfx = Path.Combine(dataDir, ServerFile);
        // A new root cannot have issued the stored server certificate, so after a root is created
        // a server certificate is always reissued.
        if (!rootCreated && File.Exists(serverPfx))
        {
            var current = X509CertificateLoader.LoadPkcs12FromFile(serverPfx, null,
                X509KeyStorageFlags.DefaultKeySet);
            // Reused only with more than 30 days left and the current root as issuer; with 20 days
            // left a new one is issued.
            if (current.NotAfter.ToUniversalTime() > now.UtcDateTime.AddDays(30)
                && current.Issuer == root.Subject)
                return current;
        }
        using var serverKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var serverReq = new CertificateRequest("CN=localhost", serverKey, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        serverReq.CertificateExtensions.Add(san.Build(false));
        // Not a CA; key usage is limited to digital signatures and extended key usage to TLS
        // server authentication.
        serverReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        serverReq.CertificateExtensions.Add(
            new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        serverReq.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
        serverReq.CertificateExtensions.Add(
            X509AuthorityKeyIdentifierExtension.CreateFromCertificate(root, true, false));
        // One year, but never past the root: if the root expires in 200 days, the server
        // certificate ends one minute before it.
        var notAfter = now.AddDays(365) < root.NotAfter ? now.AddDays(365) : root.NotAfter.AddMinutes(-1);
        using var unsigned = serverReq.Create(root, now.AddDays(-1), notAfter, RandomNumberGenerator.GetBytes(12));
        // Create returns a certificate without the private key; this attaches the server key
        // before export.
        var signed = unsigned.CopyWithPrivateKey(serverKey);
        WritePrivate(serverPfx, signed.Export(X509ContentType.Pfx));
        return X509CertificateLoader.LoadPkcs12(signed.Export(X509ContentType.Pfx), null,
            X509KeyStorageFlags.DefaultKeySet);
    }

    /// <summary>
    /// Builds a critical nameConstraints extension whose permittedSubtrees holds two
    /// GeneralSubtrees, a dNSName and an iPAddress, the latter as four address bytes followed by
    /// four mask bytes.
    /// </summary>
    public static X509Extension LoopbackNameConstraints()
    {
        // Permitted subtrees only: the localhost name and 127.0.0.1/32.
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        {
            using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
            {
                using (w.PushSequence())
                    w.WriteCharacterString(UniversalTagNumber.IA5String, "localhost",
                        new Asn1Tag(TagClass.ContextSpecific, 2));
                using (w.PushSequence())
                    w.WriteOctetString(new byte[] { 127, 0, 0, 1, 255, 255, 255, 255 },
                        new Asn1Tag(TagClass.ContextSpecific, 7));
            }
        }
        return new X509Extension("2.5.29.30", w.Encode(), true);
    }

    private static void WritePrivate(string path, byte[] data)
    {
        File.WriteAllBytes(path, data);
        // On Unix-like systems the file is narrowed to owner read and write after writing; Windows
        // permissions are left unchanged.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path,
            UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
}
