using System.Runtime.InteropServices;
using System.Text;

namespace SolviLor.Example;

/// <summary>
/// The content stream AMSI hands a provider: the script as UTF-16 bytes (or in the encoding
/// given), its size, the host's name and the content's name. It offers no content address, so
/// the provider reads through Read.
/// </summary>
public sealed class ScriptStream : IAmsiStream, IDisposable
{
    private const int S_OK = 0;
    private const int E_NOTIMPL = unchecked((int)0x80004001);

    private readonly byte[] _content;
    private readonly IntPtr _appName;
    private readonly IntPtr _contentName;

    public ScriptStream(string script, string appName, string contentName, Encoding? encoding = null)
    {
        _content = (encoding ?? Encoding.Unicode).GetBytes(script);
        _appName = Marshal.StringToHGlobalUni(appName);
        _contentName = Marshal.StringToHGlobalUni(contentName);
    }

    int IAmsiStream.GetAttribute(AmsiAttribute attribute, int dataSize, IntPtr data, out int retData)
    {
        retData = sizeof(ulong);
        switch (attribute)
        {
            case AmsiAttribute.ContentSize:
                Marshal.WriteInt64(data, _content.LongLength);
                return S_OK;
            case AmsiAttribute.AppName:
                Marshal.WriteIntPtr(data, _appName);
                return S_OK;
            case AmsiAttribute.ContentName:
                Marshal.WriteIntPtr(data, _contentName);
                return S_OK;
            default:
                retData = 0;
                return E_NOTIMPL;
        }
    }

    int IAmsiStream.Read(ulong position, int size, IntPtr buffer, out int readSize)
    {
        readSize = (int)Math.Min((ulong)size, (ulong)_content.LongLength - position);
        Marshal.Copy(_content, (int)position, buffer, readSize);
        return S_OK;
    }

    public void Dispose()
    {
        Marshal.FreeHGlobal(_appName);
        Marshal.FreeHGlobal(_contentName);
    }
}
