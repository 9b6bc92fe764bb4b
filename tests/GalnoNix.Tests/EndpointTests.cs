using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace GalnoNix.Tests;

public sealed class EndpointTests(OpenHelper h) : IClassFixture<OpenHelper>
{
    [Fact]
    public async Task HelloAnswersWithTheRoutes()
    {
        var (status, body) = await h.Send(HttpMethod.Get, "/v1/hello", "https://example.si");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("TintaSign", (string?)body!["client"]);
        Assert.Contains("pkcs11", body["routes"]!.AsArray().Select(r => (string?)r));
    }

    [Fact]
    public async Task PlainHttpAndBlockedOriginsAreRefused()
    {
        Assert.Equal(HttpStatusCode.Forbidden, (await h.Send(HttpMethod.Get, "/v1/hello", "http://example.si")).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await h.Post("/v1/certificates", "https://blocked.example.si")).Status);
    }

    [Fact]
    public async Task ListingNeedsConsentOnTheTerminal()
    {
        h.Answer("n");
        var (_, declined) = await h.Post("/v1/certificates", "https://no.example.si");
        Assert.True((bool?)declined!["declined"]);
        h.Answer("d");
        var (status, listed) = await h.Post("/v1/certificates", "https://yes.example.si");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(Convert.ToBase64String(h.Cert.RawData), (string?)listed!["certificates"]![0]!["certificateBase64"]);
    }

    private async Task<string> CertificateId(string origin)
    {
        h.Answer("d");
        return (string)(await h.Post("/v1/certificates", origin)).Body!["certificates"]![0]!["id"]!;
    }

    /// <summary>Lists (with consent), then signs one document, confirmed with the PIN.</summary>
    private async Task<(HttpStatusCode Status, System.Text.Json.Nodes.JsonNode? Body, byte[] Tbs)> SignOne(string origin, byte[] doc, string label)
    {
        var id = await CertificateId(origin);
        var tbs = h.SignedAttributes(doc);
        h.Answer("d", Tokens.Pin);
        var (status, body) = await h.Post("/v1/sign", origin, new
        {
            certificateId = id, hashAlgorithm = "SHA-256", toBeSigned = Convert.ToBase64String(tbs),
            documentSha256 = Convert.ToHexString(SHA256.HashData(doc)), documentLabel = label,
        });
        return (status, body, tbs);
    }

    [Fact]
    public async Task OneDocumentIsSignedAfterConfirmAndPin()
    {
        var (status, body, tbs) = await SignOne("https://sign.example.si", "pogodba"u8.ToArray(), "Pogodba.pdf");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(h.Verifies(tbs, (string?)body!["signature"]));
    }

    [Fact]
    public async Task ABatchOfTwoIsSignedUnderOnePin()
    {
        var id = await CertificateId("https://batch.example.si");
        byte[][] docs = ["a"u8.ToArray(), "b"u8.ToArray()];
        var tbs = docs.Select(h.SignedAttributes).ToList();
        h.Answer("d", Tokens.Pin);
        var (_, body) = await h.Post("/v1/sign", "https://batch.example.si", new
        {
            certificateId = id, hashAlgorithm = "SHA-256",
            items = docs.Select((d, i) => new
            {
                toBeSigned = Convert.ToBase64String(tbs[i]),
                documentSha256 = Convert.ToHexString(SHA256.HashData(d)), documentLabel = $"{i}.pdf",
            }),
        });
        var signatures = body!["signatures"]!.AsArray().Select(s => (string?)s).ToList();
        Assert.Equal(2, signatures.Count);
        Assert.All(tbs.Zip(signatures), p => Assert.True(h.Verifies(p.First, p.Second)));
    }

    [Fact]
    public async Task AResultIsTakenOnceAndOnlyFromItsOrigin()
    {
        var (_, signed, _) = await SignOne("https://result.example.si", "racun"u8.ToArray(), "Racun.pdf");
        var report = new { sessionId = (string?)signed!["sessionId"], outcome = "signed" };
        Assert.Equal(HttpStatusCode.OK, (await h.Post("/v1/result", "https://result.example.si", report)).Status);
        Assert.Equal(HttpStatusCode.Conflict, (await h.Post("/v1/result", "https://result.example.si", report)).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await h.Post("/v1/result", "https://other.example.si", report)).Status);
    }

    [Fact]
    public async Task AnOversizedBodyIsRefused()
    {
        var big = new StringContent(new string('a', 70_000), System.Text.Encoding.UTF8, "application/json");
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, (await h.Post("/v1/sign", "https://big.example.si", big)).Status);
    }
}

public sealed class PairingEndpointTests(PairingHelper h) : IClassFixture<PairingHelper>
{
    [Fact]
    public async Task AnUnpairedOriginMayOnlyAskToPair()
    {
        var (status, body) = await h.Post("/v1/certificates", "https://unpaired.example.si");
        Assert.Equal((HttpStatusCode.Forbidden, "not_paired"), (status, (string?)body!["error"]));
    }

    [Fact]
    public async Task PairingFollowsTheAnswerOnTheTerminal()
    {
        h.Answer("n");
        Assert.False((bool?)(await h.Post("/v1/pair", "https://no.example.si")).Body!["paired"]);
        h.Answer("d");
        Assert.True((bool?)(await h.Post("/v1/pair", "https://yes.example.si")).Body!["paired"]);
        var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(h.DataDir, "config.json")));
        Assert.Equal(["https://yes.example.si"], saved.RootElement.GetProperty("allowedOrigins").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal(HttpStatusCode.OK, (await h.Post("/v1/certificates", "https://yes.example.si")).Status);
    }
}
