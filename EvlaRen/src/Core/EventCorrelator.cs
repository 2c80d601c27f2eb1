using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using EvlaRen.AI;
using EvlaRen.IPC;
using EvlaRen.Models;

namespace EvlaRen.Core;

/// <summary>
/// Kijkt naar patronen tussen processen — niet naar losse events.
/// Bouwt een boom van parent→child relaties en detecteert aanvalsketens.
///
/// Einde geval dat we vangen:
///   WINWORD.EXE → cmd.exe → powershell.exe → verbinding met extern IP
///   Niet als losse events, maar als één aanvalsketen met 1 oordeel.
///
/// Hoe het werkt:
/// 1. Bewaart het parent→child dictionary bij elke procesgebeurtenis.
/// 2. Duwt verdachte processen in een ProcessChainNode.
/// 3. Checkt bij elk nieuw event of de keten van het gebeurtenisproces
///    nu als kwaadaardig gescoord kan worden met gecombineerd gewicht.
/// 4. Stuurt bij drempel overschrijden één AI-verzoek met de hele keten.
/// </summary>
public class EventCorrelator
{
    private readonly AttackChainAnalyzer _ai;
    private readonly PipeServer _pipe;
    private readonly ILogger<EventCorrelator> _logger;
    private readonly SecurityEventBus _bus;

    // Time window to stitch together related events
    internal static readonly TimeSpan EventWindow = TimeSpan.FromMinutes(10);

    // Only send to AI if combined chain score exceeds this
    private const int ScoreThreshold = 100;

    // Require at least N processes in the chain (avoid single-process false positives)
    private const int MinProcesses = 2;

    // Cooldown between AI analyses for the same root process
    private const int AnalysisCooldownMin = 15;

    // pid → ProcessChainNode for every process with recent suspicious activity
    private readonly ConcurrentDictionary<int, ProcessChainNode> _nodes = new();

    // child pid → parent pid, for all processes
    private readonly ConcurrentDictionary<int, int> _parentMap = new();

    // pid of root → last time we sent an AI analysis
    private readonly ConcurrentDictionary<int, DateTime> _analyzedRoots = new();

    public EventCorrelator(AttackChainAnalyzer ai, PipeServer pipe,
        SecurityEventBus bus, ILogger<EventCorrelator> logger)
    {
        _ai     = ai;
        _pipe   = pipe;
        _bus    = bus;
        _logger = logger;
    }

    public void Start()
    {
        _bus.EventPublished += OnEvent;
        Task.Run(CleanupLoopAsync);
        _logger.LogInformation("Attack chain correlator started");
    }

    public void Stop() => _bus.EventPublished -= OnEvent;

    private void OnEvent(SecurityEvent evt)
    {
        // Track parent→child
        if (evt.ParentPid > 4)
            _parentMap.TryAdd(evt.Pid, evt.ParentPid);

        // Keep recent events per process
        var node = _nodes.GetOrAdd(evt.Pid, pid => new ProcessChainNode(pid, evt.ProcessName));
        node.AddEvent(evt);

        // Evaluate the chain from the root
        _ = Task.Run(() => EvaluateChainAsync(evt.Pid)).ContinueWith(
            t => _logger.LogError(t.Exception, "Attack chain evaluation failed"), TaskContinuationOptions.OnlyOnFaulted);
    }

    private async Task EvaluateChainAsync(int pid)
    {
        var rootPid = FindRoot(pid);
        var chain   = CollectChain(rootPid);

        if (chain.Count < MinProcesses)
            return;

        int totalScore = chain.Sum(n => n.RecentScore);
        if (totalScore < ScoreThreshold)
            return;

        // Cooldown to avoid spamming AI for the same chain
        if (_analyzedRoots.TryGetValue(rootPid, out var lastAnalysis))
        {
            if ((DateTime.UtcNow - lastAnalysis).TotalMinutes < AnalysisCooldownMin)
                return;
        }

        // Require at least two distinct process names in the chain
        var processNames = chain.Select(n => n.ProcessName.ToLowerInvariant()).Distinct().ToList();
        // This drops chains where one program spawns only copies of itself, for example cmd.exe →
        // cmd.exe. The comparison ignores case.
        if (processNames.Count < 2) return;

        // Must involve a network event, an AMSI alert, a LOLBin or an injection
        bool hasNetwork   = chain.Any(n => n.HasEventType(SecurityEventType.NetworkConnection));
        bool hasAmsi      = chain.Any(n => n.HasEventType(SecurityEventType.AmsiAlert));
        bool hasLolbin    = chain.Any(n => n.HasEventType(SecurityEventType.LolbinExecution));
        bool hasInjection = chain.Any(n => n.HasEventType(SecurityEventType.InjectionDetected));

        // Score alone is not enough. At least one of these four event types must be somewhere in
        // the chain.
        if (!hasNetwork && !hasAmsi && !hasLolbin && !hasInjection)
            return;

        // The cooldown is stamped before the AI call, so a chain that was already sent is not sent
        // again while the call is running. The stamp only lands if the map still holds what the
        // check above read, so of several tasks for the same chain only one goes on.
        var stamped = lastAnalysis == default
            ? _analyzedRoots.TryAdd(rootPid, DateTime.UtcNow)
            : _analyzedRoots.TryUpdate(rootPid, DateTime.UtcNow, lastAnalysis);
        if (!stamped) return;

        var chainDescription = BuildChainDescription(chain);

        _logger.LogInformation(
            "Attack chain detected — {Processes} processes, score {Score}. Sending to AI.",
            chain.Count, totalScore);

        var verdict = await _ai.AnalyzeAsync(chainDescription);

        // Any verdict string other than exactly "clean" goes on to the confidence check, including
        // unexpected values.
        if (verdict == null || verdict.Verdict == "clean")
            return;

        if (verdict.Confidence < 60)
            return;

        // Anything other than "Critical" or "High", including null or other casing, maps to
        // Medium.
        var severity = verdict.Severity switch
        {
            "Critical" => ThreatSeverity.Critical,
            "High"     => ThreatSeverity.High,
            _          => ThreatSeverity.Medium,
        };

        // The first collected node is the root found by FindRoot, as long as the root still has
        // recent events.
        var threatRoot = chain.First();
        string? path = null;
        // The root process may have exited, or its module may be unreadable (for example because
        // of access rights). Any failure leaves the path null, and the event still goes out with
        // an empty FilePath.
        try { path = Process.GetProcessById(threatRoot.Pid).MainModule?.FileName; } catch { }

        var evtAssessment = new ThreatAssessment
        {
            Id               = Guid.NewGuid().ToString(),
            Category         = ThreatCategory.AttackChain,
            Severity         = severity,
            Score            = Math.Min(ScoreThreshold, verdict.Confidence),
            Indicators       = chain.SelectMany(n => n.RecentEvents.Select(e => e.Description))
                                    .Distinct().Take(6).ToList(),
            ProcessName      = threatRoot.ProcessName,
            ProcessPath      = path,
            AttemptedAction  = verdict.Technique,
            HumanExplanation = $"[{verdict.Confidence}% zekerheid] {verdict.Summary} " +
                               $"Techniek: {verdict.Technique}. " +
                               $"Betrokken processen: {string.Join(" → ", processNames)}.",
        };

        await _pipe.BroadcastAsync(new IPCMessage
        {
            Type    = "THREAT_DETECTED",
            Payload = new ThreatEvent
            {
                Id         = Guid.NewGuid().ToString(),
                Assessment = evtAssessment,
                Process    = new ProcessEvent
                {
                    Pid       = threatRoot.Pid,
                    Name      = threatRoot.ProcessName,
                    FilePath  = path ?? "",
                    StartTime = DateTime.UtcNow,
                }
            }
        });

        _logger.LogWarning("Attack chain broadcast: {Technique} — {Processes} — {Confidence}%",
            verdict.Technique, string.Join(" → ", processNames), verdict.Confidence);
    }

    private int FindRoot(int pid)
    {
        var current = pid;
        int guard   = 0;
        // Walks up at most 20 parent links, so a cycle in _parentMap (for example after PID reuse)
        // cannot loop forever. The climb stops at the first ancestor with no node or no recent
        // events, so the root is the highest process that still has recent activity, not the true
        // process-tree root.
        while (guard++ < 20 && _parentMap.TryGetValue(current, out var parent))
        {
            if (!_nodes.TryGetValue(parent, out var parentNode) || !parentNode.HasRecentEvents)
                break;
            current = parent;
        }
        return current;
    }

    private List<ProcessChainNode> CollectChain(int rootPid)
    {
        var result = new List<ProcessChainNode>();
        var visited = new HashSet<int>();
        Collect(rootPid, result, visited);
        return result;
    }

    private void Collect(int pid, List<ProcessChainNode> result, HashSet<int> visited)
    {
        if (!visited.Add(pid))
            return;

        if (!_nodes.TryGetValue(pid, out var node))
            return;

        // A node whose events have all aged out stops the walk, so its descendants are left out of
        // this chain even if they have recent events.
        if (!node.HasRecentEvents)
            return;

        result.Add(node);

        // Children are found by scanning the whole parent map for each node, so each walk costs
        // nodes × map size. The visited set stops a PID cycle from recursing forever.
        foreach (var child in _parentMap)
            if (child.Value == pid)
                Collect(child.Key, result, visited);
    }

    private static string BuildChainDescription(List<ProcessChainNode> chain)
    {
        var sb = new StringBuilder();

        foreach (var node in chain)
        {
            sb.AppendLine($"Process: {node.ProcessName} (PID {node.Pid})");
            foreach (var e in node.RecentEvents.OrderBy(e => e.Timestamp))
            {
                sb.AppendLine($"  [{e.Timestamp:HH:mm:ss}] {e.Type}: {e.Description}");
                if (!string.IsNullOrEmpty(e.NetworkDest))
                    sb.AppendLine($"    Netwerk: {e.NetworkDest}");
                if (!string.IsNullOrEmpty(e.CommandLine))
                    sb.AppendLine($"    Commandline: {e.CommandLine[..Math.Min(120, e.CommandLine.Length)]}");
            }
            sb.AppendLine($"  Totaal risicoscore: {node.RecentScore}");
            sb.AppendLine();
        }

        return sb.ToString();
    }

    private async Task CleanupLoopAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
        while (await timer.WaitForNextTickAsync())
        {
            // Remove nodes with no recent events (older than EventWindow)
            foreach (var pid in _nodes.Keys.ToList())
            {
                if (_nodes.TryGetValue(pid, out var node) && !node.HasRecentEvents)
                    _nodes.TryRemove(pid, out _);
            }

            // Remove parent entries whose child process has been removed
            foreach (var pid in _parentMap.Keys.ToList())
            {
                // Parent links are dropped only when the child has no node. Links for children
                // that never had a node disappear on the next pass.
                if (!_nodes.ContainsKey(pid))
                    _parentMap.TryRemove(pid, out _);
            }

            // Clean up analyzed roots once the cooldown has passed
            var cutoff = DateTime.UtcNow.AddMinutes(-AnalysisCooldownMin);
            foreach (var pid in _analyzedRoots.Keys.ToList())
            {
                if (_analyzedRoots.TryGetValue(pid, out var t) && t < cutoff)
                    _analyzedRoots.TryRemove(pid, out _);
            }
        }
    }
}

/// <summary>Represents one process in the attack chain with its recent security events.</summary>
internal class ProcessChainNode
{
    private static readonly TimeSpan Window = EventCorrelator.EventWindow;

    public int    Pid         { get; }
    public string ProcessName { get; }

    private readonly List<SecurityEvent> _events = [];
    private readonly object _lock = new();

    public ProcessChainNode(int pid, string name)
    {
        Pid         = pid;
        ProcessName = name;
    }

    public void AddEvent(SecurityEvent evt)
    {
        lock (_lock)
        {
            // Events that have aged out of the window are dropped, so a long-running process does
            // not pile them up.
            var cutoff = DateTime.UtcNow - Window;
            _events.RemoveAll(e => e.Timestamp <= cutoff);
            _events.Add(evt);
        }
    }

    public IReadOnlyList<SecurityEvent> RecentEvents
    {
        get
        {
            var cutoff = DateTime.UtcNow - Window;
            lock (_lock)
                return _events.Where(e => e.Timestamp > cutoff).ToList();
        }
    }

    /// <summary>
    /// Each of these properties re-filters the events, so values read one after another may differ
    /// slightly as events age out.
    /// </summary>
    public int    RecentScore    => RecentEvents.Sum(e => e.ThreatScore);
    public bool   HasRecentEvents => RecentEvents.Count > 0;

    public bool HasEventType(SecurityEventType type) =>
        RecentEvents.Any(e => e.Type == type);
}
