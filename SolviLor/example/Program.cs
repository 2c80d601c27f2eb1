// Stand-in for the AMSI host (amsi.dll), which exists on Windows only. It does AMSI's part and
// no more: it hands a script file to SolviLorProvider through IAntimalwareProvider.Scan and
// prints the result.
// Usage: dotnet run --project SolviLor/example -- <script file>
using SolviLor;
using SolviLor.Example;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: SolviLor.Example <script file>");
    return 2;
}

var text = File.ReadAllText(args[0]);
using var stream = new ScriptStream(text, "PowerShell", Path.GetFullPath(args[0]));
IAntimalwareProvider provider = new SolviLorProvider();
provider.Scan(stream, out var result);

var hit = result == AmsiResult.Detected ? AmsiScanner.Scan(text) : null;
Console.WriteLine(hit is null ? $"{result}" : $"{result}: {hit.Rule} ({hit.Description})");

// The alert leaves on a detached task; give it time to reach the service before exiting.
if (hit is not null)
    await Task.Delay(1000);
return 0;
