using System;
using System.ComponentModel;
using System.Globalization;

namespace DraraTix.TransPort.Design
{
	#region LineSettingsConverter
	/// <summary>
	/// Shows ComPort.LineSettings as an expandable entry in the property grid. Its text is the
	/// settings' own "8N1, 19200" (ToString). A LineSettingsType belongs to its port, so a text
	/// converts back only with the ComPort as the context's instance: LineSettingsType.Parse
	/// applies it to that port.
	/// </summary>
	public class LineSettingsConverter : ExpandableObjectConverter
	{
		#region CanConvertFrom
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			if (sourceType == typeof(string))
			{
				return true;
			}
			return base.CanConvertFrom(context, sourceType);
		}
		#endregion

		#region ConvertFrom
		/// <summary>
		/// A text that Parse rejects throws FormatException.
		/// </summary>
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			string text = value as string;
			if (text != null && context != null && context.Instance is ComPort)
			{
				LineSettingsType lineSettings = new LineSettingsType((ComPort)context.Instance);
				if (!lineSettings.Parse(text.Trim()))
				{
					throw new FormatException("Line settings take the form \"8N1, 19200\".");
				}
				return lineSettings;
			}
			return base.ConvertFrom(context, culture, value);
		}
		#endregion
	}
	#endregion
}
