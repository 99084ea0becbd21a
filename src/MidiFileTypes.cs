using System.Runtime.InteropServices;

// The converter's native structs: MidiFileConvert and the track readers of Module1 reach them
// through pointers and fixed byte offsets, so the layouts are explicit.
namespace a
{
    /// <summary>A path of 260 UTF-16 characters.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct n
    {
        public fixed char path[260];
    }
}

/// <summary>Converts one MIDI song to the device's format (MidiFileConvert).</summary>
[StructLayout(LayoutKind.Explicit)]
internal unsafe struct FenderMidiFile
{
    [FieldOffset(0)] public sbyte bAbort;
    [FieldOffset(2)] public a.n szFilePath;
    [FieldOffset(522)] public a.n szOutFilePath;
    [FieldOffset(1052)] public fixed byte aucTrackEvent[256];
    [FieldOffset(1308)] public fixed byte aucDataBuf[256];
    [FieldOffset(1564)] public int iDataInBuf;
    [FieldOffset(1568)] public int iRealTrkLen;
    [FieldOffset(1572)] public uint uiRealPreTrkLen;
    [FieldOffset(1576)] public float fRealDeltaTime;
    [FieldOffset(1580)] public tMidiHeader tMidiHeader;
    [FieldOffset(1594)] public byte bAdjustedMidiTempo;
    [FieldOffset(1595)] public byte bPostProcess;
    [FieldOffset(1596)] public tMtrkHeader tMtrkHeader;
    [FieldOffset(1696)] public void* hFileIn;
    [FieldOffset(1704)] public void* hFileOut;
}

/// <summary>The 14 bytes of a MIDI file's MThd chunk.</summary>
[StructLayout(LayoutKind.Explicit, Size = 14)]
internal unsafe struct tMidiHeader
{
    [FieldOffset(8)] public fixed sbyte dwFormatField[2];
    [FieldOffset(12)] public fixed byte dwTimeDivision[2];

    internal struct tMidiHeaderStruct { }
}

/// <summary>A track: its MTrk chunk header as read, its bytes and the event being read.</summary>
[StructLayout(LayoutKind.Explicit)]
internal unsafe struct tMtrkHeader
{
    [FieldOffset(8)] public int dwTrackLength;
    [FieldOffset(16)] public sbyte* pucTrack;
    [FieldOffset(24)] public int dwVTime;
    [FieldOffset(28)] public int dwCurTempoVTime;
    [FieldOffset(32)] public int dwLastTempoVTime;
    [FieldOffset(36)] public uint uiReadPos;
    [FieldOffset(40)] public cMIDIEvent cMIDIEvent;
    [FieldOffset(48)] public byte cEvent;
    [FieldOffset(49)] public byte bEndOfTrk;
    [FieldOffset(56)] public cSysexEvent cSysexEvent;
    [FieldOffset(72)] public cMetaEvent cMetaEvent;

    internal struct tMtrkStruct { }

    internal enum tMtrkEventType
    {
        MIDIEV,
        SYSEX,
        META
    }
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct cMetaEvent
{
    public uint dwLen;
    public sbyte* pucData;
    public sbyte ucMetaEvent;
}

/// <summary>A channel message: status, then its data bytes.</summary>
[StructLayout(LayoutKind.Explicit, Size = 8)]
internal struct cMIDIEvent
{
    [FieldOffset(0)] public byte ucMIDIEvent;
    [FieldOffset(1)] public byte ucSingleMsgEvent;
    [FieldOffset(3)] public byte ucActualEvent;
    [FieldOffset(4)] public byte ucEventType;
    [FieldOffset(5)] public byte ucDataFollowing;

    internal struct tMIDIEventStruct { }

    internal enum tMIDIEvent
    {
        NoteOff,
        NoteOn,
        KeyPressure,
        ControlChange,
        ProgramChange,
        ChannelPressure,
        PitchBend
    }
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct cSysexEvent
{
    public uint uiLen;
    public sbyte* pucData;
}
