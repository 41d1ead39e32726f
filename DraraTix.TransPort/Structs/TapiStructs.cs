using System;
using System.Runtime.InteropServices;

namespace DraraTix.TransPort.Structs
{
	/// <summary>
	/// A TAPI message as lineGetMessage hands it back. The native side fills a 32-byte buffer, and
	/// this layout (24 bytes in a 64-bit process, 20 in a 32-bit one) fits in it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct LineMessage
	{
		/// <summary>
		/// The line or call the message is about; zero for LineReply.
		/// </summary>
		public IntPtr DeviceHandle;
		/// <summary>
		/// The kind of message.
		/// </summary>
		public LineCallbackMessage Message;
		/// <summary>
		/// Message parameters, as TAPI defines them for each message.
		/// </summary>
		public int Param1;
		public int Param2;
		public int Param3;

		public LineMessage(IntPtr deviceHandle, LineCallbackMessage message, int param1, int param2, int param3)
		{
			DeviceHandle = deviceHandle;
			Message = message;
			Param1 = param1;
			Param2 = param2;
			Param3 = param3;
		}
	}

	/// <summary>
	/// TAPI message ids, the LINE_ and PHONE_ values 0 to 26.
	/// </summary>
	public enum LineCallbackMessage
	{
		LineAddressState = 0,
		LineCallInfo = 1,
		LineCallState = 2,
		LineClose = 3,
		LineDevSpecific = 4,
		LineDevSpecificFeature = 5,
		LineGatherDigits = 6,
		LineGenerate = 7,
		LineLineDevState = 8,
		LineMonitorDigits = 9,
		LineMonitorMedia = 10,
		LineMonitorTone = 11,
		/// <summary>
		/// Param1 is the request id a call returned, Param2 its result (0 or a TapiReply error).
		/// </summary>
		LineReply = 12,
		LineRequest = 13,
		PhoneButton = 14,
		PhoneClose = 15,
		PhoneDevSpecific = 16,
		PhoneReply = 17,
		PhoneState = 18,
		LineCreate = 19,
		PhoneCreate = 20,
		LineAgentSpecific = 21,
		LineAgentStatus = 22,
		LineAppNewCall = 23,
		LineProxyRequest = 24,
		LineRemove = 25,
		PhoneRemove = 26
	}

	/// <summary>
	/// LINEDEVSTATE_ values; LineLineDevState messages carry one in Param1. For Ringing, Param3 is
	/// the ring count.
	/// </summary>
	[Flags]
	internal enum LineDevState
	{
		Ringing = 0x00000002,
		Disconnected = 0x00000008,
		OutOfService = 0x00000080,
		Maintenance = 0x00000100,
		All = 0x01FFFFFF
	}

	/// <summary>
	/// LINEADDRESSSTATE_ values.
	/// </summary>
	[Flags]
	internal enum LINEADDRESSSTATE
	{
		All = 0x000001FF
	}

	internal enum LineCallPrivilege
	{
		Owner = 0x00000004
	}

	/// <summary>
	/// LINEINITIALIZEEXOPTION_USEEVENT: messages are fetched with lineGetMessage once the event in
	/// LINEINITIALIZEEXPARAMS is set.
	/// </summary>
	internal enum LINEINITIALIZEEXOPTION
	{
		EventHandle = 0x00000002
	}

	/// <summary>
	/// The select argument of lineGetID; Window is LINECALLSELECT_CALL, the call handle names the
	/// device.
	/// </summary>
	internal enum LineSelectFlags
	{
		Window = 0x00000004
	}

	/// <summary>
	/// PhoneNumber is LINEADDRESSMODE_DIALABLEADDR.
	/// </summary>
	internal enum LineAddressModes
	{
		PhoneNumber = 0x00000002
	}

	/// <summary>
	/// IdleRequest is LINECALLPARAMFLAGS_IDLE: the call is made on an idle address.
	/// </summary>
	[Flags]
	internal enum LineCallParamFlags
	{
		IdleRequest = 0x00000002
	}

	/// <summary>
	/// TAPI's LINEDIALPARAMS, in milliseconds.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct LineDialParameters
	{
		internal int DialPause;
		internal int DialSpeed;
		internal int DigitDuration;
		internal int WaitForDialtone;
	}

	/// <summary>
	/// TAPI's LINEDEVCAPS up to version 2.2, then room for its strings. Offsets count from the
	/// start of the structure, so a string lies in Data at offset - (SizeOf - Data.Length).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct LINEDEVCAPS
	{
		internal uint TotalSize;
		internal uint NeededSize;
		internal uint UsedSize;
		internal uint ProviderInfoSize;
		internal uint ProviderInfoOffset;
		internal uint SwitchInfoSize;
		internal uint SwitchInfoOffset;
		internal uint PermanentLineID;
		internal uint LineNameSize;
		internal uint LineNameOffset;
		internal uint StringFormat;
		internal uint AddressModes;
		internal uint NumAddresses;
		internal uint BearerModes;
		internal uint MaxRate;
		internal uint MediaModes;
		/// <summary>
		/// GenerateToneModes to MedCtlCallStateMaxListSize, not read here.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
		internal uint[] ToneDigitMedCtl;
		internal uint DevCapFlags;
		internal uint MaxNumActiveCalls;
		internal uint AnswerMode;
		internal uint RingModes;
		internal uint LineStates;
		/// <summary>
		/// UUIAcceptSize to UUICallInfoSize, Min/Max/DefaultDialParams and NumTerminals to
		/// TerminalTextOffset, not read here.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
		internal uint[] UuiDialTerminals;
		internal uint DevSpecificSize;
		internal uint DevSpecificOffset;
		internal uint LineFeatures;
		internal uint SettableDevStatus;
		internal uint DeviceClassesSize;
		internal uint DeviceClassesOffset;
		internal Guid PermanentLineGuid;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
		internal byte[] Data;
	}

	/// <summary>
	/// TAPI's LINECALLINFO up to version 2.0, then room for its strings (found as in LINEDEVCAPS).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct LINECALLINFO
	{
		internal int TotalSize;
		internal int NeededSize;
		internal int UsedSize;
		internal int Line;
		internal int LineDeviceID;
		internal int AddressID;
		internal int BearerMode;
		internal int Rate;
		internal int MediaMode;
		internal int AppSpecific;
		internal int CallID;
		internal int RelatedCallID;
		internal int CallParamFlags;
		internal int CallStates;
		internal int MonitorDigitModes;
		internal int MonitorMediaModes;
		internal LineDialParameters DialParams;
		internal int Origin;
		internal int Reason;
		internal int CompletionID;
		internal int NumOwners;
		internal int NumMonitors;
		internal int CountryCode;
		internal int Trunk;
		internal int CallerIDFlags;
		internal int CallerIDSize;
		internal int CallerIDOffset;
		internal int CallerIDNameSize;
		internal int CallerIDNameOffset;
		internal int CalledIDFlags;
		internal int CalledIDSize;
		internal int CalledIDOffset;
		internal int CalledIDNameSize;
		internal int CalledIDNameOffset;
		internal int ConnectedIDFlags;
		internal int ConnectedIDSize;
		internal int ConnectedIDOffset;
		internal int ConnectedIDNameSize;
		internal int ConnectedIDNameOffset;
		internal int RedirectionIDFlags;
		internal int RedirectionIDSize;
		internal int RedirectionIDOffset;
		internal int RedirectionIDNameSize;
		internal int RedirectionIDNameOffset;
		internal int RedirectingIDFlags;
		internal int RedirectingIDSize;
		internal int RedirectingIDOffset;
		internal int RedirectingIDNameSize;
		internal int RedirectingIDNameOffset;
		internal int AppNameSize;
		internal int AppNameOffset;
		internal int DisplayableAddressSize;
		internal int DisplayableAddressOffset;
		internal int CalledPartySize;
		internal int CalledPartyOffset;
		internal int CommentSize;
		internal int CommentOffset;
		internal int DisplaySize;
		internal int DisplayOffset;
		internal int UserUserInfoSize;
		internal int UserUserInfoOffset;
		internal int HighLevelCompSize;
		internal int HighLevelCompOffset;
		internal int LowLevelCompSize;
		internal int LowLevelCompOffset;
		internal int ChargingInfoSize;
		internal int ChargingInfoOffset;
		internal int TerminalModesSize;
		internal int TerminalModesOffset;
		internal int DevSpecificSize;
		internal int DevSpecificOffset;
		internal int CallTreatment;
		internal int CallDataSize;
		internal int CallDataOffset;
		internal int SendingFlowspecSize;
		internal int SendingFlowspecOffset;
		internal int ReceivingFlowspecSize;
		internal int ReceivingFlowspecOffset;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
		internal byte[] Data;
	}

	/// <summary>
	/// TAPI's LINECALLPARAMS, the version 1.4 part. A class, so that lineOpen's by-value argument
	/// goes as a pointer.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class LINECALLPARAMS
	{
		internal uint TotalSize;
		internal uint BearerMode;
		internal uint MinRate;
		internal uint MaxRate;
		internal uint MediaMode;
		internal uint CallParamFlags;
		internal uint AddressMode;
		internal uint AddressID;
		internal LineDialParameters DialParams;
		internal uint OrigAddressSize;
		internal uint OrigAddressOffset;
		internal uint DisplayableAddressSize;
		internal uint DisplayableAddressOffset;
		internal uint CalledPartySize;
		internal uint CalledPartyOffset;
		internal uint CommentSize;
		internal uint CommentOffset;
		internal uint UserUserInfoSize;
		internal uint UserUserInfoOffset;
		internal uint HighLevelCompSize;
		internal uint HighLevelCompOffset;
		internal uint LowLevelCompSize;
		internal uint LowLevelCompOffset;
		internal uint DevSpecificSize;
		internal uint DevSpecificOffset;
	}

	/// <summary>
	/// TAPI's LINECALLSTATUS, the version 1.4 part; a class, so it goes as a pointer.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class LINECALLSTATUS
	{
		internal uint TotalSize;
		internal uint NeededSize;
		internal uint UsedSize;
		internal uint CallState;
		internal uint CallStateMode;
		internal uint CallPrivilege;
		internal uint CallFeatures;
		internal uint DevSpecificSize;
		internal uint DevSpecificOffset;
	}

	/// <summary>
	/// TAPI's VARSTRING, then room for the string. For "comm/datamodem" the string is the comm
	/// handle followed by the device name.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct varString
	{
		internal uint TotalSize;
		internal uint NeededSize;
		internal uint UsedSize;
		internal uint StringFormat;
		internal uint StringSize;
		internal uint StringOffset;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
		internal byte[] Data;
	}

	/// <summary>
	/// The lineInitialize callback: device, message, callback instance, then the three message
	/// parameters.
	/// </summary>
	internal delegate void LineCallbackFunc(uint device, uint message, IntPtr callbackInstance, IntPtr param1, IntPtr param2, IntPtr param3);
}
