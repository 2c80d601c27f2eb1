/*
 * Declares the COM contract between AMSI and a provider: the host calls Scan with an IAmsiStream,
 * and the provider pulls the content and its metadata through GetAttribute and Read, then reports
 * an AmsiResult.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SolviLor;

// -----------------------------------------------------------------------
// Native AMSI declarations (Antimalware Scan Interface).
// -----------------------------------------------------------------------

[Guid("b2cabfe3-fe04-42b1-a5df-08d483d4d125")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAntimalwareProvider
{
    /// <summary>
    /// PreserveSig hands the HRESULT back as the return value rather than turning a failure into an
    /// exception.
    /// </summary>
    [PreserveSig]
    int Scan(IAmsiStream stream, out AmsiResult result);

    void CloseSession(ulong session);
}

[ComImport]
[Guid("3e47f2e5-81d4-4d3b-897f-545096770373")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAmsiStream
{
    [PreserveSig]
    int GetAttribute(AmsiAttribute attribute, int dataSize, IntPtr data, out int retData);

    [PreserveSig]
    int Read(ulong position, int size, IntPtr buffer, out int readSize);
}

internal enum AmsiAttribute
{
    AppName = 0,
    ContentName = 1,
    ContentSize = 2,
    /// <summary>
    /// Callers read this attribute as an 8-byte pointer to the content itself.
    /// </summary>
    ContentAddress = 3,
    Session = 4,
}

internal enum AmsiResult
{
    Clean = 0,
    NotDetected = 1,
    Detected = 32768, // >= AMSI_RESULT_DETECTED: host stops running this content
}
