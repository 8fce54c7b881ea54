using System.Runtime.InteropServices;

namespace std
{
    internal struct _Lockit { }
    internal struct _String_base { }
    internal struct exception { }
    internal struct runtime_error { }
    internal struct AllocatorBase { }
    internal struct _Timevec { }
    internal struct locale { }
    internal struct BasicString { }
    internal struct Allocator { }
    internal struct AllocatorHolder { }
}

namespace ATL
{
    internal struct CAtlException { }
    internal struct CComBSTR { }
    internal struct CComVariant { }
    internal struct CHandle { }
    internal struct CRegKey { }
    internal struct SmallBuffer { }
    internal struct HeapBuffer { }
}

internal struct _OSVERSIONINFOA { }
internal struct tagVARIANT { }
internal struct HKEY__ { }

/// <summary>
/// MD5 context: four state words, the bit count as two words (low, high), then the 64-byte
/// pending buffer at byte 24.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct MD5_CTX
{
    public fixed uint state[4];
    public fixed uint count[2];
    public fixed byte buffer[64];
}
