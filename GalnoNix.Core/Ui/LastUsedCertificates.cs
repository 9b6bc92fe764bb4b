/*
 * Stores one certificate id per origin in a JSON file under dataDir. Every Get and Set rereads the
 * whole file under one lock.
 */
using System.Text.Json;

namespace GalnoNix.Core.Ui;

/// <summary>Zadnji uporabljeni certifikat posameznega izvora — v ločeni datoteki.</summary>
public sealed class LastUsedCertificates(string dataDir)
{
    public const string FileName = "lastused.json";
    private readonly object _lock = new();

    private string FilePath => Path.Combine(dataDir, FileName);

    public string? Get(string origin)
    {
        lock (_lock) return Read().GetValueOrDefault(origin);
    }

    public void Set(string origin, string certificateId)
    {
        lock (_lock)
        {
            var all = Read();
            all[origin] = certificateId;
            // The map is rewritten in full. The directory is not created here, so dataDir must
            // already exist.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
        }
    }

    private Dictionary<string, string> Read()
    {
        try
        {
            // A missing file, a JSON null or malformed JSON yields an empty map, and the next Set
            // overwrites whatever was unreadable.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? []
                : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
