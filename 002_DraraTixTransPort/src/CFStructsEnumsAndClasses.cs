using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using DraraTix.TransPort.Design;

#pragma warning disable 1591
namespace DraraTix.TransPort
{
	/// <summary>
	/// Represents a callback method from TransPort's TAPI management system.
	/// </summary>
	public delegate void TapiCallbackEventHandler(object sender, TapiCallbackEventArgs e);

	/// <summary>
	/// Represents a callback method from TransPort when it needs to notify of TAPI device changes.
	/// </summary>
	public delegate void TapiDevicesChangedEventHandler(object sender, EventArgs e);

	/// <summary>
	/// Represents a callback method from the Winsock ActiveSock control.
	/// </summary>
	public delegate void WinsockErrorEventHandler(object sender, WinsockErrorEventArgs e);

	/// <summary>
	/// Represents a callback method from the FileTransfer ActiveX control when transmitting multiple files.
	/// </summary>
	public delegate void TransmitNextFileEventHandler(object sender, TransmitNextFileEventArgs e);

	/// <summary>
	/// Represents a callback method from the Timer ActiveX control.
	/// </summary>
	public delegate void TimerExpiredEventHandler(object sender, TimerExpiredEventArgs e);

	/// <summary>
	/// Represents a callback method from the SerialPort ActiveX control when data is written.
	/// </summary>
	public delegate void WriteDataFilterEventHandler(object sender, WriteDataFilterEventArgs e);

	/// <summary>
	/// Represents a callback method from the SerialPort ActiveX control when data is read.
	/// </summary>
	public delegate void ReadDataFilterEventHandler(object sender, ReadDataFilterEventArgs e);

	/// <summary>
	/// Indicates which properties are refreshed when a property changes.
	/// </summary>
	internal enum RefreshProperties
	{
		/// <summary>
		/// This internal enum shares its name with the framework's
		/// System.ComponentModel.RefreshProperties. Its numbers are local (All is 0 and None is 1),
		/// so convert between the two by member name, never by casting the integer.
		/// </summary>
		All		= 0,
		None	= 1,
		Repaint	= 2,
	}

	/// <summary>
	/// Indicates how a field is marshaled.
	/// </summary>
	internal enum UnmanagedType
	{
		/// <summary>
		/// Within this namespace, this type hides System.Runtime.InteropServices.UnmanagedType,
		/// which the using directive above imports. An unqualified UnmanagedType here binds to this
		/// two-member enum, so code that needs the framework's marshaling values must write the
		/// full name.
		/// </summary>
		ByValArray	= 0,
		ByValTStr	= 1,
	}

	/// <summary>
	/// The number of stop bits used on a serial port.
	/// </summary>
	public enum StopBitsType
	{
		/// <summary>
		/// One stop bit.
		/// </summary>
		One				= 0,

		/// <summary>
		/// One and a half stop bits.
		/// </summary>
		OnePointFive	= 1,

		/// <summary>
		/// Two stop bits.
		/// </summary>
		Two				= 2,
	}

	/// <summary>
	/// Converted from TCONST.H
	/// </summary>
	[Flags]
	public enum SoftwareFlowControlOptions
	{
		/// <summary>
		/// No software flow control.
		/// </summary>
		None		= 0,
		
		/// <summary>
		/// Receive flow control (XON/XOFF) used, cannot send a XON/XOFF to stop the flow of data to us though.
		/// </summary>
		Receive		= 1,
		
		/// <summary>
		/// Transmit flow control (XON/XOFF) used, if the remote system sends a XOFF we will stop sending data.
		/// </summary>
		Transmit	= 2,
		
		/// <summary>
		/// Both Receive and Transmit flow control.
		/// </summary>
		Both		= Receive | Transmit,
	}

	/// <summary>
	/// The state the Transporter is in.
	/// </summary>
	public enum TransferState
	{
		/// <summary>
		/// The state of the transfer is unknown.
		/// </summary>
		Unknown				= 0,
		/// <summary>
		/// We are not currently involved in a transfer.
		/// </summary>
		NotTransferring		= 1,
		/// <summary>
		/// We are waiting for the other party to do a handshake.
		/// </summary>
		WaitingForHandshake	= 2,
		/// <summary>
		/// We are sending a handshake to the other party.
		/// </summary>
		SendingHandshake	= 3,
		/// <summary>
		/// We are waiting for the file information (weather or not we like the names of the files).
		/// </summary>
		GettingFileInformation	= 4,
		/// <summary>
		/// We are beginning to send the transfer information.
		/// </summary>
		SendingFileInformation	= 5,
		/// <summary>
		/// We are actaully sending data at this point.
		/// </summary>
		SendingData			= 6,
		/// <summary>
		/// We are receving data at this point.
		/// </summary>
		ReceivingData		= 7,
		/// <summary>
		/// We are in the clean up state.
		/// </summary>
		CleaningUp			= 8,
		/// <summary>
		/// We are attempting to gracefully cancel the transfer.
		/// </summary>
		Cancelling			= 9,
	}

	/// <summary>
	/// Represents the modes that the XModem protocol can work in.
	/// </summary>
	public enum XModemMode
	{
		/// <summary>
		/// Xmodem (128 byte blocks).
		/// </summary>
		XModem		= 0,
		/// <summary>
		/// Xmodem-1k (1024 byte blocks).
		/// </summary>
		XModem1K	= 1,
		/// <summary>
		/// Xmodem-CRC
		/// </summary>
		XModemCrc	= 2,
	}

	/// <summary>
	/// Represents the modes that the YModem protocol can work in.
	/// </summary>
	public enum YModemMode
	{
		/// <summary>
		/// YModem (1024 byte blocks).
		/// </summary>
		YModem		= 0,
		/// <summary>
		/// Ymodem-G (1024 byte blocks).
		/// </summary>
		YModemG		= 1,
	}

	/// <summary>
	/// Represents the tweaking keys that are publically accessible
	/// </summary>
	public enum TweakKey
	{
		/// <summary>
		/// Ignore buffer size errors
		/// </summary>
		IgnoreBufferSizeError,

		/// <summary>
		/// Enable the option to allow reuse of addresses
		/// </summary>
		WinsockAllowReuseAddress,

		/// <summary>
		/// Causes the Winsock component to accept a zero length buffer received from a remote site as 
		/// a valid end to data transmission.
		/// </summary>
		WinsockAcceptZeroEndReceive,
	}

	/// <summary>
	/// The types of lights that can be displayed on the TransPort status bar.
	/// </summary>
	public enum StatusLightType
	{
		// Converted from StatusBar.h in TransPort
		/// <summary>
		/// None.
		/// </summary>
		None	= 0,

		/// <summary>
		/// Break.
		/// </summary>
		Break	= 1,

		/// <summary>
		/// Clear to Send.
		/// </summary>
		CTS		= 2,

		/// <summary>
		/// Data Carrier Detect.
		/// </summary>
		DCD		= 3,

		/// <summary>
		/// Data Set Ready.
		/// </summary>
		DSR		= 4,

		/// <summary>
		/// Data Terminal Ready.
		/// </summary>
		DTR		= 5,

		/// <summary>
		/// Error.
		/// </summary>
		Error	= 6,

		/// <summary>
		/// Incoming call (ring).
		/// </summary>
		Ring	= 7,

		/// <summary>
		/// Ready to Send.
		/// </summary>
		RTS		= 8,

		/// <summary>
		/// Receive.
		/// </summary>
		RX		= 9,

		/// <summary>
		/// Transfer.
		/// </summary>
		TX		= 10,
	}

	/// <summary>
	/// The various codes that TAPI can return in reply to Asynchronous calls.
	/// </summary>
	public enum TapiReply : int
	{
		// Converted from TapiReply.h from TransPort
		/// <summary>
		/// OK, no errors.
		/// </summary>
		OK								= 0,

		/// <summary>
		/// TAPI error replies have the high bit set, so they are negative as int. A literal like
		/// 0x80000001 exceeds int.MaxValue, and the unchecked cast reinterprets its bits
		/// (0x80000001 becomes -2147483647). No member here uses 0x80000004, so such a reply stays
		/// an unnamed value that ToString prints as a number.
		/// </summary>
		Allocated						= unchecked((int)0x80000001),

		BadDeviceId						= unchecked((int)0x80000002),

		BearerModeUnavailable			= unchecked((int)0x80000003),

		CallUnavailable					= unchecked((int)0x80000005),

		CompletionOverrun				= unchecked((int)0x80000006),

		ConferenceFull					= unchecked((int)0x80000007),

		DialBilling						= unchecked((int)0x80000008),

		DialDialTone					= unchecked((int)0x80000009),

		DialPrompt						= unchecked((int)0x8000000A),

		DialQuiet						= unchecked((int)0x8000000B),

		IncompatibleApiVersion			= unchecked((int)0x8000000C),

		IncompatibleExtVersion			= unchecked((int)0x8000000D),

		IniFileCorrupt					= unchecked((int)0x8000000E),

		InUse							= unchecked((int)0x8000000F),

		/// <summary>
		/// This form gives the same bits as the casts above. unchecked((int)0x80000000) is
		/// int.MinValue, and adding the positive offset cannot overflow: int.MinValue + 0x10 has
		/// the bit pattern 0x80000010. Keep each offset below 0x80000000 so the constant still
		/// compiles in the default checked context.
		/// </summary>
		InvalidAddress					= unchecked((int)0x80000000) + 0x00000010,

		InvalidAddressId				= unchecked((int)0x80000000) + 0x00000011,

		InvalidAddressMode				= unchecked((int)0x80000000) + 0x00000012,

		InvalidAddressState				= unchecked((int)0x80000000) + 0x00000013,

		InvalidAppHandle				= unchecked((int)0x80000000) + 0x00000014,

		InvalidApplicationName			= unchecked((int)0x80000000) + 0x00000015,

		InvalidBearerMode				= unchecked((int)0x80000000) + 0x00000016,

		InvalidCallCompletionMode		= unchecked((int)0x80000000) + 0x00000017,

		InvalidCallHandle				= unchecked((int)0x80000000) + 0x00000018,

		InvalidCallParameters			= unchecked((int)0x80000000) + 0x00000019,

		InvalidCallPrivilege			= unchecked((int)0x80000000) + 0x0000001A,

		InvalidCallSelect				= unchecked((int)0x80000000) + 0x0000001B,

		InvalidCallState				= unchecked((int)0x80000000) + 0x0000001C,

		InvalidCallStateList			= unchecked((int)0x80000000) + 0x0000001D,

		InvalidCard						= unchecked((int)0x80000000) + 0x0000001E,

		InvalidCompletionId				= unchecked((int)0x80000000) + 0x0000001F,

		InvalidConferenceCallHandle     = unchecked((int)0x80000000) + 0x00000020,

		InvalidConsultationCallHandle   = unchecked((int)0x80000000) + 0x00000021,

		InvalidCountryCode				= unchecked((int)0x80000000) + 0x00000022,

		InvalidDeviceClass				= unchecked((int)0x80000000) + 0x00000023,

		InvalidDeviceHandle				= unchecked((int)0x80000000) + 0x00000024,

		InvalidDialParameters			= unchecked((int)0x80000000) + 0x00000025,

		InvalidDigitList				= unchecked((int)0x80000000) + 0x00000026,

		InvalidDigitMode				= unchecked((int)0x80000000) + 0x00000027,

		InvalidDigits					= unchecked((int)0x80000000) + 0x00000028,

		InvalidExtVersion				= unchecked((int)0x80000000) + 0x00000029,

		InvalidGroupId					= unchecked((int)0x80000000) + 0x0000002A,

		InvalidLineHandle				= unchecked((int)0x80000000) + 0x0000002B,

		InvalidLineState				= unchecked((int)0x80000000) + 0x0000002C,

		InvalidLocation					= unchecked((int)0x80000000) + 0x0000002D,

		InvalidMediaList				= unchecked((int)0x80000000) + 0x0000002E,

		InvalidMediaMode				= unchecked((int)0x80000000) + 0x0000002F,

		InvalidMessageId				= unchecked((int)0x80000000) + 0x00000030,

		/// <summary>
		/// The offset jumps from 0x30 to 0x32. No member holds 0x80000031, so a reply with that
		/// value has no name in this enum.
		/// </summary>
		InvalidParameter				= unchecked((int)0x80000000) + 0x00000032,

		InvalidParkId					= unchecked((int)0x80000000) + 0x00000033,

		InvalidParkMode					= unchecked((int)0x80000000) + 0x00000034,

		InvalidPointer					= unchecked((int)0x80000000) + 0x00000035,

		InvalidPrivilegeSelect			= unchecked((int)0x80000000) + 0x00000036,

		InvalidRate						= unchecked((int)0x80000000) + 0x00000037,

		InvalidRequestMode				= unchecked((int)0x80000000) + 0x00000038,

		InvalidTerminalId				= unchecked((int)0x80000000) + 0x00000039,

		InvalidTerminalMode				= unchecked((int)0x80000000) + 0x0000003A,

		InvalidTimeout					= unchecked((int)0x80000000) + 0x0000003B,

		InvalidTone						= unchecked((int)0x80000000) + 0x0000003C,

		InvalidToneList					= unchecked((int)0x80000000) + 0x0000003D,

		InvalidToneMode					= unchecked((int)0x80000000) + 0x0000003E,

		InvalidTransferMode				= unchecked((int)0x80000000) + 0x0000003F,

		LineMapperFailed				= unchecked((int)0x80000000) + 0x00000040,

		NoConference					= unchecked((int)0x80000000) + 0x00000041,

		NoDevice						= unchecked((int)0x80000000) + 0x00000042,

		NoDriver						= unchecked((int)0x80000000) + 0x00000043,

		NoMemory						= unchecked((int)0x80000000) + 0x00000044,

		NoRequest						= unchecked((int)0x80000000) + 0x00000045,

		NotOwner						= unchecked((int)0x80000000) + 0x00000046,

		NotRegistered					= unchecked((int)0x80000000) + 0x00000047,

		OperationFailed					= unchecked((int)0x80000000) + 0x00000048,

		OperationUnavailable			= unchecked((int)0x80000000) + 0x00000049,

		RateUnavailable					= unchecked((int)0x80000000) + 0x0000004A,

		ResourceUnavailable				= unchecked((int)0x80000000) + 0x0000004B,

		RequestOverrun					= unchecked((int)0x80000000) + 0x0000004C,

		StructureTooSmall				= unchecked((int)0x80000000) + 0x0000004D,

		TargetNotFound					= unchecked((int)0x80000000) + 0x0000004E,

		TargetSelf						= unchecked((int)0x80000000) + 0x0000004F,

		Uninitialized					= unchecked((int)0x80000000) + 0x00000050,

		UserUserInfoTooBig				= unchecked((int)0x80000000) + 0x00000051,

		Reinit							= unchecked((int)0x80000000) + 0x00000052,

		AddressBlocked					= unchecked((int)0x80000000) + 0x00000053,

		BillingRejected					= unchecked((int)0x80000000) + 0x00000054,
	
		InvalidFeature					= unchecked((int)0x80000000) + 0x00000055,

		NoMultipleInstance				= unchecked((int)0x80000000) + 0x00000056,

		InvalidAgentId					= unchecked((int)0x80000000) + 0x00000057,
	
		InvalidAgentGroup				= unchecked((int)0x80000000) + 0x00000058,
	
		InvalidPassword					= unchecked((int)0x80000000) + 0x00000059,
	
		InvalidAgentState				= unchecked((int)0x80000000) + 0x0000005a,
	
		InvalidAgentActivity			= unchecked((int)0x80000000) + 0x0000005b,
	
		DialVoiceDetect					= unchecked((int)0x80000000) + 0x0000005c,

		/// <summary>
		/// These local codes are small negatives (-1 is 0xFFFFFFFF). Every TAPI error above lies
		/// between int.MinValue and int.MinValue + 0x5C, so these values cannot collide with a TAPI
		/// reply or with OK (0). New local codes must stay outside that band.
		/// </summary>
		WaitTimeout						= -1,

		ReEntrance						= -2,
	
		InvalidModemInit				= -3,
	}
}
#pragma warning restore 1591
