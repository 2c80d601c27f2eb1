using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace SolviLor;

// -----------------------------------------------------------------------
// Tiny, fire-and-forget named-pipe client. Connects with a deliberately
// short timeout so a stuck UI process can never stall a PowerShell/WSH
// scan, and wraps every step in an empty catch because a dropped alert
// is acceptable; a hung scan is not.
//
// Wire format: [4-byte little-endian length][UTF-8 JSON payload].
// -----------------------------------------------------------------------
internal static class AmsiPipeClient
{
    /// <summary>
    /// The receiving process must listen on this exact local pipe name.
    /// </summary>
    internal const string PipeName = "SolviLorAlert";

    internal static void Notify(string appName, string contentName, string rule, string description, string snippet)
    {
        // Detached Task: the AMSI host never needs this to complete in-line,
        // and a slow/broken pipe must not delay returning a scan result.
        _ = Task.Run(async () =>
        {
            // The payload is built from copies of the arguments before any pipe I/O, so the scan
            // thread can return at once.
            var payload = new { AppName = appName, ContentName = contentName, Rule = rule, Description = description, Snippet = snippet.Length > 300 ? snippet[..300] + "…" : snippet };

            try
            {
                using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.Asynchronous);
                // The 150 ms connect timeout bounds how long the task waits when no listener is
                // present. On a timeout the alert is dropped.
                await pipe.ConnectAsync(150);

                var json = JsonSerializer.Serialize(payload);
                var data = Encoding.UTF8.GetBytes(json);

                // BitConverter uses machine byte order. That order is little-endian on the Windows
                // platforms this runs on, which matches the wire format.
                var length = BitConverter.GetBytes(data.Length);
                await pipe.WriteAsync(length);
                await pipe.WriteAsync(data);
            }
            catch
            {
            }
        });
    }
}
