/*
 * A fixed-size dialog that shows the product name and, on the next line, this class's assembly
 * version; OK is its accept button.
 */
namespace DordaRo
{
    using System.Windows.Forms;

    /// <summary>
    /// File, About: the program's name and version as its assembly holds them.
    /// </summary>
    public class AboutBox : System.Windows.Forms.Form
    {
        private Label AboutText;
        public Button AboutOK;

        public AboutBox()
        {
            InitializeComponent();
            AboutText.Text = Application.ProductName + System.Environment.NewLine + "Version " + typeof( AboutBox ).Assembly.GetName().Version;
        }

        private void InitializeComponent()
        {
            this.AboutText = new System.Windows.Forms.Label();
            this.AboutOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // AboutText
            // 
            this.AboutText.Location = new System.Drawing.Point( 12, 12 );
            this.AboutText.Name = "AboutText";
            this.AboutText.Size = new System.Drawing.Size( 246, 40 );
            this.AboutText.TabIndex = 1;
            // 
            // AboutOK
            // 
            this.AboutOK.Location = new System.Drawing.Point( 91, 60 );
            this.AboutOK.Name = "AboutOK";
            this.AboutOK.Size = new System.Drawing.Size( 88, 26 );
            this.AboutOK.TabIndex = 0;
            this.AboutOK.Text = "OK";
            this.AboutOK.UseVisualStyleBackColor = true;
            // 
            // AboutBox
            // 
            this.AcceptButton = this.AboutOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size( 270, 98 );
            this.Controls.Add( this.AboutText );
            this.Controls.Add( this.AboutOK );
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutBox";
            this.Text = "About";
            this.ResumeLayout( false );
        }
    }
}
