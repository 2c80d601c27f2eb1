using EvlaRen.Core;
using EvlaRen.Models;
using EvlaRen.Monitors;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Security.Tests;

[Collection("service")]
public class AppPipeTests(ServiceFixture service)
{
    private static int ThreatActivity(System.Text.Json.JsonElement health) =>
        health.GetProperty("Components").EnumerateArray()
            .First(c => c.GetProperty("Name").GetString() == "Threat Activity").GetProperty("Score").GetInt32();

    [Fact]
    public async Task TouchedDecoy_IsBroadcastAndLowersThreatActivity()
    {
        using var app = await AppClient.ConnectAsync();
        await app.SendAsync("GET_HEALTH");
        var before = await app.ReceiveAsync("HEALTH_SCORE");
        Assert.Equal(3, before.GetProperty("Components").GetArrayLength());

        var decoys = new[] { "Documents/Wachtwoorden_2026.docx", "Documents/Belastingaangifte_2025.pdf", "Desktop/bitcoin-wallet-backup.dat", "Desktop/private_keys.txt" }
            .Select(d => Path.Combine(service.Home, d)).ToList();
        Assert.All(decoys, d => Assert.True(File.Exists(d)));
        await File.AppendAllTextAsync(decoys[0], "encrypted");

        var threat = await app.ReceiveAsync("THREAT_DETECTED");
        Assert.Equal("RansomwareHeuristic", threat.GetProperty("Assessment").GetProperty("Category").GetString());

        await app.SendAsync("GET_HEALTH");
        Assert.True(ThreatActivity(await app.ReceiveAsync("HEALTH_SCORE")) < ThreatActivity(before));
    }

    [Fact]
    public async Task GetProcesses_ListsThisMachinesProcesses()
    {
        using var app = await AppClient.ConnectAsync();
        await app.SendAsync("GET_PROCESSES");
        var list = await app.ReceiveAsync("PROCESS_LIST");
        Assert.Contains(list.EnumerateArray(), p => p.GetProperty("pid").GetInt32() == Environment.ProcessId);
    }

    [Fact]
    public async Task SetProtection_SwitchesTheProcessMonitor()
    {
        using var app = await AppClient.ConnectAsync();
        var monitor = service.Services.GetRequiredService<ProcessMonitor>();
        await app.SendAsync("SET_PROTECTION", new { enabled = false });
        await app.SendAsync("GET_PROCESSES");
        await app.ReceiveAsync("PROCESS_LIST");
        Assert.False(monitor.IsEnabled);
        monitor.IsEnabled = true;
    }

    [Fact]
    public async Task Explanations_FollowTheLangSetting()
    {
        using var app = await AppClient.ConnectAsync();
        var connection = new { processName = "evil.exe", remoteIp = "203.0.113.5", remotePort = 4444, status = "suspicious" };
        try
        {
            AppSettings.Lang = "en";
            await app.SendAsync("EXPLAIN_PROCESS", new { name = "dropper.exe", path = @"C:\Users\a\Downloads\dropper.exe", isSigned = false, publisher = "" });
            Assert.Contains("Downloads folder", (await app.ReceiveAsync("PROCESS_EXPLANATION")).GetString());
            await app.SendAsync("EXPLAIN_PROCESS", new { name = "chrome.exe", path = @"C:\Users\a\Downloads\chrome.exe", isSigned = false, publisher = "" });
            Assert.Contains("Downloads folder", (await app.ReceiveAsync("PROCESS_EXPLANATION")).GetString());
            await app.SendAsync("EXPLAIN_CONNECTION", connection);
            Assert.Contains("commonly used by malware", (await app.ReceiveAsync("CONNECTION_EXPLANATION")).GetString());

            AppSettings.Lang = "nl";
            await app.SendAsync("EXPLAIN_CONNECTION", connection);
            Assert.Contains("vaak door malware", (await app.ReceiveAsync("CONNECTION_EXPLANATION")).GetString());
        }
        finally
        {
            AppSettings.Lang = "nl";
        }
    }

    [Fact]
    public async Task Quarantine_IsListedAndRestored()
    {
        var file = Path.Combine(service.Root, "payload.exe");
        await File.WriteAllTextAsync(file, "MZ payload");
        var threat = new ThreatAssessment
        {
            Id = Guid.NewGuid().ToString(), Category = ThreatCategory.Unknown, Severity = ThreatSeverity.Critical,
            Score = 100, Indicators = ["test"],
        };
        var entry = await service.Services.GetRequiredService<QuarantineManager>().QuarantineFileAsync(file, threat);
        Assert.False(File.Exists(file));

        using var app = await AppClient.ConnectAsync();
        await app.SendAsync("GET_QUARANTINE");
        var list = await app.ReceiveAsync("QUARANTINE_LIST");
        Assert.Contains(list.EnumerateArray(), e => e.GetProperty("Id").GetString() == entry!.Id);

        await app.SendAsync("RESTORE_QUARANTINE", new { id = "no-such-entry" });
        Assert.False((await app.ReceiveAsync("RESTORE_RESULT")).GetProperty("success").GetBoolean());

        await app.SendAsync("RESTORE_QUARANTINE", new { id = entry!.Id });
        Assert.True((await app.ReceiveAsync("RESTORE_RESULT")).GetProperty("success").GetBoolean());
        Assert.Equal("MZ payload", await File.ReadAllTextAsync(file));
    }

    [Fact]
    public async Task Rollback_CountsChangedFilesAndGivesTheReason()
    {
        using var app = await AppClient.ConnectAsync();
        await app.SendAsync("ROLLBACK", new { minutes = 5 });
        var earlier = (await app.ReceiveAsync("ROLLBACK_RESULT")).GetProperty("total").GetInt32();

        for (var i = 0; i < 3; i++)
            await File.WriteAllTextAsync(Path.Combine(service.Home, "Documents", $"report{i}.txt"), "draft");
        await Task.Delay(1000);

        await app.SendAsync("ROLLBACK", new { minutes = 5 });
        var result = await app.ReceiveAsync("ROLLBACK_RESULT");
        Assert.Equal(earlier + 3, result.GetProperty("total").GetInt32());
        Assert.False(result.GetProperty("success").GetBoolean());
        Assert.Contains("Schaduwkopie", result.GetProperty("reason").GetString());
    }

    [Fact]
    public async Task FailingAndUnknownRequests_LeaveTheConnectionOpen()
    {
        using var app = await AppClient.ConnectAsync();
        await app.SendAsync("GET_STARTUP_ENTRIES");
        await app.SendAsync("NO_SUCH_REQUEST");
        await app.SendAsync("GET_HEALTH");
        await app.ReceiveAsync("HEALTH_SCORE");
    }
}
