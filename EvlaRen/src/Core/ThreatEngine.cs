using Microsoft.Extensions.Logging;
using EvlaRen.AI;
using EvlaRen.Detection;
using EvlaRen.Models;

namespace EvlaRen.Core;

/// <summary>
/// De intelligentie van Norvivex.
/// Ontvangt processen → beoordeelt → genereert dreigingsoordeel.
/// </summary>
public class ThreatEngine
{
    private readonly ILogger<ThreatEngine> _logger;
    private readonly AIExplainer _ai;
    private readonly HashDatabase _hashDb;
    private readonly CloudHashChecker _cloudChecker;
    private readonly AIThreatAnalyzer _aiAnalyzer;

    private static readonly HashSet<string> TrustedPublishers = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft Corporation", "Microsoft Windows", "Google LLC", "Mozilla Corporation",
        "Apple Inc.", "Adobe Inc.", "Discord Inc.", "Valve Corp.", "Spotify AB",
        "Dropbox, Inc.", "Slack Technologies", "Zoom Video Communications"
    };

    public ThreatEngine(
        ILogger<ThreatEngine> logger,
        AIExplainer ai,
        HashDatabase hashDb,
        CloudHashChecker cloudChecker,
        AIThreatAnalyzer aiAnalyzer)
    {
        _logger = logger;
        _ai = ai;
        _hashDb = hashDb;
        _cloudChecker = cloudChecker;
        _aiAnalyzer = aiAnalyzer;
    }

    /// <summary>
    /// Scores add up without a cap, so several hits can pass 100; only the stored Score is clamped,
    /// while severity uses the raw sum.
    /// </summary>
    public async Task<ThreatAssessment> AnalyzeProcessAsync(ProcessEvent process)
    {
        var indicators = new List<string>();
        var score = 0;

        // ── 1. Hash check eerst (snel, lokale lijst) ────────────────────────
        Task<(bool found, string? label)>? cloudTask = null;
        // The hash check and cloud lookup run only for an existing file; an unreadable file
        // silently skips both.
        if (!string.IsNullOrEmpty(process.FilePath) && File.Exists(process.FilePath))
        {
            try
            {
                var hash = ComputeSha256(process.FilePath);

                // Lokale lijst heeft voorrang — geen cloud nodig
                var (isKnownMalware, malwareLabel) = _hashDb.Check(hash);
                // A local hit skips the cloud lookup, so the same file is never counted 100 twice.
                if (isKnownMalware)
                {
                    indicators.Add($"Bekende malware-hash: {malwareLabel}");
                    score += 100;
                }
                else
                {
                    // Start cloud-check parallel, wacht later op alleen de goedkope indicators
                    cloudTask = _cloudChecker.CheckAsync(hash);
                }
            }
            catch { /* bestand niet leesbaar — verwijderd of in gebruik */ }
        }

        // ── 1b. Pattern scanner (snel, geen AI) ──────────────────────────────
        if (!string.IsNullOrEmpty(process.FilePath))
        {
            // The pattern scan runs even when the file no longer exists; only a non-empty path is
            // required.
            var patternMatch = PatternScanner.Scan(process.FilePath);
            if (patternMatch is not null)
            {
                indicators.Add($"Patroon herkend: {patternMatch.Description}");
                score += 80;
            }
        }

        // ── 2. Gecombineerde scoring (snel, geen I/O) ────────────────────────
        score += CheckSuspiciousPath(process.FilePath, indicators);
        score += CheckCommandLine(process.CommandLine, indicators);
        score += CheckLolbin(process.Name, process.CommandLine, indicators);
        score += CheckParentRelationship(process.Name, process.ParentPid, indicators);
        score += CheckDigitalSignature(process.FilePath, indicators);
        score += CheckFileEntropy(process.FilePath, indicators);

        // ── 3. Cloud-resultaat ophalen (parallel met bovengenoemde checks) ───
        if (cloudTask is not null)
        {
            try
            {
                // Awaited only after the local checks; a failed or faulted lookup adds nothing and
                // CloudChecked still reports true.
                var (isCloudMalware, cloudLabel) = await cloudTask;
                if (isCloudMalware)
                {
                    indicators.Add($"MalwareBazaar: {cloudLabel ?? "bekende malware"}");
                    score += 100;
                    _logger.LogWarning("MalwareBazaar hit: {Process} — {Label}", process.Name, cloudLabel);
                }
            }
            catch { /* cloud-check is best-effort */ }
        }

        // Severity comes from the uncapped score, e.g. 100 + 80 = 180 still maps to Critical.
        var severity = ScoreToSeverity(score);
        var category = DetermineCategory(indicators);

        var assessment = new ThreatAssessment
        {
            Id = Guid.NewGuid().ToString(),
            Category = category,
            Severity = severity,
            Score = Math.Min(100, score),
            Indicators = indicators,
            ProcessName = process.Name,
            ProcessPath = process.FilePath,
            AttemptedAction = BuildActionDescription(indicators),
            CloudChecked = cloudTask is not null
        };

        // ── 5. AI-uitleg genereren (async, niet blokkerend) ───────────────────
        if (severity >= ThreatSeverity.Medium)
            _ = Task.Run(async () => assessment.HumanExplanation = await _ai.ExplainThreatAsync(assessment));

        // ── 6. AI-analyse — alleen bij HIGH/CRITICAL ─────────────────────────
        if (severity >= ThreatSeverity.High)
        {
            // Also fire-and-forget; AIVerdict is written later on the shared assessment, and an
            // exception here is never observed.
            _ = Task.Run(async () =>
            {
                var analysis = await _aiAnalyzer.AnalyzeAsync(assessment, process);
                if (analysis is not null)
                {
                    assessment.AIVerdict = analysis;
                    _logger.LogInformation("AI verdict [{Confidence}]: {Verdict} ({Type}) — {Process}",
                        analysis.Confidence, analysis.Verdict, analysis.ThreatType, process.Name);
                }
            });
        }

        return assessment;
    }

    /// <summary>
    /// Returns -5 for a trusted publisher with a valid code-signing chain, 15 when no signature can
    /// be read, else 0.
    /// </summary>
    private static int CheckDigitalSignature(string? path, List<string> indicators)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return 0;
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is not (".exe" or ".dll" or ".sys" or ".ocx")) return 0;

        try
        {
            using var signer = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path);
            using var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(signer);
            using var chain = new System.Security.Cryptography.X509Certificates.X509Chain();
            chain.ChainPolicy.ApplicationPolicy.Add(new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.3")); // code signing

            // A signed file whose chain fails to build scores 0, the same as an unknown publisher,
            // not as unsigned.
            if (!chain.Build(cert))
                return 0;

            // Matched by simple name against TrustedPublishers, ignoring case; the chain check
            // above must pass first.
            var publisher = cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);

            if (TrustedPublishers.Contains(publisher))
                return -5; // verhoog vertrouwen enigszins

            return 0;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            indicators.Add("Geen geldige digitale handtekening");
            return 15;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Shannon entropy over at most the first 8192 bytes, in bits per byte (0 to 8); above 7.4 adds
    /// 25.
    /// </summary>
    private static int CheckFileEntropy(string? path, List<string> indicators)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return 0;
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is not (".exe" or ".dll" or ".scr" or ".com")) return 0;

        try
        {
            using var stream = File.OpenRead(path);
            var buffer = new byte[Math.Min(stream.Length, 8192)];
            var read = stream.Read(buffer, 0, buffer.Length);
            // Below 512 bytes the sample is too small for a stable frequency estimate, so the file
            // is not judged.
            if (read < 512) return 0;

            // Simple entropy: frequency of byte values
            var freq = new int[256];
            for (var i = 0; i < read; i++) freq[buffer[i]]++;
            var entropy = 0.0;
            for (var i = 0; i < 256; i++)
            {
                if (freq[i] == 0) continue;
                var p = (double)freq[i] / read;
                // Each byte value with share p adds -p·log2(p); e.g. 256 values each at p = 1/256
                // give exactly 8.0.
                entropy -= p * Math.Log2(p);
            }

            if (entropy > 7.4)
            {
                indicators.Add($"Hoge encryptie-dichtheid ({entropy:F1}/8.0) — mogelijk verpakt of versleuteld");
                return 25;
            }
        }
        catch { }
        return 0;
    }

    // ── Privé analysemethoden ─────────────────────────────────────────────────

    private static int CheckSuspiciousPath(string? path, List<string> indicators)
    {
        if (string.IsNullOrEmpty(path)) return 0;
        var score = 0;
        var lower = path.ToLowerInvariant();

        // A path under AppData\Local\Temp matches both this and the next check, scoring 20 + 25 =
        // 45.
        if (lower.Contains("\\temp\\") || lower.Contains("\\tmp\\"))
        { score += 20; indicators.Add("Draait vanuit Temp-map"); }

        if (lower.Contains("\\appdata\\local\\temp"))
        { score += 25; indicators.Add("Draait vanuit AppData Temp"); }

        if (lower.Contains("\\downloads\\"))
        { score += 15; indicators.Add("Draait vanuit Downloads-map"); }

        if (lower.Contains("\\$recycle.bin\\"))
        { score += 40; indicators.Add("Draait vanuit Prullenbak"); }

        return score;
    }

    /// <summary>
    /// Every match adds independently; plain substring tests, so a short token like "iex" also hits
    /// inside longer words.
    /// </summary>
    private static int CheckCommandLine(string? cmd, List<string> indicators)
    {
        if (string.IsNullOrEmpty(cmd)) return 0;
        var score = 0;
        var lower = cmd.ToLowerInvariant();

        if (lower.Contains("-encodedcommand") || lower.Contains("-enc "))
        { score += 35; indicators.Add("Versleuteld commando — verbergt inhoud"); }

        if (lower.Contains("downloadstring") || lower.Contains("downloadfile"))
        { score += 30; indicators.Add("Downloadt inhoud van internet"); }

        if (lower.Contains("iex") || lower.Contains("invoke-expression"))
        { score += 35; indicators.Add("Voert dynamische code uit"); }

        if (lower.Contains("bypass") && lower.Contains("executionpolicy"))
        { score += 30; indicators.Add("Omzeilt beveiligingsbeleid"); }

        if (lower.Contains("amsi") || lower.Contains("amsiscanbuffer"))
        { score += 80; indicators.Add("Probeert malware-scanner uit te schakelen"); }

        if (lower.Contains("-windowstyle hidden") || lower.Contains("-w hidden"))
        { score += 25; indicators.Add("Verborgen venster — draait onzichtbaar"); }

        if (lower.Contains("net.webclient") || lower.Contains("webclient"))
        { score += 25; indicators.Add("Netwerk-downloader"); }

        if (lower.Contains("schtasks") || lower.Contains("register-scheduledtask"))
        { score += 30; indicators.Add("Maakt geplande taak aan"); }

        if (lower.Contains("vssadmin") && lower.Contains("delete"))
        { score += 90; indicators.Add("Verwijdert back-up snapshots"); }

        if (lower.Contains("mimi" + "katz") || lower.Contains("sekur" + "lsa"))
        { score += 100; indicators.Add("Wachtwoord-harvesting tool"); }

        return score;
    }

    /// <summary>
    /// Only the process name is checked; parentPid is not used, so any start of these hosts adds
    /// 10.
    /// </summary>
    private static int CheckParentRelationship(string name, int parentPid, List<string> indicators)
    {
        var suspicious = new Dictionary<string, string>
        {
            ["powershell.exe"]  = "PowerShell onverwacht gestart",
            ["cmd.exe"]         = "Opdrachtprompt gestart",
            ["wscript.exe"]     = "Script-host gestart",
            ["mshta.exe"]       = "HTML-applicatiehost gestart"
        };

        if (suspicious.TryGetValue(name.ToLowerInvariant(), out var desc))
        {
            indicators.Add(desc);
            return 10;
        }

        return 0;
    }

    /// <summary>
    /// Thresholds on the raw sum: 0–14 Safe, 15–34 Low, 35–59 Medium, 60–79 High, 80 and above
    /// Critical; negatives are Safe.
    /// </summary>
    private static ThreatSeverity ScoreToSeverity(int score) => score switch
    {
        < 15 => ThreatSeverity.Safe,
        < 35 => ThreatSeverity.Low,
        < 60 => ThreatSeverity.Medium,
        < 80 => ThreatSeverity.High,
        _    => ThreatSeverity.Critical
    };

    private static int CheckLolbin(string name, string? cmd, List<string> indicators)
    {
        var match = LolbinDetector.Check(name, cmd);
        if (match is null) return 0;
        indicators.Add($"LOLBin misbruik — {match.Tool}: {match.Technique}");
        return match.Score;
    }

    /// <summary>
    /// Order decides the category when several match; the tests are case-sensitive against the
    /// indicator texts built above.
    /// </summary>
    private static ThreatCategory DetermineCategory(List<string> indicators)
    {
        if (indicators.Any(i => i.Contains("LOLBin")))
            return ThreatCategory.Lolbin;
        if (indicators.Any(i => i.Contains("scanner") || i.Contains("Wachtwoord")))
            return ThreatCategory.DefenseEvasion;
        if (indicators.Any(i => i.Contains("geplande taak") || i.Contains("opstart")))
            return ThreatCategory.Persistence;
        if (indicators.Any(i => i.Contains("download") || i.Contains("netwerk") || i.Contains("Downloadt")))
            return ThreatCategory.NetworkExfiltration;
        if (indicators.Any(i => i.Contains("PowerShell") || i.Contains("Versleuteld")))
            return ThreatCategory.PowerShellAbuse;
        return ThreatCategory.Unknown;
    }

    /// <summary>
    /// Only the first two indicators are joined, so the order in which checks run decides what is
    /// shown.
    /// </summary>
    private static string BuildActionDescription(List<string> indicators) =>
        indicators.Count > 0
            ? string.Join("; ", indicators.Take(2))
            : "Verdacht gedrag gedetecteerd";

    /// <summary>
    /// Lowercase hex so hashes compare against the local list and the cloud lookup in one form.
    /// </summary>
    public static string ComputeSha256(string path)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(sha256.ComputeHash(stream)).ToLowerInvariant();
    }

}
