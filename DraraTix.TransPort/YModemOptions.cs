using System;
using System.ComponentModel;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Settings to apply to YModem or YModem Batch transfers.
	/// </summary>
	public class YModemOptions : ICloneable
	{
		/// <summary>
		/// The directory to put received files into. Used ONLY by the YModem protocol. That is, for Xmodem, this is ignored.
		/// </summary>
		[DefaultValue("")]
		public string ReceiveDirectory
		{
			get
			{
				return _ReceiveDirectory;
			}
			set
			{
				_ReceiveDirectory = value;
			}
		}

		/// <summary>
		/// Whether you want YModem or YModem Batch.
		/// </summary>
		[DefaultValue(global::DraraTix.TransPort.YModemMode.YModem)]
		public YModemMode Mode
		{
			get
			{
				return _Mode;
			}
			set
			{
				_Mode = value;
			}
		}

		/// <summary>
		/// Strip paths for the incoming file name.
		/// </summary>
		/// <remarks>Not Compact Framework compatible</remarks>
		[DefaultValue(true)]
		public bool StripPathsOnReceive
		{
			get
			{
				return _StripPathsOnReceive;
			}
			set
			{
				_StripPathsOnReceive = value;
			}
		}

		/// <summary>
		/// Strip paths from the outgoing file name.
		/// </summary>
		/// <remarks>Not Compact Framework compatible</remarks>
		[DefaultValue(true)]
		public bool StripPathsOnTransmit
		{
			get
			{
				return _StripPathsOnTransmit;
			}
			set
			{
				_StripPathsOnTransmit = value;
			}
		}

		/// <summary>
		/// Left at the enum's zero value, which must match the DefaultValue attribute on Mode for
		/// designer serialization to treat it as unchanged.
		/// </summary>
		private YModemMode _Mode;
		/// <summary>
		/// Starts empty rather than null so Clone can pass it to string.Copy.
		/// </summary>
		private string _ReceiveDirectory = "";
		private bool _StripPathsOnReceive = true;
		private bool _StripPathsOnTransmit = true;

		/// <summary>
		/// Copy constructor.
		/// </summary>
		public object Clone()
		{
			// MemberwiseClone copies the enum and bools by value; only the directory string is
			// then replaced, so the copy shares no reference field with this instance.
			YModemOptions that = (YModemOptions)this.MemberwiseClone();
			that.ReceiveDirectory = string.Copy(this.ReceiveDirectory);
			return that;
		}
	}
}
