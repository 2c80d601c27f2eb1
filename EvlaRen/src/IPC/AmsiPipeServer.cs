/*
 * Accepts alert messages over a named pipe and turns each one into a critical threat.
 * ListenLoopAsync creates a fresh inbound server stream for each client, waits for a connection,
 * hands the stream to HandleConnectionAsync without awaiting it, and loops to accept the next
 * client. The handler reads one length-prefixed JSON alert and builds a ThreatAssessment and
 * ThreatEvent from it. It broadcasts the event through the shared PipeServer and then publishes a
 * SecurityEvent on the bus. StartAsync starts the loop and returns at once.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using EvlaRen.Core;
using EvlaRen.Models;

namespace EvlaRen.IPC;

/// <summary>
/// Named-pipe server for AMSI (Antimalware Scan Interface) alert messages.
/// Receives alerts from the AMSI provider when it blocks malicious scripts.
/// </summary>
public class AmsiPipeServer
{
    private readonly PipeServer _pipe;
    private readonly SecurityEventBus _bus;
    private readonly ILogger<AmsiPipeServer> _logger;
    private CancellationToken _ct;

    public AmsiPipeServer(PipeServer pipe, SecurityEventBus bus, ILogger<AmsiPipeServer> logger)
    {
        _pipe = pipe; _bus = bus; _logger = logger;
    }

    public Task StartAsync(CancellationToken ct)
    {
        _ct = ct;
        // The loop runs on the thread pool so StartAsync can return immediately; its task is
        // discarded, so exceptions from it are not observed here.
        _ = Task.Run(() => ListenLoopAsync(ct), ct);
        _logger.LogInformation("AMSI alert pipe listening");
        return Task.CompletedTask;
    }

    private async Task ListenLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                // A max instance count of -1 lets a new instance be created while earlier
                // connections are still being handled.
                server = new NamedPipeServerStream(
                    "SolviLorAlert",
                    PipeDirection.In, -1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(ct);
                // Not awaited so the next client can be accepted right away; the handler owns and
                // disposes the stream, which is why the local is nulled so neither catch block
                // disposes it.
                _ = HandleConnectionAsync(server, ct);
                server = null;
            }
            catch (OperationCanceledException) { server?.Dispose(); break; }
            catch (Exception ex)
            {
                server?.Dispose();
                _logger.LogDebug(ex, "AMSI pipe accept error");
                // The 500 ms pause stops repeated accept failures from spinning; cancellation
                // during the delay throws OperationCanceledException out of the loop.
                await Task.Delay(500, ct);
            }
        }
    }

    private async Task HandleConnectionAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        try
        {
            // Protocol: 4-byte length prefix + UTF-8 JSON payload
            var lenBuf = new byte[4];
            int bytesRead;
            // With throwOnEndOfStream false, a client that closes early yields fewer than 4 bytes
            // and the message is dropped.
            if (await server.ReadAtLeastAsync(lenBuf, 4, false, ct) < 4) return;

            // Decoded in the machine's byte order, so on little-endian hardware the bytes 2C 01 00
            // 00 give 300.
            int msgLen = BitConverter.ToInt32(lenBuf);
            // Rejects zero, negative and over-64 KiB lengths before any buffer is allocated.
            if (msgLen <= 0 || msgLen > 65536) return;

            var msgBuf = new byte[msgLen];
            // Because the buffer is exactly msgLen long, bytesRead equals msgLen whenever this
            // check passes.
            if ((bytesRead = await server.ReadAtLeastAsync(msgBuf, msgLen, false, ct)) < msgLen) return;

            var json = Encoding.UTF8.GetString(msgBuf, 0, bytesRead);
            // With default options, JSON property names must match the record's parameter names
            // case-sensitively.
            var msg  = JsonSerializer.Deserialize<AmsiAlertMessage>(json);
            if (msg == null) return;

            _logger.LogWarning("[AMSI] {Rule} in {App}: {Description}", msg.Rule, msg.AppName, msg.Description);

            // AMSI confirmed malicious script -> always Critical
            var assessment = new ThreatAssessment
            {
                Id               = Guid.NewGuid().ToString(),
                Severity         = ThreatSeverity.Critical,
                Category         = ThreatCategory.PowerShellAbuse,
                Score            = 100,
                ProcessName      = msg.AppName,
                ProcessPath      = null,
                HumanExplanation = BuildExplanation(msg),
                AttemptedAction  = $"AMSI: {msg.Description}",
                Indicators       = [$"AMSI interceptie: {msg.Rule}", $"Applicatie: {msg.AppName}", $"Scriptinhoud: {msg.Snippet}"]
            };

            // Pid is 0 because the alert carries no process id; the event reuses the assessment's
            // id.
            var evt = new ThreatEvent
            {
                Id         = assessment.Id,
                Assessment = assessment,
                Process    = new ProcessEvent
                {
                    Pid       = 0,
                    Name      = msg.AppName ?? "script",
                    FilePath  = msg.ContentName ?? "",
                    StartTime = DateTime.UtcNow
                }
            };

            // If broadcasting throws, the bus publish below is skipped and the error is only
            // logged at debug level.
            await _pipe.BroadcastAsync(new IPCMessage { Type = "THREAT_DETECTED", Payload = evt });

            _bus.Publish(new SecurityEvent
            {
                Type         = SecurityEventType.AmsiAlert,
                ProcessName  = msg.AppName ?? "script",
                Description  = $"AMSI: {msg.Rule} — {msg.Description}",
                ThreatScore  = 100
            });
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "AMSI message handling error");
        }
        finally
        {
            // Runs on every path, including the early returns, so each accepted stream is closed
            // exactly once.
            server.Dispose();
        }
    }

    private static string BuildExplanation(AmsiAlertMessage msg) =>
        $"Norvivex heeft een kwaadaardig script geblokkeerd in {msg.AppName ?? "een applicatie"}. " +
        $"Gedetecteerde aanvalstechniek: {msg.Description}. " +
        $"Het script werd geblokkeerd voordat het kon worden uitgevoerd.";

    /// <summary>
    /// Every field is nullable; missing JSON properties stay null, and AppName and ContentName get
    /// fallbacks where they are used.
    /// </summary>
    private sealed record AmsiAlertMessage(
        string? AppName,
        string? ContentName,
        string? Rule,
        string? Description,
        string? Snippet);
}
