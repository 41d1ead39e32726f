/*
 * Opens a TAPI telephony line, dials or answers calls, and hands the connected call's comm handle
 * to a ComPort so data can flow over the modem. StartTapi registers with TAPI through an event
 * handle and starts a background thread. That thread waits on the handle, reads each line message,
 * completes a pending asynchronous request when its request id matches, and queues the message to
 * a thread pool item that calls OnTapiCallback by reflection. When ModemInit is set, the line is
 * only opened in passthrough mode; AT commands are then written to the port, and regex matches on
 * the modem's replies are turned into synthetic LineMessages that go through the same
 * OnTapiCallback path. Dial, Answer and ConfigAndOpen start with CheckProperties. HangupPrim tears
 * down the port, call and line, and queues the Disconnected event. Fields such as _call, _line,
 * _hangingUp and _ManualMode are read and written from the caller's thread, the event thread and
 * thread pool items.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using DraraTix.TransPort.Structs;

namespace DraraTix.TransPort {
	public class TapiDevice : TransPortBaseComponent {
		/// <summary>
		/// TAPI version in the usual high-word major, low-word minor form, so this is 1.3.
		/// </summary>
		private const uint _tapiLoVersion = 0x00010003;
		/// <summary>
		/// Version 2.2; EnumerateTapiDevices passes this value as both the lowest and the highest
		/// version it will negotiate.
		/// </summary>
		private const uint _tapiHiVersion = 0x00020002;
		/// <summary>
		/// Matched against modem replies after a manual dial or an accepted ring;
		/// _port_DataPacketMatch checks which named group is non-empty. For example "NO CARRIER\r"
		/// fills Fail, and "BUSY\r" fills Busy.
		/// </summary>
		private const string modemResponseExpression = @"(?<Connect>CONNECT.*)\r|(?<Busy>BUSY.*\r)|(?<Fail>NO.*(ANSWER|CARRIER).*)\r|(?<Dialtone>NO.*DIAL.*TONE).*\r";
		/// <summary>
		/// Matched while waiting for an incoming call in manual answer mode; "RING\r" fills Ring,
		/// and "NMBR=12345\r" fills Number with "12345".
		/// </summary>
		private const string modemAnswerResponse = @"(?<Ring>RING).*\r|NMBR *= *(?<Number>[^\r]*)\r|NAME *= *(?<Name>[^\r]*)\r";
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Last call state, whether reported by TAPI or synthesized by the manual modem path.
		/// </summary>
		private LineCallState _callState = LineCallState.Idle;
		private ComPort _port;
		private string _selectedDevice;
		private ConfigurationPrecedence _ConfigPrecedence;
		private bool _connectionEstablished = false;
		private int _RingCount = 0;
		private string _ModemInit = "";
		/// <summary>
		/// Ring count at which an incoming call is answered; the int.MaxValue default means no call
		/// is answered until Answer or the property sets a smaller value, and zero or a negative
		/// value turns auto answer off because both checks require a value above zero.
		/// </summary>
		private int _answerOnRing = int.MaxValue;
		private string _callerIDName = "";
		private string _callerIDNumber = "";
		private string _PhoneNumber = "";
		private DeviceCollection _tapiDevices = new DeviceCollection();
		/// <summary>
		/// Rings more than 30 seconds after this time start a new ring series in
		/// _port_DataPacketMatch.
		/// </summary>
		private DateTime _LastRingTime = DateTime.Now;
		/// <summary>
		/// Filled by lineInitializeEx and used as the upper bound of the device ids probed by
		/// EnumerateTapiDevices.
		/// </summary>
		private uint _numDevices = 0;
		/// <summary>
		/// Zero means TAPI is not initialized; StartTapi and StopTapi both test it to become
		/// no-ops.
		/// </summary>
		private IntPtr _lineApp = IntPtr.Zero;
		private IntPtr _appHandle = IntPtr.Zero;
		private string _friendlyAppName;
		/// <summary>
		/// In/out value: each lineNegotiateAPIVersion call in EnumerateTapiDevices overwrites it,
		/// and lineOpen and lineGetDevCaps then use whatever it holds.
		/// </summary>
		private uint _apiVersion = 0x00020000;
		/// <summary>
		/// Signaled by the event thread when the LINE_REPLY for _requestId arrives; DialPrim and
		/// HangupPrim reset it before their request and wait up to 6 seconds on it.
		/// </summary>
		private ResetEvent asyncResetEvent;
		/// <summary>
		/// Positive when lineMakeCall or lineDrop started an asynchronous request; the event thread
		/// compares LINE_REPLY Param1 against it.
		/// </summary>
		private int _requestId = 0;
		/// <summary>
		/// Zero means no call; the Port and ModemInit setters and CheckProperties refuse to run
		/// while it is non-zero.
		/// </summary>
		private IntPtr _call = IntPtr.Zero;
		private IntPtr _line = IntPtr.Zero;
		private int _deviceId = -1;
		/// <summary>
		/// Result code carried in Param2 of the matching LINE_REPLY; DialPrim returns it when it is
		/// not OK.
		/// </summary>
		private int _asyncReply = (int)TapiReply.OperationFailed;
		private bool _enableVoice = false;
		/// <summary>
		/// Set while HangupPrim runs; a nested call returns ReEntrance, and the Disconnected
		/// handlers skip queuing another hangup.
		/// </summary>
		private bool _hangingUp = false;
		/// <summary>
		/// Keeps the event thread loop running while false; it stays true until StartTapi succeeds.
		/// </summary>
		private bool shutdown = true;
		private Thread tapiEventThread;
		/// <summary>
		/// Wraps the event handle that TAPI creates; it is slot 0 in the event thread's WaitAny.
		/// </summary>
		private ResetEvent _tapiResetEvent;
		/// <summary>
		/// Slot 1 in the event thread's WaitAny; a signal there makes the event thread call
		/// HangupPrim.
		/// </summary>
		private ResetEvent _disconnectEvent;
		private ResetEvent _asyncInvokeResetEvent;
		/// <summary>
		/// Caller-supplied event from the Dial and Answer overloads; OnConnected and OnDisconnected
		/// signal it.
		/// </summary>
		private AutoResetEvent _UserNotificationEvent;
		/// <summary>
		/// When true, HangupPrim does not queue OnDisconnected, so DoManualLineCallState can report
		/// InvalidModemInit itself instead of the recorded mode.
		/// </summary>
		private bool _HideOnDisconnected = false;
		/// <summary>
		/// Reason taken from Param2 of a Disconnected call state; HangupPrim passes it to
		/// OnDisconnected.
		/// </summary>
		private LineDisconnectMode _DisconnectMode = LineDisconnectMode.Normal;
		/// <summary>
		/// None lets TAPI control the call; Dial and Answer instead open a passthrough line and
		/// drive the modem with AT commands.
		/// </summary>
		private enum ManualMode {
			None,
			Dial,
			Answer,
		}
		private ManualMode _ManualMode = ManualMode.None;
		/// <summary>
		/// Handle of the regex packet registered on the port for dial or answer replies; zero means
		/// none is registered.
		/// </summary>
		private int _ConnectPacket = 0;
		/// <summary>
		/// Handle of the packet SendAndWait registers for one command; _port_DataPacketMatch uses
		/// it to tell command replies from call replies.
		/// </summary>
		private int _ConfigPacket = 0;
		private bool _ConfigResponse = false;
		private ResetEvent _ConfigResetEvent;
		/// <summary>
		/// This flag and the next one keep the port event handlers from being added twice across
		/// calls.
		/// </summary>
		private bool _PacketMatchHandlerInstalled = false;
		private bool _ModemStatusChangeHandlerInstalled = false;
		/// <summary>
		/// Makes InitModem run only once per call; CheckProperties clears it.
		/// </summary>
		private bool _ManualInitialized = false;
		
		
		#region Construction
		/// <summary>
		/// Skipping InitFields in design mode keeps a designer from initializing TAPI and starting
		/// the event thread.
		/// </summary>
		public TapiDevice() {
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			if (!DesignMode) 
				InitFields();
		}
		/// <summary>
		/// StartTapi must run first, because enumeration needs _lineApp and the device count it
		/// fills.
		/// </summary>
		private void InitFields() {
			StartTapi();
			EnumerateTapiDevices();
		}

		/// <summary>
		/// StopTapi hangs up an active call and shuts TAPI down before the designer container is
		/// disposed.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing) {
				StopTapi();
				if (components != null) 
					components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			components = new System.ComponentModel.Container();
		}

		#endregion


		#region Properties
		/// <summary>
		/// Only the setter stores the value; Answer overwrites it with its own ring count.
		/// </summary>
		public int AnswerOnRing {
			get{return _answerOnRing;}
			set{_answerOnRing = value;}
		}
		/// <summary>
		/// The name is matched against TapiDevices names in GetSelectedLine, and a change is logged
		/// only when the value differs.
		/// </summary>
		public string SelectedDevice {
			get{return _selectedDevice;}
			set{
				if (_selectedDevice != value) {
					_selectedDevice = value;
					AddDebugEntry(DebugLogSubType.SelectDevice, _selectedDevice);
				}
			}
		}
		/// <summary>
		/// Refused with AlreadyOpen while a call handle exists, since the port may be holding that
		/// call's comm handle.
		/// </summary>
		public ComPort Port {
			get{return _port;}
			set{
				if (_call != IntPtr.Zero)
					throw new TapiException(ErrorCodes.AlreadyOpen);
				_port = value;
			}
		}
		[DefaultValue("")]
		public string ModemInit {
			get{return _ModemInit;}
			set{
				if (_call != IntPtr.Zero)
					throw new TapiException(ErrorCodes.AlreadyOpen);
				if (value == null) {
					_ModemInit = string.Empty;
					return;
				}
				if (value.Length > 0) {
					_ModemInit = value;
					// Make sure ModemInit string doesn't end with cr or lf.  SendAndWait method
					// will be appending a cr.
					// Sometimes users include the cr at the end of the string and other times
					// they don't.  This way it doesn't matter if they do or don't.
					if (_ModemInit.EndsWith("\r") || _ModemInit.EndsWith("\n"))
						_ModemInit = _ModemInit.Remove(_ModemInit.Length-1, 1);
					// A second check removes a CR LF pair: "ATZ\r\n" becomes "ATZ\r" and then
					// "ATZ".
					if (_ModemInit.EndsWith("\r") || _ModemInit.EndsWith("\n"))
						_ModemInit = _ModemInit.Remove(_ModemInit.Length-1, 1);
				}
				else
					_ModemInit = "";
			}
		}
		/// <summary>
		/// Tapi copies the device's DCB into the port before opening it; ComPort writes the port's
		/// own settings after opening (see OpenComPort).
		/// </summary>
		[DefaultValue(ConfigurationPrecedence.Tapi)]
		public ConfigurationPrecedence ConfigPrecedence {
			get{return _ConfigPrecedence;}
			set{_ConfigPrecedence = value;}
		}
		public string PhoneNumber {get{return _PhoneNumber;}}

		/// <summary>
		/// This is a method rather than a property, and it returns the last state recorded by
		/// either message path.
		/// </summary>
		public LineCallState CallState () {return _callState;}

		/// <summary>
		/// Set by OnConnected and by the manual CONNECT match, and cleared by OnDisconnected.
		/// </summary>
		public bool ConnectionEstablished {get{return _connectionEstablished;}}

		public DeviceCollection TapiDevices {get {return _tapiDevices;}}

		/// <summary>
		/// Counted only in manual answer mode, by _port_DataPacketMatch.
		/// </summary>
		public int RingCount {get {return _RingCount;}}

		public string CallerIDName {get {return _callerIDName;}}

		public string CallerIDNumber{get {return _callerIDNumber;}}
		#endregion

		/// <summary>
		/// Runs on a thread pool item through OnTapiCallback. Connected adopts the message's call
		/// handle when no handle is set yet (an incoming call), opens the port for data calls and
		/// raises Connected. Disconnected records the reason; unless a hangup is already running,
		/// it closes the port and queues HangupPrim through BeginHangup, so this handler returns at
		/// once instead of waiting up to 6 seconds for lineDrop. Offering reads caller info and
		/// then accepts the call. CallStateChanged is raised for every state, including ones the
		/// switch ignores.
		/// </summary>
		private void DoLineCallState (LineMessage message) {
			AddDebugEntry(DebugLogSubType.Verbose, message.DeviceHandle.ToInt32(), "LineCallState {0}, {1}, {2}", (LineCallState)message.Param1, message.Param2, message.Param3);
			_callState = (LineCallState)message.Param1;
			switch ((LineCallState)message.Param1) {
				case LineCallState.Connected:
					AddDebugEntry(DebugLogSubType.VerboseAlt, "Connected,_call={0},DeviceHandle={1}",_call,message.DeviceHandle);
					if (_call == IntPtr.Zero)
						_call = message.DeviceHandle;
					if (!_enableVoice && _port != null)
						OpenComPort();
					OnConnected();
					break;
				case LineCallState.Disconnected:
					_DisconnectMode = (LineDisconnectMode)message.Param2;
					AddDebugEntry(DebugLogSubType.Info, "DisconnectMode:{0}", _DisconnectMode);
					AddDebugEntry(DebugLogSubType.Info, "CallState:{0}", _callState);
					if (!_hangingUp) {
						CloseComPort();
						BeginHangup();
					}
					break;
				case LineCallState.Offering:
					AddDebugEntry(DebugLogSubType.VerboseAlt, "Offering,_call={0},DeviceHandle={1}",_call,message.DeviceHandle);
					GetCallInfo(message.DeviceHandle);
					if (_call == IntPtr.Zero)
						_call = message.DeviceHandle;
					DLLImports.lineAccept(_call, null, 0);
					break;
			}
			OnCallStateChanged(message);
		}

		private void DoLineCallInfo (LineCallInfoStates callInfoState) {
			AddDebugEntry(DebugLogSubType.Verbose, "LineCallInfo {0}", callInfoState);
			AddDebugEntry(DebugLogSubType.Event, "LineCallInfo");
			if (CallInfoChanged != null)
				CallInfoChanged(this, new CallInfoChangedEventArgs(callInfoState));
		}

		/// <summary>
		/// For Ringing, Param3 carries TAPI's ring count. With AnswerOnRing 2, the first ring
		/// (Param3 = 1) does nothing and the second calls lineAnswer. Loss of the device runs a
		/// synchronous hangup on this thread.
		/// </summary>
		private void DoLineDevState (LineMessage message) {
			LineDevState state = (LineDevState)message.Param1;
			int param2 = message.Param2;
			int param3 = message.Param3;
			AddDebugEntry(DebugLogSubType.Verbose, message.DeviceHandle.ToInt32(), "LineDevState {0}, {1}, {2}", state, param2, param3);
			switch (state) {
				case LineDevState.Ringing:
					if (_answerOnRing > 0 && param3 >= _answerOnRing)
						DLLImports.lineAnswer(_call, null, 0);
					break;
				case LineDevState.OutOfService:
				case LineDevState.Disconnected:
				case LineDevState.Maintenance:
					HangupPrim();
					break;
			}
		}

		/// <summary>
		/// Uses event-handle notification, so messages are pulled with lineGetMessage on the event
		/// thread instead of arriving by callback. An InvalidParameter reply gets one retry; any
		/// other failure clears _lineApp and throws TapiInitialize. shutdown is cleared before the
		/// thread starts so its loop runs.
		/// </summary>
		private void StartTapi() {
			if (_lineApp != IntPtr.Zero)
				return;
			LINEINITIALIZEEXPARAMS lineStruct = new LINEINITIALIZEEXPARAMS();
			// TAPI's variable-size structures need their size fields set; all three are set to the
			// fixed structure size.
			lineStruct.TotalSize = lineStruct.NeededSize = lineStruct.UsedSize = (uint)Marshal.SizeOf(lineStruct);
			lineStruct.Event = IntPtr.Zero;
			lineStruct.Options = (uint)LINEINITIALIZEEXOPTION.EventHandle;
			TapiReply reply = (TapiReply)DLLImports.lineInitializeEx(out _lineApp, IntPtr.Zero, IntPtr.Zero, _friendlyAppName, out _numDevices, ref _apiVersion, ref lineStruct);
			if (reply == TapiReply.InvalidParameter) {
				// may be on WinME , try again, with correct defaults
				_appHandle = IntPtr.Zero;
				reply = (TapiReply)DLLImports.lineInitializeEx(out _lineApp, _appHandle, IntPtr.Zero, _friendlyAppName, out _numDevices, ref _apiVersion, ref lineStruct);
			}
			if (reply != TapiReply.OK) {
				_lineApp = IntPtr.Zero;
				throw(new TapiException(ErrorCodes.TapiInitialize));
			}
			_tapiResetEvent = new ResetEvent(true, false);
			// The event wrapper takes the handle TAPI returned in the structure, so waiting on it
			// wakes the thread when a message is queued.
			_tapiResetEvent.Handle = lineStruct.Event;
			_disconnectEvent = new ResetEvent(false, false);
			_asyncInvokeResetEvent = new ResetEvent(false, false);
			shutdown = false;
			StartTapiEventThread();
		}

		internal void StartTapiEventThread() {
			// The thread is created only once; later calls leave the running thread alone.
			if (tapiEventThread == null) {
				tapiEventThread = new Thread(new ThreadStart(TapiEventThread));
				Platform.Threading.SetupThread(tapiEventThread, "TAPI event thread");
				tapiEventThread.Start();
			}
		}

		/// <summary>
		/// Allocates one 32-byte unmanaged buffer for the message, reused for every lineGetMessage
		/// call. Any exception ends the loop after it is logged, and the buffer is freed in
		/// finally.
		/// </summary>
		internal void TapiEventThread() {
			IntPtr pLineMessage = IntPtr.Zero;
			TapiReply reply = TapiReply.OK;
			LineMessage message = new LineMessage();
			pLineMessage = DLLImports.LocalAlloc(DLLImports.LPTR, 32);
			Marshal.StructureToPtr(message, pLineMessage, true);
			int index = 0;
			try {
				ResetEvent[] events = {_tapiResetEvent, _disconnectEvent};
				while (!shutdown) {
					index = ResetEvent.WaitAny(events);
					if (index == 0) {
						// Get message
						reply = (TapiReply)DLLImports.lineGetMessage(_lineApp, pLineMessage, 0);
						// StopTapi sets shutdown after lineShutdown, so this check ends the loop
						// without dispatching what was fetched during shutdown.
						if (shutdown)
							break;
						if (reply != TapiReply.InvalidAppHandle && reply != TapiReply.OperationFailed) {
							message = (LineMessage)Marshal.PtrToStructure(pLineMessage, typeof(LineMessage));
							if (message.Message == LineCallbackMessage.LineReply) {
								AddDebugEntry(DebugLogSubType.Verbose, message.Param1, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
								// Only the reply to the request this object is waiting for
								// completes the wait; Param2 is the result, and Param3 supplies
								// the call handle when none is set yet.
								if (message.Param1 == _requestId && asyncResetEvent != null) {
									if (_call == IntPtr.Zero)
										_call = new IntPtr(message.Param3);
									_asyncReply = message.Param2;
									asyncResetEvent.Set();
								}
							}
							// Handlers run on a thread pool item so this thread keeps reading
							// messages. Were they run here, a HangupPrim called from a handler
							// would wait on asyncResetEvent, which only this thread sets.
							AsyncInvoke("OnTapiCallback", new object[] {message});
						}
					}
					else if (index == 1) {
						HangupPrim();
					}
				}
			}
			catch (Exception e) {
				AddDebugEntry(DebugLogSubType.Verbose, "TapiException {0}", e.Message);
			}
			finally {
				if (pLineMessage != IntPtr.Zero) {
					DLLImports.LocalFree(pLineMessage);
					pLineMessage = IntPtr.Zero;
				}
			}
		}

		/// <summary>
		/// An active call is hung up before lineShutdown. Setting shutdown lets the event thread
		/// exit the next time it wakes.
		/// </summary>
		private void StopTapi() {
			if (_lineApp == IntPtr.Zero)
				return;
			if (_call != IntPtr.Zero) 
			  HangupPrim();
			DLLImports.lineShutdown(_lineApp);
			shutdown = true;
			_asyncInvokeResetEvent.Set();
			_lineApp = IntPtr.Zero;
		}
		
		/// <summary>
		/// Rebuilds the device list from scratch; devices that fail version negotiation or
		/// lineGetDevCaps are left out. TapiDevicesChanged is raised even when the list comes out
		/// empty. OnTapiCallback calls this again whenever a device is created or removed.
		/// </summary>
		private void EnumerateTapiDevices() {
			LINEEXTENSIONID lineExtensionID = new LINEEXTENSIONID();
			_tapiDevices.Clear();
			for (uint deviceId=0; deviceId<_numDevices; deviceId++) {
				TapiReply reply = (TapiReply)DLLImports.lineNegotiateAPIVersion(_lineApp, deviceId, _tapiHiVersion, _tapiHiVersion, out _apiVersion, out lineExtensionID);
				if (reply == TapiReply.OK) {
					LINEDEVCAPS lineDevCaps = new LINEDEVCAPS();
					int devCapsSize = Marshal.SizeOf(lineDevCaps);
					lineDevCaps.TotalSize = (uint)devCapsSize;
					IntPtr pLineDevCaps = IntPtr.Zero;
					try {
						pLineDevCaps = DLLImports.LocalAlloc(DLLImports.LPTR, devCapsSize);
						Marshal.StructureToPtr(lineDevCaps, pLineDevCaps, true);
						reply = (TapiReply)DLLImports.lineGetDevCaps(_lineApp, deviceId, _apiVersion, 0, pLineDevCaps);
						if (reply == TapiReply.OK) {
							lineDevCaps = (LINEDEVCAPS)Marshal.PtrToStructure(pLineDevCaps, typeof(LINEDEVCAPS));
							_tapiDevices.Add(deviceId, lineDevCaps);
						}
					}
					finally {
						if (pLineDevCaps != IntPtr.Zero) {
							DLLImports.LocalFree(pLineDevCaps);
							pLineDevCaps = IntPtr.Zero;
						}
					}
				}
			}
			OnTapiDevicesChanged();
		}

		/// <summary>
		/// Opens the selected device for data modem or voice calls. It returns the line handle as
		/// an int on success, or the negative TapiReply code on failure; callers treat a result
		/// below zero as failure. Status messages are enabled for all states so Ringing and similar
		/// messages reach DoLineDevState.
		/// </summary>
		private int GetLine(bool dialing) {
			LineMediaModes mediaModes = _enableVoice ? LineMediaModes.Voice : LineMediaModes.DataModem;
			_deviceId = GetSelectedLine();
			LineCallPrivilege privileges = dialing 
				? LineCallPrivilege.Owner 
				: LineCallPrivilege.Owner;
			TapiReply reply = (TapiReply)DLLImports.lineOpen(_lineApp, (uint)_deviceId, out _line, _apiVersion, 0, IntPtr.Zero, privileges, mediaModes, new LINECALLPARAMS());
			if (reply == TapiReply.OK) {
				reply = (TapiReply)DLLImports.lineSetStatusMessages(_line, LineDevState.All, LINEADDRESSSTATE.All);
				if (reply == TapiReply.OK) 
					return ((IntPtr)_line).ToInt32();
			}
			return (int)reply;
		}

		/// <summary>
		/// Returns the DeviceID of the first device whose name equals SelectedDevice, or -1 when
		/// the name is empty or not found.
		/// </summary>
		private int GetSelectedLine() {
			if (_selectedDevice == null || _selectedDevice.Length == 0)
				return -1;
			int selectedLine = -1;
			for (int i=0; i<TapiDevices.Count; i++) {
				if (_selectedDevice == TapiDevices.Name(i)) {
					selectedLine = (int)TapiDevices[i].DeviceID;
					break;
				}
			}
			return selectedLine;
		}

		/// <summary>
		/// Lets a handler set SelectedDevice on demand, and reports whether the handler changed it.
		/// </summary>
		protected virtual bool OnGetSelectedDevice() {
			if (GetSelectedDevice != null) {
				string oldDevice = _selectedDevice;
				AddDebugEntry(DebugLogSubType.Event, "GetSelectedDevice");
				GetSelectedDevice(this, EventArgs.Empty);
				return oldDevice != _selectedDevice;
			}
			return false;
		}

		/// <summary>
		/// The comm handle comes from the live call through GetCid. With Tapi precedence, the
		/// device's current DCB is loaded into the port before opening; with ComPort precedence,
		/// the port's settings are pushed after opening. The port is marked as opened by TAPI
		/// before either step.
		/// </summary>
		private void OpenComPort() {
			if (_port == null)
				throw new TapiException(ErrorCodes.NoPort);
			_port._OpenedByTapi = true;
			IntPtr cid = GetCid();
			if (_ConfigPrecedence == ConfigurationPrecedence.Tapi) {
				DCB defaultDCB = new DCB();
				DLLImports.GetCommState(cid, ref defaultDCB);
				_port.UpdateFromDCB(defaultDCB);
			}
			_port.OpenPort(cid);
			if (_ConfigPrecedence == ConfigurationPrecedence.ComPort)
				_port.SetDCB();
			AddDebugEntry(DebugLogSubType.Info, "ConfigPrecedence:{0}", _ConfigPrecedence);
			_port.WritePortProperties();
		}

		private void CloseComPort() {
			if (_port != null) {
				_port.Open = false;
				_port._OpenedByTapi = false;
			}
		}

		/// <summary>
		/// Asks TAPI for the comm handle behind the call through the "comm/datamodem" device class.
		/// StringOffset counts from the start of the whole structure, while Data begins after the
		/// header fields, so the header size (structure size minus Data length) is subtracted. For
		/// example, with a 24-byte header and StringOffset 24, copying starts at Data[0].
		/// </summary>
		private IntPtr GetCid() {
			varString varStringStruct = new varString();
			varStringStruct.TotalSize = (uint)Marshal.SizeOf(varStringStruct);
			TapiReply reply = (TapiReply)DLLImports.lineGetID(_line, 0, _call, (uint)LineSelectFlags.Window, ref varStringStruct, "comm/datamodem");
			if (reply == TapiReply.OK) {
				byte[] cid = new byte[Marshal.SizeOf(typeof(IntPtr))];
				int dataStructDiff = Marshal.SizeOf(varStringStruct) - varStringStruct.Data.Length;
				int varStringOffset = (int)varStringStruct.StringOffset - dataStructDiff;
				Array.Copy(varStringStruct.Data, varStringOffset, cid, 0, Marshal.SizeOf(typeof(IntPtr)));
				// Four bytes are assembled little-endian: bytes 0x10, 0x02, 0, 0 give 0x210, which
				// is 528.
				int icid = cid[0] | (cid[1] << 8) | (cid[2] << 16) | (cid[3]<<24);
				AddDebugEntry(DebugLogSubType.VerboseAlt, "GetCid={0}", icid);
				return new IntPtr(icid); 
			}
			AddDebugEntry(DebugLogSubType.VerboseAlt, "GetCID failed: {0}", reply);
			throw (new TapiException(ErrorCodes.TapiInitialize));
		}

		/// <summary>
		/// With passthrough, the line is opened and a call is made without dialing so the modem can
		/// be driven directly; otherwise the number is dialed as a data or voice call. lineMakeCall
		/// gives a positive request id for an asynchronous start or a negative error code. A
		/// 6-second wait without LINE_REPLY, or an immediate error, leads to HangupPrim.
		/// </summary>
		private TapiReply DialPrim (string phoneNumber, bool passthrough) {
			if (passthrough)
				AddDebugEntry(DebugLogSubType.Dial, "Passthrough");
			else
				AddDebugEntry(DebugLogSubType.Dial, phoneNumber);
			_call = IntPtr.Zero;	// Reset _call in case TAPI device doesn't implement the Passthrough function.
			int result = GetLine(true);
			if (result < 0) {
				AddDebugEntry(DebugLogSubType.Verbose, "GetLine={0}", (TapiReply)result);
				return (TapiReply)result;
			}
			LINECALLPARAMS callparams = new LINECALLPARAMS();
			callparams.TotalSize = (uint)Marshal.SizeOf(callparams);
			callparams.BearerMode = (uint)(passthrough ? LineBearerModes.PassThrough : LineBearerModes.DataAndVoice);
			callparams.MediaMode = (uint)(_enableVoice ? LineMediaModes.Voice : LineMediaModes.DataModem);
			callparams.CallParamFlags = (uint)LineCallParamFlags.IdleRequest;
			callparams.AddressMode = (uint)LineAddressModes.PhoneNumber;
			callparams.AddressID = 0;
			TapiReply reply = TapiReply.OperationFailed;
			IntPtr pcallparams = IntPtr.Zero;
			try {
				pcallparams = DLLImports.LocalAlloc(DLLImports.LPTR, Marshal.SizeOf(callparams));
				Marshal.StructureToPtr(callparams, pcallparams, false);
				// The event is reset before lineMakeCall so a signal left over from an earlier
				// request cannot end this wait early.
				if (asyncResetEvent == null)
					asyncResetEvent = new ResetEvent(false, false);
				else
					asyncResetEvent.Reset();
				_requestId = DLLImports.lineMakeCall(_line, out _call, phoneNumber, 0, pcallparams);
				AddDebugEntry(DebugLogSubType.Verbose, "lineMakeCall={0}", (TapiReply)_requestId);
				if (_requestId > 0) {
					// A signal within 6000 ms becomes 0 (OK), and a timeout becomes -1.
					reply = (TapiReply)(asyncResetEvent.WaitOne(6000) ? 0 : -1);
				}
				else
					reply = (TapiReply)_requestId;
				if (reply != TapiReply.OK)
					HangupPrim();
				else if (_asyncReply != (int)TapiReply.OK)
					reply = (TapiReply)_asyncReply;
			}
			finally {
				DLLImports.LocalFree(pcallparams);
			}
			// Any positive value is reported as OK.
			if ((int)reply > 0)
				return TapiReply.OK;
			return reply;
		}
		
		/// <summary>
		/// Works even when no call or line is open; every step tests its handle. In manual mode the
		/// modem is disconnected first, then lineDrop runs with a wait of up to 6 seconds. After
		/// that the port is closed, and the call and line are released and zeroed so
		/// CheckProperties and the property setters accept a new call. Disconnected is queued to a
		/// thread pool item with _DisconnectMode, unless _HideOnDisconnected is set. Exceptions are
		/// logged through _port and rethrown.
		/// </summary>
		private TapiReply HangupPrim () {
			bool entered = false;
			try {
				AddDebugEntry(DebugLogSubType.Verbose, "HangupPrim");
				if (_hangingUp) {
				  // A nested or concurrent call returns here without touching the call, and also
				  // without clearing the flag in finally.
				  return TapiReply.ReEntrance;
				}
				_hangingUp = true;
				entered = true;
				AddDebugEntry(DebugLogSubType.Hangup);
				TapiReply reply = TapiReply.OK;
				if (_ManualMode != ManualMode.None) {
					reply = ManualHangup();
				}
				AddDebugEntry(DebugLogSubType.Verbose, "CallState={0}", _callState);
				if (asyncResetEvent == null)
					asyncResetEvent = new ResetEvent(false, false);
				else
					asyncResetEvent.Reset();
				_requestId = DLLImports.lineDrop(_call, null, 0);
				AddDebugEntry(DebugLogSubType.Verbose, _call.ToInt32(), "lineDrop={0}", (TapiReply)_requestId);
				if (_requestId > 0) {
					reply = (TapiReply)(asyncResetEvent.WaitOne(6000) ? 0 : -1);
				}
				CloseComPort();
				if (_call != IntPtr.Zero) {
					int deallocateStatus = DLLImports.lineDeallocateCall(_call);
					AddDebugEntry(DebugLogSubType.Verbose, "lineDeallocateCall({0})={1}", _call, (TapiReply)deallocateStatus);
					_call = IntPtr.Zero;
				}
				if (_line != IntPtr.Zero) {
					int closeStatus = DLLImports.lineClose(_line);
					AddDebugEntry(DebugLogSubType.Verbose, "lineClose({0})={1}", _line, (TapiReply)closeStatus);
					_line = IntPtr.Zero;
				}
				if (!_HideOnDisconnected) {
					AsyncInvoke("OnDisconnected", new object[] {_DisconnectMode});
				}
				// -1 from a 6-second lineDrop timeout is returned unchanged; positive values
				// become OK.
				return ((int)reply > 0) ? TapiReply.OK : reply;
        } catch (Exception e) {
          _port.LogException("TapiDevice.Hangup exception", e, DebugLogType.Tapi);
          throw;
        } finally {
          // This is an attempt to keep the finalizer from corrupting the TransPort.log file.
          GC.KeepAlive(this);
          // Cleared by the call that set it, even when an exception is thrown, so later hangups
          // are not refused as re-entrant.
          if (entered)
            _hangingUp = false;
        }
		}

		/// <summary>
		/// Checks run in this order: no call may be active, a device must resolve, and a port must
		/// be set. GetSelectedDevice handlers get one chance to supply the device name.
		/// </summary>
		private void CheckProperties() {
			if (_call != IntPtr.Zero)
				throw new TapiException(ErrorCodes.AlreadyOpen);
			if (GetSelectedLine() == -1) {
				OnGetSelectedDevice();
				if (GetSelectedLine() == -1) {
					// An empty name and a name with no matching device produce different error
					// codes.
					if (SelectedDevice == null || SelectedDevice.Length == 0)
						throw new TapiException(ErrorCodes.NoTapiDevice);
					throw new TapiException(ErrorCodes.SelectedDeviceNotFound);
				}
			}
			if (_port == null)
				throw new TapiException(ErrorCodes.NoPort);
			// Cleared so the next manual call runs the modem init again, and so each call reports
			// its own disconnect reason and caller id.
			_ManualInitialized = false;
			_DisconnectMode = LineDisconnectMode.Normal;
			_callerIDName = _callerIDNumber = "";
		}

		/// <summary>
		/// All TAPI log entries go to the port's log under DebugLogType.Tapi; without a port, these
		/// overloads log nothing.
		/// </summary>
		protected void AddDebugEntry(DebugLogSubType subType) {
			if (_port != null) 
				_port.Log.AddDebugEntry(DebugLogType.Tapi, subType);
		}
		protected void AddDebugEntry(DebugLogSubType subType, int data) {
			if (_port != null)
				_port.Log.AddDebugEntry(DebugLogType.Tapi, subType, data);
		}
		protected void AddDebugEntry(DebugLogSubType subType, string s) {
			if (_port != null)
				_port.Log.AddDebugEntry(DebugLogType.Tapi, subType, s);
		}
		protected void AddDebugEntry(DebugLogSubType subType, string s, params object[] args) {
			if (_port != null)
				_port.Log.AddDebugEntry(DebugLogType.Tapi, subType, s, args);
		}

		protected void AddDebugEntry(DebugLogSubType subType, int data, string s, params object[] args) {
			if (_port != null)
				_port.Log.AddDebugEntry(DebugLogType.Tapi, subType, data, s, args);
		}

		private void AsyncInvoke(string methodName) {
			AsyncInvoke(methodName, null);
		}
		/// <summary>
		/// The method is looked up by name in InvokeInfo and run on a thread pool item. Thread pool
		/// items have no ordering guarantee, so two messages queued back to back can run at the
		/// same time or out of order.
		/// </summary>
		private void AsyncInvoke(string methodName, object[] parameters) {
			WaitCallback del = new WaitCallback(AsyncInvokeWorkItem);
			InvokeInfo ii = new InvokeInfo(methodName, parameters);
			ThreadPool.QueueUserWorkItem(del, ii);
		}

		/// <summary>
		/// Parameters are logged through ToString before the call. A TargetInvocationException is
		/// unwrapped, and its inner exception is rethrown on the thread pool thread.
		/// </summary>
		private void AsyncInvokeWorkItem(object stateInfo) {
			InvokeInfo ii = (InvokeInfo)stateInfo;
			try {
				AddDebugEntry(DebugLogSubType.Verbose, "AsyncWorkItem: {0}", ii.MethodInfo.Name);
				if (ii.Parameters != null && ii.Parameters.Length > 0) {
					string sParams = "";
					foreach (object param in ii.Parameters) 
						sParams += param.ToString() + ",";
					AddDebugEntry(DebugLogSubType.Verbose, "--{0}", sParams);
				}
				ii.MethodInfo.Invoke(this, ii.Parameters); 
			}
			catch (TargetInvocationException tie) {
				AddDebugEntry(DebugLogSubType.Warning, "AsyncWorkItem error: {0}", tie.InnerException.Message);
				throw (tie.InnerException); 
			}
		}

		/// <summary>
		/// Raises DTR and RTS, then sends ATQ0V1 so the modem answers with word result codes that
		/// the OK/ERROR and call regexes can match. Each '|' piece of ModemInit is sent next, with
		/// AT added when missing: "ATZ|E0" sends "ATZ\r" and then "ATE0\r". ERROR or a 10-second
		/// timeout on any command returns InvalidModemInit. Only then does the manual dial or
		/// answer start.
		/// </summary>
		private TapiReply InitModem () {
			if (_ManualInitialized)
				return TapiReply.OK;
			_ManualInitialized = true;
			SetupPacketHandler();
			// Trap modem event when modem says OK.
			_port.Dtr = true;
			_port.Rts = true;
			bool modemOk = SendAndWait(10000, "ATQ0V1\r", @"((?<OK>OK)|(?<ERROR>ERROR))\r\n");
			if (!modemOk) 
				return TapiReply.InvalidModemInit;
			string [] modemCommands = _ModemInit.Split('|');
			string line = "";
			for (int i=0; i<modemCommands.Length; i++) {
				line = modemCommands[i] + '\r';
				if (!line.ToUpper().StartsWith("AT"))
					line = "AT" + line;
				modemOk = SendAndWait(10000, line, @"((?<OK>OK)|(?<ERROR>ERROR))\r\n");
				if (!modemOk) 
					return TapiReply.InvalidModemInit;
			}
			return _ManualMode == ManualMode.Dial 
				? ManualDial() 
				: ManualAnswer();
		}

		/// <summary>
		/// The response packet is registered once and stays registered until RemovePacketHandler
		/// clears it. Dialing and Proceeding states are synthesized so the manual path raises the
		/// same events as TAPI. CR and LF are removed from the number so only one command line is
		/// sent. OK is returned right away; the outcome arrives later through
		/// _port_DataPacketMatch.
		/// </summary>
		private TapiReply ManualDial() {
			if (_ConnectPacket == 0)
				_ConnectPacket = _port.DataPacket.Packets.Add(modemResponseExpression, true);
			OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Dialing, 0, 0));
			string dialNumber = _PhoneNumber == null ? null : _PhoneNumber.Replace("\r", string.Empty).Replace("\n", string.Empty);
			_port.Put(string.Format("ATDT{0}\r", dialNumber));
			OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Proceeding, 0, 0));
			return TapiReply.OK;
		}

		/// <summary>
		/// Registers a new ring and caller ID packet each time; the call is answered later from
		/// _port_DataPacketMatch once enough rings arrive.
		/// </summary>
		private TapiReply ManualAnswer() {
			_ConnectPacket = _port.DataPacket.Packets.Add(modemAnswerResponse, true);
			return TapiReply.OK;
		}
		
		/// <summary>
		/// When carrier is present, dropping DTR should make the modem hang up. DCD is polled every
		/// 100 ms, and the loop breaks on the 22nd check (count 21 &gt; 20), about 2.2 seconds. If
		/// carrier remains, the escape sequence and ATH are sent, each with a 5-second wait for OK
		/// or CARRIER. The port is closed in every case.
		/// </summary>
		private TapiReply ManualHangup() {
			if (_port.Dcd) {
				_hangingUp = true;
				_port.Dtr = false;
				int count = 0;
				while (_port.Dcd) {
					Thread.Sleep(100);
					if (count++ > 20)
						break;
				}
				if (_port.Dcd) {
					SetupPacketHandler();
					bool modemOk = SendAndWait(5000, "+++", "OK|CARRIER");
					if (modemOk)
						modemOk = SendAndWait(5000, "ATH\r", "OK|CARRIER");
					RemovePacketHandler();
				}
			}
			CloseComPort();
			return TapiReply.OK;
		}
		
		private void SetupPacketHandler() {
			if (!_PacketMatchHandlerInstalled) {
				_port.DataPacketMatch += new DataMatchEventHandler(_port_DataPacketMatch);
				_PacketMatchHandlerInstalled = true;
			}
		}

		/// <summary>
		/// Also removes the response packet and resets its handle to zero, so the next ManualDial
		/// registers a new one.
		/// </summary>
		private void RemovePacketHandler() {
			_port.DataPacket.Packets.RemoveSafely(_ConnectPacket);
			_ConnectPacket = 0;
			if (_PacketMatchHandlerInstalled) {
				_port.DataPacketMatch -= new DataMatchEventHandler(_port_DataPacketMatch);
				_PacketMatchHandlerInstalled = false;
			}
		}

		/// <summary>
		/// In manual mode, device state messages are only forwarded; answering is handled by the
		/// ring logic in _port_DataPacketMatch.
		/// </summary>
		private void DoManualLineLineDevState (LineMessage message) {
			AddDebugEntry(DebugLogSubType.Verbose, message.DeviceHandle.ToInt32(), "LineDevState {0}, {1}, {2}", (LineDevState)message.Param1, message.Param2, message.Param3);
			AddDebugEntry(DebugLogSubType.Event, "TapiCallback");
			if (TapiCallback != null)
				TapiCallback(this, new TapiCallbackEventArgs(message));
		}

		/// <summary>
		/// The first Connected comes from TAPI when the passthrough line opens.
		/// _connectionEstablished is still false then, so the port is opened and the modem
		/// initialized, and the method returns without raising CallStateChanged. The second
		/// Connected is synthesized when the modem reports CONNECT, after _connectionEstablished
		/// was set, and it raises Connected.
		/// </summary>
		private void DoManualLineCallState (LineMessage message) {
			AddDebugEntry(DebugLogSubType.Verbose, message.DeviceHandle.ToInt32(), "Manual LineCallState {0}, {1}, {2}", (LineCallState)message.Param1, message.Param2, message.Param3);
			_callState = (LineCallState)message.Param1;
			switch ((LineCallState)message.Param1) {
				case LineCallState.Connected:
					if (!_connectionEstablished) {
						OpenComPort();
						TapiReply reply = InitModem();
						// A failed init hangs up with Disconnected hidden, then reports
						// InvalidModemInit itself instead of the recorded disconnect mode.
						if (reply != TapiReply.OK) {
							_HideOnDisconnected = true;
							HangupPrim();
							_HideOnDisconnected = false;
							OnDisconnected(LineDisconnectMode.InvalidModemInit);
						}
						return;
					}
					else {
						OnConnected();
					}
					break;
				case LineCallState.Disconnected:
					_DisconnectMode = (LineDisconnectMode)message.Param2;
					AddDebugEntry(DebugLogSubType.Info, "DisconnectMode:{0}", _DisconnectMode);
					AddDebugEntry(DebugLogSubType.Info, "CallState:{0}", _callState);
					if (!_hangingUp) {
						BeginHangup();
					}
					break;
			}
			OnCallStateChanged(message);

			AddDebugEntry(DebugLogSubType.Event, "TapiCallback");
			if (TapiCallback != null)
				TapiCallback(this, new TapiCallbackEventArgs(message));
		}

		/// <summary>
		/// Runs for every packet match on the port. A match on the config packet completes
		/// SendAndWait, succeeding unless the ERROR group matched. A match on the connect packet is
		/// decoded by named groups; a group missing from the active expression reads as unmatched
		/// with length 0, so one handler serves both response regexes.
		/// </summary>
		private void _port_DataPacketMatch(object sender, DataMatchEventArgs e) {
			if (e.Handle == _ConfigPacket) {
				_ConfigResponse = e.Match.Groups["ERROR"].Length == 0;
				if (_ConfigResetEvent != null)
					_ConfigResetEvent.Set();
			}
			if (e.Handle == _ConnectPacket) {
				if (e.Match.Groups["Connect"].Length > 0) {
					// A DCD watcher is installed once, so a later carrier loss triggers a hangup.
					if (!_ModemStatusChangeHandlerInstalled) {
						_port.ModemStatusChange += new ModemStatusEventHandler(_port_ModemStatusChange);
						_ModemStatusChangeHandlerInstalled = true;
					}
					_connectionEstablished = true;
					OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Connected, 0, 0));
				}
				if (e.Match.Groups["Busy"].Length > 0) {
					OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Disconnected, (int)LineDisconnectMode.Busy, 0));
				}
				if (e.Match.Groups["Fail"].Length > 0) {
					OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Disconnected, (int)LineDisconnectMode.NoAnswer, 0));
				}
				if (e.Match.Groups["Dialtone"].Length > 0) {
					OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Disconnected, (int)LineDisconnectMode.NoDialtone, 0));
				}
				// Example with AnswerOnRing 2: the first ring raises Offering and Ringing(1); the
				// second raises Ringing(2) and Accepted, switches this packet to the dial response
				// regex so the coming CONNECT is recognized, and sends ATA.
				if (e.Match.Groups["Ring"].Length > 0) {
					if (DateTime.Now.Subtract(_LastRingTime) > TimeSpan.FromSeconds(30))
						_RingCount = 0;
					_LastRingTime = DateTime.Now;
					if (_RingCount == 0)
						OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Offering, 0, 0));
					_RingCount++;
					OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineLineDevState, (int)LineDevState.Ringing, 1, _RingCount));
					if (_answerOnRing > 0 && _RingCount >= _answerOnRing) {
						OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Accepted, 0, 0));
						e.Packet.Expression = modemResponseExpression;
						e.Packet.Enabled = true;
			    	_port.Put("ATA\r");
					}
					return;
				}
				// Number and Name arrive as separate lines, so each event pairs the new part with
				// the stored other part.
				if (e.Match.Groups["Number"].Length > 0) {
					OnCallerId(LineCallPartyId.Address, e.Match.Groups["Number"].Value, _callerIDName);
					return;
				}
				if (e.Match.Groups["Name"].Length > 0) {
					OnCallerId(LineCallPartyId.Name, _callerIDNumber, e.Match.Groups["Name"].Value);
					return;
				}
				// If we reach here, then we must have received an error from the modem.
				RemovePacketHandler();
			}
		}

		/// <summary>
		/// Only a change of DCD to low leads to a hangup; a change to high is ignored.
		/// </summary>
		private void _port_ModemStatusChange(object sender, ModemStatusEventArgs e) {
			// Watch for the DCD dropping.
			ModemStatus modemEventType = e.DeltaModemStatus;
			if (modemEventType.Dcd) {
				// The modem has gone to an idle state.  This would probably 
				// happen because the connection has terminated.
				if (!e.CurrentModemStatus.Dcd) {
					AddDebugEntry(DebugLogSubType.Verbose, "Hangup due to DCD drop");
					// Not on this thread: the hangup closes the port, whose dispatcher raised this.
					BeginHangup();
				}
			}
		}

		/// <summary>
		/// The packet is registered before the command is written, so a quick reply is not missed.
		/// The result stays false on timeout; for example, "OK\r\n" returns true and "ERROR\r\n"
		/// returns false. The packet is removed afterward so later replies do not match it.
		/// </summary>
		private bool SendAndWait(int timeout, string output, string expression) {
			_ConfigResponse = false;
			_ConfigPacket = _port.DataPacket.Packets.Add(expression, true);
			_ConfigResetEvent = new ResetEvent(false, false);
			_port.Put(output);
			if (!_ConfigResetEvent.WaitOne(timeout)) {
				AddDebugEntry(DebugLogSubType.Verbose, "Timeout");
			}
			_port.DataPacket.Packets.Remove(_ConfigPacket);
			_ConfigResetEvent.Dispose();
			return _ConfigResponse;
		}

		#region Events
		/// <summary>
		/// These events are raised on worker threads: thread pool items, or whichever thread raises
		/// the port's DataPacketMatch event, never the thread that called Dial or Answer.
		/// </summary>
		public event ConnectedEventHandler Connected;
		public event DisconnectedEventHandler Disconnected;
		public event CallStateChangedEventHandler CallStateChanged;
		public event TapiCallbackEventHandler TapiCallback;
		public event CallInfoChangedEventHandler CallInfoChanged;
		public event CallerIdReceivedEventHandler CallerIdReceived;
		public event TapiDevicesChangedEventHandler TapiDevicesChanged;
		public event GetSelectedDeviceEventHandler GetSelectedDevice;
		
		/// <summary>
		/// The flag and the notification event are set before the handlers run, so a waiter is
		/// released even when a handler throws; the handler's exception is logged and rethrown.
		/// </summary>
		protected virtual void OnConnected() {
			_connectionEstablished = true;
			if (_UserNotificationEvent != null)
				_UserNotificationEvent.Set();
			AddDebugEntry(DebugLogSubType.Event, "Connected");
			if (Connected != null) {
				try {
					Connected(this, new EventArgs());
				}
				catch (Exception e) {
					AddDebugEntry(DebugLogSubType.Warning, "Exception {0} from Connected", e.GetType().Name); 
					AddDebugEntry(DebugLogSubType.Error, e.ToString()); 
					throw (e); 
				}
			}
		}
		
		/// <summary>
		/// The finally block adds an end entry and writes the port log even when a handler throws,
		/// so it needs a non-null port.
		/// </summary>
		protected virtual void OnDisconnected(LineDisconnectMode reason) {
			_connectionEstablished = false;
			if (_UserNotificationEvent != null)
				_UserNotificationEvent.Set();
			AddDebugEntry(DebugLogSubType.Event, "Disconnected");
			try {
				if (Disconnected != null) {
					try {
						Disconnected(this, new DisconnectedEventArgs(reason));
					}
					catch (Exception e) {
						AddDebugEntry(DebugLogSubType.Warning, "Exception {0} from Disconnected", e.GetType().Name); 
						AddDebugEntry(DebugLogSubType.Error, e.ToString()); 
						throw (e); 
					}
				}
			}
			finally {
				// Write TransPort.log on Disconnect
				_port.Log.AddDebugEntry(DebugLogType.End);
				_port.Log.WriteLog();
			}
		}

		protected virtual void OnCallStateChanged(LineMessage message) {
			AddDebugEntry(DebugLogSubType.Event, "CallStateChanged");
			if (CallStateChanged != null) {
				try {
					CallStateChangedEventArgs e = new CallStateChangedEventArgs((LineCallState)message.Param1, message.Param2, message.Param3);
					CallStateChanged(this, e); 
				}
				catch (Exception e) {
					AddDebugEntry(DebugLogSubType.Warning, "Exception {0} from CallStateChanged", e.GetType().Name); 
					AddDebugEntry(DebugLogSubType.Error, e.ToString()); 
					throw (e); 
				}
			}
		}

		/// <summary>
		/// The device list is refreshed on create and remove messages, even in design mode. In
		/// manual mode only call state and device state messages are handled, and those handlers
		/// raise TapiCallback themselves; other messages are dropped. In TAPI mode, caller ID
		/// changes fetch the current call's info, LineClose hangs up synchronously, and most other
		/// messages are only logged. TapiCallback is then raised for every message.
		/// </summary>
		protected virtual void OnTapiCallback(LineMessage message) {
			if (message.Message == LineCallbackMessage.LineCreate ||
				  message.Message == LineCallbackMessage.LineRemove)
				EnumerateTapiDevices();
			if (DesignMode)
				return;
			if (_ManualMode != ManualMode.None) {
				if (message.Message == LineCallbackMessage.LineCallState)
					DoManualLineCallState(message);
				if (message.Message == LineCallbackMessage.LineLineDevState)
					DoManualLineLineDevState(message);
				return;
			}
			switch (message.Message) {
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
					if (message.Param1 == (int)LineCallInfoStates.CallerId) {
						CallInfo callInfo = GetCallInfo();
						if (callInfo != null)
							OnCallerId(callInfo.CallerIdFlags, callInfo.CallerIdNumber, callInfo.CallerIdName);
					}
					DoLineCallInfo((LineCallInfoStates)message.Param1);
					break;
				case LineCallbackMessage.LineCallState:
					DoLineCallState(message);
					break;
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
			AddDebugEntry(DebugLogSubType.Event, "TapiCallback");
			if (TapiCallback != null) {
				try {
					TapiCallback(this, new TapiCallbackEventArgs(message));
				}
				catch (Exception e) {
					AddDebugEntry(DebugLogSubType.Warning, "Exception {0} from TapiCallback", e.GetType().Name); 
					AddDebugEntry(DebugLogSubType.Error, e.ToString()); 
					throw (e); 
				}
			}
		}

		/// <summary>
		/// The values are stored before handlers run, so CallerIDName and CallerIDNumber already
		/// hold them inside a handler.
		/// </summary>
		protected virtual void OnCallerId(LineCallPartyId callFlags, string callerIdNumber, string callerIdName) {
			AddDebugEntry(DebugLogSubType.Event, "CallerIdReceived");
			_callerIDName = callerIdName;
			_callerIDNumber = callerIdNumber;
			if (CallerIdReceived != null) {
				try {
					CallerIdReceived(this, new CallerIdReceivedEventArgs(callFlags, callerIdNumber, callerIdName));
				}
				catch (Exception e) {
					AddDebugEntry(DebugLogSubType.Warning, "Exception {0} from CallerIdReceived", e.GetType().Name); 
					AddDebugEntry(DebugLogSubType.Error, e.ToString()); 
					throw (e); 
				}
			}
		}

		protected virtual void OnTapiDevicesChanged() {
			AddDebugEntry(DebugLogSubType.Event, "TapiDevicesChanged");
			if (TapiDevicesChanged != null) {
				try {
					TapiDevicesChanged(this, new EventArgs());
				}
				catch (Exception e) {
					AddDebugEntry(DebugLogSubType.Warning, "Exception {0} from TapiDevicesChanged", e.GetType().Name); 
					AddDebugEntry(DebugLogSubType.Error, e.ToString()); 
					throw (e); 
				}
			}
		}

		#endregion

		/// <summary>
		/// Resolves the method by name among non-public instance methods, which covers the
		/// protected OnTapiCallback and OnDisconnected. Those names must stay unique, since
		/// GetMethod throws AmbiguousMatchException when a name is overloaded.
		/// </summary>
		private class InvokeInfo {
			internal MethodInfo _MethodInfo;
			internal object[] _Parameters;
			public InvokeInfo(string methodName, object[] parameters) {
				// Note that this is only a 'soft' binding to the method name.  Changes to this class 
				// and methods accessed as a 'safe'l callbacck will need to be made in conjunction.
				_MethodInfo = typeof(TapiDevice).GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic);
				_Parameters = parameters;
			}
			public MethodInfo MethodInfo {get {return _MethodInfo;}}
			public object[] Parameters {get {return _Parameters;}}
		}

		#region Action Methods
		/// <summary>
		/// With a non-empty ModemInit, only a passthrough line is opened here; the number is kept
		/// in PhoneNumber and dialed after Connected runs InitModem. Otherwise TAPI dials directly.
		/// An OK result means the request was accepted; the connection itself is reported through
		/// Connected.
		/// </summary>
		public TapiReply Dial (string phoneNumber) {
			CheckProperties();
			_PhoneNumber = phoneNumber;
			_ManualMode = _ModemInit.Length > 0 
				? ManualMode.Dial
				: ManualMode.None;
			AddDebugEntry(DebugLogSubType.Verbose, "ManualMode={0}", _ManualMode);
			if (_ManualMode == ManualMode.Dial) 
				return ConfigAndOpen();
			return DialPrim(phoneNumber, false);
		}

		/// <summary>
		/// On success the event is stored and reset, and later signaled on connect or disconnect;
		/// on failure it is signaled at once so a waiter does not block.
		/// </summary>
		public TapiReply Dial (string phoneNumber, AutoResetEvent notifyEvent) {
			TapiReply reply = Dial(phoneNumber);
			if (reply == TapiReply.OK) {
				_UserNotificationEvent = notifyEvent;
				_UserNotificationEvent.Reset();
			}
			else
				notifyEvent.Set();
			return reply;
		}

		/// <summary>
		/// In TAPI mode this only opens the line with owner privileges and sets the ring threshold;
		/// Offering and Ringing messages then accept and answer the call. With ModemInit set, a
		/// passthrough line is opened and the modem waits for RING.
		/// </summary>
		public TapiReply Answer (int numRings) {
			CheckProperties();
			AddDebugEntry(DebugLogSubType.Answer, numRings);
			_answerOnRing = numRings;
			_ManualMode = _ModemInit.Length > 0 
				? ManualMode.Answer
				: ManualMode.None;
			if (_ManualMode == ManualMode.Answer) 
				return ConfigAndOpen();
			int result = GetLine(false);
			if (result < 0) {
				AddDebugEntry(DebugLogSubType.Verbose, "GetLine={0}", (TapiReply)result);
				return (TapiReply)result;
			}
			return TapiReply.OK;
		}

		public TapiReply Answer (int numRings, AutoResetEvent notifyEvent) {
			TapiReply reply = Answer(numRings);
			if (reply == TapiReply.OK) {
				_UserNotificationEvent = notifyEvent;
				_UserNotificationEvent.Reset();
			}
			else
				notifyEvent.Set();
			return reply;
		}

		/// <summary>
		/// Runs HangupPrim on the caller's thread; BeginHangup runs it on a thread pool item and
		/// passes its TapiReply to the async callback.
		/// </summary>
		public TapiReply Hangup () {
			AddDebugEntry(DebugLogSubType.Hangup, "Hangup called");
			return HangupPrim();
		}
		public IAsyncResult BeginHangup() {return BeginHangup(null, null);}
		public IAsyncResult BeginHangup(AsyncCallback asyncCallback, Object stateObject) {
			AsyncRequest request = new HangupAsyncRequest(this, asyncCallback, stateObject);
			ThreadPool.QueueUserWorkItem(new WaitCallback(request.ExecuteO));
			return request;
		}
		private class HangupAsyncRequest : AsyncRequest {
			public HangupAsyncRequest(TapiDevice owner, AsyncCallback asyncCallback, object stateObject) : base(owner, asyncCallback, stateObject) {}
			public override void Execute() {
				InvokeCallback(true, ((TapiDevice)Owner).HangupPrim());
			}
			public override void ExecuteO(object o) {Execute();}
		}

		/// <summary>
		/// Forces data modem media and opens a passthrough call with an empty number. Because it
		/// calls CheckProperties again, it also clears per-call state when Dial or Answer reach it.
		/// </summary>
		public TapiReply ConfigAndOpen() {
			CheckProperties();
			AddDebugEntry(DebugLogSubType.Config_Open);
			_enableVoice = false;
			return DialPrim(string.Empty, true);
		}
		#endregion

		public CallInfo GetCallInfo() {return GetCallInfo(_call);}
		/// <summary>
		/// The buffer has only the fixed structure size, and null is returned on any reply other
		/// than OK.
		/// </summary>
		public CallInfo GetCallInfo(IntPtr call) {
			LINECALLINFO lineCallInfo = new LINECALLINFO();
			lineCallInfo.TotalSize = Marshal.SizeOf(lineCallInfo);
			IntPtr pLineCallInfo = IntPtr.Zero;
			try {
				pLineCallInfo = DLLImports.LocalAlloc(DLLImports.LPTR, Marshal.SizeOf(lineCallInfo));
				Marshal.StructureToPtr(lineCallInfo, pLineCallInfo, true);
				TapiReply reply = (TapiReply)DLLImports.lineGetCallInfo(call, pLineCallInfo);
				if (reply == TapiReply.OK) {
					lineCallInfo = (LINECALLINFO)Marshal.PtrToStructure(pLineCallInfo, typeof(LINECALLINFO));
					return new CallInfo(lineCallInfo);
				}
			}
			finally {
				if (pLineCallInfo != IntPtr.Zero) {
					DLLImports.LocalFree(pLineCallInfo);
					pLineCallInfo = IntPtr.Zero;
				}
			}
			return null;
		}
	}
}
