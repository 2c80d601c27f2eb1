namespace EvlaRen.Models;

/// <summary>
/// Represents a process event.
/// </summary>
public record ProcessEvent
{
    /// <summary>Process ID.</summary>
    public required int Pid { get; init; }

    /// <summary>Process executable name (e.g., "notepad.exe").</summary>
    public required string Name { get; init; }

    /// <summary>Full path to the process executable.</summary>
    public required string FilePath { get; init; }

    /// <summary>Command line used to launch the process.</summary>
    public string? CommandLine { get; init; }

    /// <summary>Parent process ID.</summary>
    public int ParentPid { get; init; }

    /// <summary>Process start time.</summary>
    public DateTime StartTime { get; init; }

    /// <summary>Hash of the executable.</summary>
    public string? Hash { get; init; }
}
