using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GalnoNix.Core.Pkcs11;

namespace GalnoNix.Core.Routes;

/// <summary>
/// Reads certificates and private keys through PKCS#11 modules. Every call into a module happens
/// under Gate, and each call loads its own module and unloads it again.
/// </summary>
public sealed class Pkcs11Route(string name,
                                Func<IEnumerable<Pkcs11Source>> sources,
                                Action<string>? log = null) : IKeyRoute {
    /// <summary>
    /// Called again on every List, so tokens inserted or removed between calls are picked up.
    /// </summary>
    readonly Func<IEnumerable<Pkcs11Source>> _sources = sources;
    readonly Action<string>? _log = log;

    public string Name { get; } = name;

    // PKCS#11 libraries are not safe to initialise concurrently in one
    // process, so every session entry point serialises behind one lock.
    static readonly Lock Gate = new();

    /// <summary>
    /// PKCS#11 attribute type read in SignMany; a first byte that is nonzero means each signature
    /// needs its own login.
    /// </summary>
    public const uint CKA_ALWAYS_AUTHENTICATE = 0x00000202;

    public IEnumerable<CertificateEntry> List() {
        var found = new List<CertificateEntry>();
        foreach (var src in _sources()) {
            lock (Gate) {
                try {
                    // A module is loaded per source and released at the end of the iteration,
                    // still inside the lock.
                    using var mod = Pkcs11Module.Load(src.ModulePath, src.Reserved);
                    foreach (var slot in mod.Slots(tokenPresent: true)) {
                        // The label is kept in the locator, and Sign and SignMany match the token
                        // again by this label.
                        var (label, _) = mod.TokenInfo(slot);
                        var session = mod.OpenSession(slot, write: false);
                        try {
                            foreach (var obj in mod.Find(session, Pkcs11Module.CKO_CERTIFICATE, null)) {
                                var der = mod.Attribute(session, obj, Pkcs11Module.CKA_VALUE);
                                var id = mod.Attribute(session, obj, Pkcs11Module.CKA_ID);
                                // A certificate without a CKA_ID cannot be paired with its private
                                // key, so it is not listed.
                                if (der is null || id is null || id.Length == 0) continue;
                                X509Certificate2 cert;
                                // Certificate bytes the loader cannot parse are skipped one at a
                                // time, so one bad object never drops the rest of the token.
                                try { cert = X509CertificateLoader.LoadCertificate(der); }
                                catch (CryptographicException) { continue; }
                                found.Add(new CertificateEntry(Name, cert,
                                    new Pkcs11Locator(src, label, id)));
                            }
                        } finally { mod.CloseSession(session); }
                    }
                } catch (Exception ex) when (ex is Pkcs11Exception or DllNotFoundException
                                              or EntryPointNotFoundException
                                              or BadImageFormatException) {
                    // A broken or missing module must not hide the keys from
                    // the other modules / software key stores. Surface it in
                    // the log instead of silently presenting a partial
                    // device list.
                    _log?.Invoke($"{Name}: {src.Label} ({src.ModulePath}) skipped: {ex.Message}");
                }
            }
        }
        // Holds entries from every module that loaded; modules that failed appear only in the log.
        return found;
    }

    /// <summary>
    /// Holds the route lock for the entire load → sign → unload sequence:
    /// some modules keep process-global state, so two tokens of the same
    /// module may not be signed concurrently either.
    /// </summary>
    public byte[] Sign(CertificateEntry entry, byte[] data, HashAlgorithmName hash,
                       IPinPrompt pin) {
        // The cast assumes the entry came from this route's List, so another route's entry throws
        // InvalidCastException.
        var loc = (Pkcs11Locator)entry.Locator;
        lock (Gate) {
            Pkcs11Module mod;
            // Load failures count as DeviceMissing because the module or its reader is absent at
            // the moment of signing.
            try { mod = Pkcs11Module.Load(loc.Source.ModulePath, loc.Source.Reserved); }
            catch (Exception ex) when (ex is Pkcs11Exception or DllNotFoundException) {
                throw new SignException(SignError.DeviceMissing, ex.Message);
            }
            using (mod) {
                foreach (var slot in mod.Slots(tokenPresent: true)) {
                    var (label, flags) = mod.TokenInfo(slot);
                    // Tokens are matched by label first, and two tokens sharing a label are then
                    // told apart by the certificate check below.
                    if (label != loc.TokenLabel) continue;
                    var session = mod.OpenSession(slot, write: false);
                    try {
                        // Confirm this exact certificate lives on this token.
                        var certs = mod.Find(session, Pkcs11Module.CKO_CERTIFICATE, loc.CkaId);
                        // Compares the full DER and not only CKA_ID, since the same ID on another
                        // token would otherwise pick the wrong key.
                        if (!certs.Any(h => mod.Attribute(session, h, Pkcs11Module.CKA_VALUE) is { } der
                                            && der.AsSpan().SequenceEqual(entry.Certificate.RawData)))
                            continue;

                        var keys = mod.Find(session, Pkcs11Module.CKO_PRIVATE_KEY, loc.CkaId);
                        // Private keys are often hidden until login, so the search is retried
                        // after logging in. A token without the login flag gets no PIN prompt.
                        if (keys.Count == 0 && (flags & Pkcs11Module.CKF_LOGIN_REQUIRED) != 0) {
                            Login(mod, session, flags, label, entry, pin, slot);
                            keys = mod.Find(session, Pkcs11Module.CKO_PRIVATE_KEY, loc.CkaId);
                        }
                        if (keys.Count == 0)
                            throw new SignException(SignError.KeyNotFound, "private key not found on token");
                        // Relogin reads the token flags again so that BeforeLogin sees the current
                        // PIN-lock state.
                        return SignWithKey(mod, session, keys[0], entry, data, hash,
                            relogin: () => Login(mod, session, mod.TokenInfo(slot).Flags,
                                                 label, entry, pin, slot));
                    } finally { mod.CloseSession(session); }
                }
            }
        }
        // Reached when no present token both has the label and holds the exact certificate.
        throw new SignException(SignError.DeviceMissing, "token with this certificate is not present");
    }

    /// <summary>
    /// One C_Login for the whole batch. If the token logs out again after
    /// that login, or the key has CKA_ALWAYS_AUTHENTICATE, the PIN would be
    /// asked per signature: there is no batching there and the caller falls
    /// back.
    /// </summary>
    public IReadOnlyList<byte[]> SignMany(CertificateEntry entry,
                                          IReadOnlyList<byte[]> data,
                                          HashAlgorithmName hash, IPinPrompt pin) {
        var loc = (Pkcs11Locator)entry.Locator;
        lock (Gate) {
            Pkcs11Module mod;
            try { mod = Pkcs11Module.Load(loc.Source.ModulePath, loc.Source.Reserved); }
            catch (Exception ex) when (ex is Pkcs11Exception or DllNotFoundException) {
                throw new SignException(SignError.DeviceMissing, ex.Message);
            }
            using (mod) {
                foreach (var slot in mod.Slots(tokenPresent: true)) {
                    var (label, flags) = mod.TokenInfo(slot);
                    if (label != loc.TokenLabel) continue;
                    var session = mod.OpenSession(slot, write: false);
                    try {
                        var certs = mod.Find(session, Pkcs11Module.CKO_CERTIFICATE, loc.CkaId);
                        if (!certs.Any(h => mod.Attribute(session, h, Pkcs11Module.CKA_VALUE) is { } der
                                            && der.AsSpan().SequenceEqual(entry.Certificate.RawData)))
                            continue;

                        var keys = mod.Find(session, Pkcs11Module.CKO_PRIVATE_KEY, loc.CkaId);
                        // Set after the first login. A second logout inside the same batch then
                        // means the token wants a PIN per signature.
                        bool loggedIn = false;
                        if (keys.Count == 0 && (flags & Pkcs11Module.CKF_LOGIN_REQUIRED) != 0) {
                            Login(mod, session, flags, label, entry, pin, slot);
                            loggedIn = true;
                            keys = mod.Find(session, Pkcs11Module.CKO_PRIVATE_KEY, loc.CkaId);
                        }
                        if (keys.Count == 0)
                            throw new SignException(SignError.KeyNotFound, "private key not found on token");
                        // A one-item batch is let through, because one prompt is what single
                        // signing would ask anyway.
                        if (data.Count > 1 && PinPerSignature(
                                mod.Attribute(session, keys[0], CKA_ALWAYS_AUTHENTICATE)))
                            throw new SignException(SignError.PinPerSignature,
                                "key has CKA_ALWAYS_AUTHENTICATE");

                        var signatures = new List<byte[]>(data.Count);
                        foreach (var toBeSigned in data)
                            signatures.Add(SignWithKey(mod, session, keys[0], entry,
                                toBeSigned, hash,
                                relogin: () => {
                                    // Throws rather than asking for the PIN again, so the caller
                                    // can fall back to signing one item at a time.
                                    if (loggedIn)
                                        throw new SignException(SignError.PinPerSignature,
                                            "token logged out between signatures");
                                    Login(mod, session, mod.TokenInfo(slot).Flags,
                                          label, entry, pin, slot);
                                    loggedIn = true;
                                }));
                        return signatures;
                    } finally { mod.CloseSession(session); }
                }
            }
        }
        throw new SignException(SignError.DeviceMissing, "token with this certificate is not present");
    }

    /// <summary>True if the key demands a fresh login for every signature.</summary>
    public static bool PinPerSignature(byte[]? alwaysAuthenticate)
        => alwaysAuthenticate is { Length: > 0 } && alwaysAuthenticate[0] != 0;

    /// <summary>How many attempts the token still allows, if it reports that
    /// at all. <c>null</c> means the token does not say.</summary>
    public static int? TriesLeft(uint flags) {
        // A locked flag counts as zero tries left, and BeforeLogin then refuses to call C_Login.
        if ((flags & Pkcs11Module.CKF_USER_PIN_LOCKED) != 0) return 0;
        if ((flags & Pkcs11Module.CKF_USER_PIN_FINAL_TRY) != 0) return 1;
        // CKF_USER_PIN_COUNT_LOW gives no exact number, so it is reported as unknown.
        return null;
    }

    /// <summary>Checked before calling <c>C_Login</c>: a token that already
    /// reports its PIN as locked is not tried at all.</summary>
    public static SignException? BeforeLogin(uint flags)
        => TriesLeft(flags) == 0
            ? new SignException(SignError.PinBlocked, "PIN blocked (token flag)")
            : null;

    /// <summary>Translates a failed <c>C_Login</c> into an actionable error,
    /// reading the token's PIN-counter flags afterwards.</summary>
    public static SignException LoginFailure(uint rv, uint flagsAfter) => rv switch {
        Pkcs11Module.CKR_PIN_LOCKED
            => new SignException(SignError.PinBlocked, "PIN blocked"),
        Pkcs11Module.CKR_PIN_INCORRECT or Pkcs11Module.CKR_PIN_LEN_RANGE
            => TriesLeft(flagsAfter) is 0
                ? new SignException(SignError.PinBlocked, "PIN blocked after a wrong PIN")
                : new SignException(SignError.PinIncorrect, "wrong PIN")
                    { TriesLeft = TriesLeft(flagsAfter) },
        Pkcs11Module.CKR_FUNCTION_CANCELED
            => new SignException(SignError.Cancelled, "cancelled on device"),
        Pkcs11Module.CKR_DEVICE_REMOVED or Pkcs11Module.CKR_TOKEN_NOT_PRESENT
            => new SignException(SignError.DeviceMissing, "token removed"),
        _ => new SignException(SignError.Failed, $"C_Login failed: CKR 0x{rv:X}"),
    };

    /// <summary>
    /// Throws SignException when login fails or the user cancels; it returns only after C_Login
    /// succeeds.
    /// </summary>
    static void Login(Pkcs11Module mod, ulong session, uint flags, string label,
                      CertificateEntry entry, IPinPrompt pin, ulong slot) {
        if (BeforeLogin(flags) is { } blocked)
            throw blocked;
        byte[]? p = null;
        // A protected path (PIN pad) takes the PIN on the device, so C_Login is passed null.
        if ((flags & Pkcs11Module.CKF_PROTECTED_AUTHENTICATION_PATH) == 0) {
            p = pin.Ask(label, entry.Certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false));
            if (p is null)
                throw new SignException(SignError.Cancelled, "PIN entry cancelled");
        }
        try {
            var rv = mod.Login(session, p);
            if (rv == Pkcs11Module.CKR_OK) return;
            // Read the token's flags after the failure for its PIN counters.
            throw LoginFailure(rv, FlagsAfterLogin(mod, slot));
        } finally {
            // Clears the PIN bytes whether login succeeds or fails.
            if (p is not null) CryptographicOperations.ZeroMemory(p);
        }
    }

    static uint FlagsAfterLogin(Pkcs11Module mod, ulong slot) {
        // Zero flags make TriesLeft null, so a failed read shows as wrong PIN with an unknown try
        // count.
        try { return mod.TokenInfo(slot).Flags; } catch (Pkcs11Exception) { return 0; }
    }

    static byte[] SignWithKey(Pkcs11Module mod, ulong session,
                              ulong key, CertificateEntry entry,
                              byte[] data, HashAlgorithmName hash, Action relogin) {
        // Any certificate without an RSA public key is treated as ECDSA.
        using var rsa = entry.Certificate.GetRSAPublicKey();
        var isRsa = rsa is not null;
        // RSA: CKM_RSA_PKCS wants the DigestInfo block as its input;
        // ECDSA: CKM_ECDSA wants the bare hash.
        var input = isRsa ? SignatureFormat.DigestInfo(hash, data)
                          : SignatureFormat.Hash(hash, data);
        var mechanism = isRsa ? Pkcs11Module.CKM_RSA_PKCS
                              : Pkcs11Module.CKM_ECDSA;
        byte[] signature;
        try {
            signature = mod.Sign(session, key, mechanism, input);
        } catch (Pkcs11Exception ex) when (ex.ReturnValue == Pkcs11Module.CKR_USER_NOT_LOGGED_IN) {
            // The token logged out: log in again on this session and retry once.
            relogin();
            // Only one retry. A second CKR_USER_NOT_LOGGED_IN reaches the caller as a raw
            // Pkcs11Exception.
            signature = mod.Sign(session, key, mechanism, input);
        } catch (Pkcs11Exception ex) when (ex.ReturnValue is Pkcs11Module.CKR_DEVICE_REMOVED
                                                          or Pkcs11Module.CKR_TOKEN_NOT_PRESENT) {
            throw new SignException(SignError.DeviceMissing, ex.Message);
        }
        // PKCS#11 ECDSA yields r||s; the rest of the pipeline expects DER.
        return isRsa ? signature : SignatureFormat.EcdsaRawToDer(signature);
    }
}
