using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace DraraTix.TransPort.Design
{
	#region LineSettingsEditor
	/// <summary>
	/// The "..." of ComPort.LineSettings: a small dialog with the baud rate, data bits, parity and
	/// stop bits. On OK the values are set on the LineSettingsType, which applies them to its
	/// port, so the value edited comes back as it went in.
	/// </summary>
	public class LineSettingsEditor : UITypeEditor
	{
		#region Private Members
		private static readonly object[] _BaudRates = { 300, 1200, 2400, 4800, 9600, 14400, 19200, 38400, 57600, 115200 };
		private static readonly object[] _DataBits = { 5, 6, 7, 8 };
		#endregion

		#region GetEditStyle
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			if ((null != context) && (null != context.Instance))
			{
				return UITypeEditorEditStyle.Modal;
			}
			return base.GetEditStyle(context);
		}
		#endregion

		#region EditValue
		/// <summary>
		/// The baud rate may also be typed. A baud text that is not a number throws
		/// FormatException; the setters throw for values the open port rejects.
		/// </summary>
		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			LineSettingsType lineSettings = value as LineSettingsType;
			if ((null == lineSettings) || (null == provider))
			{
				return value;
			}

			IWindowsFormsEditorService service = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
			if (null == service)
			{
				return value;
			}

			using (Form form = new Form())
			{
				ComboBox baud = AddField(form, 0, "Baud", _BaudRates, lineSettings.Baud);
				ComboBox dataBits = AddField(form, 1, "Data bits", _DataBits, lineSettings.DataBits);
				ComboBox parity = AddField(form, 2, "Parity", Enum.GetValues(typeof(ParityType)), lineSettings.Parity);
				ComboBox stopBits = AddField(form, 3, "Stop bits", Enum.GetValues(typeof(StopBitsType)), lineSettings.StopBits);
				baud.DropDownStyle = ComboBoxStyle.DropDown;
				baud.Text = lineSettings.Baud.ToString();

				Button buttonOK = new Button();
				buttonOK.Text = "OK";
				buttonOK.DialogResult = DialogResult.OK;
				buttonOK.Location = new Point(40, 124);
				Button buttonCancel = new Button();
				buttonCancel.Text = "Cancel";
				buttonCancel.DialogResult = DialogResult.Cancel;
				buttonCancel.Location = new Point(124, 124);
				form.Controls.Add(buttonOK);
				form.Controls.Add(buttonCancel);

				form.Text = "Line Settings";
				form.ClientSize = new Size(208, 156);
				form.AcceptButton = buttonOK;
				form.CancelButton = buttonCancel;
				form.FormBorderStyle = FormBorderStyle.FixedDialog;
				form.MaximizeBox = false;
				form.MinimizeBox = false;
				form.ShowInTaskbar = false;
				form.StartPosition = FormStartPosition.CenterParent;

				if (DialogResult.OK == service.ShowDialog(form))
				{
					// The grid does not report a change when the same object comes back, so the
					// editor reports it itself.
					if (null != context)
					{
						context.OnComponentChanging();
					}
					lineSettings.DataBits = (int)dataBits.SelectedItem;
					lineSettings.Parity = (ParityType)parity.SelectedItem;
					lineSettings.StopBits = (StopBitsType)stopBits.SelectedItem;
					lineSettings.Baud = int.Parse(baud.Text.Trim());
					if (null != context)
					{
						context.OnComponentChanged();
					}
				}
			}
			return value;
		}
		#endregion

		#region AddField
		/// <summary>
		/// Adds a label and a drop-down list on the given row and selects the current value.
		/// </summary>
		private static ComboBox AddField(Form form, int row, string text, System.Collections.IList items, object current)
		{
			Label label = new Label();
			label.Text = text;
			label.Location = new Point(8, 12 + row * 28);
			label.Size = new Size(64, 20);
			label.TextAlign = ContentAlignment.MiddleLeft;

			ComboBox comboBox = new ComboBox();
			comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
			comboBox.Location = new Point(80, 12 + row * 28);
			comboBox.Size = new Size(120, 21);
			foreach (object item in items)
			{
				comboBox.Items.Add(item);
			}
			comboBox.SelectedItem = current;

			form.Controls.Add(label);
			form.Controls.Add(comboBox);
			return comboBox;
		}
		#endregion
	}
	#endregion
}
