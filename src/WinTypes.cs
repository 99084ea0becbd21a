using System.Runtime.InteropServices;

// The Windows types that the winmm and kernel32 imports of Module1 take, in the layouts that the
// native stand-in in stubs/ uses too (64-bit pointers).
namespace b
{
    /// <summary>MIDIHDR: 64 bytes, as MidiInPortClose steps from one header to the next.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    internal unsafe struct midihdr_tag
    {
        [FieldOffset(0)] public sbyte* lpData;
        [FieldOffset(8)] public uint dwBufferLength;
        [FieldOffset(12)] public uint dwBytesRecorded;
    }

    [StructLayout(LayoutKind.Explicit, Size = 84)]
    internal unsafe struct tagMIDIOUTCAPSW
    {
        [FieldOffset(8)] public fixed char szPname[32];
    }

    [StructLayout(LayoutKind.Explicit, Size = 76)]
    internal unsafe struct tagMIDIINCAPSW
    {
        [FieldOffset(8)] public fixed char szPname[32];
    }

    internal struct HMIDIIN__ { }

    internal struct HMIDIOUT__ { }

    internal struct HWND__ { }

    internal struct _iobuf { }

    internal struct _OVERLAPPED { }

    internal struct _SECURITY_ATTRIBUTES { }
}
