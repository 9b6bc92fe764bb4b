using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using GalnoNix.Core;
using GalnoNix.Core.Routes;

namespace GalnoNix.Helper;

/// <summary>
/// Installs the local root into the Windows or macOS user store, then into every NSS database
/// found.
/// </summary>
public static class RootInstaller
{
    /// <summary>Nickname of the root in the NSS databases.</summary>
    public const string Nickname = Brand.NssNickname;

    /// <summary>True only when the system root store took the root. NSS profiles are best effort.</summary>
    public static bool Install(X509Certificate2 root, string dataDir, HelperOptions o, Action<string> log,
        X509Certificate2? legacyRoot = null)
    {
        // The root must already be written to this file: the keychain and certutil steps read it
        // from here, while Windows uses root.RawData.
        var file = Path.Combine(dataDir, LocalTls.RootCertFile);
        var systemStore = true;

        if (OperatingSystem.IsWindows())
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // Only the certificate goes into the store: it is loaded anew from its raw bytes,
            // which carry no private key.
            store.Add(X509CertificateLoader.LoadCertificate(root.RawData));
            log("root added to CurrentUser\\Root");
            // Roots of the pre-rename helper are taken out of the store.
            foreach (var old in store.Certificates.Where(Brand.IsLegacyRoot).ToList())
            {
                try { store.Remove(old); log($"old GalnoNix Helper root {old.Thumbprint} removed from CurrentUser\\Root"); }
                catch (Exception e) { log($"old root {old.Thumbprint} not removed: {e.Message}"); }
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            var login = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Keychains", "login.keychain-db");
            // -r trustRoot -p ssl trusts the root for TLS only, in the user's login keychain.
            var code = Run("/usr/bin/security", ["add-trusted-cert", "-r", "trustRoot", "-p", "ssl", "-k", login, file]);
            log($"keychain: exit {code}");
            // Only the system store decides the result; NSS steps below are logged but never
            // change it.
            if (code != 0) systemStore = false;
        }

        var certutil = Certutil();
        if (certutil is null)
        {
            log(NssMissingMessage(OperatingSystem.IsWindows()));
            // Without certutil every NSS database is left as it is.
            return systemStore;
        }

        // Outside Windows the shared NSS database is created, without a password, when it does not exist yet.
        if (!OperatingSystem.IsWindows())
        {
            var pki = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pki", "nssdb");
            if (!File.Exists(Path.Combine(pki, "cert9.db")))
            {
                Directory.CreateDirectory(pki);
                // No password, so later certutil calls on this database need none and cannot
                // prompt.
                Run(certutil, ["-N", "-d", "sql:" + pki, "--empty-password"]);
            }
        }

        // Firefox keeps its own trust store, Chromium on Linux likewise; each needs the same root.
        foreach (var db in ModuleDiscovery.NssDatabases(o.FirefoxProfileRoots.Concat(ModuleDiscovery.DefaultFirefoxRoots()), true))
        {
            // Both the pre-rename nickname and the current one are deleted first, so a reinstall
            // leaves a single entry; a delete of an absent nickname fails and is ignored.
            Run(certutil, ["-D", "-n", Brand.LegacyNssNickname, "-d", "sql:" + db]);
            Run(certutil, ["-D", "-n", Nickname, "-d", "sql:" + db]);
            // The trust flags "C,," trust the root to issue server certificates only, not for mail
            // or object signing.
            log($"nss {db}: exit {Run(certutil, ["-A", "-n", Nickname, "-t", "C,,", "-i", file, "-d", "sql:" + db])}");
        }
        return systemStore;
    }

    public static string NssMissingMessage(bool windows) => windows
        ? "Firefox: own certificate store not updated (certutil-nss.exe not present); " +
          "Chrome/Edge use the Windows store, where the root was added. In Firefox set security.enterprise_roots.enabled = true if it does not connect."
        : "certutil not found: NSS databases (Firefox, Chromium on Linux) not updated (install libnss3-tools)";

    /// <summary>The certutil named by <c>GALNONIX_CERTUTIL</c>, else the first one on PATH, else the one next to
    /// the helper (certutil-nss.exe on Windows); null when none exists.</summary>
    public static string? Certutil()
    {
        var env = Environment.GetEnvironmentVariable("GALNONIX_CERTUTIL");
        // An empty or nonexistent GALNONIX_CERTUTIL falls through to the PATH search.
        if (!string.IsNullOrEmpty(env) && File.Exists(env)) return env;

        var name = OperatingSystem.IsWindows() ? "certutil-nss.exe" : "certutil";
        var onPath = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator)
            .Select(d => Path.Combine(d, name))
            .Where(File.Exists)
            .FirstOrDefault();
        if (onPath is not null) return onPath;

        var local = Path.Combine(AppContext.BaseDirectory, name);
        return File.Exists(local) ? local : null;
    }

    private static int Run(string file, string[] args)
    {
        var psi = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Start throws when the file cannot be run, and Install does not catch it.
        using var p = Process.Start(psi)!;
        // Output is read and dropped; only the exit code is used.
        p.StandardOutput.ReadToEnd();
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
    }
}
