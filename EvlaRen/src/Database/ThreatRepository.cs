using System.Text.Json;
using EvlaRen.Models;
using Microsoft.Data.Sqlite;

namespace EvlaRen.Database;

/// <summary>
/// SQLite store for detected threats and quarantine entries. Assessments are kept as JSON beside
/// the columns that queries filter on.
/// </summary>
public class ThreatRepository
{
    public static readonly string DefaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Norvivex", "norvivex.db");

    private readonly string _connectionString;

    public ThreatRepository(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();

        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS threats (
                id TEXT PRIMARY KEY,
                detected_at TEXT NOT NULL,
                assessment TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS quarantine (
                id TEXT PRIMARY KEY,
                original_path TEXT NOT NULL,
                vault_path TEXT NOT NULL,
                original_hash TEXT NOT NULL,
                threat TEXT NOT NULL,
                quarantined_at TEXT NOT NULL,
                restored_at TEXT);
            """;
        cmd.ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

    private static SqliteCommand Command(SqliteConnection conn, string sql, (string name, object? value)[] args)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    private async Task ExecuteAsync(string sql, params (string name, object? value)[] args)
    {
        await using var conn = Open();
        await using var cmd = Command(conn, sql, args);
        await cmd.ExecuteNonQueryAsync();
    }

    private async Task<List<T>> QueryAsync<T>(string sql, Func<SqliteDataReader, T> map, params (string name, object? value)[] args)
    {
        await using var conn = Open();
        await using var cmd = Command(conn, sql, args);
        await using var reader = await cmd.ExecuteReaderAsync();
        var result = new List<T>();
        while (await reader.ReadAsync())
            result.Add(map(reader));
        return result;
    }

    public Task AddThreatAsync(ThreatAssessment threat) =>
        ExecuteAsync("INSERT OR REPLACE INTO threats (id, detected_at, assessment) VALUES ($id, $at, $json)",
            ("$id", threat.Id), ("$at", threat.DetectedAt.ToString("o")), ("$json", JsonSerializer.Serialize(threat)));

    public Task<List<ThreatAssessment>> GetRecentThreatsAsync(int days) =>
        QueryAsync("SELECT assessment FROM threats WHERE detected_at >= $since ORDER BY detected_at DESC",
            r => JsonSerializer.Deserialize<ThreatAssessment>(r.GetString(0))!,
            ("$since", DateTime.UtcNow.AddDays(-days).ToString("o")));

    public Task AddQuarantineEntryAsync(QuarantineEntry entry) =>
        ExecuteAsync("""
            INSERT INTO quarantine (id, original_path, vault_path, original_hash, threat, quarantined_at, restored_at)
            VALUES ($id, $orig, $vault, $hash, $threat, $at, $restored)
            """,
            ("$id", entry.Id), ("$orig", entry.OriginalPath), ("$vault", entry.VaultPath),
            ("$hash", entry.OriginalHash), ("$threat", JsonSerializer.Serialize(entry.Threat)),
            ("$at", entry.QuarantinedAt.ToString("o")), ("$restored", entry.RestoredAt?.ToString("o")));

    private const string QuarantineColumns =
        "SELECT id, original_path, vault_path, original_hash, threat, quarantined_at, restored_at FROM quarantine";

    private static QuarantineEntry ReadEntry(SqliteDataReader r) => new()
    {
        Id            = r.GetString(0),
        OriginalPath  = r.GetString(1),
        VaultPath     = r.GetString(2),
        OriginalHash  = r.GetString(3),
        Threat        = JsonSerializer.Deserialize<ThreatAssessment>(r.GetString(4))!,
        QuarantinedAt = DateTime.Parse(r.GetString(5), null, System.Globalization.DateTimeStyles.RoundtripKind),
        RestoredAt    = r.IsDBNull(6) ? null : DateTime.Parse(r.GetString(6), null, System.Globalization.DateTimeStyles.RoundtripKind),
    };

    public Task<List<QuarantineEntry>> GetQuarantineEntriesAsync() =>
        QueryAsync(QuarantineColumns + " ORDER BY quarantined_at DESC", ReadEntry);

    public async Task<QuarantineEntry?> GetQuarantineEntryAsync(string id) =>
        (await QueryAsync(QuarantineColumns + " WHERE id = $id", ReadEntry, ("$id", id))).FirstOrDefault();

    public Task MarkRestoredAsync(string id) =>
        ExecuteAsync("UPDATE quarantine SET restored_at = $at WHERE id = $id",
            ("$at", DateTime.UtcNow.ToString("o")), ("$id", id));
}
