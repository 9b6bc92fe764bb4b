/*
 * Builds lists of candidate PKCS#11 module paths and NSS certificate database directories, and
 * turns them into Pkcs11Source records without loading any module. NssSources pairs the first NSS
 * softoken library found on disk with each database that NssDatabases finds under the browser
 * profile roots. Pkcs11Sources merges built-in middleware paths, libraries listed in each
 * database's pkcs11.txt, and extra modules from the options. It drops the softoken and built-in
 * roots modules so that NSS is offered only through NssSources. Every path is checked with
 * File.Exists before it is returned, so absent software just yields fewer sources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalnoNix.Core.Pkcs11;

namespace GalnoNix.Core.Routes;

/// <summary>
/// Finds PKCS#11 sources: token middleware on disk, modules registered in Firefox
/// profiles, and NSS certificate databases. Nothing here touches a card.
/// </summary>
public static class ModuleDiscovery
{
    /// <summary>
    /// Used only for the macOS and Linux paths and the shared ~/.pki database; the Windows branches
    /// use their own special folders.
    /// </summary>
    private static string Home =>
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// Yields candidate profile roots without checking that they exist; NssDatabases skips missing
    /// ones with Directory.Exists.
    /// </summary>
    public static IEnumerable<string> DefaultFirefoxRoots()
    {
        if (OperatingSystem.IsWindows())
            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Mozilla", "Firefox");
        else if (OperatingSystem.IsMacOS())
            yield return Path.Combine(Home, "Library", "Application Support", "Firefox");
        else
        {
            yield return Path.Combine(Home, ".mozilla", "firefox");
            yield return Path.Combine(Home, "snap", "firefox", "common", ".mozilla", "firefox");
            yield return Path.Combine(
                Home, ".var", "app", "org.mozilla.firefox", ".mozilla", "firefox");
        }
    }

    /// <summary>
    /// NSS certificate databases found under the given roots and, optionally, in the
    /// user's shared NSS database. Returned as paths, not URIs.
    /// </summary>
    public static List<string> NssDatabases(IEnumerable<string> roots, bool includePkiNssdb)
    {
        var found = new List<string>();
        foreach (var root in roots.Where(Directory.Exists))
        {
            // A pointed-at directory may be the database itself or a profiles root with
            // profiles.ini beside it; take both.
            if (File.Exists(Path.Combine(root, "cert9.db")))
            {
                found.Add(root);
                continue;
            }

            var ini = Path.Combine(root, "profiles.ini");
            if (!File.Exists(ini))
                continue;

            string? path = null;
            bool isRelative = true;
            // The appended "[" acts as a sentinel section header, so the last profile section in
            // the file is flushed like the others.
            foreach (var line in File.ReadAllLines(ini).Append("["))
            {
                var l = line.Trim();
                if (l.StartsWith('['))
                {
                    // A section is only considered once its header line is followed by the next
                    // header. Example: Path=Profiles/ab.default with IsRelative=1 under root R
                    // gives R joined with Profiles and ab.default, kept only if cert9.db is there.
                    if (path is not null)
                    {
                        var dir = isRelative ? Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)) : path;
                        if (File.Exists(Path.Combine(dir, "cert9.db")))
                            found.Add(Path.GetFullPath(dir));
                    }
                    // Resetting here stops a Path or IsRelative value from one section carrying
                    // into the next; a section with no IsRelative line counts as relative.
                    path = null; isRelative = true;
                }
                else if (l.StartsWith("Path=", StringComparison.Ordinal)) path = l["Path=".Length..];
                else if (l.StartsWith("IsRelative=", StringComparison.Ordinal)) isRelative = l["IsRelative=".Length..] != "0";
            }
        }

        // The shared per-user database is only probed off Windows.
        if (includePkiNssdb && !OperatingSystem.IsWindows())
        {
            var pki = Path.Combine(Home, ".pki", "nssdb");
            if (File.Exists(Path.Combine(pki, "cert9.db")))
                found.Add(pki);
        }
        // Distinct uses exact string equality and keeps first-seen order, so caller-supplied roots
        // stay ahead of the defaults.
        return found.Distinct().ToList();
    }

    /// <summary>
    /// Windows lists both program folder variables and removes nulls and duplicates, because they
    /// can be unset or identical.
    /// </summary>
    public static IEnumerable<string> SoftokenCandidates()
    {
        if (OperatingSystem.IsWindows())
        {
            foreach (var p in new[] { Environment.GetEnvironmentVariable("ProgramFiles"),
                Environment.GetEnvironmentVariable("ProgramW6432") }.Where(p => p is not null).Distinct())
                yield return Path.Combine(p!, "Mozilla Firefox", "softokn3.dll");
        }
        else if (OperatingSystem.IsMacOS())
            yield return "/Applications/Firefox.app/Contents/MacOS/libsoftokn3.dylib";
        else
        {
            yield return "/usr/lib/x86_64-linux-gnu/libsoftokn3.so";
            yield return "/usr/lib64/libsoftokn3.so";
            yield return "/usr/lib/libsoftokn3.so";
            yield return "/usr/lib/aarch64-linux-gnu/libsoftokn3.so";
        }
    }

    /// <summary>
    /// Builds the softoken init string: the "sql:" prefix selects the SQLite format that cert9.db
    /// belongs to, and the flags ask for read-only use. dbDir is inserted verbatim inside the
    /// quotes.
    /// </summary>
    public static string NssParameters(string dbDir) =>
        $"configdir='sql:{dbDir}' certPrefix='' keyPrefix='' secmod='secmod.db' flags=readOnly,noModDB";

    /// <summary>
    /// The parameter string goes into the record's Reserved slot, and the label is "nss:" plus the
    /// database path.
    /// </summary>
    public static IEnumerable<Pkcs11Source> NssSources(HelperOptions o)
    {
        // Only the first softoken that exists is used; with none, no NSS source is produced at
        // all, whatever databases exist.
        string? softokn = SoftokenCandidates().FirstOrDefault(File.Exists);
        if (softokn is null)
            yield break;

        foreach (var db in NssDatabases(o.FirefoxProfileRoots.Concat(DefaultFirefoxRoots()), includePkiNssdb: true))
            yield return new(softokn, NssParameters(db), $"nss:{db}");
    }

    public enum Os { Windows, MacOS, Linux }

    /// <summary>
    /// On macOS and Linux the two folder arguments are empty strings, which those branches never
    /// read.
    /// </summary>
    public static IEnumerable<string> DefaultPkcs11Paths() =>
        DefaultPkcs11PathsFor(OperatingSystem.IsWindows() ? Os.Windows : OperatingSystem.IsMacOS() ? Os.MacOS : Os.Linux,
            OperatingSystem.IsWindows() ? Environment.GetFolderPath(Environment.SpecialFolder.System) : "",
            OperatingSystem.IsWindows() ? (Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files") : "");

    /// <summary>Known token middleware locations for the given OS.</summary>
    public static IEnumerable<string> DefaultPkcs11PathsFor(Os os, string system32, string programFiles)
    {
        // Trailing separators are trimmed before a backslash join, so "C:\Windows\System32\" plus
        // "x.dll" gives "C:\Windows\System32\x.dll".
        string InSystem32(string f) => system32.TrimEnd('\\', '/') + "\\" + f;
        string InProgramFiles(string f) => programFiles.TrimEnd('\\', '/') + "\\" + f;

        if (os == Os.Windows)
        {
            yield return InProgramFiles(@"Personal\bin64\personal64.dll");
            yield return InProgramFiles(@"Personal\bin\personal.dll");
            yield return InSystem32("eTPKCS11.dll");                                           // Aladdin
            yield return InSystem32("IDPrimePKCS1164.dll");                                    // SafeNet / IDPrime
            yield return InProgramFiles(@"SafeNet\Authentication\SAC\x64\IDPrimePKCS1164.dll");
            yield return InProgramFiles(@"Gemalto\IDGo 800 PKCS#11\IDPrimePKCS1164.dll");
            yield return InSystem32("IDPrimePKCS11.dll");
            yield return InSystem32("asepkcs.dll");
            yield return InProgramFiles(@"OpenSC Project\OpenSC\pkcs11\opensc-pkcs11.dll");    // OpenSC
        }
        else if (os == Os.MacOS)
        {
            yield return "/Library/OpenSC/lib/opensc-pkcs11.so";
            yield return "/usr/local/lib/libeTPkcs11.dylib";
            yield return "/usr/local/lib/libIDPrimePKCS11.dylib";
        }
        else
        {
            yield return "/usr/lib/x86_64-linux-gnu/opensc-pkcs11.so";
            yield return "/usr/lib64/opensc-pkcs11.so";
            yield return "/usr/lib/opensc-pkcs11.so";
            yield return "/usr/lib/libeTPkcs11.so";
            yield return "/usr/lib/libIDPrimePKCS11.so";
            yield return "/usr/lib/libASEP11.so";
        }
    }

    /// <summary>
    /// Libraries registered in the pkcs11.txt of each NSS database.
    /// </summary>
    public static IEnumerable<string> FirefoxRegisteredModules(IEnumerable<string> nssDbs)
    {
        foreach (var db in nssDbs)
        {
            // A database may not have a pkcs11.txt beside it; skip it then.
            var path = Path.Combine(db, "pkcs11.txt");
            if (File.Exists(path))
                foreach (var line in File.ReadAllLines(path))
                    if (line.StartsWith("library=", StringComparison.Ordinal) &&
                        line["library=".Length..].Trim() is { Length: > 0 } lib)
                        yield return lib;
        }
    }

    public static IEnumerable<Pkcs11Source> Pkcs11Sources(HelperOptions o)
    {
        // Rescans the databases rather than sharing NssSources' scan, so each call reads the
        // profiles anew.
        var nssDbs = NssDatabases(o.FirefoxProfileRoots.Concat(DefaultFirefoxRoots()), includePkiNssdb: true);
        var candidates = DefaultPkcs11Paths().Concat(FirefoxRegisteredModules(nssDbs))
                                              .Concat(o.Pkcs11ExtraModules);

        // Order is defaults, then registered modules, then extras; paths are normalised before
        // Distinct so a module listed twice in different forms appears once.
        foreach (var path in candidates.Where(File.Exists).Select(Path.GetFullPath).Distinct())
        {
            // NSS has its own source type (NssSources); its softoken and built-in roots
            // module are not presented through this one.
            var name = Path.GetFileName(path);
            // Case-insensitive substring match on the file name, so any file whose name contains
            // these fragments is skipped.
            if (name.Contains("softokn3", StringComparison.OrdinalIgnoreCase))
                continue;
            if (name.Contains("nssckbi", StringComparison.OrdinalIgnoreCase))
                continue;

            // Plain modules carry no init parameters (null Reserved) and are labelled "pkcs11:"
            // plus the full path.
            yield return new(path, null, $"pkcs11:{path}");
        }
    }
}
