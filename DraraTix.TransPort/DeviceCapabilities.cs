using System;
using DraraTix.TransPort.Structs;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Since some of this data doesn't behave well with the marshaller we do some
	/// pointer arithmetic on it and get at the data manually. In order to do this safely
	/// we have to know how much data isn't shown to the marshaller.
	/// </summary>

	/// <summary>
	/// Exposes some information about a modem-enabled line device.
	/// </summary>
	public class DeviceCapabilities
	{
		/// <summary>
		/// uint.MaxValue marks an ID that was never assigned; the constructor always overwrites it.
		/// </summary>
		private uint _deviceID = uint.MaxValue;
		private LINEDEVCAPS _devCaps;

		internal DeviceCapabilities(uint deviceID, LINEDEVCAPS lineDevCaps)
		{
			_deviceID = deviceID;
			_devCaps = lineDevCaps;
		}

		/// <summary>
		/// The offset is counted from the start of the whole native structure, while Data holds
		/// only the trailing variable part. bufferShrink is the size of the fixed fields ahead of
		/// Data, so offset minus bufferShrink indexes into Data. Example: SizeOf 300 with a
		/// 200-byte Data gives 100, so offset 140 reads Data[40].
		/// </summary>
		private string ExtractString (uint offset, uint length)
		{
			int bufferShrink = System.Runtime.InteropServices.Marshal.SizeOf(typeof(LINEDEVCAPS)) - _devCaps.Data.Length;
			// A negative shrink means Data is larger than the marshalled struct, so offsets cannot
			// be mapped; a zero length means TAPI supplied no string.
			if (bufferShrink < 0 || length < 1)
			{
				return string.Empty;
			}
			byte[] stringChars = new byte[length];
			// Throws if offset plus length reaches past Data.
			Array.Copy(_devCaps.Data, offset - bufferShrink, stringChars, 0, (int)length);
			// Strings are read as single-byte ASCII, one char per byte.
			string retVal = System.Text.Encoding.ASCII.GetString(stringChars, 0, (int)length);
			// Drops trailing NUL terminators, so a 6-byte field "COM1\0\0" becomes "COM1".
			while(retVal.Length > 0 && retVal[retVal.Length-1] == 0)
			{
				retVal = retVal.Remove(retVal.Length-1, 1);
			}
			return retVal;
		}

		/// <summary>
		/// A string that describes the line device and its current state (not on a call, displays the number its LINE protocol connection is configured as, etc) 
		/// </summary>
		public string ProviderInfo
		{
			get
			{
				return ExtractString(_devCaps.ProviderInfoOffset, _devCaps.ProviderInfoSize);
			}
		}
	
		/// <summary>
		/// A string that describes the switch type of the hardware device.
		/// </summary>
		public string SwitchInfo
		{
			get
			{
				return ExtractString(_devCaps.SwitchInfoOffset, _devCaps.SwitchInfoSize);
			}
		}

		/// <summary>
		/// An opaque long that uniquely identifies this device. This value is persistent across system reboots, although hardware configuration changes can cause it to change.
		/// </summary>
		public long PermanentLineID
		{
			get
			{
				return _devCaps.PermanentLineID;
			}
		}

		/// <summary>
		/// A string name for the line device.
		/// </summary>
		public string Name
		{
			get
			{
				return ExtractString(_devCaps.LineNameOffset, _devCaps.LineNameSize);
			}
		}
			
		/// <summary>
		/// The number of phone numbers for this line. Used in identifiers and addresses for the line.
		/// </summary>
		public int NumberOfAddresses
		{
			get
			{
				// A uint cast to int; values above int.MaxValue come back negative.
				return (int)_devCaps.NumAddresses;
			}
		}

		/// <summary>
		/// The bearer mode(s) supported by this line. 
		/// </summary>
		public LineBearerModes BearerModes
		{
			get
			{
				return (LineBearerModes)_devCaps.BearerModes;
			}
		}

		/// <summary>
		/// The maximum speed of the link.
		/// </summary>
		public int MaxRate
		{
			get
			{
				return (int)_devCaps.MaxRate;
			}
		}
	
		/// <summary>
		/// The media modes supported by the line.
		/// </summary>
		public LineMediaModes MediaModes
		{
			get
			{
				return (LineMediaModes)_devCaps.MediaModes;
			}
		}

		/// <summary>
		/// The features supported by this device based on the currently available functions. Equivalent to TAPI's dwLineFeatures.
		/// </summary>
		public LineFeatures Features
		{
			get
			{
				return (LineFeatures)_devCaps.LineFeatures;
			}
		}

		/// <summary>
		/// Returns true if the device can make an Audio call (bearer mode) that is Voice (bearer mode), and the device can set/get this media mode, and can make a regular line call of any type.
		/// </summary>
		public bool VoiceCapable
		{
			get
			{
				// All three checks must pass: voice bearer mode, automated-voice media mode, and
				// the MakeCall feature.
				return ((this.BearerModes & LineBearerModes.Voice) != 0) && ((this.MediaModes & LineMediaModes.AutomatedVoice) != 0) && ((this.Features & LineFeatures.MakeCall) != 0);
			}
		}

		/// <summary>
		/// Returns true if the device can make a Data call (bearer mode), and the device can set/get this media mode, and can make a regular line call of any type.
		/// </summary>
		public bool DataModemCapable
		{
			get
			{
				// Unlike VoiceCapable, the bearer mode is not checked; data-modem media mode plus
				// MakeCall is enough.
				return ((this.MediaModes & LineMediaModes.DataModem) != 0) && ((this.Features & LineFeatures.MakeCall) != 0);
			}
		}

		internal uint DeviceID
		{
			get
			{
				return _deviceID;
			}
		}
	}
}
