namespace EvlaRen.AI;

/// <summary>
/// Sends a whole process chain, as EventCorrelator describes it, to the AI in one call.
/// </summary>
public class AttackChainAnalyzer
{
    private readonly AIThreatAnalyzer _ai;

    public AttackChainAnalyzer(AIThreatAnalyzer ai) => _ai = ai;

    public Task<AIAnalysis?> AnalyzeAsync(string chainDescription) =>
        _ai.AskAsync("Judge this chain of related processes and their security events as one attack:\n" + chainDescription);
}
