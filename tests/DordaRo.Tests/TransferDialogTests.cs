/*
 * Drives the song window's transfer button end to end: a window is built with MIDI songs, some are
 * checked, and the progress dialog opened by the click is watched until it closes. Files reaching
 * the device are read from the folder named by MIDI_STANDIN_DEVICE_DIR, so each test points that
 * variable at a fresh folder before the window exists. One test checks that only the checked songs
 * are sent, in list order and byte for byte. The other checks that a missing song selection or a
 * missing output port gives an error dialog and writes nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DordaRo.Tests
{
    public class TransferDialogTests
    {
        [Fact]
        public void TransfersTheCheckedSongsInOrder()
        {
            string device = TestSupport.NewFolder();
            Environment.SetEnvironmentVariable("MIDI_STANDIN_DEVICE_DIR", device);
            using (Form1 form = SongListTests.WindowWithSongs(out string[] songs, 3))
            {
                form.iTimeBetweenPackets = 5;
                CheckedListBox list = TestSupport.Field<CheckedListBox>(form, "MIDI_SONG_LIST");
                // Items 0 and 2 are checked and item 1 is left out, so the transfer must skip a
                // song and still keep list order.
                list.SetItemChecked(0, true);
                list.SetItemChecked(2, true);
                string[] sent = null;
                string status = null;

                // CloseDialogs clicks the button and hands each dialog to the callback, which
                // captures the dialog's file list and status text and returns true only once the
                // ProgressBarUpdater timer has stopped.
                var closed = TestSupport.CloseDialogs(TestSupport.Field<Button>(form, "LOAD_SONGS_TO_DEC").PerformClick, dialog =>
                {
                    sent = TestSupport.Field<string[]>(dialog, "asX10FileNames");
                    status = TestSupport.Field<Label>(dialog, "LFDDebugText").Text;
                    return !TestSupport.Field<Timer>(dialog, "ProgressBarUpdater").Enabled;
                });

                Assert.Equal(new[] { "Loading Files ..." }, closed);
                Assert.Equal(new[] { songs[0] + "x10", songs[2] + "x10" }, sent);
                // GetFiles promises no order, so the names are sorted before they are compared.
                Assert.Equal(new[] { "song1.midx10", "song3.midx10" }, Directory.GetFiles(device).Select(Path.GetFileName).OrderBy(name => name));
                Assert.Equal(File.ReadAllBytes(sent[0]), File.ReadAllBytes(Path.Combine(device, "song1.midx10")));
                Assert.Equal(File.ReadAllBytes(sent[1]), File.ReadAllBytes(Path.Combine(device, "song3.midx10")));
                Assert.Equal("All songs transferred", status);
            }
        }

        [Fact]
        public void SendsNothingWithoutCheckedSongsOrDevices()
        {
            string device = TestSupport.NewFolder();
            Environment.SetEnvironmentVariable("MIDI_STANDIN_DEVICE_DIR", device);
            using (Form1 form = SongListTests.WindowWithSongs(out _, 2))
            {
                Button transfer = TestSupport.Field<Button>(form, "LOAD_SONGS_TO_DEC");
                Assert.Equal(new[] { "Error..." }, TestSupport.CloseDialogs(transfer.PerformClick));

                TestSupport.Field<CheckedListBox>(form, "MIDI_SONG_LIST").SetItemChecked(0, true);
                // iSelectedOutPort is private, so reflection sets it to -1 while a song is
                // checked, to test the no-port case on its own.
                form.GetType().GetField("iSelectedOutPort", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(form, -1);
                Assert.Equal(new[] { "Error..." }, TestSupport.CloseDialogs(transfer.PerformClick));
            }
            Assert.Empty(Directory.GetFiles(device));
        }
    }
}
