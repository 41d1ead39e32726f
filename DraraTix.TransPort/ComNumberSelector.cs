/*
 * Shows a modal dialog that lets the user pick a COM port number and returns it to the caller. On
 * load, it probes ports 1 through 50 with a ComPort, lists the ones reported as installed, and
 * puts the current _comNumber in the box. OK parses the box text into _comNumber. The static Show
 * methods build, run and dispose the dialog, returning that number or 0 on cancel.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DraraTix.TransPort;

namespace DraraTix.TransPort
{
	public class ComNumberSelector : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.ComponentModel.Container components = null;

		ComPort _port = null;
		internal int _comNumber = 0;

		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.ComboBox comboBoxComNumber;

		internal ComNumberSelector()
		{
			InitializeComponent();
			_port = new ComPort();
			_comNumber = 0;
		}

		// Clean up any resources being used.
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code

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
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Port selector";
			this.TopMost = true;
			this.Load += new System.EventHandler(this.ComNumberSelector_Load);
			this.ResumeLayout(false);

		}
		#endregion
		
		private void ComNumberSelector_Load(object sender, System.EventArgs e)
		{
			this.Cursor = Cursors.WaitCursor;

			try
			{
				// The loop bound is exclusive, so port numbers 1 to 50 are probed.
				int maxPorts = 51;
				comboBoxComNumber.Items.Clear();
				for(int i=1; i < maxPorts; i++)
				{
					if (_port.PortInstalled(i))
					{
						comboBoxComNumber.Items.Add(i.ToString());
					}
				}
				// The preset number is shown even when it is not in the list, so a default of 0
				// appears as "0".
				comboBoxComNumber.Text = _comNumber.ToString();
			}
			finally
			{
				// The finally block restores the cursor even if a port probe throws.
				this.Cursor = Cursors.Default;
			}
		}

		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			try
			{
				_comNumber = int.Parse(comboBoxComNumber.Text);
				// The form gets OK only once the entry parses, so a bad entry keeps it open.
				this.DialogResult = DialogResult.OK;
			}
			catch(Exception)
			{
				MessageBox.Show("Invalid value, enter numbers only");
				// The box is reset to the last accepted number, for example the default passed to
				// Show.
				comboBoxComNumber.Text = _comNumber.ToString();
			}
		}

		private void comboBoxComNumber_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			// Marking any non-digit key as handled drops that keystroke.
			e.Handled = !char.IsDigit(e.KeyChar);
		}

		/// <summary>Static method to show the dialog.</summary>
		/// <returns>The selected port NUMBER.</returns>
		public static int Show()
		{
			ComNumberSelector dlg = null;
			try
			{
				dlg = new DraraTix.TransPort.ComNumberSelector();
				if( dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK )
				{
					return dlg._comNumber;
				}
				else
				{
					// Cancel returns 0, the same value _comNumber starts with.
					return 0;
				}
		
			}
			finally
			{
				dlg.Dispose();
			}
		}
		/// <summary>Static method to show the dialog.</summary>
		/// <param name="defaultPort">Default port number will be selected.</param>
		/// <returns>The selected port NUMBER.</returns>
		public static int Show(int defaultPort)
		{
			ComNumberSelector dlg = null;
			try
			{
				dlg = new DraraTix.TransPort.ComNumberSelector();
				// The default is set before ShowDialog, so the Load handler places it in the combo
				// box.
				dlg._comNumber = defaultPort;
				if( dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK )
				{
					return dlg._comNumber;
				}
				else
				{
					return 0;
				}
			}
			finally
			{
				dlg.Dispose();
			}
		}
	}
}
