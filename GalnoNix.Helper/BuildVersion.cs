using System.Reflection;

namespace GalnoNix.Helper;

/// <summary>What the build creates on top of the release version: the sequential build number.</summary>
public static class BuildVersion
{
    /// the build as it is shown: release, then the build number this binary carries
    /// ("2026.3.17 (build 24)"). Without a positive build number the version stands alone.
    public static string Format(string version, string build)
        => int.TryParse(build, out var b) && b > 0 ? $"{version} (build {b})" : version;

    /// <summary>
    /// When the attribute is absent this returns null, and Format then shows the bare version.
    /// </summary>
    public static string? FromAssembly(Assembly a) =>
        a.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(m => m.Key == "TintaSignBuild")?.Value;
}
