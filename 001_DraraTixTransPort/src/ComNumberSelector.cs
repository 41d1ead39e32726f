/*
 * Modal dialog for picking a port number from 1 to 50. On load it fills the combo box with each
 * number that the private ComPort reports through PortInstalled and shows the current _comNumber
 * as text. OK parses the typed or chosen text back into _comNumber. The static Show overloads
 * create the dialog, show it, dispose it, and return the number or 0 on cancel.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Dialog that lets the user select one of the installed serial ports.
	/// </summary>
	public class ComNumberSelector : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.ComboBox comboBoxComNumber;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		ComPort			_port = null;
		/// <summary>
		/// Shown as the initial text on load and overwritten only by a successful parse on OK;
		/// Show(int) seeds it before ShowDialog runs.
		/// </summary>
		internal int	_comNumber = 0;

		internal ComNumberSelector()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			_port = new ComPort();
			_comNumber = 0;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.comboBoxComNumber = new System.Windows.Forms.ComboBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 9);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(120, 23);
			this.label1.TabIndex = 0;
			this.label1.Text = "Select the port to use:";
			// 
			// comboBoxComNumber
			// 
			this.comboBoxComNumber.Location = new System.Drawing.Point(129, 7);
			this.comboBoxComNumber.Name = "comboBoxComNumber";
			this.comboBoxComNumber.Size = new System.Drawing.Size(65, 21);
			this.comboBoxComNumber.TabIndex = 1;
			this.comboBoxComNumber.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.comboBoxComNumber_KeyPress);
			// 
			// buttonOK
			// 
			this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOK.Location = new System.Drawing.Point(38, 36);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.TabIndex = 2;
			this.buttonOK.Text = "OK";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(118, 36);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.TabIndex = 3;
			this.buttonCancel.Text = "Cancel";
			// 
			// ComNumberSelector
			// 
			this.AcceptButton = this.buttonOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(208, 70);
			this.ControlBox = false;
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.comboBoxComNumber);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ComNumberSelector";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Port selector";
			this.TopMost = true;
			this.Load += new System.EventHandler(this.ComNumberSelector_Load);
			this.ResumeLayout(false);

		}
		#endregion

		
		private void ComNumberSelector_Load(object sender, System.EventArgs e)
		{
			Cursor = Cursors.WaitCursor;
			try
			{
				// install ports
				int MAX_COM_PORTS = 51;
				comboBoxComNumber.Items.Clear();
				// The upper bound is exclusive, so ports 1 through 50 are probed.
				for (int i = 1; i < MAX_COM_PORTS; i++)
				{
					if ( _port.PortInstalled(i) )
					{
						comboBoxComNumber.Items.Add(i.ToString());
					}
				}
				// Setting Text rather than a selected item lets a default that is not in the list
				// still appear.
				comboBoxComNumber.Text = _comNumber.ToString();
			}
			finally
			{
				Cursor = Cursors.Default;
			}
		}

		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			try
			{
				_comNumber = int.Parse(comboBoxComNumber.Text);
			}
			catch(Exception)
			{
				MessageBox.Show("Invalid value, enter numbers only");
				comboBoxComNumber.Text = _comNumber.ToString();
				// Clearing DialogResult cancels the OK button's own result, so the dialog stays
				// open after a bad parse.
				this.DialogResult = DialogResult.None;
			}
		}

		private void comboBoxComNumber_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			// Marking non-digit keys handled drops them before they reach the box.
			e.Handled = !char.IsDigit(e.KeyChar);
		}

		#region static
		public static int Show()
        {
			ComNumberSelector dlg = null;
			try	
			{
				dlg = new ComNumberSelector();
				// Cancel returns 0, the same value as an unset selection.
				if(dlg.ShowDialog()==DialogResult.OK)
					return dlg._comNumber;
				else
                    return 0;					
			}
			finally
			{
				dlg.Dispose();
			}
		}
		public static int Show(int defaultPort)
		{
			ComNumberSelector dlg = null;
			try	
			{
				dlg = new ComNumberSelector();
				
				dlg._comNumber = defaultPort;
				if(dlg.ShowDialog()==DialogResult.OK)
					return dlg._comNumber;
				else
					return 0;
			}
			finally
			{
				dlg.Dispose();
			}
		}
		#endregion
	}
}
