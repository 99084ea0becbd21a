/*
 * Holds the transfer pacing settings and sends single lock or unlock commands to the device. The
 * owner calls SetVars to fill the public fields and text boxes, shows the dialog, and reads the
 * public fields back after OK, which parses the boxes and corrects the packet pause. Checking
 * blind transfer resets the packet pause box to 25, so SetVars sets the check box before the text.
 * Each song button builds a transfer record, opens the chosen in and out ports, and sends a
 * command header. It then polls the in port for an answer up to the time-out, frees the record and
 * reports the outcome.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;

namespace DordaRo
{
	/// <summary>
	/// Dialog for the advanced transfer options.
	/// </summary>
	public partial class DebugWindow : System.Windows.Forms.Form
	{
		//The User Controls
		private System.Windows.Forms.TextBox TimeBetweenSongs;
		private System.Windows.Forms.TextBox TimeBetweenPackets;
		private System.Windows.Forms.CheckBox EnableDebugText;
        private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox TimeOut;
		private System.Windows.Forms.Label Lable3;
		public System.Windows.Forms.Button DWOK;
		private System.Windows.Forms.CheckBox EnableMIDIInWindow;
		private System.Windows.Forms.CheckBox EnableBlindTransfer;
		private System.Windows.Forms.TextBox NumberOfMIDIInBuffersTextBox;
		private System.Windows.Forms.TextBox SizeOfMIDIInBufferTextBox;
		private System.Windows.Forms.Label NumberOfBuffers;
		private System.Windows.Forms.Label SizeOfMidiInBuffer;
		private System.Windows.Forms.Button Unlock_Button;
		private System.Windows.Forms.Button LockDefaults;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		//Variables to hold the settings (and to return)
		public int iTimeBetweenSongs;
		/// <summary>
		/// Milliseconds. OK keeps the packet pause within 5 to 150, and at least 25 when blind
		/// transfer is checked.
		/// </summary>
		public int iTimeBetweenPackets;
		public int iTimeOut;
		public bool bDebugEnabled;
		public bool bMidiInWindow;
		public bool bBlindTransfer;
		/// <summary>
		/// Port indices come from the owner through SetVars. An out port of -1 makes SendCommand
		/// stop before it allocates anything.
		/// </summary>
		public int iSelectedInPort;
		public int iSelectedOutPort;



		public DebugWindow()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DebugWindow));
			this.TimeBetweenSongs = new System.Windows.Forms.TextBox();
			this.TimeBetweenPackets = new System.Windows.Forms.TextBox();
			this.EnableDebugText = new System.Windows.Forms.CheckBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.TimeOut = new System.Windows.Forms.TextBox();
			this.Lable3 = new System.Windows.Forms.Label();
			this.DWOK = new System.Windows.Forms.Button();
			this.EnableMIDIInWindow = new System.Windows.Forms.CheckBox();
			this.EnableBlindTransfer = new System.Windows.Forms.CheckBox();
			this.NumberOfMIDIInBuffersTextBox = new System.Windows.Forms.TextBox();
			this.SizeOfMIDIInBufferTextBox = new System.Windows.Forms.TextBox();
			this.NumberOfBuffers = new System.Windows.Forms.Label();
			this.SizeOfMidiInBuffer = new System.Windows.Forms.Label();
			this.Unlock_Button = new System.Windows.Forms.Button();
			this.LockDefaults = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// TimeBetweenSongs
			// 
			this.TimeBetweenSongs.Location = new System.Drawing.Point(144, 4);
			this.TimeBetweenSongs.Name = "TimeBetweenSongs";
			this.TimeBetweenSongs.Size = new System.Drawing.Size(55, 20);
			this.TimeBetweenSongs.TabIndex = 1;
			this.TimeBetweenSongs.Text = "100";
			// 
			// TimeBetweenPackets
			// 
			this.TimeBetweenPackets.Location = new System.Drawing.Point(144, 24);
			this.TimeBetweenPackets.Name = "TimeBetweenPackets";
			this.TimeBetweenPackets.Size = new System.Drawing.Size(55, 20);
			this.TimeBetweenPackets.TabIndex = 2;
			this.TimeBetweenPackets.Text = "50";
			// 
			// EnableDebugText
			// 
			this.EnableDebugText.AutoSize = true;
			this.EnableDebugText.Enabled = false;
			this.EnableDebugText.Location = new System.Drawing.Point(11, 126);
			this.EnableDebugText.Name = "EnableDebugText";
			this.EnableDebugText.Size = new System.Drawing.Size(149, 17);
			this.EnableDebugText.TabIndex = 10;
			this.EnableDebugText.TabStop = false;
			this.EnableDebugText.Text = "Enable Debug Information";
			this.EnableDebugText.UseVisualStyleBackColor = true;
			this.EnableDebugText.Visible = false;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 10);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(126, 13);
			this.label1.TabIndex = 3;
			this.label1.Text = "ms Between Song Sends";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(12, 29);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(107, 13);
			this.label2.TabIndex = 4;
			this.label2.Text = "ms Between Packets";
			// 
			// TimeOut
			// 
			this.TimeOut.Location = new System.Drawing.Point(144, 44);
			this.TimeOut.Name = "TimeOut";
			this.TimeOut.Size = new System.Drawing.Size(55, 20);
			this.TimeOut.TabIndex = 3;
			this.TimeOut.Text = "300";
			// 
			// Lable3
			// 
			this.Lable3.AutoSize = true;
			this.Lable3.Location = new System.Drawing.Point(12, 48);
			this.Lable3.Name = "Lable3";
			this.Lable3.Size = new System.Drawing.Size(87, 13);
			this.Lable3.TabIndex = 6;
			this.Lable3.Text = "Packet Time Out";
			// 
			// DWOK
			// 
			this.DWOK.Location = new System.Drawing.Point(244, 119);
			this.DWOK.Name = "DWOK";
			this.DWOK.Size = new System.Drawing.Size(127, 28);
			this.DWOK.TabIndex = 0;
			this.DWOK.Text = "OK";
			this.DWOK.UseVisualStyleBackColor = true;
			this.DWOK.Click += new System.EventHandler(this.DWOK_Click);
			// 
			// EnableMIDIInWindow
			// 
			this.EnableMIDIInWindow.AutoSize = true;
			this.EnableMIDIInWindow.Enabled = false;
			this.EnableMIDIInWindow.Location = new System.Drawing.Point(12, 110);
			this.EnableMIDIInWindow.Name = "EnableMIDIInWindow";
			this.EnableMIDIInWindow.Size = new System.Drawing.Size(135, 17);
			this.EnableMIDIInWindow.TabIndex = 8;
			this.EnableMIDIInWindow.TabStop = false;
			this.EnableMIDIInWindow.Text = "Enable MIDI In Monitor";
			this.EnableMIDIInWindow.UseVisualStyleBackColor = true;
			this.EnableMIDIInWindow.Visible = false;
			// 
			// EnableBlindTransfer
			// 
			this.EnableBlindTransfer.AutoSize = true;
			this.EnableBlindTransfer.Location = new System.Drawing.Point(244, 12);
			this.EnableBlindTransfer.Name = "EnableBlindTransfer";
			this.EnableBlindTransfer.Size = new System.Drawing.Size(127, 17);
			this.EnableBlindTransfer.TabIndex = 6;
			this.EnableBlindTransfer.Text = "Enable Blind Transfer";
			this.EnableBlindTransfer.UseVisualStyleBackColor = true;
			this.EnableBlindTransfer.CheckedChanged += new System.EventHandler(this.EnableBlindTransfer_CheckedChanged);
			// 
			// NumberOfMIDIInBuffersTextBox
			// 
			this.NumberOfMIDIInBuffersTextBox.Location = new System.Drawing.Point(144, 64);
			this.NumberOfMIDIInBuffersTextBox.Name = "NumberOfMIDIInBuffersTextBox";
			this.NumberOfMIDIInBuffersTextBox.Size = new System.Drawing.Size(55, 20);
			this.NumberOfMIDIInBuffersTextBox.TabIndex = 4;
			this.NumberOfMIDIInBuffersTextBox.Text = "32";
			// 
			// SizeOfMIDIInBufferTextBox
			// 
			this.SizeOfMIDIInBufferTextBox.Location = new System.Drawing.Point(144, 84);
			this.SizeOfMIDIInBufferTextBox.Name = "SizeOfMIDIInBufferTextBox";
			this.SizeOfMIDIInBufferTextBox.Size = new System.Drawing.Size(55, 20);
			this.SizeOfMIDIInBufferTextBox.TabIndex = 5;
			this.SizeOfMIDIInBufferTextBox.Text = "32";
			// 
			// NumberOfBuffers
			// 
			this.NumberOfBuffers.AutoSize = true;
			this.NumberOfBuffers.Location = new System.Drawing.Point(8, 67);
			this.NumberOfBuffers.Name = "NumberOfBuffers";
			this.NumberOfBuffers.Size = new System.Drawing.Size(130, 13);
			this.NumberOfBuffers.TabIndex = 12;
			this.NumberOfBuffers.Text = "Number of MIDI In Buffers";
			// 
			// SizeOfMidiInBuffer
			// 
			this.SizeOfMidiInBuffer.AutoSize = true;
			this.SizeOfMidiInBuffer.Location = new System.Drawing.Point(8, 86);
			this.SizeOfMidiInBuffer.Name = "SizeOfMidiInBuffer";
			this.SizeOfMidiInBuffer.Size = new System.Drawing.Size(110, 13);
			this.SizeOfMidiInBuffer.TabIndex = 13;
			this.SizeOfMidiInBuffer.Text = "Size Of MIDI In Buffer";
			// 
			// Unlock_Button
			// 
			this.Unlock_Button.Location = new System.Drawing.Point(244, 84);
			this.Unlock_Button.Name = "Unlock_Button";
			this.Unlock_Button.Size = new System.Drawing.Size(127, 30);
			this.Unlock_Button.TabIndex = 14;
			this.Unlock_Button.Text = "Unlock Default Songs";
			this.Unlock_Button.UseVisualStyleBackColor = true;
			this.Unlock_Button.Click += new System.EventHandler(this.Unlock_Button_Click);
			// 
			// LockDefaults
			// 
			this.LockDefaults.Enabled = false;
			this.LockDefaults.Location = new System.Drawing.Point(244, 48);
			this.LockDefaults.Name = "LockDefaults";
			this.LockDefaults.Size = new System.Drawing.Size(126, 31);
			this.LockDefaults.TabIndex = 15;
			this.LockDefaults.Text = "Lock Default Songs";
			this.LockDefaults.UseVisualStyleBackColor = true;
			this.LockDefaults.Visible = false;
			this.LockDefaults.Click += new System.EventHandler(this.LockDefaults_Click);
			// 
			// DebugWindow
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(375, 155);
			this.Controls.Add(this.LockDefaults);
			this.Controls.Add(this.Unlock_Button);
			this.Controls.Add(this.SizeOfMidiInBuffer);
			this.Controls.Add(this.NumberOfBuffers);
			this.Controls.Add(this.SizeOfMIDIInBufferTextBox);
			this.Controls.Add(this.NumberOfMIDIInBuffersTextBox);
			this.Controls.Add(this.EnableBlindTransfer);
			this.Controls.Add(this.EnableMIDIInWindow);
			this.Controls.Add(this.DWOK);
			this.Controls.Add(this.Lable3);
			this.Controls.Add(this.TimeOut);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.EnableDebugText);
			this.Controls.Add(this.TimeBetweenPackets);
			this.Controls.Add(this.TimeBetweenSongs);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "DebugWindow";
			this.Text = "Advanced Options";
			this.Load += new System.EventHandler(this.DebugWindow_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		private void DebugWindow_Load(object sender, System.EventArgs e)
		{

		}


		/// <summary>
		/// The parameters are, in order: song pause, packet pause, time-out, blind transfer flag,
		/// out port, in port. The out port comes before the in port.
		/// </summary>
		public void SetVars(int iTBS, int iTBP, int iTO, bool bBTE, int iSOP, int iSIP)
		{
			// Copies user input from MDI Form to local Variavles
			iSelectedInPort = iSIP;
			iSelectedOutPort = iSOP;
			// The check box goes first, since checking it resets the packet pause box.
			bBlindTransfer = bBTE;
			EnableBlindTransfer.Checked = bBlindTransfer;
			iTimeBetweenSongs = iTBS;				//Pace between song sends - ms
			TimeBetweenSongs.Text = System.Convert.ToString(iTimeBetweenSongs);
			iTimeBetweenPackets = iTBP;				//Pace between packets - ms
			TimeBetweenPackets.Text = System.Convert.ToString(iTimeBetweenPackets);
			iTimeOut = iTO;							//ms to wait before timing out packet sequence
			TimeOut.Text = System.Convert.ToString(iTimeOut);
		}

		private void DWOK_Click(object sender, System.EventArgs e)
		{
			//Copy the settings & Exit
			iTimeBetweenSongs = int.TryParse(TimeBetweenSongs.Text, out int iValue) ? iValue : iTimeBetweenSongs;
			// Text that isn't a whole number keeps the value that the dialog opened with.
			iTimeBetweenPackets	= int.TryParse(TimeBetweenPackets.Text, out iValue) ? iValue : iTimeBetweenPackets;
			// The debug and monitor boxes are hidden and disabled and never set here, so they keep
			// their designer state of unchecked.
			bDebugEnabled = EnableDebugText.Checked;
			bMidiInWindow = EnableMIDIInWindow.Checked;
			bBlindTransfer = EnableBlindTransfer.Checked;

			// Validate input
			if( iTimeBetweenPackets > 150 || iTimeBetweenPackets < 5 )
			{
				MessageBox.Show("Invalid Value for Time between packets, please choose a value between 5 and 150", "Error...");
				// Any value outside 5 to 150 falls back to 25, so both 200 and 3 end as 25.
				iTimeBetweenPackets = 25;
			}
			else if( bBlindTransfer && iTimeBetweenPackets < 25)
			{
				// This branch is only reached for values from 5 to 150, so blind transfer raises
				// the lower bound to 25. For example, 10 ms becomes 25.
				MessageBox.Show("Invalid value for time between packets - with blind transfer use no less than 25 ms");
				iTimeBetweenPackets = 25;
			}
			// The time-out is read after the packet checks and has no range check here. It sets
			// how long SendCommand waits for an answer.
			iTimeOut = int.TryParse(TimeOut.Text, out iValue) ? iValue : iTimeOut;
		}

		private void EnableBlindTransfer_CheckedChanged(object sender, System.EventArgs e)
		{
			// Runs on every change of the box, so unchecking also writes 25. The user can still
			// edit the text afterwards.
			TimeBetweenPackets.Text = System.Convert.ToString(25);
		}

		private void Unlock_Button_Click(object sender, System.EventArgs e)
		{
			SendCommand(tHeaderType.UnlockDefaults, "unlock the default songs");
		}

		private void LockDefaults_Click(object sender, System.EventArgs e)
		{
			SendCommand(tHeaderType.LockDefaults, "lock the default songs");
		}

		/// <summary>
		/// Sends the device one command through the chosen ports and tells whether it acknowledged it.
		/// </summary>
		private unsafe void SendCommand(tHeaderType HeaderType, string sCommand)
		{
			if(iSelectedOutPort == -1)
			{
				MessageBox.Show("Please choose a MIDI Out device first (Options, Midi Devices).", "Error...");
				return;
			}
			// The record is allocated at the size of X10FileTransfer and passed through
			// TransferInit. TransferFree and delete release it once the answer has been read.
			X10FileTransfer* ptTransfer = Module1.TransferInit((X10FileTransfer*)Module1.@new((uint)sizeof(X10FileTransfer)));
			// Text that isn't a whole number counts as the 32 that the boxes open with.
			ptTransfer->cMIDIInPort.iBufferSize = int.TryParse(SizeOfMIDIInBufferTextBox.Text, out int iValue) ? iValue : 32;
			ptTransfer->cMIDIInPort.iNumBuffers = int.TryParse(NumberOfMIDIInBuffersTextBox.Text, out iValue) ? iValue : 32;
			// Each later step runs only while uiResult is still 0. The first nonzero code skips
			// the rest and is the one that gets reported.
			uint uiResult = Module1.ez(&ptTransfer->cMIDIInPort, (uint)iSelectedInPort);
			if(uiResult == 0)
				uiResult = Module1.MidiOutPortOpen((cMIDIOutPort*)ptTransfer, (uint)iSelectedOutPort);
			if(uiResult == 0)
			{
				Module1.fv((cMIDIPort*)ptTransfer, HeaderType);
				uiResult = Module1.fl((cMIDIOutPort*)ptTransfer, (uint)iSelectedOutPort, ptTransfer->hFirstUpdateHeader);
			}
			// The answer is waited for as long as a transfer waits for one.
			bool bAnswered = false;
			// Each pass without waiting bytes sleeps 10 ms. With a 300 ms time-out, iWait runs
			// from 0 to 30, giving 31 checks. A pass that reads input also counts, so the wait can
			// end early.
			for(int iWait = 0; uiResult == 0 && !bAnswered && iWait <= iTimeOut / 10; iWait++)
			{
				if(Module1.MidiInPortBytesAvailable(&ptTransfer->cMIDIInPort) > 0)
				{
					Module1.je(ptTransfer);
					bAnswered = Module1.TransferParseInput(ptTransfer);
				}
				else
					Module1.Sleep(10);
			}
			// Only a parsed answer whose response equals 127 counts as an acknowledgement. No
			// answer within the time-out counts as not acknowledged.
			bool bAcknowledged = bAnswered && Module1.TransferGetResponse(ptTransfer) == 127;
			// The outcome is already held in locals, so the record is released before any message
			// box blocks.
			Module1.TransferFree(ptTransfer);
			Module1.delete(ptTransfer);
			if(uiResult != 0)
			{
				// midiOutGetErrorTextW writes the text for the code into this 256-character
				// buffer, and the text is shown as the error message.
				char* szError = stackalloc char[256];
				Module1.midiOutGetErrorTextW(uiResult, szError, 256);
				MessageBox.Show(new String(szError), "Error...");
			}
			else if(bAcknowledged)
				MessageBox.Show("The device acknowledged the command to " + sCommand + ".", "Done");
			else
				MessageBox.Show("The device did not acknowledge the command to " + sCommand + ".", "Error...");
		}
	}
}
