/*
 * Extends a leaf's chain first from local certificates through ChainLinker.Link, then over HTTP(S)
 * by following the tip certificate's CA-Issuers URIs and accepting a fetched certificate only once
 * ChainLinker.Signed confirms it issued the tip. Each successful fetch also feeds the pool, so
 * Link can continue locally above the fetched issuer. Responses that parse to at least one
 * certificate go into a process-wide cache keyed by absolute URI, kept until ClearCache. Build
 * reports whether the local pool, the network, both or neither contributed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GalnoNix.Core.Routes;

/// <summary>
/// Complete a leaf's chain toward a trust anchor from local candidates, then — honoring each
/// certificate's AIA CA-Issuer pointer — from the network. Remote hops are appended only after
/// the next is confirmed to link.
/// </summary>
public static class IssuerChain
{
    public const int MaxAiaLevels = 5;
    public static readonly TimeSpan DefaultBudget = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Only non-empty parse results are stored, so a URI that failed is fetched again on the next
    /// call.
    /// </summary>
    private static readonly ConcurrentDictionary<string, X509Certificate2[]> Cache = new();

    /// <summary>
    /// The timeout passed in is whatever remains of Build's budget at that moment.
    /// </summary>
    public delegate byte[]? Fetcher(Uri uri, TimeSpan timeout);

    public static void ClearCache() => Cache.Clear();

    public static (List<X509Certificate2> Chain, ChainSource Source) Build(
        X509Certificate2 leaf,
        IEnumerable<X509Certificate2> local,
        Fetcher? fetch,
        TimeSpan? budget = null)
    {
        var pool = local.ToList();
        var chain = ChainLinker.Link(leaf, pool);
        bool fromLocal = chain.Count > 0;
        bool fromNetwork = false;

        // The network walk resumes from the last certificate the local pool could link, or from
        // the leaf if none linked.
        var current = chain.Count > 0 ? chain[^1] : leaf;
        var sw = Stopwatch.StartNew();
        var total = budget ?? DefaultBudget;
        int levels = 0;

        // Each round adds one fetched issuer plus anything the pool links above it; no new round
        // starts once the chain holds 8 certificates.
        while (fetch is not null && !SelfIssued(current) &&
               levels < MaxAiaLevels && chain.Count < 8)
        {
            X509Certificate2? issuer = null;
            foreach (var uri in CaIssuerUris(current))
            {
                // The budget spans all URIs and rounds: with the default 10 s, a first fetch
                // taking 7 s leaves 3 s for everything after it.
                var left = total - sw.Elapsed;
                if (left <= TimeSpan.Zero) break;

                // A cached URI skips the fetcher but is still reached only after the budget check
                // above.
                var certs = Cache.TryGetValue(uri.AbsoluteUri, out var cached)
                    ? cached
                    : FetchAndParse(fetch, uri, left);

                issuer = certs.FirstOrDefault(c =>
                    c.SubjectName.RawData.AsSpan().SequenceEqual(current.IssuerName.RawData)
                    && !c.RawData.AsSpan().SequenceEqual(current.RawData)
                    && ChainLinker.Signed(current, c));
                if (issuer is not null)
                {
                    // The whole response joins the pool, so the other certificates of a PKCS#7
                    // bundle can link further up without more fetches.
                    pool.AddRange(certs);
                    break;
                }
            }

            // A round counts toward MaxAiaLevels whether or not it found an issuer.
            levels++;
            if (issuer is null || chain.Any(x => x.RawData.AsSpan().SequenceEqual(issuer.RawData)))
                break;

            chain.Add(issuer);
            fromNetwork = true;
            // Link never returns issuer itself, so this appends only certificates above it, minus
            // any already in the chain.
            var intermediates = ChainLinker.Link(issuer, pool)
                .Where(r => !chain.Any(x => x.RawData.AsSpan().SequenceEqual(r.RawData)))
                .ToList();
            chain.AddRange(intermediates);
            current = chain[^1];
        }

        // For example, two local intermediates plus one fetched root gives StoreAndAia; a leaf
        // that links nothing gives None with an empty chain.
        var src = (fromLocal, fromNetwork) switch
        {
            (true, true) => ChainSource.StoreAndAia,
            (true, false) => ChainSource.Store,
            (false, true) => ChainSource.Aia,
            _ => ChainSource.None,
        };
        return (chain, src);
    }

    private static X509Certificate2[] FetchAndParse(Fetcher fetch, Uri uri, TimeSpan timeout)
    {
        byte[]? body;
        // Any exception from the fetcher counts as a miss.
        try { body = fetch(uri, timeout); }
        catch (Exception) { body = null; }
        if (body is null) return [];

        var certs = Parse(body);
        if (certs.Length > 0) Cache[uri.AbsoluteUri] = certs;
        return certs;
    }

    public static bool SelfIssued(X509Certificate2 c) =>
        c.SubjectName.RawData.AsSpan().SequenceEqual(c.IssuerName.RawData);

    /// <summary>CA-Issuer URIs of the AIA extension, ordered, invalid or non-URI entries skipped.</summary>
    public static List<Uri> CaIssuerUris(X509Certificate2 c)
    {
        var result = new List<Uri>();
        foreach (var ext in c.Extensions)
        {
            if (ext.Oid?.Value != "1.3.6.1.5.5.7.1.1") continue;
            // A malformed AIA extension is skipped without dropping URIs already taken from
            // another AIA extension.
            try
            {
                var aia = new X509AuthorityInformationAccessExtension(ext.RawData, ext.Critical);
                // Extension order is kept because Build tries the URIs in turn; schemes other than
                // http and https are dropped.
                foreach (var u in aia.EnumerateCAIssuersUris())
                    if (Uri.TryCreate(u, UriKind.Absolute, out var uri) &&
                        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                        result.Add(uri);
            }
            catch (Exception ex) when (ex is CryptographicException or AsnContentException) { }
        }
        return result;
    }

    /// <summary>Split a fetched body into certificates. Empty on anything unparseable.</summary>
    public static X509Certificate2[] Parse(byte[] body)
    {
        // A body holding a single certificate is tried first; failure falls through to PKCS#7.
        try { return [X509CertificateLoader.LoadCertificate(body)]; }
        catch (CryptographicException) { }

        // A PEM block labelled PKCS7 is unwrapped; any other body is taken as raw PKCS#7.
        var der = Pem(body, "PKCS7") ?? body;
        try
        {
            return Pkcs7Certificates(der).Select(d => X509CertificateLoader.LoadCertificate(d)).ToArray();
        }
        catch (Exception ex) when (ex is AsnContentException or CryptographicException)
        {
            return [];
        }
    }

    private static byte[]? Pem(byte[] body, string label)
    {
        try
        {
            var text = System.Text.Encoding.ASCII.GetString(body);
            // Only the first PEM block is examined, and its label must match exactly, case
            // included.
            if (!PemEncoding.TryFind(text.AsSpan(), out var f) ||
                !text[f.Label].Equals(label, StringComparison.Ordinal)) return null;
            return Convert.FromBase64String(text[f.Base64Data]);
        }
        catch (FormatException) { return null; }
    }

    private static List<byte[]> Pkcs7Certificates(byte[] der)
    {
        // BER rules also accept DER input.
        var outer = new AsnReader(der, AsnEncodingRules.BER).ReadSequence();
        var oid = outer.ReadObjectIdentifier();
        if (oid != "1.2.840.113549.1.7.2") throw new AsnContentException("not signedData");

        var signedData = outer.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true));
        var sd = signedData.ReadSequence();
        // These fields are read only to advance the reader to the optional certificates.
        sd.ReadInteger();                 // version
        sd.ReadSetOf(skipSortOrderValidation: false);   // digestAlgorithms
        sd.ReadSequence();                // encapContentInfo

        var certs = new List<byte[]>();
        var inSet = new Asn1Tag(TagClass.ContextSpecific, 0, true);
        // The certificates set is optional; without it the result is empty and Parse returns no
        // certificates.
        if (sd.HasData && sd.PeekTag().HasSameClassAndValue(inSet))
        {
            // Each element is copied as its full encoding so LoadCertificate receives standalone
            // DER.
            var set = sd.ReadSetOf(skipSortOrderValidation: false, expectedTag: inSet);
            while (set.HasData) certs.Add(set.ReadEncodedValue().ToArray());
        }
        return certs;
    }

    /// <summary>Plain HTTP is always allowed; HTTPS only when not on macOS.</summary>
    public static bool MayFetch(Uri uri, bool mac) =>
        uri.Scheme == Uri.UriSchemeHttp
        || (uri.Scheme == Uri.UriSchemeHttps && !mac);

    /// <summary>
    /// One client serves every fetch; redirects are followed only off macOS, up to three.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = !OperatingSystem.IsMacOS(),
        MaxAutomaticRedirections = 3,
    })
    {
        // Infinite because each request carries its own cancellation deadline.
        Timeout = Timeout.InfiniteTimeSpan,
    };

    /// <summary>Blocking GET with a total deadline; <c>null</c> rather than a throw for any failure.</summary>
    public static byte[]? HttpFetch(Uri uri, TimeSpan timeout)
    {
        if (!MayFetch(uri, OperatingSystem.IsMacOS())) return null;
        try
        {
            var t = HttpFetchAsync(uri, timeout);
            // The extra 200 ms lets the token's cancellation surface first; a task still running,
            // or any exception from Wait or Result, yields null.
            return t.Wait(timeout + TimeSpan.FromMilliseconds(200)) ? t.Result : null;
        }
        catch (Exception) { return null; }
    }

    private static async Task<byte[]?> HttpFetchAsync(Uri uri, TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        // ResponseHeadersRead lets the status and size checks run before the body is downloaded.
        using var resp = await Http
            .GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cts.Token)
            .ConfigureAwait(false);

        // The URI reached after redirects is rechecked, so a redirect cannot end on a scheme
        // MayFetch rejects.
        var final = resp.RequestMessage?.RequestUri;
        // A declared length over 1,000,000 bytes is rejected early; a missing length passes here
        // and is bounded in the read loop.
        if (!resp.IsSuccessStatusCode ||
            resp.Content.Headers.ContentLength > 1_000_000 ||
            final is null || !MayFetch(final, OperatingSystem.IsMacOS()))
            return null;

        await using var s = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
        using var ms = new MemoryStream();
        var buf = new byte[16 * 1024];
        int n;
        while ((n = await s.ReadAsync(buf, cts.Token).ConfigureAwait(false)) > 0)
        {
            ms.Write(buf, 0, n);
            // The cap holds while reading: a body without Content-Length that grows to 1,000,016
            // bytes is dropped at that chunk.
            if (ms.Length > 1_000_000) return null;
        }
        return ms.ToArray();
    }
}
