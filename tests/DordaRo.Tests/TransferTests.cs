/*
 * Exercises the packet transfer state machine directly through raw X10FileTransfer pointers: a
 * MIDI file is converted, a transfer is created on it, and TestSupport steps it either to a named
 * state or to its end. Device replies are injected as SysEx messages through TestSupport.Receive,
 * so a test can answer with a resend request, a cancel, or nothing at all. The checks cover
 * whole-file delivery, resending a packet, cancel and timeout, a run with no input buffers, an
 * output port that is already in use, and which incoming bytes the parser accepts as a handshake.
 * Each transfer is released with TestSupport.Free.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using b;

namespace DordaRo.Tests
{
    public unsafe class TransferTests
    {
        /// <summary>A converted song of several packets, and the folder the stand-in device writes to.</summary>
        internal static string ConvertedSong(out string deviceFolder)
        {
            string folder = TestSupport.NewFolder();
            deviceFolder = TestSupport.NewFolder();
            Environment.SetEnvironmentVariable("MIDI_STANDIN_DEVICE_DIR", deviceFolder);
            // Each of the 60 events is a delta time of 0x10 followed by a note-on for key i at
            // velocity 0x40, and the trailing 00 FF 2F 00 is the end-of-track meta event, which
            // makes the song long enough to need several data packets.
            byte[] notes = Enumerable.Range(0, 60).SelectMany(i => new byte[] { 0x10, 0x90, (byte)i, 0x40 })
                .Concat(new byte[] { 0x00, 0xFF, 0x2F, 0x00 }).ToArray();
            return TestSupport.Convert(TestSupport.WriteMidi(folder, "notes.mid", notes));
        }

        [Fact]
        public void SendsASongThatTheDeviceReceivesWhole()
        {
            string song = ConvertedSong(out string device);
            X10FileTransfer* transfer = TestSupport.NewTransfer(song);

            Assert.Equal(tX10State.Done, TestSupport.Run(transfer));
            // Reaching Done is not enough on its own, because the device folder must also hold a
            // byte-identical copy of the converted file.
            Assert.Equal(File.ReadAllBytes(song), File.ReadAllBytes(Path.Combine(device, "notes.midx10")));
            Assert.Equal(6, transfer->uiTotalPackets); // header, 4 data packets, end of file
            Assert.Equal(tMIDIInPortState.Closed, Module1.ay);
            Assert.Equal(tMIDIOutPortState.Closed, Module1.ba);
            TestSupport.Free(transfer);
        }

        [Fact]
        public void SendsTheSamePacketAgainAfterANak()
        {
            X10FileTransfer* transfer = TestSupport.NewTransfer(ConvertedSong(out _));
            TestSupport.RunTo(transfer, tX10State.SendPacket);
            // Copies the first 137 bytes of the packet buffer while the first packet waits in
            // SendPacket, and TransferStep then moves the transfer past that state.
            byte[] packet = new byte[137];
            System.Runtime.InteropServices.Marshal.Copy((IntPtr)transfer->hFirstUpdateHeader, packet, 0, packet.Length);
            Module1.TransferStep(transfer);

            // A reply with 0x7E as its fourth byte brings the transfer back to SendPacket with the
            // same bytes, and the sent count stays at 1, so the rejected packet is resent rather
            // than skipped.
            TestSupport.Receive(0xF0, 0x7E, 0x42, 0x7E, 0x01, 0xF7);
            TestSupport.RunTo(transfer, tX10State.SendPacket);
            byte[] again = new byte[137];
            System.Runtime.InteropServices.Marshal.Copy((IntPtr)transfer->hFirstUpdateHeader, again, 0, again.Length);
            Assert.Equal(packet, again);
            Assert.Equal(1, transfer->uiPacketsSent);
            Assert.Equal(tX10State.Done, TestSupport.Run(transfer));
            TestSupport.Free(transfer);
        }

        [Fact]
        public void CancelAndTimeOutEndWithThePortsClosed()
        {
            string song = ConvertedSong(out _);
            X10FileTransfer* cancelled = TestSupport.NewTransfer(song);
            TestSupport.RunTo(cancelled, tX10State.WaitResponse);
            // Sent while the transfer waits for an answer, a reply with 0x7D as its fourth byte
            // ends the run as Cancelled.
            TestSupport.Receive(0xF0, 0x7E, 0x42, 0x7D, 0x00, 0xF7);
            Assert.Equal(tX10State.Cancelled, TestSupport.Run(cancelled));
            Assert.Equal(tMIDIInPortState.Closed, Module1.ay);
            Assert.Equal(tMIDIOutPortState.Closed, Module1.ba);
            TestSupport.Free(cancelled);

            X10FileTransfer* unanswered = TestSupport.NewTransfer(song, 3);
            TestSupport.RunTo(unanswered, tX10State.WaitResponse);
            // Receive with no bytes delivers no answer, so this second transfer, created with 3 as
            // its extra argument, ends TimedOut, and the same closed-port checks follow.
            TestSupport.Receive();
            Assert.Equal(tX10State.TimedOut, TestSupport.Run(unanswered));
            Assert.Equal(tMIDIInPortState.Closed, Module1.ay);
            Assert.Equal(tMIDIOutPortState.Closed, Module1.ba);
            TestSupport.Free(unanswered);
        }

        [Fact]
        public void BlindTransferGoesOnWithoutAnswers()
        {
            string song = ConvertedSong(out string device);
            X10FileTransfer* transfer = TestSupport.NewTransfer(song);
            // With bAckPacketReady set to 1 and no input buffers, the run must still reach Done
            // and write the whole file, so the transfer goes on without reading any answer.
            transfer->bAckPacketReady = 1;
            transfer->uiMidiInNumberOfBuffers = 0; // no buffer takes the device's answers

            Assert.Equal(tX10State.Done, TestSupport.Run(transfer));
            Assert.Equal(File.ReadAllBytes(song), File.ReadAllBytes(Path.Combine(device, "notes.midx10")));
            TestSupport.Free(transfer);
        }

        [Fact]
        public void APortThatCannotOpenEndsInError()
        {
            HMIDIOUT__* other;
            // midiOutOpen returns 0 on success, and holding output port 0 open here makes the
            // transfer's own open fail, so it ends in Error; the port is closed afterwards so that
            // later tests can open it.
            Assert.Equal(0u, Module1.midiOutOpen(&other, 0, null, null, 0));
            X10FileTransfer* transfer = TestSupport.NewTransfer(ConvertedSong(out _));

            Assert.Equal(tX10State.Error, TestSupport.Run(transfer));
            Assert.Equal(tMIDIInPortState.Closed, Module1.ay);
            Assert.Equal(0u, Module1.midiOutClose(other));
            TestSupport.Free(transfer);
        }

        [Fact]
        public void TakesOnlyHandshakeMessages()
        {
            X10FileTransfer* transfer = TestSupport.NewTransfer("none");
            // The parse helper writes the bytes into pucRXBuf, sets iRXBufOffset to their length,
            // and returns whether TransferParseInput found a handshake.
            Func<byte[], bool> parse = bytes =>
            {
                System.Runtime.InteropServices.Marshal.Copy(bytes, 0, (IntPtr)transfer->pucRXBuf, bytes.Length);
                transfer->iRXBufOffset = bytes.Length;
                return Module1.TransferParseInput(transfer);
            };
            Assert.False(parse(new byte[] { 0xF0, 0x7E, 0x05, 0x7F, 0x00, 0xF7 })); // another device
            Assert.False(parse(new byte[] { 0xF0, 0x43, 0x42, 0x7F, 0x00, 0xF7 })); // not universal
            Assert.False(parse(new byte[] { 0xF0, 0x7E, 0x42, 0x7F, 0x00, 0x00 })); // no end
            // The stray 0x7F before F0 is passed over and device byte 0x00 is accepted, so the
            // message yields response 0x7D from its fourth byte and index 3 from its fifth.
            Assert.True(parse(new byte[] { 0x7F, 0xF0, 0x7E, 0x00, 0x7D, 0x03, 0xF7 }));
            Assert.Equal(0x7D, Module1.TransferGetResponse(transfer));
            Assert.Equal(3, Module1.TransferGetResponseIndex(transfer));
            TestSupport.Free(transfer);
        }
    }
}
