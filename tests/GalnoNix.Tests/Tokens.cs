/*
 * Builds software tokens for the route tests by running the SoftHSM2 and NSS command-line tools on
 * fresh temp folders, and makes the self-signed certificates they hold. Certificate makes a
 * certificate with its key; SoftHsm or Nss then imports it and returns what a route needs, either
 * the SoftHSM2 config path or the NSS database folder. A tool that fails raises an exception
 * carrying its output.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GalnoNix.Tests;

/// <summary>Software tokens for the tests: a SoftHSM2 token, or an NSS database, in a temp folder,
/// filled with the Debian tools.</summary>
public static class Tokens
{
    /// <summary>
    /// User PIN given to every SoftHSM2 token made here.
    /// </summary>
    public const string Pin = "1234";

    /// <summary>
    /// Looks in /usr/lib and its direct subfolders for softhsm/libsofthsm2.so; First throws when no
    /// such file exists, so the failure shows at first use.
    /// </summary>
    public static string SoftHsmModule { get; } =
        new[] { "/usr/lib" }.Concat(Directory.GetDirectories("/usr/lib"))
            .Select(d => Path.Combine(d, "softhsm", "libsofthsm2.so")).First(File.Exists);

    /// <summary>A self-signed signing certificate with its key.</summary>
    public static X509Certificate2 Certificate(string name, bool ec)
    {
        using AsymmetricAlgorithm key = ec ? ECDsa.Create(ECCurve.NamedCurves.nistP256) : RSA.Create(2048);
        // RSA needs an explicit padding; PKCS#1 v1.5 matches what the route tests verify with.
        var req = ec
            ? new CertificateRequest($"CN={name}", (ECDsa)key, HashAlgorithmName.SHA256)
            : new CertificateRequest($"CN={name}", (RSA)key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature, true));
        // Backdated by a day so the certificate is already valid when made, and valid for 30 days.
        var now = DateTimeOffset.UtcNow;
        return req.CreateSelfSigned(now.AddDays(-1), now.AddDays(30));
    }

    /// <summary>A new SoftHSM2 token holding the certificates and their keys, each pair under its
    /// own CKA_ID. Returns the SOFTHSM2_CONF path.</summary>
    public static string SoftHsm(string label, params X509Certificate2[] certs)
    {
        // Each token gets its own folder and its own config that points the token store into it,
        // so tokens from separate calls share no files.
        var dir = Directory.CreateTempSubdirectory("softhsm").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "tokens"));
        var conf = Path.Combine(dir, "softhsm2.conf");
        File.WriteAllText(conf, $"directories.tokendir = {dir}/tokens\nobjectstore.backend = file\nlog.level = ERROR\n");
        var env = new Dictionary<string, string> { ["SOFTHSM2_CONF"] = conf };
        // The config path reaches the child tools only through their own environment; the
        // in-process module gets it separately through SetNativeEnvironment.
        Run("softhsm2-util", env, "--init-token", "--free", "--label", label, "--pin", Pin, "--so-pin", "5678");
        for (var i = 0; i < certs.Length; i++)
        {
            // Two-digit hex CKA_ID from the position, so the first pair gets 01 and the second 02.
            // The key and its certificate share this ID, which is what pairs them on the token.
            var id = $"{i + 1:x2}";
            var keyFile = Path.Combine(dir, $"key{i}.pem");
            var certFile = Path.Combine(dir, $"cert{i}.der");
            // Exports the private key as PKCS#8 PEM, trying RSA first and EC when the certificate
            // has no RSA key.
            File.WriteAllText(keyFile, ((AsymmetricAlgorithm?)certs[i].GetRSAPrivateKey() ?? certs[i].GetECDsaPrivateKey()!).ExportPkcs8PrivateKeyPem());
            File.WriteAllBytes(certFile, certs[i].RawData);
            Run("softhsm2-util", env, "--import", keyFile, "--token", label, "--label", $"key{i}", "--id", id, "--pin", Pin);
            // The certificate is written through the module itself, after logging in with the user
            // PIN.
            Run("pkcs11-tool", env, "--module", SoftHsmModule, "--token-label", label, "--login", "--pin", Pin,
                "--write-object", certFile, "--type", "cert", "--id", id, "--label", $"cert{i}");
        }
        return conf;
    }

    /// <summary>A password-protected NSS database holding the certificate and its key.</summary>
    public static string Nss(X509Certificate2 cert, string password)
    {
        var dir = Directory.CreateTempSubdirectory("nssdb").FullName;
        var pw = Path.Combine(dir, "pw.txt");
        // The tools read the password from this file as one line.
        File.WriteAllText(pw, password + "\n");
        var p12 = Path.Combine(dir, "id.p12");
        // A PKCS#12 bundle of the certificate and key, protected by its own password, which
        // pk12util is given with -W.
        File.WriteAllBytes(p12, cert.Export(X509ContentType.Pkcs12, "p12"));
        var none = new Dictionary<string, string>();
        // Creates an empty database in the sql: format, protected by the password file, then
        // imports the bundle into it with the same file.
        Run("certutil", none, "-N", "-d", "sql:" + dir, "-f", pw);
        Run("pk12util", none, "-i", p12, "-d", "sql:" + dir, "-k", pw, "-W", "p12");
        return dir;
    }

    /// <summary>Sets a variable in the native environment, where a loaded module reads it.</summary>
    public static void SetNativeEnvironment(string name, string value)
    {
        // Overwrite flag 1 replaces any earlier value; a non-zero return means the call failed.
        if (setenv(name, value, 1) != 0) throw new InvalidOperationException("setenv failed");
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int setenv(string name, string value, int overwrite);

    private static void Run(string file, Dictionary<string, string> env, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (k, v) in env) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        // Standard error is drained in the background while standard output is read, so a tool
        // that fills one pipe cannot stall while the other is being read.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file} failed: {output} {err.Result}");
    }
}
