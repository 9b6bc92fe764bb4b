/*
 * Current and legacy names for the local root, its NSS nickname and the helper process, plus a
 * test for a legacy root.
 */
using System.Security.Cryptography.X509Certificates;

namespace GalnoNix.Core;

public static class Brand
{
    public const string Product = "TintaSign";
    public const string RootCnPrefix = "TintaSign local";
    public const string NssNickname = "TintaSign local";
    public const string LegacyNssNickname = "GalnoNix Helper Local Root";
    public const string LegacyRootCnPrefix = "GalnoNix Helper Local Root";
    public const string LegacyProcessName = "galnonix-helper";
    /// <summary>
    /// Case-sensitive prefix test on the full Subject, so the legacy CN must come first in it.
    /// </summary>
    public static bool IsLegacyRoot(X509Certificate2 c) =>
        c.Subject.StartsWith($"CN={LegacyRootCnPrefix}", StringComparison.Ordinal);
}
