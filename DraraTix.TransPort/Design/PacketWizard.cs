/*
 * A dialog that builds a regular expression for a DataMatchPacket.Packet from one of three packet
 * shapes. The user picks a shape on the selection tab, and Next opens that shape's input tab. A
 * second Next builds the expression text and shows it on the finish tab, where it can be edited
 * and checked by compiling it as a Regex. Finish copies the expression, the enable flag and the
 * name into the packet given to the constructor. Prev walks the same route backwards, and after
 * each move EnableButtons sets the navigation buttons for the current tab.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace DraraTix.TransPort.Design
{
	internal class PacketWizard : WizardBase 
	{
		private Label label1;
		private RadioButton radioButtonDelimitedLength;
		private RadioButton radioButtonDelimitedString;
		private RadioButton radioButtonLiteralString;
		private Label label2;
		private Label label3;
		private TabPage SelectionPage;
		private TabPage LiteralStringPage;
		private TabPage DelimitedStringPage;
		private TabPage DelimitedLengthPage;
		private TabPage CustomPage;
		private TabPage FinishPage;
		private TextBox textBoxLiteralString;
		private Label label4;
		private Label label5;
		private Label label6;
		private Label label7;
		private Label label8;
		private Button buttonValidate;
		private Label labelValidation;
		private CheckBox checkBoxEnable;
		private Label label9;
		private TextBox textBoxDelimitedStringStart;
		private Label label10;
		private TextBox textBoxDelimitedStringEnd;
		private CheckBox checkBoxDelimitedStringGroup;
		private Label label11;
		private TextBox textBoxDelimitedStringGroupName;
		private TextBox textBoxFinishExpression;
		private Label label12;
		private TextBox textBoxDelimitedLengthLength;
		private Label label13;
		private TextBox textBoxDelimitedLengthStart;
		private Label label14;
		private TextBox textBoxDelimitedLengthGroupName;
		private TextBox textBoxDelimitedLengthGroup;
		private CheckBox checkBoxDelimitedLengthGroup;
		private Label label15;
		private TabPage StartPage;
		private TextBox textBoxFinishName;
		private Label label16;
		/// <summary>
		/// Packet that Finish writes into; it can be swapped through the Packet property.
		/// </summary>
		internal DataMatchPacket.Packet _packet;

		/// <summary>
		/// Creates an instance of the PacketWizard class
		/// </summary>
		public PacketWizard(DataMatchPacket.Packet packet)
		{
			//
			// Required designer variable.
			//
			components = null;

			InitializeComponent();

			Initialize();

			_packet = packet;

			// InitializeComponent must run first because it creates textBoxFinishName; a null
			// packet throws here.
			textBoxFinishName.Text	= packet.Name;
		}

		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.SelectionPage = new System.Windows.Forms.TabPage();
			this.radioButtonDelimitedLength = new System.Windows.Forms.RadioButton();
			this.radioButtonDelimitedString = new System.Windows.Forms.RadioButton();
			this.radioButtonLiteralString = new System.Windows.Forms.RadioButton();
			this.label1 = new System.Windows.Forms.Label();
			this.LiteralStringPage = new System.Windows.Forms.TabPage();
			this.label15 = new System.Windows.Forms.Label();
			this.textBoxLiteralString = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.DelimitedStringPage = new System.Windows.Forms.TabPage();
			this.textBoxDelimitedStringGroupName = new System.Windows.Forms.TextBox();
			this.label11 = new System.Windows.Forms.Label();
			this.checkBoxDelimitedStringGroup = new System.Windows.Forms.CheckBox();
			this.textBoxDelimitedStringEnd = new System.Windows.Forms.TextBox();
			this.label10 = new System.Windows.Forms.Label();
			this.textBoxDelimitedStringStart = new System.Windows.Forms.TextBox();
			this.label9 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.DelimitedLengthPage = new System.Windows.Forms.TabPage();
			this.textBoxDelimitedLengthGroup = new System.Windows.Forms.TextBox();
			this.label12 = new System.Windows.Forms.Label();
			this.checkBoxDelimitedLengthGroup = new System.Windows.Forms.CheckBox();
			this.textBoxDelimitedLengthLength = new System.Windows.Forms.TextBox();
			this.label13 = new System.Windows.Forms.Label();
			this.textBoxDelimitedLengthStart = new System.Windows.Forms.TextBox();
			this.label14 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.textBoxDelimitedLengthGroupName = new System.Windows.Forms.TextBox();
			this.CustomPage = new System.Windows.Forms.TabPage();
			this.label6 = new System.Windows.Forms.Label();
			this.FinishPage = new System.Windows.Forms.TabPage();
			this.textBoxFinishName = new System.Windows.Forms.TextBox();
			this.label16 = new System.Windows.Forms.Label();
			this.labelValidation = new System.Windows.Forms.Label();
			this.buttonValidate = new System.Windows.Forms.Button();
			this.checkBoxEnable = new System.Windows.Forms.CheckBox();
			this.textBoxFinishExpression = new System.Windows.Forms.TextBox();
			this.label8 = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.StartPage = new System.Windows.Forms.TabPage();
			this.tabControl1.SuspendLayout();
			this.SelectionPage.SuspendLayout();
			this.LiteralStringPage.SuspendLayout();
			this.DelimitedStringPage.SuspendLayout();
			this.DelimitedLengthPage.SuspendLayout();
			this.CustomPage.SuspendLayout();
			this.FinishPage.SuspendLayout();
			this.SuspendLayout();
			// 
			// tabControl1
			// 
			this.tabControl1.Controls.AddRange(new System.Windows.Forms.Control[] {
																					  this.SelectionPage,
																					  this.LiteralStringPage,
																					  this.DelimitedStringPage,
																					  this.DelimitedLengthPage,
																					  this.CustomPage,
																					  this.FinishPage});
			this.tabControl1.Name = "tabControl1";
			// 
			// buttonCancel
			// 
			this.buttonCancel.Name = "buttonCancel";
			// 
			// buttonFinish
			// 
			this.buttonFinish.Name = "buttonFinish";
			this.buttonFinish.Click += new System.EventHandler(this.buttonFinish_Click);
			// 
			// buttonNext
			// 
			this.buttonNext.Name = "buttonNext";
			this.buttonNext.Click += new System.EventHandler(this.buttonNext_Click);
			// 
			// buttonPrev
			// 
			this.buttonPrev.Name = "buttonPrev";
			this.buttonPrev.Click += new System.EventHandler(this.buttonPrev_Click);
			// 
			// SelectionPage
			// 
			this.SelectionPage.Controls.AddRange(new System.Windows.Forms.Control[] {
																						this.radioButtonDelimitedLength,
																						this.radioButtonDelimitedString,
																						this.radioButtonLiteralString,
																						this.label1});
			this.SelectionPage.Location = new System.Drawing.Point(4, 22);
			this.SelectionPage.Name = "SelectionPage";
			this.SelectionPage.Size = new System.Drawing.Size(400, 155);
			this.SelectionPage.TabIndex = 0;
			this.SelectionPage.Text = "Selection";
			// 
			// radioButtonDelimitedLength
			// 
			this.radioButtonDelimitedLength.Location = new System.Drawing.Point(16, 90);
			this.radioButtonDelimitedLength.Name = "radioButtonDelimitedLength";
			this.radioButtonDelimitedLength.Size = new System.Drawing.Size(352, 24);
			this.radioButtonDelimitedLength.TabIndex = 3;
			this.radioButtonDelimitedLength.Text = "Delimited, known length (eg: <STX>15 chars)";
			// 
			// radioButtonDelimitedString
			// 
			this.radioButtonDelimitedString.Location = new System.Drawing.Point(16, 61);
			this.radioButtonDelimitedString.Name = "radioButtonDelimitedString";
			this.radioButtonDelimitedString.Size = new System.Drawing.Size(352, 24);
			this.radioButtonDelimitedString.TabIndex = 2;
			this.radioButtonDelimitedString.Text = "Delimited, variable string (eg: <STX>data<ETX>)";
			// 
			// radioButtonLiteralString
			// 
			this.radioButtonLiteralString.Checked = true;
			this.radioButtonLiteralString.Location = new System.Drawing.Point(16, 32);
			this.radioButtonLiteralString.Name = "radioButtonLiteralString";
			this.radioButtonLiteralString.Size = new System.Drawing.Size(352, 24);
			this.radioButtonLiteralString.TabIndex = 1;
			this.radioButtonLiteralString.TabStop = true;
			this.radioButtonLiteralString.Text = "Literal string (eg: \"OK\") or custom expression";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(352, 23);
			this.label1.TabIndex = 0;
			this.label1.Text = "Select the type of packet below.";
			// 
			// LiteralStringPage
			// 
			this.LiteralStringPage.Controls.AddRange(new System.Windows.Forms.Control[] {
																							this.label15,
																							this.textBoxLiteralString,
																							this.label3,
																							this.label2});
			this.LiteralStringPage.Location = new System.Drawing.Point(4, 22);
			this.LiteralStringPage.Name = "LiteralStringPage";
			this.LiteralStringPage.Size = new System.Drawing.Size(400, 155);
			this.LiteralStringPage.TabIndex = 1;
			this.LiteralStringPage.Text = "LiteralString";
			// 
			// label15
			// 
			this.label15.Location = new System.Drawing.Point(16, 88);
			this.label15.Name = "label15";
			this.label15.Size = new System.Drawing.Size(360, 48);
			this.label15.TabIndex = 3;
			this.label15.Text = "For an expression consisting of a literal string, enter the string above.  eg, when looking for \"OK\", enter \"OK\". More complex expressions can be entered here as well" +
				".";
			// 
			// textBoxLiteralString
			// 
			this.textBoxLiteralString.Location = new System.Drawing.Point(16, 56);
			this.textBoxLiteralString.Name = "textBoxLiteralString";
			this.textBoxLiteralString.Size = new System.Drawing.Size(360, 20);
			this.textBoxLiteralString.TabIndex = 2;
			this.textBoxLiteralString.Text = "";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(16, 32);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(208, 23);
			this.label3.TabIndex = 1;
			this.label3.Text = "Enter the string to watch for:";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(16, 8);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(360, 40);
			this.label2.TabIndex = 0;
			this.label2.Text = "A literal string expression consists of the string to watch for.";
			// 
			// DelimitedStringPage
			// 
			this.DelimitedStringPage.Controls.AddRange(new System.Windows.Forms.Control[] {
																							  this.textBoxDelimitedStringGroupName,
																							  this.label11,
																							  this.checkBoxDelimitedStringGroup,
																							  this.textBoxDelimitedStringEnd,
																							  this.label10,
																							  this.textBoxDelimitedStringStart,
																							  this.label9,
																							  this.label4});
			this.DelimitedStringPage.Location = new System.Drawing.Point(4, 22);
			this.DelimitedStringPage.Name = "DelimitedStringPage";
			this.DelimitedStringPage.Size = new System.Drawing.Size(400, 155);
			this.DelimitedStringPage.TabIndex = 2;
			this.DelimitedStringPage.Text = "DelimitedString";
			// 
			// textBoxDelimitedStringGroupName
			// 
			this.textBoxDelimitedStringGroupName.Location = new System.Drawing.Point(240, 114);
			this.textBoxDelimitedStringGroupName.Name = "textBoxDelimitedStringGroupName";
			this.textBoxDelimitedStringGroupName.Size = new System.Drawing.Size(136, 20);
			this.textBoxDelimitedStringGroupName.TabIndex = 7;
			this.textBoxDelimitedStringGroupName.Text = "";
			// 
			// label11
			// 
			this.label11.Location = new System.Drawing.Point(160, 114);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(72, 20);
			this.label11.TabIndex = 6;
			this.label11.Text = "Group name";
			this.label11.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// checkBoxDelimitedStringGroup
			// 
			this.checkBoxDelimitedStringGroup.Location = new System.Drawing.Point(16, 114);
			this.checkBoxDelimitedStringGroup.Name = "checkBoxDelimitedStringGroup";
			this.checkBoxDelimitedStringGroup.Size = new System.Drawing.Size(104, 20);
			this.checkBoxDelimitedStringGroup.TabIndex = 5;
			this.checkBoxDelimitedStringGroup.Text = "Use Group";
			// 
			// textBoxDelimitedStringEnd
			// 
			this.textBoxDelimitedStringEnd.Location = new System.Drawing.Point(88, 80);
			this.textBoxDelimitedStringEnd.Name = "textBoxDelimitedStringEnd";
			this.textBoxDelimitedStringEnd.TabIndex = 4;
			this.textBoxDelimitedStringEnd.Text = "";
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(16, 80);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(64, 20);
			this.label10.TabIndex = 3;
			this.label10.Text = "End string";
			this.label10.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// textBoxDelimitedStringStart
			// 
			this.textBoxDelimitedStringStart.Location = new System.Drawing.Point(88, 48);
			this.textBoxDelimitedStringStart.Name = "textBoxDelimitedStringStart";
			this.textBoxDelimitedStringStart.TabIndex = 2;
			this.textBoxDelimitedStringStart.Text = "";
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(16, 48);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(72, 20);
			this.label9.TabIndex = 1;
			this.label9.Text = "Start string";
			this.label9.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(16, 8);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(360, 32);
			this.label4.TabIndex = 0;
			this.label4.Text = "A delimited string is defined as having a known start and end character or string" +
				".";
			// 
			// DelimitedLengthPage
			// 
			this.DelimitedLengthPage.Controls.AddRange(new System.Windows.Forms.Control[] {
																							  this.textBoxDelimitedLengthGroup,
																							  this.label12,
																							  this.checkBoxDelimitedLengthGroup,
																							  this.textBoxDelimitedLengthLength,
																							  this.label13,
																							  this.textBoxDelimitedLengthStart,
																							  this.label14,
																							  this.label5});
			this.DelimitedLengthPage.Location = new System.Drawing.Point(4, 22);
			this.DelimitedLengthPage.Name = "DelimitedLengthPage";
			this.DelimitedLengthPage.Size = new System.Drawing.Size(400, 155);
			this.DelimitedLengthPage.TabIndex = 3;
			this.DelimitedLengthPage.Text = "DelimitedLength";
			// 
			// textBoxDelimitedLengthGroup
			// 
			this.textBoxDelimitedLengthGroup.Location = new System.Drawing.Point(240, 114);
			this.textBoxDelimitedLengthGroup.Name = "textBoxDelimitedLengthGroup";
			this.textBoxDelimitedLengthGroup.Size = new System.Drawing.Size(136, 20);
			this.textBoxDelimitedLengthGroup.TabIndex = 14;
			this.textBoxDelimitedLengthGroup.Text = "";
			// 
			// label12
			// 
			this.label12.Location = new System.Drawing.Point(160, 114);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(72, 20);
			this.label12.TabIndex = 13;
			this.label12.Text = "Group name";
			this.label12.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// checkBoxDelimitedLengthGroup
			// 
			this.checkBoxDelimitedLengthGroup.Location = new System.Drawing.Point(16, 114);
			this.checkBoxDelimitedLengthGroup.Name = "checkBoxDelimitedLengthGroup";
			this.checkBoxDelimitedLengthGroup.Size = new System.Drawing.Size(104, 20);
			this.checkBoxDelimitedLengthGroup.TabIndex = 12;
			this.checkBoxDelimitedLengthGroup.Text = "Use Group";
			// 
			// textBoxDelimitedLengthLength
			// 
			this.textBoxDelimitedLengthLength.Location = new System.Drawing.Point(88, 80);
			this.textBoxDelimitedLengthLength.Name = "textBoxDelimitedLengthLength";
			this.textBoxDelimitedLengthLength.TabIndex = 11;
			this.textBoxDelimitedLengthLength.Text = "";
			this.textBoxDelimitedLengthLength.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textBoxDelimitedLengthLength_KeyPress);
			// 
			// label13
			// 
			this.label13.Location = new System.Drawing.Point(16, 80);
			this.label13.Name = "label13";
			this.label13.Size = new System.Drawing.Size(64, 20);
			this.label13.TabIndex = 10;
			this.label13.Text = "Data length";
			this.label13.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// textBoxDelimitedLengthStart
			// 
			this.textBoxDelimitedLengthStart.Location = new System.Drawing.Point(88, 48);
			this.textBoxDelimitedLengthStart.Name = "textBoxDelimitedLengthStart";
			this.textBoxDelimitedLengthStart.TabIndex = 9;
			this.textBoxDelimitedLengthStart.Text = "";
			// 
			// label14
			// 
			this.label14.Location = new System.Drawing.Point(16, 48);
			this.label14.Name = "label14";
			this.label14.Size = new System.Drawing.Size(72, 20);
			this.label14.TabIndex = 8;
			this.label14.Text = "Start string";
			this.label14.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(16, 8);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(360, 32);
			this.label5.TabIndex = 0;
			this.label5.Text = "A delimited length string is defined as having a known start string or character " +
				"followed by a known number of characters.";
			// 
			// textBoxDelimitedLengthGroupName
			// 
			this.textBoxDelimitedLengthGroupName.Location = new System.Drawing.Point(0, 0);
			this.textBoxDelimitedLengthGroupName.Name = "textBoxDelimitedLengthGroupName";
			this.textBoxDelimitedLengthGroupName.TabIndex = 0;
			this.textBoxDelimitedLengthGroupName.Text = "";
			// 
			// CustomPage
			// 
			this.CustomPage.Controls.AddRange(new System.Windows.Forms.Control[] {
																					 this.label6});
			this.CustomPage.Location = new System.Drawing.Point(4, 22);
			this.CustomPage.Name = "CustomPage";
			this.CustomPage.Size = new System.Drawing.Size(400, 155);
			this.CustomPage.TabIndex = 4;
			this.CustomPage.Text = "Custom";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(16, 8);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(360, 32);
			this.label6.TabIndex = 0;
			this.label6.Text = "The custom expression is used when one of the other expression types is not adequ" +
				"ate to  describe the data to match.";
			// 
			// FinishPage
			// 
			this.FinishPage.Controls.AddRange(new System.Windows.Forms.Control[] {
																					 this.textBoxFinishName,
																					 this.label16,
																					 this.labelValidation,
																					 this.buttonValidate,
																					 this.checkBoxEnable,
																					 this.textBoxFinishExpression,
																					 this.label8,
																					 this.label7});
			this.FinishPage.Location = new System.Drawing.Point(4, 22);
			this.FinishPage.Name = "FinishPage";
			this.FinishPage.Size = new System.Drawing.Size(400, 155);
			this.FinishPage.TabIndex = 5;
			this.FinishPage.Text = "Finish";
			// 
			// textBoxFinishName
			// 
			this.textBoxFinishName.Location = new System.Drawing.Point(88, 89);
			this.textBoxFinishName.Name = "textBoxFinishName";
			this.textBoxFinishName.Size = new System.Drawing.Size(124, 20);
			this.textBoxFinishName.TabIndex = 7;
			this.textBoxFinishName.Text = "";
			// 
			// label16
			// 
			this.label16.Location = new System.Drawing.Point(16, 89);
			this.label16.Name = "label16";
			this.label16.Size = new System.Drawing.Size(64, 20);
			this.label16.TabIndex = 6;
			this.label16.Text = "Name";
			this.label16.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// labelValidation
			// 
			this.labelValidation.Location = new System.Drawing.Point(112, 120);
			this.labelValidation.Name = "labelValidation";
			this.labelValidation.Size = new System.Drawing.Size(264, 23);
			this.labelValidation.TabIndex = 5;
			this.labelValidation.Text = "Validation not performed";
			this.labelValidation.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// buttonValidate
			// 
			this.buttonValidate.Location = new System.Drawing.Point(16, 120);
			this.buttonValidate.Name = "buttonValidate";
			this.buttonValidate.TabIndex = 4;
			this.buttonValidate.Text = "Validate";
			this.buttonValidate.Click += new System.EventHandler(this.buttonValidate_Click);
			// 
			// checkBoxEnable
			// 
			this.checkBoxEnable.Location = new System.Drawing.Point(232, 91);
			this.checkBoxEnable.Name = "checkBoxEnable";
			this.checkBoxEnable.Size = new System.Drawing.Size(144, 16);
			this.checkBoxEnable.TabIndex = 3;
			this.checkBoxEnable.Text = "Enable at startup";
			// 
			// textBoxFinishExpression
			// 
			this.textBoxFinishExpression.Location = new System.Drawing.Point(88, 56);
			this.textBoxFinishExpression.Name = "textBoxFinishExpression";
			this.textBoxFinishExpression.Size = new System.Drawing.Size(288, 20);
			this.textBoxFinishExpression.TabIndex = 2;
			this.textBoxFinishExpression.Text = "";
			this.textBoxFinishExpression.TextChanged += new System.EventHandler(this.textBoxFinishExpression_TextChanged);
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(16, 56);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(64, 20);
			this.label8.TabIndex = 1;
			this.label8.Text = "Expression";
			this.label8.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(16, 8);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(352, 40);
			this.label7.TabIndex = 0;
			this.label7.Text = "The data packet wizard is complete. Validate the expression below, click Finish to" +
				" add this packet to the DataPacket, click Cancel to discard this packet.";
			// 
			// StartPage
			// 
			this.StartPage.Location = new System.Drawing.Point(4, 22);
			this.StartPage.Name = "StartPage";
			this.StartPage.Size = new System.Drawing.Size(400, 154);
			this.StartPage.TabIndex = 6;
			this.StartPage.Text = "tabPage1";
			// 
			// PacketWizard
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(392, 220);
			this.Name = "PacketWizard";
			this.Text = "Packet Editor";
			this.tabControl1.ResumeLayout(false);
			this.SelectionPage.ResumeLayout(false);
			this.LiteralStringPage.ResumeLayout(false);
			this.DelimitedStringPage.ResumeLayout(false);
			this.DelimitedLengthPage.ResumeLayout(false);
			this.CustomPage.ResumeLayout(false);
			this.FinishPage.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		#region Public methods
		public DataMatchPacket.Packet Packet
		{
			get { return _packet; }
			// Replacing the packet changes which object Finish writes to but does not refresh the
			// name box.
			set { _packet = value; }
		}
		#endregion

		#region Event handling
		#endregion

		#region Private implementation

		private void Initialize()
		{
		}

		private void EnableButtons()
		{
			// Prev is off only on the selection tab, Next is off only on the finish tab, and
			// Finish is on only there.
			buttonPrev.Enabled		= (tabControl1.SelectedTab != SelectionPage);
			buttonNext.Enabled		= (tabControl1.SelectedTab != FinishPage);
			buttonFinish.Enabled	= (tabControl1.SelectedTab == FinishPage);
		}

		private void textBoxFinishExpression_TextChanged(object sender, System.EventArgs e)
		{
			// Any edit makes an earlier validation result stale, so the label is reset.
			labelValidation.Text	= "Validation not performed";
		}

		private void textBoxDelimitedLengthLength_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			// Marking non-digit keys as handled blocks them from being typed, so the length box
			// normally holds a plain count for the {n} quantifier.
			e.Handled			= !Char.IsDigit(e.KeyChar);
		}

		private void buttonNext_Click(object sender, System.EventArgs e)
		{
			TabPage curpage		= tabControl1.SelectedTab;

			// The radio buttons are exclusive, so at most one of these tests moves the page; if
			// none is checked the wizard stays put.
			if (curpage == SelectionPage)		// Going to a new page
			{
				if (radioButtonLiteralString.Checked)
					curpage		= LiteralStringPage;
				if (radioButtonDelimitedString.Checked)
					curpage		= DelimitedStringPage;
				if (radioButtonDelimitedLength.Checked)
					curpage		= DelimitedLengthPage;
			}
			else			// Going to finish page
			{
				// Starts empty, so an input tab that builds nothing leaves the finish box blank.
				string exp		= "";

				if (curpage == LiteralStringPage)
					exp			= textBoxLiteralString.Text;
				if (curpage == DelimitedStringPage)
				{
					// Start and end text go into the pattern unescaped, so any regex
					// metacharacters in them act as pattern syntax. The lazy .*? stops at the
					// first end marker after each start marker in the input. With start "S",
					// group "d" and end "E", this gives "S(?'d'.*?)E".
					if (checkBoxDelimitedStringGroup.Checked)
						exp		= string.Format("{0}(?'{1}'.*?){2}", 
							textBoxDelimitedStringStart.Text,
							textBoxDelimitedStringGroupName.Text,
							textBoxDelimitedStringEnd.Text);
					else
						exp		= string.Format("{0}.*?{1}",
							textBoxDelimitedStringStart.Text,
							textBoxDelimitedStringEnd.Text);
				}
				if (curpage == DelimitedLengthPage)
				{
					// Doubled braces emit literal braces, so start "S", group "d" and length 15
					// give "S(?'d'.{15})", or "S.{15}" without a group.
					if (checkBoxDelimitedLengthGroup.Checked)
						exp		= string.Format("{0}(?'{1}'.{{{2}}})",
							textBoxDelimitedLengthStart.Text,
							textBoxDelimitedLengthGroup.Text,
							textBoxDelimitedLengthLength.Text);
					else
						exp		= string.Format("{0}.{{{1}}}",
							textBoxDelimitedLengthStart.Text,
							textBoxDelimitedLengthLength.Text);
				}

				// This replaces any hand edits made on an earlier visit, and the change also
				// resets the validation label.
				textBoxFinishExpression.Text	= exp;

				if (curpage == LiteralStringPage || curpage == DelimitedStringPage 
					|| curpage == DelimitedLengthPage || curpage == CustomPage)
					curpage		= FinishPage;
			}

			tabControl1.SelectedTab	= curpage;
			EnableButtons();
		}

		private void buttonPrev_Click(object sender, System.EventArgs e)
		{
			TabPage curpage			= tabControl1.SelectedTab;

			// Going back picks the tab from the current radio selection, not from the tab that
			// built the expression.
			if (curpage == FinishPage)			// Go back to definition page
			{
				if (radioButtonLiteralString.Checked)
					curpage			= LiteralStringPage;
				if (radioButtonDelimitedString.Checked)
					curpage			= DelimitedStringPage;
				if (radioButtonDelimitedLength.Checked)
					curpage			= DelimitedLengthPage;
			}
			else if (curpage == LiteralStringPage || curpage == DelimitedStringPage
				|| curpage == DelimitedLengthPage || curpage == CustomPage)	// Going back to selection page
			{
				curpage				= SelectionPage;
			}

			tabControl1.SelectedTab	= curpage;
			EnableButtons();
		}

		private void buttonFinish_Click(object sender, System.EventArgs e)
		{
			// Copies whatever the finish box holds when clicked, validated or not.
			_packet.Expression		= textBoxFinishExpression.Text;
			_packet.Enabled			= checkBoxEnable.Checked;
			_packet.Name			= textBoxFinishName.Text;
		}

		private void buttonValidate_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Building the Regex parses the pattern and throws if it is malformed; the
				// instance is then discarded. An empty pattern parses and counts as valid.
				Regex r				= new Regex(textBoxFinishExpression.Text);
				labelValidation.Text	= "Expression validated";
			}
			catch
			{
				// Any exception from the constructor is reported the same way, and no details are
				// shown.
				labelValidation.Text	= "Invalid expression";
			}
		}
		#endregion
	}
}
