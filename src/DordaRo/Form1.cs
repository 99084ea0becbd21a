/*
 * Runs the main window of a song loader: the user gathers .mid files into a checked list through
 * the open dialog or by dropping files, picks MIDI in and out ports, and sends the checked songs
 * on. Form1_Load reads the port names through Module1 and restores the saved port numbers from
 * MidiPorts.ini, which the Midi Devices handler rewrites. Full paths are kept in asSongsInList,
 * one per list row and in the same order, so a row index also picks the path. A transfer converts
 * each checked file through Module1 and hands the original and converted names, timings and ports
 * to a LoadFileDialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;

namespace DordaRo {
    /// <summary>
    /// Summary description for Form1.
    /// </summary>
    public partial class Form1 : System.Windows.Forms.Form {
        private System.Windows.Forms.Button LOAD_MORE_SONGS;
        private System.Windows.Forms.Button LOAD_SONGS_TO_DEC;
        private System.Windows.Forms.CheckedListBox MIDI_SONG_LIST;
        
        private System.Windows.Forms.Button SELECT_ALL_BUTTON;
        private System.Windows.Forms.Button SELECT_NONE_BUTTON;
        private System.Windows.Forms.PictureBox DEC_PIC;
        private System.Windows.Forms.Button REMOVE_SELECTED;
        private System.Windows.Forms.MenuStrip DEC_MENU;
        
        private System.Windows.Forms.ToolStripMenuItem optionsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem optionsToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem midiDevicesToolStripMenuItem;
        private System.Windows.Forms.OpenFileDialog openMIDIFileDialog;
        
        /// <summary>
        /// Latest batch of paths from the open dialog or a drop; ValidateFileArray reads it.
        /// </summary>
        private String[] asMidiFileNames;
        /// <summary>
        /// Full path for each row of MIDI_SONG_LIST, at the same index; null until the first file
        /// is added.
        /// </summary>
        private String[] asSongsInList;
        private String[] asUnCheckedSongs;
        private String[] asCheckedSongs;
        private String[] asX10FileNames;
        private String[] asOutPortNames;
        private String[] asInPortNames;
        private System.Windows.Forms.ToolStripMenuItem loadSongsToolStripMenuItem;
        private System.Windows.Forms.ToolStripItem[] atsmiMidiDevices;
        private System.Windows.Forms.Label LabelMIDIOutDevice;
        private System.Windows.Forms.Label SelectedOutDeviceLabel;
        private System.Windows.Forms.Label MidiInDevice;
        private System.Windows.Forms.Label SelectedInDeviceLabel;
        private System.Windows.Forms.ToolStripMenuItem advancedOptionsToolStripMenuItem;
        private System.Windows.Forms.PictureBox pictureBox1;
        

        private System.ComponentModel.Container components = null;
        private string appPath;
        private uint uiNumInPorts;
        private uint uiNumOutPorts;
        /// <summary>
        /// Index into asInPortNames or asOutPortNames, or -1 for no device; UpdateLabel and the
        /// transfer check rely on -1 meaning none.
        /// </summary>
        private int iSelectedInPort;
        private int iSelectedOutPort;
        private uint uiNumFiles;

        
        /// <summary>
        /// Passed unchanged to DebugWindow and LoadFileDialog; Form1_Load sets them to 100, 50 and
        /// 300.
        /// </summary>
        public int iTimeBetweenSongs;
        public int iTimeBetweenPackets;
        public int iTimeOut;
        private bool bDebugEnabled;
        private bool bMIDIWindowEn;
        private bool bBlindTransferEnabled;
        private uint uiMidiInBlockSize;
        private uint uiMidiInNumberOfBuffers;
        /// <summary>
        /// Set only when Advanced Options is confirmed with the MIDI-in window option ticked; the
        /// transfer dialog gets it when it is set.
        /// </summary>
        public MidiInPortView mipv;

        public Form1() {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        private void ln() {
            if (components != null) {
                components.Dispose();
            }
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.LOAD_MORE_SONGS = new System.Windows.Forms.Button();
            this.LOAD_SONGS_TO_DEC = new System.Windows.Forms.Button();
            this.MIDI_SONG_LIST = new System.Windows.Forms.CheckedListBox();
            this.SELECT_ALL_BUTTON = new System.Windows.Forms.Button();
            this.SELECT_NONE_BUTTON = new System.Windows.Forms.Button();
            this.DEC_PIC = new System.Windows.Forms.PictureBox();
            this.REMOVE_SELECTED = new System.Windows.Forms.Button();
            this.DEC_MENU = new System.Windows.Forms.MenuStrip();
            this.optionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.loadSongsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.optionsToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.midiDevicesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.advancedOptionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openMIDIFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.LabelMIDIOutDevice = new System.Windows.Forms.Label();
            this.SelectedOutDeviceLabel = new System.Windows.Forms.Label();
            this.MidiInDevice = new System.Windows.Forms.Label();
            this.SelectedInDeviceLabel = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.DEC_PIC)).BeginInit();
            this.DEC_MENU.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // LOAD_MORE_SONGS
            // 
            this.LOAD_MORE_SONGS.Location = new System.Drawing.Point(12, 317);
            this.LOAD_MORE_SONGS.Name = "LOAD_MORE_SONGS";
            this.LOAD_MORE_SONGS.Size = new System.Drawing.Size(46, 37);
            this.LOAD_MORE_SONGS.TabIndex = 0;
            this.LOAD_MORE_SONGS.Text = "Load Songs";
            this.LOAD_MORE_SONGS.UseVisualStyleBackColor = true;
            this.LOAD_MORE_SONGS.Click += new System.EventHandler(this.LOAD_MORE_SONGS_Click);
            // 
            // LOAD_SONGS_TO_DEC
            // 
            this.LOAD_SONGS_TO_DEC.Location = new System.Drawing.Point(243, 317);
            this.LOAD_SONGS_TO_DEC.Name = "LOAD_SONGS_TO_DEC";
            this.LOAD_SONGS_TO_DEC.Size = new System.Drawing.Size(213, 37);
            this.LOAD_SONGS_TO_DEC.TabIndex = 3;
            this.LOAD_SONGS_TO_DEC.Text = "Transfer Checked To G-DEC®30 / B-DEC™30";
            this.LOAD_SONGS_TO_DEC.UseVisualStyleBackColor = true;
            this.LOAD_SONGS_TO_DEC.Click += new System.EventHandler(this.LOAD_SONGS_TO_DEC_Click);
            // 
            // MIDI_SONG_LIST
            // 
            this.MIDI_SONG_LIST.AllowDrop = true;
            this.MIDI_SONG_LIST.CheckOnClick = true;
            this.MIDI_SONG_LIST.Font = new System.Drawing.Font("Times New Roman", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.MIDI_SONG_LIST.FormattingEnabled = true;
            this.MIDI_SONG_LIST.Location = new System.Drawing.Point(12, 37);
            this.MIDI_SONG_LIST.Name = "MIDI_SONG_LIST";
            this.MIDI_SONG_LIST.Size = new System.Drawing.Size(225, 274);
            this.MIDI_SONG_LIST.TabIndex = 5;
            this.MIDI_SONG_LIST.TabStop = false;
            this.MIDI_SONG_LIST.DragEnter += new System.Windows.Forms.DragEventHandler(this.MIDI_SONG_LIST_DragEnter);
            this.MIDI_SONG_LIST.DragDrop += new System.Windows.Forms.DragEventHandler(this.MIDI_SONG_LIST_DragDrop);
            // 
            // SELECT_ALL_BUTTON
            // 
            this.SELECT_ALL_BUTTON.Location = new System.Drawing.Point(116, 317);
            this.SELECT_ALL_BUTTON.Name = "SELECT_ALL_BUTTON";
            this.SELECT_ALL_BUTTON.Size = new System.Drawing.Size(48, 37);
            this.SELECT_ALL_BUTTON.TabIndex = 1;
            this.SELECT_ALL_BUTTON.Text = "Select All";
            this.SELECT_ALL_BUTTON.UseVisualStyleBackColor = true;
            this.SELECT_ALL_BUTTON.Click += new System.EventHandler(this.SELECT_ALL_BUTTON_Click);
            // 
            // SELECT_NONE_BUTTON
            // 
            this.SELECT_NONE_BUTTON.Location = new System.Drawing.Point(64, 317);
            this.SELECT_NONE_BUTTON.Name = "SELECT_NONE_BUTTON";
            this.SELECT_NONE_BUTTON.Size = new System.Drawing.Size(46, 37);
            this.SELECT_NONE_BUTTON.TabIndex = 2;
            this.SELECT_NONE_BUTTON.Text = "Select None";
            this.SELECT_NONE_BUTTON.UseVisualStyleBackColor = true;
            this.SELECT_NONE_BUTTON.Click += new System.EventHandler(this.SELECT_NONE_BUTTON_Click);
            // 
            // DEC_PIC
            // 
            this.DEC_PIC.Image = ((System.Drawing.Image)(resources.GetObject("DEC_PIC.Image")));
            this.DEC_PIC.Location = new System.Drawing.Point(246, 37);
            this.DEC_PIC.Name = "DEC_PIC";
            this.DEC_PIC.Size = new System.Drawing.Size(219, 122);
            this.DEC_PIC.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.DEC_PIC.TabIndex = 5;
            this.DEC_PIC.TabStop = false;
            this.DEC_PIC.DragDrop += new System.Windows.Forms.DragEventHandler(this.DEC_PIC_DragDrop);
            // 
            // REMOVE_SELECTED
            // 
            this.REMOVE_SELECTED.Location = new System.Drawing.Point(170, 317);
            this.REMOVE_SELECTED.Name = "REMOVE_SELECTED";
            this.REMOVE_SELECTED.Size = new System.Drawing.Size(67, 37);
            this.REMOVE_SELECTED.TabIndex = 6;
            this.REMOVE_SELECTED.Text = "Remove Selected";
            this.REMOVE_SELECTED.UseVisualStyleBackColor = true;
            this.REMOVE_SELECTED.Click += new System.EventHandler(this.REMOVE_SELECTED_Click);
            // 
            // DEC_MENU
            // 
            this.DEC_MENU.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.optionsToolStripMenuItem,
            this.optionsToolStripMenuItem1});
            this.DEC_MENU.Location = new System.Drawing.Point(0, 0);
            this.DEC_MENU.Name = "DEC_MENU";
            this.DEC_MENU.Size = new System.Drawing.Size(465, 24);
            this.DEC_MENU.TabIndex = 7;
            this.DEC_MENU.Text = "menuStrip1";
            // 
            // optionsToolStripMenuItem
            // 
            this.optionsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.aboutToolStripMenuItem,
            this.loadSongsToolStripMenuItem,
            this.exitToolStripMenuItem});
            this.optionsToolStripMenuItem.Name = "optionsToolStripMenuItem";
            this.optionsToolStripMenuItem.Size = new System.Drawing.Size(35, 20);
            this.optionsToolStripMenuItem.Text = "&File";
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.aboutToolStripMenuItem.Text = "About ...";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // loadSongsToolStripMenuItem
            // 
            this.loadSongsToolStripMenuItem.Name = "loadSongsToolStripMenuItem";
            this.loadSongsToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.loadSongsToolStripMenuItem.Text = "Load Songs...";
            this.loadSongsToolStripMenuItem.Click += new System.EventHandler(this.loadSongsToolStripMenuItem_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.exitToolStripMenuItem.Text = "E&xit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // optionsToolStripMenuItem1
            // 
            this.optionsToolStripMenuItem1.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.midiDevicesToolStripMenuItem,
            this.advancedOptionsToolStripMenuItem});
            this.optionsToolStripMenuItem1.Name = "optionsToolStripMenuItem1";
            this.optionsToolStripMenuItem1.Size = new System.Drawing.Size(56, 20);
            this.optionsToolStripMenuItem1.Text = "&Options";
            // 
            // midiDevicesToolStripMenuItem
            // 
            this.midiDevicesToolStripMenuItem.Name = "midiDevicesToolStripMenuItem";
            this.midiDevicesToolStripMenuItem.Size = new System.Drawing.Size(173, 22);
            this.midiDevicesToolStripMenuItem.Text = "Midi &Devices";
            this.midiDevicesToolStripMenuItem.Click += new System.EventHandler(this.midiDevicesToolStripMenuItem_Click);
            // 
            // advancedOptionsToolStripMenuItem
            // 
            this.advancedOptionsToolStripMenuItem.Name = "advancedOptionsToolStripMenuItem";
            this.advancedOptionsToolStripMenuItem.Size = new System.Drawing.Size(173, 22);
            this.advancedOptionsToolStripMenuItem.Text = "Advanced Options";
            this.advancedOptionsToolStripMenuItem.Click += new System.EventHandler(this.advancedOptionsToolStripMenuItem_Click);
            // 
            // openMIDIFileDialog
            // 
            this.openMIDIFileDialog.Filter = "MIDI files (*.mid) | *.mid";
            this.openMIDIFileDialog.Multiselect = true;
            this.openMIDIFileDialog.Tag = "";
            this.openMIDIFileDialog.Title = "Select MIDI Files To Load";
            this.openMIDIFileDialog.FileOk += new System.ComponentModel.CancelEventHandler(this.openMIDIFileDialog_FileOk);
            // 
            // LabelMIDIOutDevice
            // 
            this.LabelMIDIOutDevice.AutoSize = true;
            this.LabelMIDIOutDevice.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LabelMIDIOutDevice.Location = new System.Drawing.Point(243, 281);
            this.LabelMIDIOutDevice.Name = "LabelMIDIOutDevice";
            this.LabelMIDIOutDevice.Size = new System.Drawing.Size(93, 13);
            this.LabelMIDIOutDevice.TabIndex = 8;
            this.LabelMIDIOutDevice.Text = "MIDI Out Device: ";
            // 
            // SelectedOutDeviceLabel
            // 
            this.SelectedOutDeviceLabel.AutoSize = true;
            this.SelectedOutDeviceLabel.Location = new System.Drawing.Point(261, 298);
            this.SelectedOutDeviceLabel.Name = "SelectedOutDeviceLabel";
            this.SelectedOutDeviceLabel.Size = new System.Drawing.Size(75, 13);
            this.SelectedOutDeviceLabel.TabIndex = 9;
            this.SelectedOutDeviceLabel.Text = "Invalid Device";
            // 
            // MidiInDevice
            // 
            this.MidiInDevice.AutoSize = true;
            this.MidiInDevice.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.MidiInDevice.Location = new System.Drawing.Point(241, 245);
            this.MidiInDevice.Name = "MidiInDevice";
            this.MidiInDevice.Size = new System.Drawing.Size(82, 13);
            this.MidiInDevice.TabIndex = 10;
            this.MidiInDevice.Text = "MIDI In Device:";
            // 
            // SelectedInDeviceLabel
            // 
            this.SelectedInDeviceLabel.AutoSize = true;
            this.SelectedInDeviceLabel.Location = new System.Drawing.Point(261, 262);
            this.SelectedInDeviceLabel.Name = "SelectedInDeviceLabel";
            this.SelectedInDeviceLabel.Size = new System.Drawing.Size(75, 13);
            this.SelectedInDeviceLabel.TabIndex = 11;
            this.SelectedInDeviceLabel.Text = "Invalid Device";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(246, 165);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(219, 65);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 14;
            this.pictureBox1.TabStop = false;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(465, 365);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.SelectedInDeviceLabel);
            this.Controls.Add(this.MidiInDevice);
            this.Controls.Add(this.SelectedOutDeviceLabel);
            this.Controls.Add(this.LabelMIDIOutDevice);
            this.Controls.Add(this.REMOVE_SELECTED);
            this.Controls.Add(this.DEC_PIC);
            this.Controls.Add(this.SELECT_NONE_BUTTON);
            this.Controls.Add(this.SELECT_ALL_BUTTON);
            this.Controls.Add(this.MIDI_SONG_LIST);
            this.Controls.Add(this.LOAD_SONGS_TO_DEC);
            this.Controls.Add(this.LOAD_MORE_SONGS);
            this.Controls.Add(this.DEC_MENU);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.DEC_MENU;
            this.Name = "Form1";
            this.Text = "G-DEC®30 / B-DEC™30 Song Loader";
            this.Load += new System.EventHandler(this.Form1_Load);
            ((System.ComponentModel.ISupportInitialize)(this.DEC_PIC)).EndInit();
            this.DEC_MENU.ResumeLayout(false);
            this.DEC_MENU.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        #region ONLOADED METHODS
        private unsafe void Form1_Load(object sender, System.EventArgs e) {
            // The chosen ports are kept in a file beside the program, as MIDIINPORT=n and MIDIOUTPORT=n.
            appPath = Path.Combine(Path.GetDirectoryName(typeof(Form1).Assembly.Location), "MidiPorts.ini");
            // They stay -1 unless MidiPorts.ini names a port within the device counts read below.
            iSelectedInPort = -1;
            iSelectedOutPort = -1;
            // The defaults that the Advanced Options dialog shows.
            iTimeBetweenSongs = 100;
            iTimeBetweenPackets = 50;
            iTimeOut = 300;
            uiMidiInBlockSize = 32;
            uiMidiInNumberOfBuffers = 32;

            // A native port object is made only to count and name the devices, then deleted; the
            // names are copied into managed strings first, so entry n of each array names device
            // n.
            cMIDIPort* port = (cMIDIPort*)Module1.@new((uint)sizeof(cMIDIPort));
            uiNumOutPorts = Module1.MidiPortGetOutDeviceCount(port);
            asOutPortNames = new String[uiNumOutPorts];
            for(uint uiCnt=0;uiCnt<uiNumOutPorts;uiCnt++) {
                asOutPortNames[uiCnt] = new String(Module1.MidiPortGetOutDeviceName(port,uiCnt));
            }
            uiNumInPorts = Module1.MidiPortGetInDeviceCount(port);
            asInPortNames = new String[uiNumInPorts];
            for(uint uiCnt=0;uiCnt<uiNumInPorts;uiCnt++) {
                asInPortNames[uiCnt] = new String(Module1.MidiPortGetInDeviceName(port,uiCnt));
            }
            Module1.delete(port);

            if(File.Exists(appPath)) {
                foreach(String sLine in File.ReadAllLines(appPath)) {
                    int iPort;
                    // 11 and 12 are the lengths of the two prefixes; a line that doesn't parse
                    // leaves the value as it was, and when a key appears twice the last one wins.
                    if(sLine.StartsWith("MIDIINPORT=") && int.TryParse(sLine.Substring(11), out iPort))
                        iSelectedInPort = iPort;
                    if(sLine.StartsWith("MIDIOUTPORT=") && int.TryParse(sLine.Substring(12), out iPort))
                        iSelectedOutPort = iPort;
                }
            }
            // A saved port that this machine doesn't have counts as none.
            if(iSelectedInPort < -1 || iSelectedInPort >= uiNumInPorts)
                iSelectedInPort = -1;
            // An int compared with a uint is compared as long, so -1 is not turned into a huge
            // unsigned value. For example, MIDIOUTPORT=3 with two out devices becomes -1 and the
            // label reads Invalid Device.
            if(iSelectedOutPort < -1 || iSelectedOutPort >= uiNumOutPorts)
                iSelectedOutPort = -1;
            // UpdateLabel indexes the name arrays, so it must run after the range checks.
            UpdateLabel();
        }

        /// <summary>
        /// Adds the MIDI files (*.mid, any letter case) of asMidiFileNames that exist and aren't in the
        /// list yet, keeping asSongsInList in the order of the rows.
        /// </summary>
        private void ValidateFileArray() {
            foreach(String sFile in asMidiFileNames) {
                if(!sFile.EndsWith(".mid", StringComparison.OrdinalIgnoreCase) || !File.Exists(sFile))
                    continue;
                // Duplicates are found by comparing the whole path with ordinal string equality,
                // so two paths that differ only in letter case both get a row.
                if(asSongsInList != null && Array.IndexOf(asSongsInList, sFile) >= 0)
                    continue;
                // Grows the array by one for each added file; Array.Resize on a null array makes a
                // new one, so the first file needs no special case.
                Array.Resize(ref asSongsInList, (asSongsInList == null ? 0 : asSongsInList.Length) + 1);
                asSongsInList[asSongsInList.Length - 1] = sFile;
                MIDI_SONG_LIST.Items.Add(Path.GetFileName(sFile));
            }
            // Kept equal to the row count after each batch.
            uiNumFiles = (uint)MIDI_SONG_LIST.Items.Count;
        }

        /// <summary>
        /// Checks that songs are checked and that both ports are chosen, converts each checked
        /// song, and opens the transfer dialog with the songs that converted.
        /// </summary>
        private unsafe void LOAD_SONGS_TO_DEC_Click(object sender, System.EventArgs e) {
            if(MIDI_SONG_LIST.CheckedItems.Count == 0) {
                MessageBox.Show("Please check the songs to transfer.", "Error...");
                return;
            }
            if(iSelectedInPort == -1 || iSelectedOutPort == -1) {
                MessageBox.Show("Please choose the MIDI In and Out devices (Options, Midi Devices).", "Error...");
                return;
            }
            asCheckedSongs = new String[0];
            asX10FileNames = new String[0];
            // CheckedIndices are row numbers, and they index asSongsInList because the array is
            // kept in step with the rows.
            foreach(int index in MIDI_SONG_LIST.CheckedIndices) {
                // Each song gets its own file object, built by MidiFileInit on newly allocated
                // memory and destroyed in the same pass.
                FenderMidiFile* mf = Module1.MidiFileInit((FenderMidiFile*)Module1.@new((uint)sizeof(FenderMidiFile)));
                // fixed pins the path string so the char pointer stays valid while CopyFilePath
                // copies it into the object at byte offset 2.
                fixed(char* szPath = asSongsInList[index]) {
                    Module1.CopyFilePath((a.n*)((byte*)mf + 2), szPath);
                }
                char* szX10Path = Module1.MidiFileConvert(mf);
                // The result is made into a managed String before MidiFileDestroy runs, so no
                // later line reads the returned pointer.
                String sX10FileName = (szX10Path == null) ? null : new String(szX10Path);
                Module1.MidiFileDestroy(mf, 1);
                // A failed conversion is reported and skipped, and the two arrays grow together,
                // so entry i of each is the same song. For example, checking three songs where the
                // second fails gives two entries in each.
                if(sX10FileName == null) {
                    MessageBox.Show("Could not convert " + asSongsInList[index] + ", it is left out.", "Error...");
                    continue;
                }
                Array.Resize(ref asCheckedSongs, asCheckedSongs.Length + 1);
                asCheckedSongs[asCheckedSongs.Length - 1] = asSongsInList[index];
                Array.Resize(ref asX10FileNames, asX10FileNames.Length + 1);
                asX10FileNames[asX10FileNames.Length - 1] = sX10FileName;
            }
            // When every conversion fails the dialog is not opened; each failure has already been
            // shown.
            if(asX10FileNames.Length == 0)
                return;

            // Every setting is copied into the dialog before ShowDialog, which blocks until the
            // dialog closes.
            LoadFileDialog lfd = new LoadFileDialog();
            lfd.LoadSongList(asCheckedSongs);
            lfd.LoadX10SongList(asX10FileNames);
            lfd.SetTimeBetweenSongs(iTimeBetweenSongs);
            lfd.SetTimeBetweenPackets(iTimeBetweenPackets);
            lfd.SetTimeOut(iTimeOut);
            lfd.SetPorts(iSelectedInPort, iSelectedOutPort);
            lfd.SetDebugEnabled(bDebugEnabled);
            lfd.bBlindTransferEnabled = bBlindTransferEnabled;
            lfd.uiMidiInBlockSize = uiMidiInBlockSize;
            lfd.uiMidiInNumberOfBuffers = uiMidiInNumberOfBuffers;
            if(mipv != null)
                lfd.PassMidiInPortHandle(mipv);
            lfd.ShowDialog();
        }

        private void LOAD_MORE_SONGS_Click(object sender, System.EventArgs e) {
            openMIDIFileDialog.ShowDialog();
        }

        /// <summary>
        /// FileOk is raised only when the user confirms the dialog, so Cancel adds nothing.
        /// </summary>
        private void openMIDIFileDialog_FileOk(object sender, System.ComponentModel.CancelEventArgs e) {
            asMidiFileNames = openMIDIFileDialog.FileNames;
            ValidateFileArray();
        }

        private void exitToolStripMenuItem_Click(object sender, System.EventArgs e) {
            System.Windows.Forms.Application.Exit();
        }

        private void SELECT_ALL_BUTTON_Click(object sender, System.EventArgs e) {
            int iNumItems=MIDI_SONG_LIST.Items.Count;
            for(int index =0; index< iNumItems;index++) {
                MIDI_SONG_LIST.SetItemChecked(index,true);
            }
        }

        private void SELECT_NONE_BUTTON_Click(object sender, System.EventArgs e) {
            int iNumItems=MIDI_SONG_LIST.Items.Count;
            for(int index =0; index< iNumItems;index++) {
                MIDI_SONG_LIST.SetItemChecked(index,false);
            }
        }
        /// <summary>
        /// Keeps asSongsInList in step with the rows: it first collects the paths of the unchecked
        /// rows in order, then deletes the checked rows.
        /// </summary>
        private void REMOVE_SELECTED_Click(object sender, System.EventArgs e) {
            int iMaxSongs=MIDI_SONG_LIST.Items.Count;
            // Nothing changes when the list is empty or nothing is checked.
            if((iMaxSongs >0)&&(MIDI_SONG_LIST.CheckedItems.Count >0)) {
                int iArrayIndex=0;
            
                // Sized to the count of unchecked rows, so the loop below fills each slot exactly
                // once. For example, five rows with two checked give three slots.
                Array.Resize(ref asUnCheckedSongs,(iMaxSongs-MIDI_SONG_LIST.CheckedItems.Count));
                for(int index=0; index < iMaxSongs;index++) {
                    if(MIDI_SONG_LIST.GetItemChecked(index) == false) {
                        asUnCheckedSongs[iArrayIndex]=asSongsInList[index];
                        iArrayIndex++;
                    }
                }
                try {
                    Array.Resize(ref asSongsInList,asUnCheckedSongs.Length);
                }
                catch (NullReferenceException) {
                    Array.Resize(ref asSongsInList,0);
                }
                // asSongsInList now holds only the unchecked paths in row order, which matches the
                // rows left after the removals below.
                asSongsInList = asUnCheckedSongs;
            }
            // remove checked items from the list;...
            while(MIDI_SONG_LIST.CheckedItems.Count >0) {
                // RemoveAt shifts later rows up, so this for loop passes over the row after each
                // one it removes; the outer while repeats the scan until no checked row is left.
                for(int index=0; index<MIDI_SONG_LIST.Items.Count;index++) {
                    if (MIDI_SONG_LIST.GetItemChecked(index) == true){  
                        MIDI_SONG_LIST.Items.RemoveAt(index);                  
                    }
                }
            }

        }
        /// <summary>
        /// Fills the dialog in index order so list position n is port n, and takes the chosen ports
        /// only when OK is pressed.
        /// </summary>
        private void midiDevicesToolStripMenuItem_Click(object sender, System.EventArgs e) {
            uint uiCnt;
            MidiDeviceSelect mds = new MidiDeviceSelect();
            for(uiCnt=0;uiCnt<uiNumOutPorts;uiCnt++) {
                mds.FillOutDeviceList(asOutPortNames[uiCnt]);
            }

            for(uiCnt=0;uiCnt<uiNumInPorts;uiCnt++) {
                mds.FillInDeviceList(asInPortNames[uiCnt]);
            }

            mds.SetDevices(iSelectedInPort,iSelectedOutPort);
            mds.OKButton.DialogResult = DialogResult.OK;
            if(mds.ShowDialog() == DialogResult.OK) {
                iSelectedOutPort = mds.OutDeviceChosen();
                iSelectedInPort = mds.InDeviceChosen();
            }
            UpdateLabel();
            // The file is rewritten each time the dialog closes, cancelled or not, with the
            // current values, two lines such as MIDIINPORT=0 and MIDIOUTPORT=1; -1 is saved for no
            // device and read back as none by Form1_Load.
            StreamWriter sr=new StreamWriter(appPath);
            sr.Write("MIDIINPORT=");
            sr.WriteLine(iSelectedInPort);
            sr.Write("MIDIOUTPORT=");
            sr.WriteLine(iSelectedOutPort);
            sr.Close();

        }

        /// <summary>
        /// Shows the device name for each chosen port, or Invalid Device for -1; callers must keep
        /// the indexes within the name arrays.
        /// </summary>
        private void UpdateLabel() {
            if(iSelectedOutPort != -1)
                SelectedOutDeviceLabel.Text = asOutPortNames[iSelectedOutPort]; 
            else
                SelectedOutDeviceLabel.Text = "Invalid Device";
            if(iSelectedInPort != -1)
                SelectedInDeviceLabel.Text = asInPortNames[iSelectedInPort];
            else
                SelectedInDeviceLabel.Text = "Invalid Device";

        }
        private void noDevicesFoundToolStripMenuItem_Click(object sender, System.EventArgs e) {
            
        }


        private void aboutToolStripMenuItem_Click(object sender, System.EventArgs e) {
            AboutBox ab= new AboutBox();
            
            ab.AboutOK.DialogResult = DialogResult.OK;
            DialogResult DR = ab.ShowDialog(); 
        }

        /// <summary>
        /// Loads the current settings into the dialog and copies them back only on OK; the debug
        /// flag and the MIDI-in window option are read only then.
        /// </summary>
        private void advancedOptionsToolStripMenuItem_Click(object sender, System.EventArgs e) {
            DebugWindow dw = new DebugWindow();
            
            dw.DWOK.DialogResult = DialogResult.OK;
            dw.SetVars(iTimeBetweenSongs,
                       iTimeBetweenPackets,
                       iTimeOut,
                       bBlindTransferEnabled,iSelectedOutPort,iSelectedInPort);

            DialogResult DR = dw.ShowDialog(); 

            if (DR == DialogResult.OK) {
                iTimeBetweenSongs = dw.iTimeBetweenSongs;
                iTimeBetweenPackets = dw.iTimeBetweenPackets;
                iTimeOut = dw.iTimeOut;
                bDebugEnabled=dw.bDebugEnabled;
                bMIDIWindowEn = dw.bMidiInWindow;
                bBlindTransferEnabled = dw.bBlindTransfer;
                // Each confirmation with the option ticked makes a new MidiInPortView, which
                // replaces the one held in mipv.
                if(bMIDIWindowEn) {
                    mipv = new MidiInPortView();
                    mipv.Visible = true;
                    mipv.Activate();
                }
            }
        } 

        /// <summary>
        /// Does the same as the Load Songs button.
        /// </summary>
        private void loadSongsToolStripMenuItem_Click(object sender, System.EventArgs e) {
            LOAD_MORE_SONGS_Click(sender,e);
        }

        /// <summary>
        /// Dropped files go through the same checks as files chosen in the open dialog.
        /// </summary>
        private void MIDI_SONG_LIST_DragDrop(object sender, System.Windows.Forms.DragEventArgs e) {
            if(e.Data.GetDataPresent(DataFormats.FileDrop)){
                asMidiFileNames = (string []) e.Data.GetData(DataFormats.FileDrop);
                ValidateFileArray();
            }            
        }

        /// <summary>
        /// Only file drops get the Copy effect; any other data keeps the default effect, so the
        /// list does not accept it.
        /// </summary>
        private void MIDI_SONG_LIST_DragEnter(object sender, System.Windows.Forms.DragEventArgs e) {
            if(e.Data.GetDataPresent(DataFormats.FileDrop)) {
                e.Effect = DragDropEffects.Copy  ;
            }
        }

        private void DEC_PIC_DragDrop(object sender, System.Windows.Forms.DragEventArgs e) {

        }

        /// <summary>
        /// ln disposes the components container when there is one, and base.Dispose still runs in
        /// the finally block if that throws.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                try {
                    ln();
                }
                finally {
                    base.Dispose(disposing);
                }
            } else {
                base.Dispose(disposing);
            }
        }
        #endregion

}
}
