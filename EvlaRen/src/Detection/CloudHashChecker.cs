using System.Text.Json;

namespace EvlaRen.Detection;

/// <summary>
/// Looks a SHA-256 up at MalwareBazaar (get_info). The address and key come from the
/// MalwareBazaar settings; an empty Url turns the lookup off.
/// </summary>
public class CloudHashChecker
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly string _url;
    private readonly string _apiKey;

    public CloudHashChecker(IConfiguration config)
    {
        _url = config["MalwareBazaar:Url"] ?? "";
        _apiKey = config["MalwareBazaar:ApiKey"] ?? "";
    }

    public async Task<(bool found, string? label)> CheckAsync(string sha256)
    {
        if (string.IsNullOrEmpty(_url)) return (false, null);

        using var request = new HttpRequestMessage(HttpMethod.Post, _url)
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["query"] = "get_info",
                ["hash"] = sha256,
            })
        };
        if (!string.IsNullOrEmpty(_apiKey))
            request.Headers.Add("Auth-Key", _apiKey);

        using var response = await Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var root = doc.RootElement;

        if (root.GetProperty("query_status").GetString() != "ok")
            return (false, null);

        var first = root.GetProperty("data")[0];
        return (true, first.TryGetProperty("signature", out var sig) ? sig.GetString() : null);
    }
}
