using System;
using System.Runtime.InteropServices;

namespace DraraTix.TransPort.Structs
{
	/// <summary>
	/// Constants that are used both internally and by the TransPortComponents API.
	/// </summary>
	[CLSCompliant(false)]
	public struct Constants
	{
		/// <summary>
		/// FILE_FLAG_OVERLAPPED and GENERIC_WRITE share 0x40000000. They go to different CreateFile
		/// arguments, so the equal values never meet in one field.
		/// </summary>
		internal const uint FILE_FLAG_OVERLAPPED = 0x40000000;
		/// <summary>
		/// The value is above int.MaxValue, hence uint. GENERIC_READ | GENERIC_WRITE is 0xC0000000
		/// for a read-write open.
		/// </summary>
		internal const uint GENERIC_READ = 0x80000000;
		internal const uint GENERIC_WRITE = 0x40000000;
		/// <summary>
		/// Win32 devices such as COM ports open only with this disposition; a create disposition
		/// fails for them.
		/// </summary>
		internal const uint OPEN_EXISTING = 3;
		/// <summary>
		/// Kept as int -1: a 32-bit handle of 0xFFFFFFFF equals this after conversion to int.
		/// </summary>
		internal const int INVALID_HANDLE_VALUE = -1;
		internal const int FORCE_DCB = -11;

		/// <summary>
		/// Abort all outstanding writes.
		/// </summary>
		public const uint PURGE_TXABORT = 0x0001;
		/// <summary>
		/// Abort all outstanding reads.
		/// </summary>
		public const uint PURGE_RXABORT = 0x0002;
		/// <summary>
		/// Clear the write buffer (if buffered).
		/// </summary>
		public const uint PURGE_TXCLEAR = 0x0004;
		/// <summary>
		/// Clear the read buffer (if buffered).
		/// </summary>
		public const uint PURGE_RXCLEAR = 0x0008;
		/// <summary>
		/// Perform all of the above purges.
		/// </summary>
		public const uint PURGE_ALL = PURGE_TXABORT | PURGE_RXABORT | PURGE_TXCLEAR | PURGE_RXCLEAR;
		/// <summary>
		/// A type-ahead character has been received.
		/// </summary>
		public const uint EV_RXCHAR = 0x0001;
		/// <summary>
		/// The event character has been received.
		/// </summary>
		public const uint EV_RXFLAG = 0x0002;
		/// <summary>
		/// The transmission conmveyor is empty.
		/// </summary>
		public const uint EV_TXEMPTY = 0x0004;
		/// <summary>
		/// The CTS line has changed states.
		/// </summary>
		public const uint EV_CTS = 0x0008;
		/// <summary>
		/// The DSR line has changed states.
		/// </summary>
		public const uint EV_DSR = 0x0010;
		/// <summary>
		/// The RLSD line has changed states.
		/// </summary>
		public const uint EV_RLSD = 0x0020;
		/// <summary>
		/// A break signal has been detected.
		/// </summary>
		public const uint EV_BREAK = 0x0040;
		/// <summary>
		/// A line error has been discovered.
		/// </summary>
		public const uint EV_ERR = 0x0080;
		/// <summary>
		/// The ring line has changed states.
		/// </summary>
		public const uint EV_RING = 0x0100;
		/// <summary>
		/// A printer error has been detected.
		/// </summary>
		public const uint EV_PERR = 0x0200;
		/// <summary>
		/// Receive buffer is 80 percent full.
		/// </summary>
		public const uint EV_RX80FULL = 0x0400;
		/// <summary>
		/// A provider-specific event has occured.
		/// </summary>
		public const uint EV_EVENT1 = 0x0800;
		/// <summary>
		/// Another provider-specific event has occured.
		/// </summary>
		public const uint EV_EVENT2 = 0x1000;

		/// <summary>
		/// Default event mask.
		/// </summary>
		public const uint DefEventMask = EV_RXCHAR | EV_TXEMPTY | EV_CTS | EV_DSR | EV_BREAK | EV_ERR | EV_RING | EV_RLSD;

		// memory stuff
		internal const int LHND = 0x0042;
		/// <summary>
		/// LHND above is LMEM_MOVEABLE | LMEM_ZEROINIT, 0x0002 | 0x0040 = 0x0042. LMEM_FIXED is
		/// zero and adds no bit, so fixed memory is just the absence of LMEM_MOVEABLE.
		/// </summary>
		internal const int LMEM_FIXED = 0x0;
		internal const int LMEM_MOVEABLE = 0x0002;
		internal const int LMEM_ZEROINIT = 0x0040;

		// MODEMSTAT flags
		/// <summary>
		/// Clear to send is on.
		/// </summary>
		public const uint MS_CTS_ON = 0x00000010;
		/// <summary>
		/// Data set ready is on.
		/// </summary>
		public const uint MS_DSR_ON = 0x00000020;
		/// <summary>
		/// Ring indicator is on.
		/// </summary>
		public const uint MS_RING_ON = 0x00000040;
		/// <summary>
		/// Received line signal detect is on.
		/// </summary>
		public const uint MS_RLSD_ON = 0x00000080;

		// CommErrors flags
		/// <summary>
		/// Receive queue overflow.
		/// </summary>
		public const uint CE_RXOVER = 0x0001;
		/// <summary>
		/// Receive overrun error.
		/// </summary>
		public const uint CE_OVERRUN = 0x0002;
		/// <summary>
		/// Receive parity error.
		/// </summary>
		public const uint CE_RXPARITY = 0x0004;
		/// <summary>
		/// Receive framing error.
		/// </summary>
		public const uint CE_FRAME = 0x0008;
		/// <summary>
		/// Break Detected
		/// </summary>
		public const uint CE_BREAK = 0x0010;
		/// <summary>
		/// TX Queue is full
		/// </summary>
		public const uint CE_TXFULL = 0x0100;

		// EscapeCommFunction constants
		internal const uint SETXOFF = 1;
		/// <summary>
		/// EscapeCommFunction codes are plain numbers, not bits. Pass exactly one per call, never
		/// an OR of several.
		/// </summary>
		internal const uint SETXON = 2;
		internal const uint SETRTS = 3;
		internal const uint CLRRTS = 4;
		internal const uint SETDTR = 5;
		internal const uint CLRDTR = 6;
		internal const uint RESETDEV = 7;
		/// <summary>
		/// SETBREAK holds the line in the break state and suspends transmission until CLRBREAK is
		/// sent.
		/// </summary>
		internal const uint SETBREAK = 8;
		internal const uint CLRBREAK = 9;

		/// <summary>
		/// Windows-defined error codes.
		/// </summary>
		public enum ErrorCodes
		{
			/// <summary>No error.</summary>
			ERROR_SUCCESS = 0,
			/// <summary>Invalid function.</summary>
			ERROR_INVALID_FUNCTION = 1,
			/// <summary>File not found.</summary>
			ERROR_FILE_NOT_FOUND = 2,
			/// <summary>Path not found.</summary>
			ERROR_PATH_NOT_FOUND = 3,
			/// <summary>Too many open files.</summary>
			ERROR_TOO_MANY_OPEN_FILES = 4,
			/// <summary>Access denied.</summary>
			ERROR_ACCESS_DENIED = 5,
			/// <summary>Invalid handle.</summary>
			ERROR_INVALID_HANDLE = 6,
			/// <summary>Write fault.</summary>
			ERROR_WRITE_FAULT = 29,
			/// <summary>Read fault.</summary>
			ERROR_READ_FAULT = 30,
			/// <summary>Device no longer functioning.</summary>
			ERROR_GEN_FAILURE = 31,
			/// <summary>Device no longer exists.</summary>
			ERROR_DEV_NOT_EXIST = 55,
			/// <summary>Invalid filename.</summary>
			ERROR_INVALID_NAME = 123,
			/// <summary>Overlapped I/O operation is in progress.</summary>
			ERROR_IO_PENDING = 997,
			/// <summary>Operation timed out.</summary>
			ERROR_TIMEOUT = 1460,
			/// <summary>Invalid user buffer: invalid port address or insufficent buffer space</summary>
			ERROR_INVALID_USER_BUFFER = 1784
		}

	}

	/// <summary>
	/// Represents the DCB Windows structure.
	/// </summary>
	/// <example>An example of using the DCB struct
	/// <code>
	/// serialPort = Marshal.AllocHGlobal(Marshal.SizeOf(dcb));
	/// GetCommState(serialHandle, serialPort); // get its state into dcb
	/// Marshal.StructureToPtr(dcb, serialPort, true);
	/// RtlMoveMemory(dcb, serialPort, Marshal.SizeOf(dcb)); // dcb is now valid
	/// </code></example>
	public struct DCB
	{
		/// <summary>
		/// DCB structure size without the size of padding
		/// </summary>
		public int DCBlength;
		/// <summary>
		/// Baud rate in bits per second
		/// </summary>
		public int BaudRate;
		/// <summary>
		/// Flags; see the members of <see cref="DCBFlags"/>
		/// </summary>
		public int Flags; // was bitfield
		/// <summary>
		/// Reserved; do not use
		/// </summary>
		public short wReserved;
		/// <summary>
		/// Minimum number of bytes in use before allowing other host to transmit data (used only when XOn/XOff flow control is in use)
		/// </summary>
		public short XonLim;
		/// <summary>
		/// Maximum number of free bytes before not allowing other host to transmit data 
		/// </summary>
		public short XoffLim;
		/// <summary>
		/// Number of bits in the bytes transmitted and received
		/// </summary>
		public byte ByteSize;
		/// <summary>
		/// Parity scheme to be used; 0 is no parity, 1 is odd parity, 2 is even parity, 3 is mark parity, 4 is space parity (see <see cref="Port.Parity"/>)
		/// </summary>
		public byte Parity;
		/// <summary>
		/// Number of stop bits to be uses; 0 is 1 stop bit, 1 is 1.5 stop bits, 2 is 2 stop bits (see <see cref="Port.StopBits"/>)
		/// </summary>
		public byte StopBits;
		/// <summary>
		/// Value of XOn character for both transmitting and receiving (see <see cref="Port.XOnChar"/>)
		/// </summary>
		public byte XonChar;
		/// <summary>
		/// Value of the XOff character for both transmitting and receiving (see <see cref="Port.XOffChar"/>)
		/// </summary>
		public byte XoffChar;
		/// <summary>
		/// Value of the character used to replace bytes received with a parity error (see <see cref="Port.ErrorChar"/>)
		/// </summary>
		public byte ErrorChar;
		/// <summary>
		/// Value of the character used to signal the end of data (see <see cref="Port.EofChar"/>)
		/// </summary>
		public byte EofChar;
		/// <summary>
		/// Value of the character used to signal an event (see <see cref="Port.EventChar"/>)
		/// </summary>
		public byte EvtChar;
		/// <summary>
		/// Reserved; do not use
		/// </summary>
		public short wReserved1;
	}

	/// <summary>
	/// These are bit positions inside DCB.Flags, in the order of the Win32 DCB bitfields from
	/// fBinary at bit 0 to fAbortOnError at bit 14.
	/// </summary>
	[Flags]
	internal enum DCBFlags
	{
		/// <summary>
		/// Win32 accepts only binary mode, so this bit must stay set in any DCB passed to
		/// SetCommState.
		/// </summary>
		Binary = 0x1,
		Parity = 0x2,
		OutxCTSFlow = 0x4,
		OutxDSRFlow = 0x8,
		/// <summary>
		/// DTRBit1 and DTRBit2 form one two-bit DTR control field. Set a mode by clearing both bits
		/// (mask 0x30) and then ORing in the mode.
		/// </summary>
		DTRBit1 = 0x10,
		DTRBit2 = 0x20,
		DsrSensitivity = 0x40,
		TxContinueOnXoff = 0x80,
		OutX = 0x100,
		InX = 0x200,
		/// <summary>
		/// InOutX is OutX | InX, 0x100 | 0x200, which turns on XON/XOFF in both directions.
		/// </summary>
		InOutX = 0x300,
		ErrorChar = 0x400,
		Null = 0x800,
		/// <summary>
		/// RTSBit1 and RTSBit2 form the two-bit RTS control field, mask 0x3000.
		/// </summary>
		RTSBit1 = 0x1000,
		RTSBit2 = 0x2000,
		AbortOnError = 0x4000,

		/// <summary>
		/// The control values below are field contents, not extra flags. DTR_CONTROL_ENABLE and
		/// DTRBit1 are the same bit, and disable is a field of zero.
		/// </summary>
		DTR_CONTROL_ENABLE = 0x10,
		DTR_CONTROL_HANDSHAKE = 0x20,
		RTS_CONTROL_ENABLE = 0x1000,
		RTS_CONTROL_HANDSHAKE = 0x2000,
		/// <summary>
		/// TOGGLE is 0x3000, both RTS bits, so (Flags &amp; RTS_CONTROL_HANDSHAKE) != 0 is also
		/// true for toggle. Compare (Flags &amp; 0x3000) against the value instead.
		/// </summary>
		RTS_CONTROL_TOGGLE = 0x3000,
	}

	/// <summary>
	/// Marshaled by position: four 32-bit words, 16 bytes, in the order TAPI's LINEEXTENSIONID
	/// uses.
	/// </summary>
	internal struct LINEEXTENSIONID
	{
		internal uint ExtensionID0;
		internal uint ExtensionID1;
		internal uint ExtensionID2;
		internal uint ExtensionID3;
	}

	internal struct LINEINITIALIZEEXPARAMS
	{
		/// <summary>
		/// The caller sets TotalSize to the struct's marshaled size before the call; TAPI reports
		/// NeededSize and UsedSize back.
		/// </summary>
		internal uint TotalSize;
		internal uint NeededSize;
		internal uint UsedSize;
		internal uint Options;
		/// <summary>
		/// This field is pointer-sized, so the struct is 24 bytes in a 32-bit process (five uints
		/// plus one 4-byte handle). It holds either an event handle or a completion port, as chosen
		/// by Options.
		/// </summary>
		internal System.IntPtr Event;
		internal uint CompletionKey;
	}


	/// <summary>
	/// These are single-bit values; a line that supports several bearer modes reports them ORed,
	/// e.g. Voice | Data = 0x9.
	/// </summary>
	[Flags]
	public enum LineBearerModes
	{
		Voice = 0x00000001,
		Speech = 0x00000002,
		MultiUse = 0x00000004,
		Data = 0x00000008,
		AltSpeechData = 0x00000010,
		NonCallSignalling = 0x00000020,
		Passthrough = 0x00000040,
		/// <summary>
		/// The same bit as Passthrough: the call gives direct access to the device.
		/// </summary>
		PassThrough = 0x00000040,
		RestrictedData = 0x00000080,
		/// <summary>
		/// Voice | Data, the bearer asked for by a dialled modem call.
		/// </summary>
		DataAndVoice = 0x00000009
	}

	/// <summary>
	/// One call-info notification can carry several of these bits at once, such as CallerID |
	/// Display = 0x108000.
	/// </summary>
	[Flags]
	public enum LineCallInfoStates
	{
		Other = 0x00000001,
		DevSpecific = 0x00000002,
		BearerMode = 0x00000004,
		Rate = 0x00000008,
		MediaMode = 0x00000010,
		AppSpecific = 0x00000020,
		CallID = 0x00000040,
		RelatedCallID = 0x00000080,
		Origin = 0x00000100,
		Reason = 0x00000200,
		CompletionID = 0x00000400,
		NumOwnerIncrement = 0x00000800,
		NumOwnerDecrement = 0x00001000,
		NumMonitors = 0x00002000,
		Trunk = 0x00004000,
		CallerID = 0x00008000,
		/// <summary>
		/// The same bit as CallerID.
		/// </summary>
		CallerId = 0x00008000,
		CalledID = 0x00010000,
		ConnectedID = 0x00020000,
		RedirectionID = 0x00040000,
		RedirectingID = 0x00080000,
		Display = 0x00100000,
		UserUserInfo = 0x00200000,
		HighLevelComp = 0x00400000,
		LowLevelComp = 0x00800000,
		ChargingInfo = 0x01000000,
		Terminal = 0x02000000,
		DialParameters = 0x04000000,
		MonitorModes = 0x08000000,
		Treatment = 0x10000000,
		QualityOfService = 0x20000000,
		CallData = 0x40000000,
	}

	public enum LineCallOrigin
	{
		Outbound = 0x00000001,
		Internal = 0x00000002,
		External = 0x00000004,
		Unknown = 0x00000010,
		Unavailable = 0x00000020,
		Conference = 0x00000040,
		Inbound = 0x00000080
	}

	[Flags]
	public enum LineCallParameterFlags
	{
		Secure = 0x00000001,
		Idle = 0x00000002,
		BlockId = 0x00000004,
		OriginatorOffHook = 0x00000008,
		DestinationOffHook = 0x00000010,
		HoldNoConference = 0x00000020,
		PredictiveDial = 0x00000040,
		OneStepTransfer = 0x00000080
	}

	[Flags]
	public enum LineCallPartyId
	{
		Blocked = 0x00000001,
		OutOfArea = 0x00000002,
		Name = 0x00000004,
		Address = 0x00000008,
		Partial = 0x00000010,
		Unknown = 0x00000020,
		Unavailable = 0x00000040
	}

	[Flags]
	public enum LineCallReasons
	{
		Direct = 0x00000001,
		ForwardBusy = 0x00000002,
		ForwardNoAnswer = 0x00000004,
		ForwardUnconditionally = 0x00000008,
		Pickup = 0x00000010,
		Unpark = 0x00000020,
		Redirect = 0x00000040,
		CallCompletion = 0x00000080,
		Transfer = 0x00000100,
		Reminder = 0x00000200,
		Unknown = 0x00000400,
		Unavailable = 0x00000800,
		Intrude = 0x00001000,
		Parked = 0x00002000,
		CampedOn = 0x00004000,
		RouteRequest = 0x00008000
	}

	/// <summary>
	/// Each state is one bit, so a set of states fits in a single mask, e.g. Connected |
	/// Disconnected = 0x4100.
	/// </summary>
	[Flags]
	public enum LineCallState
	{
		Idle = 0x00000001,
		Offering = 0x00000002,
		Accepted = 0x00000004,
		Dialtone = 0x00000008,
		Dialing = 0x00000010,
		Ringback = 0x00000020,
		Busy = 0x00000040,
		SpecialInfo = 0x00000080,
		Connected = 0x00000100,
		Proceeding = 0x00000200,
		OnHold = 0x00000400,
		Conferenced = 0x00000800,
		OnHoldPendingConference = 0x00001000,
		OnHoldPendingTransfer = 0x00002000,
		Disconnected = 0x00004000,
		Unknown = 0x00008000
	}

	[Flags]
	public enum LineDigitModes
	{
		Pulse = 0x00000001,
		Dtmf = 0x00000002,
		DtmfEnd = 0x00000004
	}

	[Flags]
	public enum LineDisconnectMode
	{
		Normal = 0x00000001,
		Unknown = 0x00000002,
		Reject = 0x00000004,
		PickUp = 0x00000008,
		Forwarded = 0x00000010,
		Busy = 0x00000020,
		NoAnswer = 0x00000040,
		BadAddress = 0x00000080,
		Unreachable = 0x00000100,
		Congestion = 0x00000200,
		Incompatible = 0x00000400,
		Unavailable = 0x00000800,
		NoDialtone = 0x00001000,
		NumberChanged = 0x00002000,
		OutOfOrder = 0x00004000,
		TempFailure = 0x00008000,
		QualityOfServiceUnavailable = 0x00010000,
		Blocked = 0x00020000,
		DoNotDisturb = 0x00040000,
		Cancelled = 0x00080000,
		/// <summary>
		/// Not a TAPI reason: the library's own, for a manual modem that failed its init commands.
		/// </summary>
		InvalidModemInit = 0x40000000
	}

	[Flags]
	public enum LineFeatures
	{
		DeviceSpecific = 0x00000001,
		DeviceSpecificFeature = 0x00000002,
		Forward = 0x00000004,
		MakeCall = 0x00000008,
		SetMediaControl = 0x00000010,
		SetTerminal = 0x00000020,
		SetDeviceStatus = 0x00000040,
		ForwardForward = 0x00000080,
		ForwardDoNotDisturb = 0x00000100
	}

	/// <summary>
	/// Media modes combine by OR; InteractiveVoice | DataModem is 0x14.
	/// </summary>
	[Flags]
	public enum LineMediaModes
	{
		Unknown = 0x00000002,
		InteractiveVoice = 0x00000004,
		/// <summary>
		/// The same bit as InteractiveVoice.
		/// </summary>
		Voice = 0x00000004,
		AutomatedVoice = 0x00000008,
		DataModem = 0x00000010,
		G3Fax = 0x00000020,
		Tdd = 0x00000040,
		G4Fax = 0x00000080,
		DigitalMedia = 0x00000100,
		Teletex = 0x00000200,
		Videotex = 0x00000400,
		Telex = 0x00000800,
		Mixed = 0x00001000,
		Adsi = 0x00002000,
		VoiceView = 0x00004000,
		Video = 0x00008000
	}
}
