/*
 * Provides a modal property-grid editor for ZModemOptions. ZModemEditor opens a ZModemDesigner
 * dialog and loads the current options into its controls through the Options setter. On OK, it
 * reads them back through the Options getter, which builds a new ZModemOptions. The
 * file-management combo box maps to FileManagementOptions purely by item position, so the item
 * list in InitializeComponent and both switch statements must stay in the same order. Cancel or a
 * missing editor service leaves the original value in place.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using DraraTix.TransPort;

namespace DraraTix.TransPort.Design
{
	/// <summary>
	/// Dialog whose controls mirror the ZModemOptions fields one to one; it keeps no state beyond
	/// the controls themselves.
	/// </summary>
	public class ZModemDesigner : Form
	{
		private Button btnCancel;
	
        private Button btnOK;
        private CheckBox checkStripPathsOnTransmit;
        private CheckBox checkStripPathsOnReceive;
        private Button btnBrowsePath;
        private TextBox edtReceiveDirectory;
        private Label label2;
        private Label label1;
        private TextBox edtAttentionString;
        private Label label3;
        private CheckBox checkResumeTransfer;
        private ComboBox cboxFileManagement;
        private FolderBrowserDialog folderBrowserDialog1;
        private CheckBox checkEscapeControlCharacters;
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public ZModemDesigner()
        {
			//
			// Windows Form Designer support
			//
			InitializeComponent();
			// The browse button is hidden right after layout, so btnBrowsePath_Click runs only if
			// a caller makes it visible again; otherwise the receive directory is typed by hand.
			btnBrowsePath.Visible=false;
        }


        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // InitializeComponent never creates a container, so components stays null unless
                // assigned through the Components property.
                if( components != null )
                    components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code
        /// <summary>
        /// Tab order runs down the form: attention string, file management, receive directory, the
        /// four check boxes, then OK and Cancel; AcceptButton and CancelButton let Enter and Esc
        /// close the dialog.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.checkStripPathsOnTransmit = new System.Windows.Forms.CheckBox();
            this.checkStripPathsOnReceive = new System.Windows.Forms.CheckBox();
            this.btnBrowsePath = new System.Windows.Forms.Button();
            this.edtReceiveDirectory = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.edtAttentionString = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.cboxFileManagement = new System.Windows.Forms.ComboBox();
            this.checkResumeTransfer = new System.Windows.Forms.CheckBox();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.checkEscapeControlCharacters = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(352, 192);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.TabIndex = 9;
            this.btnCancel.Text = "Cancel";
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(272, 192);
            this.btnOK.Name = "btnOK";
            this.btnOK.TabIndex = 8;
            this.btnOK.Text = "OK";
            // 
            // checkStripPathsOnTransmit
            // 
            this.checkStripPathsOnTransmit.Location = new System.Drawing.Point(16, 112);
            this.checkStripPathsOnTransmit.Name = "checkStripPathsOnTransmit";
            this.checkStripPathsOnTransmit.Size = new System.Drawing.Size(144, 24);
            this.checkStripPathsOnTransmit.TabIndex = 5;
            this.checkStripPathsOnTransmit.Text = "Strip paths on transmit";
            // 
            // checkStripPathsOnReceive
            // 
            this.checkStripPathsOnReceive.Location = new System.Drawing.Point(16, 88);
            this.checkStripPathsOnReceive.Name = "checkStripPathsOnReceive";
            this.checkStripPathsOnReceive.Size = new System.Drawing.Size(160, 24);
            this.checkStripPathsOnReceive.TabIndex = 4;
            this.checkStripPathsOnReceive.Text = "Strip paths on Receive";
            // 
            // btnBrowsePath
            // 
            this.btnBrowsePath.Location = new System.Drawing.Point(400, 64);
            this.btnBrowsePath.Name = "btnBrowsePath";
            this.btnBrowsePath.Size = new System.Drawing.Size(24, 24);
            this.btnBrowsePath.TabIndex = 3;
            this.btnBrowsePath.TabStop = false;
            this.btnBrowsePath.Text = "...";
            this.btnBrowsePath.Click += new System.EventHandler(this.btnBrowsePath_Click);
            // 
            // edtReceiveDirectory
            // 
            this.edtReceiveDirectory.Location = new System.Drawing.Point(160, 64);
            this.edtReceiveDirectory.Name = "edtReceiveDirectory";
            this.edtReceiveDirectory.Size = new System.Drawing.Size(240, 20);
            this.edtReceiveDirectory.TabIndex = 2;
            this.edtReceiveDirectory.Text = "";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(16, 64);
            this.label2.Name = "label2";
            this.label2.TabIndex = 12;
            this.label2.Text = "Receive Directory";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(16, 16);
            this.label1.Name = "label1";
            this.label1.TabIndex = 10;
            this.label1.Text = "Attention String";
            // 
            // edtAttentionString
            // 
            this.edtAttentionString.Location = new System.Drawing.Point(160, 16);
            this.edtAttentionString.Name = "edtAttentionString";
            this.edtAttentionString.Size = new System.Drawing.Size(144, 20);
            this.edtAttentionString.TabIndex = 0;
            this.edtAttentionString.Text = "";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(16, 40);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(136, 23);
            this.label3.TabIndex = 11;
            this.label3.Text = "File Management Option";
            // 
            // cboxFileManagement
            // 
            this.cboxFileManagement.Items.AddRange(new object[] {
																	"None",
																	"Create or transfer if newer or longer",
																	"Create or transfer if CRCs different",
																	"Create or append",
																	"Create or overwrite",
																	"Create or transfer if newer",
																	"Create or transfer different dates or lengths",
																	"Create",
																	"Create or use new mame",
																	"Destination file must exist",
																	"File must exist - transfer newer or longer",
																	"File must exist - transfer if CRC different",
																	"File must exist - append",
																	"File must exist - transfer if newer",
																	"File must exist - transfer different dates or lengths",
																	"File must exist - use new name"});
            this.cboxFileManagement.Location = new System.Drawing.Point(160, 40);
            this.cboxFileManagement.Name = "cboxFileManagement";
            this.cboxFileManagement.Size = new System.Drawing.Size(264, 21);
            this.cboxFileManagement.TabIndex = 1;
            this.cboxFileManagement.Text = "comboBox1";
            // 
            // checkResumeTransfer
            // 
            this.checkResumeTransfer.Location = new System.Drawing.Point(16, 136);
            this.checkResumeTransfer.Name = "checkResumeTransfer";
            this.checkResumeTransfer.Size = new System.Drawing.Size(168, 24);
            this.checkResumeTransfer.TabIndex = 6;
            this.checkResumeTransfer.Text = "Resume Interrupted Transfer";
            // 
            // checkEscapeControlCharacters
            // 
            this.checkEscapeControlCharacters.Location = new System.Drawing.Point(16, 160);
            this.checkEscapeControlCharacters.Name = "checkEscapeControlCharacters";
            this.checkEscapeControlCharacters.Size = new System.Drawing.Size(264, 24);
            this.checkEscapeControlCharacters.TabIndex = 7;
            this.checkEscapeControlCharacters.Text = "Escape Control Characters";
            // 
            // ZModemDesigner
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(440, 222);
            this.Controls.Add(this.checkEscapeControlCharacters);
            this.Controls.Add(this.checkResumeTransfer);
            this.Controls.Add(this.cboxFileManagement);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.edtAttentionString);
            this.Controls.Add(this.edtReceiveDirectory);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.checkStripPathsOnTransmit);
            this.Controls.Add(this.checkStripPathsOnReceive);
            this.Controls.Add(this.btnBrowsePath);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ZModemDesigner";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "ZModemDesigner";
            this.ResumeLayout(false);

        }
        #endregion

        private void btnBrowsePath_Click(object sender, System.EventArgs e)
        {
            // Seeding SelectedPath with the current text opens the browser at the directory
            // already entered; if the user cancels, the text box keeps its value.
            folderBrowserDialog1.SelectedPath=edtReceiveDirectory.Text;
            if(this.folderBrowserDialog1.ShowDialog()==DialogResult.OK)
            {
                edtReceiveDirectory.Text=folderBrowserDialog1.SelectedPath;
            }

        }


		/// <summary>
		/// Lets a derived form supply a container; Dispose disposes whichever container is set at
		/// that moment.
		/// </summary>
		protected System.ComponentModel.IContainer Components
		{
			get
			{
				return components;
			}
			set
			{
				components=value;
			}
		}


		public ZModemOptions Options
		{
			get 
			{
				// Each read builds a fresh ZModemOptions from the controls, so changes to the
				// returned object never flow back into the dialog.
				ZModemOptions opts = new ZModemOptions();
				opts.AttentionString=edtAttentionString.Text;
				// Index n maps to the nth combo item, e.g. index 3 ("Create or append") gives
				// CreateOrAppend; index -1 (nothing selected) falls to default and yields None.
				switch(cboxFileManagement.SelectedIndex)
				{
			case 0:
				opts.FileManagement=FileManagementOptions.None;
				break;
			case 1:
				opts.FileManagement=FileManagementOptions.CreateOrTransferIfNewerOrLonger;
				break;
			case 2:
				opts.FileManagement=FileManagementOptions.CreateOrTransferIfCrcsDifferent;
				break;
			case 3:
				opts.FileManagement=FileManagementOptions.CreateOrAppend;
				break;
			case 4:
				opts.FileManagement=FileManagementOptions.CreateOrOverwrite;
				break;
			case 5:
				opts.FileManagement=FileManagementOptions.CreateOrTransferIfNewer;
				break;
			case 6:
				opts.FileManagement=FileManagementOptions.CreateOrTransferDiffDatesOrLengths;
				break;
			case 7:
				opts.FileManagement=FileManagementOptions.Create;
				break;
			case 8:
				opts.FileManagement=FileManagementOptions.CreateOrUseNewName;
				break;
			case 9:
				opts.FileManagement=FileManagementOptions.DestFileMustExist;
				break;
			case 10:
				opts.FileManagement=FileManagementOptions.FileMustExistTransferNewerOrLonger;
				break;
			case 11:
				opts.FileManagement=FileManagementOptions.FileMustExistTransferIfCrcsDifferent;
				break;
			case 12:
				opts.FileManagement=FileManagementOptions.FileMustExistAppend;
				break;
			case 13:
				opts.FileManagement=FileManagementOptions.FileMustExistTransferIfNewer;
				break;
			case 14:
				opts.FileManagement=FileManagementOptions.FileMustExistTransferDiffDatesOrLengths;
				break;
			case 15:
				opts.FileManagement=FileManagementOptions.FileMustExistUseNewName;
				break;
			default:
				opts.FileManagement=FileManagementOptions.None;
				break;

				}
				opts.ReceiveDirectory=edtReceiveDirectory.Text;
				opts.ResumeTransfer=checkResumeTransfer.Checked;
				opts.StripPathsOnReceive=checkStripPathsOnReceive.Checked;
				opts.StripPathsOnTransmit=checkStripPathsOnTransmit.Checked;
				opts.EscapeControlCharacters=checkEscapeControlCharacters.Checked;
				return opts;
			}
			set
			{
				// Pushes every field into its control; the reverse switch picks the combo index
				// for the enum value, and any value outside the sixteen listed cases selects index
				// 0 (None).
				edtAttentionString.Text=value.AttentionString;
				switch(value.FileManagement)
				{
			case FileManagementOptions.None:
				cboxFileManagement.SelectedIndex=0;
				break;
			case FileManagementOptions.CreateOrTransferIfNewerOrLonger:
				cboxFileManagement.SelectedIndex=1;
				break;
			case FileManagementOptions.CreateOrTransferIfCrcsDifferent:
				cboxFileManagement.SelectedIndex=2;
				break;
			case FileManagementOptions.CreateOrAppend:
				cboxFileManagement.SelectedIndex=3;
				break;
			case FileManagementOptions.CreateOrOverwrite:
				cboxFileManagement.SelectedIndex=4;
				break;

			case FileManagementOptions.CreateOrTransferIfNewer:
				cboxFileManagement.SelectedIndex=5;
				break;
			case FileManagementOptions.CreateOrTransferDiffDatesOrLengths:
				cboxFileManagement.SelectedIndex=6;
				break;
			case FileManagementOptions.Create:
				cboxFileManagement.SelectedIndex=7;
				break;
			case FileManagementOptions.CreateOrUseNewName:
				cboxFileManagement.SelectedIndex=8;
				break;
			case FileManagementOptions.DestFileMustExist:
				cboxFileManagement.SelectedIndex=9;
				break;
			case FileManagementOptions.FileMustExistTransferNewerOrLonger:
				cboxFileManagement.SelectedIndex=10;
				break;
			case FileManagementOptions.FileMustExistTransferIfCrcsDifferent:
				cboxFileManagement.SelectedIndex=11;
				break;
			case FileManagementOptions.FileMustExistAppend:
				cboxFileManagement.SelectedIndex=12;
				break;
			case FileManagementOptions.FileMustExistTransferIfNewer:
				cboxFileManagement.SelectedIndex=13;
				break;
			case FileManagementOptions.FileMustExistTransferDiffDatesOrLengths:
				cboxFileManagement.SelectedIndex=14;
				break;
			case FileManagementOptions.FileMustExistUseNewName:
				cboxFileManagement.SelectedIndex=15;
				break;
			default:
				cboxFileManagement.SelectedIndex=0;
				break;
				}
				edtReceiveDirectory.Text=value.ReceiveDirectory;
				checkResumeTransfer.Checked=value.ResumeTransfer;
				checkStripPathsOnReceive.Checked=value.StripPathsOnReceive;
				checkStripPathsOnTransmit.Checked=value.StripPathsOnTransmit;
				checkEscapeControlCharacters.Checked=value.EscapeControlCharacters;
			}
		}
	}
	/// <summary>
	/// Connects ZModemOptions to a property grid as a modal editor built on ZModemDesigner.
	/// </summary>
	public class ZModemEditor : System.Drawing.Design.UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext context)
		{
			// Modal style is offered only when a component instance is being edited; otherwise the
			// base class decides.
			if(context != null && context.Instance != null)
			{
				return UITypeEditorEditStyle.Modal;
			}

			return base.GetEditStyle(context);
		}

		public override object EditValue(System.ComponentModel.ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			// The incoming value is returned as is when context, instance, provider or the editor
			// service is missing, or when the dialog closes with anything but OK.
			ZModemOptions opts = (ZModemOptions) value;
			if((context != null) && (context.Instance != null) && (provider != null))
			{
				IWindowsFormsEditorService edSvc = (IWindowsFormsEditorService) provider.GetService(typeof(IWindowsFormsEditorService));
				if(edSvc != null)
				{
					// The editor service is only checked for presence; the form is shown through
					// its own ShowDialog, and on OK the getter's new object replaces the old
					// value.
					ZModemDesigner frm = new ZModemDesigner();
					frm.Options=opts;
					if(frm.ShowDialog()==DialogResult.OK)
					{
					    return frm.Options;
					}
				}
			}
			return opts;
		}
	}

}
