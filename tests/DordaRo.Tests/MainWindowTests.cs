using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace DordaRo.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void StartShowsTheSavedDevices()
        {
            using (Form1 form = TestSupport.StartMainWindow(0, 0))
            {
                Assert.Equal("Stand-in MIDI In", TestSupport.Field<Label>(form, "SelectedInDeviceLabel").Text);
                Assert.Equal("Stand-in MIDI Out", TestSupport.Field<Label>(form, "SelectedOutDeviceLabel").Text);
            }
        }

        [Fact]
        public void SavedPortThatIsNotThereCountsAsNone()
        {
            using (Form1 form = TestSupport.StartMainWindow(3, -1))
            {
                Assert.Equal("Invalid Device", TestSupport.Field<Label>(form, "SelectedInDeviceLabel").Text);
                Assert.Equal(-1, TestSupport.Field<int>(form, "iSelectedInPort"));
                Assert.Equal("Invalid Device", TestSupport.Field<Label>(form, "SelectedOutDeviceLabel").Text);
            }
        }

        [Fact]
        public void MidiDevicesSavesTheChosenDevices()
        {
            using (Form1 form = TestSupport.StartMainWindow(-1, -1))
            {
                // The callback runs on CloseDialogs' timer while the dialog is modal, so the
                // choices are made on the open dialog; returning true records its caption and
                // closes it after OK.
                TestSupport.CloseDialogs(() => TestSupport.Call(form, "midiDevicesToolStripMenuItem_Click", null, EventArgs.Empty), dialog =>
                {
                    TestSupport.Field<ComboBox>(dialog, "MIDIInCB").SelectedIndex = 0;
                    TestSupport.Call(dialog, "MIDIInCB_SelectionChangeCommitted", null, EventArgs.Empty);
                    TestSupport.Field<ComboBox>(dialog, "MIDIDeviceCB").SelectedIndex = 0;
                    TestSupport.Call(dialog, "MIDIDeviceCB_SelectionChangeCommitted", null, EventArgs.Empty);
                    ((MidiDeviceSelect)dialog).OKButton.PerformClick();
                    return true;
                });
                // appPath is the settings file the window wrote to; deleting it keeps it out of
                // later tests.
                string settings = TestSupport.Field<string>(form, "appPath");
                Assert.Equal(new[] { "MIDIINPORT=0", "MIDIOUTPORT=0" }, File.ReadAllLines(settings));
                File.Delete(settings);
                Assert.Equal("Stand-in MIDI In", TestSupport.Field<Label>(form, "SelectedInDeviceLabel").Text);
                Assert.Equal("Stand-in MIDI Out", TestSupport.Field<Label>(form, "SelectedOutDeviceLabel").Text);
            }
        }

        [Fact]
        public void AdvancedOptionsKeepsTheTypedValuesOnOK()
        {
            using (Form1 form = TestSupport.StartMainWindow(0, 0))
            {
                TestSupport.CloseDialogs(() => TestSupport.Call(form, "advancedOptionsToolStripMenuItem_Click", null, EventArgs.Empty), dialog =>
                {
                    TestSupport.Field<CheckBox>(dialog, "EnableBlindTransfer").Checked = true;
                    TestSupport.Field<TextBox>(dialog, "TimeBetweenSongs").Text = "200";
                    TestSupport.Field<TextBox>(dialog, "TimeBetweenPackets").Text = "40";
                    TestSupport.Field<TextBox>(dialog, "TimeOut").Text = "500";
                    ((DebugWindow)dialog).DWOK.PerformClick();
                    return true;
                });
                Assert.Equal(200, form.iTimeBetweenSongs);
                Assert.Equal(40, form.iTimeBetweenPackets);
                Assert.Equal(500, form.iTimeOut);
                Assert.True(TestSupport.Field<bool>(form, "bBlindTransferEnabled"));

                // Reopened with blind transfer on, text that isn't a number keeps the values.
                TestSupport.CloseDialogs(() => TestSupport.Call(form, "advancedOptionsToolStripMenuItem_Click", null, EventArgs.Empty), dialog =>
                {
                    TestSupport.Field<TextBox>(dialog, "TimeBetweenSongs").Text = "";
                    TestSupport.Field<TextBox>(dialog, "TimeOut").Text = "5x";
                    ((DebugWindow)dialog).DWOK.PerformClick();
                    return true;
                });
                // The blank songs box and "5x" in the timeout box change nothing, and the packet
                // pause stays 40 as well.
                Assert.Equal(200, form.iTimeBetweenSongs);
                Assert.Equal(40, form.iTimeBetweenPackets);
                Assert.Equal(500, form.iTimeOut);
            }
        }

        [Fact]
        public void AboutShowsTheNameAndVersion()
        {
            using (Form1 form = TestSupport.StartMainWindow(0, 0))
            {
                string text = null;
                var closed = TestSupport.CloseDialogs(() => TestSupport.Call(form, "aboutToolStripMenuItem_Click", null, EventArgs.Empty), dialog =>
                {
                    text = TestSupport.Field<Label>(dialog, "AboutText").Text;
                    return true;
                });
                Assert.Equal(new[] { "About" }, closed);
                // Product name, a line break, then "Version " and the assembly version, as
                // AboutBox builds it.
                Assert.Equal("DordaRo" + Environment.NewLine + "Version 1.0.0.0", text);
            }
        }
    }
}
