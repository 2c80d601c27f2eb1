namespace EvlaRen.Models;

public enum ThreatCategory
{
    Unknown,
    Lolbin,
    DefenseEvasion,
    Persistence,
    NetworkExfiltration,
    PowerShellAbuse,
    RansomwareHeuristic,
    CredentialAccess,
    ProcessInjection,
    LateralMovement,
    AttackChain,
}

/// <summary>
/// Ordered from harmless to worst; callers compare severities with &lt; and &gt;.
/// </summary>
public enum ThreatSeverity
{
    Safe,
    Info,
    Low,
    Medium,
    High,
    Critical,
}

public enum ThreatAction
{
    Allow,
}
