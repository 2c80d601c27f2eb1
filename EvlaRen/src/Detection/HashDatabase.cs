namespace EvlaRen.Detection;

/// <summary>
/// Local known-malware list, read once from known-hashes.txt beside the program.
/// </summary>
public class HashDatabase
{
    private readonly Dictionary<string, string> _hashes = new(StringComparer.OrdinalIgnoreCase);

    public HashDatabase()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "known-hashes.txt");
        if (!File.Exists(path)) return;

        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Split('#', 2)[0].Trim();
            if (line.Length == 0) continue;
            var parts = line.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
            _hashes[parts[0]] = parts.Length > 1 ? parts[1].Trim() : "";
        }
    }

    public (bool isKnownMalware, string? label) Check(string sha256) =>
        _hashes.TryGetValue(sha256, out var label) ? (true, label) : (false, null);
}
