/*
 * Reaches the macOS keychain in-process through CoreFoundation and Security to list signing
 * identities, sign with their private keys, and gather certificates for chain building.
 * ForEachIdentity builds a SecItemCopyMatching query from QueryShape, searching either the token
 * access group or a login keychain file, and hands each identity's certificate DER to a visitor.
 * ListCertificates collects every DER, and Sign stops at the identity whose DER matches.
 * Certificates queries certificate items in named keychains, and Chain feeds those to ChainLinker.
 * Native references are recorded and released in reverse order in finally blocks, and native
 * status codes surface as MacSecurityException.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GalnoNix.Core.Routes;

/// <summary>
/// Token searches the token access group of the data-protection keychain, while LoginKeychain
/// searches one file keychain.
/// </summary>
public enum MacIdentityScope { Token, LoginKeychain }

/// <summary>Thrown instead of the raw OSStatus so the route's classifier stays one method.</summary>
public sealed class MacSecurityException : Exception
{
    /// <summary>
    /// Code carries the native status or CFError code, which the route's classifier maps to a sign
    /// error.
    /// </summary>
    public MacSecurityException(long code, string message) : base(message) { Code = code; }
    public long Code { get; }
}

/// <summary>
/// In-process P/Invoke into CoreFoundation and Security.
/// </summary>
public sealed class MacSecurityNative : IMacIdentitySource
{
    private const string CFLib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string SecLib = "/System/Library/Frameworks/Security.framework/Security";

    /// <summary>
    /// Both frameworks are loaded once, on first use, so their exported constants and callback
    /// structures can be looked up later.
    /// </summary>
    private static readonly Lazy<(nint cf, nint sec)> Libs = new(() => (
        NativeLibrary.Load(CFLib),
        NativeLibrary.Load(SecLib)));

    /// <summary>System keychains searched for chain certificates.</summary>
    public static readonly string[] SystemKeychains = {
        "/Library/Keychains/System.keychain",
        "/System/Library/Keychains/SystemRootCertificates.keychain" };

    /// <summary>
    /// keychainPath only matters for the LoginKeychain scope. When null, the login keychain path is
    /// resolved again at each search.
    /// </summary>
    public MacSecurityNative(MacIdentityScope scope = MacIdentityScope.Token, string? keychainPath = null)
    { _scope = scope; _keychainPath = keychainPath; }

    private readonly MacIdentityScope _scope;
    private readonly string? _keychainPath;

    /// <summary>
    /// exists is passed in so the choice can be tested without a file system. The -db file wins
    /// unless only the legacy file exists, so with neither present the modern path is returned.
    /// </summary>
    public static string LoginKeychainPath(string home, string? overridePath, Func<string, bool> exists)
    {
        // GALNONIX_MAC_KEYCHAIN overrides the login keychain path.
        if (!string.IsNullOrEmpty(overridePath)) return overridePath!;
        var modern = Path.Combine(home, "Library", "Keychains", "login.keychain-db");
        var legacy = Path.Combine(home, "Library", "Keychains", "login.keychain");
        return !exists(modern) && exists(legacy) ? legacy : modern;
    }

    public static string LoginKeychainPath()
        => LoginKeychainPath(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Environment.GetEnvironmentVariable("GALNONIX_MAC_KEYCHAIN"), File.Exists);

    /// <summary>The search plan's shape, testable without the signer.</summary>
    public static Dictionary<string, string> QueryShape(MacIdentityScope s)
    {
        // Keys and values are Security or CoreFoundation symbol names that ForEachIdentity
        // resolves at run time. The searchList:login value is a marker that it replaces with an
        // array holding the opened keychain.
        var d = new Dictionary<string, string> {
            ["kSecClass"] = "kSecClassIdentity", ["kSecMatchLimit"] = "kSecMatchLimitAll", ["kSecReturnRef"] = "kCFBooleanTrue" };
        if (s == MacIdentityScope.Token) { d["kSecAttrAccessGroup"] = "kSecAttrAccessGroupToken"; d["kSecUseDataProtectionKeychain"] = "kCFBooleanTrue"; }
        else d["kSecMatchSearchList"] = "searchList:login";
        return d;
    }

    /// <summary>
    /// Const reads the pointer stored at an exported symbol, which is how CFString and CFBoolean
    /// constants are exposed. Addr returns the symbol's own address, which is what the callback
    /// structures are passed as.
    /// </summary>
    static nint Const(nint lib, string name) => Marshal.ReadIntPtr(NativeLibrary.GetExport(lib, name));
    static nint Addr(nint lib, string name) => NativeLibrary.GetExport(lib, name);

    [DllImport(CFLib, EntryPoint = "CFRelease")]
    static extern void CFRelease(nint p);
    [DllImport(CFLib, EntryPoint = "CFDictionaryCreate")]
    static extern nint CFDictionaryCreate(nint alloc, nint[] keys, nint[] values, nint count, nint keyCb, nint valueCb);
    [DllImport(CFLib, EntryPoint = "CFArrayGetCount")]
    static extern nint CFArrayGetCount(nint a);
    [DllImport(CFLib, EntryPoint = "CFArrayGetValueAtIndex")]
    static extern nint CFArrayGetValueAtIndex(nint a, nint i);
    [DllImport(CFLib, EntryPoint = "CFGetTypeID")]
    static extern nuint CFGetTypeID(nint p);
    [DllImport(CFLib, EntryPoint = "CFArrayGetTypeID")]
    static extern nuint CFArrayGetTypeID();
    [DllImport(CFLib, EntryPoint = "CFDataGetLength")]
    static extern nint CFDataGetLength(nint d);
    [DllImport(CFLib, EntryPoint = "CFDataGetBytePtr")]
    static extern nint CFDataGetBytePtr(nint d);
    [DllImport(CFLib, EntryPoint = "CFDataCreate")]
    static extern nint CFDataCreate(nint alloc, byte[] bytes, nint len);
    [DllImport(CFLib, EntryPoint = "CFStringCreateWithCString")]
    static extern nint CFStringCreateWithCString(nint alloc, string s, uint enc);
    [DllImport(CFLib, EntryPoint = "CFErrorGetCode")]
    static extern nint CFErrorGetCode(nint e);
    /// <summary>
    /// This is the CFStringEncoding passed to CFStringCreateWithCString for the algorithm name.
    /// </summary>
    const uint Utf8 = 0x08000100;

    [DllImport(SecLib, EntryPoint = "SecItemCopyMatching")]
    static extern int SecItemCopyMatching(nint query, out nint result);
    [DllImport(SecLib, EntryPoint = "SecIdentityCopyCertificate")]
    static extern int SecIdentityCopyCertificate(nint identity, out nint cert);
    [DllImport(SecLib, EntryPoint = "SecCertificateCopyData")]
    static extern nint SecCertificateCopyData(nint cert);
    [DllImport(SecLib, EntryPoint = "SecIdentityCopyPrivateKey")]
    static extern int SecIdentityCopyPrivateKey(nint identity, out nint key);
    [DllImport(SecLib, EntryPoint = "SecKeyCreateSignature")]
    static extern nint SecKeyCreateSignature(nint key, nint algorithm, nint data, out nint error);
    [DllImport(CFLib, EntryPoint = "CFArrayCreate")]
    static extern nint CFArrayCreate(nint alloc, nint[] values, nint count, nint callbacks);
    [DllImport(SecLib, EntryPoint = "SecKeychainOpen", CharSet = CharSet.Ansi)]
    static extern int SecKeychainOpen(string path, out nint keychain);

    /// <summary>Visits every matching identity; stops early if visit returns true.</summary>
    private bool ForEachIdentity(Func<nint, byte[], bool> visit)
    {
        var (cf, sec) = Libs.Value;
        // Everything created or opened in this method goes into owned and is released in the outer
        // finally in reverse order, even on early return or throw.
        var owned = new List<nint>();
        try
        {
            var queryKeys = new List<nint>(); var queryVals = new List<nint>();
            foreach (var (k, v) in QueryShape(_scope))
            {
                nint val;
                if (v == "searchList:login")
                {
                    // With no file to open, the method returns false before any query is made, so
                    // listing yields nothing and Sign reports identity not found.
                    var path = _keychainPath ?? LoginKeychainPath();
                    if (!File.Exists(path)) return false;                        // nothing to sign with — not an error
                    var rc = SecKeychainOpen(path, out var kc);
                    if (rc != 0) throw new MacSecurityException(rc, "SecKeychainOpen");
                    owned.Add(kc);
                    var arr = new[] { kc };
                    // The type callbacks make the array retain the keychain, so releasing both kc
                    // and the array later stays balanced.
                    val = CFArrayCreate(nint.Zero, arr, 1, Addr(cf, "kCFTypeArrayCallBacks"));
                    owned.Add(val);
                }
                else val = v.StartsWith("kCF") ? Const(cf, v) : Const(sec, v);   // booleans live in CoreFoundation
                // Keys are always Security constants. The value came from whichever library its
                // name points to.
                queryKeys.Add(Const(sec, k)); queryVals.Add(val);
            }
            var query = CFDictionaryCreate(nint.Zero, queryKeys.ToArray(), queryVals.ToArray(), queryKeys.Count,
                Addr(cf, "kCFTypeDictionaryKeyCallBacks"), Addr(cf, "kCFTypeDictionaryValueCallBacks"));
            owned.Add(query);

            // result is only valid after a zero status, which is why it has its own finally
            // instead of joining owned.
            int status = SecItemCopyMatching(query, out var result);
            if (status == -25300) return false;                                  // errSecItemNotFound
            if (status != 0) throw new MacSecurityException(status, "SecItemCopyMatching");
            try
            {
                // With match limit all an array is expected, but a single reference is handled
                // too: n becomes 1 and the result itself is the identity.
                bool many = CFGetTypeID(result) == CFArrayGetTypeID();
                nint n = many ? CFArrayGetCount(result) : 1;
                for (nint i = 0; i < n; i++)
                {
                    // Identities taken from the array are borrowed and not released here, so the
                    // visitor must not keep one past its call.
                    nint identity = many ? CFArrayGetValueAtIndex(result, i) : result;
                    // An identity whose certificate can't be copied is skipped rather than failing
                    // the whole search.
                    if (SecIdentityCopyCertificate(identity, out var certRef) != 0) continue;
                    byte[] der; nint dataRef = SecCertificateCopyData(certRef);
                    try { der = Bytes(dataRef); } finally { CFRelease(dataRef); CFRelease(certRef); }
                    // A true from the visitor returns at once, and both finally blocks still run.
                    if (visit(identity, der)) return true;
                }
            }
            finally { CFRelease(result); }
        }
        finally
        {
            for (int i = owned.Count - 1; i >= 0; i--) CFRelease(owned[i]);
        }
        return false;
    }

    /// <summary>
    /// Yields one DER array per identity found, or an empty list when nothing matches or the
    /// keychain file is absent. Native failures throw MacSecurityException.
    /// </summary>
    public IReadOnlyList<byte[]> ListCertificates()
    {
        var result = new List<byte[]>();
        ForEachIdentity((_, der) => { result.Add(der); return false; });
        return result;
    }

    /// <summary>
    /// certDer must equal an identity's certificate byte for byte. algorithm is a Security
    /// algorithm name string, such as the ones MacTokenRoute.Algorithm builds.
    /// </summary>
    public byte[] Sign(byte[] certDer, string algorithm, byte[] data)
    {
        byte[]? signature = null;
        if (!ForEachIdentity((identity, der) =>
        {
            // A non-matching identity returns false so the search moves on.
            if (!der.AsSpan().SequenceEqual(certDer)) return false;
            // The private key is copied only for the matching identity, and the finally below
            // releases it with the input data and the algorithm string.
            int rc = SecIdentityCopyPrivateKey(identity, out var key);
            if (rc != 0) throw new MacSecurityException(rc, "SecIdentityCopyPrivateKey");
            var algStr = CFStringCreateWithCString(nint.Zero, algorithm, Utf8);
            var input = CFDataCreate(nint.Zero, data, data.Length);
            try
            {
                var sig = SecKeyCreateSignature(key, algStr, input, out var err);
                // The CFError code is used when an error was returned, otherwise -1. The error ref
                // is released before throwing.
                if (sig == nint.Zero) { long c = err != nint.Zero ? CFErrorGetCode(err) : -1; if (err != nint.Zero) CFRelease(err); throw new MacSecurityException(c, "SecKeyCreateSignature"); }
                signature = Bytes(sig); CFRelease(sig);
            }
            finally { CFRelease(input); CFRelease(algStr); CFRelease(key); }
            return true;
        }) || signature == null) throw new MacSecurityException(-25300, "identity not found");
        return signature;
    }

    /// <summary>
    /// The chain for the leaf, linked from the certificates in the login keychain and the two
    /// system ones, whichever of them exist.
    /// </summary>
    public static List<byte[]> Chain(byte[] leafDer, string? loginKeychain = null)
    {
        // Only keychain files that exist are searched, so a missing login keychain leaves just the
        // system ones. Every DER found is loaded into the candidate pool.
        var pool = Certificates(new[] { loginKeychain ?? LoginKeychainPath() }.Concat(SystemKeychains).Where(File.Exists).ToArray())
            .Select(d => X509CertificateLoader.LoadCertificate(d)).ToList();
        // The leaf is linked against the pool with 8 as the last argument, and the linked
        // certificates come back as raw DER.
        return ChainLinker.Link(X509CertificateLoader.LoadCertificate(leafDer), pool, 8).Select(c => c.RawData).ToList();
    }

    public static List<byte[]> Certificates(IReadOnlyList<string> keychainPaths)
    {
        var result = new List<byte[]>();
        // An empty path list returns before the frameworks are loaded.
        if (keychainPaths.Count == 0) return result;
        var (cf, sec) = Libs.Value;
        var owned = new List<nint>();
        try
        {
            var kcs = new List<nint>();
            foreach (var path in keychainPaths)
            {
                var rc = SecKeychainOpen(path, out var kc);
                if (rc != 0) throw new MacSecurityException(rc, "SecKeychainOpen");   // a listed path that won't open is a real error, not an empty result
                owned.Add(kc); kcs.Add(kc);
            }
            var arr = kcs.ToArray();
            var list = CFArrayCreate(nint.Zero, arr, arr.Length, Addr(cf, "kCFTypeArrayCallBacks"));
            owned.Add(list);

            // The query asks for every certificate item in the opened keychains, returned as
            // references.
            var keys = new[] { Const(sec, "kSecClass"), Const(sec, "kSecMatchLimit"), Const(sec, "kSecReturnRef"), Const(sec, "kSecMatchSearchList") };
            var vals = new[] { Const(sec, "kSecClassCertificate"), Const(sec, "kSecMatchLimitAll"), Const(cf, "kCFBooleanTrue"), list };
            var query = CFDictionaryCreate(nint.Zero, keys, vals, keys.Length,
                Addr(cf, "kCFTypeDictionaryKeyCallBacks"), Addr(cf, "kCFTypeDictionaryValueCallBacks"));
            owned.Add(query);

            int status = SecItemCopyMatching(query, out var matches);
            if (status == -25300) return result;                            // errSecItemNotFound
            if (status != 0) throw new MacSecurityException(status, "SecItemCopyMatching");
            // matches joins owned only after a zero status, so it is released with the rest.
            owned.Add(matches);
            bool many = CFGetTypeID(matches) == CFArrayGetTypeID();
            nint n = many ? CFArrayGetCount(matches) : 1;
            for (nint i = 0; i < n; i++)
            {
                // Items are borrowed from matches, so only the copied data ref is released for
                // each one.
                var item = many ? CFArrayGetValueAtIndex(matches, i) : matches;
                var data = SecCertificateCopyData(item);
                try { result.Add(Bytes(data)); } finally { CFRelease(data); }
            }
        }
        finally
        {
            for (int i = owned.Count - 1; i >= 0; i--) CFRelease(owned[i]);
        }
        return result;
    }

    // Copy, don't alias — CFData buffers die when the ref is released.
    private static byte[] Bytes(nint cfData)
    {
        // The length and the byte pointer both come from the same live CFData, and an empty CFData
        // gives an empty array.
        var b = new byte[CFDataGetLength(cfData)];
        Marshal.Copy(CFDataGetBytePtr(cfData), b, 0, b.Length);
        return b;
    }
}
