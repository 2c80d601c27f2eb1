using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvlaRen.Database;
using EvlaRen.Models;

namespace EvlaRen.IPC;

/// <summary>
/// Named-pipe server for the desktop app. Both directions use the AMSI pipe's framing:
/// [4-byte little-endian length][UTF-8 JSON of an IPCMessage].
/// </summary>
public class PipeServer
{
    public const string PipeName = "Norvivex";

    public static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    private readonly ThreatRepository _db;
    private readonly ILogger<PipeServer> _logger;
    private readonly ConcurrentDictionary<NamedPipeServerStream, SemaphoreSlim> _clients = new();

    /// <summary>
    /// Answers one request from the app; a non-null reply goes back to that app only.
    /// </summary>
    public Func<IPCMessage, Task<IPCMessage?>>? RequestHandler { get; set; }

    public PipeServer(ThreatRepository db, ILogger<PipeServer> logger)
    {
        _db = db;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken ct)
    {
        _ = Task.Run(() => ListenLoopAsync(ct), ct);
        _logger.LogInformation("App pipe '{Pipe}' listening", PipeName);
        return Task.CompletedTask;
    }

    private async Task ListenLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                server = new NamedPipeServerStream(PipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(ct);
                _clients[server] = new SemaphoreSlim(1, 1);
                _ = ReadLoopAsync(server, ct);
                server = null;
            }
            catch (OperationCanceledException) { server?.Dispose(); break; }
            catch (Exception ex)
            {
                server?.Dispose();
                _logger.LogDebug(ex, "App pipe accept error");
                await Task.Delay(500, ct);
            }
        }
    }

    private async Task ReadLoopAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        try
        {
            var lenBuf = new byte[4];
            while (await server.ReadAtLeastAsync(lenBuf, 4, false, ct) == 4)
            {
                var msgBuf = new byte[BitConverter.ToInt32(lenBuf)];
                if (await server.ReadAtLeastAsync(msgBuf, msgBuf.Length, false, ct) < msgBuf.Length) break;

                try
                {
                    var request = JsonSerializer.Deserialize<IPCMessage>(msgBuf, Json)!;
                    var reply = RequestHandler is null ? null : await RequestHandler(request);
                    if (reply is not null)
                        await SendAsync(server, reply);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "App request failed: {Json}", Encoding.UTF8.GetString(msgBuf));
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "App pipe read error");
        }
        finally
        {
            Drop(server);
        }
    }

    /// <summary>
    /// Sends the message to every connected app. A THREAT_DETECTED assessment is stored first,
    /// since the health score counts the stored threats.
    /// </summary>
    public async Task BroadcastAsync(IPCMessage message)
    {
        if (message is { Type: "THREAT_DETECTED", Payload: ThreatEvent evt })
        {
            try { await _db.AddThreatAsync(evt.Assessment); }
            catch (Exception ex) { _logger.LogError(ex, "Could not store threat {Id}", evt.Assessment.Id); }
        }

        foreach (var client in _clients.Keys)
        {
            try { await SendAsync(client, message); }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "App pipe write error");
                Drop(client);
            }
        }
    }

    private async Task SendAsync(NamedPipeServerStream client, IPCMessage message)
    {
        if (!_clients.TryGetValue(client, out var gate)) return;
        var data = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        await gate.WaitAsync();
        try
        {
            await client.WriteAsync(BitConverter.GetBytes(data.Length));
            await client.WriteAsync(data);
            await client.FlushAsync();
        }
        finally
        {
            gate.Release();
        }
    }

    private void Drop(NamedPipeServerStream client)
    {
        if (_clients.TryRemove(client, out _))
            client.Dispose();
    }
}
