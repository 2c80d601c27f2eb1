using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using CloudServices;
using EvlaRen;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests;

/// <summary>
/// The service as Program.cs joins it, with HOME and the database in a temporary folder and the
/// outside servers pointed at the CloudServices stand-in on a free loopback port.
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    public string Root { get; } = Directory.CreateTempSubdirectory("evlaren-").FullName;
    public string Home => Path.Combine(Root, "home");
    public string HashList => Path.Combine(Root, "hashes.txt");
    public string StubUrl { get; private set; } = "";
    public IServiceProvider Services => _host.Services;

    private WebApplication _stub = null!;
    private IHost _host = null!;

    public async Task InitializeAsync()
    {
        foreach (var folder in new[] { "Documents", "Desktop", "Pictures", "Videos", "Music" })
            Directory.CreateDirectory(Path.Combine(Home, folder));
        Environment.SetEnvironmentVariable("HOME", Home);
        File.WriteAllText(HashList, "");

        _stub = CloudStub.Create(["--urls", "http://127.0.0.1:0", "--hashes", HashList, "--Logging:LogLevel:Default", "Warning"]);
        await _stub.StartAsync();
        StubUrl = _stub.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

        var builder = Host.CreateApplicationBuilder();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["AI:Url"] = StubUrl + "/v1/chat/completions",
            ["MalwareBazaar:Url"] = StubUrl + "/api/v1/",
        });
        builder.Logging.ClearProviders();
        Worker.AddServices(builder.Services, Path.Combine(Root, "norvivex.db"));
        _host = builder.Build();
        await _host.StartAsync();

        using var app = await AppClient.ConnectAsync();
        await app.SendAsync("GET_HEALTH");
        await app.ReceiveAsync("HEALTH_SCORE");
    }

    public async Task DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
        await _stub.DisposeAsync();
        Directory.Delete(Root, recursive: true);
    }
}

[CollectionDefinition("service")]
public class ServiceGroup : ICollectionFixture<ServiceFixture>;

/// <summary>
/// A desktop-app stand-in on the pipe "Norvivex", using its framing in both directions.
/// </summary>
public sealed class AppClient : IDisposable
{
    private readonly NamedPipeClientStream _pipe = new(".", "Norvivex", PipeDirection.InOut, PipeOptions.Asynchronous);

    public static async Task<AppClient> ConnectAsync()
    {
        var client = new AppClient();
        await client._pipe.ConnectAsync(10000);
        return client;
    }

    public async Task SendAsync(string type, object? payload = null)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(new { Type = type, Payload = payload, Timestamp = DateTime.UtcNow });
        await _pipe.WriteAsync(BitConverter.GetBytes(data.Length));
        await _pipe.WriteAsync(data);
    }

    /// <summary>Reads until a message of this type arrives; other messages are skipped.</summary>
    public async Task<JsonElement> ReceiveAsync(string type, int timeoutMs = 10000)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        while (true)
        {
            var len = new byte[4];
            await _pipe.ReadExactlyAsync(len, cts.Token);
            var data = new byte[BitConverter.ToInt32(len)];
            await _pipe.ReadExactlyAsync(data, cts.Token);
            var message = JsonDocument.Parse(Encoding.UTF8.GetString(data)).RootElement;
            if (message.GetProperty("Type").GetString() == type)
                return message.GetProperty("Payload");
        }
    }

    public void Dispose() => _pipe.Dispose();
}
