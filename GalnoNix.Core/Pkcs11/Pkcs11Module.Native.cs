#if PKCS11_WINDOWS
global using CK_ULONG = System.UInt32;
#else
global using CK_ULONG = System.UInt64;
#endif
using System.Runtime.InteropServices;
using System.Text;

namespace GalnoNix.Core.Pkcs11;

/// <summary>
/// The calls into the module: the library is loaded, its function list read, and every call goes
/// through that list.
/// </summary>
public sealed partial class Pkcs11Module {
#if PKCS11_WINDOWS
    /// <summary>Windows' PKCS#11 headers pack every struct to one byte.</summary>
    const int StructPack = 1;
#else
    /// <summary>Elsewhere the structs keep their natural alignment.</summary>
    const int StructPack = 0;
#endif
    const uint CKF_RW_SESSION = 0x00000002;
    const uint CKR_ATTRIBUTE_SENSITIVE = 0x00000011;
    const uint CKR_ATTRIBUTE_TYPE_INVALID = 0x00000012;
    const CK_ULONG CK_UNAVAILABLE_INFORMATION = CK_ULONG.MaxValue;

    /// <summary>The function pointers start after CK_VERSION: 2 bytes in when packed, one
    /// pointer in with natural alignment.</summary>
    static readonly int FirstFunction = StructPack == 1 ? 2 : nint.Size;

    // Positions in CK_FUNCTION_LIST, counted from C_Initialize.
    const int FnInitialize = 0, FnFinalize = 1, FnGetSlotList = 4, FnGetTokenInfo = 6,
        FnOpenSession = 12, FnCloseSession = 13, FnLogin = 18, FnGetAttributeValue = 24,
        FnFindObjectsInit = 26, FnFindObjects = 27, FnFindObjectsFinal = 28, FnSignInit = 42, FnSign = 43;

    unsafe nint F(int index) => *(nint*)((byte*)_fn + FirstFunction + index * nint.Size);

    /// <summary>Loads the library and initialises it; <paramref name="reserved"/> is handed to the
    /// module as pReserved (NSS's parameter string) and kept until Dispose.</summary>
    public static unsafe Pkcs11Module Load(string modulePath, string? reserved) {
        var lib = NativeLibrary.Load(modulePath);
        nint reservedPtr = 0;
        try {
            var getList = (delegate* unmanaged[Cdecl]<nint**, CK_ULONG>)NativeLibrary.GetExport(lib, "C_GetFunctionList");
            nint* fn = null;
            Check(Rv(getList(&fn)), "C_GetFunctionList");
            var mod = new Pkcs11Module(modulePath, lib, fn);
            if (reserved is not null) reservedPtr = Marshal.StringToCoTaskMemUTF8(reserved);
            var args = new CK_C_INITIALIZE_ARGS { flags = CKF_OS_LOCKING_OK, pReserved = reservedPtr };
            var rv = Rv(((delegate* unmanaged[Cdecl]<CK_C_INITIALIZE_ARGS*, CK_ULONG>)mod.F(FnInitialize))(&args));
            if (rv != CKR_CRYPTOKI_ALREADY_INITIALIZED) Check(rv, "C_Initialize");
            mod._reserved = reservedPtr;
            return mod;
        } catch {
            if (reservedPtr != 0) Marshal.FreeCoTaskMem(reservedPtr);
            NativeLibrary.Free(lib);
            throw;
        }
    }

    public unsafe List<ulong> Slots(bool tokenPresent) {
        var call = (delegate* unmanaged[Cdecl]<byte, CK_ULONG*, CK_ULONG*, CK_ULONG>)F(FnGetSlotList);
        CK_ULONG count = 0;
        Check(Rv(call(tokenPresent ? (byte)1 : (byte)0, null, &count)), "C_GetSlotList");
        var slots = new CK_ULONG[count];
        fixed (CK_ULONG* p = slots)
            Check(Rv(call(tokenPresent ? (byte)1 : (byte)0, p, &count)), "C_GetSlotList");
        return slots.Take((int)count).Select(s => (ulong)s).ToList();
    }

    /// <summary>The token's label without its blank padding, and its flags.</summary>
    public unsafe (string Label, uint Flags) TokenInfo(ulong slot) {
        CK_TOKEN_INFO info;
        Check(Rv(((delegate* unmanaged[Cdecl]<CK_ULONG, CK_TOKEN_INFO*, CK_ULONG>)F(FnGetTokenInfo))((CK_ULONG)slot, &info)),
            "C_GetTokenInfo");
        var label = Encoding.UTF8.GetString(info.label, 32).TrimEnd(' ', '\0');
        return (label, (uint)info.flags);
    }

    public unsafe ulong OpenSession(ulong slot, bool write) {
        CK_ULONG session = 0;
        CK_ULONG flags = CKF_SERIAL_SESSION | (write ? CKF_RW_SESSION : 0);
        Check(Rv(((delegate* unmanaged[Cdecl]<CK_ULONG, CK_ULONG, nint, nint, CK_ULONG*, CK_ULONG>)F(FnOpenSession))(
            (CK_ULONG)slot, flags, 0, 0, &session)), "C_OpenSession");
        return session;
    }

    public unsafe void CloseSession(ulong session) =>
        Check(Rv(((delegate* unmanaged[Cdecl]<CK_ULONG, CK_ULONG>)F(FnCloseSession))((CK_ULONG)session)), "C_CloseSession");

    /// <summary>Handles of the objects of one class, narrowed to one CKA_ID when given.</summary>
    public unsafe List<ulong> Find(ulong session, uint objectClass, byte[]? ckaId) {
        var found = new List<ulong>();
        CK_ULONG cls = objectClass;
        var id = ckaId ?? [];
        fixed (byte* idPtr = id) {
            var template = stackalloc CK_ATTRIBUTE[2];
            template[0] = new CK_ATTRIBUTE { type = CKA_CLASS, pValue = (nint)(&cls), ulValueLen = (CK_ULONG)sizeof(CK_ULONG) };
            template[1] = new CK_ATTRIBUTE { type = CKA_ID, pValue = (nint)idPtr, ulValueLen = (CK_ULONG)id.Length };
            Check(Rv(((delegate* unmanaged[Cdecl]<CK_ULONG, CK_ATTRIBUTE*, CK_ULONG, CK_ULONG>)F(FnFindObjectsInit))(
                (CK_ULONG)session, template, ckaId is null ? 1u : 2u)), "C_FindObjectsInit");
        }
        try {
            var batch = stackalloc CK_ULONG[32];
            var next = (delegate* unmanaged[Cdecl]<CK_ULONG, CK_ULONG*, CK_ULONG, CK_ULONG*, CK_ULONG>)F(FnFindObjects);
            while (true) {
                CK_ULONG n = 0;
                Check(Rv(next((CK_ULONG)session, batch, 32, &n)), "C_FindObjects");
                if (n == 0) break;
                for (var i = 0; i < (int)n; i++) found.Add(batch[i]);
            }
        } finally {
            Check(Rv(((delegate* unmanaged[Cdecl]<CK_ULONG, CK_ULONG>)F(FnFindObjectsFinal))((CK_ULONG)session)), "C_FindObjectsFinal");
        }
        return found;
    }

    /// <summary>The attribute's value, or null when the object has no such (readable) attribute.</summary>
    public unsafe byte[]? Attribute(ulong session, ulong obj, uint type) {
        var call = (delegate* unmanaged[Cdecl]<CK_ULONG, CK_ULONG, CK_ATTRIBUTE*, CK_ULONG, CK_ULONG>)F(FnGetAttributeValue);
        var a = new CK_ATTRIBUTE { type = type };
        var rv = Rv(call((CK_ULONG)session, (CK_ULONG)obj, &a, 1));
        if (rv is CKR_ATTRIBUTE_TYPE_INVALID or CKR_ATTRIBUTE_SENSITIVE || a.ulValueLen == CK_UNAVAILABLE_INFORMATION)
            return null;
        Check(rv, "C_GetAttributeValue");
        var value = new byte[a.ulValueLen];
        fixed (byte* p = value) {
            a.pValue = (nint)p;
            Check(Rv(call((CK_ULONG)session, (CK_ULONG)obj, &a, 1)), "C_GetAttributeValue");
        }
        return value.Length == (int)a.ulValueLen ? value : value[..(int)a.ulValueLen];
    }

    /// <summary>C_Login as the user; a null PIN leaves it to the token's protected path. Returns
    /// the CKR code, with CKR_USER_ALREADY_LOGGED_IN counted as CKR_OK.</summary>
    public unsafe uint Login(ulong session, byte[]? pin) {
        fixed (byte* p = pin) {
            var rv = Rv(((delegate* unmanaged[Cdecl]<CK_ULONG, CK_ULONG, byte*, CK_ULONG, CK_ULONG>)F(FnLogin))(
                (CK_ULONG)session, CKU_USER, p, (CK_ULONG)(pin?.Length ?? 0)));
            return rv == CKR_USER_ALREADY_LOGGED_IN ? CKR_OK : rv;
        }
    }

    public unsafe byte[] Sign(ulong session, ulong key, uint mechanism, byte[] data) {
        var m = new CK_MECHANISM { mechanism = mechanism };
        Check(Rv(((delegate* unmanaged[Cdecl]<CK_ULONG, CK_MECHANISM*, CK_ULONG, CK_ULONG>)F(FnSignInit))(
            (CK_ULONG)session, &m, (CK_ULONG)key)), "C_SignInit");
        var sign = (delegate* unmanaged[Cdecl]<CK_ULONG, byte*, CK_ULONG, byte*, CK_ULONG*, CK_ULONG>)F(FnSign);
        fixed (byte* d = data) {
            CK_ULONG len = 0;
            Check(Rv(sign((CK_ULONG)session, d, (CK_ULONG)data.Length, null, &len)), "C_Sign");
            var signature = new byte[len];
            fixed (byte* s = signature)
                Check(Rv(sign((CK_ULONG)session, d, (CK_ULONG)data.Length, s, &len)), "C_Sign");
            return signature[..(int)len];
        }
    }

    public unsafe void Dispose() {
        ((delegate* unmanaged[Cdecl]<nint, CK_ULONG>)F(FnFinalize))(0);
        NativeLibrary.Free(_lib);
        if (_reserved != 0) Marshal.FreeCoTaskMem(_reserved);
        _reserved = 0;
    }
}
