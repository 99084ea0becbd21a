/*
 * Lets the user pick one MIDI input and one MIDI output device from two drop-down lists. The
 * caller fills both lists with port names and presets the chosen indexes with SetDevices before
 * showing the form. Load selects those indexes, user choices overwrite them, and the caller reads
 * them back afterwards.
 */
namespace DordaRo
{
    using System;
    using System.Drawing;
    using System.ComponentModel;
    using System.Windows.Forms;

    public class MidiDeviceSelect : System.Windows.Forms.Form
    {
        private ComboBox MIDIDeviceCB;
        private int iOutDeviceChosen, iInDeviceChosen;
        private System.Windows.Forms.Label label1;
        public System.Windows.Forms.Button OKButton;
        private ComboBox MIDIInCB;
        private Label MIDI_INPUT_DEVICE;

        private System.ComponentModel.Container components;
        
        public MidiDeviceSelect()
        {
            InitializeComponent();

        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( MidiDeviceSelect ) );
            this.MIDIDeviceCB = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.OKButton = new System.Windows.Forms.Button();
            this.MIDIInCB = new System.Windows.Forms.ComboBox();
            this.MIDI_INPUT_DEVICE = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // MIDIDeviceCB
            // 
            this.MIDIDeviceCB.FormattingEnabled = true;
            this.MIDIDeviceCB.Location = new System.Drawing.Point( 12, 90 );
            this.MIDIDeviceCB.Name = "MIDIDeviceCB";
            this.MIDIDeviceCB.Size = new System.Drawing.Size( 251, 21 );
            this.MIDIDeviceCB.TabIndex = 0;
            this.MIDIDeviceCB.SelectionChangeCommitted += new System.EventHandler( this.MIDIDeviceCB_SelectionChangeCommitted );
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point( 9, 74 );
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size( 102, 13 );
            this.label1.TabIndex = 1;
            this.label1.Text = "MIDI Output Device";
            this.label1.Click += new System.EventHandler( this.label1_Click );
            // 
            // OKButton
            // 
            this.OKButton.Location = new System.Drawing.Point( 71, 131 );
            this.OKButton.Name = "OKButton";
            this.OKButton.Size = new System.Drawing.Size( 113, 26 );
            this.OKButton.TabIndex = 2;
            this.OKButton.Text = "OK";
            this.OKButton.UseVisualStyleBackColor = true;
            this.OKButton.Click += new System.EventHandler( this.OKButton_Click );
            // 
            // MIDIInCB
            // 
            this.MIDIInCB.FormattingEnabled = true;
            this.MIDIInCB.Location = new System.Drawing.Point( 12, 38 );
            this.MIDIInCB.Name = "MIDIInCB";
            this.MIDIInCB.Size = new System.Drawing.Size( 250, 21 );
            this.MIDIInCB.TabIndex = 3;
            this.MIDIInCB.SelectionChangeCommitted += new System.EventHandler( this.MIDIInCB_SelectionChangeCommitted );
            this.MIDIInCB.Click += new System.EventHandler( this.MIDIInCB_Click );
            // 
            // MIDI_INPUT_DEVICE
            // 
            this.MIDI_INPUT_DEVICE.AutoSize = true;
            this.MIDI_INPUT_DEVICE.Location = new System.Drawing.Point( 9, 22 );
            this.MIDI_INPUT_DEVICE.Name = "MIDI_INPUT_DEVICE";
            this.MIDI_INPUT_DEVICE.Size = new System.Drawing.Size( 94, 13 );
            this.MIDI_INPUT_DEVICE.TabIndex = 4;
            this.MIDI_INPUT_DEVICE.Text = "MIDI Input Device";
            // 
            // MidiDeviceSelect
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size( 270, 169 );
            this.Controls.Add( this.MIDI_INPUT_DEVICE );
            this.Controls.Add( this.MIDIInCB );
            this.Controls.Add( this.OKButton );
            this.Controls.Add( this.label1 );
            this.Controls.Add( this.MIDIDeviceCB );
            this.Icon = ( (System.Drawing.Icon)( resources.GetObject( "$this.Icon" ) ) );
            this.Name = "MidiDeviceSelect";
            this.Text = "Midi Device Select";
            this.Load += new System.EventHandler( this.MidiDeviceSelect_Load );
            this.ResumeLayout( false );
            this.PerformLayout();
        }

        private void label1_Click( object sender, EventArgs e )
        {

        }

        /// <summary>
        /// SelectedIndex throws if the index is out of range for the items, so both lists must be
        /// filled before the form is shown.
        /// </summary>
        private void MidiDeviceSelect_Load( object sender, EventArgs e )
        {
	        MIDIInCB.SelectedIndex  = iInDeviceChosen;
			MIDIDeviceCB.SelectedIndex = iOutDeviceChosen;
        }

        public void FillOutDeviceList(string Portname) 
        {
		    MIDIDeviceCB.Items.Add(Portname);
	    }


        public void FillInDeviceList(string Portname) 
        {
		    MIDIInCB.Items.Add(Portname);
	    }

        private void OKButton_Click( object sender, EventArgs e )
        {

        }

        /// <summary>
        /// Returns the index the user committed, or the one given to SetDevices if the user made no
        /// change.
        /// </summary>
        public int InDeviceChosen() 
        {
            int temp = iInDeviceChosen;
            return(temp);
        }

        public int OutDeviceChosen() 
        {
            int temp = iOutDeviceChosen;
            return(temp);
        }

        /// <summary>
        /// SelectionChangeCommitted fires only for user changes, so the selection made in Load does
        /// not run this.
        /// </summary>
        private void MIDIDeviceCB_SelectionChangeCommitted( object sender, EventArgs e )
        {
            iOutDeviceChosen = MIDIDeviceCB.SelectedIndex;
        }

        private void MIDIInCB_Click( object sender, EventArgs e )
        {
        }

        private void MIDIInCB_SelectionChangeCommitted( object sender, EventArgs e )
        {
            iInDeviceChosen = MIDIInCB.SelectedIndex;
        }

        public void SetDevices( int iSelectedInport, int iSelectedOutport )
        {
            iInDeviceChosen = iSelectedInport;
            iOutDeviceChosen = iSelectedOutport;
        }

        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }
    }
}
