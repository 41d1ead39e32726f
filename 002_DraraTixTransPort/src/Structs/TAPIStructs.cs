/*
 * Declares native TAPI layouts for line initialization and extension identifiers, plus bit-valued
 * enums for media modes, bearer modes, line features, call parameters, call information, origins,
 * party identifiers, reasons, call states, digit modes and disconnect modes. No methods or shared
 * state exist here; the types are only data shapes and constants. Every named enum value is a
 * single bit, so values can be combined with bitwise OR and tested with AND masks. The structs
 * rely on default sequential layout, so field order defines the native memory layout.
 */
using System;
using System.Windows.Forms;
using DraraTix.TransPort.Design;

#pragma warning disable 1591
namespace DraraTix.TransPort.Structs
{
	// Native Dialer Unmanaged Structures
	internal struct LINEEXTENSIONID
	{
		/// <summary>
		/// Four 32-bit fields make a 16-byte block in declaration order; reordering or retyping
		/// them changes what native code reads.
		/// </summary>
		internal uint ExtensionID0;
		internal uint ExtensionID1;
		internal uint ExtensionID2;
		internal uint ExtensionID3;
	}

	// Parameters passed when initializing the line device
	internal struct LINEINITIALIZEEXPARAMS
	{
		/// <summary>
		/// By TAPI convention the caller sets TotalSize to the structure's byte size before the
		/// call, and TAPI fills NeededSize and UsedSize on return.
		/// </summary>
		internal uint TotalSize;
		internal uint NeededSize;
		internal uint UsedSize;
		/// <summary>
		/// Options selects how TAPI delivers notifications; Event is meaningful only with
		/// event-handle notification and CompletionKey only with completion-port notification.
		/// </summary>
		internal uint Options;
		internal IntPtr Event;
		internal uint CompletionKey;
	}

	// Opertator bit field options for 'dwMediaModes' in the LINEADDRESSCAPS structure
		// Line Media Modes Operator bit field options
	[Flags]
	internal enum LineMediaModes 
	{
		/// <summary>
		/// No member has the value 0 or 1, so default(LineMediaModes) is an unnamed 0; a combined
		/// mask such as DataModem | G3Fax is 0x30.
		/// </summary>
		Unknown				= 0x00000002,
		InteractiveVoice	= 0x00000004,
		AutomatedVoice		= 0x00000008,
		DataModem			= 0x00000010,
		G3Fax				= 0x00000020,
		Tdd					= 0x00000040,
		G4Fax				= 0x00000080,
		DigitalMedia		= 0x00000100,
		Teletex				= 0x00000200,
		Videotex			= 0x00000400,
		Telex				= 0x00000800,
		Mixed				= 0x00001000,
		Adsi				= 0x00002000,
		VoiceView			= 0x00004000,
		Video				= 0x00008000,
	};

	// Bearer modes for 'dwBearerModes' in the LINEADDRESSCAPS structure
	[Flags]
	internal enum LineBearerModes 
	{
		/// <summary>
		/// Bits combine freely: Voice | Data gives 0x09, and a capability test is (modes &amp;
		/// Data) != 0.
		/// </summary>
		Voice				= 0x00000001, 
		Speech				= 0x00000002, 
		MultiUse			= 0x00000004, 
		Data				= 0x00000008,
		AltSpeechData		= 0x00000010, 
		NonCallSignalling	= 0x00000020, 
		Passthrough			= 0x00000040, 
		RestrictedData		= 0x00000080
	};
	// Device features the line device support (not device media modes, which are in the device caps structure for some reason)
	[Flags]
	internal enum LineFeatures
	{
		/// <summary>
		/// Feature bits are tested individually against a reported mask, for example (features
		/// &amp; MakeCall) != 0 for 0x08.
		/// </summary>
		DeviceSpecific			= 0x00000001,
		DeviceSpecificFeature	= 0x00000002,
		Forward					= 0x00000004,
		MakeCall				= 0x00000008,
		SetMediaControl			= 0x00000010,
		SetTerminal				= 0x00000020,
		SetDeviceStatus			= 0x00000040,
		ForwardForward			= 0x00000080,
		ForwardDoNotDisturb		= 0x00000100
	}

	// Line Call Parameter
	[Flags]
	internal enum LineCallParameterFlags
	{
		Secure					= 0x00000001,
		Idle					= 0x00000002,
		BlockId					= 0x00000004,
		OriginatorOffHook		= 0x00000008,
		DestinationOffHook		= 0x00000010,
		HoldNoConference		= 0x00000020,
		PredictiveDial			= 0x00000040,
		OneStepTransfer			= 0x00000080
	}

	// Line Call Information States
	[Flags] 
	internal enum LineCallInfoStates
	{
		/// <summary>
		/// CallData at 0x40000000 is the highest bit used, so every value stays positive in the
		/// default int underlying type.
		/// </summary>
		Other					= 0x00000001,
		DevSpecific				= 0x00000002,
		BearerMode				= 0x00000004,
		Rate					= 0x00000008,
		MediaMode				= 0x00000010,
		AppSpecific				= 0x00000020,
		CallID					= 0x00000040,
		RelatedCallID			= 0x00000080,
		Origin					= 0x00000100,
		Reason					= 0x00000200,
		CompletionID			= 0x00000400,
		NumOwnerIncrement		= 0x00000800,
		NumOwnerDecrement		= 0x00001000,
		NumMonitors				= 0x00002000,
		Trunk					= 0x00004000,
		CallerID				= 0x00008000,
		CalledID				= 0x00010000,
		ConnectedID				= 0x00020000,
		RedirectionID			= 0x00040000,
		RedirectingID			= 0x00080000,
		Display					= 0x00100000,
		UserUserInfo			= 0x00200000,
		HighLevelComp			= 0x00400000,
		LowLevelComp			= 0x00800000,
		ChargingInfo			= 0x01000000,
		Terminal				= 0x02000000,
		DialParameters			= 0x04000000,
		MonitorModes			= 0x08000000,
		Treatment				= 0x10000000,
		QualityOfService		= 0x20000000,
		CallData				= 0x40000000
	}

	// Line Call Origination Reasons
	internal enum LineCallOrigin
	{
		/// <summary>
		/// This enum has no [Flags] attribute, so a combined value such as Outbound | Internal
		/// (0x03) formats as "3" instead of listing names, though bitwise tests still work.
		/// </summary>
		Outbound				= 0x00000001,
		Internal				= 0x00000002,
		External				= 0x00000004,
		Unknown					= 0x00000010,
		Unavailable				= 0x00000020,
		Conference				= 0x00000040,
		Inbound					= 0x00000080
	}

	// Line Call Party Id
	[Flags]
	internal enum LineCallPartyId
	{
		Blocked					= 0x00000001,
		OutOfArea				= 0x00000002,
		Name					= 0x00000004,
		Address					= 0x00000008,
		Partial					= 0x00000010,
		Unknown					= 0x00000020,
		Unavailable				= 0x00000040
	}

	// Line Call Reasons
	[Flags]
	internal enum LineCallReasons
	{
		Direct					= 0x00000001,
		ForwardBusy				= 0x00000002,
		ForwardNoAnswer			= 0x00000004,
		ForwardUnconditionally	= 0x00000008,
		Pickup					= 0x00000010,
		Unpark					= 0x00000020,
		Redirect				= 0x00000040,
		CallCompletion			= 0x00000080,
		Transfer				= 0x00000100,
		Reminder				= 0x00000200,
		Unknown					= 0x00000400,
		Unavailable				= 0x00000800,
		Intrude					= 0x00001000,
		Parked					= 0x00002000,
		CampedOn				= 0x00004000,
		RouteRequest			= 0x00008000
	}

	// Line Call States
	[Flags]
	internal enum LineCallState
	{
		/// <summary>
		/// Each state occupies one bit, so several states can be checked at once, e.g. a mask of
		/// Connected | Disconnected equals 0x4100.
		/// </summary>
		Idle					= 0x00000001,
		Offering				= 0x00000002,
		Accepted				= 0x00000004,
		Dialtone				= 0x00000008,
		Dialing					= 0x00000010,
		Ringback				= 0x00000020,
		Busy					= 0x00000040,
		SpecialInfo				= 0x00000080,
		Connected				= 0x00000100,
		Proceeding				= 0x00000200,
		OnHold					= 0x00000400,
		Conferenced				= 0x00000800,
		OnHoldPendingConference	= 0x00001000,
		OnHoldPendingTransfer	= 0x00002000,
		Disconnected			= 0x00004000,
		Unknown					= 0x00008000
	}

	// Line Digit Generation Modes
	[Flags]
	internal enum LineDigitModes
	{
		Pulse					= 0x00000001,
		Dtmf					= 0x00000002,
		DtmfEnd					= 0x00000004
	}

	// Line Call Disconnect Modes.
	[Flags]
	internal enum LineDisconnectMode
	{
		/// <summary>
		/// Values run as single bits from 0x1 up to Cancelled at 0x80000, so any subset fits in 20
		/// bits and can be matched with an AND mask.
		/// </summary>
		Normal					= 0x00000001,
		Unknown					= 0x00000002,
		Reject					= 0x00000004,
		PickUp					= 0x00000008,
		Forwarded				= 0x00000010,
		Busy					= 0x00000020,
		NoAnswer				= 0x00000040,
		BadAddress				= 0x00000080,
		Unreachable				= 0x00000100,
		Congestion				= 0x00000200,
		Incompatible			= 0x00000400,
		Unavailable				= 0x00000800,
		NoDialtone				= 0x00001000,
		NumberChanged			= 0x00002000,
		OutOfOrder				= 0x00004000,
		TempFailure				= 0x00008000,
		QualityOfServiceUnavailable=0x00010000,
		Blocked					= 0x00020000,
		DoNotDisturb			= 0x00040000,
		Cancelled				= 0x00080000
	}

	#pragma warning restore 1591
} 
