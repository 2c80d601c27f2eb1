/*
 * Scans the start of a file for fixed text markers grouped into named rules and reports the first
 * rule that matches. Scan filters by extension, reads at most 512 KB, and builds two lowercase
 * views of the bytes: one decoded as ASCII and one as UTF-16 little-endian. Rules are tried in
 * array order. Within a rule, every ASCII needle is tried before any UTF-16 one, and the first hit
 * ends the scan. A missing file, an excluded extension, fewer than 64 bytes read or any exception
 * during reading or matching all yield null.
 */
using System.Text;

namespace EvlaRen.Core;

/// <summary>
/// Lightweight, dependency-free on-demand file scanner that identifies recognisable
/// malware/threat-family signatures inside a file's content.
///
/// It checks the file's first 512 KB for a fixed set of well-known
/// family-specific artefacts: mutex names, internal identifiers, decryptor messages,
/// tool names, credential-stealing targets. Each rule lists alternatives —
/// any one of them matching is enough.
/// </summary>
public static class PatternScanner
{
    /// <summary>
    /// J concatenates its arguments in order. The rule table builds its names, descriptions and
    /// needles through it, and a nested call simply joins more parts.
    /// </summary>
    private static string J(string a, string b) => a + b;
    private static string J(string a, string b, string c) => a + b + c;

    /// <summary>
    /// 512 * 1024 = 524,288 bytes; content past this offset is never inspected.
    /// </summary>
    private const int MaxReadBytes = 512 * 1024;

    public static ScanMatch? Scan(string filePath)
    {
        if (!File.Exists(filePath))
            return null;

        // Only make sense for executable-ish content — skip obviously unrelated file types
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        // The comparison uses the lowercased extension, so "A.EXE" passes. A file with no
        // extension gives an empty string and is skipped.
        if (ext is not (".exe" or ".dll" or ".scr" or ".com" or ".ps1" or ".vbs" or ".bat" or ".hta" or ".js"))
            return null;

        try
        {
            // FileShare.ReadWrite lets the scan open a file that another process holds open for
            // reading or writing.
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The minimum never exceeds MaxReadBytes, so the int cast keeps the full value.
            var readLen = (int)Math.Min(stream.Length, MaxReadBytes);
            var buffer = new byte[readLen];
            // A single Read call may return fewer bytes than requested, so later steps use
            // actualRead, not readLen.
            var actualRead = stream.Read(buffer, 0, readLen);

            if (actualRead < 64)
                return null;

            // ASCII decoding turns each byte above 127 into '?', so only plain ASCII needles can
            // match this view.
            var ascii   = Encoding.ASCII.GetString(buffer, 0, actualRead).ToLowerInvariant();
            // UTF-16 needs whole byte pairs: for 101 bytes read, 100 are decoded into 50
            // characters. Text that starts at an odd offset is misaligned and won't show up in
            // this view.
            var utf16   = Encoding.Unicode.GetString(buffer, 0, actualRead - actualRead % 2).ToLowerInvariant();

            foreach (var rule in Rules)
            {
                foreach (var needle in rule.AsciiStrings)
                {
                    // ASCII needles are compared as stored, so they must already be lowercase to
                    // match the lowercased text.
                    if (ascii.Contains(needle, StringComparison.Ordinal))
                    {
                        return new ScanMatch(rule.Name, rule.Description, needle);
                    }
                }

                if (rule.Utf16Strings is not null)
                {
                    foreach (var needle in rule.Utf16Strings)
                    {
                        // UTF-16 needles are lowercased here, so mixed-case entries in the table
                        // still match.
                        if (utf16.Contains(needle.ToLowerInvariant(), StringComparison.Ordinal))
                        {
                            return new ScanMatch(rule.Name, rule.Description, needle + " (unicode)");
                        }
                    }
                }
            }
        }
        catch
        {
            // Unreadable, locked, or otherwise uninspectable file — treat as not matched.
        }

        return null;
    }

    /// <summary>
    /// A null Utf16Strings skips the UTF-16 pass for that rule.
    /// </summary>
    private sealed record Rule(
        string Name,
        string Description,
        string[] AsciiStrings,
        string[]? Utf16Strings = null);

    /// <summary>
    /// Array order sets precedence: when a file holds needles from two rules, the earlier rule is
    /// reported. A short generic needle in an early rule can therefore hide a later, more specific
    /// one.
    /// </summary>
    private static readonly Rule[] Rules =
    [
        new(J("Mimi", "katz"),
            J("Creden", "tial-harvester (Mimikatz)"),
            [J("genti", "lkiwi"), J("sekur", "lsa"), J("lsa", "dump"), J("kerber", J("os::", "golden")), J("pass-", J("the-", "hash")), J("wce", ".exe")],
            [J("Thom", J("as ", "VERLAAN")), J("mimi", "katz")]),
        new("WannaCry",
            J("Wanna", "Cry Ransomware"),
            [J("wncry", "@2ol7"), "@wanadecryptor@", J("wanna", "cry"), "taskdl.exe", "m_dutch.wnry", J("wanna ", "decryptor")]),
        new(J("Cobalt", " Strike"),
            J("Cobalt", " Strike Beacon"),
            [J("reflect", "iveloader"), J("sleep", "_mask"), J("malle", J("able ", "c2")), J("beacon.", "x64.dll"), J("cs_", "beacon")],
            [J("Cobalt", "Strike"), J("Cobalt", " Strike")]),
        new("Metasploit",
            "Metasploit Stager / Meterpreter",
            [J("meter", "preter"), J("reflect", "ivedllinjection"), J("msf", "venom"), J("exit", "func=thread"), J("exit", "func=process"), J("shikata", "_ga_nai")]),
        new(J("nj", "RAT"),
            J("nj", "RAT / Bladabindi Remote Access Trojan"),
            [J("nj", "rat"), J("blada", "bindi"), "hagga_h", "n_j_r_a_t"],
            [J("nj", "RAT"), J("Blada", "bindi")]),
        new(J("Async", "RAT"),
            J("Async", "RAT Remote Access Trojan"),
            [J("async", "rat"), J("async", "client")],
            [J("Async", "RAT"), J("Async", "Client")]),
        new(J("Dark", "Comet"),
            J("Dark", "Comet Remote Access Trojan"),
            [J("dark", "comet"), J("marc-antoine", " duval"), "fud_var", "dc_mutex"],
            [J("Dark", "Comet"), J("Dark ", "Comet")]),
        new("GenericRansomware",
            "Ransomware IOC",
            [J("vssadmin ", "delete shadows"), J("wmic shadow", "copy delete"), J("bcdedit /set", " recoveryenabled no"), J("your files have", " been encrypted"), J("send bit", "coin"), J("your pers", "onal id"), J("tor ", "browser")]),
        new("InfoStealer",
            "Browser / Wallet Credential Stealer",
            ["logindata", "key4.db", "logins.json", "wallet.dat", J("chrome\\", "user data"), J("firefox\\", "profiles"), J("exodus\\", "exodus.wallet"), J("electrum\\", "wallets"), "nkbihfbeogaeaoehlefnkodbefgpgknn"]),
        new(J("Emot", "et"),
            J("Emot", "et Banking Trojan"),
            [J("emot", "et"), J("upa", "tre"), "wm_copydata", "emocheck"],
            [J("Emot", "et")]),
        new(J("Trick", "Bot"),
            J("Trick", "Bot Banking Trojan"),
            [J("trick", "_bot"), J("trick", "bot"), J("trick", "loader"), "injectdll64", "pwgrab64"],
            [J("Trick", "Bot")]),
        new("PowerShellCradle",
            "PowerShell Download Cradle",
            [J("-encoded", "command"), J("iex(new", "-object"), J("invoke-", "expression("), J("download", "string"), J("powershell ", "-w hidden"), J("bypass -nopro", "file -noninteractive"), J("frombase", "64string"), J("system.reflec", "tion.assembly")]),
        new("ProcessInjection",
            "Process Injection / Hollowing",
            [J("ntunmap", "viewofsection"), J("zwunmap", "viewofsection"), J("writepr", J("ocess", "memory")), J("virtual", "allocex"), J("creat", J("eremot", "ethread")), J("ntcreat", "esection"), J("rtlcreat", "euserthread")]),
        new(J("Lock", "Bit"),
            J("Lock", "Bit Ransomware"),
            [J("lock", "bit"), J("lock", "_bit"), J("decryp", "tor.exe"), J(".", J("lock", "bit")), "restore-my-files.txt"],
            [J("Lock", "Bit")]),
        new(J("RE", "vil"),
            J("RE", "vil / Sodinokibi Ransomware"),
            [J("sodino", "kibi"), J("re", "vil"), "decode_stat", "stat_code"],
            [J("RE", "vil"), J("Sodino", "kibi")]),
        new(J("Agent", "Tesla"),
            J("Agent", "Tesla Info Stealer"),
            [J("agent", "tesla"), "smtp_host", "ftp_host", "keylogger.txt", J("agent", " tesla")],
            [J("Agent", "Tesla"), J("Agent", " Tesla")])
    ];

    /// <summary>
    /// MatchedOn holds the needle that hit, with " (unicode)" appended for a UTF-16 hit.
    /// </summary>
    public sealed record ScanMatch(string RuleName, string Description, string MatchedOn);
}
