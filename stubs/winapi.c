/*
 * Stand-in for the Windows DLLs that src/Module1.cs imports, so that the program runs under Mono
 * on Linux (wired in src/App.config with Mono's dllmap):
 *  - kernel32.dll: files really opened, read, written, sized and closed; Sleep sleeps.
 *  - the C runtime functions that libc lacks or gets wrong here (16-bit wchar_t strings).
 *  - winmm.dll: one stand-in MIDI out and one stand-in MIDI in device, with the callbacks of
 *    CALLBACK_FUNCTION. At their far end stands a plain stand-in for the device: it takes the MIDI
 *    File Dump messages sent on the MIDI out and answers each on the MIDI in with a handshake
 *    message F0 7E id code packet F7: ACK (7F) for a header, for a data packet whose checksum is
 *    right and for the end of file, NAK (7E) for a data packet whose checksum is wrong. When
 *    MIDI_STANDIN_DEVICE_DIR names a folder, it writes each file it received there at end of file,
 *    under the name that the header gave.
 * The MIDIHDR layout is that of the program's midihdr_tag (64 bytes).
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR;

typedef struct MIDIHDR {
    unsigned char *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    void *dwUser;
    uint32_t dwFlags;
    struct MIDIHDR *lpNext;
    char reserved[24];
} MIDIHDR;
_Static_assert(sizeof(MIDIHDR) == 64, "midihdr_tag is 64 bytes");

typedef void (*MIDICALLBACK)(void *handle, uint32_t msg, void *instance, void *param1, void *param2);

#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_ALLOCATED 4
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_INVALPARAM 11
#define MIDIERR_UNPREPARED 64
#define MIDIERR_STILLPLAYING 65
#define CALLBACK_FUNCTION 0x30000
#define MHDR_DONE 1
#define MHDR_PREPARED 2
#define MHDR_INQUEUE 4
#define MIM_OPEN 961
#define MIM_CLOSE 962
#define MIM_LONGDATA 964
#define MOM_OPEN 967
#define MOM_CLOSE 968
#define MOM_DONE 969

/* ---- kernel32.dll ---- */

void Sleep(uint32_t ms)
{
    struct timespec ts = { ms / 1000, (long)(ms % 1000) * 1000000L };
    nanosleep(&ts, NULL);
}

static void utf16_to_utf8(const WCHAR *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (in[1] - 0xDC00);
            in++;
        }
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | (c >> 18));
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

/* A handle is the file descriptor; INVALID_HANDLE_VALUE is -1. */
void *CreateFileW(const WCHAR *name, uint32_t access, uint32_t share, void *security,
                  uint32_t disposition, uint32_t flags, void *templ)
{
    static const int creation[] = { 0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT, O_TRUNC };
    char path[4096];
    int mode;
    if (name == NULL || disposition < 1 || disposition > 5)
        return (void *)(intptr_t)-1;
    utf16_to_utf8(name, path, sizeof path);
    if ((access & 0xC0000000u) == 0xC0000000u)
        mode = O_RDWR;
    else if (access & 0x40000000u)
        mode = O_WRONLY;
    else
        mode = O_RDONLY;
    return (void *)(intptr_t)open(path, mode | creation[disposition], 0644);
}

int CloseHandle(void *handle)
{
    return close((int)(intptr_t)handle) == 0;
}

int ReadFile(void *handle, void *buffer, uint32_t count, uint32_t *read_count, void *overlapped)
{
    ssize_t n = read((int)(intptr_t)handle, buffer, count);
    if (read_count)
        *read_count = n > 0 ? (uint32_t)n : 0;
    return n >= 0;
}

int WriteFile(void *handle, const void *buffer, uint32_t count, uint32_t *written, void *overlapped)
{
    uint32_t done = 0;
    while (done < count) {
        ssize_t n = write((int)(intptr_t)handle, (const char *)buffer + done, count - done);
        if (n <= 0)
            break;
        done += (uint32_t)n;
    }
    if (written)
        *written = done;
    return done == count;
}

uint32_t GetFileSize(void *handle, uint32_t *high)
{
    struct stat st;
    if (fstat((int)(intptr_t)handle, &st) != 0)
        return 0xFFFFFFFFu;
    if (high)
        *high = (uint32_t)((uint64_t)st.st_size >> 32);
    return (uint32_t)st.st_size;
}

/* ---- the C runtime, with 16-bit wide characters ---- */

/* Calls inside this library would bind to libc's functions of the same names. */
static uint32_t wide_length(const WCHAR *s, uint32_t max)
{
    uint32_t n = 0;
    while (n < max && s[n])
        n++;
    return n;
}

uint32_t wcsnlen(const WCHAR *s, uint32_t max)
{
    return wide_length(s, max);
}

int wcscpy_s(WCHAR *dst, uint32_t size, const WCHAR *src)
{
    uint32_t n;
    if (dst == NULL || src == NULL || size == 0)
        return EINVAL;
    n = wide_length(src, size);
    if (n == size) {
        dst[0] = 0;
        return ERANGE;
    }
    memcpy(dst, src, (n + 1) * sizeof(WCHAR));
    return 0;
}

int strcpy_s(char *dst, uint32_t size, const char *src)
{
    size_t n;
    if (dst == NULL || src == NULL || size == 0)
        return EINVAL;
    n = strnlen(src, size);
    if (n == size) {
        dst[0] = 0;
        return ERANGE;
    }
    memcpy(dst, src, n + 1);
    return 0;
}

/* ---- winmm.dll: one MIDI out and one MIDI in device ---- */

static struct {
    int open;
    MIDICALLBACK callback;
    void *instance;
} out_dev;

static struct {
    int open, started;
    MIDICALLBACK callback;
    void *instance;
    MIDIHDR *queue;
} in_dev;

#define OUT_HANDLE ((void *)&out_dev)
#define IN_HANDLE ((void *)&in_dev)

static void device_receive(const unsigned char *data, uint32_t length);

uint32_t midiOutGetNumDevs(void) { return 1; }

uint32_t midiInGetNumDevs(void) { return 1; }

static uint32_t caps_name(uint32_t id, void *caps, uint32_t size, const char *name)
{
    WCHAR *text = (WCHAR *)((char *)caps + 8);
    int i;
    if (id != 0)
        return MMSYSERR_BADDEVICEID;
    if (caps == NULL || size < 72)
        return MMSYSERR_INVALPARAM;
    memset(caps, 0, size);
    for (i = 0; name[i] && i < 31; i++)
        text[i] = (WCHAR)name[i];
    return 0;
}

uint32_t midiOutGetDevCapsW(uint32_t id, void *caps, uint32_t size)
{
    return caps_name(id, caps, size, "Stand-in MIDI Out");
}

uint32_t midiInGetDevCapsW(uint32_t id, void *caps, uint32_t size)
{
    return caps_name(id, caps, size, "Stand-in MIDI In");
}

uint32_t midiOutGetErrorTextW(uint32_t error, WCHAR *text, uint32_t size)
{
    const char *message;
    uint32_t i;
    switch (error) {
    case 0: message = "The command was carried out."; break;
    case MMSYSERR_BADDEVICEID: message = "The device ID is out of range."; break;
    case MMSYSERR_ALLOCATED: message = "The device is already in use."; break;
    case MMSYSERR_INVALHANDLE: message = "The device handle is invalid."; break;
    case MMSYSERR_INVALPARAM: message = "An invalid parameter was passed."; break;
    case MIDIERR_UNPREPARED: message = "The header is not prepared."; break;
    case MIDIERR_STILLPLAYING: message = "Buffers are still in the queue."; break;
    default: message = "An unknown MIDI error occurred."; break;
    }
    if (text == NULL || size == 0)
        return MMSYSERR_INVALPARAM;
    for (i = 0; message[i] && i + 1 < size; i++)
        text[i] = (WCHAR)message[i];
    text[i] = 0;
    return 0;
}

uint32_t midiOutOpen(void **handle, uint32_t id, void *callback, void *instance, uint32_t flags)
{
    if (id != 0)
        return MMSYSERR_BADDEVICEID;
    if (out_dev.open)
        return MMSYSERR_ALLOCATED;
    out_dev.open = 1;
    out_dev.callback = (flags & CALLBACK_FUNCTION) == CALLBACK_FUNCTION ? (MIDICALLBACK)callback : NULL;
    out_dev.instance = instance;
    *handle = OUT_HANDLE;
    if (out_dev.callback)
        out_dev.callback(OUT_HANDLE, MOM_OPEN, instance, NULL, NULL);
    return 0;
}

uint32_t midiOutClose(void *handle)
{
    if (handle != OUT_HANDLE || !out_dev.open)
        return MMSYSERR_INVALHANDLE;
    out_dev.open = 0;
    if (out_dev.callback)
        out_dev.callback(OUT_HANDLE, MOM_CLOSE, out_dev.instance, NULL, NULL);
    return 0;
}

uint32_t midiOutPrepareHeader(void *handle, MIDIHDR *header, uint32_t size)
{
    if (handle != OUT_HANDLE || !out_dev.open)
        return MMSYSERR_INVALHANDLE;
    header->dwFlags |= MHDR_PREPARED;
    return 0;
}

uint32_t midiOutUnprepareHeader(void *handle, MIDIHDR *header, uint32_t size)
{
    if (handle != OUT_HANDLE || !out_dev.open)
        return MMSYSERR_INVALHANDLE;
    header->dwFlags &= ~(uint32_t)MHDR_PREPARED;
    return 0;
}

uint32_t midiOutLongMsg(void *handle, MIDIHDR *header, uint32_t size)
{
    if (handle != OUT_HANDLE || !out_dev.open)
        return MMSYSERR_INVALHANDLE;
    if (!(header->dwFlags & MHDR_PREPARED))
        return MIDIERR_UNPREPARED;
    device_receive(header->lpData, header->dwBufferLength);
    header->dwFlags |= MHDR_DONE;
    if (out_dev.callback)
        out_dev.callback(OUT_HANDLE, MOM_DONE, out_dev.instance, header, NULL);
    return 0;
}

uint32_t midiInOpen(void **handle, uint32_t id, void *callback, void *instance, uint32_t flags)
{
    if (id != 0)
        return MMSYSERR_BADDEVICEID;
    if (in_dev.open)
        return MMSYSERR_ALLOCATED;
    in_dev.open = 1;
    in_dev.started = 0;
    in_dev.queue = NULL;
    in_dev.callback = (flags & CALLBACK_FUNCTION) == CALLBACK_FUNCTION ? (MIDICALLBACK)callback : NULL;
    in_dev.instance = instance;
    *handle = IN_HANDLE;
    if (in_dev.callback)
        in_dev.callback(IN_HANDLE, MIM_OPEN, instance, NULL, NULL);
    return 0;
}

uint32_t midiInPrepareHeader(void *handle, MIDIHDR *header, uint32_t size)
{
    if (handle != IN_HANDLE || !in_dev.open)
        return MMSYSERR_INVALHANDLE;
    header->dwFlags |= MHDR_PREPARED;
    return 0;
}

uint32_t midiInUnprepareHeader(void *handle, MIDIHDR *header, uint32_t size)
{
    if (handle != IN_HANDLE || !in_dev.open)
        return MMSYSERR_INVALHANDLE;
    if (header->dwFlags & MHDR_INQUEUE)
        return MIDIERR_STILLPLAYING;
    header->dwFlags &= ~(uint32_t)MHDR_PREPARED;
    return 0;
}

uint32_t midiInAddBuffer(void *handle, MIDIHDR *header, uint32_t size)
{
    MIDIHDR **last = &in_dev.queue;
    if (handle != IN_HANDLE || !in_dev.open)
        return MMSYSERR_INVALHANDLE;
    if (!(header->dwFlags & MHDR_PREPARED))
        return MIDIERR_UNPREPARED;
    header->dwFlags = (header->dwFlags | MHDR_INQUEUE) & ~(uint32_t)MHDR_DONE;
    header->dwBytesRecorded = 0;
    header->lpNext = NULL;
    while (*last)
        last = &(*last)->lpNext;
    *last = header;
    return 0;
}

uint32_t midiInStart(void *handle)
{
    if (handle != IN_HANDLE || !in_dev.open)
        return MMSYSERR_INVALHANDLE;
    in_dev.started = 1;
    return 0;
}

/* Hands the first queued buffer back to the program with what it holds. */
static void in_return_buffer(const unsigned char *data, uint32_t length)
{
    MIDIHDR *header = in_dev.queue;
    in_dev.queue = header->lpNext;
    if (length > header->dwBufferLength)
        length = header->dwBufferLength;
    memcpy(header->lpData, data, length);
    header->dwBytesRecorded = length;
    header->dwFlags = (header->dwFlags | MHDR_DONE) & ~(uint32_t)MHDR_INQUEUE;
    if (in_dev.callback)
        in_dev.callback(IN_HANDLE, MIM_LONGDATA, in_dev.instance, header, NULL);
}

uint32_t midiInReset(void *handle)
{
    if (handle != IN_HANDLE || !in_dev.open)
        return MMSYSERR_INVALHANDLE;
    in_dev.started = 0;
    while (in_dev.queue)
        in_return_buffer(NULL, 0);
    return 0;
}

uint32_t midiInClose(void *handle)
{
    if (handle != IN_HANDLE || !in_dev.open)
        return MMSYSERR_INVALHANDLE;
    if (in_dev.queue)
        return MIDIERR_STILLPLAYING;
    in_dev.open = 0;
    if (in_dev.callback)
        in_dev.callback(IN_HANDLE, MIM_CLOSE, in_dev.instance, NULL, NULL);
    return 0;
}

/* ---- the stand-in device at the far end ---- */

static struct {
    unsigned char *data;
    size_t length, capacity;
    char name[128];
} received;

static void device_answer(unsigned char id, unsigned char code, unsigned char packet)
{
    const unsigned char answer[6] = { 0xF0, 0x7E, id, code, packet, 0xF7 };
    if (in_dev.open && in_dev.started && in_dev.queue)
        in_return_buffer(answer, sizeof answer);
}

static void device_append(unsigned char byte)
{
    if (received.length == received.capacity) {
        received.capacity = received.capacity ? received.capacity * 2 : 4096;
        received.data = realloc(received.data, received.capacity);
    }
    received.data[received.length++] = byte;
}

static void device_write_file(void)
{
    const char *dir = getenv("MIDI_STANDIN_DEVICE_DIR");
    char path[4096];
    FILE *file;
    if (dir == NULL || *dir == 0)
        return;
    snprintf(path, sizeof path, "%s/%s", dir, received.name[0] ? received.name : "received");
    file = fopen(path, "wb");
    if (file) {
        fwrite(received.data, 1, received.length, file);
        fclose(file);
    }
}

static void device_receive(const unsigned char *data, uint32_t length)
{
    uint32_t end = 0, i;
    while (end < length && data[end] != 0xF7)
        end++;
    if (end == length || end < 5 || data[0] != 0xF0 || data[1] != 0x7E)
        return;
    if (data[3] == 0x07 && data[4] == 0x01 && end >= 14) {
        /* header: sender, type, length, then the file's name */
        uint32_t n = 0;
        for (i = 14; i < end && n + 1 < sizeof received.name; i++)
            received.name[n++] = data[i] == '/' ? '_' : (char)data[i];
        received.name[n] = 0;
        received.length = 0;
        device_answer(data[2], 0x7F, 0);
    } else if (data[3] == 0x07 && data[4] == 0x02 && end >= 8) {
        /* data packet: number, count - 1, 7-bit data, checksum */
        uint32_t count = data[6] + 1u;
        unsigned char checksum = 0;
        if (7 + count + 1 != end)
            return;
        for (i = 1; i < 7 + count; i++)
            checksum ^= data[i];
        if (checksum != data[7 + count]) {
            device_answer(data[2], 0x7E, data[5]);
            return;
        }
        for (i = 7; i < 7 + count; i += 8) {
            uint32_t j;
            for (j = 1; j < 8 && i + j < 7 + count; j++)
                device_append((unsigned char)(data[i + j] | (((data[i] >> (7 - j)) & 1) << 7)));
        }
        device_answer(data[2], 0x7F, data[5]);
    } else if (data[3] == 0x7B) {
        device_write_file();
        device_answer(data[2], 0x7F, data[4]);
    }
}
