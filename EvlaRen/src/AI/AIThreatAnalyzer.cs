using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using EvlaRen.Models;

namespace EvlaRen.AI;

/// <summary>
/// Asks the AI chat endpoint (AI:Url, AI:Model, AI:ApiKey) for a verdict. Returns null when the
/// AI is off, or when the call or its answer fails.
/// </summary>
public class AIThreatAnalyzer
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions VerdictJson = new() { PropertyNameCaseInsensitive = true };

    private const string SystemPrompt =
        "You are a malware analyst. Answer with one JSON object only: " +
        "{\"verdict\":\"malicious|suspicious|clean\",\"confidence\":0-100,\"severity\":\"Critical|High|Medium\"," +
        "\"threatType\":\"...\",\"technique\":\"...\",\"summary\":\"...\"}";

    private readonly string _url;
    private readonly string _model;
    private readonly string _apiKey;
    private readonly ILogger<AIThreatAnalyzer> _logger;

    public AIThreatAnalyzer(IConfiguration config, ILogger<AIThreatAnalyzer> logger)
    {
        _url = config["AI:Url"] ?? "";
        _model = config["AI:Model"] ?? "";
        _apiKey = config["AI:ApiKey"] ?? "";
        _logger = logger;
    }

    public Task<AIAnalysis?> AnalyzeAsync(ThreatAssessment assessment, ProcessEvent process)
    {
        var prompt = new StringBuilder()
            .AppendLine($"Process: {process.Name} (PID {process.Pid}, parent {process.ParentPid})")
            .AppendLine($"Path: {process.FilePath}")
            .AppendLine($"Command line: {process.CommandLine}")
            .AppendLine($"Category: {assessment.Category}, severity {assessment.Severity}, score {assessment.Score}")
            .AppendLine("Indicators:");
        foreach (var indicator in assessment.Indicators)
            prompt.AppendLine($"- {indicator}");
        return AskAsync(prompt.ToString());
    }

    internal async Task<AIAnalysis?> AskAsync(string prompt)
    {
        if (string.IsNullOrEmpty(_url)) return null;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _url)
            {
                Content = JsonContent.Create(new
                {
                    model = _model,
                    messages = new[]
                    {
                        new { role = "system", content = SystemPrompt },
                        new { role = "user", content = prompt },
                    }
                })
            };
            if (!string.IsNullOrEmpty(_apiKey))
                request.Headers.Authorization = new("Bearer", _apiKey);

            using var response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var content = doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";

            // Models sometimes wrap the JSON in prose or a code fence; only the object is read.
            var start = content.IndexOf('{');
            var end = content.LastIndexOf('}');
            return JsonSerializer.Deserialize<AIAnalysis>(content[start..(end + 1)], VerdictJson);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AI analysis failed");
            return null;
        }
    }
}
