// taken from the TAPI 2.0 header
namespace DraraTix.TransPort
{
	/// <summary>
	/// Provides values that represent the possible TAPI result codes. Most are not used for purposes of this component.
	/// </summary>
	/// <remarks>This class is mostly useful for internal diagnostic purposes; it can be useful for determining why a call's status is <see cref="TapiCallState.Failed"/>.</remarks>
	/// <example>An example use of TapiReply.
	/// <code>void OnCallStateChanged(TapiCallStateEventArgs e)
	///	{
	///		if((e.TapiCall.TapiCallState == TapiCallState.Failed)&amp;&amp;
	///			(e.TapiCall.TapiReason == TapiReply.NoAnswer)) // No answer
	///		{
	///			MessageBox.Show("No answer!");
	///		}
	///	}</code></example>
	public enum TapiReply
	{
		/// <summary>Success, I think. This value never seems to be reported.</summary>
		OK = 0,
		// some of the TAPI results
		/// <summary>Resource is already allocated.</summary>
		Allocated = unchecked((int)0x80000001L),
		/// <summary>Device ID is invalid.</summary>
		BadDeviceId = unchecked((int)0x80000002L),
		/// <summary>Protocol driver updated bearer twice for a call.</summary>
		BearerModeUnavailable = unchecked((int)0x80000003L),
		/// <summary>Call is unavailable.</summary>
		CallUnavailable = unchecked((int)0x80000005L),
		/// <summary>Too many outstanding call completion requests.</summary>
		CompletionOverrun = unchecked((int)0x80000006L),
		/// <summary>Service provider is conferenced.</summary>
		ConferenceFull = unchecked((int)0x80000007L),
		/// <summary>Service provider reported dial-tone after billing string.</summary>
		DialBilling = unchecked((int)0x80000008L),
		/// <summary>Service provider reported dial-tone during dialing string.</summary>
		DialDialTone = unchecked((int)0x80000009L),
		/// <summary>Service provider is waiting for dial-tone before processing the next digit in a dialable address.</summary>
		DialPrompt = unchecked((int)0x8000000AL),
		/// <summary>Service provider reported silence after billing string.</summary>
		DialQuiet = unchecked((int)0x8000000BL),
		/// <summary>API version incompatible.</summary>
		IncompatibleApiVersion = unchecked((int)0x8000000CL),
		/// <summary>EXT version incompatible.</summary>
		IncompatibleExtVersion = unchecked((int)0x8000000DL),
		/// <summary>Version of .INI file is invalid.</summary>
		IniFileCorrupt = unchecked((int)0x8000000EL),
		/// <summary>Line already initialized in another process.</summary>
		InUse = unchecked((int)0x8000000FL),
		/// <summary>Address is invalid.</summary>
		InvalidAddress = unchecked((int)0x80000010L),
		/// <summary>Address ID is invalid.</summary>
		InvalidAddressId = unchecked((int)0x80000011L),
		/// <summary>Address mode is not valid.</summary>
		InvalidAddressMode = unchecked((int)0x80000012L),
		/// <summary>Address state is invalid.</summary>
		InvalidAddressState = unchecked((int)0x80000013L),
		/// <summary>Application handle is invalid.</summary>
		InvalidAppHandle = unchecked((int)0x80000014L),
		/// <summary>Application name is invalid.</summary>
		InvalidApplicationName = unchecked((int)0x80000015L),
		/// <summary>Bearer mode is out of range.</summary>
		InvalidBearerMode = unchecked((int)0x80000016L),
		/// <summary>
		/// Like each TAPI code here, 0x80000017L is a long literal above int.MaxValue, so it needs
		/// the unchecked cast. The cast keeps the 32-bit pattern, so this member's int value is
		/// -2147483625.
		/// </summary>
		InvalidCallCompletionMode = unchecked((int)0x80000017L),
		/// <summary>Call handle is invalid.</summary>
		InvalidCallHandle = unchecked((int)0x80000018L),
		/// <summary>
		/// Every value copies the TAPI header code of the same name. A raw int reply cast to
		/// TapiReply only lands on a named member while these numbers stay unchanged.
		/// </summary>
		InvalidCallParameters = unchecked((int)0x80000019L),
		InvalidCallPrivilege = unchecked((int)0x8000001AL),
		/// <summary>Call select code is out of range.</summary>
		InvalidCallSelect = unchecked((int)0x8000001BL),
		/// <summary>Call state is incorrect for the specified request.</summary>
		InvalidCallState = unchecked((int)0x8000001CL),
		/// <summary>
		/// Values are explicit, so reordering members changes nothing; editing a number does.
		/// </summary>
		InvalidCallStateList = unchecked((int)0x8000001DL),
		/// <summary>Given card is unknown.</summary>
		InvalidCard = unchecked((int)0x8000001EL),
		InvalidCompletionId = unchecked((int)0x8000001FL),
		InvalidConferenceCallHandle = unchecked((int)0x80000020L),
		InvalidConsultationCallHandle = unchecked((int)0x80000021L),
		InvalidCountryCode = unchecked((int)0x80000022L),
		/// <summary>Device class is invalid.</summary>
		InvalidDeviceClass = unchecked((int)0x80000023L),
		/// <summary>Device handle is invalid.</summary>
		InvalidDeviceHandle = unchecked((int)0x80000024L),
		InvalidDialParameters = unchecked((int)0x80000025L),
		InvalidDigitList = unchecked((int)0x80000026L),
		InvalidDigitMode = unchecked((int)0x80000027L),
		/// <summary>Dialable address or part of an address is invalid.</summary>
		InvalidDigits = unchecked((int)0x80000028L),
		InvalidExtVersion = unchecked((int)0x80000029L),
		InvalidGroupId = unchecked((int)0x8000002AL),
		/// <summary>Line handle is invalid.</summary>
		InvalidLineHandle = unchecked((int)0x8000002BL),
		/// <summary>Line state is invalid for request.</summary>
		InvalidLineState = unchecked((int)0x8000002CL),
		/// <summary>Specified location does not exist in the registry.</summary>
		InvalidLocation = unchecked((int)0x8000002DL),
		InvalidMediaList = unchecked((int)0x8000002EL),
		/// <summary>Specified media mode is invalid; either unknown or not supported.</summary>
		InvalidMediaMode = unchecked((int)0x8000002FL),
		/// <summary>Message ID value out of range.</summary>
		InvalidMessageId = unchecked((int)0x80000030L),
		/// <summary>Parameter is incorrect or out of range.</summary>
		InvalidParameter = unchecked((int)0x80000032L),
		/// <summary>
		/// No member holds 0x80000031 (between InvalidMessageId and InvalidParameter) or
		/// 0x80000004. A reply with either code casts to an unnamed value whose ToString() is just
		/// the number.
		/// </summary>
		InvalidParkId = unchecked((int)0x80000033L),
		InvalidParkMode = unchecked((int)0x80000034L),
		/// <summary>Pointer is invalid or unusable, or less than 96K bytes in length.</summary>
		InvalidPointer = unchecked((int)0x80000035L),
		/// <summary>A supplementary service privilege selector is invalid.</summary>
		InvalidPrivilegeSelect = unchecked((int)0x80000036L),
		InvalidRate = unchecked((int)0x80000037L),
		InvalidRequestMode = unchecked((int)0x80000038L),
		InvalidTerminalId = unchecked((int)0x80000039L),
		InvalidTerminalMode = unchecked((int)0x8000003AL),
		/// <summary>Specified timeout value is larger than Long_Max / 1000.</summary>
		InvalidTimeout = unchecked((int)0x8000003BL),
		InvalidTone = unchecked((int)0x8000003CL),
		InvalidToneList = unchecked((int)0x8000003DL),
		InvalidToneMode = unchecked((int)0x8000003EL),
		InvalidTransferMode = unchecked((int)0x8000003FL),
		/// <summary>Cannot map requested media mode to a physfical line.</summary>
		LineMapperFailed = unchecked((int)0x80000040L),
		/// <summary>Conference call does not exist.</summary>
		NoConference = unchecked((int)0x80000041L),
		/// <summary>There is no device configured for the specified media type.</summary>
		NoDevice = unchecked((int)0x80000042L),
		/// <summary>No multiplexing or D channel driver is present on the system.</summary>
		NoDriver = unchecked((int)0x80000043L),
		/// <summary>There is not enough memory to complete the operation.</summary>
		NoMemory = unchecked((int)0x80000044L),
		/// <summary>Request not registered.</summary>
		NoRequest = unchecked((int)0x80000045L),
		/// <summary>Line or phone was not opened for needed privilege.</summary>
		NotOwner = unchecked((int)0x80000046L),
		/// <summary>Request could not be completed because application does not exist.</summary>
		NotRegistered = unchecked((int)0x80000047L),
		/// <summary>Generic failure code.</summary>
		OperationFailed = unchecked((int)0x80000048L),
		/// <summary>This operation cannot currently be performed or is unsupported by the service provider.</summary>
		OperationUnavailable = unchecked((int)0x80000049L),
		/// <summary>The desired rate is unavailable, but a higher rate is possible.</summary>
		RateUnavailable = unchecked((int)0x8000004AL),
		/// <summary>The requested service provider is not available.</summary>
		ResourceUnavailable = unchecked((int)0x8000004BL),
		/// <summary>Request queue overrun.</summary>
		RequestOverrun = unchecked((int)0x8000004CL),
		/// <summary>Size of buffer for the async event completion event message is too small.</summary>
		StructureTooSmall = unchecked((int)0x8000004DL),
		/// <summary>Target party of call has not been found.</summary>
		TargetNotFound = unchecked((int)0x8000004EL),
		/// <summary>Incomplete call setup attempt.</summary>
		TargetSelf = unchecked((int)0x8000004FL),
		/// <summary>TAPI has not been initialized on a TAPI-aware application.</summary>
		Uninitialized = unchecked((int)0x80000050L),
		/// <summary>Size of user-to-user information is too large.</summary>
		UserUserInfoTooBig = unchecked((int)0x80000051L),
		/// <summary>The application must reinitialize; something changed.</summary>
		Reinit = unchecked((int)0x80000052L),
		AddressBlocked = unchecked((int)0x80000053L),
		BillingRejected = unchecked((int)0x80000054L),
		/// <summary>A requested feature is not implemented.</summary>
		InvalidFeature = unchecked((int)0x80000055L),
		/// <summary>A single instance of TAPI.DLL is allowed for each client application.</summary>
		NoMultipleInstance = unchecked((int)0x80000056L),
		InvalidAgentId = unchecked((int)0x80000057L),
		InvalidAgentGroup = unchecked((int)0x80000058L),
		InvalidPassword = unchecked((int)0x80000059L),
		InvalidAgentState = unchecked((int)0x8000005AL),
		/// <summary>
		/// As int, the TAPI codes span -2147483647 (0x80000001) to -2147483556 (0x8000005C), so the
		/// component's own codes -1 to -3 below can never equal one of them.
		/// </summary>
		InvalidAgentActivity = unchecked((int)0x8000005BL),
		/// <summary>A dial tone was detected.</summary>
		DialVoiceDetect = unchecked((int)0x8000005CL),
		/// <summary>Timeout on wait.</summary>
		WaitTimeout = -1,
		/// <summary>Function reentered.</summary>
		ReEntrance = -2,
		/// <summary>Invalid modem init string.</summary>
		InvalidModemInit = -3
	}
}
