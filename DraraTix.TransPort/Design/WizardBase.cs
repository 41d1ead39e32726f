using System;
using System.Drawing;
using System.Windows.Forms;

namespace DraraTix.TransPort.Design
{
	#region WizardBase
	/// <summary>
	/// The frame the wizards share: a TabControl for their pages above the Prev, Next, Finish and
	/// Cancel buttons. It has no navigation of its own; each wizard handles Prev and Next. Finish
	/// closes the dialog with DialogResult.OK, Cancel with DialogResult.Cancel.
	/// </summary>
	public class WizardBase : Form
	{
		#region Controls
		protected TabControl tabControl1;
		protected Button buttonPrev;
		protected Button buttonNext;
		protected Button buttonFinish;
		protected Button buttonCancel;
		#endregion

		#region Constructor
		/// <summary>
		/// Creates the controls before the derived wizard's InitializeComponent runs, so the
		/// wizard can add its pages to tabControl1 and move or resize the buttons.
		/// </summary>
		public WizardBase()
		{
			InitializeComponent();
		}
		#endregion

		#region InitializeComponent
		private void InitializeComponent()
		{
			this.tabControl1 = new TabControl();
			this.buttonPrev = new Button();
			this.buttonNext = new Button();
			this.buttonFinish = new Button();
			this.buttonCancel = new Button();
			this.SuspendLayout();
			// 
			// tabControl1
			// 
			this.tabControl1.Location = new Point(4, 4);
			this.tabControl1.Size = new Size(384, 178);
			this.tabControl1.TabIndex = 0;
			// 
			// buttonPrev
			// 
			this.buttonPrev.Location = new Point(69, 189);
			this.buttonPrev.TabIndex = 1;
			this.buttonPrev.Text = "< Prev";
			// 
			// buttonNext
			// 
			this.buttonNext.Location = new Point(149, 189);
			this.buttonNext.TabIndex = 2;
			this.buttonNext.Text = "Next >";
			// 
			// buttonFinish
			// 
			this.buttonFinish.DialogResult = DialogResult.OK;
			this.buttonFinish.Location = new Point(229, 189);
			this.buttonFinish.TabIndex = 3;
			this.buttonFinish.Text = "Finish";
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = DialogResult.Cancel;
			this.buttonCancel.Location = new Point(309, 189);
			this.buttonCancel.TabIndex = 4;
			this.buttonCancel.Text = "Cancel";
			// 
			// WizardBase
			// 
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new Size(392, 220);
			this.Controls.AddRange(new Control[] {
													 this.tabControl1,
													 this.buttonPrev,
													 this.buttonNext,
													 this.buttonFinish,
													 this.buttonCancel});
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.ResumeLayout(false);
		}
		#endregion
	}
	#endregion
}
