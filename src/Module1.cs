/*
 * Converts a single-track standard MIDI file into a track of timed records, and sends a file to a
 * MIDI device as SysEx file-dump packets; Main starts the Windows Forms UI, with module load and
 * unload hooks alongside. Conversion checks the header, reads the one track, walks its events with
 * the MidiEvent, MetaEvent and SysexEvent helpers, rescales deltas by tempo and writes a new file.
 * A transfer advances one state per TransferStep call. It sends a header and 112-byte data
 * packets, and reads replies that MidiInCallback drops into a static 2048-byte ring. Struct fields
 * are reached by fixed byte offsets, and one transfer struct also serves as the port structs.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.ConstrainedExecution;
using System.Threading;
using System.Runtime.ExceptionServices;

using a;
using b;

internal partial class Module1
{
    /// <summary>
    /// Each static marked FixedAddressValueType keeps one fixed address, so unmanaged code can hold
    /// a pointer to it. The Reset methods further down put these flags back to their starting
    /// values.
    /// </summary>
    [FixedAddressValueType]
    internal static int UnloadStarted;

    [FixedAddressValueType]
    internal static Progress.State PerAppDomainState;

    [FixedAddressValueType]
    internal static bool DefaultDomainInitialized;

    [FixedAddressValueType]
    internal static Progress.State NativeState;

    /// <summary>
    /// DomainUnload does nothing while Entered is 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int Entered;

    [FixedAddressValueType]
    internal static Progress.State VtablesState;

    [FixedAddressValueType]
    internal static Progress.State PerProcessState;

    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    [FixedAddressValueType]
    internal static ao ModuleCookie;

    /// <summary>
    /// _initatexit_app_domain points this and __onexitend_app_domain at the same fresh 128-byte
    /// block and sets the list size to 32.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitbegin_app_domain;

    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// Signature winmm calls for the out port; MidiOutPortOpen passes the native pointer made from
    /// a delegate of this type.
    /// </summary>
    internal unsafe delegate void MidiOutProc(HMIDIOUT__* MidiOut, uint Msg, uint Instance, uint Param1, uint Param2);

    /// <summary>
    /// Signature winmm calls for the in port; ez passes the native pointer made from a delegate of
    /// this type to midiInOpen.
    /// </summary>
    internal unsafe delegate void MidiInProc(HMIDIIN__* MidiIn, uint Msg, void* Instance, midihdr_tag* Param1, void* Param2);

    /// <summary>
    /// State of the one input device, written by MidiInCallback on open and close and read by
    /// MidiInPortGetState; being static, it is shared by every cMIDIInPort.
    /// </summary>
    internal static tMIDIInPortState ay;
    /// <summary>
    /// Array of input MIDIHDRs, 64 bytes each, allocated by ez and freed by MidiInPortFree or by
    /// the next ez.
    /// </summary>
    internal static unsafe midihdr_tag* aw;
    /// <summary>
    /// Write index into MidiInRing, advanced only by MidiInCallback and kept below 2048 by the
    /// modulus.
    /// </summary>
    internal static uint ar;
    /// <summary>
    /// Read index into MidiInRing, advanced only by je; ar minus aq, modulo 2048, is the unread
    /// count.
    /// </summary>
    internal static uint aq;
    /// <summary>
    /// Handle of the open input device, stored by ez and used by MidiInPortClose.
    /// </summary>
    internal static unsafe HMIDIIN__* at;
    /// <summary>
    /// Message number stored by MidiInPortSetNotify together with the window in av.
    /// </summary>
    internal static uint au;
    internal static unsafe HWND__* av;
    /// <summary>
    /// While true, MidiInCallback hands each filled buffer back to the driver; MidiInPortClose
    /// clears it before resetting, so the buffers the reset returns are not queued again.
    /// </summary>
    internal static bool ax;
    /// <summary>
    /// Out-port state, set by MidiOutCallback and read by MidiOutPortGetState and TransferClose.
    /// </summary>
    internal static tMIDIOutPortState ba;
    /// <summary>
    /// Holding the delegate in a static field keeps it reachable for the garbage collector for as
    /// long as winmm may call the function pointer made from it in bb.
    /// </summary>
    internal static readonly unsafe MidiOutProc MidiOutCallbackDelegate = MidiOutCallback;
    internal static readonly IntPtr bb = Marshal.GetFunctionPointerForDelegate(MidiOutCallbackDelegate);
    /// <summary>
    /// Same for input: the delegate stays reachable while winmm holds MidiInCallbackPointer, which
    /// ez passes to midiInOpen.
    /// </summary>
    internal static readonly unsafe MidiInProc MidiInCallbackDelegate = MidiInCallback;
    internal static readonly IntPtr MidiInCallbackPointer = Marshal.GetFunctionPointerForDelegate(MidiInCallbackDelegate);
    /// <summary>
    /// Ring that MidiInCallback fills and je drains; its size matches the 2048 modulus used with ar
    /// and aq.
    /// </summary>
    internal static readonly byte[] MidiInRing = new byte[2048];

    [DllImport("*", EntryPoint = "??3@YAXPAX@Z", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe void delete(void* p0);

    [DllImport("*", EntryPoint = "??2@YAPAXI@Z", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe void* @new(uint p0);

    ///Return Type: void
    ///dwMilliseconds: DWORD->unsigned int
    [DllImport("kernel32.dll", EntryPoint = "Sleep", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern void Sleep(uint dwMilliseconds);

    ///Return Type: MMRESULT->unsigned int 
    ///hMidiOut: HMIDIIN__*
    [DllImport("winmm.dll", EntryPoint = "midiInClose", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe uint midiInClose(HMIDIIN__* hMidiOut);

    ///Return Type: MMRESULT->unsigned int 
    ///hMidiIn: HMIDIIN__*
    ///lpMidiInHdr: LPMIDIHDR->midihdr_tag*
    ///uSize: UINT->unsigned int
    [DllImport("winmm.dll", EntryPoint = "midiInUnprepareHeader", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe uint midiInUnprepareHeader(HMIDIIN__* hMidiIn, midihdr_tag* lpMidiInHdr, uint uSize);

    ///Return Type: MMRESULT->unsigned int 
    ///hMidiIn: HMIDIIN__*
    [DllImport("winmm.dll", EntryPoint = "midiInReset", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe uint midiInReset(HMIDIIN__* hMidiIn);

    ///Return Type: MMRESULT->unsigned int 
    ///hMidiOut: HMIDIIN__*
    [DllImport("winmm.dll", EntryPoint = "midiInStart", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe uint midiInStart(HMIDIIN__* hMidiOut);

    ///Return Type: MMRESULT->unsigned int 
    ///hMidiIn: HMIDIIN__*
    ///lpMidiInHdr: LPMIDIHDR->midihdr_tag*
    ///uSize: UINT->unsigned int
    [DllImport("winmm.dll", EntryPoint = "midiInAddBuffer", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe uint midiInAddBuffer(HMIDIIN__* hMidiIn, midihdr_tag* lpMidiInHdr, uint uSize);

    ///Return Type: MMRESULT->unsigned int 
    ///hMidiIn: HMIDIIN__*
    ///lpMidiInHdr: LPMIDIHDR->midihdr_tag*
    ///uSize: UINT->unsigned int
    [DllImport("winmm.dll", EntryPoint = "midiInPrepareHeader", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe uint midiInPrepareHeader(HMIDIIN__* hMidiIn, midihdr_tag* lpMidiInHdr, uint uSize);

    ///Return Type: MMRESULT->unsigned int 
    ///lphMidiIn: LPHMIDIIN->HMIDIIN__**
    ///uDeviceID: UINT->unsigned int
    ///dwCallback: DWORD_PTR->void*
    ///dwInstance: DWORD_PTR->void*
    ///dwFlags: DWORD->unsigned int
    [DllImport("winmm.dll", EntryPoint = "midiInOpen", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe uint midiInOpen(HMIDIIN__* *lphMidiIn, uint uDeviceID, void* dwCallback, void* dwInstance, uint dwFlags);

    ///Return Type: MMRESULT->unsigned int 
    ///hMidiOut: HMIDIOUT__*
    [DllImport("winmm.dll", EntryPoint = "midiOutClose", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe uint midiOutClose(HMIDIOUT__* hMidiOut);

    ///Return Type: MMRESULT->unsigned int 
    ///dwData: DWORD->unsigned int
    ///pszText: LPWSTR->WCHAR*
    ///uSize: UINT->unsigned int
    [DllImport("winmm.dll", EntryPoint = "midiOutGetErrorTextW", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe uint midiOutGetErrorTextW(uint dwData, char* pszText, uint uSize);

    ///Return Type: HLOCAL->HLOCAL__*
    ///hMem: HLOCAL->HLOCAL__*
    [DllImport("kernel32.dll", EntryPoint = "LocalFree", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe void* LocalFree(void* hMem);

    ///Return Type: DWORD->unsigned int
    [DllImport("kernel32.dll", EntryPoint = "GetLastError", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern uint GetLastError();

    ///Return Type: MMRESULT->unsigned int 
    ///hMidiIn: HMIDIOUT__*
    ///lpMidiOutHdr: LPMIDIHDR->midihdr_tag*
    ///uSize: UINT->unsigned int
    [DllImport("winmm.dll", EntryPoint = "midiOutUnprepareHeader", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe uint midiOutUnprepareHeader(HMIDIOUT__* hMidiIn, midihdr_tag* lpMidiOutHdr, uint uSize);

    ///Return Type: MMRESULT->unsigned int
    ///hMidiIn: HMIDIOUT__*
    ///lpMidiOutHdr: LPMIDIHDR->midihdr_tag*
    ///uSize: UINT->unsigned int
    [DllImport("winmm.dll", EntryPoint = "midiOutLongMsg", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe uint midiOutLongMsg(HMIDIOUT__* hMidiIn, midihdr_tag* lpMidiOutHdr, uint uSize);

    ///Return Type: MMRESULT->unsigned int 
    ///hMidiIn: HMIDIOUT__*
    ///lpMidiOutHdr: LPMIDIHDR->midihdr_tag*
    ///uSize: UINT->unsigned int
    [DllImport("winmm.dll", EntryPoint = "midiOutPrepareHeader", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe uint midiOutPrepareHeader(HMIDIOUT__* hMidiIn, midihdr_tag* lpMidiOutHdr, uint uSize);

    ///Return Type: MMRESULT->unsigned int 
    ///lphMidiOut: LPHMIDIOUT->HMIDIOUT__**
    ///uDeviceID: UINT->unsigned int
    ///dwCallback: DWORD_PTR->void*
    ///dwInstance: DWORD_PTR->void*
    ///dwFlags: DWORD->unsigned int
    [DllImport("winmm.dll", EntryPoint = "midiOutOpen", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe uint midiOutOpen(HMIDIOUT__* *lphMidiOut, uint uDeviceID, void* dwCallback, void* dwInstance, uint dwFlags);

    ///Return Type: DWORD->unsigned int 
    ///dwFlags: DWORD->unsigned int
    ///lpSource: LPCVOID->void*
    ///dwMessageId: DWORD->unsigned int
    ///dwLanguageId: DWORD->unsigned int
    ///lpBuffer: LPWSTR->WCHAR*
    ///nSize: DWORD->unsigned int
    ///Arguments: va_list*
    [DllImport("kernel32.dll", EntryPoint = "FormatMessageW", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe uint FormatMessageW(uint dwFlags, void* lpSource, uint dwMessageId, uint dwLanguageId, char* lpBuffer, uint nSize, [In] sbyte** Arguments);

    ///Return Type: BOOL->int
    ///hFile: HANDLE->void*
    ///lpBuffer: LPVOID->void*
    ///nNumberOfBytesToRead: DWORD->unsigned int
    ///lpNumberOfBytesRead: LPDWORD->DWORD*
    ///lpOverlapped: LPOVERLAPPED->_OVERLAPPED*
    [DllImport("kernel32.dll", EntryPoint = "ReadFile", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe int ReadFile(void* hFile, void* lpBuffer, uint nNumberOfBytesToRead, uint* lpNumberOfBytesRead, _OVERLAPPED* lpOverlapped);

    ///Return Type: UINT->unsigned int
    [DllImport("winmm.dll", EntryPoint = "midiInGetNumDevs", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern uint midiInGetNumDevs();

    ///Return Type: MMRESULT->unsigned int 
    ///uDeviceID: UINT->unsigned int
    ///pmic: LPMIDIINCAPSW->tagMIDIINCAPSW*
    ///cbmic: UINT->unsigned int
    [DllImport("winmm.dll", EntryPoint = "midiInGetDevCapsW", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe uint midiInGetDevCapsW(uint uDeviceID, tagMIDIINCAPSW* pmic, uint cbmic);

    ///Return Type: MMRESULT->unsigned int 
    ///uDeviceID: UINT->unsigned int
    ///pmoc: LPMIDIOUTCAPSW->tagMIDIOUTCAPSW*
    ///cbmoc: UINT->unsigned int
    [DllImport("winmm.dll", EntryPoint = "midiOutGetDevCapsW", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe uint midiOutGetDevCapsW(uint uDeviceID, tagMIDIOUTCAPSW* pmoc, uint cbmoc);

    ///Return Type: UINT->unsigned int
    [DllImport("winmm.dll", EntryPoint = "midiOutGetNumDevs", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern uint midiOutGetNumDevs();

    ///Return Type: int
    ///_Stream: FILE*
    [DllImport("*", EntryPoint = "fclose", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe int fclose(_iobuf* _Stream);

    ///Return Type: FILE*
    ///_FileName: char*
    ///_Mode: char*
    [DllImport("*", EntryPoint = "fopen", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe _iobuf* fopen([In] sbyte* _FileName, [In] sbyte* _Mode);

    ///Return Type: BOOL->int
    ///hFile: HANDLE->void*
    ///lpBuffer: LPCVOID->void*
    ///nNumberOfBytesToWrite: DWORD->unsigned int
    ///lpNumberOfBytesWritten: LPDWORD->DWORD*
    ///lpOverlapped: LPOVERLAPPED->_OVERLAPPED*
    [DllImport("kernel32.dll", EntryPoint = "WriteFile", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe int WriteFile(void* hFile, void* lpBuffer, uint nNumberOfBytesToWrite, uint* lpNumberOfBytesWritten, _OVERLAPPED* lpOverlapped);

    ///Return Type: errno_t->int
    ///_Destination: wchar_t*
    ///_SizeInWords: rsize_t->unsigned int
    ///_Source: wchar_t*
    [DllImport("*", EntryPoint = "wcscpy_s", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe int wcscpy_s(char* _Destination, uint _SizeInWords, [In] char* _Source);

    ///Return Type: int
    ///_Str1: char*
    ///_Str2: char*
    [DllImport("*", EntryPoint = "strcmp", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe int strcmp([In] sbyte* _Str1, [In] sbyte* _Str2);

    ///Return Type: HANDLE->void*
    ///lpFileName: LPCWSTR->WCHAR*
    ///dwDesiredAccess: DWORD->unsigned int
    ///dwShareMode: DWORD->unsigned int
    ///lpSecurityAttributes: LPSECURITY_ATTRIBUTES->_SECURITY_ATTRIBUTES*
    ///dwCreationDisposition: DWORD->unsigned int
    ///dwFlagsAndAttributes: DWORD->unsigned int
    ///hTemplateFile: HANDLE->void*
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe void* CreateFileW([In] char* lpFileName, uint dwDesiredAccess, uint dwShareMode, _SECURITY_ATTRIBUTES* lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, void* hTemplateFile);

    ///Return Type: BOOL->int
    ///hObject: HANDLE->void*
    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe int CloseHandle(void* hObject);

    ///Return Type: size_t->unsigned int
    ///_Str: wchar_t*
    ///_MaxCount: size_t->unsigned int
    [DllImport("*", EntryPoint = "wcsnlen", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe uint wcsnlen(char* _Str, uint _MaxCount);

    ///Return Type: char*
    ///_Destination: char*
    ///_Source: char*
    [DllImport("*", EntryPoint = "strcat", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe sbyte* strcat([In] sbyte* _Destination, [In] sbyte* _Source);

    ///Return Type: DWORD->unsigned int
    ///hFile: HANDLE->void*
    ///lpFileSizeHigh: LPDWORD->DWORD*
    [DllImport("kernel32.dll", EntryPoint = "GetFileSize", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe uint GetFileSize(void* hFile, uint* lpFileSizeHigh);

    ///Return Type: errno_t->int
    ///_Destination: char*
    ///_Size: rsize_t->unsigned int
    ///_Source: char*
    [DllImport("*", EntryPoint = "strcat_s", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe int strcat_s([In] sbyte* _Destination, uint _Size, [In] sbyte* _Source);

    ///Return Type: errno_t->int
    ///_Value: int
    ///_DstBuf: char*
    ///_Size: size_t->unsigned int
    ///_Radix: int
    [DllImport("*", EntryPoint = "_itoa_s", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe int _itoa_s(int _Value, sbyte* _DstBuf, uint _Size, int _Radix);

    ///Return Type: errno_t->int
    ///_Destination: char*
    ///_Size: rsize_t->unsigned int
    ///_Source: char*
    [DllImport("*", EntryPoint = "strcpy_s", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe int strcpy_s(sbyte* _Destination, uint _Size, [In] sbyte* _Source);

    ///Return Type: LPVOID
    [DllImport("*", EntryPoint = "??__Libpxgetfiberptr@std@@YAPAXXZ", CallingConvention = CallingConvention.Cdecl, PreserveSig = true, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe void* _getFiberPtrId();

    ///Return Type: void
    ///_Code: int
    [DllImport("*", EntryPoint = "_amsg_exit", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern void _amsg_exit(int _Code);

    ///Return Type: void
    [DllImport("*", EntryPoint = "__security_init_cookie", CallingConvention = CallingConvention.Cdecl, PreserveSig = true, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern void __security_init_cookie();

    ///Return Type: void
    [DllImport("*", EntryPoint = "?log@Debug@Diagnostics@Csu@@SAXABJABD1_JAAPAD000AA_N@Z", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern void ReportModuleLoadError(string p0, Exception p1);

    ///Return Type: void
    [DllImport("*", EntryPoint = "?log@Debug@Diagnostics@Csu@@SAXW4Mode@23@PB_WZZ", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern void ReportModuleLoadError(string p0);

    ///Return Type: void
    [DllImport("*", EntryPoint = "?enable@Debug@Diagnostics@Csu@@SAXXZ", CallingConvention = CallingConvention.Cdecl, PreserveSig = true, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern void EnableDebugDiagnostics();

    ///Return Type: void
    [DllImport("*", EntryPoint = "?handleFatalException@LegacyBehaviors@Security@Csu@@SAXW4FailFastReason@23@PAU_EXCEPTION_POINTERS@@@Z", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern void ReportNestedModuleLoadError(Exception p0, Exception p1);

    ///Return Type: void
    [DllImport("*", EntryPoint = "?_reconcileStoreOverride@Configuration@Debugger@Diagnostics@Csu@@CAXDDD@Z", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern void RegisterModuleUninitializer(EventHandler p0);

    ///Return Type: void
    [DllImport("*", EntryPoint = "_cexit", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern void _cexit();

    ///Return Type: int
    ///p0: _EXCEPTION_POINTERS*
    [DllImport("*", EntryPoint = "__FrameUnwindFilter", CallingConvention = CallingConvention.Cdecl, PreserveSig = true, SetLastError = true), SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    /// <summary>
    /// Gives the meta event a 256-byte data buffer, the most hy copies into it. MetaEventFree
    /// releases it, so each Init needs one Free; TrackInit and TrackFree pair them.
    /// </summary>
    internal static unsafe cMetaEvent* MetaEventInit([In][Out] cMetaEvent* e)
    {
        e->dwLen = 0;
        byte* data = (byte*)@new(256u);
        e->pucData = (sbyte*)data;
        e->ucMetaEvent = 0;
        return e;
    }

    /// <summary>
    /// Releases only the data buffer from MetaEventInit, not the struct itself.
    /// </summary>
    internal static unsafe void MetaEventFree([In][Out] cMetaEvent* e)
    {
        delete(e->pucData);
    }

    internal static unsafe void MetaEventSetLength([In][Out] cMetaEvent* e, uint dwLen)
    {
        e->dwLen = dwLen;
    }

    internal static unsafe void MetaEventSetType([In][Out] cMetaEvent* e, byte MetaEvent)
    {
        e->ucMetaEvent = (sbyte)MetaEvent;
    }

    internal static unsafe byte* MetaEventGetData([In] cMetaEvent* e)
    {
        byte* data = (byte*)e->pucData;
        return data;
    }

    internal static unsafe byte MetaEventGetType([In] cMetaEvent* e)
    {
        byte metaEvent = (byte)e->ucMetaEvent;
        return metaEvent;
    }

    internal static unsafe uint MetaEventGetLength([In] cMetaEvent* e)
    {
        uint length = e->dwLen;
        return length;
    }

    /// <summary>
    /// Reads the 24-bit big-endian set-tempo value from the first three data bytes: 07 A1 20 gives
    /// 0x07A120 = 500000, a quarter note of half a second. The buffer always holds 256 bytes, so
    /// reading three stays inside it even after a shorter event.
    /// </summary>
    internal static unsafe uint ek([In] cMetaEvent* e)
    {
        byte* data = MetaEventGetData(e);
        uint tempo = ((uint)data[0] << 16) | ((uint)data[1] << 8) | data[2]; // microseconds per quarter note
        return tempo;
    }

    /// <summary>
    /// Clears the status and the running-status flag only; ucEventType starts at 0 because
    /// TrackInit zeroes the whole track struct first.
    /// </summary>
    internal static unsafe cMIDIEvent* MidiEventInit([In][Out] cMIDIEvent* e)
    {
        e->ucMIDIEvent = 0;
        e->ucActualEvent = 0;
        return e;
    }

    internal static unsafe void MidiEventFree([In][Out] cMIDIEvent* e)
    {
    }

    /// <summary>
    /// Records an event's first byte. A status byte 0x80–0xEF sets the status and the type, the
    /// high nibble minus 8: note off 0, note on 1, key pressure 2, control change 3, program change
    /// 4, channel pressure 5, pitch bend 6. Any other byte is taken as the first data byte under
    /// running status; it is kept in ucSingleMsgEvent while the previous status and type stay.
    /// Either way the count of data bytes still to read is then recomputed.
    /// </summary>
    internal static unsafe void MidiEventSet([In][Out] cMIDIEvent* e, byte ucMIDIEvent)
    {
        if (MidiEventIsChannelMessage(e, ucMIDIEvent))
        {
            e->ucActualEvent = 0;
            e->ucMIDIEvent = ucMIDIEvent;
            int eventType;
            // For 0x93, 0x93 >> 4 = 9 and 9 − 8 = 1, so the type is 1; the range check has already
            // limited the index to 0–6, so one case always matches.
            byte highNibble = (byte)(ucMIDIEvent >> 4);
            eventType = highNibble;
            eventType = eventType - 8;
            switch (eventType)
            {
                case 0:
                    e->ucEventType = 0;
                    break;
                case 1:
                    e->ucEventType = 1;
                    break;
                case 2:
                    e->ucEventType = 2;
                    break;
                case 3:
                    e->ucEventType = 3;
                    break;
                case 4:
                    e->ucEventType = 4;
                    break;
                case 5:
                    e->ucEventType = 5;
                    break;
                case 6:
                    e->ucEventType = 6;
                    break;
            }
        }
        else
        {
            // Under running status the byte read is data, so it goes where the first data byte
            // lives and ucMIDIEvent keeps the last status.
            e->ucActualEvent = 1;
            e->ucSingleMsgEvent = ucMIDIEvent;
        }
        MidiEventUpdateDataFollowing(e);
    }

    internal static unsafe cMIDIEvent.tMIDIEvent MidiEventGetType([In] cMIDIEvent* e)
    {
        cMIDIEvent.tMIDIEvent eventType = (cMIDIEvent.tMIDIEvent)e->ucEventType;
        return eventType;
    }

    /// <summary>
    /// Sets how many data bytes still follow in the track: two for every type but program change
    /// and channel pressure, which take one. Under running status one data byte has already been
    /// read, so one is subtracted; a note on after a note on needs 2 − 1 = 1 more byte.
    /// </summary>
    internal static unsafe void MidiEventUpdateDataFollowing([In][Out] cMIDIEvent* e)
    {
        switch (e->ucEventType)
        {
            case 0:
                e->ucDataFollowing = 2;
                break;
            case 1:
                e->ucDataFollowing = 2;
                break;
            case 2:
                e->ucDataFollowing = 2;
                break;
            case 3:
                e->ucDataFollowing = 2;
                break;
            case 4:
                e->ucDataFollowing = 1;
                break;
            case 5:
                e->ucDataFollowing = 1;
                break;
            case 6:
                e->ucDataFollowing = 2;
                break;
        }
        if (e->ucActualEvent != 0)
        {
            e->ucDataFollowing -= 1;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool MidiEventIsChannelMessage([In] cMIDIEvent* e, byte ucMIDIEvent)
    {
        bool isChannelMessage;
        // Only the high nibble counts: 8–14 are the channel messages, while 15, which covers F0
        // and FF, and anything below 8 fail; e is not read.
        if (ucMIDIEvent >> 4 >= 8 && ucMIDIEvent >> 4 <= 14)
        {
            isChannelMessage = true;
        }
        else
        {
            isChannelMessage = false;
        }
        return isChannelMessage;
    }

    /// <summary>
    /// Where hy puts the remaining data bytes: right after ucSingleMsgEvent when that byte already
    /// holds the first data byte from running status, otherwise at ucSingleMsgEvent itself.
    /// </summary>
    internal static unsafe byte* MidiEventGetDataPtr([In] cMIDIEvent* e)
    {
        byte* data;
        if (e->ucActualEvent != 0)
        {
            data = (byte*)&e->ucSingleMsgEvent + 1;
        }
        else
        {
            data = (byte*)&e->ucSingleMsgEvent;
        }
        return data;
    }

    /// <summary>
    /// Start of the data bytes including the one held from running status; gw copies running-status
    /// events from here, so no status byte is written for them.
    /// </summary>
    internal static unsafe byte* MidiEventGetFirstDataPtr([In] cMIDIEvent* e)
    {
        byte* data = (byte*)&e->ucSingleMsgEvent;
        return data;
    }

    internal static unsafe byte MidiEventGetDataFollowing([In] cMIDIEvent* e)
    {
        byte dataFollowing = (byte)e->ucDataFollowing;
        return dataFollowing;
    }

    /// <summary>
    /// Views the event struct as raw bytes; gw copies a full, non-running event from the start of
    /// this view.
    /// </summary>
    internal static unsafe cMIDIEvent.tMIDIEventStruct* MidiEventGetStruct([In] cMIDIEvent* e)
    {
        cMIDIEvent.tMIDIEventStruct* eventStruct = (cMIDIEvent.tMIDIEventStruct*)e;
        return eventStruct;
    }

    internal static unsafe byte MidiEventGetStatus([In] cMIDIEvent* e)
    {
        byte status = (byte)e->ucMIDIEvent;
        return status;
    }

    /// <summary>
    /// True when the last byte read was data under running status rather than a new status.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool MidiEventIsRunningStatus([In] cMIDIEvent* e)
    {
        bool isRunningStatus = e->ucActualEvent != 0;
        return isRunningStatus;
    }

    /// <summary>
    /// Resets the static port state as well as e: state Closed, no header array, empty ring.
    /// Initializing a second in-port struct therefore clears the first one's shared state. The port
    /// number starts at 1 and ez queues at most 64 buffers.
    /// </summary>
    internal static unsafe cMIDIInPort* MidiInPortInit([In][Out] cMIDIInPort* e)
    {
        Module1.ay = tMIDIInPortState.Closed;
        Module1.aw = null;
        Module1.ar = 0u;
        Module1.aq = 0u;
        e->aszMIDIInHdrData = null;
        e->uiPortNumber = 1;
        e->iMaxNumBuffers = 64;
        return e;
    }

    /// <summary>
    /// Closes the device unless the callback has marked it Closed, then frees the header array and
    /// the data block ez allocated.
    /// </summary>
    internal static unsafe void MidiInPortFree([In][Out] cMIDIInPort* e)
    {
        if (Module1.ay != tMIDIInPortState.Closed)
        {
            MidiInPortClose(e);
        }
        if (Module1.aw != null)
        {
            delete((void*)Module1.aw);
        }
        if (e->aszMIDIInHdrData != null)
        {
            delete((void*)e->aszMIDIInHdrData);
        }
    }

    internal static unsafe tMIDIInPortState MidiInPortGetState([In] cMIDIInPort* e)
    {
        tMIDIInPortState state = Module1.ay;
        return state;
    }

    /// <summary>
    /// ax is cleared first so that buffers returned by midiInReset are not handed back to the
    /// driver by MidiInCallback. midiInClose fails with MIDIERR_STILLPLAYING while the driver still
    /// holds buffers, so it is retried every 10 ms until it gives another result. The reset and
    /// close run only once the callback has marked the port Open.
    /// </summary>
    internal static unsafe void MidiInPortClose([In][Out] cMIDIInPort* e)
    {
        Module1.ax = false;
        if (Module1.ay == tMIDIInPortState.Open)
        {
            // midiInReset stops input and marks the queued buffers done, which is what lets their
            // headers be unprepared.
            uint result = midiInReset((HMIDIIN__*)Module1.at);
            for (int i = 0; i < 1; i = i + 1)
            {
                result = midiInUnprepareHeader((HMIDIIN__*)Module1.at, (midihdr_tag*)((byte*)Module1.aw + i * 64), 64u);
            }
            while (midiInClose((HMIDIIN__*)Module1.at) == 65u/*MIDIERR_STILLPLAYING*/)
            {
                Sleep(10u);
            }
        }
    }

    internal static unsafe void MidiInPortSetNotify([In] cMIDIInPort* e, HWND__* hwnd, uint uiMessage)
    {
        Module1.av = hwnd;
        Module1.au = uiMessage;
    }

    /// <summary>
    /// Unread bytes in the ring. Adding 2048 before subtracting keeps the unsigned value from
    /// wrapping once the writer has passed the end: ar = 5 and aq = 2040 give (5 + 2048 − 2040) %
    /// 2048 = 13.
    /// </summary>
    internal static unsafe uint MidiInPortBytesAvailable([In] cMIDIInPort* e)
    {
        uint count;
        uint available = (Module1.ar + 2048u - Module1.aq) % 2048u;
        count = available;
        return count;
    }

    /// <summary>
    /// Opens input device uiPortNumber with MidiInCallback as callback and e as instance data. It
    /// then replaces any earlier header array and data block with fresh ones for min(iNumBuffers,
    /// iMaxNumBuffers) buffers of iBufferSize bytes each, prepares and queues each, empties the
    /// ring and starts input. The first failing call ends the buffer loop and its MMRESULT is
    /// returned, with 0 meaning every call succeeded; a failed open changes nothing else.
    /// </summary>
    internal static unsafe uint ez([In][Out] cMIDIInPort* e, uint uiPortNumber)
    {
        HMIDIIN__* handle;
        // The port state turns Open only when MIM_OPEN arrives in the callback; TransferStep waits
        // on that state, not on this return value.
        uint result = midiInOpen(&handle, uiPortNumber, (void*)Module1.MidiInCallbackPointer, e, 196608u/*CALLBACK_FUNCTION*/);
        if (result != 0u)
        {
            return result;
        }
        Module1.at = handle;
        e->uiPortNumber = uiPortNumber;
        int count = Math.Min(e->iNumBuffers, e->iMaxNumBuffers);
        if (Module1.aw != null)
        {
            delete((void*)Module1.aw);
        }
        if (e->aszMIDIInHdrData != null)
        {
            delete((void*)e->aszMIDIInHdrData);
        }
        Module1.aw = (midihdr_tag*)@new((uint)(count * 64));
        e->aszMIDIInHdrData = (sbyte*)@new((uint)(count * e->iBufferSize));
        // Header i points at its own iBufferSize slice of the data block: with 4 buffers of 256
        // bytes, header 2 gets bytes 512–767.
        for (int i = 0; i < count && result == 0u; i = i + 1)
        {
            midihdr_tag* header = Module1.aw + i;
            *header = default(midihdr_tag);
            header->lpData = e->aszMIDIInHdrData + i * e->iBufferSize;
            header->dwBufferLength = (uint)e->iBufferSize;
            // 64 is the size passed for every header, the same stride aw is laid out with.
            result = midiInPrepareHeader(handle, header, 64u);
            if (result == 0u)
            {
                result = midiInAddBuffer(handle, header, 64u);
            }
        }
        // Input does not begin before midiInStart, so emptying the ring here loses no data; ax is
        // set so that filled buffers are re-queued once input runs.
        Module1.ar = 0u;
        Module1.aq = 0u;
        Module1.ax = true;
        if (result == 0u)
        {
            result = midiInStart(handle);
        }
        return result;
    }

    /// <summary>
    /// Called by winmm with its messages. Only long messages, SysEx, are copied into the ring;
    /// short messages arrive as MIM_DATA and fall through. Each byte advances ar modulo 2048, and
    /// the buffer goes back to the driver while ax is set. The ring is shared with je without a
    /// lock: ar is written only here and aq only there.
    /// </summary>
    internal static unsafe void MidiInCallback([In] HMIDIIN__* MidiIn, uint Msg, void* Instance, midihdr_tag* Param1, void* Param2)
    {
        switch (Msg)
        {
            case 961u: // MIM_OPEN
                Module1.ay = tMIDIInPortState.Open;
                break;
            case 962u: // MIM_CLOSE
                Module1.ay = tMIDIInPortState.Closed;
                break;
            case 964u: // MIM_LONGDATA
                // dwBytesRecorded is the count the driver filled in, which can be less than the
                // buffer length.
                for (uint i = 0u; i < Param1->dwBytesRecorded; i = i + 1u)
                {
                    Module1.MidiInRing[Module1.ar] = (byte)Param1->lpData[i];
                    Module1.ar = (Module1.ar + 1u) % 2048u;
                }
                if (Module1.ax)
                {
                    midiInAddBuffer(MidiIn, Param1, 64u);
                }
                break;
        }
    }

    /// <summary>
    /// Passes every argument straight to FormatMessageW and returns its character count.
    /// </summary>
    internal static unsafe uint FormatMessage(uint dwFlags, void* lpSource, uint dwMessageId, uint dwLanguageId, char* lpBuffer, uint nSize, sbyte** Arguments)
    {
        uint result = FormatMessageW(dwFlags, lpSource, dwMessageId, dwLanguageId, lpBuffer, nSize, Arguments);
        return result;
    }

    internal static unsafe cMIDIOutPort* MidiOutPortInit([In][Out] cMIDIOutPort* e)
    {
        return e;
    }

    internal static unsafe void MidiOutPortFree([In][Out] cMIDIOutPort* e)
    {
    }

    /// <summary>
    /// midiOutOpen writes the new handle through its first argument, so the handle lands at the
    /// start of e, where fl and MidiOutPortClose read hMIDIOut back. The port counts as usable only
    /// after MOM_OPEN sets the state to Prepared.
    /// </summary>
    internal static unsafe uint MidiOutPortOpen([In][Out] cMIDIOutPort* e, uint DeviceIden)
    {
        uint result;
        uint openResult = midiOutOpen((HMIDIOUT__**)e, DeviceIden, (void*)Module1.bb/*MidiOutCallback*/, e, 196608u/*CALLBACK_FUNCTION*/);
        result = openResult;
        return result;
    }

    /// <summary>
    /// Tracks the out-port state: opening and each finished long message leave it Prepared, closing
    /// leaves it Closed. TransferStep waits on Prepared before building the header.
    /// </summary>
    internal static unsafe void MidiOutCallback([In] HMIDIOUT__* MidiOut, uint Msg, uint Instance, uint Param1, uint Param2)
    {
        uint message = Msg;
        switch (message)
        {
            case 967u: // MOM_OPEN
                Module1.ba = tMIDIOutPortState.Prepared;
                break;
            case 968u: // MOM_CLOSE
                Module1.ba = tMIDIOutPortState.Closed;
                break;
            case 969u: // MOM_DONE
                Module1.ba = tMIDIOutPortState.Prepared;
                break;
        }
    }

    internal static unsafe void MidiOutPortReset([In][Out] cMIDIOutPort* e)
    {
    }

    internal static unsafe tMIDIOutPortState MidiOutPortGetState([In] cMIDIOutPort* e)
    {
        tMIDIOutPortState state = Module1.ba;
        return state;
    }

    /// <summary>
    /// The MMRESULT is dropped; the state turns Closed only when MOM_CLOSE arrives.
    /// </summary>
    internal static unsafe void MidiOutPortClose([In] cMIDIOutPort* e)
    {
        uint result = midiOutClose((HMIDIOUT__*)e->hMIDIOut);
    }

    /// <summary>
    /// The count is queried afresh on each call and also cached in the struct.
    /// </summary>
    internal static unsafe uint MidiPortGetOutDeviceCount([In] cMIDIPort* e)
    {
        e->uiMIDIOutNumDevs = (uint)midiOutGetNumDevs();
        uint count = e->uiMIDIOutNumDevs;
        return count;
    }

    /// <summary>
    /// midiOutGetDevCapsW fills 84 bytes at offset 100 of e, and the product name follows the two
    /// 16-bit ids and the 32-bit driver version, 8 bytes in, hence offset 108. The name pointer is
    /// returned whatever the MMRESULT, so a failed query leaves whatever those bytes held before.
    /// </summary>
    internal static unsafe char* MidiPortGetOutDeviceName([In][Out] cMIDIPort* e, uint uiPortIndex)
    {
        char* name;
        uint result = midiOutGetDevCapsW(uiPortIndex, (tagMIDIOUTCAPSW*)((byte*)e + 100), 84u);
        name = (char*)((byte*)e + 108);
        return name;
    }

    /// <summary>
    /// Same layout for input capabilities: 76 bytes at offset 184, name at 192.
    /// </summary>
    internal static unsafe char* MidiPortGetInDeviceName([In][Out] cMIDIPort* e, uint uiPortIndex)
    {
        char* name;
        uint result = midiInGetDevCapsW(uiPortIndex, (tagMIDIINCAPSW*)((byte*)e + 184), 76u);
        name = (char*)((byte*)e + 192);
        return name;
    }

    internal static unsafe uint MidiPortGetInDeviceCount([In] cMIDIPort* e)
    {
        e->uiMIDIInNumDevs = (uint)midiInGetNumDevs();
        uint count = e->uiMIDIInNumDevs;
        return count;
    }

    /// <summary>
    /// Sends the packet now in hFirstUpdateHeader, then fx builds the next data packet into the
    /// same buffer, so the send has to come first.
    /// </summary>
    internal static unsafe void MidiPortSendPacket([In] cMIDIPort* e)
    {
        fl((cMIDIOutPort*)e, e->uiMidiOutPortIndex, e->hFirstUpdateHeader);
        fx(e);
    }

    /// <summary>
    /// Walks the packet in hFirstUpdateHeader up to its F7, XORing the bytes between; returns 0
    /// when it starts with F0 and 1 otherwise. For a SysEx packet the walk needs an F7 to stop.
    /// </summary>
    internal static unsafe int MidiPortCheckSysex([In] cMIDIPort* e)
    {
        byte* data;
        int result;
        byte checksum = 0;
        data = (byte*)e->hFirstUpdateHeader;
        int status = *data;
        data = data + 1;
        if (status == 240) // SysEx
        {
            while (*data != 247) // EndOfSysex
            {
                checksum = (byte)((uint)checksum ^ (uint)*data);
                data = data + 1;
            }
            result = 0;
        }
        else
        {
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Reports the two counters through the out parameters and returns the current transfer state.
    /// </summary>
    internal static unsafe tX10State MidiPortGetProgress([In] cMIDIPort* e, int* PacketsSent, int* TotalPackets)
    {
        *PacketsSent = e->uiPacketsSent;
        *TotalPackets = e->uiTotalPackets;
        tX10State state = (tX10State)e->uiCurrentX10State;
        return state;
    }

    /// <summary>
    /// Refuses once uiPacketsSent exceeds uiTotalPackets + 2, moving the transfer to state 10; with
    /// 11 total packets the refusal comes when uiPacketsSent reaches 14. Otherwise it sends the
    /// packet in hFirstUpdateHeader.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool MidiPortSendNextPacket([In][Out] cMIDIPort* e)
    {
        bool sent;
        if (e->uiPacketsSent > e->uiTotalPackets + 2)
        {
            e->uiCurrentX10State = 10;
            sent = false;
        }
        else
        {
            fl((cMIDIOutPort*)e, e->uiMidiOutPortIndex, e->hFirstUpdateHeader);
            sent = true;
        }
        return sent;
    }

    internal static unsafe void MidiPortSetFile([In][Out] cMIDIPort* e, void* hFileHandle)
    {
        e->hFileHandle = hFileHandle;
    }

    /// <summary>
    /// Sends one SysEx packet as a long message. The length is found by scanning for F7 and
    /// includes it: F0 7E 42 7B 05 F7 gives 6. The MIDIHDR lives on this stack frame, so after
    /// midiOutLongMsg the header is unprepared in a 1 ms retry loop until the driver stops
    /// reporting MIDIERR_STILLPLAYING; the driver must be done with it before the frame ends.
    /// Returns the prepare or send MMRESULT, and e must hold an open handle at its start.
    /// </summary>
    internal static unsafe uint fl([In] cMIDIOutPort* e, uint uiPortIndex, byte* pucPacket)
    {
        midihdr_tag header = default(midihdr_tag);
        uint length = 1u;
        while (pucPacket[length - 1u] != 247) // EndOfSysex
        {
            length = length + 1u;
        }
        header.lpData = (sbyte*)pucPacket;
        header.dwBufferLength = length;
        header.dwBytesRecorded = length;
        uint result = midiOutPrepareHeader(e->hMIDIOut, &header, 64u);
        if (result == 0u)
        {
            result = midiOutLongMsg(e->hMIDIOut, &header, 64u);
            while (midiOutUnprepareHeader(e->hMIDIOut, &header, 64u) == 65u/*MIDIERR_STILLPLAYING*/)
            {
                Sleep(1u);
            }
        }
        return result;
    }

    // The packets are those of the MIDI File Dump (universal non-real-time SysEx, sub-ID 07),
    // sent to the device id 66, which TransferParseInput also takes back.
    internal static unsafe void fv([In][Out] cMIDIPort* e, tHeaderType HeaderType)
    {
        // The same memory seen as the transfer struct, which holds the file path and size.
        X10FileTransfer* transfer = (X10FileTransfer*)e;
        byte* packet = e->hFirstUpdateHeader;
        // Four ASCII characters name the dump type, and the header carries exactly four.
        string fileType = HeaderType == tHeaderType.UnlockDefaults ? "UNLK" : HeaderType == tHeaderType.LockDefaults ? "LOCK" : "X10 ";
        int length = 0;
        packet[length++] = 240; // SysEx
        packet[length++] = 126; // non-real-time
        packet[length++] = 66;  // device id
        packet[length++] = 7;   // file dump
        packet[length++] = 1;   // header
        packet[length++] = 0;   // sender's id
        for (int i = 0; i < 4; i = i + 1)
        {
            packet[length++] = (byte)fileType[i];
        }
        // The size goes out in four 7-bit groups, lowest first, since SysEx data bytes must stay
        // below 128: 1000 = 7 × 128 + 104 gives 104, 7, 0, 0. Bits above the 28th are not sent.
        for (int i = 0; i < 4; i = i + 1)
        {
            packet[length++] = (byte)((transfer->iFileSize >> (7 * i)) & 127); // 7 bits a byte, LSB first
        }
        // Only the part after the last backslash or slash is sent: dir\a.mid sends a.mid.
        char* name = transfer->szFilePath;
        for (char* c = name; c != null && *c != 0; c = c + 1)
        {
            if (*c == '\\' || *c == '/')
            {
                name = c + 1;
            }
        }
        // Characters outside 32–126 become '_' so each name byte is a valid SysEx data byte. The
        // name stops at index 200, so F7 lands at index 200 at most in the 256-byte buffer.
        for (; name != null && *name != 0 && length < 200; name = name + 1)
        {
            packet[length++] = (byte)(*name >= ' ' && *name < 127 ? *name : '_');
        }
        packet[length] = 247; // EndOfSysex
    }

    /// <summary>
    /// Builds the next packet into hFirstUpdateHeader from up to 112 file bytes; a failed or empty
    /// read produces the six-byte end-of-file message and state 11 instead. Otherwise each group of
    /// 7 data bytes is preceded by one byte of their top bits, the first byte's at bit 6, and their
    /// low 7 bits follow. A full read of 112 bytes gives 16 groups of 8 = 128 encoded bytes, length
    /// 135 and count byte 127.
    /// </summary>
    internal static unsafe void fx([In][Out] cMIDIPort* e)
    {
        byte* packet = e->hFirstUpdateHeader;
        byte* data = stackalloc byte[112];
        uint read = 0u;
        if (ReadFile(e->hFileHandle, data, 112u, &read, null) == 0 || read == 0u)
        {
            packet[0] = 240;
            packet[1] = 126;
            packet[2] = 66;
            packet[3] = 123; // end of file
            // The packet number is sent modulo 128 to fit a data byte: packet 130 carries 2.
            packet[4] = (byte)(e->uiPacketsSent % 128);
            packet[5] = 247;
            e->uiCurrentX10State = 11;
            return;
        }
        // Data starts at index 7, after F0, 7E, id, 07, 02, packet number and count; a final read
        // of 10 bytes gives groups of 7 and 3, 12 encoded bytes, length 19 and count 11.
        int length = 7;
        for (uint i = 0u; i < read; i = i + 7u)
        {
            int msbIndex = length++;
            packet[msbIndex] = 0;
            for (uint j = i; j < i + 7u && j < read; j = j + 1u)
            {
                packet[msbIndex] = (byte)(packet[msbIndex] | ((data[j] >> 7) << (int)(6u - (j - i))));
                packet[length++] = (byte)(data[j] & 127);
            }
        }
        packet[0] = 240;
        packet[1] = 126;
        packet[2] = 66;
        packet[3] = 7;
        packet[4] = 2; // data packet
        packet[5] = (byte)(e->uiPacketsSent % 128);
        packet[6] = (byte)(length - 8); // encoded bytes minus one
        byte checksum = 0;
        // The XOR starts at index 1, leaving F0 out; the checksum lands after the data and F7 at
        // length + 1, index 136 at most.
        for (int i = 1; i < length; i = i + 1)
        {
            checksum = (byte)(checksum ^ packet[i]);
        }
        packet[length] = checksum;
        packet[length + 1] = 247;
    }

    /// <summary>
    /// Each SysEx event gets a 256-byte buffer; il refuses lengths of 256 or more and stores F0
    /// plus at most 255 bytes.
    /// </summary>
    internal static unsafe cSysexEvent* SysexEventInit([In][Out] cSysexEvent* e)
    {
        byte* data = (byte*)@new(256u);
        e->pucData = (sbyte*)data;
        return e;
    }

    internal static unsafe void SysexEventFree([In] cSysexEvent* e)
    {
        delete(e->pucData);
    }

    internal static unsafe byte* SysexEventGetData([In] cSysexEvent* e)
    {
        byte* data = (byte*)e->pucData;
        return data;
    }

    internal static unsafe uint SysexEventGetLength([In] cSysexEvent* e)
    {
        uint length = e->uiLen;
        return length;
    }

    /// <summary>
    /// Gives il a place to store the length it reads.
    /// </summary>
    internal static unsafe uint* SysexEventGetLengthPtr([In] cSysexEvent* e)
    {
        uint* length = &e->uiLen;
        return length;
    }

    internal static unsafe void* MidiFileDestroy([In][Out] FenderMidiFile* e, uint t)
    {
        gn(e);
        if ((t & 1u) != 0u)
        {
            delete((void*)e);
        }
        void* retval = (void*)e;
        return retval;
    }

    /// <summary>
    /// Zeroes the whole struct, so both file handles start null, then sets up the header at offset
    /// 1580 and the track at 1596; the track's init allocates event buffers that gn frees.
    /// </summary>
    internal static unsafe FenderMidiFile* MidiFileInit([In][Out] FenderMidiFile* e)
    {
        *e = default(FenderMidiFile);
        MidiHeaderInit((tMidiHeader*)((byte*)e + 1580));
        TrackInit((tMtrkHeader*)((byte*)e + 1596));
        return e;
    }

    /// <summary>
    /// Closes each handle that is neither null nor INVALID_HANDLE_VALUE, −1, and nulls both, so a
    /// second call closes nothing twice; then frees the track's buffers and the header. Conversion
    /// leaves handles open on failure for this to close.
    /// </summary>
    internal static unsafe void gn([In][Out] FenderMidiFile* e)
    {
        if (e->hFileIn != null && e->hFileIn != (void*)(-1))
        {
            CloseHandle(e->hFileIn);
        }
        if (e->hFileOut != null && e->hFileOut != (void*)(-1))
        {
            CloseHandle(e->hFileOut);
        }
        e->hFileIn = null;
        e->hFileOut = null;
        TrackFree((tMtrkHeader*)((byte*)e + 1596));
        MidiHeaderFree((tMidiHeader*)((byte*)e + 1580));
    }

    /// <summary>
    /// Runs the main form on this single-threaded apartment thread until it closes; the exit code
    /// is 0 in every case.
    /// </summary>
    [STAThread]
    internal static int Main(string[] args)
    {
        int retval = 0;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new DordaRo.Form1());

        retval = 0;

        return retval;
    }

    internal static unsafe uint MidiFileGetFormat([In] FenderMidiFile* e)
    {
        uint format = MidiHeaderGetFormat((tMidiHeader*)((byte*)e + 1580));
        return format;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool MidiFileIsAborted([In] FenderMidiFile* e)
    {
        bool aborted = e->bAbort != 0;
        return aborted;
    }

    /// <summary>
    /// Returns the output path held inside e, or null on any failure; the string lives in the
    /// struct and is valid only as long as e.
    /// </summary>
    internal static unsafe char* MidiFileConvert([In][Out] FenderMidiFile* e)
    {
        char* outputPath = MidiFileConvertCore(e);
        return outputPath;
    }

    /// <summary>
    /// Copies the input path at offset 2 to offset 522 with three characters appended, opens both
    /// files, then checks the header, reads the track, closes the input, sets the format field to
    /// 16 and writes it, and writes the converted track. Each step that fails gives null. Both
    /// files are opened before either handle is checked.
    /// </summary>
    internal static unsafe char* MidiFileConvertCore([In][Out] FenderMidiFile* e)
    {
        char* result;
        uint pathLength;
        // Counts at most 260 wide characters; the appended characters start at that position, over
        // the old terminator.
        pathLength = wcsnlen((char*)((byte*)e + 2), 260u);
        wcscpy_s((char*)((byte*)e + 522), 260u, (char*)((byte*)e + 2));
        *(short*)((byte*)e + 522 + pathLength * 2u) = 120; // x
        *(short*)((byte*)e + 522 + (pathLength + 1u) * 2u) = 49; // 1
        *(short*)((byte*)e + 522 + (pathLength + 2u) * 2u) = 48; // 0
        *(short*)((byte*)e + 522 + (pathLength + 3u) * 2u) = 0;
        // 2147483648 is GENERIC_READ, 1 FILE_SHARE_READ, 3 OPEN_EXISTING and 128
        // FILE_ATTRIBUTE_NORMAL. The output uses GENERIC_READ | GENERIC_WRITE with CREATE_ALWAYS,
        // 2, so an existing file is emptied.
        e->hFileIn = CreateFileW((char*)((byte*)e + 2), 2147483648u, 1u, null, 3u, 128u, null);
        e->hFileOut = CreateFileW((char*)((byte*)e + 522), 3221225472u, 1u, null, 2u, 128u, null);
        if (e->hFileOut == (void*)(-1))
        {
            result = null;
        }
        else
        {
            if (e->hFileIn == (void*)(-1))
            {
                result = null;
            }
            else
            {
                if (!gt(e))
                {
                    result = null;
                }
                else
                {
                    if (!gv(e))
                    {
                        result = null;
                    }
                    else
                    {
                        CloseHandle(e->hFileIn);
                        e->hFileIn = null;
                        // The format bytes become 00 10 and reach the file only when gu writes the
                        // header; gt has already required the original to be format 0.
                        if (!MidiHeaderSetFormat((tMidiHeader*)((byte*)e + 1580), 16u))
                        {
                            result = null;
                        }
                        else
                        {
                            if (!gu(e))
                            {
                                result = null;
                            }
                            else
                            {
                                if (!gw(e))
                                {
                                    result = null;
                                }
                                else
                                {
                                    CloseHandle(e->hFileOut);
                                    e->hFileOut = null;
                                    result = (char*)((byte*)e + 522);
                                }
                            }
                        }
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Collects an event's bytes into the 256-byte record buffer at offset 1308; bytes past 256 are
    /// dropped and the struct's first byte is set to 1 instead.
    /// </summary>
    internal static unsafe void MidiFileAppendData([In][Out] FenderMidiFile* e, byte* PacketDataPtr, uint EventLength)
    {
        for (uint i = 0u; i < EventLength; i = i + 1u)
        {
            if ((uint)e->iDataInBuf < 256u)
            {
                *((byte*)e + 1308 + e->iDataInBuf) = *(PacketDataPtr + i);
                e->iDataInBuf = e->iDataInBuf + 1;
            }
            else
            {
                *(sbyte*)e = 1;
            }
        }
    }

    /// <summary>
    /// Builds one output record at offset 1052: the scaled delta as a variable-length number, a
    /// count byte and the collected bytes. For delta 200 and 6 bytes it writes 81 48 06 then the
    /// six bytes, giving iRealTrkLen = 9. The count byte holds iDataInBuf modulo 256.
    /// </summary>
    internal static unsafe byte* MidiFileBuildTrackEvent([In][Out] FenderMidiFile* e)
    {
        e->iRealTrkLen = 0;
        uint deltaLength = (uint)MidiFileWriteVarLen(e, (byte*)e + 1052, e->uiRealPreTrkLen);
        e->iRealTrkLen = e->iRealTrkLen + (int)deltaLength;
        *((byte*)e + 1052 + e->iRealTrkLen) = (byte)e->iDataInBuf;
        e->iRealTrkLen = e->iRealTrkLen + 1;
        for (uint i = 0u; i < (uint)e->iDataInBuf; i = i + 1u)
        {
            *((byte*)e + 1052 + e->iRealTrkLen) = *((byte*)e + 1308 + i);
            e->iRealTrkLen = e->iRealTrkLen + 1;
        }
        byte* trackEvent = (byte*)e + 1052;
        return trackEvent;
    }

    /// <summary>
    /// Writes value as a MIDI variable-length number, highest 7-bit group first with bit 7 set on
    /// all but the last, and returns the byte count. buffer is built from the low group up, each
    /// higher group shifted in below a set bit 7, then emitted from its low byte: 200 gives buffer
    /// 0x4881, so 81 then 48 are written.
    /// </summary>
    internal static unsafe int MidiFileWriteVarLen([In][Out] FenderMidiFile* e, byte* TargetPtr, uint value)
    {
        uint buffer;
        int byteCount = 1;
        buffer = value & 127u;
        while (true)
        {
            value = value >> 7;
            if (value <= 0u)
            {
                break;
            }
            buffer = buffer << 8;
            buffer = buffer | 128u;
            buffer = buffer + (value & 127u);
        }
        *(sbyte*)TargetPtr = (sbyte)((int)buffer & 255);
        TargetPtr = TargetPtr + 1;
        while ((buffer & 128u) != 0u)
        {
            buffer = buffer >> 8;
            byteCount = byteCount + 1;
            *(sbyte*)TargetPtr = (sbyte)((int)buffer & 255);
            TargetPtr = TargetPtr + 1;
        }
        int result = byteCount;
        return result;
    }

    /// <summary>
    /// Converts a delta in ticks to units of 4 microseconds: tempo × 1000 / 4000 / division per
    /// tick, that is microseconds per tick divided by 4. At tempo 500000 and division 96 that is
    /// 1302.08 per tick, so 96 ticks give 125000 units, half a second. Only a nonzero delta
    /// replaces fRealDeltaTime, and the result is truncated. With bAdjustedMidiTempo set, the tempo
    /// before the latest set-tempo event is used, since the ticks were counted before that change.
    /// </summary>
    internal static unsafe void MidiFileAdjustDeltaTime([In][Out] FenderMidiFile* e, uint dwOrigDeltaTime)
    {
        if (dwOrigDeltaTime != 0u)
        {
            e->fRealDeltaTime = (float)dwOrigDeltaTime;
        }
        float tempo;
        float deltaTime;
        float ratio;
        tempo = (float)TrackGetTempo((tMtrkHeader*)((byte*)e + 1596));
        if (e->bAdjustedMidiTempo != 0)
        {
            tempo = (float)TrackGetLastTempo((tMtrkHeader*)((byte*)e + 1596));
        }
        ratio = (float)(tempo * 1000d / 4000d / (float)MidiHeaderGetDivision((tMidiHeader*)((byte*)e + 1580)));
        deltaTime = (float)((double)e->fRealDeltaTime * (double)ratio);
        e->uiRealPreTrkLen = (uint)(double)deltaTime;
    }

    internal static unsafe void MidiFileEnablePostProcess([In][Out] FenderMidiFile* e)
    {
        e->bPostProcess = 1;
    }

    /// <summary>
    /// Reads the 14-byte header into the header struct and accepts it only when all bytes came, it
    /// starts MThd, its length field is 6 and its format is 0, the single-track kind; anything else
    /// ends the conversion.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool gt([In][Out] FenderMidiFile* e)
    {
        tMidiHeader* header = (tMidiHeader*)((byte*)e + 1580);
        byte* bytes = (byte*)MidiHeaderGetBytes(header);
        uint read = 0u;
        bool result = ReadFile(e->hFileIn, bytes, (uint)MidiHeaderGetSize(header), &read, null) != 0
            && read == (uint)MidiHeaderGetSize(header)
            && bytes[0] == 'M' && bytes[1] == 'T' && bytes[2] == 'h' && bytes[3] == 'd'
            && MidiHeaderGetLength(header) == 6u
            && MidiHeaderGetFormat(header) == 0u;
        return result;
    }

    /// <summary>
    /// Reads the 8-byte track header and requires MTrk, then allocates a buffer of the big-endian
    /// length it holds and reads the whole track into it; a short read fails. Only this first track
    /// is read.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool gv([In][Out] FenderMidiFile* e)
    {
        tMtrkHeader* track = (tMtrkHeader*)((byte*)e + 1596);
        byte* bytes = (byte*)track;
        uint read = 0u;
        if (ReadFile(e->hFileIn, bytes, (uint)TrackGetHeaderSize(track), &read, null) == 0
            || read != (uint)TrackGetHeaderSize(track)
            || bytes[0] != 'M' || bytes[1] != 'T' || bytes[2] != 'r' || bytes[3] != 'k')
        {
            return false;
        }
        TrackAllocate(track);
        bool result = ReadFile(e->hFileIn, TrackGetData(track), TrackGetLength(track), &read, null) != 0
            && read == TrackGetLength(track);
        return result;
    }

    /// <summary>
    /// Writes the 14-byte header as it now stands, with the new format, and fails on a short write.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool gu([In][Out] FenderMidiFile* e)
    {
        tMidiHeader* header = (tMidiHeader*)((byte*)e + 1580);
        uint written = 0u;
        bool result = WriteFile(e->hFileOut, MidiHeaderGetBytes(header), (uint)MidiHeaderGetSize(header), &written, null) != 0
            && written == (uint)MidiHeaderGetSize(header);
        return result;
    }

    // Writes the track as records: the delta time (scaled by MidiFileAdjustDeltaTime), a count and
    // the bytes of every MIDI and SysEx event of that time. The ticks of meta events count towards
    // the next record; after a tempo change they count at the tempo before it.
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool gw([In][Out] FenderMidiFile* e)
    {
        tMtrkHeader* track = (tMtrkHeader*)((byte*)e + 1596);
        uint trackLength = TrackGetLength(track);
        // Sized from the track length; the first 8 bytes are kept for the MTrk id and length,
        // which are filled in at the end.
        byte* output = (byte*)@new(trackLength * 4u + 16u);
        uint outLength = 8u;
        uint ticks = 0u;
        bool more = true;
        e->iDataInBuf = 0;
        while (more && !MidiFileIsAborted(e))
        {
            // A read past the end leaves uiReadPos above the length, which ends the loop just as
            // end of track does.
            more = TrackReadEvent(track) && track->uiReadPos <= trackLength;
            ticks = ticks + TrackGetDeltaTime(track);
            bool isData = more && TrackGetEvent(track) != 255;
            // A pending record is flushed when the track ends, or when a MIDI or SysEx event comes
            // after a nonzero delta, so events at one time share a record. With note on and note
            // on both at delta 0 and a note off at 96, the two note ons are flushed together when
            // the note off arrives, and the note off goes out at end of track.
            if (e->iDataInBuf != 0 && (!more || isData && ticks != 0u))
            {
                byte* record = MidiFileBuildTrackEvent(e);
                for (int i = 0; i < e->iRealTrkLen; i = i + 1)
                {
                    output[outLength++] = record[i];
                }
                e->iDataInBuf = 0;
            }
            if (isData)
            {
                // The first event of a record fixes its delta from the ticks gathered since the
                // last record, meta-event ticks included; the tempo flag is cleared once it has
                // been used.
                if (e->iDataInBuf == 0)
                {
                    MidiFileAdjustDeltaTime(e, ticks);
                    e->bAdjustedMidiTempo = 0;
                    ticks = 0u;
                }
                tMtrkHeader.tMtrkEventType eventType = TrackGetEvent(track) == 240 ? tMtrkHeader.tMtrkEventType.SYSEX : tMtrkHeader.tMtrkEventType.MIDIEV;
                // Running-status events are copied from their first data byte, so their records
                // hold no status byte; both paths copy ucDataFollowing + 1 bytes.
                byte* data = eventType == tMtrkHeader.tMtrkEventType.MIDIEV && TrackIsRunningStatus(track)
                    ? TrackGetMidiEventData(track, eventType)
                    : TrackGetEventData(track, eventType);
                MidiFileAppendData(e, data, TrackGetEventLength(track, eventType));
            }
            else if (more && TrackGetMetaType(track) == 81 && ticks != 0u) // set tempo
            {
                e->bAdjustedMidiTempo = 1;
            }
        }
        // End of track by meta event 47 leaves bEndOfTrk at 0 and succeeds; a truncated meta event
        // sets it and fails, and an overrun fails through uiReadPos.
        bool result = !MidiFileIsAborted(e) && track->bEndOfTrk == 0 && track->uiReadPos <= trackLength;
        if (result)
        {
            for (int i = 0; i < 4; i = i + 1)
            {
                output[i] = *((byte*)track + i); // MTrk
            }
            for (int i = 0; i < 4; i = i + 1)
            {
                // Big-endian record length without the 8 header bytes: outLength 1008 gives 00 00
                // 03 E8.
                output[4 + i] = (byte)((outLength - 8u) >> (24 - 8 * i));
            }
            uint written = 0u;
            result = WriteFile(e->hFileOut, output, outLength, &written, null) != 0 && written == outLength;
        }
        delete(output);
        return result;
    }

    /// <summary>
    /// wcscpy_s fails instead of writing more when the source with its terminator exceeds 260 wide
    /// characters.
    /// </summary>
    internal static unsafe int CopyFilePath([In][Out] a.n* _Dest, [In] char* _Source)
    {
        int result = wcscpy_s((char*)_Dest, 260u, _Source);
        return result;
    }

    internal static unsafe tMidiHeader* MidiHeaderInit([In][Out] tMidiHeader* e)
    {
        return e;
    }

    internal static unsafe void MidiHeaderFree([In][Out] tMidiHeader* e)
    {
    }

    internal static unsafe sbyte* MidiHeaderGetBytes([In] tMidiHeader* e)
    {
        return (sbyte*)e;
    }

    internal static unsafe tMidiHeader.tMidiHeaderStruct* MidiHeaderGetStruct([In] tMidiHeader* e)
    {
        tMidiHeader.tMidiHeaderStruct* headerStruct = (tMidiHeader.tMidiHeaderStruct*)e;
        return headerStruct;
    }

    /// <summary>
    /// Big-endian 32-bit length from bytes 4–7: 00 00 00 06 gives 6.
    /// </summary>
    internal static unsafe uint MidiHeaderGetLength([In] tMidiHeader* e)
    {
        byte* header = (byte*)e;
        uint length = ((uint)header[4] << 24) + ((uint)header[5] << 16) + ((uint)header[6] << 8) + header[7];
        return length;
    }

    internal static unsafe uint MidiHeaderGetFormat([In] tMidiHeader* e)
    {
        uint format = ((uint)(byte)e->dwFormatField[0] << 8) + (byte)e->dwFormatField[1];
        return format;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool MidiHeaderSetFormat([In][Out] tMidiHeader* e, uint dwFormatField)
    {
        e->dwFormatField[0] = (sbyte)(dwFormatField >> 8);
        e->dwFormatField[1] = (sbyte)(dwFormatField % 256u);
        bool result = true;
        return result;
    }

    /// <summary>
    /// 14 bytes: MThd, a 4-byte length and 6 bytes of format, track count and division.
    /// </summary>
    internal static unsafe int MidiHeaderGetSize([In] tMidiHeader* e)
    {
        int size = 14;
        return size;
    }

    /// <summary>
    /// Big-endian ticks per quarter note: 00 60 gives 96.
    /// </summary>
    internal static unsafe uint MidiHeaderGetDivision([In] tMidiHeader* e)
    {
        uint division = ((uint)e->dwTimeDivision[0] << 8) | e->dwTimeDivision[1]; // dwTimeDivision
        return division;
    }

    internal static unsafe uint TrackUpdateLength([In][Out] tMtrkHeader* e)
    {
        byte* header = (byte*)e;
        e->dwTrackLength = (header[4] << 24) + (header[5] << 16) + (header[6] << 8) + header[7];
        uint length = (uint)e->dwTrackLength;
        return length;
    }

    internal static unsafe tMtrkHeader.tMtrkStruct* TrackGetStruct([In] tMtrkHeader* e)
    {
        tMtrkHeader.tMtrkStruct* trackStruct = (tMtrkHeader.tMtrkStruct*)e;
        return trackStruct;
    }

    internal static unsafe int TrackGetHeaderSize([In] tMtrkHeader* e)
    {
        int size = 8;
        return size;
    }

    internal static unsafe uint TrackGetLength([In] tMtrkHeader* e)
    {
        uint length = (uint)e->dwTrackLength;
        return length;
    }

    /// <summary>
    /// Parses the length from the header bytes just read, 00 00 01 00 giving 256, and allocates
    /// that many bytes; TrackFree releases them.
    /// </summary>
    internal static unsafe void TrackAllocate([In][Out] tMtrkHeader* e)
    {
        byte* header = (byte*)e;
        e->dwTrackLength = (header[4] << 24) + (header[5] << 16) + (header[6] << 8) + header[7];
        byte* track = (byte*)@new((uint)e->dwTrackLength);
        e->pucTrack = (sbyte*)track;
    }

    internal static unsafe byte* TrackGetData([In] tMtrkHeader* e)
    {
        byte* track = (byte*)e->pucTrack;
        return track;
    }

    /// <summary>
    /// Reads one event at uiReadPos: its delta, then a status byte. FF is a meta event whose data
    /// goes to the meta buffer; end of track, 47, returns false. F0 is read as SysEx by il. Any
    /// other byte goes through MidiEventSet, its data bytes are read, and cEvent becomes the
    /// effective status, repeating the previous one under running status.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool TrackReadEvent([In][Out] tMtrkHeader* e)
    {
        e->dwVTime = (int)hv(e); // dwVTime
        e->cEvent = hz(e); // cEvent
        bool result = true;
        if (e->cEvent == 255) // ucMetaEvent
        {
            MetaEventSetType(&e->cMetaEvent, hx(e));
            MetaEventSetLength(&e->cMetaEvent, hw(e));
            if (hy(e, MetaEventGetData(&e->cMetaEvent), (int)MetaEventGetLength(&e->cMetaEvent)))
            {
                int metaType = MetaEventGetType(&e->cMetaEvent);
                switch (metaType)
                {
                    case 47: // end of track
                        result = false;
                        break;
                    case 81: // set tempo
                        // The old tempo is kept so that MidiFileAdjustDeltaTime can scale the
                        // ticks counted before this change.
                        e->dwLastTempoVTime = e->dwCurTempoVTime;
                        e->dwCurTempoVTime = (int)ek(&e->cMetaEvent);
                        break;
                }
            }
            else
            {
                e->bEndOfTrk = 1;
                result = false;
            }
        }
        else if (e->cEvent == 240) // SysEx
        {
            // il's result is not used here; a failed read shows up as uiReadPos past the end of
            // the track.
            il(e, SysexEventGetData((cSysexEvent*)((byte*)e + 56)), SysexEventGetLengthPtr((cSysexEvent*)((byte*)e + 56)));
        }
        else
        {
            MidiEventSet((cMIDIEvent*)((byte*)e + 40), e->cEvent);
            hy(e, MidiEventGetDataPtr((cMIDIEvent*)((byte*)e + 40)), MidiEventGetDataFollowing((cMIDIEvent*)((byte*)e + 40)));
            e->cEvent = MidiEventGetStatus((cMIDIEvent*)((byte*)e + 40));
        }
        return result;
    }

    internal static unsafe byte TrackGetEvent([In] tMtrkHeader* e)
    {
        byte trackEvent = (byte)e->cEvent;
        return trackEvent;
    }

    internal static unsafe uint TrackGetDeltaTime([In] tMtrkHeader* e)
    {
        uint deltaTime = (uint)e->dwVTime;
        return deltaTime;
    }
    
    internal static unsafe byte* TrackGetEventData([In][Out] tMtrkHeader* e, tMtrkHeader.tMtrkEventType MtrkEventType)
    {
        byte* data;
        tMtrkHeader.tMtrkEventType eventType = MtrkEventType;
        if (eventType == tMtrkHeader.tMtrkEventType.SYSEX)
        {
            data = SysexEventGetData((cSysexEvent*)((byte*)e + 56));
        }
        else if (eventType == tMtrkHeader.tMtrkEventType.MIDIEV)
        {
            data = (byte*)MidiEventGetStruct((cMIDIEvent*)((byte*)e + 40));
        }
        else
        {
            data = null;
        }
        return data;
    }

    internal static unsafe byte* TrackGetMidiEventData([In][Out] tMtrkHeader* e, tMtrkHeader.tMtrkEventType MtrkEventType)
    {
        byte* data;
        tMtrkHeader.tMtrkEventType eventType = MtrkEventType;
        if (eventType == tMtrkHeader.tMtrkEventType.MIDIEV)
        {
            data = MidiEventGetFirstDataPtr((cMIDIEvent*)((byte*)e + 40));
        }
        else
        {
            data = null;
        }
        return data;
    }

    /// <summary>
    /// A MIDI event is its remaining data bytes plus one; 255 is returned for any other type.
    /// </summary>
    internal static unsafe uint TrackGetEventLength([In] tMtrkHeader* e, tMtrkHeader.tMtrkEventType MtrkEventType)
    {
        uint length;
        tMtrkHeader.tMtrkEventType eventType = MtrkEventType;
        if (eventType == tMtrkHeader.tMtrkEventType.SYSEX)
        {
            length = SysexEventGetLength((cSysexEvent*)((byte*)e + 56));
        }
        else if (eventType == tMtrkHeader.tMtrkEventType.MIDIEV)
        {
            length = MidiEventGetDataFollowing((cMIDIEvent*)((byte*)e + 40)) + 1u;
        }
        else
        {
            length = 255u;
        }
        return length;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool TrackIsRunningStatus([In] tMtrkHeader* e)
    {
        bool isRunningStatus = MidiEventIsRunningStatus((cMIDIEvent*)((byte*)e + 40));
        return isRunningStatus;
    }

    internal static unsafe uint TrackGetTempo([In] tMtrkHeader* e)
    {
        uint tempo = (uint)e->dwCurTempoVTime;
        return tempo;
    }

    internal static unsafe byte TrackGetMetaType([In] tMtrkHeader* e)
    {
        byte metaType = MetaEventGetType(&e->cMetaEvent);
        return metaType;
    }

    internal static unsafe uint TrackGetLastTempo([In] tMtrkHeader* e)
    {
        uint tempo = (uint)e->dwLastTempoVTime;
        return tempo;
    }

    /// <summary>
    /// Zeroes the struct, so read position and end flag start at 0, sets both tempos to 500000
    /// microseconds per quarter, 120 beats per minute, and gives the meta and SysEx events their
    /// buffers.
    /// </summary>
    internal static unsafe tMtrkHeader* TrackInit([In][Out] tMtrkHeader* e)
    {
        *e = default(tMtrkHeader);
        e->dwCurTempoVTime = 500000; // the tempo before the first set-tempo event
        e->dwLastTempoVTime = 500000;
        MetaEventInit(&e->cMetaEvent);
        MidiEventInit((cMIDIEvent*)((byte*)e + 40));
        SysexEventInit((cSysexEvent*)((byte*)e + 56));
        return e;
    }

    /// <summary>
    /// Frees the track data if any was read, then each event's buffer.
    /// </summary>
    internal static unsafe void TrackFree([In][Out] tMtrkHeader* e)
    {
        if (e->pucTrack != null)
        {
            delete(e->pucTrack);
        }
        MetaEventFree(&e->cMetaEvent);
        MidiEventFree((cMIDIEvent*)((byte*)e + 40));
        SysexEventFree((cSysexEvent*)((byte*)e + 56));
    }

    // The track readers read at uiReadPos; a read past the end of the track leaves uiReadPos
    // past it, which ends the conversion.
    internal static unsafe uint hv([In][Out] tMtrkHeader* e)
    {
        // Reads up to four bytes, seven bits each, while bit 7 is set: 81 00 gives 128 and a lone
        // 00 gives 0. A fifth byte is never read, even when the fourth has bit 7 set.
        uint value = 0u;
        byte next;
        int count = 0;
        do
        {
            next = hz(e);
            value = (value << 7) | (uint)(next & 127);
            count = count + 1;
        }
        while ((next & 128) != 0 && count < 4);
        return value;
    }

    /// <summary>
    /// Past the end it returns 0 but still advances uiReadPos, so callers see an overrun as a
    /// position past the length.
    /// </summary>
    internal static unsafe byte hz([In][Out] tMtrkHeader* e)
    {
        byte value = 0;
        if (e->uiReadPos < (uint)e->dwTrackLength)
        {
            value = *((byte*)e->pucTrack + e->uiReadPos);
        }
        e->uiReadPos = e->uiReadPos + 1u;
        return value;
    }

    internal static unsafe byte hx([In][Out] tMtrkHeader* e)
    {
        return hz(e);
    }

    internal static unsafe uint hw([In][Out] tMtrkHeader* e)
    {
        return hv(e);
    }

    // Copies at most the 256 bytes that the event buffers hold, and skips the rest.
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool hy([In][Out] tMtrkHeader* e, byte* pucData, int iLength)
    {
        // A block that would run past the end moves uiReadPos to length + 1 so the loop in gw
        // stops; the check uses the full length, before the 256-byte copy limit.
        if (e->uiReadPos + (uint)iLength > (uint)e->dwTrackLength)
        {
            e->uiReadPos = (uint)e->dwTrackLength + 1u;
            return false;
        }
        for (int i = 0; i < iLength && i < 256; i = i + 1)
        {
            pucData[i] = *((byte*)e->pucTrack + e->uiReadPos + i);
        }
        e->uiReadPos = e->uiReadPos + (uint)iLength;
        return true;
    }

    // A SysEx event: F0, then its data, which a record holds whole or not at all.
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool il([In][Out] tMtrkHeader* e, byte* pucData, uint* puiLength)
    {
        uint length = hv(e);
        *puiLength = 0u;
        // Lengths of 256 or more would not fit with the F0 in the 256-byte buffer, so they end the
        // read the way a truncated block does. A SysEx of 5 data bytes is stored as 6, F0 first.
        if (length >= 256u)
        {
            e->uiReadPos = (uint)e->dwTrackLength + 1u;
            return false;
        }
        *pucData = 240;
        *puiLength = length + 1u;
        return hy(e, pucData + 1, (int)length);
    }

    /// <summary>
    /// Advances the transfer by one state per call; the caller drives it repeatedly, and the reply
    /// timeout is counted in calls. The switch is on the state minus one. In outline, state 1 opens
    /// the ports and the file, 14 waits for both ports, 2 builds the header, 3 sends it, 7 and 15
    /// wait for a reply, 4 builds a data packet, 5 sends it, 6 resends, 11 sends the end-of-file
    /// packet, and 8 closes.
    /// </summary>
    internal static unsafe void TransferStep([In][Out] X10FileTransfer* e)
    {
        uint status;
        int step = (int)e->uiCurrentX10State;
        step = step - 1;
        switch (step)
        {
            // State 1. Two ints later in the transfer struct are copied into the first eight bytes
            // of the in-port struct at offset 76 before ez opens it. A failed open of either port
            // gives state 10; success waits in state 14 for the open callbacks, or goes to 10 when
            // the file cannot be opened.
            case 0:
                *(int*)((byte*)e + 80) = *(int*)((byte*)e + 476);
                *(int*)((byte*)e + 76) = *(int*)((byte*)e + 472);
                status = ez((cMIDIInPort*)((byte*)e + 76), (uint)e->uiUpdateInPortNumber);
                if (status != 0u)
                {
                    e->uiCurrentX10State = 10;
                    TransferClose(e);
                }
                status = MidiOutPortOpen((cMIDIOutPort*)e, (uint)e->uiUpdateOutPortNumber);
                if (status != 0u)
                {
                    TransferClose(e);
                    e->uiCurrentX10State = 10;
                }
                if (e->uiCurrentX10State != 10)
                {
                    TransferOpenFile(e);
                    // CreateFileW reports failure as INVALID_HANDLE_VALUE, −1, not null.
                    e->uiCurrentX10State = e->hFileHandle != (void*)-1 ? 14u : 10u;
                }
                break;
            // State 2 builds the file-dump header into the packet buffer.
            case 1:
                fv((cMIDIPort*)e, tHeaderType.X10ChangeLoc);
                e->uiCurrentX10State = 3;
                break;
            // State 3 sends the header and waits for a reply in state 7.
            case 2:
                MidiPortSendNextPacket((cMIDIPort*)e);
                e->uiCurrentX10State = 7;
                break;
            // State 4 builds the next data packet; at end of file fx builds the end-of-file packet
            // instead and sets state 11, which stays.
            case 3:
                fx((cMIDIPort*)e);
                if (e->uiCurrentX10State != 11)
                {
                    e->uiCurrentX10State = 5;
                }
                else
                {
                    e->bEOFPacketQueued = 1;
                }
                break;
            // State 5 sends the data packet, then waits for a reply, or closes when the
            // end-of-file packet was queued.
            case 4:
                MidiPortSendNextPacket((cMIDIPort*)e);
                if (e->bEOFPacketQueued == 0)
                {
                    e->uiCurrentX10State = 7;
                }
                else
                {
                    e->uiCurrentX10State = 8;
                }
                break;
            // State 6 goes back to state 5, so the same packet is sent again; a NAK leads here.
            case 5:
                e->uiCurrentX10State = 5;
                break;
            // State 7: with bAckPacketReady set it counts the packet and builds the next; new
            // input is drained and a complete reply handled; with no input the timer restarts in
            // state 15.
            case 6:
                if (e->bAckPacketReady != 0)
                {
                    e->uiCurrentX10State = 4;
                    e->uiPacketsSent = e->uiPacketsSent + 1;
                }
                else if (MidiInPortBytesAvailable((cMIDIInPort*)((byte*)e + 76)) > 0u)
                {
                    je(e);
                    if (TransferParseInput(e))
                    {
                        TransferHandleResponse(e);
                    }
                }
                else
                {
                    e->uiResponseTimer = 0;
                    e->uiCurrentX10State = 15;
                }
                break;
            // State 8 closes both ports and the file and rests in state 12.
            case 7:
                MidiInPortClose((cMIDIInPort*)((byte*)e + 76));
                MidiOutPortClose((cMIDIOutPort*)e); // ignore return value
                e->uiCurrentX10State = 12;
                if (e->hFileHandle != null)
                {
                    CloseHandle(e->hFileHandle);
                    e->hFileHandle = null;
                }
                break;
            // State 9 closes the file and the ports that are open.
            case 8:
                TransferClose(e);
                break;
            // State 10, where failures land, closes only the file.
            case 9:
                if (e->hFileHandle != null)
                {
                    CloseHandle(e->hFileHandle);
                    e->hFileHandle = null;
                }
                break;
            // State 11 sends the end-of-file packet fx built, then closes.
            case 10:
                MidiPortSendNextPacket((cMIDIPort*)e);
                e->uiCurrentX10State = 8;
                break;
            // States 12 and 13 change nothing.
            case 11:
                break;
            case 12:
                break;
            // State 14 waits until MIM_OPEN and MOM_OPEN have both arrived, then builds the
            // header.
            case 13:
                if (MidiInPortGetState((cMIDIInPort*)((byte*)e + 76)) == tMIDIInPortState.Open
                    && MidiOutPortGetState((cMIDIOutPort*)e) == tMIDIOutPortState.Prepared)
                {
                    e->uiCurrentX10State = 2;
                }
                break;
            // State 15 counts calls without input; once the count exceeds uiResponseTimeOut the
            // transfer ends in state 16 and everything is closed. With a timeout of 100, the 101st
            // empty call times out.
            case 14:
                if (MidiInPortBytesAvailable((cMIDIInPort*)((byte*)e + 76)) != 0u)
                {
                    je(e);
                    if (TransferParseInput(e))
                    {
                        TransferHandleResponse(e);
                    }
                }
                else
                {
                    e->uiResponseTimer = e->uiResponseTimer + 1;
                    if ((uint)e->uiResponseTimer > (uint)e->uiResponseTimeOut)
                    {
                        e->uiCurrentX10State = 16;
                        TransferClose(e);
                    }
                }
                break;
            // State 16 only closes.
            case 15:
                TransferClose(e);
                break;
        }
    }

    internal static unsafe void TransferSetInPort([In][Out] X10FileTransfer* e, int PortNum)
    {
        e->uiUpdateInPortNumber = PortNum;
    }

    internal static unsafe void TransferSetOutPort([In][Out] X10FileTransfer* e, int PortNum)
    {
        e->uiUpdateOutPortNumber = PortNum;
    }

    /// <summary>
    /// Opens the file read-only, shared for reading, where it must exist, and stores its size at
    /// offset 264. It plans one packet per 112 bytes, rounded up, plus two: 1000 bytes give 9 + 2 =
    /// 11. Only the low 32 bits of the size are taken.
    /// </summary>
    internal static unsafe void TransferOpenFile([In][Out] X10FileTransfer* e)
    {
        e->hFileHandle = CreateFileW(e->szFilePath, 2147483648u, 1u, null, 3u, 128u, null);
        *(int*)((byte*)e + 264) = (int)GetFileSize(e->hFileHandle, null);
        e->uiPacketsSent = 0;
        e->uiTotalPackets = (int)((uint)(*(int*)((byte*)e + 264) + 112 - 1) / 112u) + 2;
        MidiPortSetFile((cMIDIPort*)e, e->hFileHandle);
    }
    
    /// <summary>
    /// Puts the transfer back at state 1 with no end-of-file flag and a zero timer, closing any
    /// file still open; the ports are left as they are.
    /// </summary>
    internal static unsafe void TransferReset([In][Out] X10FileTransfer* e)
    {
        e->uiCurrentX10State = 1;
        e->bEOFPacketQueued = 0;
        e->uiResponseTimer = 0;
        if (e->hFileHandle != null)
        {
            CloseHandle(e->hFileHandle);
            e->hFileHandle = null;
        }
    }

    /// <summary>
    /// Closes the file, then each port whose callback-set state says it is open.
    /// </summary>
    internal static unsafe void TransferClose([In][Out] X10FileTransfer* e)
    {
        if (e->hFileHandle != null)
        {
            CloseHandle(e->hFileHandle);
            e->hFileHandle = null;
        }
        if (MidiInPortGetState((cMIDIInPort*)((byte*)e + 76)) == tMIDIInPortState.Open)
        {
            MidiInPortClose((cMIDIInPort*)((byte*)e + 76));
        }
        if (MidiOutPortGetState((cMIDIOutPort*)e) == tMIDIOutPortState.Prepared)
        {
            MidiOutPortClose((cMIDIOutPort*)e);
        }
    }

    /// <summary>
    /// Acts on the reply code the parser stored. In the MIDI file-dump handshake 127 is ACK, 126
    /// NAK, 125 CANCEL, 124 WAIT and 123 EOF. ACK counts the packet and builds the next, NAK
    /// resends, CANCEL closes in state 9, EOF closes in state 8, and WAIT leaves the state as it
    /// is.
    /// </summary>
    internal static unsafe void TransferHandleResponse([In][Out] X10FileTransfer* e)
    {
        e->uiCurrentX10 = TransferGetResponse(e);
        int response = e->uiCurrentX10;
        switch (response)
        {
            case 123:
                e->uiCurrentX10State = 8;
                break;
            case 124:
                break;
            case 125:
                e->uiCurrentX10State = 9;
                TransferClose(e);
                break;
            case 126:
                e->uiCurrentX10State = 6;
                break;
            case 127:
                byte responseIndex = TransferGetResponseIndex(e);
                if (e->uiPacketsSent % 128 != responseIndex % 128)
                {
                    e->uiCurrentX10State = 4;
                }
                else
                {
                    e->uiCurrentX10State = 4;
                }
                e->uiPacketsSent = e->uiPacketsSent + 1;
                break;
        }
    }

    /// <summary>
    /// Returns the last reply code and sets it to 255, a value TransferHandleResponse has no case
    /// for.
    /// </summary>
    internal static unsafe byte TransferTakeResponse([In][Out] X10FileTransfer* e)
    {
        byte response = (byte)e->ucCurrentRX10;
        e->ucCurrentRX10 = unchecked((sbyte)255);
        return response;
    }

    internal static unsafe byte TransferGetResponse([In] X10FileTransfer* e)
    {
        byte response = (byte)e->ucCurrentRX10;
        return response;
    }

    internal static unsafe byte TransferGetResponseIndex([In] X10FileTransfer* e)
    {
        byte responseIndex = (byte)e->ucNthResponse;
        return responseIndex;
    }

    /// <summary>
    /// Scans the bytes je copied for the six-byte reply F0 7E id code packet F7, taking id 66, 67
    /// or 0. uiRXState keeps its place between calls, so a reply split over two reads is still
    /// found, and any unexpected byte sends the scan back to waiting for F0. On the F7 it returns
    /// true with the code in ucCurrentRX10 and the packet number in ucNthResponse: F0 7E 42 7F 05
    /// F7 gives ACK for packet 5. Parsing stops there; the next je overwrites pucRXBuf from its
    /// start.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool TransferParseInput([In][Out] X10FileTransfer* e)
    {
        byte* input;
        uint remaining;
        remaining = (uint)e->iRXBufOffset;
        input = (byte*)e->pucRXBuf;
        while (true)
        {
            uint current = remaining;
            remaining = remaining - 1u;
            if (current == 0u)
            {
                break;
            }
            e->ucRXD = (byte)((int)*input & 255);
            input = input + 1;
            // The running XOR restarts at each F0.
            e->ucRXChecksum = (byte)((uint)e->ucRXChecksum ^ (uint)e->ucRXD);
            if (0 == e->uiRXState)
            {
                if (240 == e->ucRXD) // SysEx
                {
                    e->uiRXState = e->uiRXState + 1;
                    e->ucRXChecksum = 0;
                }
            }
            else
            {
                if (1 == e->uiRXState)
                {
                    if (126 == e->ucRXD)
                    {
                        e->uiRXState = e->uiRXState + 1;
                    }
                    else
                    {
                        e->uiRXState = 0;
                    }
                }
                else
                {
                    if (2 == e->uiRXState)
                    {
                        if (e->ucRXD == 66 || e->ucRXD == 67 || e->ucRXD == 0)
                        {
                            e->uiRXState = e->uiRXState + 1;
                        }
                        else
                        {
                            e->uiRXState = 0;
                        }
                    }
                    else
                    {
                        if (3 == e->uiRXState)
                        {
                            e->ucCurrentRX10 = (sbyte)e->ucRXD;
                            e->uiRXState = e->uiRXState + 1;
                        }
                        else
                        {
                            if (4 == e->uiRXState)
                            {
                                e->ucNthResponse = (sbyte)e->ucRXD;
                                e->uiRXState = e->uiRXState + 1;
                            }
                            else
                            {
                                if (5 == e->uiRXState)
                                {
                                    if (e->ucRXD == 247) // EndOfSysex
                                    {
                                        e->uiRXState = 0;
                                        return true;
                                    }
                                    e->uiRXState = 0;
                                }
                            }
                        }
                    }
                }
            }
        }
        return false;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool TransferIsAckReady([In] X10FileTransfer* e)
    {
        bool ready = *((byte*)e + 456) != 0;
        return ready;
    }

    /// <summary>
    /// Moves every unread ring byte to the start of pucRXBuf and records the count; the ring's
    /// count stays below 2048, within that buffer. Advancing aq here is what frees ring space for
    /// MidiInCallback.
    /// </summary>
    internal static unsafe void je([In][Out] X10FileTransfer* e)
    {
        uint count = MidiInPortBytesAvailable((cMIDIInPort*)((byte*)e + 76));
        for (uint i = 0u; i < count; i = i + 1u)
        {
            *((byte*)e->pucRXBuf + i) = Module1.MidiInRing[Module1.aq];
            Module1.aq = (Module1.aq + 1u) % 2048u;
        }
        e->iRXBufOffset = (int)count;
    }

    /// <summary>
    /// Picks a message for the current state, with counts where packets are being sent or awaited,
    /// converts it to ANSI on the unmanaged heap, copies it into TextBuffer through strcpy_s with
    /// iBufSize as the limit and frees the temporary copy.
    /// </summary>
    internal static unsafe void TransferGetStatusText([In][Out] X10FileTransfer* e, sbyte* TextBuffer, int iBufSize)
    {
        string text;
        switch ((tX10State)e->uiCurrentX10State)
        {
            case tX10State.OpenPorts:
            case tX10State.WaitPorts:
                text = "Opening MIDI ports";
                break;
            case tX10State.BuildHeader:
            case tX10State.SendHeader:
                text = "Sending header";
                break;
            case tX10State.WaitResponse:
            case tX10State.WaitTimeout:
                text = "Waiting for packet " + e->uiPacketsSent + " of " + e->uiTotalPackets;
                break;
            case tX10State.SendEOF:
            case tX10State.Close:
                text = "Closing";
                break;
            case tX10State.Done:
                text = "Done";
                break;
            case tX10State.Cancelled:
                text = "Cancelled by the device";
                break;
            case tX10State.Error:
                text = "Error";
                break;
            case tX10State.TimedOut:
                text = "Timed out";
                break;
            default:
                text = "Sending packet " + e->uiPacketsSent + " of " + e->uiTotalPackets;
                break;
        }
        IntPtr ansi = Marshal.StringToHGlobalAnsi(text);
        strcpy_s(TextBuffer, (uint)iBufSize, (sbyte*)ansi);
        Marshal.FreeHGlobal(ansi);
    }

    internal static unsafe void TransferSetTimeout([In][Out] X10FileTransfer* e, int iTO)
    {
        e->uiResponseTimeOut = iTO;
    }

    /// <summary>
    /// Zeroes the struct, resets the in-port and with it the shared static ring, allocates the
    /// 256-byte packet buffer and the 2048-byte receive buffer, and sets state 1; TransferFree
    /// releases what this allocates.
    /// </summary>
    internal static unsafe X10FileTransfer* TransferInit([In][Out] X10FileTransfer* e)
    {
        *e = default(X10FileTransfer);
        MidiInPortInit((cMIDIInPort*)((byte*)e + 76));
        e->hFirstUpdateHeader = (byte*)@new(256u);
        e->pucRXBuf = (sbyte*)@new(2048u);
        TransferReset(e);
        return e;
    }

    /// <summary>
    /// Closes the file and ports, then frees the in-port buffers and the two buffers TransferInit
    /// allocated.
    /// </summary>
    internal static unsafe void TransferFree([In][Out] X10FileTransfer* e)
    {
        TransferClose(e);
        MidiInPortFree((cMIDIInPort*)((byte*)e + 76));
        delete(e->hFirstUpdateHeader);
        delete(e->pucRXBuf);
    }

    /// <summary>
    /// True when __native_dllmain_reason is uint.MaxValue or __native_vcclrit_reason is not;
    /// otherwise true only for a dllmain reason other than 0 and 1.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsNativeReasonSafe()
    {
        if (Module1.__native_dllmain_reason == uint.MaxValue)
        {
            return true;
        }
        if (Module1.__native_vcclrit_reason != uint.MaxValue)
        {
            return true;
        }
        bool result = Module1.__native_dllmain_reason != 1u && Module1.__native_dllmain_reason != 0u;
        return result;
    }

    /// <summary>
    /// Returns 0 without reading the cookie.
    /// </summary>
    internal static unsafe int DefaultDomainCallback(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsNativeInitialization()
    {
        bool result;
        if (jm() && !Module1.dn || jn() && !Module1.dq && Module1.__native_startup_state == __enative_startup_state.__uninitialized)
        {
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }

    /// <summary>
    /// The Reset methods put each load flag back to its starting value.
    /// </summary>
    internal static void ResetEntered()
    {
        Module1.Entered = 0;
    }

    internal static void ResetUnloadStarted()
    {
        Module1.UnloadStarted = 0;
    }

    internal static void ResetDefaultDomainInitialized()
    {
        Module1.DefaultDomainInitialized = false;
    }

    internal static void ResetVtablesState()
    {
        Module1.VtablesState = Progress.State.Uninitialized;
    }

    internal static void ResetNativeState()
    {
        Module1.NativeState = Progress.State.Uninitialized;
    }

    internal static void ResetPerProcessState()
    {
        Module1.PerProcessState = Progress.State.Uninitialized;
    }

    internal static void ResetPerAppDomainState()
    {
        Module1.PerAppDomainState = Progress.State.Uninitialized;
    }

    /// <summary>
    /// Sets the text reported if this stage fails, then calls jp.
    /// </summary>
    internal static unsafe void InitializeDefaultAppDomain([In][Out] LanguageSupport* e)
    {
        GcRootSetMessage((ak*)e, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        jp();
    }

    /// <summary>
    /// Sets this stage's failure text and registers DomainUnload through
    /// RegisterModuleUninitializer.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe void RegisterUnloadEvents(LanguageSupport* e)
    {
        GcRootSetMessage((ak*)e, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(new EventHandler(DomainUnload));
    }

    internal static void RunAppExitCallbacks()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs _exit_callback and clears dn; when du is set it also runs _cexit, resets
    /// __native_startup_state and clears du. dq is cleared in every case and 0 returned.
    /// </summary>
    internal static unsafe int NativeExitCallback(void* cookie)
    {
        _exit_callback();
        Module1.dn = false;
        if (Module1.du)
        {
            _cexit();
            Module1.__native_startup_state = __enative_startup_state.__uninitialized;
            Module1.du = false;
        }
        Module1.dq = false;
        return 0;
    }

    /// <summary>
    /// Interlocked.Exchange lets only the first caller through, even when unload events race, and
    /// only once Entered is nonzero. It decrements dr, runs the app-domain exit callbacks and calls
    /// kg when dr reaches 0. The attributes mark it for preparation ahead of time under a
    /// constrained-execution contract.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod]
    internal static void DomainUnload(object source, EventArgs arguments)
    {
        if (Module1.Entered != 0 && Interlocked.Exchange(ref Module1.UnloadStarted, 1) == 0)
        {
            bool lastUnload = Interlocked.Decrement(ref Module1.dr) == 0;
            _app_exit_callback();
            if (lastUnload)
            {
                kg();
            }
        }
    }

    /// <summary>
    /// Gives back the count InitializeModule took: decrements dr, runs the exit callbacks and calls
    /// kg when dr reaches 0. An exception here is reported together with the one that caused the
    /// cleanup rather than replacing it.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success), DebuggerStepThrough]
    internal static unsafe void CleanupOnFailure([In] LanguageSupport* e, Exception innerException)
    {
        try
        {
            bool lastUnload = Interlocked.Decrement(ref Module1.dr) == 0;
            RunAppExitCallbacks();
            if (lastUnload)
            {
                kg();
            }
        }
        catch (Exception exception)
        {
            ReportNestedModuleLoadError(innerException, exception);
        }
        catch
        {
            ReportNestedModuleLoadError(innerException, null);
        }
    }

    /// <summary>
    /// Sets the generic failure text, then takes the count on dr inside the finally block of a
    /// constrained region, where a thread abort cannot land between the increment and setting
    /// incremented, and calls kd. On any exception, managed or not, the count is given back only if
    /// it was taken, and the failure is reported with the text the last stage stored in the GC
    /// handle.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success), DebuggerStepThrough]
    internal static unsafe void InitializeModule([In] LanguageSupport* e)
    {
        bool incremented = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            GcRootSetMessage((ak*)e, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref Module1.dr);
                incremented = true;
            }
            kd(e);
        }
        catch (Exception exception)
        {
            if (incremented)
            {
                CleanupOnFailure(e, exception);
            }
            ReportModuleLoadError(GcRootGetMessage((ak*)e), exception);
        }
        catch
        {
            if (incremented)
            {
                CleanupOnFailure(e, null);
            }
            ReportModuleLoadError(GcRootGetMessage((ak*)e), (Exception)null);
        }
    }

    internal static unsafe LanguageSupport* LanguageSupportInit([In][Out] LanguageSupport* e)
    {
        GcRootInit((ak*)e);
        return e;
    }

    internal static unsafe void LanguageSupportFree([In] LanguageSupport* e)
    {
        GcRootFree((ak*)e);
    }

    /// <summary>
    /// Allocates a GCHandle with no target and stores its value as an int in the first 4 bytes of
    /// e; the other GcRoot methods read it back from there, so the value has to fit 32 bits.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe ak* GcRootInit([In] ak* e)
    {
        IntPtr handle = (IntPtr)GCHandle.Alloc(null);
        *(int*)e = handle.ToInt32();
        return e;
    }

    /// <summary>
    /// Frees the handle and zeroes the stored value.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe void GcRootFree([In] ak* e)
    {
        IntPtr pointer = new IntPtr(*(int*)e);
        GCHandle handle = (GCHandle)pointer;
        handle.Free();
        *(int*)e = 0;
    }

    /// <summary>
    /// Each stage stores its own failure text as the handle's target before it runs, so
    /// GcRootGetMessage yields the text of the last stage started.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe ak* GcRootSetMessage([In][Out] ak* e, string t)
    {
        IntPtr pointer = new IntPtr(*(int*)e);
        GCHandle handle = (GCHandle)pointer;
        handle.Target = t;
        return e;
    }
    
    internal static unsafe string GcRootGetMessage([In] ak* e)
    {
        IntPtr pointer = new IntPtr(*(int*)e);
        GCHandle handle = (GCHandle)pointer;
        return (string)handle.Target;
    }
    
    internal static unsafe void RegisterAppDomainExitCallback()
    {
        _atexit_m_appdomain(&kt);
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool EnsureAtExitReady()
    {
        if (!kr())
        {
            kq();
        }
        return kr();
    }

    /// <summary>
    /// Only when EnsureAtExitReady succeeds: allocates 128 bytes on the unmanaged heap, room for 32
    /// entries of 4-byte function pointers, points ec and eb at its start and stores 32 in ea;
    /// returns 1 then and 0 otherwise.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_m()
    {
        bool expected = true;
        int result = 0;
        if (EnsureAtExitReady() == expected)
        {
            IntPtr memory = Marshal.AllocHGlobal(128);
            Module1.ec = (delegate*<void>*)memory.ToPointer();
            Module1.eb = Module1.ec;
            Module1.ea = 32u;
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Same setup for the app-domain list, whose begin and end pointers start equal; it returns 1
    /// even when EnsureAtExitReady fails and nothing is allocated.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_app_domain()
    {
        bool expected = true;
        if (EnsureAtExitReady() == expected)
        {
            IntPtr memory = Marshal.AllocHGlobal(128);
            Module1.__onexitbegin_app_domain = (delegate*<void>*)memory.ToPointer();
            Module1.__onexitend_app_domain = Module1.__onexitbegin_app_domain;
            Module1.__exit_list_size_app_domain = 32u;
        }
        return 1;
    }

    /// <summary>
    /// Turns a stored handle value into a boxed GCHandle; 0 gives null.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe ValueType CookieToHandle(ao* e)
    {
        uint value = (uint)*(int*)e;
        if (value != 0u)
        {
            IntPtr pointer = new IntPtr(value);
            return (ValueType)GCHandle.FromIntPtr(pointer);
        }
        return null;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        return typeof(ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// Treats the pointer's value as a metadata token of this module, resolves it to a method and
    /// returns that method's native entry point.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
    {
        IntPtr pointer;
        RuntimeMethodHandle method;
        ModuleHandle handle = GetThisModuleHandle();
        method = handle.ResolveMethodHandle((int)(void*)methodToken);
        pointer = method.GetFunctionPointer();
        return (delegate*<void*>)pointer.ToPointer();
    }
}
