/*
 * Polls the Run and RunOnce keys under both HKLM and HKCU every 30 seconds and broadcasts
 * THREAT_DETECTED for each value that is new or whose data has changed. StartAsync first records a
 * baseline in _knownStartupEntries. On each tick, CheckForChangesAsync compares current values
 * against that baseline and updates it after broadcasting, so each change is reported once.
 * GetStartupEntries reads the same keys directly for a listing and leaves the baseline untouched.
 */
using Microsoft.Win32;
using EvlaRen.IPC;
using EvlaRen.Models;

namespace EvlaRen.Monitors;

/// <summary>
/// Monitors Windows startup registry keys for new persistence entries.
/// </summary>
public class StartupMonitor
{
    private readonly PipeServer _pipe;
    private readonly ILogger<StartupMonitor> _logger;
    /// <summary>
    /// Maps "hive name\key path\value name" to the value's data as text, with an empty string for
    /// null; for example "HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Run\Foo".
    /// </summary>
    private readonly Dictionary<string, string> _knownStartupEntries = new();

    /// <summary>
    /// Each path is opened in both hives, giving six locations; a location that does not exist is
    /// skipped.
    /// </summary>
    private static readonly string[] MonitoredKeys = new[]
    {
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
    };

    public StartupMonitor(PipeServer pipe, ILogger<StartupMonitor> logger)
    {
        _pipe = pipe;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        // Take initial snapshot
        SnapshotStartupEntries();

        // The first comparison runs one interval after the baseline is taken, not immediately.
        // Cancelling ct makes WaitForNextTickAsync throw OperationCanceledException, which ends
        // StartAsync.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));

        while (await timer.WaitForNextTickAsync(ct))
        {
            await CheckForChangesAsync();
        }
    }

    private void SnapshotStartupEntries()
    {
        // Clearing makes the baseline reflect only what the registry holds right now.
        _knownStartupEntries.Clear();

        foreach (var keyPath in MonitoredKeys)
        {
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using var key = hive.OpenSubKey(keyPath);
                if (key == null) continue;

                foreach (var valueName in key.GetValueNames())
                {
                    var fullKey = $"{hive.Name}\\{keyPath}\\{valueName}";
                    _knownStartupEntries[fullKey] = key.GetValue(valueName)?.ToString() ?? "";
                }
            }
        }

        _logger.LogInformation("Startup baseline: {Count} entries", _knownStartupEntries.Count);
    }

    private async Task CheckForChangesAsync()
    {
        foreach (var keyPath in MonitoredKeys)
        {
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using var key = hive.OpenSubKey(keyPath);
                if (key == null) continue;

                foreach (var valueName in key.GetValueNames())
                {
                    var fullKey = $"{hive.Name}\\{keyPath}\\{valueName}";
                    var currentValue = key.GetValue(valueName)?.ToString() ?? "";

                    // Alerts when a value is unknown or its text differs, for example "Foo"
                    // changing from C:\a.exe to C:\b.exe. Values that are removed from the
                    // registry are never checked here, so they stay in the baseline.
                    if (!_knownStartupEntries.TryGetValue(fullKey, out var previousValue) || previousValue != currentValue)
                    {
                        // New startup entry, or a known one now pointing at another program
                        _logger.LogWarning("New startup entry: {Key} = {Value}", fullKey, currentValue);

                        // Polling cannot tell which process wrote the value, so ProcessName holds
                        // the value name, ProcessPath holds its data, and Process is left null.
                        var evt = new ThreatEvent
                        {
                            Id = Guid.NewGuid().ToString(),
                            Assessment = new ThreatAssessment
                            {
                                Id = Guid.NewGuid().ToString(),
                                Category = ThreatCategory.Persistence,
                                Severity = ThreatSeverity.Medium,
                                Score = 45,
                                Indicators = new List<string> { $"New startup entry added: {valueName}" },
                                ProcessName = valueName,
                                ProcessPath = currentValue,
                                AttemptedAction = "Added itself to Windows startup",
                                HumanExplanation = $"A new program called '{valueName}' added itself to start automatically when Windows boots. This is worth reviewing if you didn't install it intentionally."
                            },
                            Process = null!
                        };

                        await _pipe.BroadcastAsync(new IPCMessage
                        {
                            Type = "THREAT_DETECTED",
                            Payload = evt
                        });

                        // Updated only after the broadcast returns; if the broadcast throws, the
                        // entry stays unrecorded and the exception propagates out of StartAsync.
                        _knownStartupEntries[fullKey] = currentValue;
                    }
                }
            }
        }
    }

    public List<object> GetStartupEntries()
    {
        var result = new List<object>();

        foreach (var keyPath in MonitoredKeys)
        {
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using var key = hive.OpenSubKey(keyPath);
                if (key == null) continue;

                foreach (var name in key.GetValueNames())
                {
                    // Value stays null here for a null registry value, unlike the baseline, which
                    // stores an empty string.
                    result.Add(new
                    {
                        Name = name,
                        Value = key.GetValue(name)?.ToString(),
                        Hive = hive.Name,
                        Key = keyPath
                    });
                }
            }
        }

        return result;
    }
}
