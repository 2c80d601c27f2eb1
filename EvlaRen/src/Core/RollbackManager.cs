/*
 * Records each changed file path with a UTC timestamp in a size-capped concurrent queue. On
 * rollback, it selects the distinct paths inside a time window and hands them to the guard for
 * shadow-copy restore. TrackChange feeds the queue, while CountTrackedSince and RollbackAsync only
 * read it. Every rollback, including one with nothing to restore, ends in a ROLLBACK_RESULT
 * broadcast over the pipe.
 */
using System.Collections.Concurrent;
using EvlaRen.Models;
using EvlaRen.IPC;
using Microsoft.Extensions.Logging;

namespace EvlaRen.Core;

/// <summary>
/// Tracks file-system modifications in-memory and exposes a rollback action that
/// restores files from VSS shadow copies through <see cref="RansomwareGuard"/>.
/// This does NOT revert process state — it only reconstructs previously modified files.
/// </summary>
public class RollbackManager
{
    private readonly RansomwareGuard _guard;
    private readonly PipeServer _pipe;
    private readonly ILogger<RollbackManager> _logger;

    private readonly record struct ChangeEntry(string Path, DateTime When);

    /// <summary>
    /// Entries are dropped only by the size cap, never by age, so old entries stay until newer ones
    /// push them out.
    /// </summary>
    private readonly ConcurrentQueue<ChangeEntry> _log = new();
    private const int RetentionMinutes = 20;
    private const int MaxEntries = 10_000;

    public RollbackManager(RansomwareGuard guard, PipeServer pipe, ILogger<RollbackManager> logger)
    {
        _guard = guard;
        _pipe = pipe;
        _logger = logger;
    }

    public void TrackChange(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        _log.Enqueue(new ChangeEntry(path, DateTime.UtcNow));
        // Trims the oldest entries once the count passes 10,000; the loop stops if another thread
        // emptied the queue first.
        while (_log.Count > MaxEntries && _log.TryDequeue(out _)) { }
    }

    public int CountTrackedSince(DateTime since)
    {
        // Counts raw entries, so a file changed three times counts three times, unlike the
        // distinct list built for rollback.
        return _log.Count(e => e.When >= since);
    }

    /// <summary>
    /// Collects modified file paths since the given timestamp (capped to the tracker's retention window)
    /// and asks the guard to restore them from shadow copies. Broadcasts the outcome over IPC.
    /// </summary>
    public async Task RollbackAsync(DateTime since)
    {
        // The window start is the later of since and now minus 20 minutes: since = 60 minutes ago
        // becomes 20 minutes ago, while since = 5 minutes ago is kept.
        var effectiveSince = DateTime.UtcNow.AddMinutes(-RetentionMinutes);
        if (since > effectiveSince) effectiveSince = since;

        // Distinct means a repeatedly modified file is restored once, and total counts unique
        // paths.
        var candidates = _log
            .Where(e => e.When >= effectiveSince)
            .Select(e => e.Path)
            .Distinct()
            .ToList();

        _logger.LogInformation("Rollback: {Count} file(s) tracked since {Since}", candidates.Count, effectiveSince);

        if (candidates.Count == 0)
        {
            await _pipe.BroadcastAsync(new IPCMessage
            {
                Type = "ROLLBACK_RESULT",
                Payload = new
                {
                    success = false,
                    restored = 0,
                    total = 0,
                    reason = L.T("Geen bestanden bijgehouden in dit tijdvenster. Vergroot het terugkeer-interval.",
                                 "No files tracked in this time window. Try a wider rollback interval.")
                }
            });
            return;
        }

        var result = await _guard.TryRestoreFromVssAsync(candidates);

        // filesAffected carries at most the first 50 bare file names, while total still reports
        // every candidate.
        await _pipe.BroadcastAsync(new IPCMessage
        {
            Type = "ROLLBACK_RESULT",
            Payload = new
            {
                success = result.AnyRestored,
                restored = result.RestoredCount,
                total = candidates.Count,
                reason = result.AnyRestored
                    ? L.T($"{result.RestoredCount} van {candidates.Count} bestand(en) hersteld vanuit beveiligd snapshot.",
                          $"{result.RestoredCount} of {candidates.Count} file(s) restored from protected snapshot.")
                    : (result.ErrorNote ?? L.T("Herstel mislukt.", "Restore failed.")),
                filesAffected = candidates
                    .Select(Path.GetFileName)
                    .Take(50)
                    .ToArray()!
            }
        });

        _logger.LogInformation("Rollback complete: {Restored}/{Total}", result.RestoredCount, candidates.Count);
    }
}
