/*
 * Maps a process name and its command line to at most one LolbinMatch, or to null when nothing
 * suspicious is found. Check lowercases both inputs, strips a trailing .exe and switches on the
 * bare name. Eight tools go to per-tool methods, three are flagged on the name alone, and the rest
 * use inline substring tests. Each per-tool method tests its conditions in order and returns the
 * first hit, so when several apply, the earlier rule's technique and score win. All tests are
 * plain substring checks on the lowercased command line, and HasRemoteUrl relies on that too.
 */
namespace EvlaRen.Core;

/// <summary>
/// Detects Living-off-the-Land Binary (LOLBin) abuse by checking whether a process
/// that uses a LOLBin is also carrying suspicious command-line arguments.
///
/// LOLBins are legitimate Windows binaries (certutil, regsvr32, mshta …) that
/// attackers abuse to bypass AV detection and application control policies.
/// The same binary used by Windows itself is harmless; the abuse pattern is:
///   - Unusual URL / path arguments that point outside the OS
///   - Download-and-execute patterns
///   - Script execution with remote content
/// </summary>
public static class LolbinDetector
{
    /// <summary>
    /// One finding: the tool name as matched, a technique label, a score (60 to 95 in the rules
    /// below) and a Dutch description for display.
    /// </summary>
    public sealed record LolbinMatch(
        string Tool,
        string Technique,
        int    Score,
        string Description);

    /// <summary>
    /// Returns null for a null or empty name, for a name that equals no case below, or when the
    /// chosen tool's conditions all fail. A name with a directory part, such as a full path, equals
    /// no case and so returns null.
    /// </summary>
    public static LolbinMatch? Check(string? processName, string? commandLine)
    {
        if (string.IsNullOrEmpty(processName)) return null;

        // Normalise: strip .exe extension, lowercase
        var name = processName.ToLowerInvariant();
        // Only the exact lowercase suffix is removed: "CertUtil.EXE" becomes "certutil", while
        // "certutil.exe.bak" is kept whole and matches nothing.
        if (name.EndsWith(".exe")) name = name[..^4];

        // A null command line becomes empty, so every substring test fails. Only installutil,
        // regasm and regsvcs can still match, because they are flagged by name alone.
        var cmd  = commandLine?.ToLowerInvariant() ?? "";

        // Conditional arms fall back to null when their test fails. For example, forfiles with "/c
        // cmd /c dir" matches because it holds both "/c" and "cmd". csc matches any URL or a path
        // under \temp\ or \appdata\.
        return name switch
        {
            "certutil"   => CheckCertutil(cmd),
            "regsvr32"   => CheckRegsvr32(cmd),
            "mshta"      => CheckMshta(cmd),
            "rundll32"   => CheckRundll32(cmd),
            "wmic"       => CheckWmic(cmd),
            "bitsadmin"  => CheckBitsadmin(cmd),
            "msiexec"    => CheckMsiexec(cmd),
            "cmstp"      => CheckCmstp(cmd),
            "installutil"=> new LolbinMatch("installutil", "Proxy .NET Execution", 75,
                                "installutil.exe kan willekeurige .NET code uitvoeren — zelden legitiem gebruik"),
            "regasm"     => new LolbinMatch("regasm", "Proxy .NET Execution", 70,
                                "regasm.exe misbruikt als proxy voor uitvoering van .NET assemblies"),
            "regsvcs"    => new LolbinMatch("regsvcs", "Proxy .NET Execution", 70,
                                "regsvcs.exe misbruikt als proxy voor uitvoering van .NET assemblies"),
            "odbcconf"   => cmd.Contains("regsvr")
                              ? new LolbinMatch("odbcconf", "DLL Registration Bypass", 75,
                                    "odbcconf misbruikt om DLL te registreren en uit te voeren zonder regsvr32")
                              : null,
            "forfiles"   => cmd.Contains("/c") && (cmd.Contains("cmd") || cmd.Contains("powershell") || cmd.Contains("mshta"))
                              ? new LolbinMatch("forfiles", "Command Execution Proxy", 65,
                                    "forfiles misbruikt als commandoregel-proxy om detectie te omzeilen")
                              : null,
            "pcalua"     => cmd.Contains("-a")
                              ? new LolbinMatch("pcalua", "App Compat Bypass", 60,
                                    "pcalua.exe gebruikt als uitvoerings-proxy via compatibiliteitslaag")
                              : null,
            "csc"        => HasRemoteUrl(cmd) || cmd.Contains("\\temp\\") || cmd.Contains("\\appdata\\")
                              ? new LolbinMatch("csc", "In-Memory Compilation", 65,
                                    "C# compiler compileert verdachte broncode vanuit tijdelijke locatie")
                              : null,
            _            => null,
        };
    }

    // ── Per-tool detection ────────────────────────────────────────────────────

    private static LolbinMatch? CheckCertutil(string cmd)
    {
        if (cmd.Contains("-urlcache") && HasRemoteUrl(cmd))
            return new LolbinMatch("certutil", "Remote File Download", 85,
                "certutil gebruikt als downloader via -urlcache — omzeilt veel netwerk-filters en AV");
        // Any decode is flagged when the command line lacks \windows\, whatever its input and
        // output paths are.
        if (cmd.Contains("-decode") && !cmd.Contains("\\windows\\"))
            return new LolbinMatch("certutil", "Base64 Decode", 70,
                "certutil decodeert base64 buiten Windows-map — typisch voor verborgen payload-extractie");
        if (cmd.Contains("-verifyctl") && HasRemoteUrl(cmd))
            return new LolbinMatch("certutil", "Remote Verification Abuse", 75,
                "certutil contacteert remote server via -verifyctl");
        return null;
    }

    private static LolbinMatch? CheckRegsvr32(string cmd)
    {
        // Accepts both "/i:http" and "/i: http". It is checked first so that the 95 score is
        // reported ahead of the generic .sct rules below.
        if ((cmd.Contains("/i:http") || cmd.Contains("/i: http")) && cmd.Contains("/n"))
            return new LolbinMatch("regsvr32", "Squiblydoo — Remote Scriptlet", 95,
                "regsvr32 laadt remote COM-scriptlet (.sct) — bekende UAC-bypass en AV-omzeilingstechniek (Squiblydoo)");
        // A remote .sct scores 85 and is tried before a local .sct under \temp\ or \appdata\,
        // which scores 75.
        if (cmd.Contains(".sct") && HasRemoteUrl(cmd))
            return new LolbinMatch("regsvr32", "Remote COM Scriptlet", 85,
                "regsvr32 voert remote COM-scriptlet (.sct) uit");
        if (cmd.Contains(".sct") && (cmd.Contains("\\temp\\") || cmd.Contains("\\appdata\\")))
            return new LolbinMatch("regsvr32", "Local Scriptlet Execution", 75,
                "regsvr32 voert COM-scriptlet uit vanuit verdachte locatie");
        return null;
    }

    private static LolbinMatch? CheckMshta(string cmd)
    {
        // A URL anywhere on the line takes precedence over the inline script schemes tested next.
        if (HasRemoteUrl(cmd))
            return new LolbinMatch("mshta", "Remote HTA Execution", 90,
                "mshta.exe voert HTML-applicatie uit van extern adres — klassieke aanvalsvector voor malware-distributie");
        if (cmd.Contains("vbscript:") || cmd.Contains("javascript:"))
            return new LolbinMatch("mshta", "Inline Script Execution", 85,
                "mshta.exe voert inline script uit — omzeilt bestandsgebaseerde detectie volledig");
        return null;
    }

    private static LolbinMatch? CheckRundll32(string cmd)
    {
        // The javascript: scheme is tested before URLs, so a line holding both reports score 90.
        if (cmd.Contains("javascript:"))
            return new LolbinMatch("rundll32", "JS via Rundll32", 90,
                "rundll32.exe voert JavaScript uit — zelden legitiem, vrijwel altijd kwaadaardig");
        if (HasRemoteUrl(cmd))
            return new LolbinMatch("rundll32", "Remote DLL Execution", 85,
                "rundll32.exe laadt DLL van extern adres");
        // Only \appdata\roaming\ counts here, whereas other tools accept any \appdata\ path.
        if (cmd.Contains("\\temp\\") || cmd.Contains("\\appdata\\roaming\\"))
            return new LolbinMatch("rundll32", "Temp DLL Execution", 65,
                "rundll32.exe laadt DLL vanuit tijdelijke map — verdachte locatie");
        return null;
    }

    private static LolbinMatch? CheckWmic(string cmd)
    {
        // The three words may appear in any order and position, e.g. "wmic process call create
        // calc".
        if (cmd.Contains("process") && cmd.Contains("call") && cmd.Contains("create"))
            return new LolbinMatch("wmic", "WMI Process Creation", 85,
                "wmic maakt nieuw proces aan via WMI — typisch voor malware-staging of laterale beweging");
        if (cmd.Contains("node:"))
            return new LolbinMatch("wmic", "Remote WMI Execution", 80,
                "wmic voert commando uit op remote host");
        return null;
    }

    private static LolbinMatch? CheckBitsadmin(string cmd)
    {
        if (cmd.Contains("/transfer") && HasRemoteUrl(cmd))
            return new LolbinMatch("bitsadmin", "BITS Stealthy Download", 80,
                "bitsadmin gebruikt Background Intelligent Transfer Service als stealthy downloader — moeilijk te blokkeren");
        return null;
    }

    private static LolbinMatch? CheckMsiexec(string cmd)
    {
        // A URL together with /i scores 85. A URL without /i can still match the next rule when /q
        // is present, scoring 75, and so can a \temp\ path with /q.
        if (HasRemoteUrl(cmd) && cmd.Contains("/i"))
            return new LolbinMatch("msiexec", "Remote MSI Install", 85,
                "msiexec installeert MSI-pakket van extern adres — kan willekeurige malware deployen");
        if (cmd.Contains("/q") && (cmd.Contains("\\temp\\") || HasRemoteUrl(cmd)))
            return new LolbinMatch("msiexec", "Silent Install from Untrusted Source", 75,
                "stille MSI-installatie (/q) vanuit verdachte bron zonder gebruikersinteractie");
        return null;
    }

    private static LolbinMatch? CheckCmstp(string cmd)
    {
        // Any .inf reference matches, with no check on its location.
        if (cmd.Contains(".inf"))
            return new LolbinMatch("cmstp", "INF-based UAC Bypass", 85,
                "cmstp.exe gebruikt met .inf bestand — bekende UAC-bypass en code-uitvoeringstechniek");
        return null;
    }

    private static bool HasRemoteUrl(string cmd) =>
        cmd.Contains("http://") || cmd.Contains("https://") || cmd.Contains("ftp://");
}
