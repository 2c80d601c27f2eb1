using System.Diagnostics;
using System.Text;
using EvlaRen.Core;
using EvlaRen.Database;
using EvlaRen.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Security.Tests;

public class RulesTests
{
    [Fact]
    public void PatternScanner_MatchesWannaCryMarks()
    {
        foreach (var mark in new[] { "WNcry" + "@2ol7", "@WanaDecryptor@", "WANNA" + "CRY" })
        {
            var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.exe");
            var bytes = new byte[210];
            Encoding.ASCII.GetBytes("MZ" + mark).CopyTo(bytes, 0);
            File.WriteAllBytes(path, bytes);
            try { Assert.Equal("WannaCry", PatternScanner.Scan(path)?.RuleName); }
            finally { File.Delete(path); }
        }
    }

    [Fact]
    public async Task ThreatRepository_RecentThreatsLeaveOutOlderOnes()
    {
        var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.db");
        var db = new ThreatRepository(path);
        ThreatAssessment Threat(string id, DateTime at) => new()
        {
            Id = id, Category = ThreatCategory.Unknown, Severity = ThreatSeverity.High, Score = 70, Indicators = [], DetectedAt = at,
        };
        await db.AddThreatAsync(Threat("new", DateTime.UtcNow.AddDays(-6)));
        await db.AddThreatAsync(Threat("old", DateTime.UtcNow.AddDays(-8)));

        Assert.Equal(["new"], (await db.GetRecentThreatsAsync(7)).Select(t => t.Id));
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(path);
    }

    [Fact]
    public async Task RansomwareGuard_KillsOnlyProcessesScoringSixtyOrMore()
    {
        using var suspect = Process.Start("sleep", "60");
        using var bystander = Process.Start("sleep", "60");
        try
        {
            var bus = new SecurityEventBus();
            var guard = new RansomwareGuard(bus, NullLogger<RansomwareGuard>.Instance);
            bus.Publish(new SecurityEvent { Pid = suspect.Id, ThreatScore = 30 });
            bus.Publish(new SecurityEvent { Pid = suspect.Id, ThreatScore = 30 });
            bus.Publish(new SecurityEvent { Pid = bystander.Id, ThreatScore = 59 });

            var result = await guard.TryKillRansomwareAsync();

            Assert.Equal(["sleep"], result.KilledProcesses);
            Assert.True(suspect.WaitForExit(5000));
            Assert.False(bystander.HasExited);
        }
        finally
        {
            bystander.Kill();
        }
    }
}
