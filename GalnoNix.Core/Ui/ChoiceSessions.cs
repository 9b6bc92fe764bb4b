/*
 * Holds one-time tokens that bind an origin, label, certificate and optional document hash chosen
 * in one dialog. A second dialog must present the same values within Lifetime to consume the
 * token. All records live in a concurrent map keyed by token id.
 */
using System.Collections.Concurrent;

namespace GalnoNix.Core.Ui;

public sealed class ChoiceSessions(TimeProvider time)
{
    /// <summary>Drugi dialog mora biti odprt najkasneje 5 min po prvem.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

    private sealed record Choice(string Origin, string Label, string CertificateId,
        string? DocumentSha256, DateTimeOffset Created)
    {
        public bool Taken { get; set; }
    }

    private readonly ConcurrentDictionary<string, Choice> _choices = new();

    public void Add(string id, string origin, string label, string certificateId, string? documentSha256)
    {
        // Expired records are purged only here. Taken records are not removed when used, so they
        // stay until a later Add finds them expired.
        foreach (var (k, c) in _choices)
            if (Expired(c))
                _choices.TryRemove(k, out _);
        // Lowercasing the hash makes the comparison in Take case-insensitive. Reusing an id
        // replaces the old record and resets Taken.
        _choices[id] = new(origin, label, certificateId, documentSha256?.ToLowerInvariant(), time.GetUtcNow());
    }

    public bool Owns(string id, string origin) => _choices.TryGetValue(id, out var c) && c.Origin == origin && !Expired(c);

    /// <summary>Preverja in porabi žeton ter hkrati zaklene podatke za sejo (en dialog na žeton).</summary>
    public bool Take(string id, string origin, string label, string certificateId, string? documentSha256)
    {
        if (!_choices.TryGetValue(id, out var c) || Expired(c)) return false;
        // The lock makes checking and setting Taken atomic, so two concurrent calls cannot both
        // consume one token.
        lock (c)
        {
            if (c.Taken || c.Origin != origin || c.Label != label || c.CertificateId != certificateId)
                return false;
            // A record stored without a hash accepts any document.
            if (c.DocumentSha256 != null && c.DocumentSha256 != documentSha256?.ToLowerInvariant()) return false;
            c.Taken = true;
            return true;
        }
    }

    private bool Expired(Choice c) => time.GetUtcNow() - c.Created > Lifetime;
}
