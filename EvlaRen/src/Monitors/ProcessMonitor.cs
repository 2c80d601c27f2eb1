/*
 * Captures process starts through a kernel ETW session and analyzes each one with ThreatEngine
 * away from the event thread. The ETW callback builds a ProcessEvent, including a hash of the
 * image file, and writes it into a bounded channel of 512 entries that drops the oldest entry when
 * full. A single consumer reads the channel; any assessment above Info is logged, broadcast over
 * the pipe and published on the SecurityEventBus, and a Critical one is also passed to each
 * CriticalThreatDetected handler in turn. IsEnabled pauses intake without stopping the session,
 * and GetSnapshot separately lists the 50 processes with the largest working sets.
 */
using System.Threading.Channels;
using EvlaRen.Core;
using EvlaRen.IPC;
using EvlaRen.Models;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Extensions.Logging;

namespace EvlaRen.Monitors;

public class ProcessMonitor : IDisposable
{
    private readonly ThreatEngine _engine;
    private readonly PipeServer _pipe;
    private readonly SecurityEventBus _bus;
    private readonly ILogger<ProcessMonitor> _logger;
    private readonly CancellationTokenSource _cts = new();
    private TraceEventSession? _session;
    private Task? _etwTask;
    private Task? _consumerTask;

    private const string EtwSessionName = "NorvivexEtw";

    /// <summary>
    /// Handlers are awaited one after another on the consumer, so a slow handler delays every later
    /// event.
    /// </summary>
    public event Func<ThreatAssessment, ProcessEvent, Task>? CriticalThreatDetected;
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// DropOldest keeps the ETW thread from blocking when analysis falls behind, at the cost of
    /// losing the earliest queued starts; SingleReader matches the one ConsumeAsync loop.
    /// </summary>
    private readonly Channel<ProcessEvent> _queue = Channel.CreateBounded<ProcessEvent>(
        new BoundedChannelOptions(512) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });

    public ProcessMonitor(ThreatEngine engine, PipeServer pipe, SecurityEventBus bus, ILogger<ProcessMonitor> logger)
    {
        _engine = engine;
        _pipe = pipe;
        _bus = bus;
        _logger = logger;
    }

    public void Start()
    {
        // Both loops share _cts, so Dispose stops them together.
        _consumerTask = Task.Run(() => ConsumeAsync(_cts.Token));
        _etwTask = Task.Run(() => RunEtw(_cts.Token));
        _logger.LogInformation("Process monitor started (ETW)");
    }

    private void RunEtw(CancellationToken ct)
    {
        try
        {
            // Dispose any orphaned session from a prior run
            var existing = TraceEventSession.GetActiveSession(EtwSessionName);
            existing?.Dispose();

            _session = new TraceEventSession(EtwSessionName,
                TraceEventSessionOptions.Create);

            _session.EnableKernelProvider(
                KernelTraceEventParser.Keywords.Process,
                KernelTraceEventParser.Keywords.None);

            // This runs on the ETW thread, and the file hash is computed here before queuing, so
            // large images slow event intake.
            _session.Source.Kernel.ProcessStart += data =>
            {
                if (!IsEnabled) return;
                if (data.ProcessID <= 4) return;

                // Name prefers the file name from the image path, so "C:\Windows\notepad.exe"
                // gives "notepad.exe", and it falls back to ProcessName when the path is empty.
                var evt = new ProcessEvent
                {
                    Pid = data.ProcessID,
                    Name = string.IsNullOrEmpty(data.ImageFileName)
                        ? data.ProcessName
                        : Path.GetFileName(data.ImageFileName),
                    FilePath = data.ImageFileName ?? "",
                    CommandLine = data.CommandLine,
                    ParentPid = data.ParentID,
                    StartTime = data.TimeStamp,
                    Hash = ComputeHashSafe(data.ImageFileName)
                };

                // On a DropOldest channel TryWrite succeeds until the writer is completed; after
                // Dispose it returns false and the event is discarded.
                _queue.Writer.TryWrite(evt);
            };

            ct.Register(() => _session?.Dispose());

            // Blocks until session is stopped (ETW thread)
            _session.Source.Process();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ETW session failed");
        }
    }

    private async Task ConsumeAsync(CancellationToken ct)
    {
        // ReadAllAsync ends when the writer completes, and it throws OperationCanceledException
        // outside the try when ct is cancelled, which ends the task.
        await foreach (var evt in _queue.Reader.ReadAllAsync(ct))
        {
            try
            {
                var assessment = await _engine.AnalyzeProcessAsync(evt);
                if (assessment.Severity > ThreatSeverity.Info)
                {
                    _logger.LogWarning("[{Sev}] {Name}: {Action}",
                        assessment.Severity, evt.Name, assessment.AttemptedAction);

                    await _pipe.BroadcastAsync(new IPCMessage
                    {
                        Type = "THREAT_DETECTED",
                        Payload = new ThreatEvent
                        {
                            Id = Guid.NewGuid().ToString(),
                            Assessment = assessment,
                            Process = evt
                        }
                    });

                    // The Lolbin category maps to LolbinExecution and any other category maps to
                    // ProcessCreate; Description falls back to the category name when
                    // AttemptedAction is null.
                    _bus.Publish(new SecurityEvent
                    {
                        Type = assessment.Category == ThreatCategory.Lolbin
                            ? SecurityEventType.LolbinExecution
                            : SecurityEventType.ProcessCreate,
                        Pid = evt.Pid,
                        ParentPid = evt.ParentPid,
                        ProcessName = evt.Name,
                        FilePath = evt.FilePath,
                        CommandLine = evt.CommandLine,
                        Description = assessment.AttemptedAction ?? assessment.Category.ToString(),
                        ThreatScore = assessment.Score
                    });

                    if (assessment.Severity == ThreatSeverity.Critical && CriticalThreatDetected != null)
                        foreach (var handler in CriticalThreatDetected.GetInvocationList().Cast<Func<ThreatAssessment, ProcessEvent, Task>>())
                            await handler(assessment, evt);
                }
            }
            catch (Exception ex)
            {
                // An error from one event, including a handler or broadcast failure, is logged at
                // Debug level and the loop moves on to the next event.
                _logger.LogDebug(ex, "Event processing error for {Process}", evt.Name);
            }
        }
    }

    /// <summary>
    /// Returns anonymous objects, and each Process is disposed after its fields are read.
    /// Properties such as StartTime can throw for protected processes, and that entry then falls
    /// back to zeros and empty strings; any failure while listing processes yields an empty list.
    /// </summary>
    public List<object> GetSnapshot()
    {
        try
        {
            return System.Diagnostics.Process.GetProcesses()
                .OrderByDescending(p => p.WorkingSet64)
                .Take(50)
                .Select(p =>
                {
                    using var _ = p;
                    try
                    {
                        return (object)new
                        {
                            pid = p.Id,
                            name = p.ProcessName,
                            memoryMb = Math.Round(p.WorkingSet64 / 1024.0 / 1024.0, 1),
                            startTime = p.StartTime.ToString("o"),
                            responding = p.Responding
                        };
                    }
                    catch { return new { pid = p.Id, name = p.ProcessName, memoryMb = 0.0, startTime = "", responding = false }; }
                })
                .ToList();
        }
        catch { return new(); }
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 of the file, or null for an empty path, a missing file or
    /// any read error such as a locked file.
    /// </summary>
    private static string? ComputeHashSafe(string? path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        try
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch { return null; }
    }

    /// <summary>
    /// Cancel runs the registered session disposal and stops the consumer, and completing the
    /// writer makes later TryWrite calls fail.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _session?.Dispose();
        _queue.Writer.TryComplete();
    }
}
