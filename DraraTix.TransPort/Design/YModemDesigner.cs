/*
 * Shows a fixed dialog for YModem settings: the mode, a receive directory and two path-stripping
 * flags, with OK/Cancel buttons. The Options property copies a YModemOptions into the controls
 * before the dialog is shown and builds a new one from the controls after OK. A folder browser
 * handler can fill the directory field, though the constructor hides its button.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace DraraTix.TransPort.Design
{
    #region YModemDesigner
    /// <summary>
    /// UI Form for YModemOptions designer.
    /// </summary>
    public class YModemDesigner : System.Windows.Forms.Form
    {
        #region Private Members
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOK;
        /// <summary>
        /// Items are YModem, then YModem G; Options maps indexes 0 and 1 to those modes, so the
        /// order must match.
        /// </summary>
        private System.Windows.Forms.ComboBox cboxMode;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox edtReceiveDirectory;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
        private System.Windows.Forms.CheckBox checkStripPathsOnReceive;
        private System.Windows.Forms.CheckBox checkStripPathsOnTransmit;
        private System.Windows.Forms.Button btnBrowsePath;		
		private System.ComponentModel.IContainer components;
        #endregion

        #region Constructor
        public YModemDesigner()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // Runs after InitializeComponent so it overrides the designed visibility; the
            // directory then has to be typed into the text box.
            btnBrowsePath.Visible = false;
        }
        #endregion

        #region Disposer
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }
        #endregion

        #region Designer generated code
        // NOTE: The following procedure is required by the Windows Form Designer        
        // It can be modified using the Windows Form Designer.  
        // Do not modify it using the code editor.
        private void InitializeComponent()
        {
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.cboxMode = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.edtReceiveDirectory = new System.Windows.Forms.TextBox();
            this.btnBrowsePath = new System.Windows.Forms.Button();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.checkStripPathsOnReceive = new System.Windows.Forms.CheckBox();
            this.checkStripPathsOnTransmit = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(320, 120);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.TabIndex = 6;
            this.btnCancel.Text = "Cancel";
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(240, 120);
            this.btnOK.Name = "btnOK";
            this.btnOK.TabIndex = 5;
            this.btnOK.Text = "OK";
            // 
            // cboxMode
            // 
            this.cboxMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboxMode.Items.Add("YModem");
            this.cboxMode.Items.Add("YModem G");
            this.cboxMode.Location = new System.Drawing.Point(136, 16);
            this.cboxMode.Name = "cboxMode";
            this.cboxMode.Size = new System.Drawing.Size(121, 21);
            this.cboxMode.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(16, 16);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(48, 23);
            this.label1.TabIndex = 7;
            this.label1.Text = "Mode";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(16, 40);
            this.label2.Name = "label2";
            this.label2.TabIndex = 8;
            this.label2.Text = "Receive Directory";
            // 
            // edtReceiveDirectory
            // 
            this.edtReceiveDirectory.Location = new System.Drawing.Point(136, 40);
            this.edtReceiveDirectory.Name = "edtReceiveDirectory";
            this.edtReceiveDirectory.Size = new System.Drawing.Size(240, 20);
            this.edtReceiveDirectory.TabIndex = 1;
            this.edtReceiveDirectory.Text = "";
            // 
            // btnBrowsePath
            // 
            this.btnBrowsePath.Location = new System.Drawing.Point(376, 40);
            this.btnBrowsePath.Name = "btnBrowsePath";
            this.btnBrowsePath.Size = new System.Drawing.Size(24, 24);
            this.btnBrowsePath.TabIndex = 2;
            this.btnBrowsePath.TabStop = false;
            this.btnBrowsePath.Text = "...";
            this.btnBrowsePath.Click += new System.EventHandler(this.btnBrowsePath_Click);
            // 
            // checkStripPathsOnReceive
            // 
            this.checkStripPathsOnReceive.Location = new System.Drawing.Point(16, 64);
            this.checkStripPathsOnReceive.Name = "checkStripPathsOnReceive";
            this.checkStripPathsOnReceive.Size = new System.Drawing.Size(160, 24);
            this.checkStripPathsOnReceive.TabIndex = 3;
            this.checkStripPathsOnReceive.Text = "Strip paths on Receive";
            // 
            // checkStripPathsOnTransmit
            // 
            this.checkStripPathsOnTransmit.Location = new System.Drawing.Point(16, 88);
            this.checkStripPathsOnTransmit.Name = "checkStripPathsOnTransmit";
            this.checkStripPathsOnTransmit.Size = new System.Drawing.Size(144, 24);
            this.checkStripPathsOnTransmit.TabIndex = 4;
            this.checkStripPathsOnTransmit.Text = "Strip paths on transmit";
            // 
            // YModemDesigner
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(408, 158);
            this.Controls.Add(this.checkStripPathsOnTransmit);
            this.Controls.Add(this.checkStripPathsOnReceive);
            this.Controls.Add(this.btnBrowsePath);
            this.Controls.Add(this.edtReceiveDirectory);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.cboxMode);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "YModemDesigner";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "YModemDesigner";
            this.ResumeLayout(false);

        }
        #endregion
        protected IContainer Components
        {
            get
            {
                return components;
            }
            set
            {
                components = value;
            }
        }
        #region Options
        /// <summary>
        /// The getter reads all four controls into a new YModemOptions; an unselected combo (index
        /// -1) counts as plain YModem.
        /// </summary>
        public YModemOptions Options
        {
            get
            {
                // create and fill in a set of options
                YModemOptions options = new YModemOptions();
                options.ReceiveDirectory = edtReceiveDirectory.Text;
                options.StripPathsOnReceive = checkStripPathsOnReceive.Checked;
                options.StripPathsOnTransmit = checkStripPathsOnTransmit.Checked;

                switch(cboxMode.SelectedIndex)
                {
                    case 0:
                        options.Mode = YModemMode.YModem;
                        break;
                    case 1:
                        options.Mode = YModemMode.YModemG;
                        break;
                    default:
                        options.Mode = YModemMode.YModem;
                        break;
                }

                return options;
            }
            // Fills every control from the given options. Unlike the XModem dialog, an unknown
            // mode resets the selection to index 0 instead of leaving it as it was.
            set
            {
                edtReceiveDirectory.Text = value.ReceiveDirectory;
                checkStripPathsOnReceive.Checked = value.StripPathsOnReceive;
                checkStripPathsOnTransmit.Checked = value.StripPathsOnTransmit;
                
                switch(value.Mode)
                {
                    case YModemMode.YModem:
                        cboxMode.SelectedIndex = 0;
                        break;
                        
                    case YModemMode.YModemG:
                        cboxMode.SelectedIndex = 1;
                        break;

                    default:
                        cboxMode.SelectedIndex = 0;
                        break;
                }
            }
        }
        #endregion
        /// <summary>
        /// Starts the folder browser at the typed path and writes the choice back only on OK, so
        /// Cancel keeps the existing text.
        /// </summary>
        private void btnBrowsePath_Click(object sender, System.EventArgs e)
        {
            folderBrowserDialog1.SelectedPath = edtReceiveDirectory.Text;
            if (DialogResult.OK == folderBrowserDialog1.ShowDialog())
            {
                edtReceiveDirectory.Text = folderBrowserDialog1.SelectedPath;
            }
        }
    }
    #endregion
}
