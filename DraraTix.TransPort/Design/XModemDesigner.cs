/*
 * Shows a small fixed dialog with a single drop-down for the XModem mode and OK/Cancel buttons.
 * The Options property converts between the combo's selection and an XModemOptions object. A
 * caller sets Options before ShowDialog to preselect the mode and reads it after OK to get a new
 * options object.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace DraraTix.TransPort.Design
{
    #region XModemDesigner
    /// <summary>
    /// UI Form for XModemOptions designer.
    /// </summary>
    public class XModemDesigner : System.Windows.Forms.Form
    {
        #region Private Members
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Label label1;
        /// <summary>
        /// List order is XModem, XModem 1K, XModem CRC, and the index mapping in Options depends on
        /// it, so reordering the items means changing both switches.
        /// </summary>
        private System.Windows.Forms.ComboBox cboxMode;		
		/// <summary>
		/// Container disposed with the form in Dispose; it may stay null.
		/// </summary>
		private System.ComponentModel.IContainer components;
        #endregion

        #region Constructor
        public XModemDesigner()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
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
            this.label1 = new System.Windows.Forms.Label();
            this.cboxMode = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(200, 56);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(120, 56);
            this.btnOK.Name = "btnOK";
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(16, 16);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(48, 23);
            this.label1.TabIndex = 3;
            this.label1.Text = "Mode";
            // 
            // cboxMode
            // 
            this.cboxMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboxMode.Items.Add("XModem");
            this.cboxMode.Items.Add("XModem 1K");
            this.cboxMode.Items.Add("XModem CRC");
            this.cboxMode.Location = new System.Drawing.Point(72, 16);
            this.cboxMode.Name = "cboxMode";
            this.cboxMode.Size = new System.Drawing.Size(121, 21);
            this.cboxMode.TabIndex = 0;
            // 
            // XModemDesigner
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(292, 94);
            this.Controls.Add(this.cboxMode);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "XModemDesigner";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "XModemDesigner";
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
        /// The getter builds a new XModemOptions that carries only Mode, taken from the selected
        /// index: 0 gives XModem, 1 gives XModem1K and 2 gives XModemCrc. With nothing selected the
        /// index is -1, and the default branch yields XModem.
        /// </summary>
        public XModemOptions Options
        {
            get
            {
                // create and fill in a set of options
                XModemOptions options = new XModemOptions();
                
                switch(cboxMode.SelectedIndex)
                {
                    case 0:
                        options.Mode = XModemMode.XModem;
                        break;
                    case 1:
                        options.Mode = XModemMode.XModem1K;
                        break;
                    case 2:
                        options.Mode = XModemMode.XModemCrc;
                        break;
                    default:
                        options.Mode = XModemMode.XModem;
                        break;
                }

                return options;
            }
            // Maps the mode back to its list index; a mode outside the three leaves the current
            // selection unchanged.
            set
            {
                switch(value.Mode)
                {
                    case XModemMode.XModem:
                        cboxMode.SelectedIndex = 0;
                        break;
                        
                    case XModemMode.XModem1K:
                        cboxMode.SelectedIndex = 1;
                        break;

                    case XModemMode.XModemCrc:
                        cboxMode.SelectedIndex = 2;
                        break;

                    default:
                        break;
                }
            }
        }
        #endregion
    }
    #endregion
}
