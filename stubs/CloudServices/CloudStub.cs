// Stand-in for MalwareBazaar (POST /api/v1/) and an AI chat endpoint (POST /v1/chat/completions).
// Not part of the service; see the README.
using System.Text.Json;

namespace CloudServices;

public static class CloudStub
{
    /// <summary>
    /// Attack signals the AI stand-in looks for, each with the words that name it in the
    /// service's prompts: EventCorrelator's event types and the indicator texts.
    /// </summary>
    private static readonly (string Signal, string[] Words)[] Signals =
    [
        ("AmsiAlert", ["AmsiAlert", "AMSI"]),
        ("LolbinExecution", ["LolbinExecution", "LOLBin"]),
        ("InjectionDetected", ["InjectionDetected", "injectie", "injection"]),
        ("NetworkConnection", ["NetworkConnection"]),
        ("EncodedCommand", ["Versleuteld commando", "Encoded command", "-encodedcommand"]),
    ];

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var hashFile = app.Configuration["hashes"] ?? "hashes.txt";

        app.MapPost("/api/v1/", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var hash = form["hash"].ToString();
            var line = File.Exists(hashFile)
                ? File.ReadLines(hashFile)
                    .Select(l => l.Split(' ', 2, StringSplitOptions.TrimEntries))
                    .FirstOrDefault(p => p[0].Equals(hash, StringComparison.OrdinalIgnoreCase))
                : null;
            return line is null
                ? Results.Json(new { query_status = "hash_not_found" })
                : Results.Json(new { query_status = "ok", data = new[] { new { sha256_hash = line[0], signature = line.ElementAtOrDefault(1) } } });
        });

        app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            var text = body.RootElement.GetProperty("messages").EnumerateArray()
                .Last(m => m.GetProperty("role").GetString() == "user")
                .GetProperty("content").GetString() ?? "";
            var content = JsonSerializer.Serialize(Judge(text));
            return Results.Json(new { choices = new[] { new { message = new { role = "assistant", content } } } });
        });

        return app;
    }

    private static object Judge(string text)
    {
        var found = Signals
            .Where(s => s.Words.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .Select(s => s.Signal)
            .ToList();

        if (found.Count == 0)
            return new { verdict = "clean", confidence = 90, severity = "Medium", threatType = "None", technique = "None", summary = "No attack signals found." };

        return new
        {
            verdict = "malicious",
            confidence = Math.Min(95, 55 + 10 * found.Count),
            severity = found.Count >= 3 ? "Critical" : "High",
            threatType = found[0],
            technique = found[0],
            summary = $"Attack signals: {string.Join(", ", found)}.",
        };
    }
}
