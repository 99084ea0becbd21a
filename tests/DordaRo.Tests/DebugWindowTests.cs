using System;
using System.Windows.Forms;
using Xunit;

namespace DordaRo.Tests
{
    public class DebugWindowTests
    {
        [Fact]
        public void UnlockIsAcknowledgedThroughTheChosenPorts()
        {
            using (var window = new DebugWindow())
            {
                window.SetVars(100, 50, 300, false, 0, 0);
                // Text that isn't a number in this box does not stop the unlock.
                TestSupport.Field<TextBox>(window, "SizeOfMIDIInBufferTextBox").Text = "x";
                Assert.Equal(new[] { "Done" }, TestSupport.CloseDialogs(() => TestSupport.Call(window, "Unlock_Button_Click", null, EventArgs.Empty)));
                Assert.Equal(tMIDIInPortState.Closed, Module1.ay);
                Assert.Equal(tMIDIOutPortState.Closed, Module1.ba);

                window.SetVars(100, 50, 300, false, -1, 0);
                // With -1 as the fifth argument, the unlock reports an error.
                Assert.Equal(new[] { "Error..." }, TestSupport.CloseDialogs(() => TestSupport.Call(window, "Unlock_Button_Click", null, EventArgs.Empty)));
            }
        }

        /// <summary>
        /// A pause from 5 to 150 is kept. Outside that range, or with blind transfer on, 25 stays
        /// and one message is shown.
        /// </summary>
        [Theory]
        [InlineData("4", false, 25, true)]
        [InlineData("5", false, 5, false)]
        [InlineData("150", false, 150, false)]
        [InlineData("151", false, 25, true)]
        [InlineData("10", true, 25, true)]
        public void PacketPauseIsKeptFrom5To150(string pause, bool blind, int kept, bool refused)
        {
            using (var window = new DebugWindow())
            {
                TestSupport.Field<CheckBox>(window, "EnableBlindTransfer").Checked = blind;
                TestSupport.Field<TextBox>(window, "TimeBetweenPackets").Text = pause;
                var messages = TestSupport.CloseDialogs(() => TestSupport.Call(window, "DWOK_Click", null, EventArgs.Empty));
                Assert.Equal(kept, window.iTimeBetweenPackets);
                Assert.Equal(refused, messages.Count == 1);
            }
        }
    }
}
