using EvlaRen.Core;
using EvlaRen.Models;

namespace EvlaRen.AI;

/// <summary>
/// Gives an assessment its plain-language explanation through LocalThreatAI.
/// </summary>
public class AIExplainer
{
    public Task<string> ExplainThreatAsync(ThreatAssessment assessment) =>
        Task.FromResult(LocalThreatAI.Explain(assessment));
}
