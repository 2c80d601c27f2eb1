/*
 * Watches kernel ETW events to flag threads whose start address lies outside every image loaded
 * into their process, which points to injected code. Image load and unload events keep a list of
 * address ranges for each process, process stop drops that list, and thread start events are
 * checked against it. A match raises a High-severity ThreatAssessment that is logged and broadcast
 * over the pipe, with a per-process cooldown limiting repeats. Start must be called to begin
 * listening, and Dispose cancels the token and tears down the session.
 */
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;
using EvlaRen.IPC;
using EvlaRen.Models;
using Microsoft.Extensions.Logging;

namespace EvlaRen.Monitors;

public class ProcessInjectionMonitor : IDisposable
{
    private readonly PipeServer _pipe;
    private readonly ILogger<ProcessInjectionMonitor> _logger;
    private readonly CancellationTokenSource _cts = new();
    private TraceEventSession? _session;
    /// <summary>
    /// This differs from the session name ProcessMonitor uses, so neither monitor's cleanup of
    /// leftover sessions disposes the other's session.
    /// </summary>
    private const string EtwSessionName = "NorvivexBehaviorEtw";

    private sealed record ModuleRange(ulong Base, ulong Size);
    /// <summary>
    /// Holds the loaded image ranges for each PID, filled by OnImageLoad; each list is locked on
    /// itself whenever it is read or changed.
    /// </summary>
    private readonly ConcurrentDictionary<int, List<ModuleRange>> _modulesByPid = new();
    /// <summary>
    /// Maps a "pid_name" key to its last alert time, so a process alerts at most once per 15
    /// minutes.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _alertCooldown = new();

    /// <summary>
    /// These processes generate code at run time, so threads starting outside images are expected
    /// in them; names are matched ignoring case.
    /// </summary>
    private static readonly HashSet<string> JitProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome", "msedge", "firefox", "opera", "brave",
        "java", "javaw", "node", "deno", "python", "ruby",
        "dotnet", "powershell", "pwsh", "devenv", "Code"
    };

    private static readonly HashSet<string> SystemSkip = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Registry", "smss", "csrss", "wininit",
        "lsass", "services", "svchost", "MsMpEng", "NisSrv",
        "SecurityHealthService"
    };

    public ProcessInjectionMonitor(PipeServer pipe, ILogger<ProcessInjectionMonitor> logger)
    {
        _pipe = pipe;
        _logger = logger;
    }

    public void Start()
    {
        // RunEtw blocks while it processes events, so it runs on a pool thread and Start returns
        // at once.
        Task.Run(() => RunEtw(_cts.Token));
        _logger.LogInformation("Behavior monitor started (ETW Thread + ImageLoad)");
    }

    private void RunEtw(CancellationToken ct)
    {
        try
        {
            // Clears any session still active under this name, such as one left by an earlier run,
            // before creating a new one.
            var existing = TraceEventSession.GetActiveSession(EtwSessionName);
            existing?.Dispose();

            _session = new TraceEventSession(EtwSessionName,
                TraceEventSessionOptions.Create);

            // The Process keyword supplies ProcessStop, ImageLoad supplies the module ranges, and
            // Thread supplies ThreadStart.
            _session.EnableKernelProvider(
                KernelTraceEventParser.Keywords.Process |
                KernelTraceEventParser.Keywords.ImageLoad |
                KernelTraceEventParser.Keywords.Thread,
                KernelTraceEventParser.Keywords.None);

            _session.Source.Kernel.ImageLoad      += OnImageLoad;
            _session.Source.Kernel.ImageUnload    += OnImageUnload;
            _session.Source.Kernel.ProcessStop    += OnProcessStop;
            _session.Source.Kernel.ThreadStart    += OnThreadStart;

            // Cancellation disposes the session, which ends Source.Process below and lets this
            // method return.
            ct.Register(() => _session?.Dispose());

            _session.Source.Process();
        }
        catch (Exception ex)
        {
            // A failure, such as lacking the rights a kernel session needs, is only logged, and
            // the monitor then stays idle.
            _logger.LogWarning(ex, "Behavior monitor ETW session unavailable (requires SYSTEM)");
        }
    }

    private void OnImageLoad(ImageLoadTraceData data)
    {
        // PIDs 0 and 4 are the idle and System processes.
        if (data.ProcessID <= 4) return;
        var list = _modulesByPid.GetOrAdd(data.ProcessID, _ => new List<ModuleRange>());
        lock (list)
        {
            list.Add(new ModuleRange(data.ImageBase, (ulong)data.ImageSize));
        }
    }

    private void OnImageUnload(ImageLoadTraceData data)
    {
        if (_modulesByPid.TryGetValue(data.ProcessID, out var list))
        {
            var baseAddr = data.ImageBase;
            // Entries are removed by base address only, so every range recorded at that base is
            // dropped.
            lock (list) { list.RemoveAll(m => m.Base == baseAddr); }
        }
    }

    private void OnProcessStop(ProcessTraceData data)
    {
        _modulesByPid.TryRemove(data.ProcessID, out _);
    }

    /// <summary>
    /// Alerts when a new thread's Win32 start address falls in no recorded image range of its
    /// process. For example, an image at 0x7FF600000000 with size 0x20000 covers addresses up to
    /// 0x7FF60001FFFF, so a start at 0x1F0000 lies outside it and, once past the filters and the
    /// cooldown, raises an alert.
    /// </summary>
    private void OnThreadStart(ThreadTraceData data)
    {
        if (data.ProcessID <= 4) return;

        var name = data.ProcessName ?? "";
        if (string.IsNullOrEmpty(name)) return;

        if (SystemSkip.Contains(name)) return;
        if (JitProcesses.Contains(name)) return;

        var startAddr = data.Win32StartAddr;

        if (startAddr == 0) return;

        if (!_modulesByPid.TryGetValue(data.ProcessID, out var modules)) return;
        // At least two recorded images are required before judging, so a process with only one
        // load seen yields no alert.
        if (modules.Count < 2) return;

        bool isInModule;
        lock (modules)
        {
            // Ranges are half-open: Base is inside the image, and Base + Size is the first address
            // past it.
            isInModule = modules.Any(m => startAddr >= m.Base && startAddr < m.Base + m.Size);
        }

        if (isInModule) return;

        // The cooldown is keyed on PID and name, so a reused PID under a different name alerts on
        // its own.
        var cooldownKey = $"{data.ProcessID}_{name}";
        if (_alertCooldown.TryGetValue(cooldownKey, out var lastAlert)
            && (DateTime.UtcNow - lastAlert).TotalMinutes < 15)
            return;

        // The time is stored before broadcasting, so a burst of such threads in one process gives
        // a single alert.
        _alertCooldown[cooldownKey] = DateTime.UtcNow;

        _logger.LogWarning(
            "Thread started outside loaded modules: PID {Pid} ({Name}) startAddr=0x{Addr:X}",
            data.ProcessID, name, startAddr);

        var threat = new ThreatAssessment
        {
            Id = Guid.NewGuid().ToString(),
            Category = ThreatCategory.ProcessInjection,
            Severity = ThreatSeverity.High,
            Score = 75,
            Indicators =
            [
                $"Thread started at non-module address 0x{startAddr:X} in {name}",
                "Possible in-memory code injection (shellcode or reflective DLL)"
            ],
            ProcessName = name,
        };

        // This is fire-and-forget: the ETW callback does not wait on the pipe, and a failed
        // broadcast is not observed here.
        _ = _pipe.BroadcastAsync(new IPCMessage
        {
            Type = "THREAT_DETECTED",
            Payload = new ThreatEvent
            {
                Id = Guid.NewGuid().ToString(),
                Assessment = threat,
                Process = new ProcessEvent
                {
                    Pid = data.ProcessID,
                    Name = name,
                    FilePath = "",
                    StartTime = DateTime.UtcNow
                }
            }
        });
    }

    public Task ScanPidNowAsync(int pid, string processName)
        => Task.CompletedTask;

    public void Dispose()
    {
        _cts.Cancel();
        _session?.Dispose();
    }
}
