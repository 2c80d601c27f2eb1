using System.Text.Json.Serialization;

namespace EvlaRen.Core;

/// <summary>
/// Represents a security event captured by ETW or detected by a protection layer
/// </summary>
public record SecurityEvent
{
    /// <summary>
    /// Defaults to the UTC time the record is constructed, unless the producer sets it explicitly.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    public SecurityEventType Type { get; init; }
    public int Pid { get; init; }
    public int ParentPid { get; init; }
    public string ProcessName { get; init; } = "";
    public string? FilePath { get; init; }
    public string? CommandLine { get; init; }
    public string? NetworkDest { get; init; }
    public string Description { get; init; } = "";
    /// <summary>
    /// Stays zero when the producer does not assign a score.
    /// </summary>
    public int ThreatScore { get; init; }
}
