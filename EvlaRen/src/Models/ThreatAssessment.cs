namespace EvlaRen.Models;

/// <summary>
/// Our assessment of a threat
/// </summary>
public record ThreatAssessment
{
    public required string Id { get; init; }
    public required ThreatCategory Category { get; init; }
    public required ThreatSeverity Severity { get; init; }
    public required int Score { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, not by its contents.
    /// </summary>
    public required List<string> Indicators { get; init; } = [];
    public string? ProcessName { get; init; }
    public string? ProcessPath { get; init; }
    public string? AttemptedAction { get; init; }

    // AI-generated explanation
    public string? HumanExplanation { get; set; }
    /// <summary>
    /// AIVerdict, CloudChecked and Action, like HumanExplanation, use set rather than init so they
    /// can be filled in after construction, and record equality and hash codes change when they
    /// are.
    /// </summary>
    public AI.AIAnalysis? AIVerdict { get; set; }
    public bool CloudChecked { get; set; }
    /// <summary>
    /// An assessment whose action is never set stays at Allow.
    /// </summary>
    public ThreatAction Action { get; set; } = ThreatAction.Allow;
    /// <summary>
    /// Taken in UTC when the object is built; a with-copy keeps the original time.
    /// </summary>
    public DateTime DetectedAt { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// A detected threat together with its process
/// </summary>
public record ThreatEvent
{
    public required string Id { get; init; }
    public required ThreatAssessment Assessment { get; init; }
    public required ProcessEvent Process { get; init; }
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// Health score calculated from multiple checks
/// </summary>
public record HealthScore
{
    public int Overall { get; init; }
    public ScoreComponent[] Components { get; init; } = [];
    public DateTime CalculatedAt { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// Individual component of health score
/// </summary>
public record ScoreComponent(string Name, int Score, string? Note = null);

/// <summary>
/// Quarantined file information
/// </summary>
public record QuarantineEntry
{
    public required string Id { get; init; }
    public required string OriginalPath { get; init; }
    public required string VaultPath { get; init; }
    public required string OriginalHash { get; init; }
    public required ThreatAssessment Threat { get; init; }
    public DateTime QuarantinedAt { get; init; } = DateTime.UtcNow;
    public DateTime? RestoredAt { get; set; }
}

/// <summary>
/// IPC message between service and UI
/// </summary>
public record IPCMessage
{
    public required string Type { get; init; }
    public required object Payload { get; init; }
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
}
