/*
 * Drives a modem call through Windows TAPI and hands the call's comm handle to a ComPort. The
 * constructor starts TAPI and its event thread and lists line devices; Dial, Answer and
 * ConfigAndOpen check state, open a line, and then place or await a call. Messages enter through
 * OnTapiCallback, which routes them to handlers that adopt _call, open the port on Connected and
 * hang up on disconnect. With ModemInit set, a passthrough call only opens the port; AT commands
 * and regex packet matches then feed synthetic messages back through OnTapiCallback. HangupPrim,
 * guarded by _hangingUp, releases the call, the line and the port.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using DraraTix.TransPort.Structs;
using DraraTix.TransPort.Win32;

namespace DraraTix.TransPort
{
	public partial class TapiDevice : TransPortBaseComponent
	{
		#region private attributes
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Last reported call state. Both call-state handlers set it before their switch, so the
		/// handlers and CallState() already see the new value.
		/// </summary>
		private LineCallState		_callState = LineCallState.Idle;
		private string				_ModemInit = "";
		private ComPort				_port = null;
		/// <summary>
		/// Ring count at which an incoming call is answered. The default Int32.MaxValue is reached
		/// by no ring count until Answer assigns a value. Values of zero or below disable the ring
		/// test.
		/// </summary>
		private int					_answerOnRing = Int32.MaxValue;
		private string				_callerIDName = "";
		private string				_callerIDNumber = "";
		private string				_phoneNumber = "";
		private bool				_connectionEstablished = false;
		/// <summary>
		/// Compared by name against the TapiDevices entries in GetSelectedLine; an unknown name
		/// resolves to -1.
		/// </summary>
		private string				_selectedDevice;
		/// <summary>
		/// Filled by EnumerateTapiDevices. Only devices whose version negotiation and capability
		/// query both succeeded are present.
		/// </summary>
		private DeviceCollection	_tapiDevices = new DeviceCollection();
		/// <summary>
		/// Manual-answer ring counter. It resets when more than 30 seconds pass between RING
		/// responses.
		/// </summary>
		private int					_RingCount = 0;
		private DateTime			_LastRingTime = DateTime.Now;
		#endregion

		private const uint _tapiLoVersion = 0x00010003;
		/// <summary>
		/// Passed as both the lower and the upper bound to lineNegotiateAPIVersion, so the
		/// negotiated version can only be this one.
		/// </summary>
		private const uint _tapiHiVersion = 0x00020002;

		#region constructors
		/// <summary>
		/// Creates the container, then, outside design mode, starts TAPI and enumerates devices.
		/// StartTapi must run first because enumeration needs _lineApp and _numDevices.
		/// </summary>
		public TapiDevice()
		{
			InitializeComponent();
			if (!DesignMode)
				InitFields();
		}

		private void InitFields()
		{
			StartTapi();
			EnumerateTapiDevices();
		}
		#endregion

		#region cleanup
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// TAPI is shut down only on managed disposal. StopTapi drops any active call before it
			// releases the TAPI application handle.
			if(disposing)
			{
				StopTapi();
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}

		#region User interface properties
		/// <summary>
		/// Device count returned by lineInitializeEx; it bounds the enumeration loop.
		/// </summary>
		private uint		_numDevices = 0;
		private IntPtr		_lineApp = IntPtr.Zero;
		private IntPtr		_appHandle = IntPtr.Zero;
		private string		_friendlyAppName = null;
		/// <summary>
		/// Starts as the version requested from lineInitializeEx and is overwritten by each
		/// lineNegotiateAPIVersion call; GetLine and lineGetDevCaps pass whatever it holds.
		/// </summary>
		private uint		_apiVersion = 0x00020000;
		/// <summary>
		/// Handle of the current call. A nonzero value blocks changes to Port and ModemInit and
		/// makes CheckProperties refuse a new call.
		/// </summary>
		private IntPtr		_call = IntPtr.Zero;
		/// <summary>
		/// Handle from lineOpen; HangupPrim closes it and zeroes it.
		/// </summary>
		private IntPtr		_line = IntPtr.Zero;
		private int			_deviceId = -1;
		/// <summary>
		/// Reset before lineMakeCall and before lineDrop; the issuing thread then waits up to 6
		/// seconds for it to be signalled.
		/// </summary>
		private ResetEvent	asyncResetEvent = null;
		private int			_requestId = 0;
		/// <summary>
		/// Read after asyncResetEvent signals in DialPrim; a non-success value replaces the Success
		/// reply.
		/// </summary>
		private int			_asyncReply = (int)TapiReply.OperationFailed;
		private bool		_enableVoice = false;
		/// <summary>
		/// Reentrancy flag for HangupPrim. It also suppresses the hangup that a Disconnected call
		/// state would otherwise queue.
		/// </summary>
		private bool		_hangingUp = false;
		private Thread		tapiEventThread = null;
		private ResetEvent	_tapiResetEvent = null;
		private ResetEvent	_disconnectEvent = null;
		private ResetEvent	_asyncInvokeResetEvent = null;
		/// <summary>
		/// Caller-supplied event from the Dial and Answer overloads; OnConnected and OnDisconnected
		/// set it.
		/// </summary>
		private AutoResetEvent _UserNotificationEvent = null;
		private bool		shutdown = true;
		/// <summary>
		/// When true, HangupPrim does not queue OnDisconnected. DoManualLineCallState sets it so it
		/// can raise Disconnected itself with InvalidModemInit.
		/// </summary>
		private bool		_HideOnDisconnected = false;
		private LineDisconnectMode _DisconnectMode = LineDisconnectMode.Normal;
		/// <summary>
		/// None means TAPI messages drive the call. Dial or Answer selects AT-command handling
		/// after the passthrough connection and routes OnTapiCallback to the manual handlers.
		/// </summary>
		private ManualMode	_ManualMode = ManualMode.None;
		/// <summary>
		/// Handles from the port's packet list, with 0 meaning no packet is registered;
		/// _port_DataPacketMatch compares incoming match handles with them.
		/// </summary>
		private int			_ConnectPacket = 0;
		private int			_ConfigPacket = 0;
		/// <summary>
		/// Outcome of the last SendAndWait. It is true only when the matched reply had an empty
		/// ERROR group.
		/// </summary>
		private bool		_ConfigResponse = false;
		private ResetEvent	_ConfigResetEvent = null;
		private bool		_PacketMatchHandlerInstalled = false;
		private bool		_ModemStatusChangeHandlerInstalled = false;
		/// <summary>
		/// Makes InitModem run once per call; CheckProperties clears it.
		/// </summary>
		private bool		_ManualInitialized = false;

		/// <summary>
		/// Decides in OpenComPort whether the DCB of the TAPI comm handle overwrites the ComPort
		/// settings, or the ComPort settings are written to the handle.
		/// </summary>
		private ConfigurationPrecedence _ConfigPrecedence  = ConfigurationPrecedence.Tapi;
		/// <summary>
		/// Dial-result patterns whose named groups are tested in _port_DataPacketMatch. "CONNECT
		/// 9600\r" fills Connect, "BUSY\r" fills Busy, and "NO CARRIER\r" or "NO ANSWER\r" fills
		/// Fail. "NO DIALTONE\r" fills only Dialtone, since it contains neither ANSWER nor CARRIER.
		/// </summary>
		private const string modemResponseExpression = @"(?<Connect>CONNECT.*)\r|(?<Busy>BUSY.*\r)|(?<Fail>NO.*(ANSWER|CARRIER).*)\r|(?<Dialtone>NO.*DIAL.*TONE).*\r";
		/// <summary>
		/// Incoming-call patterns. RING fills Ring, and the text after NMBR or NAME up to the
		/// carriage return becomes Number or Name, so "NMBR = 123\r" yields " = 123" with its
		/// leading characters kept.
		/// </summary>
		private const string modemAnswerResponse = @"(?<Ring>RING).*\r|NMBR(?<Number>.*)\r|NAME(?<Name>.*)\r";

		/// <summary>
		/// Read by DoLineDevState and by the manual RING handling; Answer overwrites it.
		/// </summary>
		public int AnswerOnRing { get { return _answerOnRing; } set { _answerOnRing = value; } }

		public string SelectedDevice 
		{ 
			get 
			{ 
				return _selectedDevice;
			}
			set 
			{ 
				// A selection is logged only when the name actually changes.
				if (_selectedDevice != value)
				{
					_selectedDevice = value;
					AddDebugEntry(DebugLogSubType.SelectDevice, _selectedDevice);
				}
			} 
		}

		public ComPort Port 
		{ 
			get { return _port; } 
			set 
			{ 
				// Throws while a call handle exists, because OpenComPort uses this port during the
				// call.
				if (_call != IntPtr.Zero)
					throw new TapiException(ErrorCodes.AlreadyOpen);
				_port = value; 
			} 
		}

		[DefaultValue("")]
		public string ModemInit 
		{ 
			get { return _ModemInit; } 
			set 
			{ 
				if (_call != IntPtr.Zero)
					throw new TapiException(ErrorCodes.AlreadyOpen);

				// Null becomes empty. Otherwise up to two trailing CR or LF characters are
				// removed, so "ATZ\r\n" is stored as "ATZ" and InitModem can append its own
				// carriage return. A non-empty value switches Dial and Answer to manual mode.
				if (value == null)
					_ModemInit = string.Empty;
				else if (value.Length > 0)
				{
					_ModemInit = value;
					if (_ModemInit.EndsWith("\r") || _ModemInit.EndsWith("\n"))
						_ModemInit = _ModemInit.Remove(_ModemInit.Length - 1, 1);
					if (_ModemInit.EndsWith("\r") || _ModemInit.EndsWith("\n"))
						_ModemInit = _ModemInit.Remove(_ModemInit.Length - 1, 1);
				}
				else
					_ModemInit = "";
			}
		}

		[DefaultValue(ConfigurationPrecedence.Tapi)]
		public ConfigurationPrecedence ConfigPrecedence
		{
			get { return _ConfigPrecedence; }
			set { _ConfigPrecedence = value; }
		}

		public string PhoneNumber { get { return _phoneNumber; } }

		/// <summary>
		/// Returns the state last set by a call-state handler.
		/// </summary>
		public LineCallState CallState() { return _callState; }
		public bool ConnectionEstablished { get { return _connectionEstablished; } }
		public DeviceCollection TapiDevices { get { return _tapiDevices; } }
		public int RingCount { get { return _RingCount; } }
		public string CallerIDName { get { return _callerIDName; } }
		public string CallerIDNumber { get { return _callerIDNumber; } }
		#endregion

		#region line messages
		#region TAPI line callback message processing
		#region DoLineCallState
		/// <summary>
		/// Handles a call-state message. Param1 is the new state and, for Disconnected, Param2 is
		/// the disconnect mode. CallStateChanged is raised after the switch for every state,
		/// including states without a case.
		/// </summary>
		private void DoLineCallState(LineMessage message)
		{
			AddDebugEntry(DebugLogSubType.Verbose, message.DeviceHandle.ToInt32(), "LineCallState {0}, {1}, {2}", (LineCallState)message.Param1, message.Param2, message.Param3);

			_callState = (LineCallState)message.Param1;
			switch((LineCallState)message.Param1)
			{
				case LineCallState.Connected:
					AddDebugEntry(DebugLogSubType.Verbose, "Connected,_call={0},DeviceHandle={1}", _call, message.DeviceHandle);
					// An outgoing call already holds the handle from lineMakeCall. An answered
					// call has none, so the handle from the message is adopted here.
					if (_call == IntPtr.Zero)
						_call = message.DeviceHandle;

					// Voice calls and calls without a port get no comm-port hand-off.
					if (!_enableVoice && _port != null)
						OpenComPort();

					OnConnected();
					break;

				case LineCallState.Disconnected:
					_DisconnectMode = (LineDisconnectMode)message.Param2;

					AddDebugEntry(DebugLogSubType.Verbose, "DisconnectMode:{0}", _DisconnectMode);
					AddDebugEntry(DebugLogSubType.Verbose, "CallState:{0}", _callState);

					// When HangupPrim itself caused the disconnect, _hangingUp is set and nothing
					// more happens. Otherwise the port is closed and the hangup is queued on the
					// thread pool rather than run inside this handler.
					if (!_hangingUp)
					{
						CloseComPort();
						BeginHangup();
					}
					break;

				case LineCallState.Offering:
					AddDebugEntry(DebugLogSubType.Verbose, "Offering,_call={0},DeviceHandle={1}", _call, message.DeviceHandle);
					// The returned CallInfo is not kept. The offered call is accepted at once with
					// lineAccept.
					GetCallInfo(message.DeviceHandle);
					if (_call == IntPtr.Zero)
						_call = message.DeviceHandle;
					DLLImports.lineAccept(_call, null, 0);
					break;

				case LineCallState.Busy:
					break;
			}
			OnCallStateChanged(message);
		}
		#endregion

		#region DoLineCallInfo
		private void DoLineCallInfo(LineCallInfoStates callInfoState)
		{
			AddDebugEntry(DebugLogSubType.Verbose, "LineCallInfo {0}", callInfoState);
			AddDebugEntry(DebugLogSubType.Event, "LineCallInfo");
			if (CallInfoChanged != null)
				CallInfoChanged(this, new CallInfoChangedEventArgs(callInfoState));
		}
		#endregion

		#region DoLineDevState
		/// <summary>
		/// Param3 of a Ringing message carries the ring count compared with _answerOnRing; for
		/// example, with _answerOnRing set to 3, the third ring calls lineAnswer.
		/// </summary>
		private void DoLineDevState(LineMessage message)
		{
			LineDevState state	= (LineDevState)message.Param1;
			int arg1			= message.Param2;
			int arg2			= message.Param3;

			AddDebugEntry(DebugLogSubType.Verbose, message.DeviceHandle.ToInt32(), "LineDevState {0}, {1}, {2}", state, arg1, arg2);

			switch(state)
			{
				case LineDevState.Ringing:
					if ((_answerOnRing > 0) && (arg2 >= _answerOnRing))
						DLLImports.lineAnswer(_call, null, 0);
					break;
				// Line disconnection, maintenance and out-of-service all tear the call down the
				// same way.
				case LineDevState.Disconnected:
					HangupPrim();
					break;
				case LineDevState.Maintenance:
					HangupPrim();
					break;
				case LineDevState.OutOfService:
					HangupPrim();
					break;
			}												
		}
		#endregion
		#endregion
		#endregion

		#region Tapi operations
		/// <summary>
		/// Returns at once when a TAPI handle already exists. Otherwise it initialises TAPI with
		/// event-handle notification and retries once on InvalidParameter. On any other failure it
		/// clears _lineApp and throws TapiInitialize.
		/// </summary>
		private void StartTapi()
		{
			if (_lineApp != IntPtr.Zero)
				return;

			LINEINITIALIZEEXPARAMS leip = new LINEINITIALIZEEXPARAMS();
			// All three size fields declare the size of the managed struct, telling
			// lineInitializeEx how much room the structure has.
			uint size = (uint)Marshal.SizeOf(leip);
			leip.TotalSize = size;
			leip.NeededSize = size;
			leip.UsedSize = size;
			leip.Event = IntPtr.Zero;
			leip.Options = (uint)TapiEventMode.EventHandle;

			TapiReply reply = (TapiReply)DLLImports.lineInitializeEx(out _lineApp, IntPtr.Zero, IntPtr.Zero, _friendlyAppName, out _numDevices, ref _apiVersion, ref leip);
			if (reply == TapiReply.InvalidParameter)
			{
				_appHandle = IntPtr.Zero;
				reply = (TapiReply)DLLImports.lineInitializeEx(out _lineApp, _appHandle, IntPtr.Zero, _friendlyAppName, out _numDevices, ref _apiVersion, ref leip);
			}

			if (reply != TapiReply.Success)
			{
				_lineApp = IntPtr.Zero;
				throw new TapiException(ErrorCodes.TapiInitialize);
			}

			// After a successful call, leip.Event holds the event handle chosen by TAPI, and it is
			// wrapped in _tapiResetEvent.
			_tapiResetEvent = new ResetEvent(true, false);
			_tapiResetEvent.Handle = leip.Event;
			_disconnectEvent = new ResetEvent(false, false);
			_asyncInvokeResetEvent = new ResetEvent(false, false);

			shutdown = false;
			StartTapiEventThread();
		}

		internal void StartTapiEventThread()
		{
			// Only one event thread is created per instance; a second call does nothing.
			if (tapiEventThread == null)
			{
				tapiEventThread = new Thread(TapiEventThread);
				Platform.Threading.SetupThread(tapiEventThread, "TAPI event thread");
				tapiEventThread.Start();
			}
		}

		/// <summary>
		/// Hangs up any active call before lineShutdown, then sets shutdown before signalling
		/// _asyncInvokeResetEvent. _lineApp is zeroed last so that a later StartTapi can initialise
		/// again.
		/// </summary>
		private void StopTapi()
		{
			if (_lineApp == IntPtr.Zero)
				return;

			if (_call != IntPtr.Zero)
				HangupPrim();
			DLLImports.lineShutdown(_lineApp);
			shutdown = true;
			_asyncInvokeResetEvent.Set();
			_lineApp = IntPtr.Zero;
		}
		#endregion

		#region private TAPI helper functions
		/// <summary>
		/// Queries each device ID from 0 to _numDevices-1 and skips devices that fail negotiation
		/// or lineGetDevCaps. Collection positions therefore need not match device IDs, which is
		/// why GetSelectedLine reads DeviceID. TapiDevicesChanged is raised even when the list ends
		/// up empty.
		/// </summary>
		private void EnumerateTapiDevices()
		{
			_tapiDevices.Clear();
			for(uint i = 0; i < _numDevices; ++i)
			{
				LINEEXTENSIONID lineExtID = new LINEEXTENSIONID();

				TapiReply tReply = (TapiReply)DLLImports.lineNegotiateAPIVersion(_lineApp, i, _tapiHiVersion, _tapiHiVersion, out _apiVersion, out lineExtID);
				if (tReply == TapiReply.Success)
				{
					LINEDEVCAPS devCaps = new LINEDEVCAPS();
					// TotalSize tells lineGetDevCaps the buffer size. The struct is copied into
					// native memory for TAPI to fill and then copied back.
					devCaps.TotalSize = (uint)Marshal.SizeOf(typeof(LINEDEVCAPS));

					IntPtr pDevCaps = IntPtr.Zero;
					try
					{
						pDevCaps = DLLImports.LocalAlloc(DLLImports.LPTR, Marshal.SizeOf(devCaps));
						Marshal.StructureToPtr(devCaps, pDevCaps, true);

						tReply = (TapiReply)DLLImports.lineGetDevCaps(_lineApp, i, _apiVersion, 0, pDevCaps);
						if (tReply == TapiReply.Success)
						{
							devCaps = (LINEDEVCAPS)Marshal.PtrToStructure(pDevCaps, typeof(LINEDEVCAPS));
							_tapiDevices.Add(i, devCaps);
						}
					}
					finally
					{
						// The native buffer is freed even when marshalling or the TAPI call
						// throws.
						if (pDevCaps != IntPtr.Zero)
						{
							DLLImports.LocalFree(pDevCaps);
							pDevCaps = IntPtr.Zero;
						}
					}
				}
			}
			OnTapiDevicesChanged();
		}

		/// <summary>
		/// Opens the selected device with Outofcall privilege when dialing and InCall when
		/// answering, then requests all line and address status messages. Returns the line handle
		/// as an int, or the failing TapiReply cast to int; callers treat a negative result as an
		/// error. It relies on CheckProperties having resolved a device first.
		/// </summary>
		private int GetLine(bool dialing)
		{
			LineMediaModes mediaModes = _enableVoice ? LineMediaModes.Automatedvoice : LineMediaModes.Data;
			_deviceId = GetSelectedLine();
			LineCallPrivilege priv = dialing? LineCallPrivilege.Outofcall : LineCallPrivilege.InCall;
			TapiReply reply = (TapiReply)DLLImports.lineOpen(_lineApp, (uint)_deviceId, out _line, _apiVersion, 0, IntPtr.Zero, priv, mediaModes, new LINECALLPARAMS());
			if (reply == TapiReply.Success)
			{
				reply = (TapiReply)DLLImports.lineSetStatusMessages(_line, LineDevState.All, LINEADDRESSSTATE.All);
				if (reply == TapiReply.Success)
					return _line.ToInt32();
			}
			return (int)reply;
		}

		/// <summary>
		/// Returns the DeviceID of the first device whose name equals SelectedDevice using an
		/// ordinal, case-sensitive comparison. A null, empty or unmatched name gives -1.
		/// </summary>
		private int GetSelectedLine()
		{
			if ((_selectedDevice == null) || (_selectedDevice.Length == 0))
				return -1;

			int retVal = -1;
			for (int idx = 0; idx < TapiDevices.Count; idx++)
			{
				if (_selectedDevice == TapiDevices.Name(idx))
				{
					retVal = (int)TapiDevices[idx].DeviceID;
					break;
				}
			}
			return retVal;
		}

		/// <summary>Fires the GetSelectedDevice event.</summary>
		/// <returns>Whether the SelectedDevice value has changed.</returns>
		protected virtual bool OnGetSelectedDevice()
		{
			// Returns true only if a handler ran and changed SelectedDevice; without subscribers
			// nothing is asked.
			if (GetSelectedDevice != null)
			{
				string oldValue = SelectedDevice;
				AddDebugEntry(DebugLogSubType.Event, "GetSelectedDevice");
				GetSelectedDevice(this, EventArgs.Empty);
				return (oldValue != SelectedDevice);
			}
			return false;
		}

		private void OpenComPort()
		{
			if (_port == null)
				throw new TapiException(ErrorCodes.NoPort);

			// Marks the port as opened through TAPI; CloseComPort clears the mark.
			_port._OpenedByTapi = true;
			IntPtr cid = GetCid();
			DCB dcb;
			// With Tapi precedence, the current DCB of the handle is read and copied into the port
			// settings before opening. With ComPort precedence, the port's own settings are
			// applied after opening through SetDCB.
			if (_ConfigPrecedence == ConfigurationPrecedence.Tapi)
			{
				dcb = new DCB();
				DLLImports.GetCommState(cid, ref dcb);
				_port.UpdateFromDCB(dcb);
			}
			_port.OpenPort(cid);
			if (_ConfigPrecedence == ConfigurationPrecedence.ComPort)
				_port.SetDCB();
			AddDebugEntry(DebugLogSubType.Verbose, "ConfigPrecedence:{0}", _ConfigPrecedence);
			_port.WritePortProperties();
		}

		private void CloseComPort()
		{
			if (_port != null)
			{
				_port.Open = false;
				_port._OpenedByTapi = false;
			}
		}

		/// <summary>
		/// Asks lineGetID for the comm/datamodem device of the call and extracts the handle from
		/// the returned varString.
		/// </summary>
		private IntPtr GetCid()
		{
			varString vs = new varString();
			vs.TotalSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(vs);
			TapiReply reply = (TapiReply)DLLImports.lineGetID(_line, 0, _call, 4, ref vs, "comm/datamodem");

			if (reply == TapiReply.Success)
			{
				byte [] cidBytes = new byte[Marshal.SizeOf(typeof(IntPtr))];

				// StringOffset counts from the start of the structure while Data begins after its
				// header, so the header size (structure size minus Data length) is subtracted. For
				// example, with a 1036-byte structure and a 1024-byte Data array, diff is 12 and
				// an offset of 20 reads from Data[8].
				int diff = Marshal.SizeOf(vs) - vs.Data.Length;
				Array.Copy(vs.Data, (long)vs.StringOffset-diff, cidBytes, 0, Marshal.SizeOf(typeof(IntPtr)));
				// Only the first four bytes are assembled, least significant first: bytes 0x10,
				// 0x02, 0x00, 0x00 give 0x0210, which is 528.
				int cidInt = cidBytes[0] | (cidBytes[1] << 8) | (cidBytes[2] << 16) | (cidBytes[3] << 24);
				AddDebugEntry(DebugLogSubType.Verbose, "GetCid={0}", cidInt);
				return new IntPtr(cidInt);
			}
			// Failure raises TapiInitialize rather than returning a zero handle.
			AddDebugEntry(DebugLogSubType.Verbose, "GetCID failed: {0}", reply);
			throw new TapiException(ErrorCodes.TapiInitialize);
		}

		/// <summary>
		/// Places a call with lineMakeCall on a freshly opened line. ConfigAndOpen uses passthrough
		/// bearer mode with an empty number to reach the modem without dialing. Otherwise voice
		/// bearer mode is used, with data or voice media.
		/// </summary>
		private TapiReply DialPrim(string phoneNumber, bool passthrough)
		{
			if (passthrough)
				AddDebugEntry(DebugLogSubType.Dial, "Passthrough");
			else
				AddDebugEntry(DebugLogSubType.Dial, phoneNumber);
			// Cleared so no earlier handle survives into this call; lineMakeCall writes the new
			// one.
			_call = IntPtr.Zero;
			int l = GetLine(true);
			// GetLine returns negative TapiReply codes on failure, and they are passed straight
			// back.
			if (l < 0)
			{
				AddDebugEntry(DebugLogSubType.Verbose, "GetLine={0}", (TapiReply)l);
				return (TapiReply)l;
			}

			LINECALLPARAMS callParams = new LINECALLPARAMS();
			callParams.TotalSize = (uint)Marshal.SizeOf(callParams);
			callParams.BearerMode = (uint)(passthrough? LineBearerModes.Passthrough : LineBearerModes.Voice);
			callParams.MediaMode = (uint)(_enableVoice? LineMediaModes.Automatedvoice : LineMediaModes.Data);
			callParams.CallParamFlags = 0x00000002;
			callParams.AddressMode = 1;	// ADDRESSMODE_ADDRESSID
			callParams.AddressID = 0;   // AddressID

			TapiReply reply = TapiReply.OperationFailed;
			IntPtr pCallParams = IntPtr.Zero;
			try
			{
				pCallParams = DLLImports.LocalAlloc(DLLImports.LPTR, Marshal.SizeOf(callParams));
				// fDeleteOld is false because the new buffer holds no earlier structure.
				Marshal.StructureToPtr(callParams, pCallParams, false);

				// The event is reset before lineMakeCall so that an earlier signal cannot satisfy
				// this wait.
				if (asyncResetEvent == null)
					asyncResetEvent = new ResetEvent(false, false);
				else
					asyncResetEvent.Reset();

				_requestId = DLLImports.lineMakeCall(_line, out _call, phoneNumber, 0, pCallParams);
				AddDebugEntry(DebugLogSubType.Verbose, "lineMakeCall={0}", (TapiReply)_requestId);
				// A positive value from lineMakeCall is a request ID for an asynchronous
				// completion, and the thread waits up to 6 seconds for it. Any other value is used
				// directly as the reply.
				if (_requestId > 0)
					reply = asyncResetEvent.WaitOne(6000) ? TapiReply.Success : TapiReply.OperationFailed;
				else
					reply = (TapiReply)_requestId;

				// On any failure the half-made call is torn down. After a completed wait, a
				// failing _asyncReply becomes the result.
				if (TapiReply.Success != reply)
					HangupPrim();
				else if ((int)_asyncReply != (int)TapiReply.Success)
					reply = (TapiReply)_asyncReply;
			}
			finally
			{
				DLLImports.LocalFree(pCallParams);
			}
			// Any reply above Success, such as a request ID, is reported as Success.
			return (reply > TapiReply.Success ? TapiReply.Success : reply);
		}

		/// <summary>
		/// Tears the call down in a fixed order. The order is manual modem hangup, then lineDrop
		/// with a wait of up to 6 seconds, then port close, lineDeallocateCall and lineClose.
		/// OnDisconnected is then queued on the thread pool. Each handle is zeroed after release,
		/// so a repeated call skips it.
		/// </summary>
		private TapiReply HangupPrim()
		{
			TapiReply retVal;
			try
			{
				AddDebugEntry(DebugLogSubType.Verbose, "HangupPrim");
				// A call arriving while _hangingUp is set returns ReEntrance before touching any
				// handle.
				if (_hangingUp)
					return TapiReply.ReEntrance;
				_hangingUp = true;
				AddDebugEntry(DebugLogSubType.Hangup);
				retVal = TapiReply.Success;
				if (_ManualMode != ManualMode.None)
				{
					retVal = ManualHangup();
				}

				AddDebugEntry(DebugLogSubType.Verbose, "CallState={0}", _callState);

				if (asyncResetEvent == null)
					asyncResetEvent = new ResetEvent(false, false);
				else
					asyncResetEvent.Reset();
				// A positive request ID from lineDrop means the drop completes asynchronously, and
				// completion is awaited for up to 6 seconds. Otherwise retVal keeps its earlier
				// value.
				_requestId = DLLImports.lineDrop(_call, null, 0);
				AddDebugEntry(DebugLogSubType.Verbose, (int)_call, "lineDrop={0}", (TapiReply)_requestId);
				if (_requestId > 0)
					retVal = asyncResetEvent.WaitOne(6000) ? TapiReply.Success : TapiReply.OperationFailed;

				CloseComPort();

				if (_call != IntPtr.Zero)
				{
					int ret = DLLImports.lineDeallocateCall(_call);
					AddDebugEntry(DebugLogSubType.Verbose, "lineDeallocateCall({0})={1}", _call, (TapiReply)ret);
					_call = IntPtr.Zero;
				}
				if (_line != IntPtr.Zero)
				{
					int ret = DLLImports.lineClose(_line);
					AddDebugEntry(DebugLogSubType.Verbose, "lineClose({0})={1}", _line, (TapiReply)ret);
					_line = IntPtr.Zero;
				}
				// OnDisconnected is invoked by name through reflection on a pool thread, with
				// _DisconnectMode as its argument. Renaming or overloading that method breaks this
				// lookup.
				if (!_HideOnDisconnected)
					AsyncInvoke("OnDisconnected", new object[] { _DisconnectMode });
			}
			catch (Exception ex)
			{
				// Logs through _port before rethrowing, so the exception still reaches the caller.
				_port.LogException("TapiDevice.Hangup exception", ex, DebugLogType.Tapi);
				throw;
			}
			finally
			{
				// The finally block clears _hangingUp on every exit path. GC.KeepAlive keeps the
				// instance reachable until this point.
				GC.KeepAlive(this);
				_hangingUp = false;
			}
			// Positive request results are reported as Success, as in DialPrim.
			return retVal > TapiReply.Success ? TapiReply.Success : retVal;
		}
		#endregion

		#region private worker methods
		/// <summary>
		/// Validates the preconditions for a new call and throws instead of returning. It requires
		/// no active call, a resolvable device (asking GetSelectedDevice handlers once if needed)
		/// and a port. It ends by clearing _ManualInitialized so that InitModem runs for the new
		/// call.
		/// </summary>
		private void CheckProperties()
		{
			if (_call != IntPtr.Zero)
				throw new TapiException(ErrorCodes.AlreadyOpen);

			if (GetSelectedLine() == -1)
			{
				OnGetSelectedDevice();
				if (GetSelectedLine() == -1)
				{
					// An empty selection reports NoTapiDevice; a name missing from the list
					// reports SelectedDeviceNotFound.
					if ((SelectedDevice == null) || (SelectedDevice.Length == 0))
						throw new TapiException(ErrorCodes.NoTapiDevice);
					else
						throw new TapiException(ErrorCodes.SelectedDeviceNotFound);
				}
			}

			if (_port == null)
				throw new TapiException(ErrorCodes.NoPort);

			_ManualInitialized = false;
		}
		#endregion

		#region diagnostics
		/// <summary>Wrapper method to Log.AddDebugEntry, respecting the EnableDebugLog flag.</summary>
		/// <param name="subType">The type of log entry. This determines which additional parameters are used.</param>
		protected void AddDebugEntry(DebugLogSubType subType)
		{
			// Entries go to the port's log, so anything logged before Port is assigned is dropped.
			if (_port != null)
				_port.Log.AddDebugEntry(DebugLogType.Tapi, subType);
		}

		/// <summary>Wrapper method to Log.AddDebugEntry, respecting the EnableDebugLog flag.</summary>
		/// <param name="subType">The type of log entry. This determines which additional parameters are used.</param>
		/// <param name="data">The data value to store with the entry. Cannot be null.</param>
		protected void AddDebugEntry(DebugLogSubType subType, int data)
		{
			if (_port != null)
				_port.Log.AddDebugEntry(DebugLogType.Tapi, subType, data);
		}

		/// <summary>Wrapper method to Log.AddDebugEntry, respecting the EnableDebugLog flag.</summary>
		/// <param name="subType">The type of log entry. This determines which additional parameters are used.</param>
		/// <param name="s">The string value to store with the entry. Cannot be null.</param>
		protected void AddDebugEntry(DebugLogSubType subType, string s)
		{
			if (_port != null)
				_port.Log.AddDebugEntry(DebugLogType.Tapi, subType, s, new object[0]);
		}

		/// <summary>Wrapper method to Log.AddDebugEntry, respecting the EnableDebugLog flag.</summary>
		/// <param name="subType">The type of log entry. This determines which additional parameters are used.</param>
		/// <param name="s">The string value to store with the entry. Cannot be null.</param>
		/// <param name="args">See <see cref="System.String.Format(System.IFormatProvider, System.String, System.String)"/>.</param>
		protected void AddDebugEntry(DebugLogSubType subType, string s, params object[] args)
		{
			if (_port != null)
				_port.Log.AddDebugEntry(DebugLogType.Tapi, subType, s, args);
		}

		/// <summary>Wrapper method to Log.AddDebugEntry, respecting the EnableDebugLog flag.</summary>
		/// <param name="subType">The type of log entry. This determines which additional parameters are used.</param>
		/// <param name="data">The data value to store with the entry. Cannot be null.</param>
		/// <param name="s">The string value to store with the entry. Cannot be null.</param>
		/// <param name="args">See <see cref="System.String.Format(System.IFormatProvider, System.String, System.String)"/>.</param>
		protected void AddDebugEntry(DebugLogSubType subType, int data, string s, params object[] args)
		{
			if (_port != null)
				_port.Log.AddDebugEntry(DebugLogType.Tapi, subType, data, s, args);
		}
		#endregion

		#region private threading methods
		private void AsyncInvoke(string methodName)
		{
			AsyncInvoke(methodName, null);
		}

		/// <summary>
		/// Queues the named method on the thread pool. The method is resolved when InvokeInfo is
		/// created, and only among non-public instance methods.
		/// </summary>
		private void AsyncInvoke(string methodName, object[] parameters)
		{
			WaitCallback wc = new WaitCallback(AsyncInvokeWorkItem);
			InvokeInfo iI = new InvokeInfo(methodName, parameters);
			ThreadPool.QueueUserWorkItem(wc, iI);
		}

		/// <summary>
		/// Holds the resolved method and its arguments for AsyncInvokeWorkItem. GetMethod returns
		/// null for an unknown name and throws AmbiguousMatchException when overloads share the
		/// name.
		/// </summary>
		private class InvokeInfo
		{
			internal MethodInfo		_MethodInfo = null;
			internal object[]		_Parameters = null;

			public InvokeInfo(string methodName, object[] parameters)
			{
				_MethodInfo = typeof(TapiDevice).GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Instance);
				_Parameters = parameters;
			}

			public MethodInfo MethodInfo
			{
				get { return _MethodInfo; }
			}

			public object[] Parameters
			{
				get { return _Parameters; }
			}
		}

		/// <summary>
		/// Logs the method name and the arguments, each followed by a comma (for example
		/// "Normal,"), then invokes the method on this instance.
		/// </summary>
		private void AsyncInvokeWorkItem(object stateInfo)
		{
			InvokeInfo iI = (InvokeInfo)stateInfo;
			try
			{
				AddDebugEntry(DebugLogSubType.Verbose, "AsyncWorkItem: {0}", iI.MethodInfo.Name);
				if ((iI.Parameters != null) && (iI.Parameters.Length > 0))
				{
					string s = "";
					foreach(object o in iI.Parameters)
						s += o.ToString() + ",";
					AddDebugEntry(DebugLogSubType.Verbose, "--{0}", s);
				}

				iI.MethodInfo.Invoke(this, iI.Parameters);
			}
			catch(TargetInvocationException tie)
			{
				// Reflection wraps exceptions in TargetInvocationException. The inner exception is
				// logged and rethrown so that its own type propagates on the pool thread.
				AddDebugEntry(DebugLogSubType.Error, "AsyncWorkItem error: {0}", tie.InnerException.Message);
				throw tie.InnerException;
			}
		}
		#endregion

		#region manual modem configuration
		/// <summary>
		/// Selects the path InitModem takes once the passthrough connection is up: Dial sends ATDT,
		/// and Answer waits for RING.
		/// </summary>
		private enum ManualMode
		{
			None,
			Dial,
			Answer
		}

		/// <summary>
		/// Runs once per call. It installs the packet handler, raises DTR and RTS, sends a fixed AT
		/// command and then each '|'-separated part of ModemInit. Every command must be answered OK
		/// within 10 seconds; an ERROR or a timeout returns InvalidModemInit. For example,
		/// "ATZ|&amp;F" is sent as "ATZ\r" and then "AT&amp;F\r".
		/// </summary>
		private TapiReply InitModem()
		{
			if (_ManualInitialized)
				return TapiReply.Success;
			_ManualInitialized = true;
			SetupPacketHandler();

			_port.Dtr = true;
			_port.Rts = true;
			bool b = SendAndWait(10000, "ATQ0V1\r", @"((?<OK>OK)|(?<ERROR>ERROR))\r\n");
			if (!b)
				return TapiReply.InvalidModemInit;

			string[] s = _ModemInit.Split('|');
			string ss = "";

			for (int i = 0; i < s.Length; i++)
			{
				ss = s[i] + '\r';
				// The AT-prefix test is case-insensitive, so "atz" is sent unchanged, and an empty
				// part becomes "AT\r".
				if (!ss.ToUpper().StartsWith("AT"))
					ss = "AT" + ss;
				b = SendAndWait(10000, ss, @"((?<OK>OK)|(?<ERROR>ERROR))\r\n");
				if (!b)
					return TapiReply.InvalidModemInit;
			}

			if (_ManualMode == ManualMode.Dial)
				return ManualDial();
			else
				return ManualAnswer();
		}

		/// <summary>
		/// Registers the dial-result pattern once, then raises synthetic Dialing and Proceeding
		/// states around writing ATDT with _phoneNumber. It returns Success right after the write;
		/// the outcome arrives later as a packet match.
		/// </summary>
		private TapiReply ManualDial()
		{
			if (_ConnectPacket == 0)
				_ConnectPacket = _port.DataPacket.Packets.Add(modemResponseExpression, true);
			OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Dialing, 0, 0));
			_port.Put(string.Format("ATDT{0}\r", _phoneNumber));
			OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Proceeding, 0, 0));
			return TapiReply.Success;
		}

		/// <summary>
		/// Registers the RING and caller-ID pattern and returns at once; answering happens in
		/// _port_DataPacketMatch as rings arrive.
		/// </summary>
		private TapiReply ManualAnswer()
		{
			_ConnectPacket = _port.DataPacket.Packets.Add(modemAnswerResponse, true);
			return TapiReply.Success;
		}

		/// <summary>
		/// Acts only while DCD is high. It drops DTR and polls DCD every 100 ms, and the counter
		/// check allows about 22 polls (2.2 seconds) before giving up. If carrier is still present,
		/// it sends the escape sequence and then ATH, each waiting up to 5 seconds; ATH is sent
		/// only if the escape got a reply. The port is closed in every case.
		/// </summary>
		private TapiReply ManualHangup()
		{
			if (_port.Dcd)
			{
				bool wasHangingUp = _hangingUp;
				// _hangingUp is held true during the wait, so a DCD-drop event that re-enters
				// HangupPrim returns ReEntrance. The earlier value is restored afterwards.
				_hangingUp = true;
				_port.Dtr = false;
				int timeoutCount = 0;
				while (_port.Dcd)
				{
					Thread.Sleep(100);
					if (timeoutCount++ > 20)
						break;
				}
				if (_port.Dcd)
				{
					bool b = SendAndWait(5000, "+++", @"OK|CARRIER");
					if (b)
						b = SendAndWait(5000, "ATH\r", @"OK|CARRIER");
				}
				_hangingUp = wasHangingUp;
			}
			CloseComPort();
			return TapiReply.Success;
		}

		/// <summary>
		/// Subscribes to DataPacketMatch at most once; the flag mirrors the subscription so that
		/// RemovePacketHandler can undo it.
		/// </summary>
		private void SetupPacketHandler()
		{
			if (!_PacketMatchHandlerInstalled)
			{
				_port.DataPacketMatch += new DataMatchEventHandler(_port_DataPacketMatch);
				_PacketMatchHandlerInstalled = true;
			}
		}

		/// <summary>
		/// Removes the connect pattern and the handler, and zeroes _ConnectPacket so that
		/// ManualDial registers a new pattern next time.
		/// </summary>
		private void RemovePacketHandler()
		{
			_port.DataPacket.Packets.RemoveSafely(_ConnectPacket);
			_ConnectPacket = 0;
			if (_PacketMatchHandlerInstalled)
			{
				_port.DataPacketMatch -= new DataMatchEventHandler(_port_DataPacketMatch);
				_PacketMatchHandlerInstalled = false;
			}
		}

		/// <summary>
		/// In manual mode, a line-device message only raises TapiCallback; the packet handler does
		/// the ring answering.
		/// </summary>
		private void DoManualLineLineDevState(LineMessage message)
		{
			AddDebugEntry(DebugLogSubType.Verbose, (int)message.DeviceHandle, "LineDevState {0}, {1}, {2}", (LineDevState)message.Param1, message.Param2, message.Param3);

			AddDebugEntry(DebugLogSubType.Event, "TapiCallback");
			if (TapiCallback != null)
				TapiCallback(this, new TapiCallbackEventArgs(message));
		}

		/// <summary>
		/// Counterpart of DoLineCallState for manual calls. The first Connected, from the
		/// passthrough call, opens the port, runs InitModem and returns without raising any event.
		/// The Connected raised after the modem's CONNECT reply finds _connectionEstablished true
		/// and raises Connected.
		/// </summary>
		private void DoManualLineCallState(LineMessage message)
		{
			AddDebugEntry(DebugLogSubType.Verbose, (int)message.DeviceHandle, "Manual LineCallState {0}, {1}, {2}", (LineCallState)message.Param1, message.Param2, message.Param3);
			
			_callState = (LineCallState)message.Param1;
			switch((LineCallState)message.Param1)
			{
				case LineCallState.Connected:
					if (!_connectionEstablished)
					{
						OpenComPort();
						TapiReply tr = InitModem();
						if (tr != TapiReply.Success)
						{
							// On a failed init, the hangup runs with its own Disconnected
							// suppressed, and Disconnected is then raised once with
							// InvalidModemInit.
							_HideOnDisconnected = true;
							HangupPrim();
							_HideOnDisconnected = false;
							OnDisconnected(LineDisconnectMode.InvalidModemInit);
						}
						return;
					}
					else
						OnConnected();
					break;

				case LineCallState.Disconnected:
					_DisconnectMode = (LineDisconnectMode)message.Param2;

					AddDebugEntry(DebugLogSubType.Verbose, "DisconnectMode:{0}", _DisconnectMode);
					AddDebugEntry(DebugLogSubType.Verbose, "CallState:{0}", _callState);

					if (!_hangingUp)
					{
						CloseComPort();
						BeginHangup();
					}
					break;

				case LineCallState.Dialing:
					break;

				case LineCallState.Proceeding:
					break;
			}
			OnCallStateChanged(message);

			AddDebugEntry(DebugLogSubType.Event, "TapiCallback");
			if (TapiCallback != null)
				TapiCallback(this, new TapiCallbackEventArgs(message));
		}

		/// <summary>
		/// Handles regex matches from the port. A match on _ConfigPacket completes SendAndWait; a
		/// match on _ConnectPacket becomes synthetic TAPI messages. Dial results end manual
		/// matching through RemovePacketHandler, while RING and caller-ID matches return early to
		/// keep listening.
		/// </summary>
		private void _port_DataPacketMatch(object sender, DataMatchEventArgs e)
		{
			if (e.Handle == _ConfigPacket)
			{
				// The reply counts as positive when the ERROR group is empty, so a pattern without
				// an ERROR group succeeds on any match.
				_ConfigResponse = e.Match.Groups["ERROR"].Length == 0;
				if (_ConfigResetEvent != null)
					_ConfigResetEvent.Set();
			}
			if (e.Handle == _ConnectPacket)
			{
				if (e.Match.Groups["Connect"].Length > 0)
				{
					// DCD monitoring starts only after CONNECT, so a later loss of carrier hangs
					// up the call.
					if (!_ModemStatusChangeHandlerInstalled)
					{
						_port.ModemStatusChange += new ModemStatusEventHandler(_port_ModemStatusChange);
						_ModemStatusChangeHandlerInstalled = true;
					}
					_connectionEstablished = true;
					OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Connected, 0, 0));
				}
				if (e.Match.Groups["Busy"].Length > 0)
					OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Disconnected, (int)LineDisconnectMode.Busy, 0));
				if (e.Match.Groups["Fail"].Length > 0)
					OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Disconnected, (int)LineDisconnectMode.NoAnswer, 0));
				if (e.Match.Groups["Dialtone"].Length > 0)
					OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Disconnected, (int)LineDisconnectMode.NoDialTone, 0));
				if (e.Match.Groups["Ring"].Length > 0)
				{
					// Rings more than 30 seconds apart count as a new call. For example, with
					// _answerOnRing set to 2, the first RING raises Offering and then Ringing with
					// count 1. The second raises Ringing with count 2, then Accepted, and sends
					// ATA.
					if (DateTime.Now.Subtract(_LastRingTime) > TimeSpan.FromSeconds(30))
						_RingCount = 0;

					_LastRingTime = DateTime.Now;
					if (_RingCount == 0)
						OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Offering, 0, 0));
					++_RingCount;
					OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineLineDevState, (int)LineDevState.Ringing, 1, _RingCount));
					if ((_answerOnRing > 0) && (_RingCount >= _answerOnRing))
					{
						OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Accepted, 0, 0));
						// The same packet switches to the dial-result pattern, so the CONNECT
						// after ATA is handled like a dialed connection.
						e.Packet.Expression = modemResponseExpression;
						e.Packet.Enabled = true;
						_port.Put("ATA\r");
					}
					return;	//we don't want to remove our event handler here.
				}
				if (e.Match.Groups["Number"].Length > 0)
				{
					OnCallerId(LineCallPartyId.Address, e.Match.Groups["Number"].Value, string.Empty);
					return;	//we don't want to remove our event handler here.
				}
				if (e.Match.Groups["Name"].Length > 0)
				{
					OnCallerId(LineCallPartyId.Name, string.Empty, e.Match.Groups["Name"].Value);
					return;	//we don't want to remove our event handler here.
				}
				RemovePacketHandler();
			}
		}

		private void _port_ModemStatusChange(object sender, ModemStatusEventArgs e)
		{
			// Hangs up only when DCD changed and is now low; a rise in DCD is ignored.
			if (e.DeltaModemStatus.Dcd)
			{
				if (!e.CurrentModemStatus.Dcd)
				{
					AddDebugEntry(DebugLogSubType.Verbose, "Hangup due to DCD drop");
					HangupPrim();
				}
			}
		}

		/// <summary>
		/// Writes a command and waits up to timeout milliseconds for a reply matching expression,
		/// registered as _ConfigPacket. Returns false on a timeout, because _ConfigResponse is
		/// cleared first, or when the reply matched the ERROR group. The packet is removed and the
		/// event disposed before returning.
		/// </summary>
		private bool SendAndWait(int timeout, string output, string expression)
		{
			_ConfigResponse = false;
			_ConfigPacket = _port.DataPacket.Packets.Add(expression, true);
			_ConfigResetEvent = new ResetEvent(false, false);
			_port.Put(output);
			if (!_ConfigResetEvent.WaitOne(timeout))
				AddDebugEntry(DebugLogSubType.Verbose, "Timeout");
			_port.DataPacket.Packets.Remove(_ConfigPacket);
			_ConfigResetEvent.Dispose();
			return _ConfigResponse;
		}
		#endregion

		#region custom events
		#region Connected
		/// <summary>Raises the Connected event.</summary>
		protected virtual void OnConnected()
		{
			// The flag and the caller's notification event are set before the Connected handlers
			// run, so a throwing handler does not leave a waiter blocked. Handler exceptions are
			// logged and rethrown.
			_connectionEstablished = true;
			if (_UserNotificationEvent != null)
				_UserNotificationEvent.Set();
			AddDebugEntry(DebugLogSubType.Event, "Connected");
			if (Connected != null)
			{
				try
				{
					Connected(this, new EventArgs());
				}
				catch (Exception ex)
				{
					AddDebugEntry(DebugLogSubType.Error, "Exception {0} from Connected", ex.GetType().Name);
					AddDebugEntry(DebugLogSubType.Error, ex.ToString());
					throw ex;
				}
			}
		}
		#endregion

		#region Disconnected
		/// <summary>Raises the Disconnected event.</summary>
		protected virtual void OnDisconnected(LineDisconnectMode reason)
		{
			// Clears the connection flag and signals the waiter first. The finally block writes an
			// End entry and flushes the port log even when a handler throws.
			_connectionEstablished = false;
			if (_UserNotificationEvent != null)
				_UserNotificationEvent.Set();
			AddDebugEntry(DebugLogSubType.Event, "Disconnected");
			try
			{
				if (Disconnected != null)
				{
					try
					{
						Disconnected(this, new DisconnectedEventArgs(reason));
					}
					catch (Exception ex)
					{
						AddDebugEntry(DebugLogSubType.Error, "Exception {0} from Disconnected", ex.GetType().Name);
						AddDebugEntry(DebugLogSubType.Error, ex.ToString());
						throw ex;
					}
				}
			}
			finally
			{
				_port.Log.AddDebugEntry(DebugLogType.End);
				_port.Log.WriteLog();
			}
		}
		#endregion

		#region CallStateChanged
		/// <summary>Raises the CallStateChanged event.</summary>
		/// <param name="message">The arguments for the event.</param>
		protected virtual void OnCallStateChanged(LineMessage message)
		{
			AddDebugEntry(DebugLogSubType.Event, "CallStateChanged");
			if (CallStateChanged != null)
			{
				try
				{
					// Param1 becomes the new state; Param2 and Param3 pass through unchanged.
					CallStateChangedEventArgs cscea = new CallStateChangedEventArgs((LineCallState)message.Param1, message.Param2, message.Param3);
					CallStateChanged(this, cscea);
				}
				catch (Exception ex)
				{
					AddDebugEntry(DebugLogSubType.Error, "Exception {0} from CallStateChanged", ex.GetType().Name);
					AddDebugEntry(DebugLogSubType.Error, ex.ToString());
					throw ex;
				}
			}
		}
		#endregion

		#region TapiCallback
		/// <summary>Raises the TapiCallback event.</summary>
		/// <param name="message">The arguments for the event.</param>
		protected virtual void OnTapiCallback(LineMessage message)
		{
			// Central dispatcher for real and synthetic messages. LineCreate and LineRemove
			// re-enumerate devices before any other check, even in design mode.
			if (message.Message == LineCallbackMessage.LineCreate ||
				message.Message == LineCallbackMessage.LineRemove)
				EnumerateTapiDevices();

			if (DesignMode)
				return;

			// In manual mode only call-state and line-device messages are handled, each by its
			// manual handler, which raises TapiCallback itself. Other messages end here without an
			// event.
			if (_ManualMode != ManualMode.None)
			{
				if (message.Message == LineCallbackMessage.LineCallState)
				{
					DoManualLineCallState(message);
				}
				if (message.Message == LineCallbackMessage.LineLineDevState)
				{
					DoManualLineLineDevState(message);
				}
				return;
			}

			switch(message.Message)
			{
				case LineCallbackMessage.LineAddressState:
					AddDebugEntry(DebugLogSubType.Verbose, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;
				case LineCallbackMessage.LineAgentSpecific:
					AddDebugEntry(DebugLogSubType.Verbose, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;
				case LineCallbackMessage.LineAgentStatus:
					AddDebugEntry(DebugLogSubType.Verbose, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;
				case LineCallbackMessage.LineAppNewCall:
					AddDebugEntry(DebugLogSubType.Verbose, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;
				case LineCallbackMessage.LineCallInfo:
					// For a caller-ID change, the call info is read and CallerIdReceived is raised
					// before CallInfoChanged.
					if (message.Param1 == (int)LineCallInfoStates.CallerID)
					{
						CallInfo ci  = GetCallInfo();
						OnCallerId(ci.CallerIdFlags, ci.CallerIdNumber, ci.CallerIdName);
					}
					DoLineCallInfo((LineCallInfoStates)message.Param1);
					break;
				case LineCallbackMessage.LineCallState:
					DoLineCallState(message);
					break;
				// When TAPI closes the line, the call is torn down synchronously.
				case LineCallbackMessage.LineClose:
					AddDebugEntry(DebugLogSubType.Verbose, "LineClose");
					HangupPrim();
					break;
				case LineCallbackMessage.LineDevSpecific:
					AddDebugEntry(DebugLogSubType.Verbose, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;
				case LineCallbackMessage.LineDevSpecificFeature:
					AddDebugEntry(DebugLogSubType.Verbose, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;
				case LineCallbackMessage.LineGatherDigits:
					AddDebugEntry(DebugLogSubType.Verbose, "{0},{1}", message.Message, message.Param1);
					break;
				case LineCallbackMessage.LineGenerate:
					AddDebugEntry(DebugLogSubType.Verbose, "{0},{1},{2}", message.Message, message.Param1, message.Param3);
					break;
				case LineCallbackMessage.LineLineDevState:
					DoLineDevState(message);
					break;
				case LineCallbackMessage.LineMonitorDigits:
					AddDebugEntry(DebugLogSubType.Verbose, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;
				case LineCallbackMessage.LineMonitorMedia:
					AddDebugEntry(DebugLogSubType.Verbose, "{0},{1},{2}", message.Message, message.Param1, message.Param3);
					break;
				case LineCallbackMessage.LineMonitorTone:
					AddDebugEntry(DebugLogSubType.Verbose, "{0},{1},{2}", message.Message, message.Param1, message.Param3);
					break;
				case LineCallbackMessage.LineProxyRequest:
					AddDebugEntry(DebugLogSubType.Verbose, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;
				case LineCallbackMessage.LineRequest:
					AddDebugEntry(DebugLogSubType.Verbose, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;
				case LineCallbackMessage.PhoneButton:
					AddDebugEntry(DebugLogSubType.Verbose, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;
				case LineCallbackMessage.PhoneClose:
					AddDebugEntry(DebugLogSubType.Verbose, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;
				case LineCallbackMessage.PhoneCreate:
					AddDebugEntry(DebugLogSubType.Verbose, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;
				case LineCallbackMessage.PhoneDevSpecific:
					AddDebugEntry(DebugLogSubType.Verbose, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;
				case LineCallbackMessage.PhoneRemove:
					AddDebugEntry(DebugLogSubType.Verbose, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;
				case LineCallbackMessage.PhoneReply:
					AddDebugEntry(DebugLogSubType.Verbose, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;
				case LineCallbackMessage.PhoneState:
					AddDebugEntry(DebugLogSubType.Verbose, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;
			}

			// In TAPI mode, TapiCallback is raised for every message after its specific handler
			// has run.
			AddDebugEntry(DebugLogSubType.Event, "TapiCallback");
			if (TapiCallback != null)
			{
				try
				{
					TapiCallback(this, new TapiCallbackEventArgs(message));
				}
				catch (Exception ex)
				{
					AddDebugEntry(DebugLogSubType.Error, "Exception {0} from TapiCallback", ex.GetType().Name);
					AddDebugEntry(DebugLogSubType.Error, ex.ToString());
					throw ex;
				}
			}
		}
		#endregion

		#region CallerIdReceived
		/// <summary>Raises the CallerIdReceived event.</summary>
		/// <param name="callFlags">Which aspects of the caller ID information are available.</param>
		/// <param name="callerIdNumber">The caller ID number presented to the recipient.</param>
		/// <param name="callerIdName">The caller ID name presented to the recipient.</param>
		protected virtual void OnCallerId(LineCallPartyId callFlags, string callerIdNumber, string callerIdName)
		{
			// CallerIDName and CallerIDNumber are stored only when CallerIdReceived has
			// subscribers. The manual path passes one value at a time, so a NAME match after an
			// NMBR match replaces the stored number with an empty string.
			AddDebugEntry(DebugLogSubType.Event, "CallerIdReceived");
			if (CallerIdReceived != null)
			{
				try
				{
					_callerIDName = callerIdName;
					_callerIDNumber = callerIdNumber;
					CallerIdReceived(this, new CallerIdReceivedEventArgs(callFlags, callerIdNumber, callerIdName));
				}
				catch (Exception ex)
				{
					AddDebugEntry(DebugLogSubType.Error, "Exception {0} from CallerIdReceived", ex.GetType().Name);
					AddDebugEntry(DebugLogSubType.Error, ex.ToString());
					throw ex;
				}
			}
		}
		#endregion

		#region TapiDevicesChanged
		/// <summary>Raises the TapiDevicesChanged event.</summary>
		protected virtual void OnTapiDevicesChanged()
		{
			// Raised at the end of every enumeration, including the one in the constructor, before
			// any handler can be attached.
			AddDebugEntry(DebugLogSubType.Event, "TapiDevicesChanged");
			if (TapiDevicesChanged != null)
			{
				try
				{
					TapiDevicesChanged(this, new EventArgs());
				}
				catch (Exception ex)
				{
					AddDebugEntry(DebugLogSubType.Error, "Exception {0} from TapiDevicesChanged", ex.GetType().Name);
					AddDebugEntry(DebugLogSubType.Error, ex.ToString());
					throw ex;
				}
			}
		}
		#endregion
		#endregion

		#region custom event declarations

		#region Connected
		public event ConnectedEventHandler Connected;
		#endregion

		#region Disconnected
		public event DisconnectedEventHandler Disconnected;
		#endregion

		#region CallStateChanged
		/// <summary>Occurs when the state of the call changes.</summary>
		public event CallStateChangedEventHandler CallStateChanged;
		#endregion

		#region TapiCallback
		/// <summary>Occurs when a message is returned from TAPI.</summary>
		public event TapiCallbackEventHandler TapiCallback;
		#endregion

		#region CallInfoChanged
		/// <summary>Occurs when the call information changes.</summary>
		public event CallInfoChangedEventHandler CallInfoChanged;
		#endregion

		#region CallerIdReceived
		/// <summary>Occurs when the caller id name or number are received from a line connection.</summary>
		public event CallerIdReceivedEventHandler CallerIdReceived;
		#endregion

		#region TapiDevicesChanged
		/// <summary>Occurs when the number of available TAPI devices changes.</summary>
		public event TapiDevicesChangedEventHandler TapiDevicesChanged;
		#endregion

		#region GetSelectedDevice
		/// <summary>Occurs when the user interface needs to access the SelectedDevice property.</summary>
		public event GetSelectedDeviceEventHandler GetSelectedDevice;
		#endregion

		#endregion

		#region Public Methods
		#region Dial
		/// <summary>Dials the specified phone number.</summary>
		/// <param name="phoneNumber">The phone number to be dialed.</param>
		/// <returns><see cref="TransPort.TapiReply.Success"/>, or an error.</returns>
		public TapiReply Dial(string phoneNumber)
		{
			// CheckProperties throws on a bad setup, so only TAPI failures come back as a reply.
			// _phoneNumber is stored before branching because, in manual mode, ManualDial reads it
			// later, after the passthrough connection is up.
			CheckProperties();
			_phoneNumber = phoneNumber;
			_ManualMode = _ModemInit.Length > 0 ? ManualMode.Dial : ManualMode.None;
			AddDebugEntry(DebugLogSubType.Verbose, "ManualMode={0}", _ManualMode);
			bool manual = _ManualMode == ManualMode.Dial;
			if (manual)
				return ConfigAndOpen();
			else
				return DialPrim(phoneNumber, false);
		}

		/// <summary>Dials the specified phone number, and notifies the specified AutoResetEvent when complete.</summary>
		/// <param name="phoneNumber">The phone number to be dialed.</param>
		/// <param name="notifyEvent">The AutoResetEvent to be set when the operation is complete.</param>
		/// <returns><see cref="TransPort.TapiReply.Success"/>, or an error.</returns>
		public TapiReply Dial(string phoneNumber, AutoResetEvent notifyEvent)
		{
			// On success the caller's event is kept and reset, to be set later by OnConnected or
			// OnDisconnected. On a failing reply it is set at once so that a waiter wakes; an
			// exception from Dial leaves it untouched.
			TapiReply retVal = Dial(phoneNumber);
			if (retVal == TapiReply.Success)
			{
				_UserNotificationEvent = notifyEvent;
				_UserNotificationEvent.Reset();
			}
			else
				notifyEvent.Set();
			return retVal;
		}
		#endregion

		#region Answer
		/// <summary>Answers (or ignores) the next incoming call, depending on the number of rings. Does not return until the Connected or Canceled events are triggered.</summary>
		/// <param name="numRings">The number of rings to ignore. 0 to ignore all calls; negative to answer immediately.</param>
		/// <returns><see cref="TransPort.TapiReply.Success"/>, or an error.</returns>
		public TapiReply Answer(int numRings)
		{
			// In TAPI mode this only opens the line with InCall privilege and returns Success;
			// TAPI messages later accept the call and answer it based on _answerOnRing. In manual
			// mode it opens the passthrough connection, and answering follows the RING responses.
			CheckProperties();
			AddDebugEntry(DebugLogSubType.Answer, numRings);
			_answerOnRing = numRings;
			_ManualMode = _ModemInit.Length > 0 ? ManualMode.Answer : ManualMode.None;
			bool manual = (_ManualMode == ManualMode.Answer);
			if (manual)
				return ConfigAndOpen();
			else
			{
				int ln = GetLine(false);
				if (ln < 0)
				{
					AddDebugEntry(DebugLogSubType.Verbose, "GetLine={0}", (TapiReply)ln);
					return (TapiReply)ln;
				}
			}
			return TapiReply.Success;
		}

		/// <summary>Answers (or ignores) the next incoming call, depending on the number of rings, and notifies the specified AutoResetEvent when complete.</summary>
		/// <param name="numRings">The number of rings to ignore. 0 to ignore all calls; negative to answer immediately.</param>
		/// <param name="notifyEvent">The AutoResetEvent to be set when the operation is complete.</param>
		/// <returns><see cref="TransPort.TapiReply.Success"/>, or an error.</returns>
		public TapiReply Answer(int numRings, AutoResetEvent notifyEvent)
		{
			// Follows the same notification rules as the notifying Dial overload.
			TapiReply retVal = Answer(numRings);
			if (retVal == TapiReply.Success)
			{
				_UserNotificationEvent = notifyEvent;
				_UserNotificationEvent.Reset();
			}
			else
				notifyEvent.Set();
			return retVal;
		}
		#endregion

		#region Hangup
		/// <summary>Terminates the current call.</summary>
		/// <returns>The status of the error or, if trappable, the state of the call.</returns>
		public TapiReply Hangup()
		{
			// Runs the hangup synchronously on the caller's thread.
			AddDebugEntry(DebugLogSubType.Hangup, "Hangup called");
			return HangupPrim();
		}

		/// <summary>Asynchronously terminates the current call.</summary>
		/// <returns>The status of the error or, if trappable, the state of the call.</returns>
		public IAsyncResult BeginHangup()
		{
			return BeginHangup(null, null);
		}

		/// <summary>Asynchronously terminates the current call.</summary>
		/// <param name="asyncCallback">An <see cref="AsyncCallback">AsyncCallback</see> delegate.</param>
		/// <param name="stateObject">State supplied by the client, or <see langword="null"/>.</param>
		/// <returns>A <see cref="IAsyncResult">IAsyncResult</see> object.</returns>
		public IAsyncResult BeginHangup(AsyncCallback asyncCallback, object stateObject)
		{
			// Runs HangupPrim on a pool thread and returns the request object at once. This keeps
			// the lineDrop wait of up to 6 seconds off the thread that handled the Disconnected
			// message.
			AsyncRequest request = new HangupAsyncRequest(this, asyncCallback, stateObject);
			ThreadPool.QueueUserWorkItem(request.ExecuteO);
			return request;
		}

		/// <summary>
		/// Adapts HangupPrim to AsyncRequest. Execute stores its reply in _Result, and ExecuteO
		/// matches the WaitCallback signature that ThreadPool needs.
		/// </summary>
		private class HangupAsyncRequest : AsyncRequest
		{
			public HangupAsyncRequest(TapiDevice owner, AsyncCallback asyncCallback, object stateObject)
				: base(owner, asyncCallback, stateObject)
			{
			}

			public override void Execute()
			{
				_Result = ((TapiDevice)Owner).HangupPrim();
			}

			public override void ExecuteO(object o)
			{
				Execute();
			}
		}
		#endregion

		#region ConfigAndOpen
		/// <summary>Allows the device to communicate with a modem without establishing a connection.</summary>
		/// <returns><see cref="TransPort.TapiReply.Success"/>, or an error.</returns>
		public TapiReply ConfigAndOpen()
		{
			// Forces data media, then places a passthrough call with an empty number, so the modem
			// is reachable without dialing.
			CheckProperties();
			AddDebugEntry(DebugLogSubType.Config_Open);
			_enableVoice = false;
			return DialPrim(string.Empty, true);
		}
		#endregion

		#region GetCallInfo
		/// <summary>Returns information on the established connection.</summary>
		/// <returns>A <see cref="TransPort.CallInfo">CallInfo</see> object containing the most recent active connection information, or <see langword="null"/> if none exists.</returns>
		public CallInfo GetCallInfo()
		{
			// Uses the current _call, which is zero when no call exists.
			return GetCallInfo(_call);
		}

		/// <summary>Returns information on the established connection.</summary>
		/// <param name="call">The specific call handle to get information for.</param>
		/// <returns>A <see cref="TransPort.CallInfo">CallInfo</see> object containing the most recent connection information, or <see langword="null"/> if none exists.</returns>
		public CallInfo GetCallInfo(IntPtr call)
		{
			// Copies a LINECALLINFO sized to the managed struct into native memory, lets
			// lineGetCallInfo fill it and reads it back. Returns null on any TAPI failure, and the
			// buffer is freed in every case.
			LINECALLINFO lineCallInfo = new LINECALLINFO();
			lineCallInfo.TotalSize = Marshal.SizeOf(lineCallInfo);

			IntPtr pBuf = IntPtr.Zero;
			try
			{
				pBuf = DLLImports.LocalAlloc(DLLImports.LPTR, Marshal.SizeOf(lineCallInfo));
				Marshal.StructureToPtr(lineCallInfo, pBuf, true);

				TapiReply retVal = (TapiReply)DLLImports.lineGetCallInfo(call, pBuf);
				if (retVal == TapiReply.Success)
				{
					lineCallInfo = (LINECALLINFO)Marshal.PtrToStructure(pBuf, typeof(LINECALLINFO));
					return new CallInfo(lineCallInfo);
				}
			}
			finally
			{
				if (pBuf != IntPtr.Zero)
				{
					DLLImports.LocalFree(pBuf);
					pBuf = IntPtr.Zero;
				}
			}

			return null;
		}
		#endregion
		#endregion
	}
}
