namespace EvlaRen.AI;

/// <summary>
/// The AI's verdict on an assessment or an attack chain, as parsed from its answer.
/// </summary>
public record AIAnalysis(
    string Verdict,
    int Confidence,
    string? Severity,
    string? ThreatType,
    string? Technique,
    string? Summary);
