using System.Security.Cryptography;
using System.Text;
using EvlaRen.AI;
using EvlaRen.Core;
using EvlaRen.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Security.Tests;

[Collection("service")]
public class CloudTests(ServiceFixture service)
{
    private async Task<ThreatAssessment> AnalyzeFileAsync(string name, string content)
    {
        var path = Path.Combine(service.Root, name);
        await File.WriteAllTextAsync(path, content);
        return await service.Services.GetRequiredService<ThreatEngine>().AnalyzeProcessAsync(
            new ProcessEvent { Pid = 5_000_001, Name = name, FilePath = path });
    }

    [Fact]
    public async Task ThreatEngine_ChecksLocalListThenCloud()
    {
        var listed = "listed sample " + Guid.NewGuid();
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(listed)));
        await File.WriteAllTextAsync(service.HashList, $"{hash} Test.CloudLabel\n");

        var cloud = await AnalyzeFileAsync("listed.bin", listed);
        Assert.Contains("MalwareBazaar: Test.CloudLabel", cloud.Indicators);
        Assert.True(cloud.CloudChecked);

        var unlisted = await AnalyzeFileAsync("unlisted.bin", "harmless " + Guid.NewGuid());
        Assert.DoesNotContain(unlisted.Indicators, i => i.StartsWith("MalwareBazaar"));

        var eicar = await AnalyzeFileAsync("eicar.com", @"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
        Assert.Contains("Bekende malware-hash: EICAR-Test-File", eicar.Indicators);
        Assert.False(eicar.CloudChecked);
    }

    [Fact]
    public async Task EventCorrelator_ReportsLolbinChainAsAttackChain()
    {
        using var app = await AppClient.ConnectAsync();
        var bus = service.Services.GetRequiredService<SecurityEventBus>();
        // An ancestor whose events have aged out must not become the root of the chain.
        bus.Publish(new SecurityEvent { Type = SecurityEventType.ProcessCreate, Pid = 5_000_009, ProcessName = "winword.exe", ThreatScore = 10, Timestamp = DateTime.UtcNow.AddMinutes(-11) });
        bus.Publish(new SecurityEvent { Type = SecurityEventType.ProcessCreate, Pid = 5_000_010, ParentPid = 5_000_009, ProcessName = "cmd.exe", ThreatScore = 40, Description = "Opdrachtprompt gestart" });
        bus.Publish(new SecurityEvent { Type = SecurityEventType.LolbinExecution, Pid = 5_000_011, ParentPid = 5_000_010, ProcessName = "certutil.exe", ThreatScore = 70, Description = "LOLBin misbruik — certutil: Download" });

        var assessment = (await app.ReceiveAsync("THREAT_DETECTED")).GetProperty("Assessment");
        Assert.Equal("AttackChain", assessment.GetProperty("Category").GetString());
        Assert.Equal("High", assessment.GetProperty("Severity").GetString());
        Assert.Equal("LolbinExecution", assessment.GetProperty("AttemptedAction").GetString());
    }

    [Fact]
    public async Task AIThreatAnalyzer_AsksTheAIOnlyWhenItIsOn()
    {
        var assessment = new ThreatAssessment
        {
            Id = "a", Category = ThreatCategory.Lolbin, Severity = ThreatSeverity.High, Score = 75,
            Indicators = ["LOLBin misbruik — certutil: Download", "Versleuteld commando — verbergt inhoud"],
        };
        var process = new ProcessEvent { Pid = 5_000_020, Name = "certutil.exe", FilePath = "" };

        var verdict = await service.Services.GetRequiredService<AIThreatAnalyzer>().AnalyzeAsync(assessment, process);
        Assert.Equal(new AIAnalysis("malicious", 75, "High", "LolbinExecution", "LolbinExecution",
            "Attack signals: LolbinExecution, EncodedCommand."), verdict);

        var off = new AIThreatAnalyzer(new ConfigurationBuilder().Build(), NullLogger<AIThreatAnalyzer>.Instance);
        Assert.Null(await off.AnalyzeAsync(assessment, process));
    }
}
