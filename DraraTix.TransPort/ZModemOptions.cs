using System;
using System.ComponentModel;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Settings to apply to ZModem transfers.
	/// </summary>
	public class ZModemOptions : ICloneable
	{
		/// <summary>
		/// The directory to put received files into. Used ONLY by the ZModem protocol.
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
		/// The attention string to send to break up a stalled ZModem transfer.
		/// </summary>
		/// <remarks>Not Compact Framework compatible</remarks>
		[DefaultValue("")]
		public string AttentionString
		{
			get
			{
				return _AttentionString;
			}
			set
			{
				_AttentionString = value;
			}
		}

		/// <summary>
		/// The type(s) of CRC to use.
		/// </summary>
		[DefaultValue(global::DraraTix.TransPort.CRCType.Autodetect)]
		public CRCType CRCType
		{
			get
			{
				return _CRCType;
			}
			set
			{
				_CRCType = value;
			}
		}

		/// <summary>
		/// Specifies what to do if the incoming file already exists.
		/// </summary>
		/// <remarks>Not Compact Framework compatible; because the CF does not support the Update check, MismatchCheck is NOT SUPPORTED in the CF. 
		/// To attempt it will result in an Exception.</remarks>
		[DefaultValue(FileManagementOptions.CreateOrOverwrite)]
		public FileManagementOptions FileManagement
		{
			get
			{
				return _FileManagement;
			}
			set
			{
				_FileManagement = value;
			}
		}

		/// <summary>
		/// Indicates whether ZModem should attempt to resume a transfer (file exists already).
		/// </summary>
		/// <remarks>Not Compact Framework compatible; this is because the CF does not support the Update check, and is
		/// required for resume to work. Using ResumeTransfer in the CF will result in an Exception.</remarks>
		[DefaultValue(false)]
		public bool ResumeTransfer
		{
			get
			{
				return _ResumeTransfer;
			}
			set
			{
				_ResumeTransfer = value;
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
		/// Escape control characters.
		/// </summary>
		[DefaultValue(false)]
		public bool EscapeControlCharacters
		{
			get
			{
				return _EscapeControlCharacters;
			}
			set
			{
				_EscapeControlCharacters = value;
			}
		}

		/// <summary>
		/// Do not set this try; this is purely for informational and debugging purposes.
		/// </summary>
		public bool UsingCRC32
		{
			get
			{
				return _UsingCRC32;
			}
			set
			{
				_UsingCRC32 = value;
			}
		}

		/// <summary>
		/// Both strings start empty rather than null because Clone passes them to string.Copy.
		/// </summary>
		private string _ReceiveDirectory = "";
		private string _AttentionString = "";
		/// <summary>
		/// Must match the DefaultValue attribute on FileManagement, or the designer will serialize
		/// the default as a change.
		/// </summary>
		private FileManagementOptions _FileManagement = global::DraraTix.TransPort.FileManagementOptions.CreateOrOverwrite;
		private bool _StripPathsOnReceive = true;
		private bool _StripPathsOnTransmit = true;
		private bool _ResumeTransfer = false;
		/// <summary>
		/// Starts true, independent of CRCType; nothing in this class changes it.
		/// </summary>
		private bool _UsingCRC32 = true;
		private bool _EscapeControlCharacters = false;
		/// <summary>
		/// Left at the enum's zero value; the DefaultValue attribute on CRCType names Autodetect,
		/// so the two must stay in step.
		/// </summary>
		private CRCType _CRCType;

		/// <summary>
		/// Copy constructor.
		/// </summary>
		public object Clone()
		{
			// MemberwiseClone copies every value-type setting; the two strings are then replaced
			// with fresh copies.
			ZModemOptions that = (ZModemOptions)this.MemberwiseClone();
			that.ReceiveDirectory = string.Copy(this.ReceiveDirectory);
			that.AttentionString = string.Copy(this.AttentionString);
			return that;
		}
	}
}
