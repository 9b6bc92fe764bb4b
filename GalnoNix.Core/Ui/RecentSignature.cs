/*
 * Keeps the newest signatures first, at most Max of them, persisted as JSON. A later outcome
 * report finds its entry by session id. Add records the running add count for each session, and
 * SetOutcome turns that count back into a list position. One lock on the item list guards the
 * list, the counter and the session map.
 */
using System.Text.Json;

namespace GalnoNix.Core.Ui;

public sealed record RecentSignature(string DocumentLabel, string Origin, DateTimeOffset Time, SignOutcome Outcome);

public sealed class RecentSignatures
{
    public const int Max = 10;
    private readonly string _file;
    private readonly TimeProvider _time;
    private readonly List<RecentSignature> _items;

    private int _added;
    private readonly Dictionary<string, int> _sessionIndex = new(); // sessionId -> _added v trenutku dodajanja

    public RecentSignatures(string dataDir, TimeProvider time)
    {
        _file = Path.Combine(dataDir, "recent.json");
        _time = time;
        // Loaded items get no session mapping and _added starts at zero, so outcomes for items
        // from earlier runs cannot be set.
        _items = Load(_file);
    }

    internal int TrackedSessions { get { lock (_items) return _sessionIndex.Count; } }

    public IReadOnlyList<RecentSignature> List() { lock (_items) return [.. _items]; }

    public void Add(string sessionId, string documentLabel, string origin)
    {
        lock (_items)
        {
            _items.Insert(0, new RecentSignature(documentLabel, origin, _time.GetUtcNow(), SignOutcome.Sent));
            if (_items.Count > Max) _items.RemoveRange(Max, _items.Count - Max);
            _sessionIndex[sessionId] = _added++;
            // Sessions recorded more than Max adds ago are dropped, because their item has already
            // been trimmed off the list.
            foreach (var stale in _sessionIndex.Where(kv => kv.Value < _added - Max).Select(kv => kv.Key).ToList())
                _sessionIndex.Remove(stale);
            Save();
        }
    }

    /// <summary>Kasneje prišlo obvestilo posodobi ustrezen vnos. <p>Vrne false, če je vnos medtem izpadel s seznama.</p></summary>
    public bool SetOutcome(string sessionId, SignOutcome outcome)
    {
        lock (_items)
        {
            if (!_sessionIndex.TryGetValue(sessionId, out var added)) return false;
            // Each later Add shifts an item down one place. For example, with _added at 7 and a
            // session recorded at 4, two Adds followed, so its index is 7 - 1 - 4 = 2.
            var index = _added - 1 - added;
            if (index >= _items.Count) return false;
            _items[index] = _items[index] with { Outcome = outcome };
            Save();
            return true;
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(_items, HelperOptions.Json));
    }

    private static List<RecentSignature> Load(string file)
    {
        try
        {
            // Malformed JSON is discarded and overwritten on the next Save.
            return File.Exists(file)
                ? JsonSerializer.Deserialize<List<RecentSignature>>(File.ReadAllText(file),
                    HelperOptions.Json) ?? []
                : [];
        }
        catch (JsonException) { return []; }
    }
}
