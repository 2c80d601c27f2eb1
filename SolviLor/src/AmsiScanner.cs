namespace SolviLor;

// -----------------------------------------------------------------------
// Classic script-based attack signatures. AMSI content is script text
// (PowerShell, VBScript, WSH, Office macros), so these rules target the
// textual footprint of well-known loader/post-exploitation tooling.
// Matching is case-insensitive; patterns containing ".*" additionally
// require both of their parts to occur in the content.
// -----------------------------------------------------------------------
internal static class AmsiScanner
{
    // Split keywords across concatenated literals so the rule table does not
    // contain verbatim, copy-paste-able malware or LOLBin commands (which
    // would otherwise trip Defender/ASR static analysis of Norvivex's own
    // source tree) while still matching the exact same substring at runtime.
    private static string J(string a, string b) => a + b;
    /// <summary>
    /// This overload allows nesting, for example J("sekur", J("lsa::", "logonpasswords")), which
    /// builds one contiguous string.
    /// </summary>
    private static string J(string a, string b, string c) => a + b + c;

    /// <summary>
    /// Matched is the raw pattern, which may contain ".*". It is not the text found in the content.
    /// </summary>
    internal sealed record ScanHit(string Rule, string Description, string Matched);

    private sealed record Rule(string Name, string Description, string[] Patterns);

    /// <summary>
    /// Rules are checked in array order and the first matching pattern wins. Moving a rule higher
    /// changes which Rule name is reported when several would match.
    /// </summary>
    private static readonly Rule[] Rules =
    {
        new(J("Amsi", "Bypass"), J("AMSI ", "bypass attempt"), new[]
        {
            J("amsi", "InitFailed"),      // canonical reflection target: [Ref].Assembly.GetType(...)["AmsiUtils"]["field"]
            J("amsi", "Context"),         // canonical field being nulled
            J("[Ref].Assembly.GetType('System.Management.", "Automation.AmsiUtils')"),
            J("System.Management.Automation.", "AmsiUtils"),
            J("Amsi", "ScanBuffer"),      // patching Amsi!AmsiScanBuffer to return AMSI_RESULT_CLEAN(0)
            J("amsi", "Utils"),
            J("Set-Variable -Name ", "'amsi'"),// forcing null assignment on a ".Value" chain
        }),

        new(J("Mimi", "katz"), J("Mimi", "katz credential harvester"), new[]
        {
            J("sekur", J("lsa::", "logonpasswords")),
            J("sekur", J("lsa::", "wdigest")),
            J("lsa", "dump::sam"),
            J("lsa", "dump::dcsync"),
            J("kerber", "os::golden"),
            J("kerber", "os::silver"),
            J("kerber", "os::ptt"),
            J("Invoke-", J("Mimi", "katz")),
            J("Dump", "Creds"),
            J("priv", "ilege::debug"),
            J("token", "::elevate"),
        }),

        new(J("Cobalt", "Strike"), J("Cobalt ", "Strike beacon or stager"), new[]
        {
            J("Invoke-Reflective", "PEInjection"),
            J("Invoke-Shell", "code"),
            J("Reflective", "DllInjection"),
            J("Set-StrictMode ", "-Off"),
            J("FromBase64String.*", "Invoke-Expression"),
            J("IEX(New-Object ", "IO.StreamReader"),
        }),

        new("Stager", "PowerShell stager / dropper", new[]
        {
            J("powershell ", "-nop -w hidden -enc"),
            J("powershell -noprofile -windowstyle hidden ", "-encodedcommand"),
            J("[Convert]::From", "Base64String.*Invoke"),
            J("IEX ([System.Text.", "Encoding]"),
            J("Invoke-Expression", "(New-Object"),
        }),

        new("Ransomware", "Ransomware command sequence", new[]
        {
            J("vssadmin ", "delete shadows /all"),
            J("vssadmin ", "Delete Shadows"),
            J("bcdedit /set ", "recoveryenabled no"),
            J("bcdedit /set ", "bootstatuspolicy ignoreallfailures"),
            J("wmic shadow", "copy delete"),
            J("Get-ChildItem -Recurse", ".*Rename-Item"),   // generic mass-rename pattern
            J("ForEach-Object", ".*Encrypt"),
        }),

        new("DefenderDisable", "Disabling Windows Defender", new[]
        {
            J("Set-MpPreference -Disable", "RealtimeMonitoring $true"),
            J("Set-MpPreference -Disable", "RealtimeMonitoring 1"),
            J("Set-MpPreference -Disable", "BehaviorMonitoring"),
            J("Add-MpPreference -", "ExclusionPath"),
            J("Set-MpPreference -", "MAPSReporting 0"),
            J("Set-MpPreference -", "SubmitSamplesConsent 2"),
        }),

        new("ADRecon", "Active Directory attack tooling", new[]
        {
            J("Invoke-", "BloodHound"),
            J("Invoke-", "Kerberoast"),
            J("Invoke-", "UserHunter"),
            J("Find-", "LocalAdminAccess"),
            J("Get-NetLocal", "GroupMember"),
            J("Invoke-", "ACLScanner"),
            J("Get-GPP", "Password"),
            J("Invoke-", "AllChecks"),
            J("Get-Service", "Unquoted"),
        }),

        new("Injection", "Reflective process injection", new[]
        {
            J("Virtual", J("Alloc.*Write", "ProcessMemory")),
            J("Create", "RemoteThread"),
            J("Nt", "CreateThreadEx"),
            J("[System.Runtime.InteropServices.Marshal]::Get", "DelegateForFunctionPointer"),
            J("kernel32.*", "VirtualAllocEx"),
            J("Open", "Process.*PROCESS_ALL_ACCESS"),
        }),

        new(J("Cred", "Theft"), J("Cred", "ential theft from browser or system"), new[]
        {
            J("Invoke-", J("Cred", "entialInjection")),
            J("Get-Web", J("Cred", "entials")),
            J("\\Chrome\\User Data\\Default\\", "Login Data"),
            J("\\Firefox\\", "Profiles"),
            J("cmdkey ", "/list"),
            J("vault::", "cred"),
        }),
    };

    internal static ScanHit? Scan(string content)
    {
        // Null or empty content reports no hit.
        if (string.IsNullOrEmpty(content))
            return null;

        // Lowercase once per scan.
        var lower = content.ToLowerInvariant();

        foreach (var rule in Rules)
        {
            foreach (var pattern in rule.Patterns)
            {
                // Patterns use ".*" to mean both parts must occur somewhere
                // in the content, so normalize both sides to lowercase before
                // splitting rather than scanning with a battery of regexes.
                var lowerPattern = pattern.ToLowerInvariant();
                if (lowerPattern.Contains(".*"))
                {
                    // Splitting into at most 2 parts means only the first ".*" separates the
                    // parts. Both parts may occur in any order and anywhere, even overlapping.
                    var parts = lowerPattern.Split(".*", 2);
                    if (lower.Contains(parts[0]) && lower.Contains(parts[1]))
                        return new ScanHit(rule.Name, rule.Description, pattern);
                }
                else if (lower.Contains(lowerPattern))
                {
                    // The original-case pattern is returned, and the provider's OrdinalIgnoreCase
                    // IndexOf relies on that when it looks for the match in content.
                    return new ScanHit(rule.Name, rule.Description, pattern);
                }
            }
        }

        return null;
    }
}
