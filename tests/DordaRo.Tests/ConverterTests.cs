/*
 * Runs Module1's converter and track reader through raw pointers. One test converts a one-track
 * song and compares the whole output. Another feeds a text file, a cut-short file, an over-long
 * chord, a missing path and a two-track file, and expects null from each with no descriptor left
 * open. The third reads hand-made bytes as variable-length numbers and events.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace DordaRo.Tests
{
    public unsafe class ConverterTests
    {
        /// <summary>
        /// Every delta is one byte below 0x80, so its value is the byte itself: 0x60 is 96 ticks, a
        /// quarter note at the 96-tick division WriteMidi writes, and 0x18 is 24.
        /// </summary>
        internal static readonly byte[] Song =
        {
            0x00, 0xFF, 0x51, 0x03, 0x07, 0xA1, 0x20,   // tempo 500000
            0x00, 0x90, 0x3C, 0x40,                     // two notes on at once,
            0x00, 0x40, 0x40,                           // the second with running status
            0x60, 0x80, 0x3C, 0x00,                     // 96 ticks later: note off
            0x00, 0xFF, 0x51, 0x03, 0x0F, 0x42, 0x40,   // tempo 1000000 at that time
            0x00, 0x40, 0x00,                           // note off, running status
            0x60, 0xF0, 0x05, 0x7E, 0x7F, 0x09, 0x01, 0xF7, // 96 ticks later: SysEx
            0x00, 0xC0, 0x05,                           // program change
            0x18, 0xFF, 0x51, 0x03, 0x07, 0xA1, 0x20,   // 24 ticks later: tempo 500000
            0x18, 0xB0, 0x07, 0x64,                     // 24 ticks later: control change
            0x00, 0xFF, 0x2F, 0x00,                     // end of track
        };

        [Fact]
        public void ConvertsASongToRecordsOfOneTime()
        {
            string folder = TestSupport.NewFolder();
            string output = TestSupport.Convert(TestSupport.WriteMidi(folder, "song.mid", Song));

            // The output is written beside the source, with its .mid extension replaced by
            // .midx10.
            Assert.Equal(Path.Combine(folder, "song.midx10"), output);
            // Each record: the delta time as ticks * tempo / 4 / division (a variable-length
            // number), a count and the bytes.
            byte[] expected =
            {
                0x4D, 0x54, 0x68, 0x64, 0, 0, 0, 6, 0x00, 0x10, 0, 1, 0, 96, // format 16
                0x4D, 0x54, 0x72, 0x6B, 0, 0, 0, 35,
                0x00, 5, 0x90, 0x3C, 0x40, 0x40, 0x40,
                0x87, 0xD0, 0x48, 5, 0x80, 0x3C, 0x00, 0x40, 0x00,                        // 125000
                0x8F, 0xA1, 0x10, 8, 0xF0, 0x7E, 0x7F, 0x09, 0x01, 0xF7, 0xC0, 0x05,       // 250000 at the new tempo
                0x87, 0xD0, 0x48, 3, 0xB0, 0x07, 0x64,                                     // 48 ticks at the tempo before the change
            };
            // Meta events, including the tempos and end of track, leave no bytes, running status
            // stays as in the source, the SysEx loses its length byte 0x05, and the 35 in the MTrk
            // header counts the records' 7 + 9 + 12 + 7 bytes.
            Assert.Equal(expected, File.ReadAllBytes(output));
        }

        [Fact]
        public void FailsWithoutLeavingFilesOpen()
        {
            string folder = TestSupport.NewFolder();
            string text = Path.Combine(folder, "notes.mid");
            File.WriteAllText(text, "not a MIDI file at all");
            string cutShort = TestSupport.WriteMidi(folder, "short.mid", Song);
            // Format 1: an empty first track, then the song.
            string formatOne = TestSupport.WriteMidi(folder, "format1.mid", 0x00, 0xFF, 0x2F, 0x00);
            // Appends the song's MTrk chunk, every byte after its 14-byte header, to the empty
            // track, then patches the header: byte 9 makes it format 1 and byte 11 gives it two
            // tracks.
            byte[] twoTracks = File.ReadAllBytes(formatOne).Concat(File.ReadAllBytes(cutShort).Skip(14)).ToArray();
            twoTracks[9] = 1;
            twoTracks[11] = 2;
            File.WriteAllBytes(formatOne, twoTracks);
            // Keeps 40 bytes: the 14-byte header, the 8-byte MTrk header and 18 of the 54 track
            // bytes it declares.
            File.WriteAllBytes(cutShort, File.ReadAllBytes(cutShort).Take(40).ToArray());
            // 100 notes at one time overflow the record's 256 bytes.
            byte[] chord = Enumerable.Range(0, 100).SelectMany(i => new byte[] { 0x00, 0x90, (byte)i, 0x40 })
                .Concat(new byte[] { 0x00, 0xFF, 0x2F, 0x00 }).ToArray();
            string overflow = TestSupport.WriteMidi(folder, "chord.mid", chord);
            string missing = Path.Combine(folder, "missing.mid");

            int openFiles = TestSupport.OpenFileCount(folder);
            Assert.Null(TestSupport.Convert(text));
            Assert.Null(TestSupport.Convert(cutShort));
            Assert.Null(TestSupport.Convert(overflow));
            Assert.Null(TestSupport.Convert(missing));
            Assert.Null(TestSupport.Convert(formatOne));
            Assert.Equal(openFiles, TestSupport.OpenFileCount(folder));
        }

        [Fact]
        public void ReadsVariableLengthNumbersAndRunningStatus()
        {
            byte[] bytes = { 0x81, 0x00, 0xFF, 0x7F, 0xFF, 0xFF, 0xFF, 0x7F, 0x00, 0xC0, 0x05, 0x81, 0x48, 0x06 };
            tMtrkHeader* track = Module1.TrackInit((tMtrkHeader*)Module1.@new((uint)sizeof(tMtrkHeader)));
            fixed (byte* data = bytes)
            {
                track->pucTrack = (sbyte*)data;
                track->dwTrackLength = bytes.Length;
                // The expected values are the first ten bytes read as variable-length numbers:
                // 0x81 0x00 is 128, 0xFF 0x7F is 127 * 128 + 127 = 16383, and four bytes ending in
                // 0x7F give 0x0FFFFFFF.
                Assert.Equal(128u, Module1.hv(track));
                Assert.Equal(16383u, Module1.hv(track));
                Assert.Equal(0x0FFFFFFFu, Module1.hv(track));

                Assert.True(Module1.TrackReadEvent(track));
                Assert.Equal(0u, Module1.TrackGetDeltaTime(track));
                Assert.False(Module1.TrackIsRunningStatus(track));
                // 2 counts the status 0xC0 and its data byte 0x05; the running-status event below
                // counts only its data byte.
                Assert.Equal(2u, Module1.TrackGetEventLength(track, tMtrkHeader.tMtrkEventType.MIDIEV));

                // One data byte after a program change keeps its status.
                Assert.True(Module1.TrackReadEvent(track));
                // 0x81 0x48 is 128 + 72 = 200.
                Assert.Equal(200u, Module1.TrackGetDeltaTime(track));
                Assert.True(Module1.TrackIsRunningStatus(track));
                Assert.Equal(0xC0, Module1.TrackGetEvent(track));
                Assert.Equal(1u, Module1.TrackGetEventLength(track, tMtrkHeader.tMtrkEventType.MIDIEV));
                Assert.Equal(6, *Module1.TrackGetMidiEventData(track, tMtrkHeader.tMtrkEventType.MIDIEV));
                // The track's bytes are the pinned managed array, so the pointer is cleared before
                // the fixed block ends and before TrackFree.
                track->pucTrack = null;
            }
            Module1.TrackFree(track);
            Module1.delete(track);
        }
    }
}
