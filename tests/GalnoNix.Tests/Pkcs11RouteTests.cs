/*
 * Checks the PKCS#11 signing route against a SoftHSM2 token and an NSS database built by Tokens.
 * The tests cover listing certificates, signing with RSA and EC keys, telling a wrong PIN from a
 * cancelled prompt, and asking for the PIN once per batch. xUnit makes the token once for the test
 * class, so every test here shares its two keys and builds a fresh route from it. Each signature
 * is checked with the public key of the certificate it was made for.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GalnoNix.Core;
using GalnoNix.Core.Pkcs11;
using GalnoNix.Core.Routes;

namespace GalnoNix.Tests;

/// <summary>A SoftHSM2 token with an RSA and an EC key, shared by the route tests.</summary>
public sealed class SoftHsmToken
{
    /// <summary>
    /// Property initialisers run before the constructor body, so both certificates exist when the
    /// token is filled with them.
    /// </summary>
    public X509Certificate2 Rsa { get; } = Tokens.Certificate("Ana Novak", ec: false);
    public X509Certificate2 Ec { get; } = Tokens.Certificate("Eva Kranjc", ec: true);

    /// <summary>
    /// The variable goes into the native environment because the SoftHSM2 library that the route
    /// loads reads its configuration path there.
    /// </summary>
    public SoftHsmToken() => Tokens.SetNativeEnvironment("SOFTHSM2_CONF", Tokens.SoftHsm("route", Rsa, Ec));

    /// <summary>
    /// Each call gives a new route whose module sources come from discovery, with the SoftHSM2
    /// library added as an extra module.
    /// </summary>
    public Pkcs11Route Route() => new("pkcs11", () => ModuleDiscovery.Pkcs11Sources(
        new HelperOptions { Pkcs11ExtraModules = { Tokens.SoftHsmModule } }));
}

/// <summary>
/// Answers PIN prompts from a fixed list: call n gets answer n, and once the list runs out the last
/// answer repeats, so Pins("a", "b") yields a, b, b. A null answer returns null, which the route
/// reports as a cancelled prompt. The list needs at least one answer.
/// </summary>
public sealed class Pins(params string?[] answers) : IPinPrompt
{
    /// <summary>
    /// Counts every prompt, so tests can assert how often the route asked.
    /// </summary>
    public int Asked { get; private set; }

    public byte[]? Ask(string tokenLabel, string signerName) =>
        answers[Math.Min(Asked++, answers.Length - 1)] is { } pin ? System.Text.Encoding.UTF8.GetBytes(pin) : null;
}

public sealed class Pkcs11RouteTests(SoftHsmToken token) : IClassFixture<SoftHsmToken>
{
    private static readonly byte[] Data = "dokument"u8.ToArray();

    /// <summary>
    /// Finds the listed entry by comparing raw certificate bytes; Single throws if the route lists
    /// the certificate zero times or more than once.
    /// </summary>
    private CertificateEntry Entry(Pkcs11Route route, X509Certificate2 c) =>
        route.List().Single(e => e.Certificate.RawData.AsSpan().SequenceEqual(c.RawData));

    [Fact]
    public void ListsBothKeysAndSignsWithEachAfterThePin()
    {
        var route = token.Route();
        var rsa = route.Sign(Entry(route, token.Rsa), Data, HashAlgorithmName.SHA256, new Pins(Tokens.Pin));
        // RSA signatures must verify with PKCS#1 v1.5 padding.
        Assert.True(token.Rsa.GetRSAPublicKey()!.VerifyData(Data, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var ec = route.Sign(Entry(route, token.Ec), Data, HashAlgorithmName.SHA256, new Pins(Tokens.Pin));
        // EC signatures must come back DER-encoded, not as raw concatenated r and s.
        Assert.True(token.Ec.GetECDsaPublicKey()!.VerifyData(Data, ec, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }

    [Fact]
    public void AWrongPinAndACancelledPromptAreToldApart()
    {
        var route = token.Route();
        var entry = Entry(route, token.Rsa);
        // "0000" differs from the token PIN set in Tokens, so login fails and must surface as
        // PinIncorrect.
        var wrong = Assert.Throws<SignException>(() => route.Sign(entry, Data, HashAlgorithmName.SHA256, new Pins("0000")));
        Assert.Equal(SignError.PinIncorrect, wrong.Error);
        // A prompt that returns null must surface as Cancelled, not as a PIN error.
        var cancelled = Assert.Throws<SignException>(() => route.Sign(entry, Data, HashAlgorithmName.SHA256, new Pins([null])));
        Assert.Equal(SignError.Cancelled, cancelled.Error);
    }

    [Fact]
    public void SignManyAsksForThePinOnce()
    {
        var route = token.Route();
        var pins = new Pins(Tokens.Pin);
        byte[][] data = ["a"u8.ToArray(), "b"u8.ToArray(), "c"u8.ToArray()];
        // Three items are signed in one call with one prompt; Zip pairs each input with the
        // signature at the same index, so the route must keep their order.
        var signatures = ((IKeyRoute)route).SignMany(Entry(route, token.Ec), data, HashAlgorithmName.SHA384, pins);
        Assert.Equal(1, pins.Asked);
        Assert.All(data.Zip(signatures), p => Assert.True(token.Ec.GetECDsaPublicKey()!.VerifyData(
            p.First, p.Second, HashAlgorithmName.SHA384, DSASignatureFormat.Rfc3279DerSequence)));
    }

    [Fact]
    public void TheNssRouteListsAndSignsFromAFirefoxProfile()
    {
        var cert = Tokens.Certificate("Nina Kos", ec: false);
        // The NSS database folder serves as a profile root, and its password takes the place of a
        // PIN.
        var options = new HelperOptions { FirefoxProfileRoots = { Tokens.Nss(cert, "geslo12") } };
        var route = new Pkcs11Route("nss", () => ModuleDiscovery.NssSources(options));
        var entry = Entry(route, cert);
        var pins = new Pins("geslo12");
        var signature = route.Sign(entry, Data, HashAlgorithmName.SHA256, pins);
        Assert.Equal(1, pins.Asked);
        Assert.True(cert.GetRSAPublicKey()!.VerifyData(Data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    [Fact]
    public void LoginFailuresBecomeActionableErrors()
    {
        // LoginFailure maps a login return code plus the token flags to an error. The final-try
        // flag gives one try left, the locked flag turns a wrong PIN into PinBlocked, and a
        // missing token gives DeviceMissing.
        var wrong = Pkcs11Route.LoginFailure(Pkcs11Module.CKR_PIN_INCORRECT, Pkcs11Module.CKF_USER_PIN_FINAL_TRY);
        Assert.Equal((SignError.PinIncorrect, (int?)1), (wrong.Error, wrong.TriesLeft));
        Assert.Equal(SignError.PinBlocked, Pkcs11Route.LoginFailure(Pkcs11Module.CKR_PIN_INCORRECT, Pkcs11Module.CKF_USER_PIN_LOCKED).Error);
        Assert.Equal(SignError.DeviceMissing, Pkcs11Route.LoginFailure(Pkcs11Module.CKR_TOKEN_NOT_PRESENT, 0).Error);
        // BeforeLogin reports a locked PIN before any login is tried, but a merely low count gives
        // null and lets login go ahead.
        Assert.NotNull(Pkcs11Route.BeforeLogin(Pkcs11Module.CKF_USER_PIN_LOCKED));
        Assert.Null(Pkcs11Route.BeforeLogin(Pkcs11Module.CKF_USER_PIN_COUNT_LOW));
    }
}
