/*
 * Provides a tabbed wizard form that edits a TransPort.Protocol: the Options setter loads a
 * protocol's settings into the controls, and the Options getter builds a new Protocol from them.
 * Tick boxes on the Start page choose which of the General, XModem, YModem and ZModem pages Next
 * and Prev visit, always in that fixed order. IsLastPage and EnableButtons then decide whether
 * Next or Finish is enabled. Initialize fills the protocol type, mode and file-management combo
 * boxes, and the getter and setter translate between enum values and those list positions, so all
 * three must keep the same item order. The setter also rebuilds the port list from the components
 * in the protocol's container, through FindPorts and the shared Ports list.
 */
namespace DraraTix.TransPort.Design
{
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;
	using System.Collections;
	
	/// <summary>
	/// Inherits tabControl1 and the Prev, Next, Finish and Cancel buttons from WizardBase; the
	/// designer code below adds the five pages to tabControl1 and wires the Next and Prev clicks to
	/// the navigation handlers in this class.
	/// </summary>
	public class ProtocolWizard : DraraTix.TransPort.Design.WizardBase
	{
		#region Designer Generated Code
		
        private System.Windows.Forms.TabPage tabGeneral;
		private System.Windows.Forms.ComboBox cboxProtocolType;
		private System.Windows.Forms.Label label12;
        private System.Windows.Forms.ComboBox cboxPort;
        private System.Windows.Forms.Label label11;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.CheckBox cboxCancelTransfer;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Button btnSelectFile;
		private System.Windows.Forms.TextBox edtFilename;
		private System.Windows.Forms.TabPage tabXModem;
		private System.Windows.Forms.ComboBox cboxXModemMode;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TabPage tabYModem;
		private System.Windows.Forms.CheckBox checkYModemStripPathsOnTransmit;
		private System.Windows.Forms.CheckBox checkYModemStripPathsOnReceive;
		private System.Windows.Forms.Button btnBrowsePath;
		private System.Windows.Forms.TextBox edtYModemReceiveDirectory;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ComboBox cboxYModemMode;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TabPage tabZModem;
		private System.Windows.Forms.CheckBox checkZModemResumeTransfer;
		private System.Windows.Forms.ComboBox cboxZModemFileManagement;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.TextBox edtZModemAttentionString;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.CheckBox checkZModemStripPathsOnTransmit;
		private System.Windows.Forms.CheckBox checkZModemStripPathsOnReceive;
		private System.Windows.Forms.TextBox edtZModemReceiveDirectory;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.TabPage tabStart;
		private System.Windows.Forms.CheckBox checkGeneral;
		private System.Windows.Forms.CheckBox checkXModem;
		private System.Windows.Forms.CheckBox checkYModem;
		private System.Windows.Forms.CheckBox checkZModem;
		private System.Windows.Forms.Label label13;
		/// <summary>
		/// One folder dialog is shared by the YModem and ZModem browse handlers; each handler seeds
		/// SelectedPath from its own text box before showing it.
		/// </summary>
		private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.Button btnZModemSelectPath;
		private System.Windows.Forms.Label label14;
		private System.Windows.Forms.Label label15;
		private System.Windows.Forms.Label label16;
		private System.Windows.Forms.Label label17;
		private System.Windows.Forms.CheckBox checkEscapeControlCharacters;
		/// <summary>
		/// These three are plain text boxes, not numeric controls, so the Options getter parses
		/// their text with Int32.Parse and reports bad input in a message box.
		/// </summary>
		private System.Windows.Forms.TextBox numHandshakeTimeout;
		private System.Windows.Forms.TextBox numReplyTimeout;
		private System.Windows.Forms.TextBox numMaxErrors;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Holds the ports found by FindPorts in the protocol's container; it is cleared and
        /// refilled on each Options set, then copied into cboxPort.
        /// </summary>
        ArrayList Ports = new ArrayList();
		
		public ProtocolWizard()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// Initialize fills combo boxes that InitializeComponent creates, so it must run
			// second; the Options setter's SelectedIndex values also depend on those items already
			// being present.
			Initialize();
		}
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
         if( disposing )
         {
            // The null check covers a form whose designer code created no components container.
            if(components != null)
            {
               components.Dispose();
            }
         }
         base.Dispose( disposing );
		}
		
		/// <summary>
        /// This method is required for Windows Forms designer support. Do not change the
          /// contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.tabStart = new System.Windows.Forms.TabPage();
            this.label13 = new System.Windows.Forms.Label();
            this.checkZModem = new System.Windows.Forms.CheckBox();
            this.checkYModem = new System.Windows.Forms.CheckBox();
            this.checkXModem = new System.Windows.Forms.CheckBox();
            this.checkGeneral = new System.Windows.Forms.CheckBox();
            this.tabGeneral = new System.Windows.Forms.TabPage();
            this.label14 = new System.Windows.Forms.Label();
            this.cboxProtocolType = new System.Windows.Forms.ComboBox();
            this.label12 = new System.Windows.Forms.Label();
            this.cboxPort = new System.Windows.Forms.ComboBox();
            this.label11 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.cboxCancelTransfer = new System.Windows.Forms.CheckBox();
            this.label9 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.btnSelectFile = new System.Windows.Forms.Button();
            this.edtFilename = new System.Windows.Forms.TextBox();
            this.tabXModem = new System.Windows.Forms.TabPage();
            this.label15 = new System.Windows.Forms.Label();
            this.cboxXModemMode = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.tabYModem = new System.Windows.Forms.TabPage();
            this.label16 = new System.Windows.Forms.Label();
            this.checkYModemStripPathsOnTransmit = new System.Windows.Forms.CheckBox();
            this.checkYModemStripPathsOnReceive = new System.Windows.Forms.CheckBox();
            this.btnBrowsePath = new System.Windows.Forms.Button();
            this.edtYModemReceiveDirectory = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.cboxYModemMode = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.tabZModem = new System.Windows.Forms.TabPage();
            this.btnZModemSelectPath = new System.Windows.Forms.Button();
            this.edtZModemReceiveDirectory = new System.Windows.Forms.TextBox();
            this.checkEscapeControlCharacters = new System.Windows.Forms.CheckBox();
            this.label17 = new System.Windows.Forms.Label();
            this.checkZModemResumeTransfer = new System.Windows.Forms.CheckBox();
            this.cboxZModemFileManagement = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.edtZModemAttentionString = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.checkZModemStripPathsOnTransmit = new System.Windows.Forms.CheckBox();
            this.checkZModemStripPathsOnReceive = new System.Windows.Forms.CheckBox();
            this.label6 = new System.Windows.Forms.Label();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.numHandshakeTimeout = new System.Windows.Forms.TextBox();
            this.numReplyTimeout = new System.Windows.Forms.TextBox();
            this.numMaxErrors = new System.Windows.Forms.TextBox();
            this.tabControl1.SuspendLayout();
            this.tabStart.SuspendLayout();
            this.tabGeneral.SuspendLayout();
            this.tabXModem.SuspendLayout();
            this.tabYModem.SuspendLayout();
            this.tabZModem.SuspendLayout();
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabStart);
            this.tabControl1.Controls.Add(this.tabGeneral);
            this.tabControl1.Controls.Add(this.tabXModem);
            this.tabControl1.Controls.Add(this.tabYModem);
            this.tabControl1.Controls.Add(this.tabZModem);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.Size = new System.Drawing.Size(702, 346);
            this.tabControl1.TabStop = false;
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(606, 382);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.TabIndex = 103;
            // 
            // buttonFinish
            // 
            this.buttonFinish.Location = new System.Drawing.Point(526, 382);
            this.buttonFinish.Name = "buttonFinish";
            this.buttonFinish.TabIndex = 102;
            // 
            // buttonNext
            // 
            this.buttonNext.Location = new System.Drawing.Point(446, 382);
            this.buttonNext.Name = "buttonNext";
            this.buttonNext.TabIndex = 101;
            this.buttonNext.Click += new System.EventHandler(this.buttonNext_Click);
            // 
            // buttonPrev
            // 
            this.buttonPrev.Location = new System.Drawing.Point(366, 382);
            this.buttonPrev.Name = "buttonPrev";
            this.buttonPrev.TabIndex = 100;
            this.buttonPrev.Click += new System.EventHandler(this.buttonPrev_Click);
            // 
            // tabStart
            // 
            this.tabStart.Controls.Add(this.label13);
            this.tabStart.Controls.Add(this.checkZModem);
            this.tabStart.Controls.Add(this.checkYModem);
            this.tabStart.Controls.Add(this.checkXModem);
            this.tabStart.Controls.Add(this.checkGeneral);
            this.tabStart.Location = new System.Drawing.Point(4, 22);
            this.tabStart.Name = "tabStart";
            this.tabStart.Size = new System.Drawing.Size(694, 320);
            this.tabStart.TabIndex = 0;
            this.tabStart.Text = "Start";
            // 
            // label13
            // 
            this.label13.Location = new System.Drawing.Point(16, 16);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(288, 23);
            this.label13.TabIndex = 4;
            this.label13.Text = "Select the protocol options you would like to configure.";
            // 
            // checkZModem
            // 
            this.checkZModem.Location = new System.Drawing.Point(32, 112);
            this.checkZModem.Name = "checkZModem";
            this.checkZModem.TabIndex = 3;
            this.checkZModem.Text = "ZModem";
            // 
            // checkYModem
            // 
            this.checkYModem.Location = new System.Drawing.Point(32, 88);
            this.checkYModem.Name = "checkYModem";
            this.checkYModem.TabIndex = 2;
            this.checkYModem.Text = "YModem";
            // 
            // checkXModem
            // 
            this.checkXModem.Location = new System.Drawing.Point(32, 64);
            this.checkXModem.Name = "checkXModem";
            this.checkXModem.TabIndex = 1;
            this.checkXModem.Text = "XModem";
            // 
            // checkGeneral
            // 
            this.checkGeneral.Checked = true;
            this.checkGeneral.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkGeneral.Location = new System.Drawing.Point(32, 40);
            this.checkGeneral.Name = "checkGeneral";
            this.checkGeneral.TabIndex = 0;
            this.checkGeneral.Text = "General";
            // 
            // tabGeneral
            // 
            this.tabGeneral.Controls.Add(this.numMaxErrors);
            this.tabGeneral.Controls.Add(this.numReplyTimeout);
            this.tabGeneral.Controls.Add(this.numHandshakeTimeout);
            this.tabGeneral.Controls.Add(this.label14);
            this.tabGeneral.Controls.Add(this.cboxProtocolType);
            this.tabGeneral.Controls.Add(this.label12);
            this.tabGeneral.Controls.Add(this.cboxPort);
            this.tabGeneral.Controls.Add(this.label11);
            this.tabGeneral.Controls.Add(this.label10);
            this.tabGeneral.Controls.Add(this.cboxCancelTransfer);
            this.tabGeneral.Controls.Add(this.label9);
            this.tabGeneral.Controls.Add(this.label8);
            this.tabGeneral.Controls.Add(this.label7);
            this.tabGeneral.Controls.Add(this.btnSelectFile);
            this.tabGeneral.Controls.Add(this.edtFilename);
            this.tabGeneral.Location = new System.Drawing.Point(4, 22);
            this.tabGeneral.Name = "tabGeneral";
            this.tabGeneral.Size = new System.Drawing.Size(694, 320);
            this.tabGeneral.TabIndex = 1;
            this.tabGeneral.Text = "General";
            // 
            // label14
            // 
            this.label14.Location = new System.Drawing.Point(16, 8);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(320, 23);
            this.label14.TabIndex = 13;
            this.label14.Text = "Configure General Options";
            // 
            // cboxProtocolType
            // 
            this.cboxProtocolType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboxProtocolType.Location = new System.Drawing.Point(152, 64);
            this.cboxProtocolType.Name = "cboxProtocolType";
            this.cboxProtocolType.Size = new System.Drawing.Size(128, 21);
            this.cboxProtocolType.TabIndex = 5;
            // 
            // label12
            // 
            this.label12.Location = new System.Drawing.Point(16, 64);
            this.label12.Name = "label12";
            this.label12.TabIndex = 12;
            this.label12.Text = "Protocol Type";
            // 
            // cboxPort
            // 
            this.cboxPort.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboxPort.Location = new System.Drawing.Point(152, 40);
            this.cboxPort.Name = "cboxPort";
            this.cboxPort.Size = new System.Drawing.Size(232, 21);
            this.cboxPort.TabIndex = 4;
            // 
            // label11
            // 
            this.label11.Location = new System.Drawing.Point(16, 40);
            this.label11.Name = "label11";
            this.label11.TabIndex = 10;
            this.label11.Text = "Port";
            // 
            // label10
            // 
            this.label10.Location = new System.Drawing.Point(232, 160);
            this.label10.Name = "label10";
            this.label10.TabIndex = 9;
            this.label10.Text = "Errors";
            // 
            // cboxCancelTransfer
            // 
            this.cboxCancelTransfer.Location = new System.Drawing.Point(16, 160);
            this.cboxCancelTransfer.Name = "cboxCancelTransfer";
            this.cboxCancelTransfer.Size = new System.Drawing.Size(128, 24);
            this.cboxCancelTransfer.TabIndex = 9;
            this.cboxCancelTransfer.Text = "Cancel transfer after ";
            this.cboxCancelTransfer.CheckedChanged += new System.EventHandler(this.cboxCancelTransfer_CheckedChanged);
            // 
            // label9
            // 
            this.label9.Location = new System.Drawing.Point(16, 136);
            this.label9.Name = "label9";
            this.label9.TabIndex = 6;
            this.label9.Text = "Reply Timeout";
            // 
            // label8
            // 
            this.label8.Location = new System.Drawing.Point(16, 112);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(112, 23);
            this.label8.TabIndex = 5;
            this.label8.Text = "Handshake Timeout";
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(16, 88);
            this.label7.Name = "label7";
            this.label7.TabIndex = 2;
            this.label7.Text = "Filename";
            // 
            // btnSelectFile
            // 
            this.btnSelectFile.Location = new System.Drawing.Point(432, 88);
            this.btnSelectFile.Name = "btnSelectFile";
            this.btnSelectFile.Size = new System.Drawing.Size(24, 24);
            this.btnSelectFile.TabIndex = 1;
            this.btnSelectFile.TabStop = false;
            this.btnSelectFile.Text = "...";
            this.btnSelectFile.Click += new System.EventHandler(this.btnSelectFile_Click);
            // 
            // edtFilename
            // 
            this.edtFilename.Location = new System.Drawing.Point(152, 88);
            this.edtFilename.Name = "edtFilename";
            this.edtFilename.Size = new System.Drawing.Size(280, 20);
            this.edtFilename.TabIndex = 6;
            this.edtFilename.Text = "";
            // 
            // tabXModem
            // 
            this.tabXModem.Controls.Add(this.label15);
            this.tabXModem.Controls.Add(this.cboxXModemMode);
            this.tabXModem.Controls.Add(this.label1);
            this.tabXModem.Location = new System.Drawing.Point(4, 22);
            this.tabXModem.Name = "tabXModem";
            this.tabXModem.Size = new System.Drawing.Size(694, 320);
            this.tabXModem.TabIndex = 2;
            this.tabXModem.Text = "XModem";
            // 
            // label15
            // 
            this.label15.Location = new System.Drawing.Point(16, 8);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(288, 23);
            this.label15.TabIndex = 12;
            this.label15.Text = "Configure XModem";
            // 
            // cboxXModemMode
            // 
            this.cboxXModemMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboxXModemMode.Location = new System.Drawing.Point(72, 40);
            this.cboxXModemMode.Name = "cboxXModemMode";
            this.cboxXModemMode.Size = new System.Drawing.Size(121, 21);
            this.cboxXModemMode.TabIndex = 11;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(16, 40);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(48, 23);
            this.label1.TabIndex = 7;
            this.label1.Text = "Mode";
            // 
            // tabYModem
            // 
            this.tabYModem.Controls.Add(this.label16);
            this.tabYModem.Controls.Add(this.checkYModemStripPathsOnTransmit);
            this.tabYModem.Controls.Add(this.checkYModemStripPathsOnReceive);
            this.tabYModem.Controls.Add(this.btnBrowsePath);
            this.tabYModem.Controls.Add(this.edtYModemReceiveDirectory);
            this.tabYModem.Controls.Add(this.label2);
            this.tabYModem.Controls.Add(this.cboxYModemMode);
            this.tabYModem.Controls.Add(this.label3);
            this.tabYModem.Location = new System.Drawing.Point(4, 22);
            this.tabYModem.Name = "tabYModem";
            this.tabYModem.Size = new System.Drawing.Size(694, 320);
            this.tabYModem.TabIndex = 3;
            this.tabYModem.Text = "YModem";
            // 
            // label16
            // 
            this.label16.Location = new System.Drawing.Point(16, 8);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(288, 23);
            this.label16.TabIndex = 19;
            this.label16.Text = "Configure YModem";
            // 
            // checkYModemStripPathsOnTransmit
            // 
            this.checkYModemStripPathsOnTransmit.Location = new System.Drawing.Point(16, 112);
            this.checkYModemStripPathsOnTransmit.Name = "checkYModemStripPathsOnTransmit";
            this.checkYModemStripPathsOnTransmit.Size = new System.Drawing.Size(144, 24);
            this.checkYModemStripPathsOnTransmit.TabIndex = 15;
            this.checkYModemStripPathsOnTransmit.Text = "Strip paths on transmit";
            // 
            // checkYModemStripPathsOnReceive
            // 
            this.checkYModemStripPathsOnReceive.Location = new System.Drawing.Point(16, 88);
            this.checkYModemStripPathsOnReceive.Name = "checkYModemStripPathsOnReceive";
            this.checkYModemStripPathsOnReceive.Size = new System.Drawing.Size(160, 24);
            this.checkYModemStripPathsOnReceive.TabIndex = 14;
            this.checkYModemStripPathsOnReceive.Text = "Strip paths on Receive";
            // 
            // btnBrowsePath
            // 
            this.btnBrowsePath.Location = new System.Drawing.Point(432, 64);
            this.btnBrowsePath.Name = "btnBrowsePath";
            this.btnBrowsePath.Size = new System.Drawing.Size(24, 24);
            this.btnBrowsePath.TabIndex = 18;
            this.btnBrowsePath.TabStop = false;
            this.btnBrowsePath.Text = "...";
            this.btnBrowsePath.Click += new System.EventHandler(this.btnBrowsePath_Click);
            // 
            // edtYModemReceiveDirectory
            // 
            this.edtYModemReceiveDirectory.Location = new System.Drawing.Point(128, 64);
            this.edtYModemReceiveDirectory.Name = "edtYModemReceiveDirectory";
            this.edtYModemReceiveDirectory.Size = new System.Drawing.Size(304, 20);
            this.edtYModemReceiveDirectory.TabIndex = 13;
            this.edtYModemReceiveDirectory.Text = "";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(16, 64);
            this.label2.Name = "label2";
            this.label2.TabIndex = 16;
            this.label2.Text = "Receive Directory";
            // 
            // cboxYModemMode
            // 
            this.cboxYModemMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboxYModemMode.Location = new System.Drawing.Point(128, 40);
            this.cboxYModemMode.Name = "cboxYModemMode";
            this.cboxYModemMode.Size = new System.Drawing.Size(121, 21);
            this.cboxYModemMode.TabIndex = 12;
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(16, 40);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(48, 23);
            this.label3.TabIndex = 14;
            this.label3.Text = "Mode";
            // 
            // tabZModem
            // 
            this.tabZModem.Controls.Add(this.btnZModemSelectPath);
            this.tabZModem.Controls.Add(this.edtZModemReceiveDirectory);
            this.tabZModem.Controls.Add(this.checkEscapeControlCharacters);
            this.tabZModem.Controls.Add(this.label17);
            this.tabZModem.Controls.Add(this.checkZModemResumeTransfer);
            this.tabZModem.Controls.Add(this.cboxZModemFileManagement);
            this.tabZModem.Controls.Add(this.label4);
            this.tabZModem.Controls.Add(this.edtZModemAttentionString);
            this.tabZModem.Controls.Add(this.label5);
            this.tabZModem.Controls.Add(this.checkZModemStripPathsOnTransmit);
            this.tabZModem.Controls.Add(this.checkZModemStripPathsOnReceive);
            this.tabZModem.Controls.Add(this.label6);
            this.tabZModem.Location = new System.Drawing.Point(4, 22);
            this.tabZModem.Name = "tabZModem";
            this.tabZModem.Size = new System.Drawing.Size(694, 320);
            this.tabZModem.TabIndex = 4;
            this.tabZModem.Text = "ZModem";
            // 
            // btnZModemSelectPath
            // 
            this.btnZModemSelectPath.Location = new System.Drawing.Point(432, 88);
            this.btnZModemSelectPath.Name = "btnZModemSelectPath";
            this.btnZModemSelectPath.Size = new System.Drawing.Size(24, 24);
            this.btnZModemSelectPath.TabIndex = 26;
            this.btnZModemSelectPath.TabStop = false;
            this.btnZModemSelectPath.Text = "...";
            this.btnZModemSelectPath.Click += new System.EventHandler(this.btnZModemSelectPath_Click);
            // 
            // edtZModemReceiveDirectory
            // 
            this.edtZModemReceiveDirectory.Location = new System.Drawing.Point(168, 88);
            this.edtZModemReceiveDirectory.Name = "edtZModemReceiveDirectory";
            this.edtZModemReceiveDirectory.Size = new System.Drawing.Size(264, 20);
            this.edtZModemReceiveDirectory.TabIndex = 18;
            this.edtZModemReceiveDirectory.Text = "";
            // 
            // checkEscapeControlCharacters
            // 
            this.checkEscapeControlCharacters.Location = new System.Drawing.Point(232, 136);
            this.checkEscapeControlCharacters.Name = "checkEscapeControlCharacters";
            this.checkEscapeControlCharacters.Size = new System.Drawing.Size(224, 24);
            this.checkEscapeControlCharacters.TabIndex = 22;
            this.checkEscapeControlCharacters.Text = "Escape Control Characters";
            // 
            // label17
            // 
            this.label17.Location = new System.Drawing.Point(16, 8);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(288, 23);
            this.label17.TabIndex = 32;
            this.label17.Text = "Configure ZModem";
            // 
            // checkZModemResumeTransfer
            // 
            this.checkZModemResumeTransfer.Location = new System.Drawing.Point(232, 112);
            this.checkZModemResumeTransfer.Name = "checkZModemResumeTransfer";
            this.checkZModemResumeTransfer.Size = new System.Drawing.Size(168, 24);
            this.checkZModemResumeTransfer.TabIndex = 21;
            this.checkZModemResumeTransfer.Text = "Resume Interrupted Transfer";
            // 
            // cboxZModemFileManagement
            // 
            this.cboxZModemFileManagement.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboxZModemFileManagement.Location = new System.Drawing.Point(168, 64);
            this.cboxZModemFileManagement.Name = "cboxZModemFileManagement";
            this.cboxZModemFileManagement.Size = new System.Drawing.Size(240, 21);
            this.cboxZModemFileManagement.TabIndex = 17;
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(16, 64);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(136, 23);
            this.label4.TabIndex = 31;
            this.label4.Text = "File Management Option";
            // 
            // edtZModemAttentionString
            // 
            this.edtZModemAttentionString.Location = new System.Drawing.Point(168, 40);
            this.edtZModemAttentionString.Name = "edtZModemAttentionString";
            this.edtZModemAttentionString.Size = new System.Drawing.Size(144, 20);
            this.edtZModemAttentionString.TabIndex = 16;
            this.edtZModemAttentionString.Text = "";
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(16, 40);
            this.label5.Name = "label5";
            this.label5.TabIndex = 29;
            this.label5.Text = "Attention String";
            // 
            // checkZModemStripPathsOnTransmit
            // 
            this.checkZModemStripPathsOnTransmit.Location = new System.Drawing.Point(16, 136);
            this.checkZModemStripPathsOnTransmit.Name = "checkZModemStripPathsOnTransmit";
            this.checkZModemStripPathsOnTransmit.Size = new System.Drawing.Size(144, 24);
            this.checkZModemStripPathsOnTransmit.TabIndex = 20;
            this.checkZModemStripPathsOnTransmit.Text = "Strip paths on transmit";
            // 
            // checkZModemStripPathsOnReceive
            // 
            this.checkZModemStripPathsOnReceive.Location = new System.Drawing.Point(16, 112);
            this.checkZModemStripPathsOnReceive.Name = "checkZModemStripPathsOnReceive";
            this.checkZModemStripPathsOnReceive.Size = new System.Drawing.Size(160, 24);
            this.checkZModemStripPathsOnReceive.TabIndex = 19;
            this.checkZModemStripPathsOnReceive.Text = "Strip paths on Receive";
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(16, 88);
            this.label6.Name = "label6";
            this.label6.TabIndex = 24;
            this.label6.Text = "Receive Directory";
            // 
            // numHandshakeTimeout
            // 
            this.numHandshakeTimeout.Location = new System.Drawing.Point(152, 112);
            this.numHandshakeTimeout.Name = "numHandshakeTimeout";
            this.numHandshakeTimeout.Size = new System.Drawing.Size(64, 20);
            this.numHandshakeTimeout.TabIndex = 14;
            this.numHandshakeTimeout.Text = "0";
            // 
            // numReplyTimeout
            // 
            this.numReplyTimeout.Location = new System.Drawing.Point(152, 136);
            this.numReplyTimeout.Name = "numReplyTimeout";
            this.numReplyTimeout.Size = new System.Drawing.Size(64, 20);
            this.numReplyTimeout.TabIndex = 15;
            this.numReplyTimeout.Text = "0";
            // 
            // numMaxErrors
            // 
            this.numMaxErrors.Location = new System.Drawing.Point(152, 160);
            this.numMaxErrors.Name = "numMaxErrors";
            this.numMaxErrors.Size = new System.Drawing.Size(64, 20);
            this.numMaxErrors.TabIndex = 16;
            this.numMaxErrors.Text = "0";
            // 
            // ProtocolWizard
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(466, 296);
            this.Name = "ProtocolWizard";
            this.Text = "Protocol Base";
            this.Load += new System.EventHandler(this.ProtocolWizard_Load);
            this.tabControl1.ResumeLayout(false);
            this.tabStart.ResumeLayout(false);
            this.tabGeneral.ResumeLayout(false);
            this.tabXModem.ResumeLayout(false);
            this.tabYModem.ResumeLayout(false);
            this.tabZModem.ResumeLayout(false);

        }

		#endregion
		
		/// <summary>
		/// get builds a fresh Protocol from the controls each time it is read, and set overwrites
		/// the controls from the given Protocol; neither keeps the Protocol object itself, so
		/// reading twice gives two separate objects.
		/// </summary>
		public TransPort.Protocol Options
        {
            get
            {
                TransPort.Protocol p = new TransPort.Protocol();
                // SelectedItem is null when no port is chosen, so Port becomes null; otherwise it
                // is one of the IPort components the setter placed in the list.
                p.Port = ((TransPort.IPort)cboxPort.SelectedItem);
                // The positions follow the order Initialize adds the items; any other index,
                // including -1 for no selection, falls through to ZModem.
                switch (cboxProtocolType.SelectedIndex)
                {
                    case 0:
                        p.TransferProtocol = TransPort.Protocol.ProtocolType.XModem;
                        break;
                    case 1:
                        p.TransferProtocol = TransPort.Protocol.ProtocolType.YModem;
                        break;
                    case 2:
                        p.TransferProtocol = TransPort.Protocol.ProtocolType.ZModem;
                        break;
                    default:
                        p.TransferProtocol = TransPort.Protocol.ProtocolType.ZModem;
                        break;
                }
				p.Filename = edtFilename.Text;
				// A parse failure only shows a message and leaves HandshakeTimeout as the new
				// Protocol set it; the getter still goes on and returns the object.
				try
				{
					p.HandshakeTimeout = Int32.Parse(numHandshakeTimeout.Text);
				}
				catch (FormatException)
				{
					MessageBox.Show ("Handshake Timeout must be a number.");
				} 
				catch (OverflowException)
				{
					MessageBox.Show ("Invalid Handshake Timeout");
				}
				
				// Handled independently of the handshake value, so a bad handshake entry does not
				// stop the reply timeout from being read.
				try
				{
					p.ReplyTimeout = Int32.Parse(numReplyTimeout.Text);
				}
				catch (FormatException)
				{
					MessageBox.Show ("Reply Timeout must be a number.");
				} 
				catch (OverflowException)
				{
					MessageBox.Show ("Reply Handshake Timeout");
				}
				
				// A ticked cancel box forces MaxErrors to 0 whatever the text says; an unticked
				// box with the text "0" parses to the same 0, so both states can produce zero.
				if (cboxCancelTransfer.Checked)
				{
					p.MaxErrors = 0;
				}
				else
				{
					try
					{
						p.MaxErrors = Int32.Parse(numMaxErrors.Text);
					}
					catch (FormatException)
					{
						MessageBox.Show ("Max Errors must be a number.");
					} 
					catch (OverflowException)
					{
						MessageBox.Show ("Max Errors Timeout");
					}
				}
				
				// Index order matches the XModem items added in Initialize; no selection (-1)
				// yields plain XModem.
				switch (cboxXModemMode.SelectedIndex)
				{
					case 0:
						p.XModem.Mode = TransPort.XModemMode.XModem;
						break;
					case 1:
						p.XModem.Mode = TransPort.XModemMode.XModem1K;
						break;
					case 2:
						p.XModem.Mode =TransPort.XModemMode.XModemCrc;
						break;
					default:
						p.XModem.Mode = TransPort.XModemMode.XModem;
						break;
				}
				
				p.YModem.ReceiveDirectory = edtYModemReceiveDirectory.Text;
				p.YModem.StripPathsOnReceive = checkYModemStripPathsOnReceive.Checked;
				p.YModem.StripPathsOnTransmit = checkYModemStripPathsOnTransmit.Checked;
				// The list holds only two YModem modes; anything else, including -1, maps to plain
				// YModem.
				switch (cboxYModemMode.SelectedIndex)
				{
					case 0:
						p.YModem.Mode = TransPort.YModemMode.YModem;
						break;
					case 1:
						p.YModem.Mode = TransPort.YModemMode.YModemG;
						break;
					default:
						p.YModem.Mode = TransPort.YModemMode.YModem;
						break;
				}
				
				p.ZModem.AttentionString = edtZModemAttentionString.Text;
				// Case numbers must match the sixteen items added to cboxZModemFileManagement in
				// Initialize and the reverse table in the setter; for example, index 4 is the
				// fifth item, "Create or overwrite", which maps to CreateOrOverwrite.
				switch (cboxZModemFileManagement.SelectedIndex)
				{
					case 0:
						p.ZModem.FileManagement = TransPort.FileManagementOptions.None;
						break;
					case 1:
						p.ZModem.FileManagement = TransPort.FileManagementOptions.CreateOrTransferIfNewerOrLonger;
						break;
					case 2:
						p.ZModem.FileManagement = TransPort.FileManagementOptions.CreateOrTransferIfCrcsDifferent;
						break;
					case 3:
						p.ZModem.FileManagement = TransPort.FileManagementOptions.CreateOrAppend;
						break;
					case 4:
						p.ZModem.FileManagement = TransPort.FileManagementOptions.CreateOrOverwrite;
						break;
					case 5:
						p.ZModem.FileManagement = TransPort.FileManagementOptions.CreateOrTransferIfNewer;
						break;
					case 6:
						p.ZModem.FileManagement = TransPort.FileManagementOptions.CreateOrTransferDiffDatesOrLengths;
						break;
					case 7:
						p.ZModem.FileManagement = TransPort.FileManagementOptions.Create;
						break;
					case 8:
						p.ZModem.FileManagement = TransPort.FileManagementOptions.CreateOrUseNewName;
						break;					
					case 9:
						p.ZModem.FileManagement = TransPort.FileManagementOptions.DestFileMustExist;
						break;					
					case 10:
						p.ZModem.FileManagement = TransPort.FileManagementOptions.FileMustExistTransferNewerOrLonger;
						break;					
					case 11:
						p.ZModem.FileManagement = TransPort.FileManagementOptions.FileMustExistTransferIfCrcsDifferent;
						break;					
					case 12:
						p.ZModem.FileManagement = TransPort.FileManagementOptions.FileMustExistAppend;
						break;					
					case 13:
						p.ZModem.FileManagement = TransPort.FileManagementOptions.FileMustExistTransferIfNewer;
						break;					
					case 14:
						p.ZModem.FileManagement = TransPort.FileManagementOptions.FileMustExistTransferDiffDatesOrLengths;
						break;					
					case 15:
						p.ZModem.FileManagement = TransPort.FileManagementOptions.FileMustExistUseNewName;
						break;					
					default:
						p.ZModem.FileManagement = TransPort.FileManagementOptions.None;
						break;					
				}
				p.ZModem.ReceiveDirectory = edtZModemReceiveDirectory.Text;
				p.ZModem.ResumeTransfer = checkZModemResumeTransfer.Checked;
				p.ZModem.StripPathsOnReceive = checkZModemStripPathsOnReceive.Checked;
				p.ZModem.StripPathsOnTransmit = checkZModemStripPathsOnTransmit.Checked;
				p.ZModem.EscapeControlCharacters = checkEscapeControlCharacters.Checked;
				
                return p;
            }
			
			set
			{
				// FindPorts reads value.Container.Components, so value and its Container must be
				// non-null before any control is touched.
				FindPorts(value);
				// The list is rebuilt from scratch so that ports from a previously loaded
				// protocol's container do not remain.
				cboxPort.Items.Clear();
				for (int count = 0; count < Ports.Count; count++)
				{
					cboxPort.Items.Add(Ports[count]);
				}
                // IndexOf returns -1 when value.Port is not among the found components, which
                // leaves no port selected, the same result as a null Port.
                if (value.Port != null)
                    cboxPort.SelectedIndex = cboxPort.Items.IndexOf(value.Port);
                else
                    cboxPort.SelectedIndex = -1;
				// Besides selecting the type, each case ticks that protocol's Start-page box so
				// Next will visit its page; other boxes are left as they were, so ticks accumulate
				// across repeated sets.
				switch (value.TransferProtocol)
				{
					case TransPort.Protocol.ProtocolType.XModem:
						cboxProtocolType.SelectedIndex = 0;
						checkXModem.Checked = true;
						break;
					case TransPort.Protocol.ProtocolType.YModem:
						cboxProtocolType.SelectedIndex = 1;
						checkYModem.Checked = true;
						break;
					case TransPort.Protocol.ProtocolType.ZModem:
						cboxProtocolType.SelectedIndex = 2;
						checkZModem.Checked = true;
						break;
					default:
						cboxProtocolType.SelectedIndex = 0;
						break;
				}
				edtFilename.Text = value.Filename;
				numHandshakeTimeout.Text = value.HandshakeTimeout.ToString();
				numReplyTimeout.Text = value.ReplyTimeout.ToString();
				numMaxErrors.Text = value.MaxErrors.ToString();
				// The box is set after the text so that cboxCancelTransfer_CheckedChanged can
				// overwrite it. With MaxErrors -3 the text first shows "-3", then the box becomes
				// ticked and the handler replaces the text with "0". If the box was already
				// ticked, no CheckedChanged fires and "-3" stays.
				cboxCancelTransfer.Checked = (value.MaxErrors <= 0);
				
				// Every load starts the wizard on the Start page.
				tabControl1.SelectedIndex = 0;
				
				// There is no default case, so an unlisted XModem mode keeps whatever index the
				// combo box already had.
				switch (value.XModem.Mode)
				{
					case TransPort.XModemMode.XModem:
						cboxXModemMode.SelectedIndex = 0;
						break;
					case TransPort.XModemMode.XModem1K:
						cboxXModemMode.SelectedIndex = 1;
						break;
					case TransPort.XModemMode.XModemCrc:
						cboxXModemMode.SelectedIndex = 2;
						break;
				}
				
				edtYModemReceiveDirectory.Text = value.YModem.ReceiveDirectory;
				checkYModemStripPathsOnReceive.Checked = value.YModem.StripPathsOnReceive;
				checkYModemStripPathsOnTransmit.Checked = value.YModem.StripPathsOnTransmit;
				switch (value.YModem.Mode)
				{
					case TransPort.YModemMode.YModem:
						cboxYModemMode.SelectedIndex = 0;
						break;
					case TransPort.YModemMode.YModemG:
						cboxYModemMode.SelectedIndex = 1;
						break;
					default:
						cboxYModemMode.SelectedIndex = 0;
						break;
				}
				
				edtZModemAttentionString.Text = value.ZModem.AttentionString;
				// Reverse of the getter's table; an unlisted option selects None at index 0.
				switch (value.ZModem.FileManagement)
				{
					case TransPort.FileManagementOptions.None:
						cboxZModemFileManagement.SelectedIndex = 0;
						break;
					case TransPort.FileManagementOptions.CreateOrTransferIfNewerOrLonger:
						cboxZModemFileManagement.SelectedIndex = 1;
						break;
					case TransPort.FileManagementOptions.CreateOrTransferIfCrcsDifferent:
						cboxZModemFileManagement.SelectedIndex = 2;
						break;
					case TransPort.FileManagementOptions.CreateOrAppend:
						cboxZModemFileManagement.SelectedIndex = 3;
						break;
					case TransPort.FileManagementOptions.CreateOrOverwrite:
						cboxZModemFileManagement.SelectedIndex = 4;
						break;
					case TransPort.FileManagementOptions.CreateOrTransferIfNewer:
						cboxZModemFileManagement.SelectedIndex = 5;
						break;
					case TransPort.FileManagementOptions.CreateOrTransferDiffDatesOrLengths:
						cboxZModemFileManagement.SelectedIndex = 6;
						break;
					case TransPort.FileManagementOptions.Create:
						cboxZModemFileManagement.SelectedIndex = 7;
						break;
					case TransPort.FileManagementOptions.CreateOrUseNewName:
						cboxZModemFileManagement.SelectedIndex = 8;
						break;					
					case TransPort.FileManagementOptions.DestFileMustExist:
						cboxZModemFileManagement.SelectedIndex = 9;
						break;					
					case TransPort.FileManagementOptions.FileMustExistTransferNewerOrLonger:
						cboxZModemFileManagement.SelectedIndex = 10;
						break;					
					case TransPort.FileManagementOptions.FileMustExistTransferIfCrcsDifferent:
						cboxZModemFileManagement.SelectedIndex = 11;
						break;					
					case TransPort.FileManagementOptions.FileMustExistAppend:
						cboxZModemFileManagement.SelectedIndex = 12;
						break;					
					case TransPort.FileManagementOptions.FileMustExistTransferIfNewer:
						cboxZModemFileManagement.SelectedIndex = 13;
						break;					
					case TransPort.FileManagementOptions.FileMustExistTransferDiffDatesOrLengths:
						cboxZModemFileManagement.SelectedIndex = 14;
						break;					
					case TransPort.FileManagementOptions.FileMustExistUseNewName:
						cboxZModemFileManagement.SelectedIndex = 15;
						break;					
					default:
						cboxZModemFileManagement.SelectedIndex = 0;
						break;					
				}
				edtZModemReceiveDirectory.Text = value.ZModem.ReceiveDirectory;
				checkZModemResumeTransfer.Checked = value.ZModem.ResumeTransfer;
				checkZModemStripPathsOnReceive.Checked = value.ZModem.StripPathsOnReceive;
				checkZModemStripPathsOnTransmit.Checked = value.ZModem.StripPathsOnTransmit;
				checkEscapeControlCharacters.Checked	= value.ZModem.EscapeControlCharacters;
			}
			
        }
		
		
		
		/// <summary>
		/// Adds the display items whose positions the Options getter and setter use as enum codes,
		/// so new items belong at the end, or all three tables must change together. It also hides
		/// the three browse buttons, so their dialog handlers run only if those buttons are made
		/// visible again.
		/// </summary>
		private void Initialize()
		{
			cboxProtocolType.Items.Add("XModem");
			cboxProtocolType.Items.Add("YModem");
			cboxProtocolType.Items.Add("ZModem");
			cboxXModemMode.Items.Add("XModem");
			cboxXModemMode.Items.Add("XModem 1K");
			cboxXModemMode.Items.Add("XModem CRC");
			cboxYModemMode.Items.Add("YModem");
			cboxYModemMode.Items.Add("YModem G");
			cboxZModemFileManagement.Items.Add("None");
			cboxZModemFileManagement.Items.Add("Create or transfer if newer or longer");
			cboxZModemFileManagement.Items.Add("Create or transfer if CRCs different");
			cboxZModemFileManagement.Items.Add("Create or append");
			cboxZModemFileManagement.Items.Add("Create or overwrite");
			cboxZModemFileManagement.Items.Add("Create or transfer if newer");
			cboxZModemFileManagement.Items.Add("Create or transfer different dates or lengths");
			cboxZModemFileManagement.Items.Add("Create");
			cboxZModemFileManagement.Items.Add("Create or use new mame");
			cboxZModemFileManagement.Items.Add("Destination file must exist");
			cboxZModemFileManagement.Items.Add("File must exist - transfer newer or longer");
			cboxZModemFileManagement.Items.Add("File must exist - transfer if CRC different");
			cboxZModemFileManagement.Items.Add("File must exist - append");
			cboxZModemFileManagement.Items.Add("File must exist - transfer if newer");
			cboxZModemFileManagement.Items.Add("File must exist - transfer different dates or lengths");
			cboxZModemFileManagement.Items.Add("File must exist - use new name");
			btnBrowsePath.Visible = false;
			btnSelectFile.Visible = false;
			btnZModemSelectPath.Visible = false;
		}
		
		/// <summary>
		/// Collects each component in the protocol's container that implements IPort into the
		/// shared Ports list, in container order; a container with no ports leaves both the list
		/// and the port combo empty.
		/// </summary>
		protected void FindPorts(TransPort.Protocol checkProtocol)
		{
			Ports.Clear();
			foreach (System.ComponentModel.Component component in checkProtocol.Container.Components)
			{
				if (component is TransPort.IPort) Ports.Add(component);
			}
		}
		
		/// <summary>
		/// Pages run Start, General, XModem, YModem, ZModem, and the current page is last when no
		/// later page's box is ticked. For example, on General with only YModem ticked this returns
		/// false, while on YModem with ZModem unticked it returns true. ZModem is always last, and
		/// an unrecognised tab returns false.
		/// </summary>
		protected bool IsLastPage()
		{
			if (tabControl1.SelectedTab == tabStart)
			{
				if (!checkGeneral.Checked && !checkXModem.Checked && !checkYModem.Checked && !checkZModem.Checked) 
				{
					return true;
				}
			}
			else if (tabControl1.SelectedTab == tabGeneral)
			{
				if (!checkXModem.Checked && !checkYModem.Checked && !checkZModem.Checked) 
				{
					return true;
				}
			}
			else if (tabControl1.SelectedTab == tabXModem)
			{
				if (!checkYModem.Checked && !checkZModem.Checked) 
				{
					return true;
				}
			}
			else if (tabControl1.SelectedTab == tabYModem)
			{
				if (!checkZModem.Checked) 
				{
					return true;
				}
			}
			else if (tabControl1.SelectedTab == tabZModem)
			{
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Prev is disabled only on Start; Next and Finish are always opposite, both taken from
		/// IsLastPage. On a tab that is none of the five, Prev keeps its current state.
		/// </summary>
		protected void EnableButtons()
		{
			bool Last = IsLastPage();
			
			if (tabControl1.SelectedTab == tabStart)
			{
				buttonPrev.Enabled = false;
			} 
			else if (tabControl1.SelectedTab == tabGeneral)
			{
				buttonPrev.Enabled = true;
			}
			else if (tabControl1.SelectedTab == tabXModem)
			{
				buttonPrev.Enabled = true;
			}
			else if (tabControl1.SelectedTab == tabYModem)
			{
				buttonPrev.Enabled = true;
			}
			else if (tabControl1.SelectedTab == tabZModem)
			{
				buttonPrev.Enabled = true;
			}
			buttonNext.Enabled = !Last;
			buttonFinish.Enabled = Last;
		}
		
		/// <summary>
		/// Advances to the first later page whose Start-page box is ticked; if none is ticked, the
		/// tab stays put and only the buttons are refreshed.
		/// </summary>
		private void buttonNext_Click(object sender, System.EventArgs e)
		{
			// This prompt runs before the navigation chain, so answering Yes ticks the box in time
			// for the chain below to move straight to that protocol's page. Example: type ZModem
			// is chosen and only General is ticked; Yes ticks ZModem, and Next goes to the ZModem
			// page.
			if (tabControl1.SelectedTab == tabGeneral)
			{
				if (cboxProtocolType.SelectedIndex == 0 && !checkXModem.Checked)
				{
					if (MessageBox.Show("Would you like to see the XModem configuration options?",
						"Display XModem Properties", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
					{
						checkXModem.Checked = true;
					}
				}
				else if (cboxProtocolType.SelectedIndex == 1 && !checkYModem.Checked)
				{
					if (MessageBox.Show("Would you like to see the YModem configuration options?",
						"Display YModem Properties", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
					{
						checkYModem.Checked = true;
					}
				}
				else if (cboxProtocolType.SelectedIndex == 2 && !checkZModem.Checked)
				{
					if (MessageBox.Show("Would you like to see the ZModem configuration options?",
						"Display ZModem Properties", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
					{
						checkZModem.Checked = true;
					}
				}
				
			}
			
			
			// checkGeneral is consulted only when leaving Start; from later pages, General is
			// reached again only through Prev.
			if (tabControl1.SelectedTab == tabStart)
			{
				if (checkGeneral.Checked)
				{
					tabControl1.SelectedTab = tabGeneral;
				}
				else if (checkXModem.Checked)
				{
					tabControl1.SelectedTab = tabXModem;
				}
				else if (checkYModem.Checked)
				{
					tabControl1.SelectedTab = tabYModem;
				}
				else if (checkZModem.Checked)
				{
					tabControl1.SelectedTab = tabZModem;
				}
			}
			else if (tabControl1.SelectedTab == tabGeneral)
			{
				if (checkXModem.Checked)
				{
					tabControl1.SelectedTab = tabXModem;
				}
				else if (checkYModem.Checked)
				{
					tabControl1.SelectedTab = tabYModem;
				}
				else if (checkZModem.Checked)
				{
					tabControl1.SelectedTab = tabZModem;
				}
			}
			else if (tabControl1.SelectedTab == tabXModem)
			{
				if (checkYModem.Checked)
				{
					tabControl1.SelectedTab = tabYModem;
				}
				else if (checkZModem.Checked)
				{
					tabControl1.SelectedTab = tabZModem;
				}
			}
			else if (tabControl1.SelectedTab == tabYModem)
			{
				if (checkZModem.Checked)
				{
					tabControl1.SelectedTab = tabZModem;
				}
			}
			
			EnableButtons();
		}
		
		/// <summary>
		/// Moves to the nearest earlier page whose box is ticked, falling back to Start, which
		/// needs no box. Example: from ZModem with only General ticked, it goes to General.
		/// </summary>
		private void buttonPrev_Click(object sender, System.EventArgs e)
		{
			if (tabControl1.SelectedTab != tabStart)
			{
				if (tabControl1.SelectedTab == tabGeneral)
				{
					tabControl1.SelectedTab = tabStart;
				}
				else if (tabControl1.SelectedTab == tabXModem)
				{
					if (checkGeneral.Checked)
					{
						tabControl1.SelectedTab = tabGeneral;
					}
					else
					{
						tabControl1.SelectedTab = tabStart;
					}
				}
				else if (tabControl1.SelectedTab == tabYModem)
				{
					if (checkXModem.Checked)
					{
						tabControl1.SelectedTab = tabXModem;
					}
					else if (checkGeneral.Checked)
					{
						tabControl1.SelectedTab = tabGeneral;
					}
					else
					{
						tabControl1.SelectedTab = tabStart;
					}
				}
				else if (tabControl1.SelectedTab == tabZModem)
				{
					if (checkYModem.Checked)
					{
						tabControl1.SelectedTab = tabYModem;
					}
					else if (checkXModem.Checked)
					{
						tabControl1.SelectedTab = tabXModem;
					}
					else if (checkGeneral.Checked)
					{
						tabControl1.SelectedTab = tabGeneral;
					}
					else
					{
						tabControl1.SelectedTab = tabStart;
					}
				}
			}
			
			EnableButtons();
		}
		
		/// <summary>
		/// Runs when the form loads, after the designer placement, and replaces it with a shorter
		/// tab control and a button row moved up to 260 pixels, inside the 466 by 296 client area.
		/// </summary>
		private void ProtocolWizard_Load(object sender, System.EventArgs e)
		{
			tabControl1.Height = 220;
			buttonPrev.Left = 144;
			buttonPrev.Top = 260;
			buttonNext.Left = 224;
			buttonNext.Top = 260;
			buttonFinish.Left = 304;
			buttonFinish.Top = 260;
			buttonCancel.Left = 384;
			buttonCancel.Top = 260;
		}
		
		private void btnSelectFile_Click(object sender, System.EventArgs e)
		{
			// Seeding FileName with the current text lets the dialog start from it; the text box
			// changes only on OK, so Cancel keeps the old value.
			openFileDialog1.FileName = edtFilename.Text;
			if (openFileDialog1.ShowDialog() == DialogResult.OK)
			{
				edtFilename.Text = openFileDialog1.FileName;
			}
		}
		
		private void btnBrowsePath_Click(object sender, System.EventArgs e)
		{
			// Seeding from this page's own box keeps a folder chosen on the ZModem page from
			// showing up here.
			folderBrowserDialog1.SelectedPath = edtYModemReceiveDirectory.Text;
			if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
			{
				edtYModemReceiveDirectory.Text = folderBrowserDialog1.SelectedPath;
			}
		}
		
		private void btnZModemSelectPath_Click(object sender, System.EventArgs e)
		{
			// Same pattern as the YModem browse handler, but tied to the ZModem receive directory
			// box.
			folderBrowserDialog1.SelectedPath = edtZModemReceiveDirectory.Text;
			if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
			{
				edtZModemReceiveDirectory.Text = folderBrowserDialog1.SelectedPath;
			}		
		}
		
		/// <summary>
		/// Keeps the cancel box in step with the typed count: zero or a negative value ticks it,
		/// and a positive value unticks it. Empty text is skipped, so clearing the box before
		/// typing raises no message; unparsable text shows a message and leaves the box unchanged.
		/// </summary>
		private void numMaxErrors_ValueChanged(object sender, System.EventArgs e)
		{
			if (numMaxErrors.Text != "")
			{
				try
				{
					if (Int32.Parse(numMaxErrors.Text) <= 0)
					{
						// Ticking it runs cboxCancelTransfer_CheckedChanged, which rewrites the
						// text to "0"; for example, an entry of -5 becomes 0.
						cboxCancelTransfer.Checked = true;
					}
					else
					{
						cboxCancelTransfer.Checked = false;
					}

				}
				catch (FormatException)
				{
					MessageBox.Show ("Max Errors must be a number.");
				} 
				catch (OverflowException)
				{
					MessageBox.Show ("Max Errors Timeout");
				}
			}
		}
		
		/// <summary>
		/// Only the ticked case acts; unticking leaves the text at "0", so unless a positive count
		/// is typed, the getter still reads MaxErrors as 0.
		/// </summary>
		private void cboxCancelTransfer_CheckedChanged(object sender, System.EventArgs e)
		{
			if (cboxCancelTransfer.Checked)
			{
				numMaxErrors.Text = "0";
			}
		}

    }
}
