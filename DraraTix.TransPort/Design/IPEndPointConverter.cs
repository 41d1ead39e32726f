using System;
using System.ComponentModel;
using System.Globalization;

namespace DraraTix.TransPort.Design
{
	#region IPEndPointConverter
	/// <summary>
	/// Shows an IPEndPointHelper as an expandable entry in the property grid. Its text is the
	/// helper's own "host:port" (ToString), and such a text converts back through
	/// IPEndPointHelper.FromString.
	/// </summary>
	public class IPEndPointConverter : ExpandableObjectConverter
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
		/// A text without "host:port" form throws FormatException from FromString.
		/// </summary>
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			string text = value as string;
			if (text != null)
			{
				return IPEndPointHelper.FromString(text.Trim());
			}
			return base.ConvertFrom(context, culture, value);
		}
		#endregion
	}
	#endregion
}
