using System;
using System.ComponentModel;

namespace DraraTix.TransPort
{

	/// <summary>
	/// Mode defaults to XModem1K.
	/// </summary>
	public class XModemOptions : ICloneable
	{
		private XModemMode _Mode = XModemMode.XModem1K;


		#region properties

		/// <summary>
		/// Gets or sets the mode.
		/// </summary>
		[DefaultValue(XModemMode.XModem1K)]
		public XModemMode Mode
		{
			get { return _Mode; }
			set { _Mode = value; }
		}

		#endregion properties

		#region ICloneable Members

		/// <summary>
		/// Creates a new <see cref="XModemOptions"/> that is a copy of the current instance.
		/// </summary>
		/// <returns>
		/// A new <see cref="XModemOptions"/> that is a copy of this instance.
		/// </returns>
		public object Clone()
		{
			// A shallow copy is enough because the only field is an enum value.
			return this.MemberwiseClone();
		}

		#endregion ICloneable Members
	}

}
