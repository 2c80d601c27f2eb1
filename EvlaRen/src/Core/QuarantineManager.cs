/*
 * Moves a file into a vault folder under the common application data directory, records it through
 * ThreatRepository, and can move it back later. QuarantineFileAsync hashes the file with SHA-256,
 * moves it to a GUID-named .evq file, then stores a QuarantineEntry. RestoreAsync looks the entry
 * up by id, moves the vault file back to its original path and marks the entry restored. Failures
 * are logged and reported as null or false rather than thrown.
 */
using System.Security.Cryptography;
using EvlaRen.Database;
using EvlaRen.Models;

namespace EvlaRen.Core;

/// <summary>
/// Verplaatst verdachte bestanden naar de quarantaine-kluis.
/// </summary>
public class QuarantineManager
{
    private static readonly string VaultPath =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Norvivex", "Quarantine");

    private readonly ThreatRepository _db;
    private readonly ILogger<QuarantineManager> _logger;

    public QuarantineManager(ThreatRepository db, ILogger<QuarantineManager> logger)
    {
        _db     = db;
        _logger = logger;
        // Creates the vault folder if it is absent; an existing folder is left as is.
        Directory.CreateDirectory(VaultPath);
    }

    public async Task<QuarantineEntry?> QuarantineFileAsync(string filePath, ThreatAssessment threat)
    {
        if (!File.Exists(filePath))
        {
            _logger.LogWarning("Quarantine target not found: {Path}", filePath);
            return null;
        }

        try
        {
            var entryId   = Guid.NewGuid().ToString();
            // A fresh GUID per call gives each vault file its own name, so the overwrite on the
            // move does not replace another entry's file.
            var vaultFile = Path.Combine(VaultPath, $"{entryId}.evq");

            // Bereken hash vóór quarantaine
            string originalHash;
            // The using block closes the read handle, so the file is no longer held open when it
            // is moved below.
            using (var source = File.OpenRead(filePath))
            {
                originalHash = Convert.ToHexString(
                    await SHA256.HashDataAsync(source));
            }

            // Verplaats naar kluis
            File.Move(filePath, vaultFile, overwrite: true);

            var entry = new QuarantineEntry
            {
                Id           = entryId,
                OriginalPath = filePath,
                VaultPath    = vaultFile,
                OriginalHash = originalHash,
                Threat       = threat
            };

            // The entry is stored only after the move succeeds, so a failed hash or move leaves no
            // record.
            await _db.AddQuarantineEntryAsync(entry);

            _logger.LogInformation("Quarantined: {File} → {Vault}", filePath, vaultFile);
            return entry;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to quarantine {Path}", filePath);
            return null;
        }
    }

    /// <summary>Herstel een bestand uit de kluis terug naar de originele locatie.</summary>
    public async Task<bool> RestoreAsync(string entryId)
    {
        var entry = await _db.GetQuarantineEntryAsync(entryId);
        if (entry is null) return false;

        try
        {
            // overwrite: true replaces any file that now sits at the original path.
            File.Move(entry.VaultPath, entry.OriginalPath, overwrite: true);
            // The entry is marked restored only after the move back has succeeded.
            await _db.MarkRestoredAsync(entryId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to restore {Id}", entryId);
            return false;
        }
    }

    public async Task<List<QuarantineEntry>> GetAllAsync()
        => await _db.GetQuarantineEntriesAsync();
}
