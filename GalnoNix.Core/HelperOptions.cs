/*
 * Holds the helper's settings, which are read from and written to config.json in a per-user data
 * directory, and works out that directory from an argument, an environment variable or the
 * operating system's conventions. Load and Save share one set of web-style JSON options, and
 * properties absent from the file keep their initializer defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoNix.Core;

public sealed class HelperOptions
{
    public List<string> AllowedOrigins { get; set; } = new();
    public List<string> ListingConsentOrigins { get; set; } = new();
    public List<string> BlockedOrigins { get; set; } = new();
    public bool AllowListEnabled { get; set; }
    public bool NssEnabled { get; set; } = true;
    public bool WindowsStoreEnabled { get; set; } = true;
    public bool KeychainEnabled { get; set; } = true;
    public bool Pkcs11Enabled { get; set; } = true;
    public List<string> Pkcs11ExtraModules { get; set; } = new();
    public List<string> FirefoxProfileRoots { get; set; } = new();
    public string SigningKeyUsage { get; set; } = "nonRepudiation";
    public int[] Ports { get; set; } = { 52710, 52711, 52712 };
    /// <summary>
    /// Excluded from JSON, so it survives neither Save nor Load and must be set in code.
    /// </summary>
    [JsonIgnore] public bool Dev { get; set; }

    public static HelperOptions Load(string dataDir)
    {
        var p = Path.Combine(dataDir, "config.json");
        // A missing file, or one whose whole content is the JSON literal null, yields all
        // defaults; malformed JSON throws.
        return File.Exists(p)
            ? JsonSerializer.Deserialize<HelperOptions>(File.ReadAllText(p), Json) ?? new()
            : new();
    }

    public void Save(string dataDir)
    {
        // Creates the directory first so a first-run save does not fail on a missing path.
        Directory.CreateDirectory(dataDir);
        File.WriteAllText(Path.Combine(dataDir, "config.json"), JsonSerializer.Serialize(this, Json));
    }

    /// <summary>
    /// Precedence: explicit argument, then GALNONIX_DATA_DIR, then the per-OS default; empty
    /// strings count as absent.
    /// </summary>
    public static string DataDir(string? overrideDir = null)
    {
        if (!string.IsNullOrEmpty(overrideDir)) return overrideDir;
        var env = Environment.GetEnvironmentVariable("GALNONIX_DATA_DIR");
        if (!string.IsNullOrEmpty(env)) return env;
        return DataDirFor(
            OperatingSystem.IsMacOS(), OperatingSystem.IsWindows(),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Environment.GetEnvironmentVariable("XDG_DATA_HOME"),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    }

    /// <summary>The data directory for an explicit operating system and home
    /// folder.</summary>
    public static string DataDirFor(bool macOS, bool windows, string home,
        string? xdgDataHome, string localAppData)
    {
        string root;
        // Windows is tested before macOS; elsewhere an empty XDG_DATA_HOME falls back, e.g. home
        // /home/u gives /home/u/.local/share/GalnoNixHelper.
        if (windows) root = localAppData;
        else if (macOS) root = Path.Combine(home, "Library", "Application Support");
        else root = string.IsNullOrEmpty(xdgDataHome)
            ? Path.Combine(home, ".local", "share")
            : xdgDataHome;
        return Path.Combine(root, "GalnoNixHelper");
    }

    /// <summary>
    /// Web defaults write camelCase names and match them case-insensitively on read.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
}
