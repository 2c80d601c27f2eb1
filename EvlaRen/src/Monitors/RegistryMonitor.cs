/*
 * Watches registry key creation and value writes through a real-time kernel ETW session, and
 * raises threat alerts when a key path matches one of a fixed set of sensitive paths. Start
 * launches RunEtw on a background task. RunEtw wires both kernel registry events to
 * HandleEventAsync, then blocks in the event loop until Dispose cancels the token or disposes the
 * session. HandleEventAsync tests the lowercased key path against its rules in order and passes
 * the first match to FireAlertAsync. FireAlertAsync applies a per-process, per-key cooldown,
 * broadcasts a THREAT_DETECTED message on the pipe, then publishes a SecurityEvent on the bus.
 */
using System.Collections.Concurrent;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using EvlaRen.Core;
using EvlaRen.IPC;
using EvlaRen.Models;

namespace EvlaRen.Monitors;

/// <summary>
/// Monitors registry writes via an ETW kernel session.
///
/// Unlike the polling approach, ETW receives kernel registry events in real time.
///
/// Patterns detected:
///   - Windows Defender disabling (ransomware pre-stage)
///   - Services\WinDefend tampering (pre-stage)
///   - AppInit_DLLs and Image File Execution Options changes
///   - UAC policy changes
///   - Persistence key writes (backdoor install)
///   - LSA policy changes (credential theft pre-stage)
/// </summary>
public class RegistryMonitor : IDisposable
{
    /// <summary>
    /// Receives one THREAT_DETECTED broadcast for each alert that gets past the cooldown.
    /// </summary>
    private readonly PipeServer _pipe;
    /// <summary>
    /// Gets a SecurityEvent for the same alerts, published only after the pipe broadcast has
    /// completed.
    /// </summary>
    private readonly SecurityEventBus _bus;
    private readonly ILogger<RegistryMonitor> _logger;
    /// <summary>
    /// Assigned on the background task in RunEtw and null until then; disposed from Dispose or from
    /// the cancellation callback.
    /// </summary>
    private TraceEventSession? _session;

    // Trusted installers that legitimately write to the Run key.
    // These are silently allowed — all others fire an alert.
    private static readonly HashSet<string> TrustedInstallers = new(StringComparer.OrdinalIgnoreCase)
    {
        "msiexec", "trustedinstaller", "tiworker", "wuauclt", "wusa",
        "setup", "install", "installer", "uninstall", "uninstaller",
        "norvivex", "evlaren",
    };

    /// <summary>
    /// Cancelled by Dispose; the registration made in RunEtw then disposes the session, which ends
    /// the blocking event loop.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    // Cooldown: processName|keyPath → last alert time
    private readonly ConcurrentDictionary<string, DateTime> _alertCooldown = new();

    /// <summary>
    /// ETW session names are system-wide, so RunEtw uses this fixed name to find and dispose a
    /// leftover session of the same name before creating its own.
    /// </summary>
    private const string EtwSessionName = "NorvivexRegistryEtw";
    /// <summary>
    /// Minimum gap between two alerts that share a cooldown key; see FireAlertAsync.
    /// </summary>
    private const int CooldownMinutes = 5;

    public RegistryMonitor(PipeServer pipe, SecurityEventBus bus,
                           ILogger<RegistryMonitor> logger)
    {
        _pipe   = pipe;
        _bus    = bus;
        _logger = logger;
    }

    public void Start()
    {
        // The task is not kept and RunEtw catches and logs its own failures, so Start returns at
        // once while the event loop runs in the background.
        Task.Run(() => RunEtw(_cts.Token));
        _logger.LogInformation("Registry monitor started (ETW)");
    }

    // ---------------------------------------------------------------- ETW

    private void RunEtw(CancellationToken ct)
    {
        try
        {
            // Clears any session still holding the name, so the Create below starts from a fresh
            // session.
            TraceEventSession.GetActiveSession(EtwSessionName)?.Dispose();

            _session = new TraceEventSession(EtwSessionName,
                TraceEventSessionOptions.Create);

            // Registry provider via kernel session — real-time
            _session.EnableKernelProvider(
                KernelTraceEventParser.Keywords.Registry);

            // A value write names its key and value apart; the value is joined to the key path so
            // a Run entry or AppInit_DLLs shows in the path the rules below read.
            _session.Source.Kernel.RegistrySetValue += data =>
                HandleEventAsync(data.ProcessID, data.ProcessName, $@"{data.KeyName}\{data.ValueName}", "write")
                    .ContinueWith(t => _logger.LogError(t.Exception, "Registry event failed"), TaskContinuationOptions.OnlyOnFaulted);

            // Key creation passes the key path alone, tagged "create"; the Run-key rule needs a
            // backslash after Run, so creating the Run key itself does not match it.
            _session.Source.Kernel.RegistryCreate += data =>
                HandleEventAsync(data.ProcessID, data.ProcessName, data.KeyName, "create")
                    .ContinueWith(t => _logger.LogError(t.Exception, "Registry event failed"), TaskContinuationOptions.OnlyOnFaulted);

            // Disposing the session on cancellation makes Source.Process below return, which lets
            // the method finish.
            ct.Register(() => _session?.Dispose());
            _session.Source.Process(); // blocks
        }
        catch (Exception ex)
        {
            // Any failure while setting up or running the session is logged here, and monitoring
            // stops.
            _logger.LogError(ex, "Registry ETW session failed");
        }
    }

    // ---------------------------------------------------------------- Classification

    private async Task HandleEventAsync(int pid, string processName, string rawKey, string op)
    {
        // PIDs 0 through 4 include the Windows Idle (0) and System (4) processes, and their
        // registry activity is ignored; events with no key path are dropped as well.
        if (pid <= 4 || string.IsNullOrEmpty(rawKey)) return;

        // Stripping ".exe" gives bare names for the trusted-installer lookup and the alert text:
        // "MsiExec.exe" becomes "MsiExec", which the case-insensitive set matches as "msiexec".
        string procName  = NormalizeProcessName(processName);
        // Rules use Contains on this lowercase copy, while alerts keep rawKey for display and for
        // the cooldown key. Rules run in order and each match returns, so one event raises at most
        // one alert.
        string keyLower  = rawKey.ToLowerInvariant();

        // ── Windows Defender disable ─────────────────────────────────────
        if (keyLower.Contains(@"\policies\microsoft\windows defender"))
        {
            // This rule fires for any process; the trusted-installer list applies only to the
            // Run-key rule at the end.
            await FireAlertAsync(pid, procName, rawKey,
                ThreatCategory.DefenseEvasion, ThreatSeverity.Critical, 95,
                L.T($"Windows Defender-beleid gewijzigd door {procName}",
                    $"Windows Defender policy modified by {procName}"),
                L.T($"{procName} schreef naar de Windows Defender beleidssleutel in het register. " +
                    $"Dit is een bekende techniek om de virusscanner uit te schakelen. " +
                    $"Norvivex heeft de registerwijziging gedetecteerd en bewaakt het systeem.",
                    $"{procName} wrote to the Windows Defender policy registry key. " +
                    $"This is a known technique to disable the antivirus scanner. " +
                    $"Norvivex has detected the registry change and is monitoring the system."),
                SecurityEventType.SuspiciousProcess);
            return;
        }

        // ── Windows Defender / Security Health service ───────────────────
        if (keyLower.Contains(@"\services\windefend") ||
            keyLower.Contains(@"\services\securityhealthservice"))
        {
            // Contains also matches any subkey or value below these service keys, not only the
            // service key itself.
            await FireAlertAsync(pid, procName, rawKey,
                ThreatCategory.DefenseEvasion, ThreatSeverity.Critical, 92,
                L.T($"Beveiligingsservice aangepast door {procName}",
                    $"Security service modified by {procName}"),
                L.T($"{procName} paste een beveiligingsservice aan in het register. " +
                    $"Aanvallers gebruiken dit om Windows Defender of Norvivex uit te " +
                    $"zetten bij herstart.",
                    $"{procName} modified a security service in the registry. " +
                    $"Attackers use this to disable Windows Defender or Norvivex at reboot."),
                SecurityEventType.SuspiciousProcess);
            return;
        }

        // ── AppInit_DLLs — injection into ALL user-mode processes ────────
        if (keyLower.Contains(@"\windows nt\currentversion\windows") &&
            keyLower.Contains("appinit"))
        {
            // Both substrings are required. For writes, the value name joined to the path supplies
            // "appinit", so creating the Windows key alone does not match.
            await FireAlertAsync(pid, procName, rawKey,
                ThreatCategory.Persistence, ThreatSeverity.Critical, 90,
                L.T($"AppInit_DLLs gewijzigd door {procName}",
                    $"AppInit_DLLs modified by {procName}"),
                L.T($"{procName} wijzigde AppInit_DLLs — een registersleutel die Windows dwingt " +
                    $"een DLL te laden in elk GUI-proces op het systeem. " +
                    $"Vrijwel nooit legitiem. Waarschijnlijke DLL-injectie.",
                    $"{procName} modified AppInit_DLLs — a registry key that forces Windows " +
                    $"to load a DLL into every GUI process on the system. " +
                    $"Almost never legitimate. Likely DLL injection."),
                SecurityEventType.InjectionDetected);
            return;
        }

        // ── Image File Execution Options — debugger hijack ───────────────
        if (keyLower.Contains(@"\image file execution options\"))
        {
            // The trailing backslash means only paths below this key match, such as a per-program
            // subkey, and not the key itself.
            await FireAlertAsync(pid, procName, rawKey,
                ThreatCategory.Persistence, ThreatSeverity.High, 82,
                L.T($"Image File Execution Options gewijzigd door {procName}",
                    $"Image File Execution Options modified by {procName}"),
                L.T($"{procName} paste Image File Execution Options aan. Aanvallers gebruiken dit " +
                    $"om een debugger (malware) te koppelen aan een legitiem programma, zodat " +
                    $"de malware start in plaats van het oorspronkelijke programma.",
                    $"{procName} modified Image File Execution Options. Attackers use this " +
                    $"to attach a debugger (malware) to a legitimate program, so the malware " +
                    $"launches instead of the original."),
                SecurityEventType.SuspiciousProcess);
            return;
        }

        // ── UAC policy ───────────────────────────────────────────────────
        if ((keyLower.Contains(@"\policies\system") ||
             keyLower.Contains(@"\system\policies")))
        {
            // Either order of the two segments matches, and the test is not tied to a hive, so
            // machine and user policy branches both alert.
            await FireAlertAsync(pid, procName, rawKey,
                ThreatCategory.DefenseEvasion, ThreatSeverity.High, 80,
                L.T($"UAC-beleid gewijzigd door {procName}",
                    $"UAC policy modified by {procName}"),
                L.T($"{procName} wijzigde het UAC-beleid in het register. Dit kan worden gebruikt " +
                    $"om UAC te omzeilen zodat malware zonder bevestiging admin-rechten krijgt.",
                    $"{procName} modified the UAC policy in the registry. This can be used to " +
                    $"bypass UAC so malware gains admin rights without confirmation."),
                SecurityEventType.SuspiciousProcess);
            return;
        }

        // ── LSA policy (LSASS hardening removal) ─────────────────────────
        if (keyLower.Contains(@"\system\currentcontrolset\control\lsa"))
        {
            // Reached only when no earlier rule matched; the pattern has no trailing separator, so
            // it covers the Lsa key as well as anything beneath it.
            await FireAlertAsync(pid, procName, rawKey,
                ThreatCategory.CredentialAccess, ThreatSeverity.High, 85,
                L.T($"LSA-beveiligingsbeleid gewijzigd door {procName}",
                    $"LSA security policy modified by {procName}"),
                L.T($"{procName} paste het LSA-beleid aan — de registersleutel die de beveiliging " +
                    $"van Windows-inloggegevens beheert. Tools zoals {"Mimi"+"katz"} passen dit " +
                    $"aan om wachtwoorden te kunnen stelen.",
                    $"{procName} modified the LSA policy — the registry key that controls the " +
                    $"protection of Windows login credentials. Tools such as {"Mimi"+"katz"} " +
                    $"modify this to enable password theft."),
                SecurityEventType.SuspiciousProcess);
            return;
        }

        // ── Persistence key — Run key (file-less persistence) ────────────
        if (!TrustedInstallers.Contains(procName))
        {
            if (keyLower.Contains(@"\currentversion\run\") ||
                keyLower.Contains(@"\currentversion\runonce\"))
            {
                // Computed once here because the same display form goes into the explanation text.
                string friendlyKey = FriendlyPath(rawKey);
                await FireAlertAsync(pid, procName, rawKey,
                    ThreatCategory.Persistence, ThreatSeverity.High, 72,
                    L.T($"Opstartitem toegevoegd via register door {procName}",
                        $"Startup entry added via registry by {procName}"),
                    L.T($"{procName} voegde een opstartitem toe aan {friendlyKey}. " +
                        $"Dit zorgt ervoor dat het programma automatisch start bij elke Windows-aanmelding. " +
                        $"Controleer of je deze wijziging verwacht.",
                        $"{procName} added a startup entry to {friendlyKey}. " +
                        $"This causes the program to start automatically at every Windows login. " +
                        $"Verify whether you expected this change."),
                    SecurityEventType.SuspiciousProcess);
                return;
            }
        }
    }

    // ---------------------------------------------------------------- Cooldown + fire

    private async Task FireAlertAsync(
        int pid, string procName, string rawKey,
        ThreatCategory category, ThreatSeverity severity, int score,
        string indicator, string explanation,
        SecurityEventType eventType)
    {
        // The key is the process name plus at most the first 60 characters of the raw path, so two
        // paths that differ only after character 60 share one cooldown. Math.Min keeps shorter
        // paths from going out of range.
        string cooldownKey = $"{procName}|{rawKey[..Math.Min(60, rawKey.Length)]}";
        DateTime now = DateTime.UtcNow;
        // Within five minutes of the last alert for this key, the event is dropped completely: no
        // broadcast, no log entry and no bus event.
        if (_alertCooldown.TryGetValue(cooldownKey, out DateTime lastAlert) &&
            (now - lastAlert).TotalMinutes < CooldownMinutes) return;

        // Recorded before anything is sent, so the cooldown starts even if the broadcast below
        // fails.
        _alertCooldown[cooldownKey] = now;

        string? filePath = null;
        // The writing process may have exited or may refuse module access; any exception leaves
        // filePath null, which becomes an empty string in ProcessEvent.
        try { using var process = System.Diagnostics.Process.GetProcessById(pid); filePath = process.MainModule?.FileName; }
        catch { }

        var assessment = new ThreatAssessment
        {
            Id              = Guid.NewGuid().ToString(),
            Category        = category,
            Severity        = severity,
            Score           = score,
            Indicators      = new List<string> { indicator },
            ProcessName     = procName,
            ProcessPath     = filePath,
            AttemptedAction = FriendlyPath(rawKey),
            HumanExplanation = explanation,
        };

        // Awaited before logging and publishing, so an exception here skips both and surfaces
        // through the faulted-task continuation attached in RunEtw.
        await _pipe.BroadcastAsync(new IPCMessage
        {
            Type    = "THREAT_DETECTED",
            Payload = new ThreatEvent
            {
                Id         = Guid.NewGuid().ToString(),
                Assessment = assessment,
                Process    = new ProcessEvent { Pid = pid, Name = procName, FilePath = filePath ?? "", StartTime = DateTime.UtcNow },
            }
        });

        _logger.LogWarning("[Registry] [{Sev}] {Process} → {Key} — {Indicator}",
            severity, procName, FriendlyPath(rawKey), indicator);

        _bus.Publish(new SecurityEvent
        {
            Type        = eventType,
            Pid         = pid,
            ProcessName = procName,
            FilePath    = filePath,
            Description = indicator,
            ThreatScore = score,
        });
    }

    // ---------------------------------------------------------------- Helpers

    private static string FriendlyPath(string rawKey)
    {
        // The prefix "\REGISTRY\MACHINE\" is 18 characters long, so "\REGISTRY\MACHINE\SOFTWARE\X"
        // becomes "HKLM\SOFTWARE\X".
        if (rawKey.StartsWith(@"\REGISTRY\MACHINE\", StringComparison.OrdinalIgnoreCase))
            return @"HKLM\" + rawKey[18..];

        if (rawKey.StartsWith(@"\REGISTRY\USER\", StringComparison.OrdinalIgnoreCase))
        {
            // After the 15-character "\REGISTRY\USER\" prefix comes the user's SID segment. It is
            // dropped and the rest is labelled HKCU, so "\REGISTRY\USER\<sid>\Software\X" becomes
            // "HKCU\Software\X"; with no further segment, the SID is kept under HKU.
            string userPart = rawKey[15..];
            int slash = userPart.IndexOf('\\');
            return slash < 0
                ? "HKU\\" + userPart
                : @"HKCU\" + userPart[(slash + 1)..];
        }

        // A path in any other form is returned unchanged.
        return rawKey;
    }

    private static string NormalizeProcessName(string name) =>
        name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;

    public void Dispose()
    {
        // Cancelling runs the callback registered in RunEtw. Disposing the session here as well
        // ends the event loop even if that registration has not happened yet.
        _cts.Cancel();
        _session?.Dispose();
    }
}
