/*
 * Builds a 0–100 security health score from three component scores: recent threats by severity
 * from the threat repository, three registry security settings, and the age of the newest
 * installed Windows update read through WMI. CalculateAsync combines the components with fixed
 * weights and clamps the result. Each component catches its own failures and returns a fallback
 * score, so one failing source still yields an overall score.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using EvlaRen.Database;
using EvlaRen.Models;
using Microsoft.Win32;

namespace EvlaRen.Core;

public class HealthScoreCalculator
{
    private readonly ThreatRepository _db;
    private readonly ILogger<HealthScoreCalculator> _logger;

    public HealthScoreCalculator(ThreatRepository db, ILogger<HealthScoreCalculator> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<HealthScore> CalculateAsync()
    {
        // Arguments are evaluated in order, so the config and update checks run synchronously on
        // the caller's thread while the threat query may still be pending. WhenAll returns results
        // in argument order, which the indexes below rely on.
        var components = await Task.WhenAll(
            CalculateThreatsScoreAsync(),
            Task.FromResult(CalculateConfigScore()),
            Task.FromResult(CalculateUpdatesScore())
        );

        // Weighted average: Threats 50%, Config 30%, Updates 20%
        var weighted = (int)(
            components[0].Score * 0.50 +
            components[1].Score * 0.30 +
            components[2].Score * 0.20
        );

        // The cast truncates, e.g. scores 70, 75 and 100 give 35 + 22.5 + 20 = 77.5, stored as 77.
        // Each component is already within 0–100, so the clamp only guards the range.
        return new HealthScore
        {
            Overall = Math.Clamp(weighted, 0, 100),
            Components = components
        };
    }

    private async Task<ScoreComponent> CalculateThreatsScoreAsync()
    {
        try
        {
            // Count critical/high/medium threats in last 7 days
            var recentThreats = await _db.GetRecentThreatsAsync(7);

            var score = 100;
            string? issue = null;

            var critical = recentThreats.Count(t => t.Severity == ThreatSeverity.Critical);
            var high = recentThreats.Count(t => t.Severity == ThreatSeverity.High);
            var medium = recentThreats.Count(t => t.Severity == ThreatSeverity.Medium);

            // Low-severity threats are not counted. For example, 2 critical and 1 high give 100 −
            // 60 − 15 = 25, and four critical give −20, which is floored to 0 when the component
            // is built.
            score -= critical * 30;
            score -= high * 15;
            score -= medium * 5;

            // Only the most severe non-zero category is reported, so medium-only weeks lower the
            // score but leave the issue null.
            if (critical > 0)
                issue = $"{critical} critical threat{(critical > 1 ? "s" : "")} detected this week";
            else if (high > 0)
                issue = $"{high} high-risk event{(high > 1 ? "s" : "")} detected this week";

            return new ScoreComponent("Threat Activity", Math.Max(0, score), issue);
        }
        catch
        {
            // Any failure loading threats yields 85 with no issue text.
            return new ScoreComponent("Threat Activity", 85, null);
        }
    }

    private ScoreComponent CalculateConfigScore()
    {
        var score = 100;
        var issues = new List<string>();

        try
        {
            // Check Windows Firewall
            if (!IsFirewallEnabled())
            {
                score -= 25;
                issues.Add("Windows Firewall disabled");
            }

            // Check UAC
            if (!IsUACEnabled())
            {
                score -= 20;
                issues.Add("User Account Control disabled");
            }

            // Check Windows Defender
            if (!IsDefenderEnabled())
            {
                score -= 30;
                issues.Add("Windows Defender disabled");
            }
        }
        catch (Exception)
        {
            // Issues added before the exception are kept, so the text may list problems while the
            // score is the flat 80.
            score = 80; // Can't check, assume mostly OK
        }

        return new ScoreComponent("Security Config", Math.Max(0, score),
            issues.Count > 0 ? string.Join(", ", issues) : null);
    }

    private static ScoreComponent CalculateUpdatesScore()
    {
        try
        {
            // Check installed update dates via WMI
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT InstalledOn FROM Win32_QuickFixEngineering");
            using var updates = searcher.Get();

            DateTime? lastUpdate = null;
            foreach (System.Management.ManagementObject update in updates)
            {
                using var _ = update;
                var dateStr = update["InstalledOn"]?.ToString();
                // InstalledOn values that are empty or that TryParse cannot read under the current
                // culture are skipped rather than failing the check.
                if (!string.IsNullOrEmpty(dateStr) && DateTime.TryParse(dateStr, out var date))
                {
                    if (lastUpdate == null || date > lastUpdate)
                        lastUpdate = date;
                }
            }

            if (lastUpdate == null)
                return new ScoreComponent("System Updates", 80, "Update history unavailable");

            var daysSinceUpdate = (DateTime.Now - lastUpdate.Value).TotalDays;

            // Bands are 30, 60 and 90 days; e.g. 45 days scores 85. The day count is truncated,
            // and the singular "day" is used below 1.5 days.
            if (daysSinceUpdate < 30) return new ScoreComponent("System Updates", 100,
                $"Last update: {(int)daysSinceUpdate} day{(daysSinceUpdate < 1.5 ? "" : "s")} ago");
            if (daysSinceUpdate < 60) return new ScoreComponent("System Updates", 85,
                $"Last update: {(int)daysSinceUpdate} days ago");
            if (daysSinceUpdate < 90) return new ScoreComponent("System Updates", 70,
                $"Last update: {(int)daysSinceUpdate} days ago — install pending updates");

            return new ScoreComponent("System Updates", 50,
                $"Last update: {(int)daysSinceUpdate} days ago — Windows Update strongly recommended");
        }
        catch
        {
            return new ScoreComponent("System Updates", 80, "Update check unavailable");
        }
    }

    private static bool IsFirewallEnabled()
    {
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile");
        var val = key?.GetValue("EnableFirewall");
        // Only an integer value of exactly 1 counts as enabled; a missing key or value counts as
        // disabled.
        return val is int i && i == 1;
    }

    private static bool IsUACEnabled()
    {
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");
        var val = key?.GetValue("EnableLUA");
        // UAC counts as enabled unless the value is the integer 0, so a missing key or value
        // counts as enabled.
        return val is not int i || i != 0;
    }

    private static bool IsDefenderEnabled()
    {
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows Defender");
        var val = key?.GetValue("DisableAntiSpyware");
        // Defender counts as enabled when the value is absent or the integer 0; any other value,
        // including a non-integer, counts as disabled.
        return val == null || (val is int i && i == 0);
    }
}
