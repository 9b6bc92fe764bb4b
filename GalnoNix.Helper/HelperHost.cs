using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GalnoNix.Core;
using GalnoNix.Core.Ui;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using GalnoNix.Core.Routes;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;

namespace GalnoNix.Helper;

/// <summary>
/// The PKI Assistant's HTTP API.
/// Every state-changing request has to show a confirmation window before it runs, so
/// the Assistant is never able to sign on its own.
/// </summary>
public sealed class HelperHost
{
    public const string Name = Brand.Product;

    public const int MaxBody = 64 * 1024;

    public const int MaxBatch = 500;

    public static readonly string Version =
        typeof(HelperHost).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>What the settings window shows: the release number with the build it was cut from.</summary>
    public static readonly string DisplayVersion =
        BuildVersion.Format(Version, BuildVersion.FromAssembly(typeof(HelperHost).Assembly));

    private readonly HelperOptions options;
    private readonly IReadOnlyList<IKeyRoute> routes;
    private readonly IConfirmer confirmer;
    private readonly IPinPrompt pin;
    private readonly string dataDir;
    private readonly Action<string> log;

    /// <summary>What was listed, by id, so signing uses the certificate the user was shown.</summary>
    private readonly ConcurrentDictionary<string, CertificateEntry> _known = new();
    private readonly ConcurrentDictionary<string, List<CertificateEntry>> _alternates = new();
    private readonly SemaphoreSlim _dialog = new(1, 1);

    public HelperHost(HelperOptions options, IReadOnlyList<IKeyRoute> routes, IConfirmer confirmer,
        IPinPrompt pin, string dataDir, Action<string> log, TimeProvider? time = null)
    {
        this.options = options;
        this.routes = routes;
        this.confirmer = confirmer;
        this.pin = pin;
        this.dataDir = dataDir;
        this.log = log;
        Sessions = new SignSessions(time ?? TimeProvider.System);
        Recent = new RecentSignatures(dataDir, time ?? TimeProvider.System);
        Choices = new ChoiceSessions(time ?? TimeProvider.System);
    }

    public SignSessions Sessions { get; }

    public RecentSignatures Recent { get; }

    public ChoiceSessions Choices { get; }

    public void Map(WebApplication app)
    {
        app.Use(async (ctx, next) =>
        {
            string origin = ctx.Request.Headers.Origin.ToString();
            var decision = Decide(origin);
            string path = ctx.Request.Path.Value ?? "";
            bool discovery = path is "/v1/hello" or "/v1/pair";

            // An unpaired origin may still reach /v1/hello and /v1/pair, so a page can discover
            // the helper and ask to pair; every other path answers 403 with "not_paired", and a
            // denied origin gets a bare 403 with no body.
            if (decision == OriginDecision.Refused || (decision == OriginDecision.NeedsPairing && !discovery))
            {
                ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                if (decision == OriginDecision.NeedsPairing)
                {
                    await ctx.Response.WriteAsJsonAsync(new { error = "not_paired" });
                }
                return;
            }

            // The normalised origin is what later handlers read from ctx.Items, so pairing,
            // consent and choice sessions all compare against this one form rather than the raw
            // header.
            string allowed = OriginPolicy.Normalise(origin);
            ctx.Response.Headers.AccessControlAllowOrigin = allowed;
            ctx.Response.Headers.Vary = "Origin";

            // Preflight requests end here, after the origin check, so a denied or unknown origin
            // never receives CORS headers it could use.
            if (HttpMethods.IsOptions(ctx.Request.Method))
            {
                ctx.Response.Headers.AccessControlAllowMethods = "GET, POST";
                ctx.Response.Headers.AccessControlAllowHeaders = "content-type";
                ctx.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
                ctx.Response.Headers.AccessControlMaxAge = "600";
                ctx.Response.StatusCode = StatusCodes.Status204NoContent;
                return;
            }

            // Small as everything is, a page that sends megabytes is not one we pair with.
            if (ctx.Request.ContentLength is > MaxBody)
            {
                ctx.Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
                return;
            }

            // Handlers cast this item with the null-forgiving operator; any route added without
            // passing through this middleware would throw there.
            ctx.Items["origin"] = allowed;
            await next();
        });

        app.MapGet("/v1/hello", (HttpContext ctx) => Results.Json(new
        {
            protocol = new[] { 1, 1 },
            client = Name,
            version = Version,
            os = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux",
            arch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            routes = routes.Select(r => r.Name),
            features = confirmer is IChooser ? new[] { "result", "choose", "batch" } : new[] { "result", "batch" },
            paired = Decide(ctx.Request.Headers.Origin) == OriginDecision.Allowed
        }));

        app.MapPost("/v1/pair", (HttpContext ctx) =>
        {
            string origin = (string)ctx.Items["origin"]!;
            if (Decide(origin) == OriginDecision.Allowed)
            {
                return Results.Json(new { paired = true });
            }

            // Wait(0) never queues: if any window is already open the request is answered "busy"
            // at once instead of stacking dialogs behind the first one.
            if (!_dialog.Wait(0))
            {
                return Error(null, "busy", StatusCodes.Status409Conflict);
            }

            PairAnswer answer;
            try
            {
                answer = confirmer.AskPairing(origin);
            }
            finally
            {
                // Released before the settings are written, so a slow save never keeps other
                // requests answered with "busy".
                _dialog.Release();
            }

            // Block is recorded and saved before the not-allowed answer below, so a blocked origin
            // is denied by the policy from the next request on.
            if (answer == PairAnswer.Block)
            {
                // Every read and write of options takes this lock, because requests run
                // concurrently and the settings object is shared and saved to disk.
                lock (options)
                {
                    SiteList.Block(options, origin);
                    options.Save(dataDir);
                }
                log("blocked " + origin);
            }

            // Any answer other than Allow, including a closed window, leaves the origin unpaired
            // without blocking it.
            if (answer != PairAnswer.Allow)
            {
                return Results.Json(new { paired = false });
            }

            lock (options)
            {
                options.AllowedOrigins.Add(origin);
                options.Save(dataDir);
            }

            log("paired " + origin);
            return Results.Json(new { paired = true });
        });

        app.MapPost("/v1/certificates", (HttpContext ctx, CertificatesRequest? req) =>
        {
            string origin = (string)ctx.Items["origin"]!;

            // The list holds every certificate on the card, including the work ones the page
            // is not supposed to see. Listing takes its own consent unless the site is on
            // the allow list.
            if (!HasListingConsent(origin))
            {
                if (!_dialog.Wait(0))
                {
                    return Error(null, "busy", StatusCodes.Status409Conflict);
                }

                bool allowed;
                try
                {
                    allowed = confirmer.ConfirmListing(origin);
                }
                finally
                {
                    _dialog.Release();
                }

                if (!allowed)
                {
                    log("certificate list refused by user for " + origin);
                    return Results.Json(new { certificates = Array.Empty<object>(), declined = true });
                }

                // Consent is remembered per origin, so the listing window is shown once; later
                // list requests from the same site skip it.
                lock (options)
                {
                    options.ListingConsentOrigins.Add(origin);
                    options.Save(dataDir);
                }
            }

            // A request with no body falls back to the defaults: no issuer filter, expired
            // certificates left out.
            return Results.Json(new { certificates = ListCertificates(req ?? new CertificatesRequest(null, null, false, null)) });
        });

        app.MapPost("/v1/choose", (HttpContext ctx, ChooseBody req) =>
            Choose((string)ctx.Items["origin"]!, req));

        app.MapPost("/v1/sign", (HttpContext ctx, SignRequest req) =>
            Sign((string)ctx.Items["origin"]!, req));

        app.MapPost("/v1/result", (HttpContext ctx, ResultRequest req) =>
        {
            if (string.IsNullOrEmpty(req.SessionId))
            {
                return Error(null, "invalid_request", StatusCodes.Status400BadRequest);
            }

            // Outcomes are tied to the origin that reports them; a second report for the same
            // session is refused as a conflict.
            return Sessions.Report(req.SessionId, (string)ctx.Items["origin"]!, req.Outcome, req.Message) switch
            {
                ResultReport.Ok => Results.Json(new { ok = true }),
                ResultReport.Invalid => Error(null, "invalid_request", StatusCodes.Status400BadRequest),
                ResultReport.Repeated => Error(null, "already_reported", StatusCodes.Status409Conflict),
                _ => Error(null, "unknown_session", StatusCodes.Status404NotFound)
            };
        });

        // The list of recently signed documents is what has a signature to write its
        // result next to.
        Sessions.Reported += (id, r) => Recent.SetOutcome(id, r.Outcome);
    }

    /// <summary>The origin policy, read under the options lock that pairing and blocking write under.</summary>
    private OriginDecision Decide(string origin)
    {
        lock (options)
        {
            return OriginPolicy.Decide(origin, options);
        }
    }

    /// <summary>Consent to be shown the full list.</summary>
    private bool HasListingConsent(string origin)
    {
        lock (options)
        {
            // The allow-list only grants listing when it is switched on, while an explicit consent
            // counts regardless; stored origins are normalised before comparing because they may
            // have been saved in another form.
            return (options.AllowListEnabled && OriginPolicy.Decide(origin, options) == OriginDecision.Allowed)
                || options.ListingConsentOrigins.Any(o => OriginPolicy.Normalise(o) == origin);
        }
    }

    public List<object> ListCertificates(CertificatesRequest req)
    {
        var now = DateTime.UtcNow;
        KeyUsageMode mode;
        lock (options)
        {
            mode = KeyUsagePolicy.Effective(options.SigningKeyUsage, req.KeyUsage);
        }

        var seen = new HashSet<string>();
        var result = new List<object>();

        foreach (var route in routes)
        {
            IEnumerable<CertificateEntry> entries;
            try
            {
                entries = route.List();
            }
            catch (Exception ex)
            {
                log($"{route.Name}: list failed: {ex.Message}");
                continue;
            }

            foreach (var entry in entries)
            {
                var cert = entry.Certificate;
                if (!CertificateFilter.IsSigningCandidate(cert, req.IncludeExpired, now, mode))
                {
                    continue;
                }

                // Issuers are matched by exact distinguished-name string, so a differently
                // formatted issuer name is filtered out.
                if (req.Issuers is { Count: > 0 } && !req.Issuers.Contains(cert.Issuer))
                {
                    continue;
                }

                // The first route to report a thumbprint wins and is what the page sees; later
                // copies of the same certificate are only kept as signing fallbacks.
                if (!seen.Add(entry.Thumbprint))
                {
                    Alternate(entry);
                    continue;
                }

                // Entries are added and never removed, so an id stays signable for as long as the
                // process runs even if the card is later taken out; the sign routes will then
                // report the device missing.
                _known[entry.Id] = entry;
                result.Add(Describe(entry));
            }
        }

        return result;
    }

    /// <summary>
    /// Asks the user to pick a certificate, so the page does not have to get a PIN right on
    /// the first try. Nothing is signed here: the choice stands for the signature themselves,
    /// so the PIN is asked once, not twice.
    /// </summary>
    public IResult Choose(string origin, ChooseBody r)
    {
        if (confirmer is not IChooser chooser)
        {
            return Error(r.RequestId, "not_supported", StatusCodes.Status404NotFound);
        }

        var label = SanitiseLabel(r.DocumentLabel ?? "");
        string? hash = null;
        if (r.DocumentSha256 is { } raw)
        {
            // The hash must be exactly 64 hex digits, the length of a SHA-256 digest in hex; case
            // is then folded so later comparisons match.
            if (raw.Length != 64 || !raw.All(Uri.IsHexDigit))
            {
                return Error(r.RequestId, "invalid_request", StatusCodes.Status400BadRequest);
            }

            hash = raw.ToLowerInvariant();
        }

        // A follow-up choice may only continue a session this same origin owns.
        if (label.Length == 0 || (r.After != null && !Choices.Owns(r.After, origin)))
        {
            return Error(r.RequestId, "invalid_request", StatusCodes.Status400BadRequest);
        }

        if (!_dialog.Wait(0))
        {
            return Error(r.RequestId, "busy", StatusCodes.Status409Conflict);
        }

        // One list, computed once: what the user is shown is what they can pick.
        var sessionId = Sessions.Open(origin);
        var offered = new Dictionary<string, CertificateEntry>();
        string? chosen = null;
        try
        {
            chosen = chooser.Choose(new ChooseRequest(
                origin, label, Fingerprint.Format(hash), sessionId, r.After),
                () => { (var certOptions, offered) = CertificateOptions(r.Issuers, r.KeyUsage); return certOptions; });
        }
        finally
        {
            _dialog.Release();
        }

        // Only ids that passed every filter count, so an id the picker showed greyed out, or one
        // not shown at all, cannot be picked.
        if (chosen == null || !offered.TryGetValue(chosen, out var entry))
        {
            log("choose cancelled by user for " + origin);
            return Error(r.RequestId, "cancelled");
        }

        // From here the sign request looks the same as if the user had just clicked Sign.
        Choices.Add(sessionId, origin, label, entry.Id, hash);
        log($"certificate chosen for {origin}: {entry.Id}");
        return Results.Json(new { requestId = r.RequestId, sessionId, certificate = Describe(entry) });
    }

    /// <summary>
    /// The card's certificates that the picker will let the user choose: the same visibility
    /// rule as the page-facing list, with the reason filled in for the rest.
    /// </summary>
    public (List<CertOption> options, Dictionary<string, CertificateEntry> offered) CertificateOptions(
        List<string>? issuers, string? requestKeyUsage)
    {
        var now = DateTime.UtcNow;
        KeyUsageMode mode;
        lock (options)
        {
            mode = KeyUsagePolicy.Effective(options.SigningKeyUsage, requestKeyUsage);
        }

        var seen = new HashSet<string>();
        var list = new List<CertOption>();
        var offered = new Dictionary<string, CertificateEntry>();
        foreach (var route in routes)
        {
            IEnumerable<CertificateEntry> entries;
            try
            {
                entries = route.List();
            }
            catch (Exception ex)
            {
                log($"{route.Name}: list failed: {ex.Message}");
                continue;
            }

            foreach (var entry in entries)
            {
                var cert = entry.Certificate;
                // Unlike the page list, unsuitable certificates are still shown, with the reason,
                // so the user can see why one cannot be picked.
                if (!CertificateFilter.Listable(cert))
                {
                    continue;
                }

                if (!seen.Add(entry.Thumbprint))
                {
                    Alternate(entry);
                    continue;
                }

                string? why = CertificateFilter.UnsuitableReason(cert, now, mode);
                // The issuer reason is only set when no other reason applies, so one reason is
                // shown per certificate.
                if (why == null && issuers is { Count: > 0 } && !issuers.Contains(cert.Issuer))
                {
                    why = "izdajatelja ta stran ne sprejema";
                }

                _known[entry.Id] = entry;
                if (why == null)
                {
                    offered[entry.Id] = entry;
                }

                list.Add(new CertOption(
                    entry.Id,
                    cert.GetNameInfo(X509NameType.SimpleName, false),
                    cert.GetNameInfo(X509NameType.SimpleName, true),
                    new DateTimeOffset(cert.NotAfter.ToUniversalTime()),
                    entry.Route is "pkcs11" or "macos-token" ? CertKind.Hardware : CertKind.Store,
                    why));
            }
        }

        return (list, offered);
    }

    /// <summary>A certificate can be readable through several tools at once. The second one
    /// found is kept as a fallback: the chosen route can refuse to sign with it while the
    /// key is, to the route asked first, already in use.</summary>
    private void Alternate(CertificateEntry e)
    {
        _alternates.AddOrUpdate(e.Thumbprint,
            _ => [e],
            (_, list) => list.Any(x => x.Route == e.Route) ? list : [..list, e]);
    }

    private object Describe(CertificateEntry e)
    {
        var cert = e.Certificate;
        return new
        {
            id = e.Id,
            route = e.Route,
            subject = cert.Subject,
            issuer = cert.Issuer,
            serial = cert.SerialNumber,
            validFrom = cert.NotBefore.ToUniversalTime(),
            validTo = cert.NotAfter.ToUniversalTime(),
            keyAlgorithm = CertificateFilter.KeyAlgorithm(cert),
            qualifiedKeyUsage = CertificateFilter.Qualified(cert),
            nonRepudiation = CertificateFilter.NonRepudiation(cert),
            thumbprint = e.Thumbprint,
            certificateBase64 = Convert.ToBase64String(cert.RawData),
            // DER, leaf excluded.
            certificateChain = Chain(cert)
        };
    }

    private List<string> Chain(X509Certificate2 c)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        List<X509Certificate2> local = [];

        // On a Mac it is the Keychain, not the chain engine, that already knows every CA
        // the machine trusts.
        if (OperatingSystem.IsMacOS())
        {
            try
            {
                local = MacSecurityNative.Chain(c.RawData).Select(X509CertificateLoader.LoadCertificate).ToList();
            }
            catch (Exception ex)
            {
                log("chain: keychain lookup failed: " + ex.GetType().Name);
            }
        }
        else
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // Downloads stay enabled so missing intermediates can still be fetched, but each fetch
            // is bounded by the five-second timeout below.
            chain.ChainPolicy.DisableCertificateDownloads = false;
            chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(5);
            try
            {
                chain.Build(c);
                // Skip(1) drops the leaf, matching the page-facing chain which carries CA
                // certificates only.
                local = chain.ChainElements.Skip(1)
                    .Select(e => X509CertificateLoader.LoadCertificate(e.Certificate.RawData))
                    .ToList();
            }
            catch (Exception ex)
            {
                log("chain: X509Chain failed: " + ex.GetType().Name);
            }
        }

        // Whatever the local store did not have is then fetched through AIA. The budget is
        // what is left of the runtime's network budget and is never allowed below zero,
        // so the response cannot miss its own deadline.
        var remaining = IssuerChain.DefaultBudget - sw.Elapsed;
        List<X509Certificate2> ca;
        ChainSource source;
        try
        {
            (ca, source) = IssuerChain.Build(c, local, IssuerChain.HttpFetch,
                budget: remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
        }
        catch (Exception ex)
        {
            // The locally built part is kept: a chain without the CA is rejected downstream,
            // so losing that part would cost the certificate for no reason.
            log("chain: AIA lookup failed: " + ex.GetType().Name);
            (ca, source) = (local, ChainSource.Store);
        }

        log($"chain for {c.GetNameInfo(X509NameType.SimpleName, false)}: " +
            $"{ca.Count} CA certificate(s), source {source}");
        return ca.Select(x => Convert.ToBase64String(x.RawData)).ToList();
    }

    private static IResult Error(string? requestId, string error,
        int status = StatusCodes.Status200OK)
        => Results.Json(new { requestId, error }, statusCode: status);

    /// <summary>
    /// Signs one document once the user has confirmed it, either in the confirmation window
    /// or earlier through a choice made in the picker.
    /// </summary>
    public IResult Sign(string origin, SignRequest r)
    {
        // Batch first: the logic below is for one document and would answer a batch request
        // as a malformed one.
        if (r.Items != null)
        {
            return SignBatch(origin, r);
        }

        var hash = SignedAttributesGuard.ParseHash(r.HashAlgorithm);
        if (r.CertificateId == null
            || r.ToBeSigned == null
            || hash == null
            || r.DocumentSha256 is not { Length: 64 } docHash
            || !docHash.All(Uri.IsHexDigit)
            || string.IsNullOrWhiteSpace(r.DocumentLabel))
        {
            return Error(r.RequestId, "invalid_request", StatusCodes.Status400BadRequest);
        }

        byte[] tbs;
        try
        {
            tbs = Convert.FromBase64String(r.ToBeSigned);
        }
        catch (FormatException)
        {
            return Error(r.RequestId, "invalid_request", StatusCodes.Status400BadRequest);
        }

        if (!_known.TryGetValue(r.CertificateId, out var entry))
        {
            // A page may ask to sign without listing first.
            ListCertificates(new CertificatesRequest(null, null, true, null));
            if (!_known.TryGetValue(r.CertificateId, out entry))
            {
                return Error(r.RequestId, "device_missing");
            }
        }

        // The signed attributes are checked against the document's own certificate before any
        // window is shown, so the user is never asked to confirm bytes that were refused anyway.
        var guard = SignedAttributesGuard.Check(tbs, hash.Value, entry.Certificate.RawData);
        if (guard != null)
        {
            log($"sign refused for {origin}: {guard}");
            return Error(r.RequestId, "invalid_request", StatusCodes.Status400BadRequest);
        }

        var label = SanitiseLabel(r.DocumentLabel);
        if (label.Length == 0)
        {
            return Error(r.RequestId, "invalid_request", StatusCodes.Status400BadRequest);
        }

        // A choice stands in for that dialog: the label and the document are checked against
        // what was shown to the user there, then the choice is spent. One of it answers one
        // signature, so a page that saw the answer cannot sign twice.
        if (r.ChoiceId != null
            && (confirmer is not IChooser || !Choices.Take(r.ChoiceId, origin, label, entry.Id, docHash)))
        {
            log($"sign refused for {origin}: choice does not match");
            return Error(r.RequestId, "invalid_request", StatusCodes.Status400BadRequest);
        }

        if (!_dialog.Wait(0))
        {
            return Error(r.RequestId, "busy", StatusCodes.Status409Conflict);
        }

        try
        {
            var cert = entry.Certificate;
            // With a choice there is no second window: Proceed always reports confirmed.
            bool confirmed = r.ChoiceId != null
                ? Proceed((IChooser)confirmer, r.ChoiceId, docHash)
                : confirmer.ConfirmSign(new ConfirmRequest(origin, label, Fingerprint.Format(docHash),
                    cert.GetNameInfo(X509NameType.SimpleName, false),
                    cert.GetNameInfo(X509NameType.SimpleName, true),
                    new DateTimeOffset(cert.NotAfter.ToUniversalTime()),
                    entry.Route is "pkcs11" or "macos-token"));
            if (!confirmed)
            {
                log("sign cancelled by user for " + origin);
                return Error(r.RequestId, "cancelled");
            }

            byte[] signature;
            try
            {
                signature = SignOnRoutes(entry, tbs, hash.Value, origin);
            }
            catch (SignException ex)
            {
                log($"sign failed for {origin}: {ex.Error} {ex.Message}" +
                    (ex.TriesLeft is { } n ? $" (tries left {n})" : ""));
                (confirmer as ISignObserver)?.Failed(ex.Error, ex.TriesLeft);
                return Error(r.RequestId, ErrorCode(ex.Error));
            }

            // A signature that does not verify against the certificate's public key is never
            // returned, whatever the route reported.
            if (!Verify(cert, tbs, signature, hash.Value))
            {
                log("signature did not verify with the certificate key");
                return Error(r.RequestId, "failed");
            }

            log($"signed for {origin}: {label} {docHash[..8]} with {entry.Id}");
            // A picked signature has its session already, so the result the page reports can
            // reach it. One looked up from the list has none, and gets a session just so it
            // can hear back about its own signature.
            var sessionId = r.ChoiceId ?? Sessions.Open(origin);
            Recent.Add(sessionId, label, origin);
            (confirmer as ISignObserver)?.Signed(sessionId, origin, entry.Id);
            return Results.Json(new
            {
                requestId = r.RequestId,
                sessionId,
                signature = Convert.ToBase64String(signature),
                format = SignatureFormat.Name(cert, hash.Value)
            });
        }
        finally
        {
            _dialog.Release();
        }
    }

    private static string ErrorCode(SignError e) => e switch
    {
        SignError.Cancelled => "cancelled",
        SignError.PinBlocked => "pin_blocked",
        SignError.PinIncorrect => "pin_incorrect",
        SignError.DeviceMissing or SignError.CertNotFound => "device_missing",
        SignError.PinPerSignature => "pin_per_signature",
        _ => "failed"
    };

    /// <summary>
    /// Several documents under one confirmation and, after several checks, one PIN. The
    /// user confirms the whole batch, so it carries the same guarantee as one signature:
    /// nothing is signed before they accept it.
    /// </summary>
    private IResult SignBatch(string origin, SignRequest r)
    {
        var hash = SignedAttributesGuard.ParseHash(r.HashAlgorithm);
        if (r.CertificateId == null
            || hash == null
            || r.Items is not { Count: > 0 and <= MaxBatch } items
            || r.ChoiceId != null)
        {
            return Error(r.RequestId, "invalid_request", StatusCodes.Status400BadRequest);
        }

        if (!_known.TryGetValue(r.CertificateId, out var entry))
        {
            // Same as for a single signature.
            ListCertificates(new CertificatesRequest(null, null, true, null));
            if (!_known.TryGetValue(r.CertificateId, out entry))
            {
                return Error(r.RequestId, "device_missing");
            }
        }

        // Everything is checked first, before the user is asked.
        var tbsList = new List<byte[]>(items.Count);
        var docs = new List<string>(items.Count);
        // One bad item rejects the whole batch, so the user is never asked about a partial set.
        foreach (var it in items)
        {
            if (it.ToBeSigned == null
                || it.DocumentSha256 is not { Length: 64 } d
                || !d.All(Uri.IsHexDigit))
            {
                return Error(r.RequestId, "invalid_request", StatusCodes.Status400BadRequest);
            }

            var label = SanitiseLabel(it.DocumentLabel ?? "");
            if (label.Length == 0)
            {
                return Error(r.RequestId, "invalid_request", StatusCodes.Status400BadRequest);
            }

            byte[] tbs;
            try
            {
                tbs = Convert.FromBase64String(it.ToBeSigned);
            }
            catch (FormatException)
            {
                return Error(r.RequestId, "invalid_request", StatusCodes.Status400BadRequest);
            }

            var guard = SignedAttributesGuard.Check(tbs, hash.Value, entry.Certificate.RawData);
            if (guard != null)
            {
                log($"batch refused for {origin}: {guard}");
                return Error(r.RequestId, "invalid_request", StatusCodes.Status400BadRequest);
            }

            tbsList.Add(tbs);
            docs.Add(label);
        }

        if (!_dialog.Wait(0))
        {
            return Error(r.RequestId, "busy", StatusCodes.Status409Conflict);
        }

        try
        {
            var cert = entry.Certificate;
            var confirmed = confirmer.ConfirmSign(new ConfirmRequest(origin,
                ConfirmText.Count(items.Count), "",
                cert.GetNameInfo(X509NameType.SimpleName, false),
                cert.GetNameInfo(X509NameType.SimpleName, true),
                new DateTimeOffset(cert.NotAfter.ToUniversalTime()),
                entry.Route is "pkcs11" or "macos-token")
            { Documents = docs });
            if (!confirmed)
            {
                log($"batch cancelled by user for {origin}");
                return Error(r.RequestId, "cancelled");
            }

            IReadOnlyList<byte[]> signatures;
            try
            {
                // Batches do not fall back to alternate routes; a busy key fails the whole batch.
                signatures = routes.First(x => x.Name == entry.Route)
                    .SignMany(entry, tbsList, hash.Value, pin);
            }
            catch (SignException ex)
            {
                log($"batch failed for {origin}: {ex.Error} {ex.Message}");
                (confirmer as ISignObserver)?.Failed(ex.Error, ex.TriesLeft);
                return Error(r.RequestId, ErrorCode(ex.Error));
            }

            // Any one failing signature withholds all of them.
            for (int i = 0; i < signatures.Count; i++)
            {
                if (!Verify(cert, tbsList[i], signatures[i], hash.Value))
                {
                    log($"batch signature {i + 1} did not verify");
                    return Error(r.RequestId, "failed");
                }
            }

            var sessionId = Sessions.Open(origin);
            // The recent list records the batch as one entry under one session, labelled with the
            // count.
            Recent.Add(sessionId, ConfirmText.Count(items.Count), origin);
            (confirmer as ISignObserver)?.Signed(sessionId, origin, entry.Id);
            log($"batch signed for {origin}: {items.Count} documents with {entry.Id}");
            return Results.Json(new
            {
                requestId = r.RequestId,
                sessionId,
                signatures = signatures.Select(Convert.ToBase64String).ToList(),
                format = SignatureFormat.Name(cert, hash.Value)
            });
        }
        finally
        {
            _dialog.Release();
        }
    }

    /// <summary>
    /// Signs on the route the certificate was listed under, and if that route refuses
    /// solely because the key is already in use, on the other route that listed it.
    /// </summary>
    private byte[] SignOnRoutes(CertificateEntry entry, byte[] tbs, HashAlgorithmName hash, string origin)
    {
        try
        {
            return routes.First(x => x.Name == entry.Route).Sign(entry, tbs, hash, pin);
        }
        catch (SignException ex) when (ex.Error is SignError.KeyInUse or SignError.DeviceMissing)
        {
            var alt = _alternates.TryGetValue(entry.Thumbprint, out var list)
                ? list.FirstOrDefault(a => a.Route != entry.Route)
                : null;
            if (alt == null)
            {
                throw;
            }

            log($"sign on {entry.Route} failed ({ex.Message}), trying {alt.Route} for {origin}");
            return routes.First(x => x.Name == alt.Route).Sign(alt, tbs, hash, pin);
        }
    }

    /// <summary>The choice already stands for the user's answer there, so there is nothing
    /// left to click: all that remains is to answer which session the signature belongs to.</summary>
    private static bool Proceed(IChooser chooser, string sessionId, string docHash)
    {
        chooser.Proceed(sessionId, Fingerprint.Format(docHash));
        return true;
    }

    /// <summary>
    /// Cleans the label before it is shown, capped at 200 characters.
    /// </summary>
    public static string SanitiseLabel(string label)
    {
        return TextSafety.Clean(label, 200);
    }

    internal static bool Verify(X509Certificate2 c, byte[] data, byte[] sig, HashAlgorithmName h)
    {
        using RSA? rsa = c.GetRSAPublicKey();
        if (rsa != null)
        {
            return rsa.VerifyData(data, sig, h, RSASignaturePadding.Pkcs1);
        }

        using ECDsa? ec = c.GetECDsaPublicKey();
        return ec != null && ec.VerifyData(data, sig, h, DSASignatureFormat.Rfc3279DerSequence);
    }
}
