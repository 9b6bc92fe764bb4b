namespace GalnoNix.Core.Routes;

/// <summary>A PKCS#11 module, with optional initialisation parameters.</summary>
public sealed record Pkcs11Source(string ModulePath, string? Reserved, string Label);

/// <summary>
/// Where a key lives: the source, the token label and the object's CKA_ID.
/// </summary>
public sealed record Pkcs11Locator(Pkcs11Source Source, string TokenLabel, byte[] CkaId);
