using System.Buffers;
using System.Runtime.InteropServices;

namespace GalnoNix.Core.Pkcs11;

/// <summary>
/// Minimal PKCS#11 v2.x binding: just enough to find certificates and
/// private keys on a token/smart card and produce a signature.
/// CK_ULONG values are marshalled as 32 bits on Windows and 64 bits elsewhere (CK_ULONG).
/// </summary>
public sealed partial class Pkcs11Module : IDisposable {
    /// <summary>
    /// Return codes, object classes, attributes, mechanisms and flags from the PKCS#11 v2.x
    /// headers, all held as 32-bit values whatever the width of CK_ULONG.
    /// </summary>
    public const uint CKR_OK = 0x00000000;
    public const uint CKR_CRYPTOKI_ALREADY_INITIALIZED = 0x00000191;
    public const uint CKR_USER_NOT_LOGGED_IN = 0x00000101;
    public const uint CKR_USER_ALREADY_LOGGED_IN = 0x00000100;
    public const uint CKR_PIN_INCORRECT = 0x000000A0;
    public const uint CKR_PIN_LOCKED = 0x000000A4;
    public const uint CKR_FUNCTION_CANCELED = 0x00000050;
    public const uint CKR_DEVICE_REMOVED = 0x00000032;
    public const uint CKR_TOKEN_NOT_PRESENT = 0x000000E0;
    public const uint CKR_PIN_LEN_RANGE = 0x000000A2;

    public const uint CKO_CERTIFICATE = 0x00000001;
    public const uint CKO_PRIVATE_KEY = 0x00000003;
    public const uint CKA_CLASS = 0x00000000;
    public const uint CKA_TOKEN = 0x00000001;
    public const uint CKA_VALUE = 0x00000011;
    public const uint CKA_ID = 0x00000102;
    public const uint CKA_KEY_TYPE = 0x00000100;
    public const uint CKA_LABEL = 0x00000003;
    public const uint CKK_RSA = 0x00000000;
    public const uint CKK_EC = 0x00000003;
    public const uint CKM_RSA_PKCS = 0x00000001;
    public const uint CKM_ECDSA = 0x00001041;
    public const uint CKF_SERIAL_SESSION = 0x00000004;
    public const uint CKF_OS_LOCKING_OK = 0x00000002;
    public const uint CKF_TOKEN_PRESENT = 0x00000001;
    public const uint CKF_LOGIN_REQUIRED = 0x00000004;
    public const uint CKF_PROTECTED_AUTHENTICATION_PATH = 0x00000100;
    /// <summary>CK_TOKEN_INFO.flags: PIN-counter warnings reported by the
    /// token through these bits, not only through failed C_Login codes.</summary>
    public const uint CKF_USER_PIN_COUNT_LOW = 0x00010000;
    public const uint CKF_USER_PIN_FINAL_TRY = 0x00020000;
    public const uint CKF_USER_PIN_LOCKED = 0x00040000;
    /// <summary>
    /// User type passed to C_Login, as opposed to the security officer.
    /// </summary>
    public const uint CKU_USER = 1;

    /// <summary>Width in bytes of CK_ULONG as marshalled by this binding.</summary>
    public static int CkUlongSize => sizeof(CK_ULONG);

    readonly nint _lib;
    readonly unsafe nint* _fn;
    /// <summary>
    /// Mutable, unlike the library and function-table handles.
    /// </summary>
    nint _reserved;

    public string Path { get; }

    unsafe Pkcs11Module(string path, nint lib, nint* fn) { Path = path; _lib = lib; _fn = fn; }

    static uint Rv(CK_ULONG v) => (uint)v;

    /// <summary>
    /// Converts any code other than CKR_OK into a Pkcs11Exception that carries the function name.
    /// </summary>
    static void Check(uint rv, string fn) {
        if (rv != CKR_OK) throw new Pkcs11Exception(fn, rv);
    }

    // ---- Structs ---------------------------------------------------------

    [StructLayout(LayoutKind.Sequential, Pack = StructPack)]
    struct CK_C_INITIALIZE_ARGS {
        public nint CreateMutex, DestroyMutex, LockMutex, UnlockMutex;
        public CK_ULONG flags;
        public nint pReserved;
    }

    [StructLayout(LayoutKind.Sequential, Pack = StructPack)]
    struct CK_ATTRIBUTE {
        public CK_ULONG type;
        public nint pValue;
        public CK_ULONG ulValueLen;
    }

    [StructLayout(LayoutKind.Sequential, Pack = StructPack)]
    struct CK_MECHANISM {
        public CK_ULONG mechanism;
        public nint pParameter;
        public CK_ULONG ulParameterLen;
    }

    [StructLayout(LayoutKind.Sequential, Pack = StructPack)]
    unsafe struct CK_TOKEN_INFO {
        /// <summary>
        /// The label is a fixed 32-byte field, padded by the token rather than terminated.
        /// </summary>
        public fixed byte label[32];
        public fixed byte manufacturerID[32];
        public fixed byte model[16];
        public fixed byte serialNumber[16];
        public CK_ULONG flags;
        public CK_ULONG ulMaxSessionCount, ulSessionCount, ulMaxRwSessionCount, ulRwSessionCount;
        public CK_ULONG ulMaxPinLen, ulMinPinLen, ulTotalPublicMemory, ulFreePublicMemory;
        public CK_ULONG ulTotalPrivateMemory, ulFreePrivateMemory;
        public ushort hwVersion, fwVersion;
        public fixed byte utcTime[16];
    }

    /// <summary>One attribute value as <c>ulong</c>, for ULONG-typed
    /// attributes such as CKA_CLASS and CKA_VALUE_LEN. Returns null when the
    /// attribute is missing or has an unexpected width.</summary>
    public ulong? ULongAttribute(ulong session, ulong obj, uint type) {
        // The width is checked because a ULONG attribute may come back as 4 or 8 bytes depending
        // on the module.
        var bytes = Attribute(session, obj, type);
        if (bytes is null) return null;
        return bytes.Length switch {
            4 => BitConverter.ToUInt32(bytes),
            8 => BitConverter.ToUInt64(bytes),
            _ => null,
        };
    }
}

/// <summary>A PKCS#11 function returned an error code.</summary>
public sealed class Pkcs11Exception(string function, uint rv)
    : Exception($"{function} returned CKR 0x{rv:X}") {

    /// <summary>
    /// Callers filter on this code, for example CKR_USER_NOT_LOGGED_IN to log in again.
    /// </summary>
    public uint ReturnValue { get; } = rv;
}
