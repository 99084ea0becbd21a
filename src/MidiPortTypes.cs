/*
 * Declares the fixed layouts and enums through which Module1 handles the MIDI port pair and a
 * packetised file transfer. X10FileTransfer repeats cMIDIPort's fields at 0 through 44 and its
 * caps blocks at 100 and 184, and cMIDIOutPort has only the handle at 0, so the three views read
 * the same bytes there. The nested cMIDIInPort at 76 is 24 bytes long and ends at 100. The out
 * caps then take 84 bytes to 184 and the in caps 76 bytes to 260, which is cMIDIPort's whole size
 * and where X10FileTransfer's response timer starts. uiCurrentX10State carries the tX10State
 * values.
 */
using System.Runtime.InteropServices;
using b;

// The MIDI ports and the file transfer of Module1. One pointer is used as X10FileTransfer*,
// cMIDIPort* and cMIDIOutPort*, so the three share their offsets.

/// <summary>Lists the MIDI devices and sends the packet at hFirstUpdateHeader.</summary>
[StructLayout(LayoutKind.Explicit, Size = 260)]
internal unsafe struct cMIDIPort
{
    [FieldOffset(0)] public HMIDIOUT__* hMIDIOut;
    [FieldOffset(8)] public byte* hFirstUpdateHeader;
    [FieldOffset(16)] public void* hFileHandle;
    [FieldOffset(24)] public uint uiMidiOutPortIndex;
    [FieldOffset(28)] public int uiPacketsSent;
    [FieldOffset(32)] public int uiTotalPackets;
    /// <summary>
    /// Holds a tX10State as a uint; TestSupport.State casts it back, and TestSupport.Run stops
    /// stepping on Done, Cancelled, Error or TimedOut.
    /// </summary>
    [FieldOffset(36)] public uint uiCurrentX10State;
    [FieldOffset(40)] public uint uiMIDIOutNumDevs;
    [FieldOffset(44)] public uint uiMIDIInNumDevs;
    [FieldOffset(100)] public tagMIDIOUTCAPSW tMIDIOutCaps;
    [FieldOffset(184)] public tagMIDIINCAPSW tMIDIInCaps;
}

[StructLayout(LayoutKind.Explicit)]
internal unsafe struct cMIDIOutPort
{
    [FieldOffset(0)] public HMIDIOUT__* hMIDIOut;
}

/// <summary>The MIDI-in port: its buffers' size and count, then the buffers.</summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
internal unsafe struct cMIDIInPort
{
    [FieldOffset(0)] public int iBufferSize;
    [FieldOffset(4)] public int iNumBuffers;
    [FieldOffset(8)] public sbyte* aszMIDIInHdrData;
    [FieldOffset(16)] public uint uiPortNumber;
    [FieldOffset(20)] public int iMaxNumBuffers;
}

/// <summary>Sends one file as MIDI File Dump packets and reads the device's answers.</summary>
[StructLayout(LayoutKind.Explicit, Size = 480)]
internal unsafe struct X10FileTransfer
{
    [FieldOffset(0)] public HMIDIOUT__* hMIDIOut;
    [FieldOffset(8)] public byte* hFirstUpdateHeader;
    [FieldOffset(16)] public void* hFileHandle;
    [FieldOffset(24)] public uint uiMidiOutPortIndex;
    [FieldOffset(28)] public int uiPacketsSent;
    [FieldOffset(32)] public int uiTotalPackets;
    [FieldOffset(36)] public uint uiCurrentX10State;
    [FieldOffset(40)] public uint uiMIDIOutNumDevs;
    [FieldOffset(44)] public uint uiMIDIInNumDevs;
    [FieldOffset(48)] public sbyte* pucRXBuf;
    [FieldOffset(56)] public char* szFilePath;
    [FieldOffset(64)] public int uiUpdateInPortNumber;
    [FieldOffset(68)] public int uiUpdateOutPortNumber;
    [FieldOffset(72)] public int uiCurrentX10;
    [FieldOffset(76)] public cMIDIInPort cMIDIInPort;
    [FieldOffset(100)] public tagMIDIOUTCAPSW tMIDIOutCaps;
    [FieldOffset(184)] public tagMIDIINCAPSW tMIDIInCaps;
    [FieldOffset(260)] public int uiResponseTimer;
    [FieldOffset(264)] public int iFileSize;
    [FieldOffset(268)] public int uiResponseTimeOut;
    [FieldOffset(272)] public int iRXBufOffset;
    [FieldOffset(276)] public uint uiRXState;
    [FieldOffset(280)] public sbyte ucCurrentRX10;
    [FieldOffset(281)] public sbyte ucNthResponse;
    [FieldOffset(282)] public byte ucRXD;
    [FieldOffset(283)] public byte ucRXChecksum;
    [FieldOffset(284)] public byte bEOFPacketQueued;
    [FieldOffset(456)] public byte bAckPacketReady;
    /// <summary>
    /// TestSupport.NewTransfer writes 32 to both of these after TransferInit and the port and
    /// timeout setters, so a test transfer uses 32 MIDI-in buffers of 32 bytes.
    /// </summary>
    [FieldOffset(472)] public int uiMidiInBlockSize;
    [FieldOffset(476)] public int uiMidiInNumberOfBuffers;
}

internal enum tMIDIInPortState
{
    Closed,
    Open
}

internal enum tMIDIOutPortState
{
    Closed,
    Prepared
}

internal enum tHeaderType
{
    X10ChangeLoc,
    UnlockDefaults,
    LockDefaults
}

/// <summary>The transfer's states, as TransferStep takes them.</summary>
internal enum tX10State
{
    /// <summary>
    /// Numbering starts at 1 and has no 13, so neither zero nor 13 is a named state.
    /// </summary>
    OpenPorts = 1,
    BuildHeader = 2,
    SendHeader = 3,
    BuildPacket = 4,
    SendPacket = 5,
    Resend = 6,
    WaitResponse = 7,
    Close = 8,
    Cancelled = 9,
    Error = 10,
    SendEOF = 11,
    Done = 12,
    WaitPorts = 14,
    WaitTimeout = 15,
    TimedOut = 16
}
