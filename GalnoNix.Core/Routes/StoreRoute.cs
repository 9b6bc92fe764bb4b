using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GalnoNix.Core.Routes;

/// <summary>
/// Keys installed in a Windows cert store.
/// </summary>
public sealed class StoreRoute(string name = "windows-store",
                               StoreName storeName = StoreName.My,
                               StoreLocation location = StoreLocation.CurrentUser) : IKeyRoute {
    /// <summary>
    /// Signs with keys from the X509Store named by storeName and location.
    /// </summary>
    public string Name { get; } = name;

    /// <summary>
    /// Maps the HRESULTs the store and its providers report on PIN-based
    /// devices to actionable errors: SCARD_W_CANCELLED_BY_USER,
    /// SCARD_W_CHV_BLOCKED, SCARD_E_NO_SMARTCARD, SCARD_W_REMOVED_CARD,
    /// ERROR_CANCELLED, plus the status codes -25293 and -128.
    /// </summary>
    public static SignError? Classify(int hresult) => unchecked((uint)hresult) switch {
        0x8010006E or 0x800704C7 => SignError.Cancelled,
        0x8010006C => SignError.PinBlocked,
        0x8010000C or 0x80100069 => SignError.DeviceMissing,
        unchecked((uint)-25293) or unchecked((uint)-128) => SignError.Cancelled,
        _ => null,
    };

    /// <summary>
    /// Keeps the HRESULT in the message, so codes that Classify does not map can still be traced.
    /// </summary>
    public static SignException Translate(CryptographicException e) => new(
        Classify(e.HResult) ?? SignError.Failed,
        $"{e.Message} (0x{e.HResult:X8})");

    public IEnumerable<CertificateEntry> List() {
        using var store = new X509Store(storeName, location);
        // OpenExistingOnly makes a missing store throw instead of being created.
        store.Open(OpenFlags.OpenExistingOnly);
        return store.Certificates
            .Where(c => c.HasPrivateKey)
            .Select(c => new CertificateEntry(Name, c, c.Thumbprint))
            .ToList();
    }

    public byte[] Sign(CertificateEntry entry, byte[] data, HashAlgorithmName hash,
                       IPinPrompt pin) {
        using var store = new X509Store(storeName, location);
        store.Open(OpenFlags.OpenExistingOnly);
        // The thumbprint narrows the search, and the raw-byte comparison confirms it is the same
        // certificate.
        var cert = store.Certificates
            .Find(X509FindType.FindByThumbprint, (string)entry.Locator, validOnly: false)
            .FirstOrDefault(c => c.RawData.AsSpan().SequenceEqual(entry.Certificate.RawData))
            ?? throw new SignException(SignError.DeviceMissing, "certificate no longer in the store");

        try {
            // RSA keys sign with PKCS#1 v1.5 padding; ECDSA signatures come
            // out DER-encoded.
            using var rsa = cert.GetRSAPrivateKey();
            if (rsa is not null)
                return rsa.SignData(data, hash, RSASignaturePadding.Pkcs1);

            using var ec = cert.GetECDsaPrivateKey();
            if (ec is not null)
                return ec.SignData(data, hash, DSASignatureFormat.Rfc3279DerSequence);
        } catch (CryptographicException ex) {
            throw Translate(ex);
        }
        // Reached when the certificate has neither an RSA nor an ECDSA private key.
        throw new SignException(SignError.KeyNotFound, "no usable private key");
    }

    /// <summary>
    /// Opens the key once and signs the whole batch with it. A key whose
    /// provider asks for the PIN on every use is refused with
    /// <see cref="SignError.PinPerSignature"/> before anything is signed, so
    /// the caller can fall back to signing one item at a time.
    /// </summary>
    public IReadOnlyList<byte[]> SignMany(CertificateEntry entry,
                                          IReadOnlyList<byte[]> data,
                                          HashAlgorithmName hash, IPinPrompt pin) {
        var cert = Find(entry);
        return SignManyWithKey(() => Open(cert), data, hash,
                               asksPerUse: AsksPerUse);
    }

    /// <summary>
    /// Open/veto/sign core of <see cref="SignMany"/>. Opening the key and
    /// the per-use probe are passed in, so both can be replaced.
    /// </summary>
    internal static IReadOnlyList<byte[]> SignManyWithKey(Func<IStoreKey?> open,
                                                          IReadOnlyList<byte[]> data,
                                                          HashAlgorithmName hash,
                                                          Func<IStoreKey, bool> asksPerUse) {
        try {
            // The key is disposed after the whole batch, and also when the veto or a signature
            // throws.
            using var key = open() ?? throw new SignException(SignError.KeyNotFound,
                "no usable private key");
            // A single signature prompts once anyway.
            if (data.Count > 1 && asksPerUse(key))
                throw new SignException(SignError.PinPerSignature,
                    "store key asks for the PIN on every use");
            // ToList runs every signature before the key is disposed; a lazy sequence would run
            // after disposal.
            return data.Select(d => key.Rsa is not null
                    ? key.Rsa.SignData(d, hash, RSASignaturePadding.Pkcs1)
                    : key.EcDsa!.SignData(d, hash, DSASignatureFormat.Rfc3279DerSequence))
                .ToList();
        } catch (CryptographicException ex) {
            throw Translate(ex);
        }
    }

    /// <summary>
    /// Same lookup as in Sign, so the same errors apply when the certificate is gone or replaced.
    /// </summary>
    X509Certificate2 Find(CertificateEntry entry) {
        using var store = new X509Store(storeName, location);
        store.Open(OpenFlags.OpenExistingOnly);
        return store.Certificates
            .Find(X509FindType.FindByThumbprint, (string)entry.Locator, validOnly: false)
            .FirstOrDefault(c => c.RawData.AsSpan().SequenceEqual(entry.Certificate.RawData))
            ?? throw new SignException(SignError.DeviceMissing, "certificate no longer in the store");
    }

    /// <summary>A key opened from a store, disposed once per batch.</summary>
    public interface IStoreKey : IDisposable {
        RSA? Rsa { get; }
        ECDsa? EcDsa { get; }
    }

    sealed class OpenedKey(RSA? rsa, ECDsa? ec) : IStoreKey {
        public RSA? Rsa => rsa;
        public ECDsa? EcDsa => ec;
        public void Dispose() { rsa?.Dispose(); ec?.Dispose(); }
    }

    static IStoreKey? Open(X509Certificate2 cert) {
        var rsa = cert.GetRSAPrivateKey();
        // RSA is tried first, and a key yields exactly one of Rsa and EcDsa.
        if (rsa is not null) return new OpenedKey(rsa, null);
        var ec = cert.GetECDsaPrivateKey();
        return ec is not null ? new OpenedKey(null, ec) : null;
    }

    /// <summary>
    /// True if the key's CNG key demands high UI protection
    /// (ForceHighProtection), i.e. a PIN prompt on every use.
    /// Always false outside Windows.
    /// </summary>
    static bool AsksPerUse(IStoreKey key) {
        if (!OperatingSystem.IsWindows()) return false;
        // Only CNG-backed keys expose a UI policy; any other provider counts as not asking per
        // use.
        var cngKey = key.Rsa is RSACng rsaCng ? rsaCng.Key
                   : key.EcDsa is ECDsaCng ecCng ? ecCng.Key
                   : null;
        if (cngKey is null) return false;
        try {
            return (cngKey.UIPolicy.ProtectionLevel & CngUIProtectionLevels.ForceHighProtection) != 0;
        } catch (CryptographicException) {
            return false; // provider yanked the token mid-probe
        }
    }
}
