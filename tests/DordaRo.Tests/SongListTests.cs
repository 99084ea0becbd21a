/*
 * Checks the main window's song list as it is filled by drag-and-drop: Drop wraps paths in a
 * FileDrop DataObject and invokes the private MIDI_SONG_LIST_DragDrop handler directly. The list
 * shows file names, while asSongsInList keeps the full paths in the same order. The first test
 * expects .mid files to be taken whatever their case, a text file and a missing file to be
 * skipped, and a repeat drop of a listed song to add nothing. The second expects Remove to take
 * out only checked entries, to do nothing when none is checked, and to still work after a later
 * drop; Select All and Select None set every item.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DordaRo.Tests
{
    public class SongListTests
    {
        /// <summary>
        /// Each song is a copy of ConverterTests.Song in a fresh folder, named song1.mid upward,
        /// and all are dropped at once.
        /// </summary>
        internal static Form1 WindowWithSongs(out string[] songs, int count)
        {
            string folder = TestSupport.NewFolder();
            songs = Enumerable.Range(1, count)
                .Select(i => TestSupport.WriteMidi(folder, "song" + i + ".mid", ConverterTests.Song)).ToArray();
            Form1 form = TestSupport.StartMainWindow(0, 0);
            Drop(form, songs);
            return form;
        }

        internal static void Drop(Form1 form, params string[] files)
        {
            var data = new DataObject(DataFormats.FileDrop, files);
            TestSupport.Call(form, "MIDI_SONG_LIST_DragDrop", null, new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        }

        [Fact]
        public void LoadsEachMidiFileOnce()
        {
            string folder = TestSupport.NewFolder();
            string first = TestSupport.WriteMidi(folder, "first.mid", ConverterTests.Song);
            string second = TestSupport.WriteMidi(folder, "SECOND.MID", ConverterTests.Song);
            string text = Path.Combine(folder, "readme.txt");
            File.WriteAllText(text, "not a song");
            using (Form1 form = TestSupport.StartMainWindow(0, 0))
            {
                Drop(form, first, text, second);
                Drop(form, second, Path.Combine(folder, "gone.mid"));

                CheckedListBox list = TestSupport.Field<CheckedListBox>(form, "MIDI_SONG_LIST");
                Assert.Equal(new[] { "first.mid", "SECOND.MID" }, list.Items.Cast<string>());
                Assert.Equal(new[] { first, second }, TestSupport.Field<string[]>(form, "asSongsInList"));
            }
        }

        [Fact]
        public void RemovesExactlyTheCheckedSongs()
        {
            using (Form1 form = WindowWithSongs(out string[] songs, 4))
            {
                Button remove = TestSupport.Field<Button>(form, "REMOVE_SELECTED");
                CheckedListBox list = TestSupport.Field<CheckedListBox>(form, "MIDI_SONG_LIST");
                remove.PerformClick();
                Assert.Equal(songs, TestSupport.Field<string[]>(form, "asSongsInList"));

                list.SetItemChecked(1, true);
                list.SetItemChecked(3, true);
                remove.PerformClick();
                // Checking indexes 1 and 3 removes song2 and song4.
                Assert.Equal(new[] { "song1.mid", "song3.mid" }, list.Items.Cast<string>());
                Assert.Equal(new[] { songs[0], songs[2] }, TestSupport.Field<string[]>(form, "asSongsInList"));
                // After a removal, a song added and nothing checked.
                Drop(form, songs[3]);
                remove.PerformClick();
                Assert.Equal(new[] { songs[0], songs[2], songs[3] }, TestSupport.Field<string[]>(form, "asSongsInList"));

                TestSupport.Field<Button>(form, "SELECT_ALL_BUTTON").PerformClick();
                Assert.Equal(3, list.CheckedItems.Count);
                TestSupport.Field<Button>(form, "SELECT_NONE_BUTTON").PerformClick();
                Assert.Empty(list.CheckedItems);
            }
        }
    }
}
