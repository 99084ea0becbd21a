/*
 * A window with one multiline, vertically scrolling text box, exposed publicly so LoadFileDialog
 * can append hex dumps of received MIDI bytes; the window has no logic of its own.
 */
namespace DordaRo
{
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class MidiInPortView : System.Windows.Forms.Form
    {
        public TextBox MidiInText;
        private System.ComponentModel.Container components = null;

        public MidiInPortView()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.MidiInText = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // MidiInText
            // 
            this.MidiInText.Location = new System.Drawing.Point(12, 6);
            this.MidiInText.Multiline = true;
            this.MidiInText.Name = "MidiInText";
            this.MidiInText.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.MidiInText.Size = new System.Drawing.Size(648, 370);
            this.MidiInText.TabIndex = 0;
            // 
            // MidiInPortView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(672, 388);
            this.Controls.Add(this.MidiInText);
            this.Name = "MidiInPortView";
            this.Text = "MidiInPortView";
            this.ResumeLayout(false);
            this.PerformLayout();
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
