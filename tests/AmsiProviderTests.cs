using System.Text;
using EvlaRen.Core;
using EvlaRen.IPC;
using Microsoft.Extensions.DependencyInjection;
using SolviLor;
using SolviLor.Example;
using Xunit;

namespace Security.Tests;

public class AmsiProviderTests
{
    internal static AmsiResult Scan(string script, Encoding? encoding = null)
    {
        using var stream = new ScriptStream(script, "PowerShell", "test.ps1", encoding);
        IAntimalwareProvider provider = new SolviLorProvider();
        Assert.Equal(0, provider.Scan(stream, out var result));
        return result;
    }

    [Fact]
    public void Scan_DetectsRuleTextAndPassesHarmlessScript()
    {
        Assert.Equal(AmsiResult.Detected, Scan("$x = 1\n" + "Invoke-" + "BloodHound -CollectionMethod All"));
        Assert.Equal(AmsiResult.Detected, Scan("$x = 1\n" + "Invoke-" + "BloodHound -CollectionMethod All", Encoding.UTF8));
        Assert.Equal(AmsiResult.Clean, Scan("Get-ChildItem C:\\Users | Sort-Object Name"));
    }

    [Fact]
    public void Scan_FindsHitPastTheFirstWindow()
    {
        // 300,000 UTF-16 characters are 600,000 bytes, past the 512 KiB first window.
        var script = new string(' ', 300_000) + "Invoke-" + "Kerberoast";
        Assert.Equal(AmsiResult.Detected, Scan(script));
    }
}

[Collection("service")]
public class AmsiAlertTests(ServiceFixture service)
{
    [Fact]
    public async Task Alert_ReachesTheServiceAndTheApp()
    {
        var bus = service.Services.GetRequiredService<SecurityEventBus>();
        var published = new TaskCompletionSource<SecurityEvent>();
        void OnEvent(SecurityEvent e) { if (e.Type == SecurityEventType.AmsiAlert) published.TrySetResult(e); }
        bus.EventPublished += OnEvent;
        try
        {
            using var app = await AppClient.ConnectAsync();
            Assert.Equal(AmsiResult.Detected, AmsiProviderTests.Scan("Set-MpPreference -Disable" + "RealtimeMonitoring $true"));

            var assessment = (await app.ReceiveAsync("THREAT_DETECTED")).GetProperty("Assessment");
            Assert.Equal("PowerShellAbuse", assessment.GetProperty("Category").GetString());
            Assert.Equal("Critical", assessment.GetProperty("Severity").GetString());
            Assert.Equal("PowerShell", (await published.Task.WaitAsync(TimeSpan.FromSeconds(5))).ProcessName);
        }
        finally
        {
            bus.EventPublished -= OnEvent;
        }
    }
}
