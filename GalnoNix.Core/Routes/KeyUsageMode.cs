namespace GalnoNix.Core.Routes;

/// <summary>Which key usage bits a signing certificate needs (<see cref="KeyUsagePolicy"/>).</summary>
public enum KeyUsageMode
{
    NonRepudiation,
    DigitalSignatureOrNonRepudiation,
}
