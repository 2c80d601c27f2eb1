using System.Text.Json;
using EvlaRen.AI;
using EvlaRen.Core;
using EvlaRen.Database;
using EvlaRen.Detection;
using EvlaRen.IPC;
using EvlaRen.Models;
using EvlaRen.Monitors;

namespace EvlaRen;

/// <summary>
/// Starts every part of the service and answers the app's requests. A part that cannot run on
/// this machine logs its failure and the rest goes on.
/// </summary>
public class Worker : BackgroundService
{
    private readonly IServiceProvider _services;
    private readonly PipeServer _pipe;
    private readonly EventCorrelator _correlator;
    private readonly ProcessMonitor _processMonitor;
    private readonly QuarantineManager _quarantine;
    private readonly RollbackManager _rollback;
    private readonly ILogger<Worker> _logger;
    private readonly List<FileSystemWatcher> _watchers = new();

    public Worker(IServiceProvider services, ILogger<Worker> logger)
    {
        _services = services;
        _logger = logger;
        _pipe = services.GetRequiredService<PipeServer>();
        _correlator = services.GetRequiredService<EventCorrelator>();
        _processMonitor = services.GetRequiredService<ProcessMonitor>();
        _quarantine = services.GetRequiredService<QuarantineManager>();
        _rollback = services.GetRequiredService<RollbackManager>();
    }

    /// <summary>
    /// Registers every part of the service as a singleton, and this Worker to start them.
    /// </summary>
    public static void AddServices(IServiceCollection services, string databasePath)
    {
        services.AddSingleton(_ => new ThreatRepository(databasePath));
        services.AddSingleton<HashDatabase>();
        services.AddSingleton<CloudHashChecker>();
        services.AddSingleton<AIThreatAnalyzer>();
        services.AddSingleton<AttackChainAnalyzer>();
        services.AddSingleton<AIExplainer>();
        services.AddSingleton<SecurityEventBus>();
        services.AddSingleton<ThreatEngine>();
        services.AddSingleton<RansomwareGuard>();
        services.AddSingleton<QuarantineManager>();
        services.AddSingleton<RollbackManager>();
        services.AddSingleton<HealthScoreCalculator>();
        services.AddSingleton<EventCorrelator>();
        services.AddSingleton<PipeServer>();
        services.AddSingleton<AmsiPipeServer>();
        services.AddSingleton<ProcessMonitor>();
        services.AddSingleton<RegistryMonitor>();
        services.AddSingleton<ProcessInjectionMonitor>();
        services.AddSingleton<StartupMonitor>();
        services.AddSingleton<HoneypotMonitor>();
        services.AddHostedService<Worker>();
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        WscRegistrar.Register(_logger);

        await _services.GetRequiredService<AmsiPipeServer>().StartAsync(ct);

        _correlator.Start();

        _processMonitor.CriticalThreatDetected += (assessment, process) =>
            _quarantine.QuarantineFileAsync(process.FilePath, assessment);
        _processMonitor.Start();
        _services.GetRequiredService<RegistryMonitor>().Start();
        _services.GetRequiredService<ProcessInjectionMonitor>().Start();

        _ = RunStartupMonitorAsync(ct);

        _services.GetRequiredService<HoneypotMonitor>().Initialize();
        WatchUserFolders();

        // The app is served last, so its first answer means every part has started.
        _pipe.RequestHandler = HandleRequestAsync;
        await _pipe.StartAsync(ct);

        _logger.LogInformation("EvlaRen service started");
    }

    private async Task RunStartupMonitorAsync(CancellationToken ct)
    {
        try
        {
            await _services.GetRequiredService<StartupMonitor>().StartAsync(ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Startup monitor unavailable");
        }
    }

    /// <summary>
    /// Hands every created, changed or renamed file under the user's folders to the rollback tracker.
    /// </summary>
    private void WatchUserFolders()
    {
        foreach (var folder in new[]
        {
            Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.Desktop,
            Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.MyVideos, Environment.SpecialFolder.MyMusic,
        })
        {
            var path = Environment.GetFolderPath(folder);
            try
            {
                var watcher = new FileSystemWatcher(path)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                };
                watcher.Created += (_, e) => _rollback.TrackChange(e.FullPath);
                watcher.Changed += (_, e) => _rollback.TrackChange(e.FullPath);
                watcher.Renamed += (_, e) => _rollback.TrackChange(e.FullPath);
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Cannot watch {Folder} for rollback", folder);
            }
        }
        _logger.LogInformation("Rollback tracker watching {Count} folders", _watchers.Count);
    }

    private async Task<IPCMessage?> HandleRequestAsync(IPCMessage request)
    {
        var payload = request.Payload is JsonElement element ? element : default;

        switch (request.Type)
        {
            case "GET_HEALTH":
                return Reply("HEALTH_SCORE", await _services.GetRequiredService<HealthScoreCalculator>().CalculateAsync());
            case "GET_PROCESSES":
                return Reply("PROCESS_LIST", _processMonitor.GetSnapshot());
            case "GET_STARTUP_ENTRIES":
                return Reply("STARTUP_ENTRIES", _services.GetRequiredService<StartupMonitor>().GetStartupEntries());
            case "GET_QUARANTINE":
                return Reply("QUARANTINE_LIST", await _quarantine.GetAllAsync());
            case "RESTORE_QUARANTINE":
                var id = payload.GetProperty("id").GetString()!;
                return Reply("RESTORE_RESULT", new { id, success = await _quarantine.RestoreAsync(id) });
            case "ROLLBACK":
                await _rollback.RollbackAsync(DateTime.UtcNow.AddMinutes(-payload.GetProperty("minutes").GetDouble()));
                return null;
            case "EXPLAIN_PROCESS":
                return Reply("PROCESS_EXPLANATION", LocalThreatAI.ExplainProcess(
                    payload.GetProperty("name").GetString()!,
                    payload.GetProperty("path").GetString()!,
                    payload.GetProperty("isSigned").GetBoolean(),
                    payload.GetProperty("publisher").GetString()!));
            case "EXPLAIN_CONNECTION":
                return Reply("CONNECTION_EXPLANATION", LocalThreatAI.ExplainConnection(
                    payload.GetProperty("processName").GetString()!,
                    payload.GetProperty("remoteIp").GetString()!,
                    payload.GetProperty("remotePort").GetInt32(),
                    payload.GetProperty("status").GetString()!));
            case "SET_PROTECTION":
                _processMonitor.IsEnabled = payload.GetProperty("enabled").GetBoolean();
                _logger.LogInformation("Protection {State}", _processMonitor.IsEnabled ? "enabled" : "disabled");
                return null;
            default:
                _logger.LogWarning("Unknown app request: {Type}", request.Type);
                return null;
        }
    }

    private static IPCMessage Reply(string type, object payload) => new() { Type = type, Payload = payload };

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        WscRegistrar.Unregister(_logger);
        _correlator.Stop();
        foreach (var watcher in _watchers)
            watcher.Dispose();
        await base.StopAsync(cancellationToken);
    }
}
