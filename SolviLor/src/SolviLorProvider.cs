using System.Runtime.InteropServices;

namespace SolviLor;

/// <summary>
/// The CLSID is kept in one constant so the attribute and any registration code that reads
/// ProviderClsid always agree.
/// </summary>
[Guid(SolviLorProvider.ProviderClsid)]
[ClassInterface(ClassInterfaceType.None)]
[ComVisible(true)]
public sealed class SolviLorProvider : IAntimalwareProvider
{
    internal const string ProviderClsid = "E5372F3A-7B1C-4D2E-9F8A-3C6B5D4E7F2A";

    // Cap how much of a scan buffer we read into managed memory at once.
    // Larger content is scanned in successive windows of this size, which
    // bounds worst-case memory use per scan for hostile/fuzzed input.
    private const int MaxScanBytes = 512 * 1024;

    // Successive windows overlap by this many bytes so a signature that
    // straddles a window boundary is still seen whole in one window.
    private const int ChunkOverlapBytes = 4 * 1024;

    private const int S_OK = 0;

    /// <summary>
    /// Returns S_OK on every path, so the host always receives a usable result. Only a signature
    /// hit raises result above Clean.
    /// </summary>
    int IAntimalwareProvider.Scan(IAmsiStream stream, out AmsiResult result)
    {
        result = AmsiResult.Clean;

        try
        {
            // This reads only the first MaxScanBytes of the content. Any rest is scanned below,
            // and only when that first window has no hit.
            var (content, appName, contentName) = ReadStream(stream);
            if (content is null)
                return S_OK; // nothing to scan, allow content through

            // A hit is taken from the first window on its own. Nothing beyond the window is read
            // in that case.
            var hit = AmsiScanner.Scan(content);
            if (hit is null)
            {
                var totalSize = ReadContentSize(stream);
                // Windows start 520192 bytes apart (524288 - 4096), so each one repeats the last
                // 4096 bytes of the one before it. The unsigned constant keeps the loop arithmetic
                // in ulong.
                const ulong step = MaxScanBytes - ChunkOverlapBytes;
                // The loop stops once the bytes left past this position are all inside the overlap
                // the previous window already covered. With a 600 KiB total (614400), one extra
                // window runs at 520192 and reads 94208 bytes. A ContentSize of 0 runs no windows.
                for (var position = step; hit is null && position + ChunkOverlapBytes < totalSize; position += step)
                {
                    // The last window is clamped to the bytes that remain. The value always fits
                    // in int because it never exceeds MaxScanBytes.
                    var count = (int)Math.Min(totalSize - position, (ulong)MaxScanBytes);
                    var chunk = ReadChunk(stream, position, count);
                    if (chunk is null)
                        break;

                    hit = AmsiScanner.Scan(chunk);
                    // The matching window replaces content so the snippet below is cut from the
                    // text that actually matched.
                    if (hit is not null)
                        content = chunk;
                }
            }

            if (hit is not null)
            {
                result = AmsiResult.Detected;
                // For a ".*" pattern the matched text holds the literal ".*", so IndexOf can
                // return -1. The snippet then starts at offset 0.
                var matchIndex = content.IndexOf(hit.Matched, StringComparison.OrdinalIgnoreCase);
                // The snippet starts up to 60 characters before the match and runs to at most 200
                // characters in total. The clamp stops it from running past the end of content.
                var snippetStart = Math.Max(0, matchIndex - 60);
                var snippetLength = Math.Min(200, content.Length - snippetStart);
                var snippet = content.Substring(snippetStart, snippetLength).Trim();

                // The alert is sent with fallback labels when the host gives no app or content
                // name.
                AmsiPipeClient.Notify(appName ?? "Onbekend", contentName ?? "script", hit.Rule, hit.Description, snippet);
            }
        }
        catch
        {
            // Never let our own bug propagate into the host process and cause
            // a legitimate script to throw an unrelated error.
        }

        return S_OK;
    }

    /// <summary>
    /// The rules keep no per-session state, so there is nothing to release here.
    /// </summary>
    void IAntimalwareProvider.CloseSession(ulong session)
    {
        // Nothing per-session to close.
    }

    /// <summary>
    /// Called by the COM host on regsvr32. AMSI loads only the providers listed under this key.
    /// </summary>
    [ComRegisterFunction]
    public static void RegisterAmsiProvider(Type type) =>
        Microsoft.Win32.Registry.LocalMachine.CreateSubKey($@"SOFTWARE\Microsoft\AMSI\Providers\{{{ProviderClsid}}}").Dispose();

    /// <summary>
    /// Called by the COM host on regsvr32 /u.
    /// </summary>
    [ComUnregisterFunction]
    public static void UnregisterAmsiProvider(Type type) =>
        Microsoft.Win32.Registry.LocalMachine.DeleteSubKey($@"SOFTWARE\Microsoft\AMSI\Providers\{{{ProviderClsid}}}", throwOnMissingSubKey: false);

    // -------------------------------------------------------------------
    // Reading script content out of the COM stream
    // -------------------------------------------------------------------

    private static ulong ReadContentSize(IAmsiStream stream)
    {
        ulong size = 0;
        // This is unmanaged scratch space for GetAttribute to write into. The finally block frees
        // it even if the COM call throws.
        var sizePtr = Marshal.AllocHGlobal(sizeof(ulong));
        try
        {
            // A size counts only if the call returned 0 and wrote a full 8 bytes. Otherwise 0 is
            // returned, which callers treat as empty content.
            if (stream.GetAttribute(AmsiAttribute.ContentSize, sizeof(ulong), sizePtr, out var retSize) is 0 && retSize >= sizeof(ulong))
                size = unchecked((ulong)Marshal.ReadInt64(sizePtr));
        }
        finally
        {
            Marshal.FreeHGlobal(sizePtr);
        }

        return size;
    }

    /// <summary>
    /// position and count are byte offsets and byte counts, not characters.
    /// </summary>
    private static string? ReadChunk(IAmsiStream stream, ulong position, int count)
    {
        var addrPtr = Marshal.AllocHGlobal(sizeof(ulong));
        try
        {
            if (stream.GetAttribute(AmsiAttribute.ContentAddress, sizeof(ulong), addrPtr, out var addrRetSize) is 0 && addrRetSize >= sizeof(ulong))
            {
                var contentAddress = new IntPtr(Marshal.ReadInt64(addrPtr));
                if (contentAddress != IntPtr.Zero)
                {
                    try
                    {
                        // The direct read converts the byte offset to an address and copies count
                        // bytes. Any failure falls through to IAmsiStream.Read.
                        var direct = new byte[count];
                        Marshal.Copy(new IntPtr(contentAddress.ToInt64() + (long)position), direct, 0, count);
                        return DecodeContent(direct);
                    }
                    catch
                    {
                        // fall back to reading through the stream
                    }
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(addrPtr);
        }

        var buffer = Marshal.AllocHGlobal(count);
        try
        {
            // Success requires a zero HRESULT and at least one byte. Otherwise the method returns
            // null, which ends the window loop.
            if (stream.Read(position, count, buffer, out var read) is 0 && read > 0)
            {
                var bytes = new byte[read];
                Marshal.Copy(buffer, bytes, 0, read);
                return DecodeContent(bytes);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        return null;
    }

    /// <summary>
    /// Returns null content when the size is 0 or when both the address read and the stream read
    /// fail. The names are still read whenever the size is non-zero.
    /// </summary>
    private static (string? content, string? appName, string? contentName) ReadStream(IAmsiStream stream)
    {
        var size = ReadContentSize(stream);

        if (size == 0)
            return (null, null, null);

        // The clamp to MaxScanBytes keeps the cast to int from overflowing on large content.
        var readSize = (int)Math.Min(size, MaxScanBytes);

        string? content = null;

        {
            // A direct content address avoids copying through Read. Not every host supplies one,
            // so a zero address or a failed call uses the stream read instead.
            var addrPtr = Marshal.AllocHGlobal(sizeof(ulong));
            try
            {
                if (stream.GetAttribute(AmsiAttribute.ContentAddress, sizeof(ulong), addrPtr, out var addrRetSize) is 0 && addrRetSize >= sizeof(ulong))
                {
                    var contentAddress = new IntPtr(Marshal.ReadInt64(addrPtr));
                    if (contentAddress != IntPtr.Zero)
                    {
                        try
                        {
                            var direct = new byte[readSize];
                            Marshal.Copy(contentAddress, direct, 0, readSize);
                            content = DecodeContent(direct);
                        }
                        catch
                        {
                            content = null;
                        }
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(addrPtr);
            }
        }

        // This is reached when there is no usable address or the direct read threw.
        if (content is null)
        {
            var buffer = Marshal.AllocHGlobal(readSize);
            try
            {
                if (stream.Read(position: 0, readSize, buffer, out var read) is 0 && read > 0)
                {
                    var bytes = new byte[read];
                    Marshal.Copy(buffer, bytes, 0, read);

                    content = DecodeContent(bytes);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        var appName = ReadStringAttribute(stream, AmsiAttribute.AppName);
        var contentName = ReadStringAttribute(stream, AmsiAttribute.ContentName);
        return (content, appName, contentName);
    }

    /// <summary>
    /// AMSI content is UTF-16LE for script hosts and UTF-8 for some others. Script text in UTF-16
    /// holds zero bytes (the high byte of each ASCII character) and UTF-8 text holds none, so that
    /// decides the decoding; neither decoder throws on the other's bytes.
    /// </summary>
    private static string DecodeContent(byte[] bytes) =>
        Array.IndexOf(bytes, (byte)0) >= 0
            ? System.Text.Encoding.Unicode.GetString(bytes)
            : System.Text.Encoding.UTF8.GetString(bytes);

    /// <summary>
    /// The attribute value is a pointer to a null-terminated UTF-16 string. A null pointer or a
    /// failed read gives null.
    /// </summary>
    private static string? ReadStringAttribute(IAmsiStream stream, AmsiAttribute attr)
    {
        var addrPtr = Marshal.AllocHGlobal(sizeof(ulong));
        try
        {
            if (stream.GetAttribute(attr, sizeof(ulong), addrPtr, out var retSize) is 0 && retSize >= sizeof(ulong))
            {
                var ptr = new IntPtr(Marshal.ReadInt64(addrPtr));
                if (ptr != IntPtr.Zero)
                {
                    try
                    {
                        return Marshal.PtrToStringUni(ptr);
                    }
                    catch { return null; }
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(addrPtr);
        }

        return null;
    }
}
