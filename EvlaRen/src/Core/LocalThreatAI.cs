/*
 * Turns threat, process and connection data into short explanations for the user, each written as
 * a Dutch and English text pair that is passed to L.T. A threat is explained from its indicator
 * phrases when one is recognised, and otherwise from its category and severity. A process is
 * described from a table of recognised names, then from the folder its path lies in and its
 * signature. A connection is described by combining the same table lookup, a port description and
 * a status word. The only shared data is a read-only table, so the public methods need no setup
 * and can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvlaRen.Models;
namespace EvlaRen.Core
{
    /// <summary>
    /// All members are static and work only from their arguments and the name table below, so the
    /// same input always gives the same text pair.
    /// </summary>
    public static class LocalThreatAI
    {
        /// <summary>
        /// Maps lowercase executable or process names to a Dutch and English description. The
        /// ordinal ignore-case comparer makes lookups match whatever the casing of the name. A few
        /// keys such as "system", "registry" and "memorycompression" carry no ".exe", so they only
        /// match process names given without an extension. ExplainConnection also reuses these
        /// descriptions and cuts each one at its first period.
        /// </summary>
        private static readonly Dictionary<string, (string nl, string en)> KnownSafeProcesses = new(StringComparer.OrdinalIgnoreCase)
        {
            ["explorer.exe"] = ("Dit is Windows Verkenner — het hart van je bureaublad. Volledig veilig.", "This is Windows Explorer — the heart of your desktop. Completely safe."),
            ["svchost.exe"] = ("Een Windows-servicehost die meerdere systeemdiensten beheert. Normaal en veilig.", "A Windows service host that manages multiple system services. Normal and safe."),
            ["conhost.exe"] = ("Console Host — beheert command prompt en PowerShell vensters. Normaal Windows-proces.", "Console Host — manages command prompt and PowerShell windows. Standard Windows process."),
            ["wininit.exe"] = ("Windows Initialization — start essentiële Windows-componenten op. Volledig veilig.", "Windows Initialization — starts essential Windows components. Completely safe."),
            ["ctfmon.exe"] = ("Tekstinvoer-beheer voor toetsenbord en handschrift. Normaal Windows-proces.", "Text input handler for keyboard and handwriting. Standard Windows process."),
            ["sihost.exe"] = ("Shell Infrastructure Host — onderdeel van de Windows-interface. Veilig.", "Shell Infrastructure Host — part of the Windows interface. Safe."),
            ["fontdrvhost.exe"] = ("Windows Font Driver Host — beheert lettertypen. Normaal systeemproces.", "Windows Font Driver Host — manages fonts. Normal system process."),
            ["applicationframehost.exe"] = ("Hostproces voor Windows Store apps. Normaal Windows-onderdeel.", "Host process for Windows Store apps. Standard Windows component."),
            ["shellexperiencehost.exe"] = ("Windows-interface host — onderdeel van het startmenu en taakbalk.", "Windows shell host — part of the Start menu and taskbar."),
            ["startmenuexperiencehost.exe"] = ("Startmenu-hostproces van Windows. Normaal en veilig.", "Start menu host process for Windows. Normal and safe."),
            ["searchui.exe"] = ("Windows-zoekinterface. Normaal Windows-proces.", "Windows Search interface. Standard Windows process."),
            ["wmiprvse.exe"] = ("WMI Provider Host — beheert systeeminformatie-aanvragen. Normaal.", "WMI Provider Host — handles system information requests. Normal."),
            ["spoolsv.exe"] = ("Print Spooler — beheert print-opdrachten. Volledig veilig.", "Print Spooler — manages print jobs. Completely safe."),
            ["wudfhost.exe"] = ("Windows User-Mode Driver Framework — driverbeheer. Veilig.", "Windows User-Mode Driver Framework — driver management. Safe."),
            ["powershell.exe"] = ("Windows PowerShell — krachtige shell voor automatisering. Veilig zolang je opdrachten van vertrouwde bron komen.", "Windows PowerShell — powerful automation shell. Safe as long as commands come from a trusted source."),
            ["pwsh.exe"] = ("PowerShell 7+ — moderne versie van PowerShell. Veilig.", "PowerShell 7+ — modern version of PowerShell. Safe."),
            ["cmd.exe"] = ("Windows Command Prompt — klassieke opdrachtregel. Veilig.", "Windows Command Prompt — classic command line. Safe."),
            ["werfault.exe"] = ("Windows Error Reporting — verstuurt crashrapporten aan Microsoft. Normaal.", "Windows Error Reporting — sends crash reports to Microsoft. Normal."),
            ["taskhostw.exe"] = ("Task Host — voert geplande taken uit op de achtergrond. Normaal Windows-proces.", "Task Host — runs scheduled tasks in the background. Standard Windows process."),
            ["backgroundtaskhost.exe"] = ("Achtergrondtaak-host voor Windows Store apps. Veilig.", "Background task host for Windows Store apps. Safe."),
            ["lockapp.exe"] = ("Windows Vergrendelingsscherm. Volledig veilig.", "Windows Lock Screen. Completely safe."),
            ["sechealthui.exe"] = ("Windows Beveiliging interface. Veilig.", "Windows Security interface. Safe."),
            ["securityhealthservice.exe"] = ("Windows Security Health Service — kerncomponent van Windows-beveiliging.", "Windows Security Health Service — core component of Windows security."),
            ["nissrv.exe"] = ("Microsoft Defender Antimalware Network Inspection Service. Veilig.", "Microsoft Defender Antimalware Network Inspection Service. Safe."),
            ["msmpeng.exe"] = ("Windows Defender Antimalware Service. Actief en beschermend!", "Windows Defender Antimalware Service. Active and protecting!"),
            ["wuauclt.exe"] = ("Windows Update client. Veilig.", "Windows Update client. Safe."),
            ["registry"] = ("Windows Registry-proces — beheert het systeemregister. Kritisch systeem-component.", "Windows Registry process — manages the system registry. Critical system component."),
            ["memorycompression"] = ("Windows Memory Compression — RAM-beheer. Normaal systeemproces.", "Windows Memory Compression — RAM management. Normal system process."),
            ["chrome.exe"] = ("Google Chrome, jouw webbrowser. Volledig veilig.", "Google Chrome, your web browser. Completely safe."),
            ["msedge.exe"] = ("Microsoft Edge, de ingebouwde Windows-browser. Volledig veilig.", "Microsoft Edge, the built-in Windows browser. Completely safe."),
            ["firefox.exe"] = ("Mozilla Firefox, jouw webbrowser. Volledig veilig.", "Mozilla Firefox, your web browser. Completely safe."),
            ["winlogon.exe"] = ("Windows-inlogbeheer — een essentieel systeemproces. Volledig veilig.", "Windows logon manager — an essential system process. Completely safe."),
            ["lsass.exe"] = ("Windows-beveiligingsbeheer voor inloggen. Een kritisch systeemproces.", "Windows security manager for login. A critical system process."),
            ["taskmgr.exe"] = ("Windows Taakbeheer — jouw eigen tool om processen te bekijken.", "Windows Task Manager — your own tool for viewing processes."),
            ["code.exe"] = ("Visual Studio Code, een programmeereditor van Microsoft. Volledig veilig.", "Visual Studio Code, a code editor by Microsoft. Completely safe."),
            ["discord.exe"] = ("Discord, een communicatieplatform. Volledig veilig.", "Discord, a communication platform. Completely safe."),
            ["spotify.exe"] = ("Spotify, de muziekstreamingdienst. Volledig veilig.", "Spotify, the music streaming service. Completely safe."),
            ["teams.exe"] = ("Microsoft Teams voor samenwerking. Volledig veilig.", "Microsoft Teams for collaboration. Completely safe."),
            ["onedrive.exe"] = ("Microsoft OneDrive voor cloudopslag. Onderdeel van Windows.", "Microsoft OneDrive for cloud storage. Part of Windows."),
            ["msmpseng.exe"] = ("Dit is Windows Defender, jouw ingebouwde virusscanner. Actief en beschermend!", "This is Windows Defender, your built-in antivirus. Active and protecting!"),
            ["searchhost.exe"] = ("Windows Zoekfunctie — helpt je bestanden snel te vinden. Volledig veilig.", "Windows Search — helps you find files quickly. Completely safe."),
            ["runtimebroker.exe"] = ("Windows Runtime Broker beheert app-machtigingen. Normaal systeemproces.", "Windows Runtime Broker manages app permissions. Normal system process."),
            ["dwm.exe"] = ("Desktop Window Manager — zorgt voor de visuele effecten van Windows. Volledig veilig.", "Desktop Window Manager — handles the visual effects of Windows. Completely safe."),
            ["audiodg.exe"] = ("Windows Audio Device Graph — beheert al het geluid op je pc. Volledig veilig.", "Windows Audio Device Graph — manages all audio on your PC. Completely safe."),
            ["system"] = ("Dit is de Windows-kernel zelf — het fundament van jouw besturingssysteem.", "This is the Windows kernel itself — the foundation of your operating system."),
            ["smss.exe"] = ("Windows Session Manager, een essentieel opstartproces.", "Windows Session Manager, an essential startup process."),
            ["csrss.exe"] = ("Client Server Runtime Process — kritisch Windows-systeemproces.", "Client Server Runtime Process — a critical Windows system process."),
            ["services.exe"] = ("Windows Services Control Manager — beheert alle achtergrondservices.", "Windows Services Control Manager — manages all background services."),
            ["steam.exe"] = ("Steam, het gamingplatform van Valve. Volledig veilig.", "Steam, Valve's gaming platform. Completely safe."),
            ["nvcontainer.exe"] = ("NVIDIA GPU-beheersoftware. Veilig als je een NVIDIA videokaart hebt.", "NVIDIA GPU management software. Safe if you have an NVIDIA graphics card."),
            ["evlaren.exe"] = ("Dit is Norvivex zelf — jouw beschermingslaag is actief!", "This is Norvivex itself — your protection layer is active!"),
        };

        /// <summary>
        /// Produces one explanation for a detected threat. The text always comes from one of two
        /// sources.
        /// </summary>
        public static string Explain(ThreatAssessment threat)
        {
            // Specific indicators give the most meaningful explanation
            var specific = MatchSpecificIndicator(threat.Indicators, threat.ProcessName);
            // A recognised indicator phrase wins over the category, so a threat with a
            // password-harvesting indicator gets that message even when its category is something
            // else.
            if (specific != null) return specific;

            // Only reached when no indicator phrase matched, which also covers an empty indicator
            // list.
            return BuildContextualExplanation(threat);
        }

        /// <summary>
        /// Explains a running process through a fixed order of checks, and the first one that
        /// matches supplies the text. The order is: the name table, the system folders, Program
        /// Files, temporary folders, Downloads, a missing signature on an .exe, and finally a
        /// generic text. Because the folder checks come first, an unsigned program under Program
        /// Files is reported as installed and never reaches the signature check.
        /// </summary>
        public static string ExplainProcess(string name, string path, bool isSigned, string publisher)
        {
            // The lowered name is used for the table lookup and for the ".exe" suffix test further
            // down.
            var lower = name.ToLowerInvariant();
            // A null path is treated as empty. An empty path means the table may answer even for
            // an unsigned name, and it makes every folder check below fail.
            var pathLower = (path ?? "").ToLowerInvariant();

            // A listed name is described from this table only when it is signed or no path is
            // known. An unsigned file with a listed name goes through the folder and signature
            // checks below, so a copy in Temp or Downloads is not called safe.
            if (KnownSafeProcesses.TryGetValue(lower, out var safe) && (isSigned || pathLower.Length == 0))
                return L.T(safe.nl, safe.en);

            // These are substring tests on the lowered path, so "C:\Windows\System32\svchost.exe"
            // becomes "c:\windows\system32\svchost.exe" and matches. isSigned is not consulted in
            // this branch.
            if (pathLower.Contains(@"\windows\system32\") || pathLower.Contains(@"\windows\syswow64\"))
                return L.T($"{name} is een officieel Windows-systeemproces en is volkomen veilig.",
                           $"{name} is an official Windows system process and is completely safe.");

            // The trailing backslash in each pattern is required, so the folder name must be
            // followed by more path. Both 64-bit and 32-bit Program Files folders are covered.
            if (pathLower.Contains(@"\program files\") || pathLower.Contains(@"\program files (x86)\"))
            {
                // With no publisher the fallback phrase is chosen per language. With a publisher,
                // the same string is used in both slots of the pair.
                var pub = L.T(string.IsNullOrEmpty(publisher) ? "een onbekende uitgever" : publisher,
                              string.IsNullOrEmpty(publisher) ? "an unknown publisher" : publisher);
                // The publisher text is placed into both sentences, so the Dutch and English
                // versions name the same publisher.
                return L.T($"{name} is een normaal geïnstalleerd programma van {pub}. Er zijn geen verdachte activiteiten.",
                           $"{name} is a normally installed program from {pub}. No suspicious activity detected.");
            }

            if (pathLower.Contains(@"\temp\") || pathLower.Contains(@"\appdata\local\temp"))
                return L.T($"{name} draait vanuit een tijdelijke map — dit is ongebruikelijk. Controleer of je dit programma herkent.",
                           $"{name} is running from a temporary folder — this is unusual. Check whether you recognise this program.");

            // This check is only reached when no system, Program Files or temp folder matched.
            if (pathLower.Contains(@"\downloads\"))
                return L.T($"{name} is gestart vanuit je Downloads-map. Controleer of je dit bestand bewust hebt gedownload.",
                           $"{name} was launched from your Downloads folder. Check whether you intentionally downloaded this file.");

            // Names without an ".exe" suffix, such as "system", skip this warning even when
            // unsigned and fall through to the generic text.
            if (!isSigned && lower.EndsWith(".exe"))
                return L.T($"{name} heeft geen geldige digitale handtekening. Wees voorzichtig als je dit programma niet herkent.",
                           $"{name} has no valid digital signature. Be cautious if you don't recognise this program.");

            // This is the fallback when no rule above matched, for example a signed, unlisted
            // program in a user folder other than Temp or Downloads.
            return L.T($"{name} draait op je computer. Als je dit programma niet herkent, kun je het opzoeken om te controleren of het veilig is.",
                       $"{name} is running on your computer. If you don't recognise it, look it up to verify it's safe.");
        }

        /// <summary>
        /// Explains one network connection. The text is built from three parts: a sentence about
        /// the owning app, a sentence about the port, and a verdict chosen by the status.
        /// processName must not be null, because it is lowercased before the lookup.
        /// </summary>
        public static string ExplainConnection(string processName, string remoteIp, int remotePort, string status)
        {
            // Resolved before the status switch, so every branch that mentions the port can
            // include it. For ports with no entry it is an empty string.
            string portInfo = DescribePort(remotePort);

            // Listed apps get a short form of their table description. For example, "Google
            // Chrome, your web browser. Completely safe." becomes "Google Chrome, your web
            // browser".
            string appInfo;
            // The Dutch and English descriptions are each cut at their own first period, so the
            // two halves of the pair are shortened independently.
            if (KnownSafeProcesses.TryGetValue(processName.ToLowerInvariant(), out var appDesc))
                appInfo = L.T($"{processName} is een vertrouwd programma ({StripExplanation(appDesc.nl)}).",
                              $"{processName} is a trusted application ({StripExplanation(appDesc.en)}).");
            else
                appInfo = L.T($"{processName} maakt deze verbinding.", $"{processName} is making this connection.");

            // Status values are compared exactly and with case, so only "suspicious" and "watch"
            // get their own wording. Any other status, including null, falls to the last two arms,
            // which are chosen by whether a remote IP is present.
            return status switch
            {
                "suspicious" => L.T(
                    $"{appInfo} De verbinding gaat naar {remoteIp} op poort {remotePort} — dat is een poort die vaak door malware en hacking-tools wordt gebruikt. {portInfo} Dit is verdacht en wordt extra in de gaten gehouden.",
                    $"{appInfo} The connection is going to {remoteIp} on port {remotePort} — a port commonly used by malware and hacking tools. {portInfo} This is suspicious and is being monitored closely."),
                "watch" => L.T(
                    $"{appInfo} De verbinding gaat naar {remoteIp} op poort {remotePort}. {portInfo} Dit is geen bewezen dreiging maar wel iets om te volgen.",
                    $"{appInfo} The connection is going to {remoteIp} on port {remotePort}. {portInfo} This is not a confirmed threat but is worth monitoring."),
                _ when !string.IsNullOrEmpty(remoteIp) => L.T(
                    $"{appInfo} De verbinding gaat naar {remoteIp} op poort {remotePort}. {portInfo} Geen verdachte signalen.",
                    $"{appInfo} The connection is going to {remoteIp} on port {remotePort}. {portInfo} No suspicious signals."),
                _ => L.T(
                    $"{appInfo} Er is geen externe bestemming bekend voor deze verbinding.",
                    $"{appInfo} No external destination is known for this connection.")
            };
        }

        /// <summary>
        /// Only the listed port numbers get a description. Every other port yields an empty string,
        /// which the connection sentences then place as is.
        /// </summary>
        private static string DescribePort(int port) => port switch
        {
            80   => L.T("Poort 80 is standaard webverkeer (HTTP), zonder versleuteling.", "Port 80 is standard web traffic (HTTP), without encryption."),
            443  => L.T("Poort 443 is versleuteld webverkeer (HTTPS) — de standaard voor moderne websites.", "Port 443 is encrypted web traffic (HTTPS) — the standard for modern websites."),
            53   => L.T("Poort 53 is DNS — wordt gebruikt om domeinnamen op te zoeken.", "Port 53 is DNS — used to resolve domain names."),
            25   => L.T("Poort 25 is e-mailverzending (SMTP), vaak zonder versleuteling.", "Port 25 is email sending (SMTP), often without encryption."),
            21   => L.T("Poort 21 is FTP, een verouderd bestandsoverdracht-protocol zonder versleuteling.", "Port 21 is FTP, an outdated file transfer protocol without encryption."),
            22   => L.T("Poort 22 is SSH, voor versleutelde toegang op afstand.", "Port 22 is SSH, for encrypted remote access."),
            23   => L.T("Poort 23 is Telnet, een onveilig en achterhaald protocol.", "Port 23 is Telnet, an insecure and outdated protocol."),
            445  => L.T("Poort 445 is Windows-bestandsdeling (SMB).", "Port 445 is Windows file sharing (SMB)."),
            3389 => L.T("Poort 3389 is Windows Externe Bureaublad (RDP).", "Port 3389 is Windows Remote Desktop (RDP)."),
            4444 => L.T("Poort 4444 wordt vaak gebruikt door Metasploit en andere hacking-frameworks.", "Port 4444 is commonly used by Metasploit and other hacking frameworks."),
            1337 => L.T("Poort 1337 is een bekende 'leet'-poort, vaak gebruikt door malware en backdoors.", "Port 1337 is a well-known 'leet' port, often used by malware and backdoors."),
            31337 => L.T("Poort 31337 is een klassieke malware-poort.", "Port 31337 is a classic malware port."),
            9050 => L.T("Poort 9050 wordt gebruikt door het TOR-netwerk voor anonieme verbindingen.", "Port 9050 is used by the TOR network for anonymous connections."),
            _    => string.Empty
        };

        /// <summary>
        /// Keeps the text before the first period, with surrounding whitespace trimmed.
        /// </summary>
        private static string StripExplanation(string desc)
        {
            // Return just the app name part (before the period+explanation)
            var idx = desc.IndexOf('.');
            // When there is no period (idx is -1), or the text starts with one (idx is 0), the
            // whole description is returned unchanged. For "Windows Update client. Safe." idx is
            // 21, which gives "Windows Update client".
            return idx > 0 ? desc[..idx].Trim() : desc;
        }

        /// <summary>
        /// Checks the indicator texts against a fixed list of phrases, each with a Dutch and an
        /// English form, and returns the message for the first rule that matches, or null. The
        /// order of the rules decides which message wins when several phrases are present. The
        /// matching is an ordinal, case-sensitive substring test, so "Entropy" with a capital
        /// letter would not match "entropy".
        /// </summary>
        private static string? MatchSpecificIndicator(IEnumerable<string> indicators, string? processName)
        {
            // The list is materialised once because up to eleven Any passes run over it. A null
            // indicators sequence would throw here.
            var list = indicators.ToList();

            // Password harvesting is tested first, so it outranks every other indicator in the
            // same threat.
            if (list.Any(i => i.Contains("Wachtwoord-harvesting") || i.Contains("password-harvesting")))
                return L.T("Een gevaarlijk hulpmiddel probeerde alle wachtwoorden van jouw computer te stelen. Dit is een ernstige aanval — direct geblokkeerd.",
                           "A dangerous tool attempted to steal all passwords from your computer. This is a serious attack — blocked immediately.");

            // Both spellings, "back-up" and "backup", are accepted on the Dutch and English sides.
            if (list.Any(i => i.Contains("back-up snapshots") || i.Contains("backup snapshots")))
                return L.T("Ransomware probeerde je Windows-back-ups te verwijderen zodat je bestanden niet meer teruggeplaatst kunnen worden. We hebben het gestopt.",
                           "Ransomware attempted to delete your Windows backups so your files could not be restored. We stopped it.");

            // This rule matches on part of a phrase, so any indicator that contains "disable the
            // scanner" triggers it.
            if (list.Any(i => i.Contains("scanner uit te schakelen") || i.Contains("disable the scanner")))
                return L.T("Iets probeerde de Windows beveiligingsscanner uit te zetten — een klassieke truc van malware om onzichtbaar te worden. Direct onderschept.",
                           "Something tried to turn off the Windows security scanner — a classic malware trick to become invisible. Intercepted immediately.");

            // The combined rule must come before the encoded-only rule below, or that rule would
            // always take the threat first. The download side matches the broad words "Downloadt"
            // or "Downloads", so any indicator containing them counts.
            if (list.Any(i => i.Contains("Versleuteld commando") || i.Contains("Encoded command")) &&
                list.Any(i => i.Contains("Downloadt") || i.Contains("Downloads")))
                return L.T("Een verborgen script probeerde stiekem code van internet te downloaden en uit te voeren. Een veelgebruikte aanvalsmethode — geblokkeerd.",
                           "A hidden script attempted to secretly download and execute code from the internet. A common attack method — blocked.");

            // An encoded command without any download wording ends here.
            if (list.Any(i => i.Contains("Versleuteld commando") || i.Contains("Encoded command")))
                return L.T("Een script verstopte zijn inhoud achter versleuteling — een bekende truc om beveiligingssoftware te omzeilen. Geblokkeerd.",
                           "A script hid its contents behind encoding — a known trick to bypass security software. Blocked.");

            // This rule needs the longer phrase, so it is narrower than the download test in the
            // combined rule above. A null process name is replaced by a generic subject in each
            // language.
            if (list.Any(i => i.Contains("Downloadt inhoud van internet") || i.Contains("Downloads content from the internet")))
                return L.T($"{processName ?? "Een programma"} probeerde zonder jouw medeweten iets van internet te downloaden. Tegengehouden.",
                           $"{processName ?? "A program"} attempted to download something from the internet without your knowledge. Stopped.");

            // Checked after the encoding and download rules, so a threat that has both gets the
            // script message instead.
            if (list.Any(i => i.Contains("geplande taak") || i.Contains("scheduled task")))
                return L.T("Een programma probeerde zichzelf automatisch in te plannen om regelmatig te starten zonder jouw toestemming.",
                           "A program attempted to schedule itself to start automatically on a regular basis without your permission.");

            // This rule is placed below the script, download and scheduling rules, so a Defender
            // flag only decides the text when none of those phrases is present.
            if (list.Any(i => i.Contains("Gemarkeerd door Windows Defender") || i.Contains("Flagged by Windows Defender")))
                return L.T($"Windows Defender herkent {processName ?? "dit bestand"} als bekende malware. Direct geblokkeerd en in quarantaine geplaatst.",
                           $"Windows Defender identifies {processName ?? "this file"} as known malware. Blocked immediately and quarantined.");

            // The Dutch and English phrases describe the same signal. A match on either one
            // selects the packed or encrypted message.
            if (list.Any(i => i.Contains("encryptie-dichtheid") || i.Contains("entropy")))
                return L.T($"{processName ?? "Dit bestand"} is waarschijnlijk verpakt of versleuteld — een techniek die malware gebruikt om detectie te vermijden.",
                           $"{processName ?? "This file"} is likely packed or encrypted — a technique malware uses to evade detection.");

            // This is the last rule, so a Recycle Bin launch only sets the text when no other
            // phrase matched.
            if (list.Any(i => i.Contains("Prullenbak") || i.Contains("Recycle Bin")))
                return L.T("Een programma probeerde te starten vanuit de Prullenbak — dit is bijna altijd kwaadaardig bedoeld.",
                           "A program attempted to launch from the Recycle Bin — this is almost always malicious.");

            // A null return tells Explain to fall back to the category-based text.
            return null;
        }

        /// <summary>
        /// Picks a message from the threat's category, and from its severity when the category
        /// alone does not decide. The switch arms are tested from top to bottom, so each guarded
        /// arm must stay above the plain arm of the same category. For example, DefenseEvasion at
        /// Critical gets the "actively attempted" text, while DefenseEvasion at High falls to the
        /// next arm.
        /// </summary>
        private static string BuildContextualExplanation(ThreatAssessment threat)
        {
            // A null process name becomes a translated generic subject. That subject is itself the
            // result of an L.T call, so it is placed into both sentences below.
            var app = threat.ProcessName ?? L.T("Een programma", "A program");

            // The severity-only arms near the end apply only to categories without an arm of their
            // own. For example, an unlisted category at High gets the "strongly resembles an
            // attack" text, and at any severity other than Medium, High or Critical it gets the
            // monitoring text. The PowerShellAbuse messages do not name the app.
            return threat.Category switch
            {
                ThreatCategory.DefenseEvasion when threat.Severity == ThreatSeverity.Critical =>
                    L.T($"{app} probeerde actief jouw beveiligingssoftware uit te schakelen. Geblokkeerd.",
                        $"{app} actively attempted to disable your security software. Blocked."),
                ThreatCategory.DefenseEvasion =>
                    L.T($"{app} probeerde beveiligingsmaatregelen te omzeilen. Verdacht gedrag dat we monitoren.",
                        $"{app} attempted to bypass security measures. Suspicious behaviour that we are monitoring."),
                ThreatCategory.PowerShellAbuse when threat.Severity is ThreatSeverity.High or ThreatSeverity.Critical =>
                    L.T("Een PowerShell-script voerde gevaarlijke acties uit. Onderschept voordat het schade kon aanrichten.",
                        "A PowerShell script executed dangerous actions. Intercepted before it could cause damage."),
                ThreatCategory.PowerShellAbuse =>
                    L.T("Een script gedroeg zich op een verdachte manier. Preventief ingegrepen.",
                        "A script behaved in a suspicious way. Pre-emptively intercepted."),
                ThreatCategory.RansomwareHeuristic =>
                    L.T($"{app} vertoonde ransomware-gedrag: het probeerde op hoge snelheid bestanden te wijzigen. Direct gestopt om je bestanden te beschermen.",
                        $"{app} exhibited ransomware behaviour: it attempted to modify files at high speed. Stopped immediately to protect your files."),
                ThreatCategory.CredentialAccess =>
                    L.T($"{app} probeerde toegang te krijgen tot opgeslagen wachtwoorden. Direct geblokkeerd.",
                        $"{app} attempted to access stored passwords. Blocked immediately."),
                ThreatCategory.Persistence =>
                    L.T($"{app} probeerde zichzelf toe te voegen aan de Windows-opstartlijst zonder jouw toestemming.",
                        $"{app} attempted to add itself to the Windows startup list without your permission."),
                ThreatCategory.NetworkExfiltration =>
                    L.T($"{app} probeerde stiekem gegevens te sturen naar een externe server. Geblokkeerd.",
                        $"{app} attempted to secretly send data to an external server. Blocked."),
                ThreatCategory.ProcessInjection =>
                    L.T($"{app} probeerde zichzelf te verbergen in een ander Windows-proces — een geavanceerde aanvalstechniek. Gestopt.",
                        $"{app} attempted to hide itself inside another Windows process — an advanced attack technique. Stopped."),
                ThreatCategory.LateralMovement =>
                    L.T($"{app} probeerde verbinding te maken met andere apparaten in jouw netwerk. Verdacht gedrag geblokkeerd.",
                        $"{app} attempted to connect to other devices on your network. Suspicious behaviour blocked."),
                ThreatCategory.AttackChain =>
                    L.T($"{app} maakte deel uit van een gecoördineerde aanvalsketen over meerdere processen. Geblokkeerd.",
                        $"{app} was part of a coordinated attack chain spanning multiple processes. Blocked."),
                _ when threat.Severity == ThreatSeverity.Medium =>
                    L.T($"{app} vertoonde enig verdacht gedrag. We houden het in de gaten — jouw computer blijft beschermd.",
                        $"{app} showed some suspicious behaviour. We are monitoring it — your computer remains protected."),
                _ when threat.Severity == ThreatSeverity.High =>
                    L.T($"{app} gedroeg zich op een manier die sterk lijkt op een aanval. Preventief ingegrepen.",
                        $"{app} behaved in a way that strongly resembles an attack. Pre-emptively intercepted."),
                _ when threat.Severity == ThreatSeverity.Critical =>
                    L.T($"{app} vertoonde extreem verdacht gedrag en is direct geblokkeerd. Jouw computer is veilig.",
                        $"{app} exhibited extremely suspicious behaviour and was immediately blocked. Your computer is safe."),
                _ =>
                    L.T($"{app} is gemarkeerd voor monitoring vanwege licht verdacht gedrag. Er is op dit moment geen acuut gevaar.",
                        $"{app} has been flagged for monitoring due to mildly suspicious behaviour. There is no immediate threat.")
            };
        }
    }
}
