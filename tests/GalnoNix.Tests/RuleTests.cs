/*
 * Exercises the helper's rules one at a time: the guard on CMS signed attributes, origin
 * normalising and decisions, key-usage modes, certificate filtering, choice and sign sessions, the
 * site list and the text shown to users. Parts that depend on time take a FakeTimeProvider, so
 * expiry and timeouts are reached by advancing the fake clock instead of waiting. Options objects
 * are built fresh in each test and changed step by step, so later asserts in a test depend on the
 * earlier changes.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GalnoNix.Core;
using GalnoNix.Core.Routes;
using GalnoNix.Core.Ui;
using GalnoNix.Helper;
using Microsoft.Extensions.Time.Testing;

namespace GalnoNix.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// Shared EC certificate whose raw bytes the guard is given as the one certificate the
    /// attributes must name.
    /// </summary>
    private static readonly X509Certificate2 Cert = Tokens.Certificate("Ana Novak", ec: true);

    [Fact]
    public void SignedAttributesMustBindTheChosenCertificateAndNothingElse()
    {
        var digest = SHA256.HashData("doc"u8);
        // Check returns null when the attributes pass and a reason string otherwise; each later
        // case changes one thing from this passing set.
        Assert.Null(SignedAttributesGuard.Check(Cms.SignedAttributes(Cert, digest), HashAlgorithmName.SHA256, Cert.RawData));
        var other = Tokens.Certificate("Eva", ec: true);
        // Attributes built for another certificate are rejected even though the digest is the
        // same.
        Assert.Contains("does not name", SignedAttributesGuard.Check(Cms.SignedAttributes(other, digest), HashAlgorithmName.SHA256, Cert.RawData));
        // A 32-byte SHA-256 digest checked as SHA-384, which expects 48 bytes, fails on length.
        Assert.Contains("length", SignedAttributesGuard.Check(Cms.SignedAttributes(Cert, digest), HashAlgorithmName.SHA384, Cert.RawData));
        // An attribute beyond the expected set is refused.
        Assert.Contains("not allowed", SignedAttributesGuard.Check(
            Cms.SignedAttributes(Cert, digest, ("1.2.840.113549.1.9.5", [0x17, 0x0D, .. "260101000000Z"u8])), HashAlgorithmName.SHA256, Cert.RawData));
        // One zero byte appended after valid DER is caught as trailing data.
        Assert.Equal("trailing data", SignedAttributesGuard.Check([.. Cms.SignedAttributes(Cert, digest), 0], HashAlgorithmName.SHA256, Cert.RawData));
        Assert.StartsWith("not DER", SignedAttributesGuard.Check([1, 2, 3], HashAlgorithmName.SHA256, Cert.RawData));
        // Hash names parse in lower-case hyphenated form; an unsupported algorithm gives null.
        Assert.Equal((HashAlgorithmName?)HashAlgorithmName.SHA384, SignedAttributesGuard.ParseHash("sha-384"));
        Assert.Null(SignedAttributesGuard.ParseHash("md5"));
    }

    [Fact]
    public void OriginsAreNormalisedAndDecided()
    {
        // Scheme and host are lower-cased and the default port 443 is dropped, while a non-default
        // port stays. A value with a path, or the literal "null", gives null.
        Assert.Equal("https://e.si", OriginPolicy.Normalise("HTTPS://E.si:443"));
        Assert.Equal("https://e.si:8443", OriginPolicy.Normalise("https://e.si:8443"));
        Assert.Null(OriginPolicy.Normalise("https://e.si/path"));
        Assert.Null(OriginPolicy.Normalise("null"));
        var o = new HelperOptions { BlockedOrigins = { "https://bad.si" } };
        // Plain http is refused for a public host, and localhost is refused too until Dev is set.
        Assert.Equal(OriginDecision.Refused, OriginPolicy.Decide("http://e.si", o));
        Assert.Equal(OriginDecision.Refused, OriginPolicy.Decide("http://localhost:3000", o));
        o.Dev = true;
        Assert.Equal(OriginDecision.Allowed, OriginPolicy.Decide("http://localhost:3000", o));
        // Blocked entries are matched after normalising, so an upper-case host is still blocked.
        Assert.Equal(OriginDecision.Refused, OriginPolicy.Decide("https://BAD.si", o));
        o.AllowListEnabled = true;
        o.AllowedOrigins.Add("https://good.si:443");
        // The allowed entry was stored with :443 yet matches the bare origin. With the allow list
        // on, an unknown https origin needs pairing rather than being refused.
        Assert.Equal(OriginDecision.Allowed, OriginPolicy.Decide("https://good.si", o));
        Assert.Equal(OriginDecision.NeedsPairing, OriginPolicy.Decide("https://new.si", o));
    }

    [Fact]
    public void KeyUsageIsNeverLoosenedByARequestAgainstAStrictConfig()
    {
        // Unrecognised text falls back to the strict mode.
        Assert.Equal(KeyUsageMode.NonRepudiation, KeyUsagePolicy.Parse("anything"));
        // Effective takes the configured value first and the request second and yields the
        // stricter of the two. A looser request cannot weaken a strict config, a blank request
        // leaves the config as it is, and a strict request tightens a loose config.
        Assert.Equal(KeyUsageMode.NonRepudiation, KeyUsagePolicy.Effective(KeyUsagePolicy.Strict, KeyUsagePolicy.Looser));
        Assert.Equal(KeyUsageMode.DigitalSignatureOrNonRepudiation, KeyUsagePolicy.Effective(KeyUsagePolicy.Looser, " "));
        Assert.Equal(KeyUsageMode.NonRepudiation, KeyUsagePolicy.Effective(KeyUsagePolicy.Looser, KeyUsagePolicy.Strict));
    }

    /// <summary>
    /// Self-signed P-256 certificate with a critical key usage extension and, when ca is set, a
    /// critical CA basic constraint, valid between the two given instants.
    /// </summary>
    private static X509Certificate2 Issued(X509KeyUsageFlags usage, bool ca, DateTimeOffset from, DateTimeOffset to)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=X", key, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509KeyUsageExtension(usage, true));
        if (ca) req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        return req.CreateSelfSigned(from, to);
    }

    [Fact]
    public void CertificatesAreFilteredByRoleUsageAndValidity()
    {
        var now = DateTime.UtcNow;
        var login = Issued(X509KeyUsageFlags.DigitalSignature, false, now.AddDays(-1), now.AddDays(1));
        // A CA certificate that signs certificates is not listed at all.
        Assert.False(CertificateFilter.Listable(Issued(X509KeyUsageFlags.KeyCertSign, true, now.AddDays(-1), now.AddDays(1))));
        // A certificate with only DigitalSignature gets a reason under the NonRepudiation mode and
        // none under the looser mode.
        Assert.Equal("samo za prijavo, ne za podpis", CertificateFilter.UnsuitableReason(login, now, KeyUsageMode.NonRepudiation));
        Assert.Null(CertificateFilter.UnsuitableReason(login, now, KeyUsageMode.DigitalSignatureOrNonRepudiation));
        var expired = Issued(X509KeyUsageFlags.NonRepudiation, false, now.AddDays(-3), now.AddDays(-2));
        Assert.Equal("potekel", CertificateFilter.UnsuitableReason(expired, now, KeyUsageMode.NonRepudiation));
        // With the second argument false an expired certificate is not a candidate; with it true
        // the same certificate still is.
        Assert.False(CertificateFilter.IsSigningCandidate(expired, false, now));
        Assert.True(CertificateFilter.IsSigningCandidate(expired, true, now));
        // A certificate whose validity starts later gets its own reason, distinct from the expired
        // one.
        Assert.Equal("še ne velja", CertificateFilter.UnsuitableReason(
            Issued(X509KeyUsageFlags.NonRepudiation, false, now.AddDays(2), now.AddDays(3)), now, KeyUsageMode.NonRepudiation));
    }

    [Fact]
    public void AChoiceIsTakenOnceByItsOwnOriginWithinItsLifetime()
    {
        var time = new FakeTimeProvider();
        var c = new ChoiceSessions(time);
        // The fingerprint is stored in upper case and later taken in lower case, so the comparison
        // ignores case.
        c.Add("s", "https://e.si", "Pogodba", "pkcs11:ab", "ABCD");
        // Take fails for another origin or a different third argument, and these failed tries do
        // not use the choice up, since the matching Take right after still succeeds.
        Assert.False(c.Take("s", "https://other.si", "Pogodba", "pkcs11:ab", "abcd"));
        Assert.False(c.Take("s", "https://e.si", "Drugo", "pkcs11:ab", "abcd"));
        Assert.True(c.Take("s", "https://e.si", "Pogodba", "pkcs11:ab", "abcd"));
        // A choice can be taken only once.
        Assert.False(c.Take("s", "https://e.si", "Pogodba", "pkcs11:ab", "abcd"));
        c.Add("t", "https://e.si", "Pogodba", "pkcs11:ab", null);
        Assert.True(c.Owns("t", "https://e.si"));
        // One second past Lifetime the session is gone: Owns and Take both fail, even with the
        // same null fingerprint it was added with.
        time.Advance(ChoiceSessions.Lifetime + TimeSpan.FromSeconds(1));
        Assert.False(c.Owns("t", "https://e.si"));
        Assert.False(c.Take("t", "https://e.si", "Pogodba", "pkcs11:ab", null));
    }

    [Fact]
    public async Task SignSessionsTakeOneValidReportFromTheirOriginAndWake()
    {
        var time = new FakeTimeProvider();
        var s = new SignSessions(time);
        var id = s.Open("https://e.si");
        var reported = new List<string>();
        s.Reported += (sid, _) => reported.Add(sid);
        // Both waiters start before any report and both receive the same result.
        var first = s.WaitAsync(id, TimeSpan.FromMinutes(1));
        var second = s.WaitAsync(id, TimeSpan.FromMinutes(1));
        // A report from a foreign origin or for an unknown id is answered Unknown and leaves the
        // session open. Outcome words are case-sensitive, so "Signed" is Invalid.
        Assert.Equal(ResultReport.Unknown, s.Report(id, "https://other.si", "signed", null));
        Assert.Equal(ResultReport.Unknown, s.Report("nope", "https://e.si", "signed", null));
        Assert.Equal(ResultReport.Invalid, s.Report(id, "https://e.si", "Signed", null));
        // The first valid report wins; later reports are Repeated and do not change what the
        // waiters receive.
        Assert.Equal(ResultReport.Ok, s.Report(id, "https://e.si", "revoked", "preklican"));
        Assert.Equal(ResultReport.Repeated, s.Report(id, "https://e.si", "signed", null));
        Assert.Equal(new SignResult(SignOutcome.Revoked, "preklican"), await first);
        Assert.Equal(SignOutcome.Revoked, (await second)!.Outcome);
        // Reported fired once, for the one accepted report.
        Assert.Equal([id], reported);
        // With no report, a waiter gets null once the fake clock reaches its timeout.
        var silent = s.WaitAsync(s.Open("https://e.si"), TimeSpan.FromMinutes(1));
        time.Advance(TimeSpan.FromMinutes(1));
        Assert.Null(await silent);
    }

    [Fact]
    public void SiteListShowsRemovesAndBlocks()
    {
        // One origin is both allowed and consented to listing, yet appears once in Entries;
        // blocked origins come out as Denied after the allowed ones.
        var o = new HelperOptions
        {
            AllowedOrigins = { "https://a.si", "https://b.si" },
            ListingConsentOrigins = { "https://a.si" },
            BlockedOrigins = { "https://x.si" },
        };
        Assert.Equal([new("https://a.si", SiteStatus.Allowed), new("https://b.si", SiteStatus.Allowed), new SiteEntry("https://x.si", SiteStatus.Denied)],
            SiteList.Entries(o));
        // Remove drops the origin from both the allowed and the listing-consent lists.
        SiteList.Remove(o, "https://a.si");
        Assert.DoesNotContain("https://a.si", o.AllowedOrigins.Concat(o.ListingConsentOrigins));
        // Block moves an origin from allowed to blocked: allowed goes from 1 to 0 and blocked from
        // 1 to 2, and the origin is then refused.
        SiteList.Block(o, "https://b.si");
        Assert.Equal((0, 2), (o.AllowedOrigins.Count, o.BlockedOrigins.Count));
        Assert.Equal(OriginDecision.Refused, OriginPolicy.Decide("https://b.si", o));
    }

    [Fact]
    public void TextIsCleanedAndCountsAreWordedInSlovene()
    {
        // Clean trims the text, drops the right-to-left override U+202E and the control character
        // U+0007, and turns the no-break space into a plain space.
        Assert.Equal("Pogodba 1.pdf", TextSafety.Clean("  Pogodba\u202E\u00A01.pdf\u0007 "));
        // The limit counts UTF-16 units, and the bold letter takes two of them. A limit of 3
        // therefore cuts before it rather than splitting the pair, and a limit of 4 keeps it.
        Assert.Equal("ab", TextSafety.Clean("ab𝐀", 3));
        Assert.Equal("ab𝐀", TextSafety.Clean("ab𝐀", 4));
        // Format upper-cases the hex, groups it in fours and keeps only the first eight
        // characters; any non-hex character gives null.
        Assert.Equal("AB12 CD34", Fingerprint.Format("ab12cd34ef"));
        Assert.Null(Fingerprint.Format("ab12cd3x"));
        // Slovene plural forms: 1 and 101 share a form, and 5 and 112 share another, so the form
        // follows the end of the number, not its size.
        Assert.Equal(["1 dokument", "2 dokumenta", "4 dokumenti", "5 dokumentov", "101 dokument", "112 dokumentov"],
            new[] { 1, 2, 4, 5, 101, 112 }.Select(ConfirmText.Count));
    }
}
