using EvlaRen.Core;
using EvlaRen.IPC;
using EvlaRen.Models;

namespace EvlaRen.Monitors;

/// <summary>
/// Honeypot file monitor for ransomware detection.
/// Norvivex plants hidden decoy files in documents, desktop, pictures,
/// videos and music. Any change, rename or deletion of a decoy file is
/// treated as ransomware activity.
///
/// Implemented with .NET FileSystemWatcher.
/// </summary>
public class HoneypotMonitor : IDisposable
{
    private readonly ILogger<HoneypotMonitor> _logger;
    private readonly PipeServer _pipe;
    private readonly RansomwareGuard _guard;
    private readonly List<FileSystemWatcher> _watchers = new();
    private readonly Dictionary<string, string> _baselineHashes = new();
    private DateTime _lastTriggerAt = DateTime.MinValue;
    private readonly object _triggerLock = new();

    public HoneypotMonitor(ILogger<HoneypotMonitor> logger, PipeServer pipe, RansomwareGuard guard)
    {
        _logger = logger;
        _pipe = pipe;
        _guard = guard;
    }

    private record Decoy(string Path, byte[] Content, bool IsFreeTier);

    private static IEnumerable<Decoy> GetAllDecoys()
    {
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        var videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        var music = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        return new[]
        {
            new Decoy(Path.Combine(docs, "Wachtwoorden_2026.docx"), BuildOfficeDocx(3072), true),
            new Decoy(Path.Combine(docs, "Belastingaangifte_2025.pdf"), BuildPdf(122880), true),
            new Decoy(Path.Combine(desktop, "bitcoin-wallet-backup.dat"), BuildBinary(5120), true),
            new Decoy(Path.Combine(desktop, "private_keys.txt"), BuildPlainText(4096, "Encrypted key store"), true),
            new Decoy(Path.Combine(docs, "Salaris_overzicht.xlsx"), BuildOfficeDocx(81920), false),
            new Decoy(Path.Combine(docs, "Bankgegevens_priv.txt"), BuildPlainText(2048, "Banking notes"), false),
            new Decoy(Path.Combine(docs, "CV_2026_definitief.docx"), BuildOfficeDocx(51200), false),
            new Decoy(Path.Combine(pictures, "IMG_0001_familie.jpg"), BuildJpeg(819200), false),
            new Decoy(Path.Combine(pictures, "Vakantie_2024_priv.png"), BuildPng(153600), false),
            new Decoy(Path.Combine(videos, "Backup_oude_telefoon.mp4"), BuildMp4(2097152), false),
            new Decoy(Path.Combine(music, "iTunes_library_backup.zip"), BuildZip(204800), false),
        };
    }

    private static IEnumerable<Decoy> GetDecoysForTier(string tier)
    {
        var all = GetAllDecoys();
        if (tier == "basic" || string.IsNullOrEmpty(tier))
            return all.Where(d => d.IsFreeTier);
        return all;
    }

    public void Initialize()
    {
        try
        {
            var tier = AppSettings.Tier;
            var planted = 0;
            var watched = 0;
            foreach (var decoy in GetDecoysForTier(tier))
            {
                if (EnsureDecoyExists(decoy))
                    planted++;
                if (TrySetupWatcher(decoy.Path))
                    watched++;
            }
            _logger.LogInformation(
                "Honeypot armed (tier={Tier}): {Planted} files, {Watched} watchers", tier, planted, watched);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Honeypot initialisation failed");
        }
    }

    // ── Decoy creation ──────────────────────────────────────────────

    /// <summary>
    /// Ensures a decoy file exists at the specified path. A missing file is
    /// written with the decoy content and marked hidden; failures are logged
    /// at Debug. Returns true if the file exists afterwards.
    /// </summary>
    private bool EnsureDecoyExists(Decoy decoy)
    {
        try
        {
            var dir = Path.GetDirectoryName(decoy.Path);
            if (dir is not null && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            if (File.Exists(decoy.Path))
                return true;

            File.WriteAllBytes(decoy.Path, decoy.Content);
            // Hide it to keep Explorer free of noise; the file stays readable.
            try { File.SetAttributes(decoy.Path, FileAttributes.Hidden); } catch { }
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not plant honeypot at {Path}", decoy.Path);
            return false;
        }
    }

    // ── Watcher ─────────────────────────────────────────────────────

    private bool TrySetupWatcher(string path)
    {
        if (!File.Exists(path))
            return false;

        try
        {
            _baselineHashes[path] = ComputeSha256(path);

            var watcher = new FileSystemWatcher(Path.GetDirectoryName(path)!)
            {
                Filter = Path.GetFileName(path),
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Attributes |
                               NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                EnableRaisingEvents = true
            };

            watcher.Changed += OnHoneypotEvent;
            watcher.Renamed += OnHoneypotEvent;
            watcher.Deleted += OnHoneypotEvent;
            _watchers.Add(watcher);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not set up watcher for {Path}", path);
            return false;
        }
    }

    // ── Event handler ───────────────────────────────────────────────

    private async void OnHoneypotEvent(object sender, FileSystemEventArgs e)
    {
        // Watchers raise their events on thread-pool threads, so the throttle is checked and set
        // under one lock.
        lock (_triggerLock)
        {
            if (DateTime.UtcNow - _lastTriggerAt < TimeSpan.FromSeconds(10))
                return;
            _lastTriggerAt = DateTime.UtcNow;
        }

        // An exception escaping this async void handler would end the service.
        try
        {
            _logger.LogCritical("HONEYPOT TRIGGERED: {Path} ({Type})", e.FullPath, e.ChangeType);

            // 1. Kill the ransomware at the root
            var killed = await _guard.TryKillRansomwareAsync();

            // 2. Build a high-severity threat assessment
            var fileName = Path.GetFileName(e.FullPath);
            var suffix = killed.AnyKilled
                ? $" Norvivex heeft het verdachte proces '{string.Join(", ", killed.KilledProcesses)}' direct gestopt."
                : "";

            var assessment = new ThreatAssessment
            {
                Id = Guid.NewGuid().ToString(),
                Severity = ThreatSeverity.Critical,
                Category = ThreatCategory.RansomwareHeuristic,
                Score = 100,
                ProcessName = killed.AnyKilled ? killed.KilledProcesses[0] : "Onbekend proces",
                ProcessPath = e.FullPath,
                AttemptedAction = $"Lokbestand '{fileName}' werd aangeraakt — typisch ransomware-gedrag",
                HumanExplanation = $"Norvivex's lokbestand '{fileName}' is gewijzigd. Echte malware probeert altijd zulke bestanden eerst — een normaal programma zou dit nooit doen.{suffix}",
                Indicators = new List<string>
                {
                    $"Honingpot bestand gewijzigd: {fileName}",
                    "Gedrag past bij ransomware-patroon",
                },
            };

            // 3. Notify the GUI
            await _pipe.BroadcastAsync(new IPCMessage
            {
                Type = "THREAT_DETECTED",
                Payload = new ThreatEvent
                {
                    Id = assessment.Id,
                    Assessment = assessment,
                    Process = new ProcessEvent
                    {
                        Pid = 0,
                        Name = killed.AnyKilled ? killed.KilledProcesses[0] : "honeypot-trigger",
                        FilePath = e.FullPath,
                        StartTime = DateTime.UtcNow
                    }
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Honeypot alert for {Path} failed", e.FullPath);
        }

        // 4. Re-apply hidden flag if the file still exists
        try
        {
            if (e.ChangeType != WatcherChangeTypes.Deleted && File.Exists(e.FullPath))
                File.SetAttributes(e.FullPath, FileAttributes.Hidden);
        }
        catch { }
    }

    // ── File content generators ─────────────────────────────────────

    private static byte[] BuildOfficeDocx(int size)
    {
        var header = new byte[] { 0x50, 0x4B, 0x03, 0x04, 0x14, 0x00, 0x06, 0x00 }; // PK\x03\x04
        return BuildWithHeader(header, size);
    }

    private static byte[] BuildPdf(int size)
    {
        var header = System.Text.Encoding.ASCII.GetBytes("%PDF-1.4\n%âãÏÓ\n");
        return BuildWithHeader(header, size);
    }

    private static byte[] BuildJpeg(int size)
    {
        var header = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10, 0x4A, 0x46, 0x49, 0x46, 0x00, 0x01 };
        return BuildWithHeader(header, size);
    }

    private static byte[] BuildPng(int size)
    {
        var header = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }; // PNG signature
        return BuildWithHeader(header, size);
    }

    private static byte[] BuildMp4(int size)
    {
        var header = new byte[]
        {
            0x00,0x00,0x00,0x20, 0x66,0x74,0x79,0x70, // ftypmp42
            0x6D,0x70,0x34,0x32, 0x00,0x00,0x00,0x00,
            0x6D,0x70,0x34,0x32, 0x69,0x73,0x6F,0x6D
        };
        return BuildWithHeader(header, size);
    }

    private static byte[] BuildZip(int size)
    {
        // Same PK signature as office docs — looks like a ZIP archive
        return BuildOfficeDocx(size);
    }

    private static byte[] BuildBinary(int size)
    {
        var buf = new byte[size];
        System.Security.Cryptography.RandomNumberGenerator.Fill(buf);
        return buf;
    }

    private static byte[] BuildPlainText(int size, string label)
    {
        var content = "# " + label + "\n# Encrypted store, do not edit.\n\n";
        var contentBytes = System.Text.Encoding.UTF8.GetBytes(content);
        var padded = new byte[Math.Max(0, size - contentBytes.Length)];
        var randomFill = new byte[padded.Length];
        System.Security.Cryptography.RandomNumberGenerator.Fill(randomFill);
        // Convert random bytes to base64-ish ASCII text — looks like encrypted key data
        var asAscii = Convert.ToBase64String(randomFill);
        var asciiBytes = System.Text.Encoding.ASCII.GetBytes(asAscii);
        Array.Copy(asciiBytes, padded, Math.Min(asciiBytes.Length, padded.Length));
        var full = new byte[contentBytes.Length + padded.Length];
        Buffer.BlockCopy(contentBytes, 0, full, 0, contentBytes.Length);
        Buffer.BlockCopy(padded, 0, full, contentBytes.Length, padded.Length);
        return full;
    }

    private static byte[] BuildWithHeader(byte[] header, int size)
    {
        if (size <= header.Length) size = header.Length + 64;
        var buf = new byte[size];
        Buffer.BlockCopy(header, 0, buf, 0, header.Length);
        // Fill the rest with random bytes — makes file look like real data, not an empty stub
        var randomPart = new byte[size - header.Length];
        System.Security.Cryptography.RandomNumberGenerator.Fill(randomPart);
        Buffer.BlockCopy(randomPart, 0, buf, header.Length, randomPart.Length);
        return buf;
    }

    private static string ComputeSha256(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var sha = System.Security.Cryptography.SHA256.Create();
            return Convert.ToHexString(sha.ComputeHash(stream));
        }
        catch { return string.Empty; }
    }

    public void Dispose()
    {
        foreach (var watcher in _watchers)
        {
            try { watcher.EnableRaisingEvents = false; watcher.Dispose(); }
            catch { }
        }
        _watchers.Clear();
    }
}
