/*
 * Sends a list of files to a MIDI device one after another, showing per-file and overall progress.
 * The caller sets the file lists, ports, timings and options through the public setters before the
 * form loads. On Load the form allocates text buffers and a native transfer object, starts the
 * first song and starts the timer. Each timer tick advances the transfer, refreshes the bars and
 * status labels, and either moves to the next song or stops on a final state. FormClosed releases
 * the buffers and the transfer object.
 */
namespace DordaRo
{
    using System;
    using System.Drawing;
    using System.ComponentModel;
    using System.Windows.Forms;
    using System.Runtime.InteropServices;

    public partial class LoadFileDialog : System.Windows.Forms.Form
    {
        private ProgressBar FileProgressBar;
        private ProgressBar OverallProgressBar;
        private Label FILE_PROGRESS;
        private Label OVERALL_PROGRESS;
        public  Button LFD_OK;
        public  Button LFD_Abort;
        /// <summary>
        /// Both lists are indexed by iCurrentSong: asFileNames only supplies the label text, and
        /// asX10FileNames supplies the path handed to the transfer, so both need at least
        /// iTotalFiles entries.
        /// </summary>
        private string[] asFileNames;
        private string[] asX10FileNames;
        private Timer ProgressBarUpdater;
        private int iTotalPackets, iPacketsSent;
        private Label LFDDebugText;
        private int iTotalFiles, iCurrentSong;
        /// <summary>
        /// These are used as timer intervals in milliseconds; the time-out is turned into a tick
        /// count on Load.
        /// </summary>
        private int iTimeBetweenSongs, iTimeBetweenPackets, iTimeOut;
        
        private bool bDebugEnabled;

        public MidiInPortView mipv;
        public bool bEnableInPortView;
        private Label HandShakeDebug;
        private string sHandShakeDebug;
        private IntPtr ipHandShakeDebug;
        private string sPortText;
        private IntPtr ipPortText;
        private string sLFDebugText;
        private IntPtr ipLFDebugText;
        private Label CurrentFileLabel;
        public bool bBlindTransferEnabled;
        public uint uiMidiInBlockSize;
        public uint uiMidiInNumberOfBuffers;
        private int iInPort, iOutPort;
        /// <summary>
        /// Allocated in LoadFileDialog_Load and released by FreeTransfer when the form closes;
        /// every tick reads and writes it directly.
        /// </summary>
        private unsafe X10FileTransfer* ptTransfer;
        private IntPtr ipX10FileName;

        private System.ComponentModel.IContainer components;

        public LoadFileDialog()
        {
            InitializeComponent();
            bEnableInPortView = false;
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( LoadFileDialog ) );
            this.components = new System.ComponentModel.Container();
            this.FileProgressBar = new System.Windows.Forms.ProgressBar();
            this.OverallProgressBar = new System.Windows.Forms.ProgressBar();
            this.FILE_PROGRESS = new System.Windows.Forms.Label();
            this.OVERALL_PROGRESS = new System.Windows.Forms.Label();
            this.LFD_OK = new System.Windows.Forms.Button();
            this.LFD_Abort = new System.Windows.Forms.Button();
            this.ProgressBarUpdater = new System.Windows.Forms.Timer( this.components );
            this.LFDDebugText = new System.Windows.Forms.Label();
            this.HandShakeDebug = new System.Windows.Forms.Label();
            this.CurrentFileLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // FileProgressBar
            // 
            this.FileProgressBar.Location = new System.Drawing.Point( 12, 29 );
            this.FileProgressBar.Name = "FileProgressBar";
            this.FileProgressBar.Size = new System.Drawing.Size( 484, 18 );
            this.FileProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.FileProgressBar.TabIndex = 0;
            // 
            // OverallProgressBar
            // 
            this.OverallProgressBar.Location = new System.Drawing.Point( 12, 70 );
            this.OverallProgressBar.Name = "OverallProgressBar";
            this.OverallProgressBar.Size = new System.Drawing.Size( 484, 18 );
            this.OverallProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.OverallProgressBar.TabIndex = 1;
            // 
            // FILE_PROGRESS
            // 
            this.FILE_PROGRESS.AutoSize = true;
            this.FILE_PROGRESS.Font = new System.Drawing.Font( "Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
            this.FILE_PROGRESS.Location = new System.Drawing.Point( 9, 9 );
            this.FILE_PROGRESS.Name = "FILE_PROGRESS";
            this.FILE_PROGRESS.Size = new System.Drawing.Size( 95, 17 );
            this.FILE_PROGRESS.TabIndex = 2;
            this.FILE_PROGRESS.Text = "File Progress:";
            // 
            // OVERALL_PROGRESS
            // 
            this.OVERALL_PROGRESS.AutoSize = true;
            this.OVERALL_PROGRESS.Font = new System.Drawing.Font( "Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
            this.OVERALL_PROGRESS.Location = new System.Drawing.Point( 9, 50 );
            this.OVERALL_PROGRESS.Name = "OVERALL_PROGRESS";
            this.OVERALL_PROGRESS.Size = new System.Drawing.Size( 114, 17 );
            this.OVERALL_PROGRESS.TabIndex = 3;
            this.OVERALL_PROGRESS.Text = "Overall Progress";
            // 
            // LFD_OK
            // 
            this.LFD_OK.Location = new System.Drawing.Point( 12, 96 );
            this.LFD_OK.Name = "LFD_OK";
            this.LFD_OK.Size = new System.Drawing.Size( 93, 33 );
            this.LFD_OK.TabIndex = 4;
            this.LFD_OK.Text = "OK";
            this.LFD_OK.UseVisualStyleBackColor = true;
            this.LFD_OK.Click += new System.EventHandler( this.LFD_OK_Click );
            // 
            // LFD_Abort
            // 
            this.LFD_Abort.Location = new System.Drawing.Point( 406, 96 );
            this.LFD_Abort.Name = "LFD_Abort";
            this.LFD_Abort.Size = new System.Drawing.Size( 90, 33 );
            this.LFD_Abort.TabIndex = 5;
            this.LFD_Abort.Text = "Abort";
            this.LFD_Abort.UseVisualStyleBackColor = true;
            this.LFD_Abort.Click += new System.EventHandler( this.LFD_Abort_Click );
            // 
            // ProgressBarUpdater
            // 
            this.ProgressBarUpdater.Interval = 15;
            this.ProgressBarUpdater.Tick += new System.EventHandler( this.ProgressBarUpdater_Tick );
            // 
            // LFDDebugText
            // 
            this.LFDDebugText.AutoSize = true;
            this.LFDDebugText.Location = new System.Drawing.Point( 148, 11 );
            this.LFDDebugText.Name = "LFDDebugText";
            this.LFDDebugText.Size = new System.Drawing.Size( 63, 13 );
            this.LFDDebugText.TabIndex = 6;
            this.LFDDebugText.Text = "Debug Text";
            // 
            // HandShakeDebug
            // 
            this.HandShakeDebug.AutoSize = true;
            this.HandShakeDebug.Location = new System.Drawing.Point( 197, 106 );
            this.HandShakeDebug.Name = "HandShakeDebug";
            this.HandShakeDebug.Size = new System.Drawing.Size( 93, 13 );
            this.HandShakeDebug.TabIndex = 7;
            this.HandShakeDebug.Text = "handshake debug";
            this.HandShakeDebug.Visible = false;
            // 
            // CurrentFileLabel
            // 
            this.CurrentFileLabel.AutoSize = true;
            this.CurrentFileLabel.Location = new System.Drawing.Point( 148, 52 );
            this.CurrentFileLabel.Name = "CurrentFileLabel";
            this.CurrentFileLabel.Size = new System.Drawing.Size( 60, 13 );
            this.CurrentFileLabel.TabIndex = 8;
            this.CurrentFileLabel.Text = "Current File";
            // 
            // LoadFileDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size( 510, 138 );
            this.Controls.Add( this.CurrentFileLabel );
            this.Controls.Add( this.HandShakeDebug );
            this.Controls.Add( this.LFDDebugText );
            this.Controls.Add( this.LFD_Abort );
            this.Controls.Add( this.LFD_OK );
            this.Controls.Add( this.OVERALL_PROGRESS );
            this.Controls.Add( this.FILE_PROGRESS );
            this.Controls.Add( this.OverallProgressBar );
            this.Controls.Add( this.FileProgressBar );
            this.Icon = ( (System.Drawing.Icon)( resources.GetObject( "$this.Icon" ) ) );
            this.Name = "LoadFileDialog";
            this.Text = "Loading Files ...";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler( this.LoadFileDialog_FormClosed );
            this.Load += new System.EventHandler( this.LoadFileDialog_Load );
            this.ResumeLayout( false );
            this.PerformLayout();
        }

        /// <summary>
        /// The overall bar gives each file 100 units, so 3 files give a maximum of 300. Call this
        /// before the form loads, since Load starts song 0 at once.
        /// </summary>
        public void LoadX10SongList(string[] asX10FileNames_FromMain)
        {
            this.iTotalFiles = asX10FileNames_FromMain.Length;
            this.OverallProgressBar.Maximum = this.iTotalFiles * 100;
            this.OverallProgressBar.Minimum = 0;
            iCurrentSong = 0;
            asX10FileNames = asX10FileNames_FromMain;
        }

        public void LoadSongList(string[] asFileNames_FromMain)
        {
            this.asFileNames = asFileNames_FromMain;
        }

        private unsafe void LoadFileDialog_Load( object sender, EventArgs e )
        {
            ipHandShakeDebug = Marshal.AllocHGlobal( 256 );
            ipLFDebugText = Marshal.AllocHGlobal( 256 );
            ptTransfer = Module1.TransferInit( (X10FileTransfer*)Module1.@new( (uint)sizeof( X10FileTransfer ) ) );
            Module1.TransferSetInPort( ptTransfer, iInPort );
            Module1.TransferSetOutPort( ptTransfer, iOutPort );
            ptTransfer->uiMidiInBlockSize = (int)uiMidiInBlockSize;
            ptTransfer->uiMidiInNumberOfBuffers = (int)uiMidiInNumberOfBuffers;
            // Blind transfer takes every packet as acknowledged.
            ptTransfer->bAckPacketReady = (byte)( bBlindTransferEnabled ? 1 : 0 );
            // One packet goes out a tick, so the tick is the pause between packets; the time-out
            // counts ticks.
            ProgressBarUpdater.Interval = Math.Max( 1, iTimeBetweenPackets );
            // Integer division gives ticks: a 3000 ms time-out with a 15 ms interval is 200 ticks,
            // and a time-out shorter than one interval becomes 0.
            Module1.TransferSetTimeout( ptTransfer, iTimeOut / ProgressBarUpdater.Interval );
            StartSong();
            ProgressBarUpdater.Start();
        }

        private unsafe void StartSong()
        {
            // The transfer keeps only a raw pointer to the path, so each song's string stays
            // allocated until the next song replaces it or the form closes.
            Marshal.FreeHGlobal( ipX10FileName );
            ipX10FileName = Marshal.StringToHGlobalUni( asX10FileNames[iCurrentSong] );
            ptTransfer->szFilePath = (char*)ipX10FileName;
            Module1.TransferReset( ptTransfer );
            CurrentFileLabel.Text = System.IO.Path.GetFileName( asFileNames[iCurrentSong] );
        }

        private unsafe void ProgressBarUpdater_Tick( object sender, EventArgs e )
        {
            // A finished song sets the interval to the pause between songs, so it is put back here
            // and that pause lasts only one tick.
            ProgressBarUpdater.Interval = Math.Max( 1, iTimeBetweenPackets );
            tX10State state;
            int iSent, iTotal;
            // Steps run back to back until the transfer must wait or has ended, so states that
            // need no waiting all pass within one tick.
            do
            {
                Module1.TransferStep( ptTransfer );
                state = Module1.MidiPortGetProgress( (cMIDIPort*)ptTransfer, &iSent, &iTotal );
            }
            while( state != tX10State.WaitResponse && state != tX10State.WaitTimeout && state != tX10State.WaitPorts
                && state != tX10State.Done && state != tX10State.Cancelled && state != tX10State.Error && state != tX10State.TimedOut );
            iPacketsSent = iSent;
            // At least 1, so the percentage below never divides by zero before the packet count is
            // known.
            iTotalPackets = Math.Max( 1, iTotal );
            FileProgressBar.Maximum = iTotalPackets;
            FileProgressBar.Value = Math.Min( iPacketsSent, iTotalPackets );
            // With song 1 of 3 and 40 of 80 packets sent, this gives 100 + 50 = 150 out of 300.
            OverallProgressBar.Value = iCurrentSong * 100 + FileProgressBar.Value * 100 / iTotalPackets;

            Module1.TransferGetStatusText( ptTransfer, (sbyte*)ipLFDebugText, 256 );
            sLFDebugText = Marshal.PtrToStringAnsi( ipLFDebugText );
            LFDDebugText.Text = sLFDebugText;
            if( bDebugEnabled )
            {
                Module1.TransferGetStatusText( ptTransfer, (sbyte*)ipHandShakeDebug, 256 );
                sHandShakeDebug = Marshal.PtrToStringAnsi( ipHandShakeDebug ) + ", answer " + Module1.TransferGetResponse( ptTransfer ).ToString( "X2" );
                HandShakeDebug.Text = sHandShakeDebug;
                HandShakeDebug.Visible = true;
            }
            // Received bytes are shown as dash-separated hex pairs, and the offset is reset so the
            // next tick shows only new bytes.
            if( bEnableInPortView && ptTransfer->iRXBufOffset > 0 )
            {
                byte[] abReceived = new byte[ptTransfer->iRXBufOffset];
                Marshal.Copy( (IntPtr)ptTransfer->pucRXBuf, abReceived, 0, abReceived.Length );
                sPortText = BitConverter.ToString( abReceived );
                mipv.MidiInText.AppendText( sPortText + Environment.NewLine );
                ptTransfer->iRXBufOffset = 0;
            }

            // A finished song moves the index on. If files remain, the next one starts and the
            // next tick waits the pause between songs; after the last file the timer stops.
            if( state == tX10State.Done )
            {
                iCurrentSong++;
                FileProgressBar.Value = FileProgressBar.Maximum;
                OverallProgressBar.Value = iCurrentSong * 100;
                if( iCurrentSong < iTotalFiles )
                {
                    StartSong();
                    ProgressBarUpdater.Interval = Math.Max( 1, iTimeBetweenSongs );
                    return;
                }
                ProgressBarUpdater.Stop();
                LFDDebugText.Text = "All songs transferred";
            }
            else if( state == tX10State.Cancelled || state == tX10State.Error || state == tX10State.TimedOut )
            {
                // Cancelled, error and timed-out states stop the timer and close the transfer, and
                // the last status text is kept in the label.
                ProgressBarUpdater.Stop();
                Module1.TransferClose( ptTransfer );
                LFDDebugText.Text = sLFDebugText + ": transfer stopped";
            }
        }

        private void LFD_OK_Click( object sender, EventArgs e )
        {
            Close();
        }

        /// <summary>
        /// Stops the timer first so no tick touches the transfer after it is closed; FormClosed
        /// then frees it.
        /// </summary>
        private unsafe void LFD_Abort_Click( object sender, EventArgs e )
        {
            ProgressBarUpdater.Stop();
            Module1.TransferClose( ptTransfer );
            Close();
        }

        /// <summary>
        /// Runs on every close, whether from OK or Abort, and releases all unmanaged memory this
        /// form allocated.
        /// </summary>
        private void LoadFileDialog_FormClosed( object sender, FormClosedEventArgs e )
        {
            Marshal.FreeHGlobal( ipHandShakeDebug );
            Marshal.FreeHGlobal( ipLFDebugText );
            Marshal.FreeHGlobal( ipPortText );
            FreeTransfer();
        }

        /// <summary>
        /// The timer is stopped again here because OK closes the form without stopping it.
        /// </summary>
        private unsafe void FreeTransfer()
        {
            ProgressBarUpdater.Stop();
            Module1.TransferFree( ptTransfer );
            Module1.delete( ptTransfer );
            Marshal.FreeHGlobal( ipX10FileName );
        }

        public void SetTimeBetweenSongs( int iTBS )
        {
            iTimeBetweenSongs = iTBS;
        }

        public void SetTimeBetweenPackets( int iTBP )
        {
            iTimeBetweenPackets = iTBP;
        }

        public void SetTimeOut( int iTO )
        {
            iTimeOut = iTO;
        }

        public void SetPorts( int iInP, int iOutP )
        {
            iInPort = iInP;
            iOutPort = iOutP;
        }

        public void SetDebugEnabled( bool bDE )
        {
            bDebugEnabled = bDE;
        }

        /// <summary>
        /// Turns on the per-tick hex dump of received bytes into the given viewer, which must stay
        /// open while the transfer runs.
        /// </summary>
        public void PassMidiInPortHandle( MidiInPortView myMIDIInPortView )
        {
            mipv = myMIDIInPortView;

            bEnableInPortView = true;

            IntPtr ipTemp = Marshal.AllocHGlobal( 1024 );
            ipPortText = ipTemp;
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
