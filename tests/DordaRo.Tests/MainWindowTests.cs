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
    }
}
