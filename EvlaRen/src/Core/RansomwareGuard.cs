using System.Collections.Concurrent;
using System.Diagnostics;

namespace EvlaRen.Core;

/// <summary>
/// Remembers which processes the event bus reported lately, stops the worst of them when a decoy
/// is touched, and copies files back from Volume Shadow Copies.
/// </summary>
public class RansomwareGuard
{
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    private const int KillThreshold = 60;

    private readonly ConcurrentQueue<SecurityEvent> _recent = new();
    private readonly ILogger<RansomwareGuard> _logger;

    public sealed record KillResult(List<string> KilledProcesses)
    {
        public bool AnyKilled => KilledProcesses.Count > 0;
    }

    public sealed record RestoreResult(int RestoredCount, string? ErrorNote)
    {
        public bool AnyRestored => RestoredCount > 0;
    }

    public RansomwareGuard(SecurityEventBus bus, ILogger<RansomwareGuard> logger)
    {
        _logger = logger;
        bus.EventPublished += evt =>
        {
            if (evt.Pid <= 4) return;
            _recent.Enqueue(evt);
            while (_recent.TryPeek(out var old) && DateTime.UtcNow - old.Timestamp > Window)
                _recent.TryDequeue(out _);
        };
    }

    /// <summary>
    /// Kills every still-running process whose events of the last 10 minutes add up to a score of
    /// 60 or more, together with its child processes.
    /// </summary>
    public Task<KillResult> TryKillRansomwareAsync()
    {
        var cutoff = DateTime.UtcNow - Window;
        var suspects = _recent
            .Where(e => e.Timestamp >= cutoff)
            .GroupBy(e => e.Pid)
            .Where(g => g.Sum(e => e.ThreatScore) >= KillThreshold)
            .Select(g => g.Key);

        var killed = new List<string>();
        foreach (var pid in suspects)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                var name = process.ProcessName;
                process.Kill(entireProcessTree: true);
                killed.Add(name);
                _logger.LogWarning("Ransomware suspect killed: {Name} (PID {Pid})", name, pid);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not kill PID {Pid}", pid);
            }
        }

        return Task.FromResult(new KillResult(killed));
    }

    /// <summary>
    /// Copies each file back from the newest shadow copy that holds it.
    /// </summary>
    public Task<RestoreResult> TryRestoreFromVssAsync(IEnumerable<string> paths)
    {
        List<string> shadowDevices;
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT DeviceObject, InstallDate FROM Win32_ShadowCopy");
            shadowDevices = searcher.Get()
                .Cast<System.Management.ManagementObject>()
                .OrderByDescending(s => s["InstallDate"]?.ToString())
                .Select(s => s["DeviceObject"]?.ToString() ?? "")
                .Where(d => d.Length > 0)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Shadow copies could not be read");
            return Task.FromResult(new RestoreResult(0,
                L.T($"Schaduwkopieën konden niet worden gelezen: {ex.Message}",
                    $"Shadow copies could not be read: {ex.Message}")));
        }

        if (shadowDevices.Count == 0)
            return Task.FromResult(new RestoreResult(0,
                L.T("Er zijn geen schaduwkopieën op deze computer.", "There are no shadow copies on this computer.")));

        var restored = 0;
        foreach (var path in paths)
        {
            // A shadow device mirrors its volume from the root, so C:\a\b.txt lives at <device>\a\b.txt.
            var relative = path[Path.GetPathRoot(path)!.Length..];
            var source = shadowDevices
                .Select(device => Path.Combine(device, relative))
                .FirstOrDefault(File.Exists);
            if (source is null) continue;

            try
            {
                File.Copy(source, path, overwrite: true);
                restored++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not restore {Path}", path);
            }
        }

        return Task.FromResult(new RestoreResult(restored,
            restored == 0 ? L.T("Geen schaduwkopie bevat deze bestanden.", "No shadow copy holds these files.") : null));
    }
}
