/*
 * Runs a remote KVM desktop session in a Windows Forms window. When the form is shown, a
 * background worker prepares the target over WS-Management: it refreshes the TLS certificate file,
 * resolves DNS and enables redirection. When that run completes, Start connects the VNC viewer,
 * either straight to the host in RFB mode or through a local port opened by the KVM redirection
 * library. Viewer SDK callbacks are marshalled onto the UI thread, where they switch the menus
 * between connected and disconnected states, show the remote panel and run an elapsed-time clock,
 * and any status callback ends the session through Stop. Menu handlers replay saved view options,
 * send Ctrl-Alt-Del, issue power commands and open an IDER media session, and the view options are
 * saved to ViewerSettings when a connected window closes.
 */
namespace KVMView
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using System.IO;
    using System.Net;
    using Properties;
    using EldaLio.VNCViewerControl;
    using EldaLio.VNCViewerSDK;
    using Intel.Management.Wsman;
    using Intel.Management.Redirection;

    /// <summary>
    /// Load creates _viewerPanel and initialises _kvmObj before Shown queues the first worker run.
    /// Most handlers below call _viewerPanel directly, so they rely on InitializeVNCControl having
    /// run.
    /// </summary>
    public class RemoteSessionForm : Form
    {

        /// <summary>
        /// These delegates let the SDK callbacks re-enter themselves on the UI thread.
        /// </summary>
        private delegate void ServerInitHandler_D(EldaLio.VNCViewerSDK.IVNCViewerEvents sender, System.Drawing.Size desktopSize, string desktopName, EldaLio.VNCViewerSDK.VNCPixelFormat serverNativePixelFormat);
        private delegate void ViewerEvents_OnStatusCallback_D(IVNCViewerEvents sender, EldaLio.VNCViewerSDK.VNCViewerStatus status, string closeReason);
        private delegate void onDesktopResizeCallback_D(EldaLio.VNCViewerSDK.IVNCViewerEvents sender, System.Drawing.Size size);
        /// <summary>
        /// Created in InitializeVNCControl during Load and placed inside panelRemote. Every viewer
        /// operation, such as connect, disconnect, pixel format, key events and refresh, goes
        /// through this control.
        /// </summary>
        private VNCViewerControl _viewerPanel;
        /// <summary>
        /// Created in the constructor and initialised in Load. Outside RFB mode it opens the
        /// redirection to the host and hands back a local port for the viewer; its Port value also
        /// tells StopViewer which mode the session used.
        /// </summary>
        private KVMRedirection _kvmObj;
        /// <summary>
        /// Stays null until the first IDER boot creates it, and is then reused by later boots.
        /// endIDERSessionToolStripMenuItem_Click closes the session and the library object.
        /// </summary>
        private MediaRedirection _imrObj;
        /// <summary>
        /// Holds the value of the last SetConnectionState call. FormClosing reads it to decide
        /// between prompting and tearing down, or closing at once.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// Holds the WS-Management state for the current host. Worker runs operate on objects made
        /// by CreateUserState, and a completed enabling run copies its result back here. Load sets
        /// it to null when set-up fails, and Shown then starts no run.
        /// </summary>
        private WsmanConfig _wsmanConfig;
        /// <summary>
        /// Stays false for the first Start, so the startup log written during Load and the enabling
        /// run stays visible. Stop sets it to true, so every later Start begins with a cleared box.
        /// </summary>
        private bool _clearMessages;
        /// <summary>
        /// When true, Stop queues an RFB clear on the worker, and startToolStripMenuItem_Click runs
        /// that clear instead of the enabling sequence. Stop and FormClosing both reset it to
        /// false.
        /// </summary>
        private bool _restoreRFB;
        /// <summary>
        /// Written by AddClient when an IDER boot starts. Every later IDER call, and the close in
        /// endIDERSessionToolStripMenuItem_Click, uses this id.
        /// </summary>
        private UInt32 _clientId;
        /// <summary>
        /// Set in Load. When true, ServerInitHandler adds the host that was just connected to the
        /// recent-hosts list.
        /// </summary>
        private bool _cacheHost;
        /// <summary>
        /// Starts as null and is filled by the first successful LicenseManager lookup in
        /// StartViewer. After that the same key is reused for every later connect.
        /// </summary>
        private string _licenseKey;

        /// <summary>
        /// The designer container owns timer1, so disposing it stops and releases the timer. The
        /// base class disposes the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RemoteSessionForm));
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabelScreen = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripTime = new System.Windows.Forms.ToolStripStatusLabel();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.connectionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.startToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.stopToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.refreshToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.colorQualityToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.maxToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mediumToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.lowToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.scaleToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.fullScreenToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.customizeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ctrlAltDelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.powerControlToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.powerUpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.powerResetToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripSeparator();
            this.iDERBootToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.endIDERSessionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.optionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contentsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.indexToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.panelRemote = new System.Windows.Forms.Panel();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.powerDownToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.statusStrip1.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            this.backgroundWorker1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
            // 
            // richTextBox1
            // 
            this.richTextBox1.BackColor = System.Drawing.Color.Black;
            this.richTextBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.richTextBox1.ForeColor = System.Drawing.Color.White;
            this.richTextBox1.Location = new System.Drawing.Point(0, 24);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.ReadOnly = true;
            this.richTextBox1.Size = new System.Drawing.Size(651, 489);
            this.richTextBox1.TabIndex = 3;
            this.richTextBox1.Text = "Initializing Viewer...\n";
            // 
            // statusStrip1
            // 
            this.statusStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Visible;
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabelScreen,
            this.toolStripTime});
            this.statusStrip1.Location = new System.Drawing.Point(0, 513);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(651, 22);
            this.statusStrip1.TabIndex = 4;
            // 
            // toolStripStatusLabelScreen
            // 
            this.toolStripStatusLabelScreen.Name = "toolStripStatusLabelScreen";
            this.toolStripStatusLabelScreen.Size = new System.Drawing.Size(0, 17);
            // 
            // toolStripTime
            // 
            this.toolStripTime.Name = "toolStripTime";
            this.toolStripTime.Size = new System.Drawing.Size(0, 17);
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.connectionToolStripMenuItem,
            this.toolsToolStripMenuItem,
            this.helpToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.menuStrip1.Size = new System.Drawing.Size(651, 24);
            this.menuStrip1.TabIndex = 5;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openToolStripMenuItem,
            this.toolStripSeparator,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "&File";
            // 
            // openToolStripMenuItem
            // 
            this.openToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("openToolStripMenuItem.Image")));
            this.openToolStripMenuItem.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.openToolStripMenuItem.Name = "openToolStripMenuItem";
            this.openToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.O)));
            this.openToolStripMenuItem.Size = new System.Drawing.Size(146, 22);
            this.openToolStripMenuItem.Text = "&Open";
            this.openToolStripMenuItem.Visible = false;
            // 
            // toolStripSeparator
            // 
            this.toolStripSeparator.Name = "toolStripSeparator";
            this.toolStripSeparator.Size = new System.Drawing.Size(143, 6);
            this.toolStripSeparator.Visible = false;
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(146, 22);
            this.exitToolStripMenuItem.Text = "E&xit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click_1);
            // 
            // connectionToolStripMenuItem
            // 
            this.connectionToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.startToolStripMenuItem,
            this.stopToolStripMenuItem,
            this.refreshToolStripMenuItem,
            this.toolStripMenuItem1,
            this.colorQualityToolStripMenuItem,
            this.scaleToolStripMenuItem,
            this.fullScreenToolStripMenuItem});
            this.connectionToolStripMenuItem.Name = "connectionToolStripMenuItem";
            this.connectionToolStripMenuItem.Size = new System.Drawing.Size(81, 20);
            this.connectionToolStripMenuItem.Text = "Connection";
            // 
            // startToolStripMenuItem
            // 
            this.startToolStripMenuItem.Enabled = false;
            this.startToolStripMenuItem.Name = "startToolStripMenuItem";
            this.startToolStripMenuItem.Size = new System.Drawing.Size(144, 22);
            this.startToolStripMenuItem.Text = "Start";
            this.startToolStripMenuItem.Click += new System.EventHandler(this.startToolStripMenuItem_Click);
            // 
            // stopToolStripMenuItem
            // 
            this.stopToolStripMenuItem.Enabled = false;
            this.stopToolStripMenuItem.Name = "stopToolStripMenuItem";
            this.stopToolStripMenuItem.Size = new System.Drawing.Size(144, 22);
            this.stopToolStripMenuItem.Text = "Stop";
            this.stopToolStripMenuItem.Click += new System.EventHandler(this.stopToolStripMenuItem_Click);
            // 
            // refreshToolStripMenuItem
            // 
            this.refreshToolStripMenuItem.Enabled = false;
            this.refreshToolStripMenuItem.Name = "refreshToolStripMenuItem";
            this.refreshToolStripMenuItem.Size = new System.Drawing.Size(144, 22);
            this.refreshToolStripMenuItem.Text = "Refresh";
            this.refreshToolStripMenuItem.Click += new System.EventHandler(this.refreshToolStripMenuItem_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(141, 6);
            // 
            // colorQualityToolStripMenuItem
            // 
            this.colorQualityToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.maxToolStripMenuItem,
            this.mediumToolStripMenuItem,
            this.lowToolStripMenuItem});
            this.colorQualityToolStripMenuItem.Name = "colorQualityToolStripMenuItem";
            this.colorQualityToolStripMenuItem.Size = new System.Drawing.Size(144, 22);
            this.colorQualityToolStripMenuItem.Text = "Color Quality";
            // 
            // maxToolStripMenuItem
            // 
            this.maxToolStripMenuItem.CheckOnClick = true;
            this.maxToolStripMenuItem.Name = "maxToolStripMenuItem";
            this.maxToolStripMenuItem.Size = new System.Drawing.Size(128, 22);
            this.maxToolStripMenuItem.Text = "Maximum";
            this.maxToolStripMenuItem.Click += new System.EventHandler(this.maxToolStripMenuItem_Click);
            // 
            // mediumToolStripMenuItem
            // 
            this.mediumToolStripMenuItem.CheckOnClick = true;
            this.mediumToolStripMenuItem.Name = "mediumToolStripMenuItem";
            this.mediumToolStripMenuItem.Size = new System.Drawing.Size(128, 22);
            this.mediumToolStripMenuItem.Text = "Medium";
            this.mediumToolStripMenuItem.Click += new System.EventHandler(this.mediumToolStripMenuItem_Click);
            // 
            // lowToolStripMenuItem
            // 
            this.lowToolStripMenuItem.CheckOnClick = true;
            this.lowToolStripMenuItem.Name = "lowToolStripMenuItem";
            this.lowToolStripMenuItem.Size = new System.Drawing.Size(128, 22);
            this.lowToolStripMenuItem.Text = "Low";
            this.lowToolStripMenuItem.Click += new System.EventHandler(this.lowToolStripMenuItem_Click);
            // 
            // scaleToolStripMenuItem
            // 
            this.scaleToolStripMenuItem.Name = "scaleToolStripMenuItem";
            this.scaleToolStripMenuItem.Size = new System.Drawing.Size(144, 22);
            this.scaleToolStripMenuItem.Text = "Scale Video";
            this.scaleToolStripMenuItem.Click += new System.EventHandler(this.scaleToolStripMenuItem_Click);
            // 
            // fullScreenToolStripMenuItem
            // 
            this.fullScreenToolStripMenuItem.Name = "fullScreenToolStripMenuItem";
            this.fullScreenToolStripMenuItem.Size = new System.Drawing.Size(144, 22);
            this.fullScreenToolStripMenuItem.Text = "Full Screen";
            this.fullScreenToolStripMenuItem.Click += new System.EventHandler(this.fullScreenToolStripMenuItem_Click);
            // 
            // toolsToolStripMenuItem
            // 
            this.toolsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.customizeToolStripMenuItem,
            this.ctrlAltDelToolStripMenuItem,
            this.powerControlToolStripMenuItem,
            this.toolStripMenuItem2,
            this.optionsToolStripMenuItem});
            this.toolsToolStripMenuItem.Name = "toolsToolStripMenuItem";
            this.toolsToolStripMenuItem.Size = new System.Drawing.Size(48, 20);
            this.toolsToolStripMenuItem.Text = "&Tools";
            // 
            // customizeToolStripMenuItem
            // 
            this.customizeToolStripMenuItem.Name = "customizeToolStripMenuItem";
            this.customizeToolStripMenuItem.Size = new System.Drawing.Size(164, 22);
            this.customizeToolStripMenuItem.Text = "&Customize";
            this.customizeToolStripMenuItem.Visible = false;
            // 
            // ctrlAltDelToolStripMenuItem
            // 
            this.ctrlAltDelToolStripMenuItem.Name = "ctrlAltDelToolStripMenuItem";
            this.ctrlAltDelToolStripMenuItem.Size = new System.Drawing.Size(164, 22);
            this.ctrlAltDelToolStripMenuItem.Text = "Send Ctrl-Alt-Del";
            this.ctrlAltDelToolStripMenuItem.Click += new System.EventHandler(this.ctrlAltDelToolStripMenuItem_Click);
            // 
            // powerControlToolStripMenuItem
            // 
            this.powerControlToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.powerUpToolStripMenuItem,
            this.powerDownToolStripMenuItem,
            this.powerResetToolStripMenuItem,
            this.toolStripMenuItem3,
            this.iDERBootToolStripMenuItem,
            this.endIDERSessionToolStripMenuItem});
            this.powerControlToolStripMenuItem.Name = "powerControlToolStripMenuItem";
            this.powerControlToolStripMenuItem.Size = new System.Drawing.Size(164, 22);
            this.powerControlToolStripMenuItem.Text = "Power Control";
            // 
            // powerUpToolStripMenuItem
            // 
            this.powerUpToolStripMenuItem.Enabled = false;
            this.powerUpToolStripMenuItem.Name = "powerUpToolStripMenuItem";
            this.powerUpToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
            this.powerUpToolStripMenuItem.Text = "Power Up";
            this.powerUpToolStripMenuItem.Click += new System.EventHandler(this.powerUpToolStripMenuItem_Click);
            // 
            // powerResetToolStripMenuItem
            // 
            this.powerResetToolStripMenuItem.Enabled = false;
            this.powerResetToolStripMenuItem.Name = "powerResetToolStripMenuItem";
            this.powerResetToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
            this.powerResetToolStripMenuItem.Text = "Power Reset";
            this.powerResetToolStripMenuItem.Click += new System.EventHandler(this.powerResetToolStripMenuItem_Click);
            // 
            // toolStripMenuItem3
            // 
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            this.toolStripMenuItem3.Size = new System.Drawing.Size(160, 6);
            // 
            // iDERBootToolStripMenuItem
            // 
            this.iDERBootToolStripMenuItem.Name = "iDERBootToolStripMenuItem";
            this.iDERBootToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
            this.iDERBootToolStripMenuItem.Text = "Boot with IDER";
            this.iDERBootToolStripMenuItem.Click += new System.EventHandler(this.iDERBootToolStripMenuItem_Click);
            // 
            // endIDERSessionToolStripMenuItem
            // 
            this.endIDERSessionToolStripMenuItem.Enabled = false;
            this.endIDERSessionToolStripMenuItem.Name = "endIDERSessionToolStripMenuItem";
            this.endIDERSessionToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
            this.endIDERSessionToolStripMenuItem.Text = "End IDER Session";
            this.endIDERSessionToolStripMenuItem.Click += new System.EventHandler(this.endIDERSessionToolStripMenuItem_Click);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(161, 6);
            // 
            // optionsToolStripMenuItem
            // 
            this.optionsToolStripMenuItem.Name = "optionsToolStripMenuItem";
            this.optionsToolStripMenuItem.Size = new System.Drawing.Size(164, 22);
            this.optionsToolStripMenuItem.Text = "&Options...";
            this.optionsToolStripMenuItem.Click += new System.EventHandler(this.optionsToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.contentsToolStripMenuItem,
            this.indexToolStripMenuItem,
            this.toolStripSeparator5,
            this.aboutToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.helpToolStripMenuItem.Text = "&Help";
            // 
            // contentsToolStripMenuItem
            // 
            this.contentsToolStripMenuItem.Name = "contentsToolStripMenuItem";
            this.contentsToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
            this.contentsToolStripMenuItem.Text = "&Contents";
            this.contentsToolStripMenuItem.Visible = false;
            this.contentsToolStripMenuItem.Click += new System.EventHandler(this.contentsToolStripMenuItem_Click);
            // 
            // indexToolStripMenuItem
            // 
            this.indexToolStripMenuItem.Name = "indexToolStripMenuItem";
            this.indexToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
            this.indexToolStripMenuItem.Text = "&Index";
            this.indexToolStripMenuItem.Visible = false;
            this.indexToolStripMenuItem.Click += new System.EventHandler(this.indexToolStripMenuItem_Click);
            // 
            // toolStripSeparator5
            // 
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            this.toolStripSeparator5.Size = new System.Drawing.Size(157, 6);
            this.toolStripSeparator5.Visible = false;
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
            this.aboutToolStripMenuItem.Text = "About KVMView";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // panelRemote
            // 
            this.panelRemote.AutoSize = true;
            this.panelRemote.BackColor = System.Drawing.Color.Black;
            this.panelRemote.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panelRemote.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelRemote.Location = new System.Drawing.Point(0, 24);
            this.panelRemote.Name = "panelRemote";
            this.panelRemote.Size = new System.Drawing.Size(651, 489);
            this.panelRemote.TabIndex = 6;
            this.panelRemote.Visible = false;
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // powerDownToolStripMenuItem
            // 
            this.powerDownToolStripMenuItem.Name = "powerDownToolStripMenuItem";
            this.powerDownToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
            this.powerDownToolStripMenuItem.Text = "Power Down";
            this.powerDownToolStripMenuItem.Click += new System.EventHandler(this.powerDownToolStripMenuItem_Click_1);
            // 
            // RemoteSessionForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(651, 535);
            this.Controls.Add(this.panelRemote);
            this.Controls.Add(this.richTextBox1);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.menuStrip1);
            this.DoubleBuffered = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.MinimumSize = new System.Drawing.Size(400, 400);
            this.Name = "RemoteSessionForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "KVMView";
            this.Load += new System.EventHandler(this.RemoteSessionForm_Load);
            this.Shown += new System.EventHandler(this.RemoteSessionForm_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.RemoteSessionForm_FormClosing);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// Created at the top of InitializeComponent. timer1 is registered with it, which is why
        /// Dispose releases this container.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// One worker serves both the enabling sequence and the RFB clear, and both go to
        /// backgroundWorker1_DoWork. RunWorkerAsync throws while a run is active, so at most one of
        /// these runs at a time.
        /// </summary>
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        /// <summary>
        /// Serves as the message log. It fills the client area while disconnected,
        /// ServerInitHandler hides it once the remote panel is shown, and Stop brings it back.
        /// </summary>
        private System.Windows.Forms.RichTextBox richTextBox1;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem openToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem customizeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem optionsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem contentsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem indexToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem connectionToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem startToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem stopToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem refreshToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem scaleToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem fullScreenToolStripMenuItem;
        /// <summary>
        /// Hosts _viewerPanel. It stays hidden until ServerInitHandler shows it, and its AutoScroll
        /// flag records whether the view is unscaled.
        /// </summary>
        private System.Windows.Forms.Panel panelRemote;
        private System.Windows.Forms.ToolStripMenuItem powerControlToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem powerUpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem powerResetToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem iDERBootToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem3;
        private System.Windows.Forms.ToolStripMenuItem ctrlAltDelToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem colorQualityToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem maxToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem mediumToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem lowToolStripMenuItem;
        /// <summary>
        /// This is statusStrip1.Items[0]. It shows the remote desktop size, such as "1024x768",
        /// while connected.
        /// </summary>
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabelScreen;
        /// <summary>
        /// Its Enabled flag also records whether an IDER session is open. It is set once a session
        /// opens, and FormClosing checks it.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem endIDERSessionToolStripMenuItem;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        /// <summary>
        /// This is statusStrip1.Items[1]. timer1_Tick writes the elapsed session time here.
        /// </summary>
        private System.Windows.Forms.ToolStripStatusLabel toolStripTime;
        /// <summary>
        /// Ticks every 1000 ms while connected. Tag holds the UTC start time that ServerInitHandler
        /// stores before enabling it.
        /// </summary>
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.ToolStripMenuItem powerDownToolStripMenuItem;

        public RemoteSessionForm()
        {
            // InitializeComponent must run first, so that backgroundWorker1 exists when it is
            // handed to the config below.
            InitializeComponent();
            // The KVM library object is only constructed here. Its Init call waits for Load, where
            // a failure can be reported in the message box.
            _kvmObj = new KVMRedirection();
            _wsmanConfig = new WsmanConfig();
            // The config is given this form's worker before any run is queued, and every state
            // object made by CreateUserState comes from this config.
            _wsmanConfig.Worker = backgroundWorker1;
            _connected = false;
            _clearMessages = false;
            _restoreRFB = false;
            _cacheHost = false;
            _licenseKey = null;
            _imrObj = null;
        }

        private void InitializeKVMLib()
        {
            // A nonzero return means the library failed to initialise. The exception is caught in
            // RemoteSessionForm_Load and shown as a message.
            int ret = _kvmObj.Init();
            // Load calls this after InitializeVNCControl, so a library failure still leaves the
            // viewer control in place.
            if (ret != 0) {
                throw new ApplicationException(Resources.KVM_LIB_INIT_ERRROR);
            }
        }
        /// <summary>
        /// Instantiate and initialize the remote display control.
        /// </summary>
        private void InitializeVNCControl()
        {
            // A new control is created on each call, and Load calls this once per form.
            _viewerPanel = new VNCViewerControl();
            _viewerPanel.BorderStyle = BorderStyle.None;
            // All four SDK handlers are attached here, before StartViewer calls Connect for the
            // first time.
            _viewerPanel.ViewerEvents.OnServerInitCallback += new VNCViewerServerInitCallbackHandler(ServerInitHandler);
            _viewerPanel.ViewerEvents.OnStatusCallback += new VNCViewerStatusCallbackHandler(ViewerEvents_OnStatusCallback);
            _viewerPanel.ViewerEvents.OnCredentialsCallback += new VNCViewerCredentialsCallbackHandler(CredentialsHandler);
            _viewerPanel.ViewerEvents.OnDesktopResizeCallback += new VNCViewerDesktopResizeCallbackHandler(ViewerEvents_OnDesktopResizeCallback);
           
            // Fill is the scaled layout. scaleToolStripMenuItem_Click switches Dock to None for
            // unscaled viewing and sets explicit bounds.
            _viewerPanel.Dock = DockStyle.Fill;
            _viewerPanel.Anchor = AnchorStyles.None; 
            // The viewer joins panelRemote, which stays hidden until the server handshake
            // completes in ServerInitHandler.
            panelRemote.Controls.Add(_viewerPanel);

        }

        #region Displayer_events
        /// <summary>
        /// Runs once the server has sent its desktop size and name. From this point on the session
        /// counts as connected.
        /// </summary>
        private void ServerInitHandler(EldaLio.VNCViewerSDK.IVNCViewerEvents sender, System.Drawing.Size desktopSize, string desktopName, EldaLio.VNCViewerSDK.VNCPixelFormat serverNativePixelFormat)
        {
            // SDK callbacks can arrive off the UI thread. BeginInvoke queues the call back onto
            // the UI thread without blocking the SDK.
            if (this.InvokeRequired) {
                this.BeginInvoke(new ServerInitHandler_D(ServerInitHandler), sender, desktopSize, desktopName, serverNativePixelFormat);
                return;
            }
            // The start time must be stored before the timer is enabled, because timer1_Tick casts
            // Tag to DateTime on every tick.
            timer1.Tag = DateTime.UtcNow;
            timer1.Enabled = true;
            // Options stays disabled while connected, so the host and credentials cannot change
            // under a live session. ViewerEvents_OnStatusCallback enables it again.
            stopToolStripMenuItem.Enabled = true;
            startToolStripMenuItem.Enabled = false;
            optionsToolStripMenuItem.Enabled = false;
            // The resource string takes the host as its argument, so the title names the machine
            // being viewed.
            this.Text = string.Format(Resources.STATUS_CONNECTED, Settings.Default.Host);
            // For a 1280x1024 remote desktop the label reads "1280x1024".
            statusStrip1.Items[0].Text = string.Format("{0}x{1}", desktopSize.Width, desktopSize.Height);
            ShowMessage(Resources.STATUS_SUCCEEDED);
            // Calling this after the desktop size is known lets an unscaled view size the viewer
            // from ServerDesktopWidth and ServerDesktopHeight.
            SetConnectionState(true);
            panelRemote.Visible = true;
            // ShowMessage just made the log visible again, so the log is hidden after the success
            // line is written and the viewer panel shows.
            richTextBox1.Visible = false;
            if (_cacheHost) {
                // The host is inserted at the front only if it is not already listed, so repeated
                // connects add no duplicates.
                if (!ViewerSettings.Default.Hosts.Contains(Settings.Default.Host)) {
                    // Index 0 puts the newest host first in the list, and Save persists it at
                    // once.
                    ViewerSettings.Default.Hosts.Insert(0, Settings.Default.Host);
                    ViewerSettings.Default.Save();
                }
            }
        }
        /// <summary>
        /// This handler touches no controls. It only reads settings, so unlike the other callbacks
        /// it is not marshalled onto the UI thread.
        /// </summary>
        private void CredentialsHandler(EldaLio.VNCViewerSDK.IVNCViewerEvents sender, bool usernameRequired, out string username, bool passwordRequired, out string password)
        {
            // A username is never supplied. The saved RFB password is returned only when the
            // server asks for one.
            username = string.Empty;
            password = string.Empty;
            if (passwordRequired) {
                password = Settings.Default.RFBPassword;
            }
        }
        private void ViewerEvents_OnDesktopResizeCallback(IVNCViewerEvents sender, System.Drawing.Size size)
        {
            if (this.InvokeRequired) {
                this.BeginInvoke(new onDesktopResizeCallback_D(ViewerEvents_OnDesktopResizeCallback), sender, size);
                return;
            }
            // While Dock is Fill the parent layout sets the size. This assignment mainly shows in
            // unscaled mode, where Dock is None.
            _viewerPanel.Size = size;
        }
        private void ViewerEvents_OnStatusCallback(EldaLio.VNCViewerSDK.IVNCViewerEvents sender, EldaLio.VNCViewerSDK.VNCViewerStatus status, string closeReason)
        {
            if (this.InvokeRequired) {
                this.BeginInvoke(new ViewerEvents_OnStatusCallback_D(this.ViewerEvents_OnStatusCallback), sender, status, closeReason);
                return;
            }
            // Any status callback is treated as the end of the session: the menus go back to the
            // disconnected state and the viewer is stopped.
            this.Text = System.Windows.Forms.Application.ProductName;
            stopToolStripMenuItem.Enabled = false;
            startToolStripMenuItem.Enabled = true;
            optionsToolStripMenuItem.Enabled = true;
            // The status is logged before Stop runs, and Stop leaves the log visible, so the
            // reason for the disconnect stays on screen.
            ShowMessage(GetViewStatusText(status));
            Stop();
        }
        private string GetViewStatusText(EldaLio.VNCViewerSDK.VNCViewerStatus status)
            // Please read Appendix E of the Software Developer Guide, "SDK Return Codes
            // Reference" for an explanation of each of these values.
        {
            // Statuses not listed here give an empty string, which shows as a blank line in the
            // message box.
            string statusText = string.Empty;
            // Each listed SDK status maps to one resource string. For example, DNSFailure gives
            // STATUS_DNS_FAILURE.
            switch (status) {
                case VNCViewerStatus.AuthenticationFailure:
                    statusText = Resources.STATUS_AUTHENTICATION_FAILD;
                    break;
                case VNCViewerStatus.ConnectionClosed:
                    statusText = Resources.STATUS_CLOSED;
                    break;
                case VNCViewerStatus.ConnectionRefused:
                    statusText = Resources.STATUS_REFUSED;
                    break;
                case VNCViewerStatus.ConnectionTimedOut:
                    statusText = Resources.STATUS_TIMEOUT;
                    break;
                case VNCViewerStatus.Disconnected:
                    statusText = Resources.STATUS_DISCONNECTED;
                    break;
                case VNCViewerStatus.DNSFailure:
                    statusText = Resources.STATUS_DNS_FAILURE;
                    break;
                case VNCViewerStatus.Exited:
                    statusText = Resources.STATUS_EXITED;
                    break;
                case VNCViewerStatus.HostUnreachable:
                    statusText = Resources.STATUS_HOST_UNREACHABLE;
                    break;
                case VNCViewerStatus.NetworkUnreachable:
                    statusText = Resources.STATUS_NO_NETWORK;
                    break;
                case VNCViewerStatus.ServerSignatureFailure:
                    statusText = Resources.STATUS_SIGNATURE_FAILURE;
                    break;
                case VNCViewerStatus.ServerUnsupported:
                    statusText = Resources.STATUS_UNSUPPORTED;
                    break;
                case VNCViewerStatus.Stopped:
                    statusText = Resources.STATUS_STOPPED;
                    break;
                default:
                    break;
            }
            return statusText;
        }
        /// <summary>
        /// This method is used to display viewer connection status messages.
        /// </summary>
        /// <param name="message"></param>
        private void ShowMessage(string message)
        {
            // Writes are skipped once the box has been disposed, as during form shutdown.
            if (!richTextBox1.IsDisposed) {
                // Logging makes the box visible even during a session. This is why
                // ServerInitHandler hides it again after logging success.
                richTextBox1.Visible = true;
                richTextBox1.AppendText(message);
                richTextBox1.AppendText(System.Environment.NewLine);
                // Scrolling to the caret keeps the newest line in view as the log grows.
                richTextBox1.ScrollToCaret();
            }
        }

        #endregion

        #region Connection Control
        /// <summary>
        /// Start viewer connection
        /// </summary>
        public void Start()
        {
            // The title is also written to the log as the first line of each attempt.
            Text = string.Format(Resources.STATUS_CONNECTING, Settings.Default.Host);
            if (_clearMessages) {
                richTextBox1.Clear();
            }
            // The log is cleared, when needed, before this line, so the new attempt's header is
            // always the first entry.
            ShowMessage(Text);
            // The session controls are enabled before the viewer finishes connecting.
            // ServerInitHandler later shows the remote panel; a failed start disables them again.
            SetConnectionState(true);
            if (StartViewer() != 0) {
                SetConnectionState(false);
            }
        }
        /// <summary>
        /// Starts viewer connection and the KVM statemachine transition
        /// </summary>
        private int StartViewer()
        {
            int ret = 0;
            // The certificate file is set again on every start, because an enabling run may have
            // just filled an empty file from the certificate store.
            _kvmObj.SetCertificates(KVMSettings.CertificateFile, string.Empty, string.Empty);
            // The host and password are copied from settings on every start, so changes made in
            // the connect dialog take effect on the next connect.
            _kvmObj.Host = Settings.Default.Host;
            _kvmObj.Password = Settings.Default.Password;

            // When the host is reached through the management presence server, the KVM library is
            // given its SOCKS proxy and credentials.
            MpsManager mpsMgr = new MpsManager();
            if (mpsMgr.IsConnected(Settings.Default.Host) && !string.IsNullOrEmpty(mpsMgr.SocksProxy)) {
                // A proxy such as "proxy.local:1080" gives Proxy "proxy.local" and ProxyPort 1080.
                // Without a port part, ProxyPort keeps its previous value. ushort.Parse throws for
                // a port that is not numeric or is above 65535.
                string[] proxy = mpsMgr.SocksProxy.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                _kvmObj.Proxy = proxy[0];
                if (proxy.Length > 1) {
                    _kvmObj.ProxyPort = ushort.Parse(proxy[1]);
                }
                _kvmObj.ProxyUser = mpsMgr.SocksUser;
                _kvmObj.ProxyPassword = mpsMgr.SocksPassword;
            }

            // RFB mode connects the viewer straight to the host on the standard VNC port 5900, and
            // skips the KVM library.
            if (Settings.Default.UseRFB == true) {
                // Recording port 5900 here is how StopViewer later recognises RFB mode and skips
                // stopping the KVM library.
                _kvmObj.Port = 5900;
                _viewerPanel.Connect(Settings.Default.Host);
            }
            else {
                // The username is only used for the library connection. RFB mode authenticates
                // through CredentialsHandler with the RFB password alone.
                _kvmObj.Username = Settings.Default.UserName;
                // 16995 is the TLS redirection port and 16994 the plain-text one.
                if (Settings.Default.UseTLS == true) {
                    _kvmObj.Port = 16995;
                }
                else {
                    _kvmObj.Port = 16994;
                }
                int port = 0;
                // A nonzero result stops the attempt before the viewer is touched. The port that
                // comes back is a local listener on this machine.
                ret = _kvmObj.Start(out port);
                if (ret != 0) {
                    ShowMessage(Resources.STATUS_START_FAILED);
                    return ret;
                }
                else {
                    String addr = System.Net.IPAddress.Loopback.ToString() + ":" + port;
                    ShowMessage(String.Format(Resources.STATUS_PROXY_CONNECT, addr));
                    _viewerPanel.Connect(addr);
                    // The key is fetched once and cached. A null result is retried on the next
                    // start, and the connection still proceeds without a license.
                    if (_licenseKey == null) {
                        _licenseKey = LicenseManager.GetLicenseKey();
                    }
                    if (_licenseKey != null) {
                        _viewerPanel.Viewer.SetLicense(_licenseKey);
                    }
                    else {
                        ShowMessage(String.Format(Resources.STATUS_NO_LICENSE));
                    }
                }
            }
            // The RFB path never changes ret, so it returns 0 and Start does not roll back the
            // connection state.
            return ret;
        }
        /// <summary>
        /// Stop viewer connection
        /// </summary>
        public void Stop()
        {
            // The UI is reset before StopViewer runs, so the form shows the disconnected state
            // even if tearing down the viewer takes time.
            SetConnectionState(false);
            panelRemote.Visible = false;
            richTextBox1.Visible = true;
            // Stopping the timer freezes the elapsed clock. The label is then cleared on the next
            // line.
            timer1.Enabled = false;
            statusStrip1.Items[1].Text = string.Empty;
            statusStrip1.Items[0].Text = string.Empty;
            // The result of StopViewer is not checked. Stop carries on to its flag updates
            // whatever it returns.
            StopViewer();
            // The next Start clears the message box, so each new attempt begins with an empty log.
            _clearMessages = true;
            // RunWorkerAsync throws if the worker is already running, so the RFB clear is only
            // queued when the worker is idle. The flag is reset either way.
            if (_restoreRFB && !backgroundWorker1.IsBusy) {
                backgroundWorker1.RunWorkerAsync(_wsmanConfig.CreateUserState(WsmanConfig.WsmanState.RandomRFBClear));
            }
            _restoreRFB = false;
        }
        /// <summary>
        /// Stops viewer connection and the KVM statemachine transition
        /// </summary>
        private int StopViewer()
        {
            int ret = 0;
            // The viewer disconnects before the library is stopped, so it is not reading from a
            // local port that is already closed.
            _viewerPanel.Disconnect();
            // Port 5900 means the session ran in RFB mode, where the KVM library was never
            // started, so there is nothing to stop.
            if (_kvmObj.Port != 5900) {
                ret = _kvmObj.Stop();
            }
            return ret;
        }
        /// <summary>
        /// Set the controls to enable or disable a connection.
        /// </summary>
        /// <param name="enabled"></param>
        private void SetConnectionState(bool enabled)
        {
            // This flag is the only connection state that FormClosing sees.
            _connected = enabled;
            maxToolStripMenuItem.Enabled = enabled;
            mediumToolStripMenuItem.Enabled = enabled;
            lowToolStripMenuItem.Enabled = enabled;
            refreshToolStripMenuItem.Enabled = enabled;
            // Load sets this visibility from WsmanConfig.CanWsman. Each call here makes the menu
            // visible, and the items below are enabled or disabled one by one.
            powerControlToolStripMenuItem.Visible = true;
            // Power and IDER items also need WS-Management. Ctrl-Alt-Del and colour options need
            // only the viewer connection.
            powerUpToolStripMenuItem.Enabled = enabled && WsmanConfig.CanWsman;
            powerResetToolStripMenuItem.Enabled = enabled && WsmanConfig.CanWsman;
            powerDownToolStripMenuItem.Enabled = enabled && WsmanConfig.CanWsman;
            iDERBootToolStripMenuItem.Enabled = enabled && WsmanConfig.CanWsman;
            ctrlAltDelToolStripMenuItem.Enabled = enabled;
            // With no host configured, Start stays disabled whatever the connection state.
            if (Settings.Default.Host.Length == 0) {
                // When a host is set, this method leaves Start as it is, and the connect and
                // status handlers set it instead.
                startToolStripMenuItem.Enabled = false;
            }
            if (enabled) {
                // Passing null EventArgs tells these handlers to apply the current Checked state
                // rather than toggle it, so the saved view options are replayed on every connect.
                scaleToolStripMenuItem_Click(scaleToolStripMenuItem, null);
                fullScreenToolStripMenuItem_Click(fullScreenToolStripMenuItem, null);
                // Only the first checked quality is applied. Load checks at most one, and each
                // quality handler clears the other two.
                if (this.maxToolStripMenuItem.Checked) {
                    maxToolStripMenuItem_Click(maxToolStripMenuItem, null);
                }
                else if (this.mediumToolStripMenuItem.Checked) {
                    mediumToolStripMenuItem_Click(mediumToolStripMenuItem, null);
                }
                else if (lowToolStripMenuItem.Checked) {
                    lowToolStripMenuItem_Click(lowToolStripMenuItem, null);
                }
            }
        }

        private void getConnectionDataParameters(out string scaling, out string lastUseEncoding, out string requestedEncoding)
        {
            // For example "1024x768 scaled to 800x600": the server desktop size followed by the
            // size actually drawn.
            scaling = string.Format("{0}x{1} scaled to {2}x{3}",
                _viewerPanel.GetProperty(VNCViewerProperty.ServerDesktopWidth),
                _viewerPanel.GetProperty(VNCViewerProperty.ServerDesktopHeight),
                _viewerPanel.ServerDesktopDisplaySize.Width,
                _viewerPanel.ServerDesktopDisplaySize.Height);
            // The property comes back as a number and is cast to the SDK encoding enum, so the
            // text is the enum member's name.
            lastUseEncoding = ((VNCEncoding)_viewerPanel.GetProperty(VNCViewerProperty.LastUsedEncoding)).ToString();
            // The requested encoding is read as the text of the viewer's "PreferredEncoding"
            // parameter, which can differ from the encoding actually used.
            requestedEncoding = _viewerPanel.GetParameter("PreferredEncoding");
        }
        #endregion
        #region Events
        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Result is only set when DoWork ran the enabling step, so only that run copies its
            // state back into the form's config; a run that threw has no Result and is reported.
            if (e.Error != null) {
                ShowMessage(e.Error.Message);
            }
            else if (e.Result != null) {
                ((WsmanConfig)e.Result).CopyTo(_wsmanConfig);
            }
            // Every completed run starts the viewer whenever a host is configured.
            if (Settings.Default.Host.Length > 0) {
                // A run queued by Stop for the RFB clear also ends here, so it too leads to a new
                // Start whenever a host is configured.
                Start();
            }
        }

        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Progress value 1 carries window-title text. Any other value carries a line for the
            // message box.
            if (e.ProgressPercentage == 1) {
                // BackgroundWorker raises ProgressChanged on the thread that started the run, so
                // setting the title and writing the log are done on the UI thread.
                this.Text = e.UserState.ToString();
            }
            else {
                ShowMessage(e.UserState.ToString());
            }
        }
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            // The argument is the state object made by CreateUserState. Its State value decides
            // which of the independent steps below run.
            WsmanConfig wsman = e.Argument as WsmanConfig;
            Settings appcfg = Settings.Default;
            //ensure we have the latest certificates in the certificate file
            if (wsman.State == WsmanConfig.WsmanState.Enabling && Settings.Default.UseTLS == true) {
                 // Certificates are only checked for the enabling sequence over TLS, because a
                 // plain-text session does not use the file.
                 wsman.LogMessage(Resources.STATUS_USING_TLS);
                 FileInfo certfile = new FileInfo(KVMSettings.CertificateFile);
                 // FileInfo.Length throws if the file does not exist. An empty file is filled from
                 // the certificate store before a TLS session uses it.
                 if (certfile.Length == 0) {
                     wsman.LogMessage(Resources.STATUS_LOADING_CERTS);
                     // The certificate form loads the local store and writes its certificates into
                     // the certificate file that StartViewer and the IDER session read.
                     Intel.Manageability.KVM.CertForm form = new Intel.Manageability.KVM.CertForm();
                     form.CertFile = certfile.FullName;
                     form.LoadStore();
                     form.SaveCerts();
                 }
            }

            if (wsman.State == WsmanConfig.WsmanState.Enabling) {
                // DNS is resolved before any logging or session work, so the later steps use the
                // resolved host.
                wsman.ResolveDNS();
                if (appcfg.Host.Equals(String.Empty)) {
                    // An empty host is logged as configuration mode, and the run carries on to the
                    // enabling checks below.
                    wsman.LogMessage(Resources.CONFIG_MODE);
                }
                else {
                    string status = String.Format(Resources.STATUS_CONNECTING, Settings.Default.Host);
                    // ReportProgress is only made while the worker is running. The title change
                    // shows up on the UI thread through ProgressChanged.
                    if (backgroundWorker1.IsBusy) {
                        backgroundWorker1.ReportProgress(1, status);
                    }
                    wsman.LogMessage(status);
                    // A configured username means Digest authentication, and an empty one means
                    // Kerberos, so each run logs exactly one of the two.
                    if (!appcfg.UserName.Equals(string.Empty)) {
                        wsman.LogMessage(Resources.STATUS_USING_DIGEST);
                    }
                    else {
                        if (appcfg.UserName.Equals(string.Empty)) {
                            wsman.LogMessage(Resources.STATUS_USING_KERBEROS);
                        }
                    }
                }
                if (appcfg.UseRFB) {
                    wsman.LogMessage(Resources.STATUS_USING_RFB);
                }
            }
            //enable viewer on server
            if (wsman.State == WsmanConfig.WsmanState.Enabling && Settings.Default.EnableRediretion && WsmanConfig.CanWsman) {
                // Enabling on the target only happens when redirection enabling is on in settings
                // and WS-Management is available. Otherwise Result stays null and
                // RunWorkerCompleted leaves _wsmanConfig unchanged.
                MpsManager mpsMgr = new MpsManager();
                if (mpsMgr.IsConnected(Settings.Default.Host)) {
                    wsman.LogMessage("Using mps proxy");
                    wsman.LogMessage("HTTP proxy " + mpsMgr.HttpProxy);
                    wsman.LogMessage("Redirection proxy " + mpsMgr.SocksProxy);
                }
                // A session is created before KVM is enabled. If either call throws, Result is
                // never set, and the exception reaches RunWorkerCompleted as e.Error.
                wsman.CreateSession();
                wsman.EnableKVM();
                e.Result = wsman;
            }
            // The RFB clear runs on its own and does not depend on the enabling branch above.
            if (wsman.State == WsmanConfig.WsmanState.RandomRFBClear) {
                // This is the only step for a RandomRFBClear run. Stop and
                // startToolStripMenuItem_Click both queue it when _restoreRFB is set.
                wsman.DisableRFB();
            }
        }
        /// <summary>
        /// Runs the connect dialoug
        /// </summary>
        private void optionsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The wait cursor covers the time taken to build the dialog.
            Cursor.Current = Cursors.WaitCursor;
            ConnectForm form = null;
            // Passing a prepared ConnectForm as sender, as the IDER handler does, shows that
            // dialog instead of a new one, together with any mode already set on it.
            if (sender is ConnectForm) {
                form = (ConnectForm)sender;
            }
            else {
                form = new ConnectForm();
            }
            if (form.ShowDialog() == DialogResult.OK) {
                // Start is only enabled once a host is configured, so an OK with an empty host
                // leaves it disabled.
                startToolStripMenuItem.Enabled = Settings.Default.Host.Length > 0;
                // The config is reset before connecting, because the host or credentials may have
                // changed in the dialog.
                this._wsmanConfig.Reset();
                // This connects directly without a worker run, so no enabling sequence runs before
                // it.
                Start();
            }
        }
        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The About dialog is modal, so the session window waits until it is closed.
            AboutForm form = new AboutForm();
            form.ShowDialog();
        }
        private void RemoteSessionForm_Load(object sender, EventArgs e)
        {
            try {
                // clear previous session messages
                File.WriteAllText(WsmanConfig.LogFile, string.Empty);
                // The viewer is created before the library is initialised, so a library failure
                // still leaves a viewer control for the handlers to use.
                this.InitializeVNCControl();
                this.InitializeKVMLib();
            }
            catch (Exception ex) {
                ShowMessage(ex.Message);
                // Only the message is shown to the user. The stack trace goes to the log file
                // through the config, which still exists at this point.
                _wsmanConfig.LogMessage2(ex.StackTrace);
                // A null config is the signal for RemoteSessionForm_Shown to skip the enabling
                // run, since the viewer or the KVM library could not be set up.
                _wsmanConfig = null;
            }
            // Credentials and settings are loaded outside the try, so the window layout and menus
            // are still restored after a set-up failure.
            KVMSettings.LoadCredentials();
            Settings appcfg = Settings.Default;
            ViewerSettings viewerSettings = ViewerSettings.Default;
            // Saved bounds are applied only when both width and height are positive, so a first
            // run keeps the designer size and centres the window.
            if ((viewerSettings.WindowWidth > 0) && (viewerSettings.WindowHeight > 0)) {
                // For example, saved values of X 100, Y 50, width 800 and height 600 place the
                // window at 100,50 with that size.
                this.SetBounds(viewerSettings.XLocation, viewerSettings.YLocation, viewerSettings.WindowWidth, viewerSettings.WindowHeight);
            }
            // Colour quality is stored as 0 for Maximum, 1 for Medium and 2 for Low. Any other
            // value leaves all three unchecked.
            switch (viewerSettings.ColorQuality) {
                case 0:
                    maxToolStripMenuItem.Checked = true;
                    break;
                case 1:
                    mediumToolStripMenuItem.Checked = true;
                    break;
                case 2:
                    lowToolStripMenuItem.Checked = true;
                    break;
            }
            // These check states are only applied to the viewer when SetConnectionState replays
            // them on connect.
            fullScreenToolStripMenuItem.Checked = viewerSettings.FullScreen;
            scaleToolStripMenuItem.Checked = viewerSettings.Scale;
            powerControlToolStripMenuItem.Visible = WsmanConfig.CanWsman;
            // Reading Handle forces the window handle to exist now, so InvokeRequired and
            // BeginInvoke in the SDK callbacks work even if a callback fires before the form is
            // shown.
            IntPtr ptr = this.Handle;
            // Only a session that begins without a host adds the host to the recent-hosts list
            // after a successful connect.
            _cacheHost = Settings.Default.Host.Equals(string.Empty);
            // An empty host means this session has nothing to connect to yet, so the user is asked
            // for one before the window is shown.
            if (Settings.Default.Host.Equals(string.Empty)) {
                ConnectForm connect = new ConnectForm();
                connect.HideOptions();
                // Cancelling the first host prompt closes the application, since there is nothing
                // to connect to.
                if (connect.ShowDialog() == DialogResult.Cancel) {
                    // Closing from Load ends the form before Shown fires, so no worker run is
                    // queued.
                    Close();
                    return;
                }
                // The config is null after a failed set-up, so the reset is only done when one
                // exists.
                if (this._wsmanConfig != null) {
                    this._wsmanConfig.Reset();
                }
            }
        }

        private void RemoteSessionForm_FormClosing(object sender, FormClosingEventArgs e)
        {
        // Only a live connection prompts for confirmation, saves the view settings and tears down
        // the session. Otherwise the form closes at once.
        if (_connected) {
                DialogResult ret = MessageBox.Show(Resources.EXIT_PROMPT, Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (ret == DialogResult.No) {
                    e.Cancel = true;
                    return;
                }
                ViewerSettings viewerSettings = ViewerSettings.Default;
                //save to viewer settings
                if (WindowState == FormWindowState.Normal) {
                    viewerSettings.XLocation = this.Location.X;
                    viewerSettings.YLocation = this.Location.Y;
                    viewerSettings.WindowWidth = this.Width;
                    viewerSettings.WindowHeight = this.Height;
                }
                viewerSettings.FullScreen = this.fullScreenToolStripMenuItem.Checked;
                viewerSettings.Scale = this.scaleToolStripMenuItem.Checked;
                // The same 0, 1 and 2 mapping is read back in Load. If none is checked, the stored
                // value stays as it was.
                if (maxToolStripMenuItem.Checked) {
                    viewerSettings.ColorQuality = 0;
                }
                else if (mediumToolStripMenuItem.Checked) {
                    viewerSettings.ColorQuality = 1;
                }
                else if (lowToolStripMenuItem.Checked) {
                    viewerSettings.ColorQuality = 2;
                }
                // Settings are saved before the session is torn down, so a slow or failing stop
                // cannot lose them.
                viewerSettings.Save();
                if (_restoreRFB) {
                    this.backgroundWorker1_DoWork(this, new DoWorkEventArgs(null));
                }
                // The flag is cleared before Stop, so Stop does not queue a worker run while the
                // form is closing.
                _restoreRFB = false;
                Stop();
                // A still-open IDER session is closed after the viewer stops.
                if (endIDERSessionToolStripMenuItem.Enabled) {
                    // A new EventArgs is passed, but that handler ignores its arguments.
                    endIDERSessionToolStripMenuItem_Click(this, new EventArgs());
                }
            }
        }

        private void startToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Trim makes a host made only of spaces count as no host, so the user is prompted
            // again.
            if (Settings.Default.Host.Trim().Equals(string.Empty)) {
                ConnectForm connect = new ConnectForm();
                connect.HideOptions();
                // Cancelling here abandons the start, and the worker stays idle.
                if (connect.ShowDialog() == DialogResult.Cancel) {
                    return;
                }
            }
            // Start first clears RFB when that is pending, and otherwise runs the full enable
            // sequence. Either run ends by calling Start from RunWorkerCompleted.
            if (_restoreRFB) {
                // Only one of the two runs is queued per click. An RFB clear pending from Stop
                // takes the place of enabling this time.
                backgroundWorker1.RunWorkerAsync(_wsmanConfig.CreateUserState(WsmanConfig.WsmanState.RandomRFBClear));
            }
            else {
                backgroundWorker1.RunWorkerAsync(_wsmanConfig.CreateUserState(WsmanConfig.WsmanState.Enabling));
            }
        }

        private void stopToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // This is the same teardown that a status callback from the SDK triggers.
            Stop();
        }

        private void maxToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // With CheckOnClick the clicked item toggles itself, so the handler clears the other
            // two to keep at most one quality checked.
            lowToolStripMenuItem.Checked = false;
            mediumToolStripMenuItem.Checked = false;
            // Maximum is 16-bit RGB565, Medium 16-bit RGB555 and Low 8-bit indexed.
            _viewerPanel.SetPixelFormat(ViewerPixelFormat.Format16bppRgb565);
        }

        private void mediumToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // This mirrors maxToolStripMenuItem_Click for RGB555, clearing the other two items.
            lowToolStripMenuItem.Checked = false;
            maxToolStripMenuItem.Checked = false;
            _viewerPanel.SetPixelFormat(ViewerPixelFormat.Format16bppRgb555);
        }

        private void lowToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // This mirrors the other quality handlers for the 8-bit indexed format.
            mediumToolStripMenuItem.Checked = false;
            maxToolStripMenuItem.Checked = false;
            _viewerPanel.SetPixelFormat(ViewerPixelFormat.Format8bppIndexed);
        }

        private void ctrlAltDelToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Keys.Menu is Alt. All three keys go down before any is released, so the remote side
            // sees one Ctrl-Alt-Del chord.
            _viewerPanel.Viewer.SendKeyEvent(VNCKeyEventType.Down, VNCViewerSDK.SpecialKeyToXKeySymbol((uint)Keys.ControlKey));
            _viewerPanel.Viewer.SendKeyEvent(VNCKeyEventType.Down, VNCViewerSDK.SpecialKeyToXKeySymbol((uint)Keys.Menu));
            _viewerPanel.Viewer.SendKeyEvent(VNCKeyEventType.Down, VNCViewerSDK.SpecialKeyToXKeySymbol((uint)Keys.Delete));
            // The keys are released in the same order they were pressed, after all three are down.
            _viewerPanel.Viewer.SendKeyEvent(VNCKeyEventType.Up, VNCViewerSDK.SpecialKeyToXKeySymbol((uint)Keys.ControlKey));
            _viewerPanel.Viewer.SendKeyEvent(VNCKeyEventType.Up, VNCViewerSDK.SpecialKeyToXKeySymbol((uint)Keys.Menu));
            _viewerPanel.Viewer.SendKeyEvent(VNCKeyEventType.Up, VNCViewerSDK.SpecialKeyToXKeySymbol((uint)Keys.Delete));
        }

        private void scaleToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // A null EventArgs marks a programmatic call from SetConnectionState; only a real menu
            // click flips the check mark.
            if (e != null) { // from UI
                scaleToolStripMenuItem.Checked = !scaleToolStripMenuItem.Checked;
            }
            if (scaleToolStripMenuItem.Checked) {
                _viewerPanel.Dock = DockStyle.Fill;
                panelRemote.AutoScroll = false;
                // A maximized window hides the status strip, because full screen maximizes the
                // form and hides the strip.
                if (this.WindowState != FormWindowState.Maximized) {
                    this.statusStrip1.Visible = true;
                }
            }
            else {
                // Unscaled mode hides the status strip, and the full screen handler reads
                // panelRemote.AutoScroll to decide whether to show it again.
                this.statusStrip1.Visible = false;
                panelRemote.AutoScroll = true;
                _viewerPanel.Dock = DockStyle.Fill;
                _viewerPanel.Dock = DockStyle.None;
                // The bounds only take effect with Dock set to None, because a docked control is
                // sized by its parent. The viewer is then sized to the remote desktop, and the
                // panel scrolls over it.
                _viewerPanel.SetBounds(0, 0, _viewerPanel.GetProperty(VNCViewerProperty.ServerDesktopWidth), _viewerPanel.GetProperty(VNCViewerProperty.ServerDesktopHeight));
            }
            // Repainting the panel at once shows the new docking or bounds without waiting for the
            // next layout pass.
            panelRemote.Refresh();
        }

        private void fullScreenToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // SetConnectionState calls this with null EventArgs and the item itself as sender, so
            // the check mark is applied without being toggled.
            if (e != null) { // from UI
                fullScreenToolStripMenuItem.Checked = !fullScreenToolStripMenuItem.Checked;
            }
            if (fullScreenToolStripMenuItem.Checked) {
                this.statusStrip1.Visible = false;
                // The border is removed before the window is maximized, so the maximized form has
                // no title bar or frame.
                this.FormBorderStyle = FormBorderStyle.None;
                this.WindowState = FormWindowState.Maximized;
                ((ToolStripMenuItem)sender).Checked = true;
            }
            else {
                this.FormBorderStyle = FormBorderStyle.Sizable;
                this.WindowState = FormWindowState.Normal;
                // The status strip comes back only in scaled mode, because unscaled mode keeps it
                // hidden.
                if (!panelRemote.AutoScroll) {
                    // AutoScroll set to false means scaled mode, the only mode in which the strip
                    // is shown.
                    this.statusStrip1.Visible = true;
                }
            }
            // The panel is repainted at once after the window size changes.
            panelRemote.Refresh();
        }

        private void exitToolStripMenuItem_Click_1(object sender, EventArgs e)
        {
            // Close raises FormClosing, which prompts for confirmation and saves settings while a
            // session is live.
            this.Close();
        }

        private void refreshToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Asks the viewer to redraw the whole remote screen. The menu item is only enabled
            // while connected.
            _viewerPanel.RefreshScreen();
        }

        private void powerUpToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The string code goes to the config, which sends the power command over
            // WS-Management. The viewer session is left running.
            _wsmanConfig.PowerControl("2");
        }
        private void powerDownToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _wsmanConfig.PowerControl("12");
        }
        /// <summary>
        /// This is the handler wired to Power Down. It stops the viewer before sending the power
        /// command.
        /// </summary>
        private void powerDownToolStripMenuItem_Click_1(object sender, EventArgs e)
        {
            Stop();
            // Stop runs first, so the viewer and any pending RFB clear are dealt with before the
            // power command is sent.
            _wsmanConfig.PowerControl("8");
        }
        private void powerResetToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Like power up, the reset is sent while the viewer stays connected.
            _wsmanConfig.PowerControl("10");
        }

        private void RemoteSessionForm_Shown(object sender, EventArgs e)
        {
            // Shown fires after Load, so this run sees any host entered at Load's prompt. A null
            // config from a failed set-up skips the run.
            if (_wsmanConfig != null) {
                backgroundWorker1.RunWorkerAsync(_wsmanConfig.CreateUserState(WsmanConfig.WsmanState.Enabling));
            }
        }
        private void iDERBootToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try {
            // The library object is created on the first boot only, and later boots reuse it.
            if (_imrObj == null) {
                _imrObj = new MediaRedirection();
            }
            ConnectForm connect = new ConnectForm();
            connect.SetIderMode();
           // Passing the prepared ConnectForm as sender makes the options handler show that same
           // dialog in IDER mode. Only a Retry result goes on to open the session, and an OK
           // result reconnects the viewer instead.
           optionsToolStripMenuItem_Click(connect, new EventArgs());
            // DialogResult still holds the result after the dialog has closed, which is how this
            // handler learns what the options handler saw.
            if (connect.DialogResult != DialogResult.Retry) { 
                return;
            }
            Cursor.Current = Cursors.WaitCursor;
            IMRVersion version;
            IMRResult res = _imrObj.Init(out version);
            // An empty Guid is passed as the session id to AddClient.
            Guid ider_session_id = Guid.Empty;
            // The client type follows the same TLS setting as the viewer connection.
            ClientType ctype = ClientType.REMOTE_PLAINTEXT_TCP;
            if (Settings.Default.UseTLS) {
                ctype = ClientType.REMOTE_TLS;
            }
            // Existing clients are removed first, so the client added next is the only one, and
            // its id replaces _clientId.
            _imrObj.RemoveAllClients();
            res = _imrObj.AddClient(ctype, Settings.Default.Host, ider_session_id, out _clientId);
            res = _imrObj.SetCertificateInfo(KVMSettings.CertificateFile, string.Empty, string.Empty);
            // The session parameters carry the same WS-Management credentials that the viewer
            // connection uses.
            TCPSessionParamsEx session=_imrObj.CreateSessionParams();
            session.version = 2;
            session.user_name = Settings.Default.UserName;
            session.user_pswd = Settings.Default.Password;
            MpsManager mpsMgr = new MpsManager();
            if (mpsMgr.IsConnected(Settings.Default.Host) && !string.IsNullOrEmpty(mpsMgr.SocksProxy)) {
                // The proxy is parsed the same way as in StartViewer, and the session is told it
                // is a SOCKS5 proxy.
                string[] proxy = mpsMgr.SocksProxy.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                session.proxy_server = proxy[0];
                if (proxy.Length > 1) {
                    session.proxy_port = ushort.Parse(proxy[1]);
                }
                session.proxy_user = mpsMgr.SocksUser;
                session.proxy_pswd = mpsMgr.SocksPassword;
                session.proxy_type = ProxyType.SOCKS5;
            }
            // The defaults stand for a floppy image, and both slots point at the INI file until
            // the configured image replaces one of them.
            string floppy = "0";
            string floppyfile = KVMSettings.IniFile;
            string cdfile = KVMSettings.IniFile;
            // The match is case-sensitive. A ".iso" image is mounted as the CD with floppy flag
            // "1". Any other image is mounted as the floppy, and the INI file fills the unused
            // slot.
            if (Settings.Default.IDERImage.EndsWith(".iso")) {
                cdfile = Settings.Default.IDERImage;
                floppy = "1";
            }
            else {
                floppyfile = Settings.Default.IDERImage;
            }
            // The library's default IDER timeout is used, and the two file paths fill the floppy
            // and CD slots.
            res = _imrObj.IDEROpenTCPSession(_clientId, session, _imrObj.GetDefaultIDERTout(), floppyfile, cdfile);
            // Only the session-open result is checked. The other IMR calls here keep going
            // whatever they return.
            if (res != IMRResult.SUCCESS) {
                  throw new ApplicationException(Resources.IDER_ERROR);
            }
            // End IDER Session is enabled only after a session is actually open. FormClosing
            // relies on this to decide whether to close it.
            endIDERSessionToolStripMenuItem.Enabled = true;
            IDERDeviceState stateData;
            res = _imrObj.IDERGetDeviceState(_clientId, out stateData);
            IDERDeviceCmd deviceCmd = new IDERDeviceCmd();
            deviceCmd.pri_op = SetOperation.NONE;
            deviceCmd.pri_timing = SetOption.IMMEDIATELY;
            IDERDeviceResult result = new IDERDeviceResult();
            res = _imrObj.IDERSetDeviceState(_clientId, deviceCmd, out result);
            IDERStatistics stats;
            res = _imrObj.IDERGetSessionStatistics(_clientId, out stats);
            // BootToIder receives "1" for a CD image and "0" for a floppy image.
            _wsmanConfig.BootToIder(floppy);
            }
            catch (Exception err) {
                 // Any failure, including the IDER_ERROR thrown above, is shown in a message box,
                 // and the viewer session carries on.
                 MessageBox.Show(err.Message, Application.ProductName, MessageBoxButtons.OK);
            }
            finally {
                // The cursor is reset on every path, including the early return after a result
                // other than Retry.
                Cursor.Current = Cursors.Default;
            }
        }
        private void endIDERSessionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The session is closed before the library, because the close call uses _clientId on
            // the open library.
            _imrObj.IDERCloseSession(_clientId);
            _imrObj.Close();
            // Closing the session re-enables booting from a new image.
            iDERBootToolStripMenuItem.Enabled = true;
            endIDERSessionToolStripMenuItem.Enabled = false;
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // ServerInitHandler stores the start time in Tag before enabling the timer, so the
            // cast always sees a DateTime.
            DateTime start = (DateTime)timer1.Tag;
            TimeSpan ts = DateTime.UtcNow.Subtract(start);
            // TimeSpan.ToString gives "hh:mm:ss" followed by an optional fraction, so the first 8
            // characters are the elapsed time; for example "00:05:03.1234567" shows as "00:05:03".
            statusStrip1.Items[1].Text = ts.ToString().Substring(0,8);
        }

        private void contentsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Opens the help file on its contents page. This menu item is hidden in the designer.
            Help.ShowHelp(this, KVMSettings.HelpFile, HelpNavigator.TableOfContents);
        }

        private void indexToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Opens the help file on its index page. This menu item is also hidden.
            Help.ShowHelp(this, KVMSettings.HelpFile, HelpNavigator.Index);
        }

        private void searchToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Opens the help file's search page with the phrase "Menu bar".
            Help.ShowHelp(this, KVMSettings.HelpFile, HelpNavigator.Find, "Menu bar");
        }
        #endregion

        /// <summary>
        /// This is left empty so the form never shows its own scrollbars. Scrolling in unscaled
        /// mode comes from panelRemote.AutoScroll.
        /// </summary>
        protected override void AdjustFormScrollbars(bool display)
        {
        }
    }
}
