/*
 * Wraps a Windows TAPI line device as a designer component that places and answers data calls and
 * hands the resulting comm handle to a ComPort. Construction initializes TAPI in
 * event-notification mode, starts the event thread and lists usable devices. Dial and Answer first
 * pass CheckProperties. With an empty ModemInit the call runs fully under TAPI (DialPrim or
 * GetLine, then DoLineCallState and DoLineDevState). With a non-empty ModemInit a passthrough call
 * is opened and the modem is driven with AT commands; its text replies are matched by regex
 * packets and turned into synthetic LineMessages fed back through OnTapiCallback. HangupPrim tears
 * a call down under the _hangingUp guard and is shared by every path.
 */
namespace DraraTix.TransPort
{
	using System;
	using System.Runtime.InteropServices;
	using System.Threading;
	using System.Windows.Forms;
	using System.ComponentModel;
	using System.ComponentModel.Design;
	using System.Security;
	using System.Reflection;

	using DraraTix.TransPort.Structs;

	[Serializable]
	[DefaultEvent("CallStateChanged")]
	public partial class TapiDevice : TransPortBaseComponent //Component
	{
		#region Private Constants
		// TAPI version constants
		private const uint _tapiLoVersion=0x00010003;
		/// <summary>
		/// EnumerateTapiDevices passes this value as both the lowest and highest version to
		/// negotiate, so only devices that accept exactly this version are listed.
		/// </summary>
		private const uint _tapiHiVersion=0x00020002;

		// Expression used to parse modem responses on Manual DIAL
		private const string modemResponseExpression = @"(?<Connect>CONNECT.*)\r|(?<Busy>BUSY.*\r)|(?<Fail>NO.*(ANSWER|CARRIER).*)\r|(?<Dialtone>NO.*DIAL.*TONE).*\r";
		// Expression used to parse modem IDs on Manual ANSWER
		private const string modemAnswerResponse = @"(?<Ring>RING).*\r|NMBR(?<Number>.*)\r|NAME(?<Name>.*)\r";
		#endregion

		/// <summary>
		/// Construction calls into TAPI, so it throws TapiException when lineInitializeEx fails,
		/// even for an instance created by the designer.
		/// </summary>
		public TapiDevice()
		{
			// Create new object
			InitializeComponent();
			InitFields();
		}

		/// <summary>
		/// StartTapi must run first: EnumerateTapiDevices loops over _numDevices and queries
		/// _lineApp, both set by lineInitializeEx.
		/// </summary>
		private void InitFields()
		{
			// Start TAPI
			StartTapi();

			// Fill TAPI devices collection
			EnumerateTapiDevices();
		}

		#region Protected Methods
		/// <summary>
		/// The managed path hangs up any active call and shuts down the TAPI application before the
		/// container is disposed; the finalizer path (disposing false) leaves TAPI alone.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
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

		#region Private Data Members
		private System.ComponentModel.Container components = null;
		private string _selectedDevice = null;
		/// <summary>
		/// Overwritten from Param1 of every LineCallState message, in both the TAPI and the manual
		/// handlers.
		/// </summary>
		private LineCallState _callState = (LineCallState)LineCallState.Idle;
		/// <summary>
		/// A non-empty value switches Dial and Answer into manual mode; the setter stores null as
		/// empty so the Length checks there never see null.
		/// </summary>
		private string _ModemInit = "";
		private ComPort _port = null;
		private ConfigurationPrecedence _ConfigPrecedence;
		/// <summary>
		/// Auto-answer fires when the ring count reaches this value; Int32.MaxValue is never
		/// reached, and zero or a negative value is excluded by the "&gt; 0" test.
		/// </summary>
		private int _answerOnRing = Int32.MaxValue;
		private string _callerIDName = "";
		private string _callerIDNumber = "";
		private string _PhoneNumber = "";
		/// <summary>
		/// Set by OnConnected and by the manual CONNECT match, cleared by OnDisconnected; in manual
		/// mode a false value on Connected means the passthrough line has just opened and the modem
		/// still needs initializing.
		/// </summary>
		private bool _connectionEstablished = false;
		private DeviceCollection _tapiDevices = new DeviceCollection();
		/// <summary>
		/// Counts manual-mode RING lines; it restarts at zero when more than 30 seconds pass
		/// between two rings.
		/// </summary>
		private int _RingCount = 0;
		private DateTime _LastRingTime = DateTime.Now;

		// TAPI Line variables
		private uint _numDevices=0;               //number of line devices
		/// <summary>
		/// Non-zero means TAPI is running; StartTapi and StopTapi use it as their guard.
		/// </summary>
		private IntPtr _lineApp = IntPtr.Zero;    //tapi application object
		private IntPtr _appHandle = IntPtr.Zero;  //the app handle
		private string _friendlyAppName = null;
		/// <summary>
		/// Passed in and out of lineInitializeEx, then overwritten by each lineNegotiateAPIVersion
		/// call in EnumerateTapiDevices; lineOpen and lineGetDevCaps use the current value.
		/// </summary>
		private uint _apiVersion = 0x00020000;
		/// <summary>
		/// Current call handle; while it is non-zero, Port and ModemInit cannot be changed and
		/// CheckProperties refuses a new Dial or Answer.
		/// </summary>
		private IntPtr _call = IntPtr.Zero;
		private IntPtr _line = IntPtr.Zero;
		private int _deviceId = -1;                   //TAPI device ID found in Tapi.ini

		// Synchronization events
		private ResetEvent asyncResetEvent = null;
		/// <summary>
		/// Holds the return of lineMakeCall or lineDrop: a positive value is a pending asynchronous
		/// request, zero or negative is the immediate reply.
		/// </summary>
		private int _requestId = 0;
		/// <summary>
		/// After a successful wait in DialPrim, any value here other than OK replaces the result
		/// returned to the caller.
		/// </summary>
		private int _asyncReply = unchecked((int)0x80000048);
		/// <summary>
		/// Chooses interactive-voice instead of data-modem media mode; while true, a Connected
		/// state does not open the ComPort. ConfigAndOpen forces it back to false.
		/// </summary>
		private bool _enableVoice = false;

		// Line state variables
		private bool _hangingUp = false;
		#endregion
	
		#region Thread objects
		// TAPI Event handler thread
		private Thread tapiEventThread=null;

		// Saving the event that can be reset, for which this thread waits
		private ResetEvent _tapiResetEvent=null;

		// Disconnect event - used for async connection establishment
		private ResetEvent _disconnectEvent=null;

		//'AsyncInvoke' event - used to call an method asynchronously
		private ResetEvent  _asyncInvokeResetEvent=null;

		// Notification event - used to signal to a consumer of this class that
		// a Dial or an Answer as completed or failed
		private AutoResetEvent _UserNotificationEvent = null;

		// Shut down the event thread
		private bool shutdown=true;
		/// <summary>
		/// Suppresses the OnDisconnected that HangupPrim queues, so a failed manual modem init can
		/// report its own reason instead.
		/// </summary>
		private bool _HideOnDisconnected = false;
		/// <summary>
		/// Taken from Param2 of a Disconnected call state and handed to OnDisconnected by
		/// HangupPrim.
		/// </summary>
		private LineDisconnectMode _DisconnectMode = LineDisconnectMode.Normal;
		#endregion

		#region Manual Mode Members
		/// <summary>
		/// None runs the whole call through TAPI; Dial and Answer open a passthrough line and talk
		/// to the modem directly.
		/// </summary>
		private enum ManualMode { None, Dial, Answer }
		private ManualMode _ManualMode = ManualMode.None;
		/// <summary>
		/// Handle of the DataPacket pattern that watches dial or ring responses; zero means none is
		/// registered.
		/// </summary>
		private int _ConnectPacket = 0;
		/// <summary>
		/// Handle of the short-lived pattern registered by SendAndWait; _port_DataPacketMatch
		/// compares incoming matches against it.
		/// </summary>
		private int _ConfigPacket = 0;
		private bool _ConfigResponse = false;
		private ResetEvent _ConfigResetEvent = null;
		/// <summary>
		/// These two flags keep the DataPacketMatch and ModemStatusChange handlers from being
		/// subscribed twice.
		/// </summary>
		private bool _PacketMatchHandlerInstalled = false;
		private bool _ModemStatusChangeHandlerInstalled = false;
		/// <summary>
		/// Makes InitModem run once per call; CheckProperties clears it before each new Dial,
		/// Answer or ConfigAndOpen.
		/// </summary>
		private bool _ManualInitialized = false;
		#endregion

		#region Public Properties
		/// <summary>
		/// Specifies the number of rings that occur before a call is answered.
		/// If the value is Int32.MaxValue, then no auto-answer will occur.
		/// This is the default value.
		/// </summary>
		[Browsable(false)]
		public int AnswerOnRing
		{
			get {return _answerOnRing;}
			set {_answerOnRing = value;}
		}

		[Category("TapiDevice")]
		[Description("Determines the TAPI device to use")]
		[Editor("DraraTix.TransPort.Design.SelectedDeviceEditor, TransPort.Design, Version=3.0.0.0, PublicKeyToken=4bc5eb9a373f42a1", typeof(System.Drawing.Design.UITypeEditor))]
		public string SelectedDevice
		{
			get {return _selectedDevice;}
			set
			{
				// Logs only when the value really changes.
				if(_selectedDevice != value)
				{
					_selectedDevice = value;
					AddDebugEntry(DebugLogSubType.SelectDevice, _selectedDevice);
				}
			}
		}

		/// <summary>
		/// When sited at design time with no Port yet, the first ComPort found in the same
		/// container is assigned automatically.
		/// </summary>
		[DesignOnly(true)]
		public override ISite Site
		{
			get
			{
				return base.Site;
			}
			set
			{
				base.Site = value;

				if(Site != null)
				{
					if(DesignMode)
					{
						if(Port == null)
						{
							foreach(Component comp in Site.Container.Components)
							{
								if(comp is ComPort)
								{
									Port = (ComPort)comp;
									break;
								}
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Holds a reference to a ComPort object that will be used by the TapiDevice
		/// during a call.  If there are no connections (i.e. incoming or outgoing calls)
		/// this property will not be set.
		/// </summary>
		[Category("TapiDevice")]
		[Description("A ComPort that will be used to communicate through the connection.")]
		public ComPort Port
		{
			get {return _port;}
			set
			{
				// The port cannot be swapped while a call handle exists.
				if(_call != IntPtr.Zero)
					throw new TapiException(ErrorCodes.AlreadyOpen);
				_port = value;
			}
		}

		/// <summary>
		/// The initialization string associated with the modem or null if the modem
		/// does not need any special initialization string.  This property is only valid
		/// when using a TAPI device that is NOT Microsoft Unimodem compatible.
		/// </summary>
		[Category("TapiDevice")]
		[DefaultValue("")]
		[Browsable(false)]
		[Description("A string used to initialize the modem before being used.")]
		public string ModemInit
		{
			get {return _ModemInit;}
			set
			{
				if(_call != IntPtr.Zero)
					throw new TapiException(ErrorCodes.AlreadyOpen);

				if(value == null)
				{
					_ModemInit = String.Empty;
					return;
				}
				// Up to two trailing CR or LF characters are stripped: "AT&F\r\n" becomes "AT&F",
				// while a third trailing character would remain. InitModem appends its own "\r".
				if(value.Length > 0)
				{
					_ModemInit = value;
					// Remove \r and \n from end
					if((_ModemInit.EndsWith("\r") || (_ModemInit.EndsWith("\n"))))
					{
						_ModemInit = _ModemInit.Remove(_ModemInit.Length - 1, 1);
					}
					if((_ModemInit.EndsWith("\r") || (_ModemInit.EndsWith("\n"))))
					{
						_ModemInit = _ModemInit.Remove(_ModemInit.Length - 1, 1);
					}
				}
				else
					_ModemInit = "";
			}
		}

		[Description("Determines whether the port is configured according to the TAPI settings or the ComPort property values.")]
		[DefaultValue(ConfigurationPrecedence.Tapi)]
		[Browsable(true)]
		[Category("TapiDevice")]
		public ConfigurationPrecedence ConfigPrecedence
		{
			get {return _ConfigPrecedence;}
			set {_ConfigPrecedence = value;}
		}


		/// <summary>
		/// Phone Number being dialed
		/// </summary>
		[Browsable(false)]
		public string PhoneNumber
		{
			get { return _PhoneNumber; }
		}

		/// <summary>
		/// Returns the last state recorded by a call-state message, not a fresh query to TAPI.
		/// </summary>
		public LineCallState CallState()
		{
			return _callState;
		}

		[Browsable(false)]
		public bool ConnectionEstablished
		{
			get {return _connectionEstablished;}
		}

		[Browsable(false)]
		public DeviceCollection TapiDevices
		{
			get {return _tapiDevices;}
		}

		/// <summary>
		/// Number of Rings seen since last Offering
		/// </summary>
		[Browsable(false)]
		public int RingCount
		{
			get {return _RingCount;}
		}

		/// <summary>
		/// Caller Name Identifcation String
		/// </summary>
		[Browsable(false)]
		public string CallerIDName
		{
			get {return _callerIDName;}
		}

		/// <summary>
		/// Caller Number Identification String
		/// </summary>
		[Browsable(false)]
		public string CallerIDNumber
		{
			get {return _callerIDNumber;}
		}
		#endregion

		#region TAPI Callback Handlers
		/// <summary>LINECALLBACK Method
		/// Triggers connected and disconnected events.
		/// </summary>
		private void DoLineCallState(LineMessage message)
		{
			AddDebugEntry(DebugLogSubType.Tapi, message.DeviceHandle.ToInt32(), "LineCallState {0}, {1}, {2}", (LineCallState)message.Param1, message.Param2, message.Param3);

			// Stored before the switch so handlers raised below already see the new state.
			_callState = (LineCallState)message.Param1;

			switch((LineCallState)message.Param1)
			{
				// Connected
				case LineCallState.Connected:
					AddDebugEntry(DebugLogSubType.Tapi, "Connected,_call={0},DeviceHandle={1}", _call, message.DeviceHandle);
					// An existing call handle is kept; the message's handle is adopted only when
					// none is held, as for an incoming call.
					if(_call == IntPtr.Zero)
					{
						_call = message.DeviceHandle;
					}
					// Voice calls and components without a port get no comm handle opened.
					if(!_enableVoice && _port != null)
						OpenComPort();
					OnConnected();
					break;

				// Disconnected
				case LineCallState.Disconnected:
					// For a Disconnected state TAPI carries the disconnect mode in Param2.
					_DisconnectMode = (LineDisconnectMode)message.Param2;
					AddDebugEntry(DebugLogSubType.Tapi, "DisconnectMode:{0}", _DisconnectMode);
					AddDebugEntry(DebugLogSubType.Tapi, "CallState:{0}", _callState);
					// If HangupPrim is already running it does the cleanup; otherwise the port is
					// closed here and HangupPrim is queued on the thread pool instead of being run
					// inline.
					if(!_hangingUp)
					{
						CloseComPort();
						BeginHangup();
					}
					break;

				// Accept/Reject
				case LineCallState.Offering:
					AddDebugEntry(DebugLogSubType.Tapi, "Offering,_call={0},DeviceHandle={1}", _call, message.DeviceHandle);
					GetCallInfo(message.DeviceHandle);
					// Offered calls are accepted at once; the handle is taken only when no call is
					// held.
					if(_call == IntPtr.Zero)
					{
						_call = message.DeviceHandle;
					}
					// Note: Since TransPort is intended to be single-call oriented,
					// we will simply ACCEPT all calls offered to us.
					// Modify the behavior of the class to handle
					// multiple calls (on the TapiDevice).
					DLLImports.lineAccept(_call, null, 0);
					break;

				case LineCallState.Busy:
					break;					
			}

			// Raised after the switch for every call state, including ones the switch ignores.
			OnCallStateChanged(message);
		}

		private void DoLineCallInfo(LineCallInfoStates callInfoState)
		{
			AddDebugEntry(DebugLogSubType.Tapi, "LineCallInfo {0}", callInfoState);
			AddDebugEntry(DebugLogSubType.Event, "LineCallInfo");

			// Forwards the raw call-info change flags to subscribers; caller ID extraction is done
			// in OnTapiCallback.
			if(CallInfoChanged != null)
			{
				CallInfoChanged(this, new CallInfoChangedEventArgs(callInfoState));
			}
		}


		/// <summary>LINECALLBACK Method
		/// Triggered when the Line device state is changed.
		/// </summary>
		private void DoLineDevState(LineMessage message)
		{
			// For LINE_LINEDEVSTATE, Param1 is the state, Param2 extra data and Param3 the ring
			// count.
			LineDevState state = (LineDevState)message.Param1;
			int data = message.Param2;
			int RingCount = message.Param3;

			AddDebugEntry(DebugLogSubType.Tapi, (int)message.DeviceHandle, "LineDevState {0}, {1}, {2}", state, data, RingCount);

			// With AnswerOnRing 3, rings 1 and 2 pass and ring 3 calls lineAnswer on _call. A line
			// that goes disconnected, into maintenance or out of service is torn down through
			// HangupPrim.
			switch (state)
			{
				// Answer
				case LineDevState.Ringing:
					// Check if we need to auto-answer, and if we reached specified ring count.
					if(_answerOnRing > 0 && RingCount >= _answerOnRing)
						DLLImports.lineAnswer(_call, null, 0);
					break;
				// Hangup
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

		#region TAPI specific code
		private void StartTapi()
		{
			//check if tapi is already opened
			if(_lineApp != IntPtr.Zero)
				return;

	        // Options 2 asks TAPI to signal an event handle instead of calling back; all three
	        // sizes are set to the structure size since no extra data follows it.
	        LINEINITIALIZEEXPARAMS l;
		    l=new LINEINITIALIZEEXPARAMS();

			uint size;
			size = (uint)Marshal.SizeOf(l);
			l.TotalSize = size;
			l.NeededSize = size;
			l.UsedSize = size;
			l.Event = IntPtr.Zero;
			l.Options = 2; // LINEINITIALIZEEXOPTION_USEEVENT

			TapiReply result = (TapiReply)DLLImports.lineInitializeEx(out _lineApp,
				new IntPtr(), new IntPtr(), _friendlyAppName,
				out _numDevices,ref _apiVersion, ref l);

			// One retry with explicit zero handles is made when the first call reports an invalid
			// parameter.
			if(result == TapiReply.InvalidParameter)
			{
				_appHandle = IntPtr.Zero;
				// try once more
				result = (TapiReply)DLLImports.lineInitializeEx(out _lineApp,
					_appHandle, IntPtr.Zero, _friendlyAppName, out _numDevices, ref _apiVersion, ref l);
			}

			// Clearing _lineApp on failure lets a later StartTapi try again and makes StopTapi
			// skip the shutdown.
			if(result != TapiReply.OK)
			{	
				_lineApp = IntPtr.Zero;
				throw new TapiException(ErrorCodes.TapiInitialize);
			}

			// Wrap the TAPI event object in a .NET wait handle
			_tapiResetEvent = new ResetEvent(true, false);
			// TAPI returns its event handle in l.Event; wrapping it lets the event thread wait on
			// it like any .NET wait handle.
			_tapiResetEvent.Handle = l.Event;
			
			_disconnectEvent = new ResetEvent(false, false);
			_asyncInvokeResetEvent=new ResetEvent(false,false);
			// Cleared before the thread starts so the thread does not see a stale shutdown
			// request.
			shutdown = false;
			StartTapiEventThread();
		}

		/// <summary>
		/// Creates and starts the event thread only while tapiEventThread is null; StopTapi does
		/// not clear that field.
		/// </summary>
		internal void StartTapiEventThread()
		{
			if (tapiEventThread==null)
			{
				tapiEventThread=new Thread(new ThreadStart(TapiEventThread));
				// Asynchronous I/O- these threads generally run at AboveNormal priority
				Platform.Threading.SetupThread(tapiEventThread,"TAPI event thread");

				tapiEventThread.Start();
			}

		}

		/// <summary>
		/// Order matters: an active call is hung up while the line app is still valid, then TAPI is
		/// shut down, and shutdown is set before _asyncInvokeResetEvent is signalled so anything
		/// woken by that signal already sees it.
		/// </summary>
		private void StopTapi()
		{
			//check if tapi is not already opened
			if(_lineApp == IntPtr.Zero)
				return;

			if(_call != IntPtr.Zero)
				HangupPrim();

			DLLImports.lineShutdown(_lineApp);

			shutdown = true;

			_asyncInvokeResetEvent.Set();

			_lineApp = IntPtr.Zero;
		}

		/// <summary>
		/// For each device ID from 0 to _numDevices-1, negotiates the version and, on success,
		/// reads LINEDEVCAPS into zeroed unmanaged memory and adds it under its ID. Devices whose
		/// negotiation or capability query fails are left out; TapiDevicesChanged is raised after
		/// every enumeration, even when nothing changed.
		/// </summary>
		private void EnumerateTapiDevices()
		{
			_tapiDevices.Clear();

			for (uint i = 0; i < _numDevices; i++)
			{
				LINEEXTENSIONID le = new LINEEXTENSIONID();
				TapiReply r = (TapiReply)DLLImports.lineNegotiateAPIVersion(_lineApp, i, _tapiHiVersion, _tapiHiVersion, out _apiVersion, out le);
				if (r == TapiReply.OK)
				{
					LINEDEVCAPS lineCaps = new LINEDEVCAPS();
					// Only the fixed part of the structure is allocated, and TotalSize tells TAPI
					// how much room it has.
					lineCaps.TotalSize = (uint)Marshal.SizeOf(lineCaps);

					IntPtr pLineCaps = IntPtr.Zero;
					try
					{
						pLineCaps = DLLImports.LocalAlloc(0x40 /* LPTR */, Marshal.SizeOf(lineCaps));
						Marshal.StructureToPtr(lineCaps, pLineCaps, true);
						r = (TapiReply)DLLImports.lineGetDevCaps(_lineApp, i, _apiVersion, 0, pLineCaps);
						if (r == TapiReply.OK)
						{
							// Returned something valid
							lineCaps = (LINEDEVCAPS)Marshal.PtrToStructure(pLineCaps, typeof(LINEDEVCAPS));
							_tapiDevices.Add(i, lineCaps);
						}
					}
					finally
					{
						// Clean up the unmanaged memory
						if (pLineCaps != IntPtr.Zero)
						{
							DLLImports.LocalFree(pLineCaps);
							pLineCaps = IntPtr.Zero;
						}
					}
				}
			}

			OnTapiDevicesChanged();
		}

		/// <summary>
		/// Returns the opened line handle as an int on success, or the negative TAPI error from
		/// lineOpen or lineSetStatusMessages; callers treat any value below zero as failure.
		/// CheckProperties has already confirmed that GetSelectedLine finds the device.
		/// </summary>
		private int GetLine(bool dialing)
		{
			//get the Device_ID from Tapi.ini to open the line
			LineMediaModes m = _enableVoice ? LineMediaModes.LINEMEDIAMODE_INTERACTIVEVOICE : LineMediaModes.LINEMEDIAMODE_DATAMODEM;
			_deviceId = GetSelectedLine();
			LineCallPrivilege p = (LineCallPrivilege)(dialing ? LineCallPrivilege.LINECALLPRIVILEGE_OWNER : LineCallPrivilege.LINECALLPRIVILEGE_OWNER);
			LINECALLPARAMS l = new LINECALLPARAMS();
			TapiReply action = (TapiReply)DLLImports.lineOpen(_lineApp,(uint)_deviceId,out _line, _apiVersion,0,IntPtr.Zero,p,m,l);

			if(action == TapiReply.OK)
			{
				// Request status messages
				action = (TapiReply)DLLImports.lineSetStatusMessages(_line, LineDevState.All, LINEADDRESSSTATE.All);
				if(action == TapiReply.OK)
					return _line.ToInt32();
			}
			// Return error status
			return (int)action;
		}

		/// <summary>
		/// Returns the Line index specified in SelectedDevice, or -1
		/// if the device was not found
		/// </summary>
		private int GetSelectedLine()
		{
			// Compares names with an exact, case-sensitive match; the first device with that name
			// wins, and a null or empty selection yields -1.
			if (_selectedDevice == null || _selectedDevice.Length == 0)
				return -1;
			int deviceId = -1;
			for(int i = 0; i < TapiDevices.Count; i++)
			{
				if(_selectedDevice == TapiDevices.Name(i))
				{
					deviceId = (int)TapiDevices[i].DeviceID;
					break;
				}
			}
			return deviceId;
		}


		/// <summary>
		///	This method is called when SelectedDevice is not valid.
		/// Note that it still calls the attached event handler even when
		/// the user is in design mode (called from DialPrim)
		/// </summary>
		/// <returns>true iff the value of SelectedDevice was changed.</returns>
		protected virtual bool OnGetSelectedDevice()
		{
			// The handler is expected to set SelectedDevice; the return value only tells whether
			// it did.
			if(GetSelectedDevice != null)
			{
				string oldDevice = _selectedDevice;
				AddDebugEntry(DebugLogSubType.Event, "GetSelectedDevice");
				GetSelectedDevice(this, EventArgs.Empty);
				return oldDevice != _selectedDevice;
			}
			return false;
		}

		/// <summary>
		/// Gets the call's comm handle from TAPI and opens the ComPort on it. With Tapi precedence
		/// the port's settings are read from the handle's DCB before opening; with ComPort
		/// precedence the port's own DCB is written after opening. In both cases
		/// WritePortProperties runs last.
		/// </summary>
		private void OpenComPort()
		{
			if(_port == null)
				throw new TapiException(ErrorCodes.NoPort);

			// Marks the port as owned by this call; CloseComPort clears the flag again.
			_port._OpenedByTapi = true;

			IntPtr cid = GetCid();

			if(_ConfigPrecedence == ConfigurationPrecedence.Tapi)
			{
				DCB portDCB = new DCB();
				DLLImports.GetCommState(cid, ref portDCB);
				_port.UpdateFromDCB(portDCB);
			}

			_port.OpenPort(cid);
			if(_ConfigPrecedence == ConfigurationPrecedence.ComPort)
				_port.SetDCB();
			AddDebugEntry(DebugLogSubType.Tapi, "ConfigPrecedence:{0}", _ConfigPrecedence);
			_port.WritePortProperties();
		}

		private void CloseComPort()
		{
			if(_port != null)
			{
				_port.Open = false;
				_port._OpenedByTapi = false;
			}
		}

		private IntPtr GetCid()
		{
			varString v = new varString();
			v.TotalSize = (uint)Marshal.SizeOf(v);
			// Asks for the "comm/datamodem" handle of this specific call (LINECALLSELECT_CALL),
			// returned inside a varString.
			TapiReply action = (TapiReply) DLLImports.lineGetID(_line, 0, _call, 4 /* LINECALLSELECT_CALL */, ref v, "comm/datamodem");

			if(action == TapiReply.OK)
			// process the result - retrieve the handle
			{
				byte[] result = new byte[Marshal.SizeOf(typeof(IntPtr))];
				// StringOffset counts from the start of the structure, but v.Data begins after the
				// header fields, so the header size (structure size minus Data length) is
				// subtracted; with a 12-byte header and StringOffset 24, the handle starts at
				// Data[12].
				int sizeOfMethodFields = Marshal.SizeOf(v) - v.Data.Length;
				Array.Copy(v.Data, (int)v.StringOffset - sizeOfMethodFields, result, 0,
					Marshal.SizeOf(typeof(IntPtr)));
				// Builds the value little-endian from the first four bytes: 0x10, 0x02, 0x00, 0x00
				// give 0x210, which is 528.
				int cid = result[0] | result[1]<<8 | result[2]<<16 | result[3]<<24;
				AddDebugEntry(DebugLogSubType.Tapi, "GetCid={0}", cid);
				return new IntPtr(cid);
			}
			else {
				AddDebugEntry(DebugLogSubType.Tapi, "GetCID failed: {0}", action);
				throw new TapiException(ErrorCodes.TapiInitialize);
			}
		}

		/// <summary>
		/// Opens the selected line, builds call parameters (passthrough or data bearer, voice or
		/// data-modem media, secure flag), copies them to unmanaged memory and calls lineMakeCall.
		/// A pending request is waited on for up to 6000 ms; any failure hangs up and releases the
		/// line. Returns OK or the TAPI error.
		/// </summary>
		private TapiReply DialPrim(string phoneNumber, bool passthrough)
		{
			if(passthrough)
				AddDebugEntry(DebugLogSubType.Dial, "Passthrough");
			else
				AddDebugEntry(DebugLogSubType.Dial, phoneNumber);

			// Cleared so that lineMakeCall's out parameter sets the handle of the new call.
			_call = IntPtr.Zero;

			// GetLine returns either a line handle or a negative error, which is passed straight
			// back to the caller.
			int deviceId = GetLine(true);
			if(deviceId < 0)
			{
				AddDebugEntry(DebugLogSubType.Tapi, "GetLine={0}", (TapiReply)deviceId);

				// Return error status
				return (TapiReply)deviceId;
			}

			LINECALLPARAMS callParams = new LINECALLPARAMS();
			callParams.TotalSize = (uint)Marshal.SizeOf(callParams);
			callParams.BearerMode = (uint)(passthrough ? LineBearerModes.LINEBEARERMODE_PASSTHROUGH : LineBearerModes.LINEBEARERMODE_DATA);
			callParams.MediaMode = (uint)(_enableVoice ? LineMediaModes.LINEMEDIAMODE_INTERACTIVEVOICE : LineMediaModes.LINEMEDIAMODE_DATAMODEM);
			callParams.CallParamFlags = (uint)LineCallParamFlags.LINECALLPARAMFLAGS_SECURE;
		    callParams.AddressMode=1;
		    callParams.AddressID=0;

			TapiReply result = TapiReply.OperationFailed;

			// Copy the call params into unmamaged memory
			IntPtr pCallParams = IntPtr.Zero;
			try
			{
				pCallParams = DLLImports.LocalAlloc(0x40 /* LPTR */, Marshal.SizeOf(callParams));
				// No old structure exists in the freshly allocated block, so nothing is deleted
				// first.
				Marshal.StructureToPtr(callParams, pCallParams, false);

				// Wait until we get any outstanding operation to complete
				if(asyncResetEvent == null)
					asyncResetEvent = new ResetEvent(false, false);
				else
					asyncResetEvent.Reset();

				// A positive return is a request ID whose outcome arrives later; zero counts as an
				// immediate OK and a negative value is the error itself.
				_requestId = DLLImports.lineMakeCall(_line,out _call,phoneNumber,0,pCallParams);
				AddDebugEntry(DebugLogSubType.Tapi, "lineMakeCall={0}", (TapiReply)_requestId);
				if(_requestId > 0)
					result = asyncResetEvent.WaitOne(6000) ? TapiReply.OK : TapiReply.TimedOut;
				else
					result = (TapiReply)_requestId;
				// On failure or timeout HangupPrim releases the call and line; on success a non-OK
				// asynchronous reply still becomes the result.
				if(result != TapiReply.OK)
					HangupPrim();
				else if(_asyncReply != (int)TapiReply.OK)
					result = (TapiReply)_asyncReply;
			}
			finally
			{
				// Clean up the unmanaged memory
				DLLImports.LocalFree(pCallParams);
			}

			// Collapses any remaining positive value to OK, so callers only see OK or an error.
			if(result > 0)
				result = TapiReply.OK;
			return result;
		}

		/// <summary>
		/// Tears down the current call in a fixed order: manual-mode modem hangup, lineDrop with a
		/// wait of up to 6000 ms, port close, lineDeallocateCall, lineClose, then a queued
		/// OnDisconnected. A second entry while _hangingUp is set returns ReEntrance at once, and
		/// only the call that set the flag clears it in finally.
		/// </summary>
		private TapiReply HangupPrim()
		{
			// Prevent re-entrance (i.e. from LineClose or LINE_DISCONNECT events)
			TapiReply result;
			bool entered = false;
			try
			{
				AddDebugEntry(DebugLogSubType.Verbose, "HangupPrim");
				if(_hangingUp)
				{
					return TapiReply.ReEntrance;
				}
				_hangingUp = true;
				entered = true;

				AddDebugEntry(DebugLogSubType.Hangup);

				result = TapiReply.OK;

				// First check if we are in manual mode
				if(_ManualMode != ManualMode.None)
				{
					result = ManualHangup();
				}
				AddDebugEntry(DebugLogSubType.Tapi, "CallState={0}", _callState);
				if(asyncResetEvent == null)
					asyncResetEvent = new ResetEvent(false, false);
				else
					asyncResetEvent.Reset();

				// A positive request ID is waited on; a negative return from lineDrop leaves the
				// earlier result in place.
				_requestId = DLLImports.lineDrop(_call,null,0);
				AddDebugEntry(DebugLogSubType.Tapi, _call.ToInt32(), "lineDrop={0}", (TapiReply)_requestId);
				if(_requestId > 0)
					result = asyncResetEvent.WaitOne(6000) ? TapiReply.OK : TapiReply.TimedOut;

				// Close COM port
				CloseComPort();

				// Deallocate call
				if(_call != IntPtr.Zero)
				{
					int r = DLLImports.lineDeallocateCall(_call);
					AddDebugEntry(DebugLogSubType.Tapi, "lineDeallocateCall({0})={1}", _call, (TapiReply)r);
					_call = IntPtr.Zero;
				}

				// Close line
				if(_line != IntPtr.Zero)
				{
					int r = DLLImports.lineClose(_line);
					AddDebugEntry(DebugLogSubType.Tapi, "lineClose({0})={1}", _line, (TapiReply)r);
					_line = IntPtr.Zero;
				}

				// Notify client
				if(!_HideOnDisconnected)
					AsyncInvoke("OnDisconnected", new object[1] {_DisconnectMode});

				// OnDisconnected has been queued to the thread pool unless _HideOnDisconnected is
				// set, so Disconnected can fire after this returns; positive results collapse to
				// OK.
				return (int)result > 0 ? TapiReply.OK : result;
			}
			catch(Exception e)
			{
				_port.LogException("TapiDevice.Hangup exception", e, DebugLogType.Tapi);
				throw;
			}
			finally
			{
				// Keeps the component reachable until the cleanup in this finally block is done.
				GC.KeepAlive(this);
				if(entered)
					_hangingUp = false;
			}
		}
		
		/// <summary>
		/// Precondition check shared by Dial, Answer and ConfigAndOpen: no call may be active, the
		/// selected device must resolve (the GetSelectedDevice handler gets one chance to fix it),
		/// and a port must be set. An empty selection and an unknown name raise different errors.
		/// </summary>
		private void CheckProperties()
		{
			// Check parameters
			if(_call != IntPtr.Zero)
				throw new TapiException(ErrorCodes.AlreadyOpen);
			if(GetSelectedLine() == -1)
			{
				OnGetSelectedDevice();
				if(GetSelectedLine() == -1)
				{
					if(SelectedDevice == null || SelectedDevice.Length == 0)
						throw new TapiException(ErrorCodes.NoTapiDevice);
					else
						throw new TapiException(ErrorCodes.SelectedDeviceNotFound);
				}
			}
			if(_port == null)
				throw new TapiException(ErrorCodes.NoPort);
			// Each new call starts with the modem not yet initialized.
			_ManualInitialized = false;
		}
		#endregion

		#region AddDebugEntry
		/// <summary>
		/// Every overload does nothing while no port is set, since the log belongs to the port.
		/// </summary>
		protected void AddDebugEntry(DebugLogSubType subType)
		{
			if(_port != null)
				_port.Log.AddDebugEntry(DebugLogType.Tapi, subType);
		}

		protected void AddDebugEntry(DebugLogSubType subType, int data)
		{
			if(_port != null)
				_port.Log.AddDebugEntry(DebugLogType.Tapi, subType, data);
		}

		protected void AddDebugEntry(DebugLogSubType subType, string s)
		{
			if(_port != null)
				_port.Log.AddDebugEntry(DebugLogType.Tapi, subType, s, new object[0]);
		}

		protected void AddDebugEntry(DebugLogSubType subType, string s, params object[] args)
		{
			if(_port != null)
				_port.Log.AddDebugEntry(DebugLogType.Tapi, subType, s, args);
		}

		protected void AddDebugEntry(DebugLogSubType subType, int data, string s, params object[] args)
		{
			if(_port != null)
				_port.Log.AddDebugEntry(DebugLogType.Tapi, subType, data, s, args);
		}
		#endregion

		#region AsyncInvoke
		/// <param name="methodName">Name of the Method to invoke</param>
		private void AsyncInvoke(string methodName)
		{
			AsyncInvoke(methodName, null);
		}

		/// <param name="methodName">Name of the Method to invoke</param>
		/// <param name="parameters">Method invokation parameters</param>
		private void AsyncInvoke(string methodName, object[] parameters)
		{
			WaitCallback proc1 = new WaitCallback(AsyncInvokeWorkItem);
			InvokeInfo info = new InvokeInfo(methodName, parameters);
			ThreadPool.QueueUserWorkItem(proc1, info);
		}

		private void AsyncInvokeWorkItem(object stateInfo)
		{
			// Invoke the saved method here
			InvokeInfo invokeInfo = (InvokeInfo)stateInfo;

			try
			{
				AddDebugEntry(DebugLogSubType.Verbose, "AsyncWorkItem: {0}", invokeInfo.MethodInfo.Name);

				if(invokeInfo.Parameters != null && invokeInfo.Parameters.Length > 0)
				{
					string s = "";
					foreach(object o in invokeInfo.Parameters)
						s += o.ToString() + ",";
					AddDebugEntry(DebugLogSubType.Verbose, "--{0}", s);
				}

				// Parameters are passed as given; a null array suits parameterless methods.
				invokeInfo.MethodInfo.Invoke(this, invokeInfo.Parameters);
			}
			catch(TargetInvocationException tie)
			{
				// The inner exception is logged and rethrown so the real error surfaces instead of
				// the reflection wrapper.
				AddDebugEntry(DebugLogSubType.Verbose, "AsyncWorkItem error: {0}", tie.InnerException.Message);
				AddDebugEntry(DebugLogSubType.Verbose, "StackTrace: {0}", tie.InnerException.StackTrace);

				// A 'shell-exception' capturing the real exception
				throw tie.InnerException;
			}
		}

		/// <summary>
		///	Private utility class used with ThreadPool::QueueUserWorkItem in AsynInvoke()
		///	This class is used to hold invokation information with a method and its parameters.
		/// </summary>
		private class InvokeInfo
		{
			internal MethodInfo _MethodInfo = null;
			internal object[] _Parameters = null;

			public InvokeInfo(string methodName, object[] parameters)
			{
				// Resolved once when queued; overloaded names would make GetMethod ambiguous.
				_MethodInfo = typeof(TapiDevice).GetMethod(methodName,
					BindingFlags.NonPublic | BindingFlags.Instance);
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
		#endregion

		#region Manual Mode
		/// <summary>
		/// Setup the ModemInit string
		/// </summary>
		private TapiReply InitModem()
		{
			if(_ManualInitialized)
				return TapiReply.OK;
			// Set before any command is sent, so a failure is not retried within the same call.
			_ManualInitialized = true;

			SetupPacketHandler();

			bool success;

			// Set DTR and RTS
			_port.Dtr = true;
			_port.Rts = true;

			// Turn on CD detection (Tracking modems!)
			success = SendAndWait(10000, "ATQ0V1\r", @"((?<OK>OK)|(?<ERROR>ERROR))\r\n"); 
			if(!success)
				return TapiReply.InvalidModemInit; 

			// Issue 'protocol' string, if supplied
			string[] expressions = _ModemInit.Split('|');
			string expression = "";
			for(int i = 0;i < expressions.Length;i++)
			{
				expression = expressions[i] + '\r';
				if(!expression.ToUpper().StartsWith("AT"))
					expression = "AT" + expression;
				success = SendAndWait(10000, expression, @"((?<OK>OK)|(?<ERROR>ERROR))\r\n");
				if(!success)
					return TapiReply.InvalidModemInit;
			}

			if(_ManualMode == ManualMode.Dial)
				return ManualDial();
			else
				return ManualAnswer();
		}

		/// <summary>
		/// Registers the dial-response pattern once, reports Dialing, sends ATDT with the stored
		/// number and reports Proceeding. Returns OK at once; the outcome arrives later through
		/// _port_DataPacketMatch.
		/// </summary>
		private TapiReply ManualDial()
		{
			// Setup packet handler
			if(_ConnectPacket == 0)
				_ConnectPacket = _port.DataPacket.Packets.Add(modemResponseExpression, true);

			// Notify of dialing
			OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Dialing, 0, 0));
			
			_port.Put(String.Format("ATDT{0}\r", _PhoneNumber));

			OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Proceeding, 0, 0));

			return TapiReply.OK;
		}

		/// <summary>
		/// Registers the ring and caller-ID pattern, replacing whatever handle _ConnectPacket held.
		/// </summary>
		private TapiReply ManualAnswer()
		{
			// Setup ring state information
			_ConnectPacket = _port.DataPacket.Packets.Add(modemAnswerResponse, true);

			return TapiReply.OK;
		}
		
		/// <summary>
		/// If carrier is up, DTR is dropped and DCD is polled every 100 ms for at most 22 polls
		/// (about 2.2 s). If carrier is still up after that, "+++" and then "ATH\r" are sent with 5
		/// s waits. The port is closed in every case.
		/// </summary>
		private TapiReply ManualHangup()
		{
			// Check if connection established
			if(_port.Dcd)
			{
				bool success;

				// Perform hangup sequence if device supports it
				bool wasHangingUp = _hangingUp;
				// Holding _hangingUp during the sequence stops DCD-drop or Disconnected events
				// from starting another hangup; the earlier value is restored afterwards.
				_hangingUp = true;
				_port.Dtr = false;

				// Give modem chance to detect DTR drop
				int count=0;
				while(_port.Dcd)
				{
					Thread.Sleep(100);
					if(count++ > 20)
						break;
				}

				// Continue only if DCD is still up.  Note that this
				// Hangup code is not currently used by tracking modems.
				if(_port.Dcd)
				{
					// Switch to command mode (manual mode only!)
					// We might not need to do it if the manually-initiated hangup
					// is caused after receiving the '+++' sequence from the
					// remote station.  It is OK to always do it.
					SetupPacketHandler();
					success = SendAndWait(5000, "+++", @"OK|CARRIER");

					if(success)
					{
						// Turn on hangup
						success = SendAndWait(5000, "ATH\r", @"OK|CARRIER");
					}
					RemovePacketHandler();
				}
				_hangingUp = wasHangingUp;
			}

			CloseComPort();
			return TapiReply.OK;
		}

		private void SetupPacketHandler()
		{
			if(!_PacketMatchHandlerInstalled)
			{
				_port.DataPacketMatch += new DataMatchEventHandler(_port_DataPacketMatch);
				_PacketMatchHandlerInstalled = true;
			}
		}

		/// <summary>
		/// Drops the connect pattern and unsubscribes the match handler; the ModemStatusChange
		/// handler stays installed.
		/// </summary>
		private void RemovePacketHandler()
		{
			// Remove packet handler
			_port.DataPacket.Packets.RemoveSafely(_ConnectPacket);
			_ConnectPacket = 0;
			if(_PacketMatchHandlerInstalled)
			{
				_port.DataPacketMatch -= new DataMatchEventHandler(_port_DataPacketMatch);
				_PacketMatchHandlerInstalled = false;
			}
		}

		/// <summary>
		/// Only logs and forwards to TapiCallback; manual ring counting and answering are done in
		/// _port_DataPacketMatch.
		/// </summary>
		private void DoManualLineLineDevState(LineMessage message)
		{
			AddDebugEntry(DebugLogSubType.Tapi, (int)message.DeviceHandle, "LineDevState {0}, {1}, {2}", (LineDevState)message.Param1, message.Param2, message.Param3);

			AddDebugEntry(DebugLogSubType.Event, "TapiCallback");
			if(TapiCallback != null)
			{
				TapiCallback(this, new TapiCallbackEventArgs(message));
			}
		}

		/// <summary>
		/// The first Connected comes from the passthrough line: it opens the port and initializes
		/// the modem, returning before any events are raised. A failed init hangs up with the
		/// normal notice suppressed and reports InvalidModemInit instead. The later synthetic
		/// Connected, sent after CONNECT sets _connectionEstablished, raises Connected.
		/// TapiCallback is raised here because OnTapiCallback returns early in manual mode.
		/// </summary>
		private void DoManualLineCallState(LineMessage message)
		{
			AddDebugEntry(DebugLogSubType.Tapi, message.DeviceHandle.ToInt32(), "Manual LineCallState {0}, {1}, {2}", (LineCallState)message.Param1, message.Param2, message.Param3);

			_callState = (LineCallState)message.Param1;

			switch((LineCallState)message.Param1)
			{
				// Connected
				case LineCallState.Connected:
					// Filter over state-changes
					if(!_connectionEstablished)
					{
						OpenComPort();
						TapiReply r = InitModem();
						if(r != TapiReply.OK)
						{
							_HideOnDisconnected = true;
							HangupPrim();
							_HideOnDisconnected = false;
							OnDisconnected(LineDisconnectMode.InvalidModemInit);
						}
						return;
					}
					OnConnected();
					break;
				// Disconnected
				case LineCallState.Disconnected:
					_DisconnectMode = (LineDisconnectMode)message.Param2;
					AddDebugEntry(DebugLogSubType.Tapi, "DisconnectMode:{0}", _DisconnectMode);
					AddDebugEntry(DebugLogSubType.Tapi, "CallState:{0}", _callState);
					// Same rule as the TAPI path: cleanup is left to an in-progress hangup,
					// otherwise an asynchronous hangup is queued.
					if(!_hangingUp)
					{
						CloseComPort();
						BeginHangup();
					}
					break;
				// Dialing
				case LineCallState.Dialing:
					break;
				// Proceeding
				case LineCallState.Proceeding:
					break;
			}

			// Regular event handler
			OnCallStateChanged(message);
				
			AddDebugEntry(DebugLogSubType.Event, "TapiCallback");
			if(TapiCallback != null)
			{
				TapiCallback(this, new TapiCallbackEventArgs(message));
			}
		}

		/// <summary>
		/// Routes each match by packet handle. A config match wakes SendAndWait, with success
		/// meaning no ERROR group. A dial match for CONNECT starts DCD monitoring and reports
		/// Connected; BUSY, NO ANSWER or NO CARRIER, and NO DIALTONE report Disconnected with the
		/// matching mode. Those cases fall through to RemovePacketHandler; ring and caller-ID
		/// matches return first so the handler stays installed.
		/// </summary>
		private void _port_DataPacketMatch(object sender, DataMatchEventArgs e)
		{
			if(e.Handle == _ConfigPacket)
			{
				_ConfigResponse = e.Match.Groups["ERROR"].Length == 0;
				if(_ConfigResetEvent != null)
					_ConfigResetEvent.Set();
			}

			// Handle Connect
			if(e.Handle == _ConnectPacket)
			{
				// Connected
				if(e.Match.Groups["Connect"].Length > 0)
				{
					// Setup state monitor
					if(!_ModemStatusChangeHandlerInstalled)
					{
						_port.ModemStatusChange += new ModemStatusEventHandler(_port_ModemStatusChange);
						_ModemStatusChangeHandlerInstalled = true;
					}
					_connectionEstablished = true;
					OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Connected, 0, 0));
				}
				// Busy
				if(e.Match.Groups["Busy"].Length > 0)
				{
					OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Disconnected, (int)LineDisconnectMode.Busy, 0));
				}
				// Failed
				if(e.Match.Groups["Fail"].Length > 0)
				{
					OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Disconnected, (int)LineDisconnectMode.NoAnswer, 0));
				}
				// NODIALTONE
				if(e.Match.Groups["Dialtone"].Length > 0)
				{
					OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Disconnected, (int)LineDisconnectMode.NoDialtone, 0));
				}
				// Ring
				if(e.Match.Groups["Ring"].Length > 0)
				{
					// Indicate first ring when it arrives (only available from LineDevState)
					if((DateTime.Now.Subtract(_LastRingTime)) > new TimeSpan(0, 0, 30))
						_RingCount = 0; // If it is more than 30 seconds, then consider it a reset - new call
					// The 30 s gap test above must read the previous ring's time, so the update
					// comes after it.
					_LastRingTime = DateTime.Now;
					// With AnswerOnRing 2 after a quiet period, ring one reports Offering and
					// Ringing with count 1; ring two reaches count 2, reports Accepted and sends
					// ATA.
					if(_RingCount == 0)
						OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Offering, 0, 0));
					_RingCount++;
					OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineLineDevState, (int)LineDevState.Ringing, 1, _RingCount));
					// Accept/Reject if a certain Ring count was reached
					if(_answerOnRing > 0 && _RingCount >= _answerOnRing)
					{
						// Accept
						OnTapiCallback(new LineMessage(IntPtr.Zero, LineCallbackMessage.LineCallState, (int)LineCallState.Accepted, 0, 0));

						// The same packet is switched to the dial-response pattern so the modem's
						// CONNECT or failure reply after ATA is caught by the Connect branch.
						e.Packet.Expression = modemResponseExpression;
						e.Packet.Enabled = true;
						_port.Put("ATA\r");
					}
					return;
				}
				// Handle Number
				if(e.Match.Groups["Number"].Length > 0)
				{
					// NMBR supplies only the number, so the name passed along, and stored by
					// OnCallerId, is empty.
					OnCallerId(LineCallPartyId.Address, e.Match.Groups["Number"].Value, String.Empty);
					return;
				}
				// Handle Name
				if(e.Match.Groups["Name"].Length > 0)
				{
					OnCallerId(LineCallPartyId.Name, String.Empty, e.Match.Groups["Name"].Value);
					return;
				}
				RemovePacketHandler();
			}
		}

		/// <summary>
		/// Only a DCD transition to low (changed and now off) hangs up; DCD coming up is ignored.
		/// </summary>
		private void _port_ModemStatusChange(object sender, ModemStatusEventArgs e)
		{
			// Check for DCD dropout
			if(e.DeltaModemStatus.Dcd)
			{
				if(!e.CurrentModemStatus.Dcd)
				{
					AddDebugEntry(DebugLogSubType.Verbose, "Hangup due to DCD drop");
					HangupPrim();
				}
			}
		}

		/// <summary>
		/// Registers the expected reply as a packet, sends the text and waits up to timeout ms for
		/// a match. The result starts false, so a timeout returns false just as an ERROR reply
		/// does. The shared _ConfigPacket and _ConfigResetEvent allow one exchange at a time.
		/// </summary>
		private bool SendAndWait(int timeout, string output, string expression)
		{
			_ConfigResponse = false;
			_ConfigPacket = _port.DataPacket.Packets.Add(expression, true);
			_ConfigResetEvent = new ResetEvent(false, false);
			_port.Put(output);
			if(!_ConfigResetEvent.WaitOne(timeout))
				AddDebugEntry(DebugLogSubType.Verbose, "Timeout");
			_port.DataPacket.Packets.Remove(_ConfigPacket);
			_ConfigResetEvent.Dispose();
			return _ConfigResponse;
		}
		#endregion

		#region Protected Methods
		protected virtual void OnConnected()
		{
			_connectionEstablished = true;
			// Wakes a caller that used the Dial or Answer overload taking an AutoResetEvent.
			if(_UserNotificationEvent != null)
				_UserNotificationEvent.Set();
			AddDebugEntry(DebugLogSubType.Event, "Connected");
			if(Connected != null)
			{
				try
				{
					// Handler exceptions are logged and rethrown to whichever thread delivered the
					// state change.
					Connected(this, new EventArgs());
				}
				catch(Exception e)
				{
					AddDebugEntry(DebugLogSubType.Verbose, "Exception {0} from Connected", e.GetType().Name);
					AddDebugEntry(DebugLogSubType.Error, e.ToString());
					throw e;
				}
			}
		}

		protected virtual void OnDisconnected(LineDisconnectMode reason)
		{
			_connectionEstablished = false;
			if(_UserNotificationEvent != null)
				_UserNotificationEvent.Set();
			AddDebugEntry(DebugLogSubType.Event, "Disconnected");
			// The finally block writes the End entry and flushes the port's log even when a
			// handler throws.
			try
			{
				if(Disconnected != null)
				{
					try
					{
						Disconnected(this, new DisconnectedEventArgs(reason));
					}
					catch(Exception e)
					{
						AddDebugEntry(DebugLogSubType.Verbose, "Exception {0} from Disconnected", e.GetType().Name);
						AddDebugEntry(DebugLogSubType.Error, e.ToString());
						throw e;
					}
				}
			}
			finally
			{
				_port.Log.AddDebugEntry(DebugLogType.End);
				_port.Log.WriteLog();
			}
		}

		protected virtual void OnCallStateChanged(LineMessage message)
		{
			AddDebugEntry(DebugLogSubType.Event, "CallStateChanged");
			if(CallStateChanged != null)
			{
				try
				{
					// Param1 to Param3 are passed on as the new state and its two TAPI parameters.
					CallStateChangedEventArgs callStateMessage = new CallStateChangedEventArgs((LineCallState)message.Param1, message.Param2, message.Param3);
					CallStateChanged(this, callStateMessage);
				}
				catch(Exception e)
				{
					AddDebugEntry(DebugLogSubType.Verbose, "Exception {0} from CallStateChanged", e.GetType().Name);
					AddDebugEntry(DebugLogSubType.Error, e.ToString());
					throw e;
				}
			}
		}

		/// <summary>
		/// Central dispatcher for real and synthetic line messages. Device add or remove
		/// re-enumerates even at design time; design mode then stops. Manual mode hands call and
		/// device states to the manual handlers and returns. Otherwise call-info, call-state,
		/// device-state and close messages are acted on, the rest are only logged, and TapiCallback
		/// is raised last.
		/// </summary>
		protected virtual void OnTapiCallback(LineMessage message)
		{
			// Update device list
			if(message.Message == LineCallbackMessage.LineCreate || message.Message == LineCallbackMessage.LineRemove)
			{
				EnumerateTapiDevices();
			}

			if(DesignMode)
				return;

			if(_ManualMode != ManualMode.None)
			{
				if(message.Message == LineCallbackMessage.LineCallState)
					DoManualLineCallState(message);
				if(message.Message == LineCallbackMessage.LineLineDevState)
					DoManualLineLineDevState(message);
				return;
			}

			// Parse status flags
			switch (message.Message)
			{
				case LineCallbackMessage.LineAddressState:
					AddDebugEntry(DebugLogSubType.Tapi, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;

				case LineCallbackMessage.LineAgentSpecific:
					AddDebugEntry(DebugLogSubType.Tapi, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;

				case LineCallbackMessage.LineAgentStatus:
					AddDebugEntry(DebugLogSubType.Tapi, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;

				case LineCallbackMessage.LineAppNewCall:
					AddDebugEntry(DebugLogSubType.Tapi, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;

				// Update call info
				case LineCallbackMessage.LineCallInfo:
					// A change of call ID information triggers a fresh GetCallInfo and, when it
					// succeeds, a CallerIdReceived event.
					if(message.Param1 == (int)LineCallInfoStates.CallID)
					{
						CallInfo c = GetCallInfo();
						if(c != null)
							OnCallerId(c.CallerIdFlags, c.CallerIdNumber, c.CallerIdName);
					}
					DoLineCallInfo((LineCallInfoStates)message.Param1);
					break;

				// Connected/Disconnected
				case LineCallbackMessage.LineCallState:
					DoLineCallState(message);
					break;

				// Handle close line
				case LineCallbackMessage.LineClose:
					AddDebugEntry(DebugLogSubType.Verbose, "LineClose");
					// A closed line is treated like a disconnect.
					HangupPrim();
					break;

				case LineCallbackMessage.LineDevSpecific:
					AddDebugEntry(DebugLogSubType.Tapi, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;

				case LineCallbackMessage.LineDevSpecificFeature:
					AddDebugEntry(DebugLogSubType.Tapi, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;

				case LineCallbackMessage.LineGatherDigits:
					AddDebugEntry(DebugLogSubType.Tapi, "{0},{1}", message.Message, message.Param1);
					break;

				// gen tone?
				case LineCallbackMessage.LineGenerate:
					AddDebugEntry(DebugLogSubType.Tapi, "{0},{1},{2}", message.Message, message.Param1, message.Param3);
					break;

				// ringing ?
				case LineCallbackMessage.LineLineDevState:
					DoLineDevState(message);
					break;

				// digits sent to partner
				case LineCallbackMessage.LineMonitorDigits:
					AddDebugEntry(DebugLogSubType.Tapi, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;

				// video/voice/data
				case LineCallbackMessage.LineMonitorMedia:
					AddDebugEntry(DebugLogSubType.Tapi, "{0},{1},{2}", message.Message, message.Param1, message.Param3);
					break;

				// what tones the 3rd party is sending
				case LineCallbackMessage.LineMonitorTone:
					AddDebugEntry(DebugLogSubType.Tapi, "{0},{1},{2}", message.Message, message.Param1, message.Param3);
					break;

				case LineCallbackMessage.LineProxyRequest:
					AddDebugEntry(DebugLogSubType.Tapi, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;

				case LineCallbackMessage.LineRequest:
					AddDebugEntry(DebugLogSubType.Tapi, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;

				// you took the phone off the hook from behind the phone
				case LineCallbackMessage.PhoneButton:
					AddDebugEntry(DebugLogSubType.Tapi, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;

				// unplug the phone
				case LineCallbackMessage.PhoneClose:
					AddDebugEntry(DebugLogSubType.Tapi, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;

				// plug in the phone
				case LineCallbackMessage.PhoneCreate:
					AddDebugEntry(DebugLogSubType.Tapi, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;

				case LineCallbackMessage.PhoneDevSpecific:
					AddDebugEntry(DebugLogSubType.Tapi, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;


				case LineCallbackMessage.PhoneRemove:
					AddDebugEntry(DebugLogSubType.Tapi, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;


				case LineCallbackMessage.PhoneReply:
					AddDebugEntry(DebugLogSubType.Tapi, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;


				case LineCallbackMessage.PhoneState:
					AddDebugEntry(DebugLogSubType.Tapi, "{0},{1},{2},{3}", message.Message, message.Param1, message.Param2, message.Param3);
					break;
			}

			AddDebugEntry(DebugLogSubType.Event, "TapiCallback");
			if(TapiCallback != null)
			{
				try
				{
					TapiCallback(this, new TapiCallbackEventArgs(message));
				}
				catch(Exception e)
				{
					AddDebugEntry(DebugLogSubType.Verbose, "Exception {0} from TapiCallback", e.GetType().Name);
					AddDebugEntry(DebugLogSubType.Error, e.ToString());
					throw e;
				}
			}
		}

		protected virtual void OnCallerId(LineCallPartyId callFlags, string callerIdNumber, string callerIdName)
		{
			AddDebugEntry(DebugLogSubType.Event, "CallerIdReceived");
			if(CallerIdReceived != null)
			{
				try
				{
					// The stored name and number are updated only when a CallerIdReceived handler
					// is subscribed.
					_callerIDName = callerIdName;
					_callerIDNumber = callerIdNumber;
					CallerIdReceived(this, new CallerIdReceivedEventArgs(callFlags, callerIdNumber, callerIdName));
				}
				catch(Exception e)
				{
					AddDebugEntry(DebugLogSubType.Verbose, "Exception {0} from CallerIdReceived", e.GetType().Name);
					AddDebugEntry(DebugLogSubType.Error, e.ToString());
					throw e;
				}
			}
		}

		protected virtual void OnTapiDevicesChanged()
		{
			AddDebugEntry(DebugLogSubType.Event, "TapiDevicesChanged");
			if(TapiDevicesChanged != null)
			{
				try
				{
					// Raised from EnumerateTapiDevices, so it fires during construction and after
					// every device add or remove.
					TapiDevicesChanged(this, new EventArgs());
				}
				catch(Exception e)
				{
					AddDebugEntry(DebugLogSubType.Verbose, "Exception {0} from TapiDevicesChanged", e.GetType().Name);
					AddDebugEntry(DebugLogSubType.Error, e.ToString());
					throw e;
				}
			}
		}
		#endregion

		#region Events
		[Description("Occurs when a connection is established.")]
		public event ConnectedEventHandler Connected;

		[Description("Occurs when a connection is terminated.")]
		public event DisconnectedEventHandler Disconnected;

		[Description("Occurs when the state of the call has changed.")]
		public event CallStateChangedEventHandler CallStateChanged;

		[Description("Occurs when TAPI generates a callback message.")]
		public event TapiCallbackEventHandler TapiCallback;

		[Description("Occurs when the call information has changed.")]
		public event CallInfoChangedEventHandler CallInfoChanged;

		[Description("Occurs when Caller ID information is received.")]
		public event CallerIdReceivedEventHandler CallerIdReceived;

		/// <summary>
		/// Occurs when the TapiDevices property changes (i.e. when devices are added or removed).
		/// </summary>
		[Description("Occurs when the TapiDevices property changes (i.e. when devices are added or removed).")]
		public event TapiDevicesChangedEventHandler TapiDevicesChanged;

		[Description("Occurs when the SelectedDevice is not valid to provide a way to select a valid device.")]
		public event GetSelectedDeviceEventHandler GetSelectedDevice;

		#endregion

		#region Public Methods
		/// <summary>
		/// In manual mode ConfigAndOpen only opens a passthrough call; ATDT with the number stored
		/// here is sent after that call connects, through InitModem and ManualDial. Otherwise
		/// DialPrim dials directly through TAPI.
		/// </summary>
		public TapiReply Dial(string phoneNumber)
		{
			CheckProperties();
			_PhoneNumber = phoneNumber;
			_ManualMode = _ModemInit.Length > 0 ? ManualMode.Dial : ManualMode.None;
			AddDebugEntry(DebugLogSubType.Tapi, "ManualMode={0}", _ManualMode);
			if(_ManualMode == ManualMode.Dial)
				return ConfigAndOpen();
			else
				return DialPrim(phoneNumber, false);
		}

		/// <summary>
		/// On failure the event is set at once so a waiting caller wakes; on success it is kept and
		/// set later by OnConnected or OnDisconnected.
		/// </summary>
		public TapiReply Dial(string phoneNumber, AutoResetEvent notifyEvent)
		{
			TapiReply result = Dial(phoneNumber);
			if(result == TapiReply.OK)
			{
				_UserNotificationEvent = notifyEvent;
				_UserNotificationEvent.Reset();
			}
			else
			{
				notifyEvent.Set();
			}
			return result;
		}
			
		/// <summary>
		/// Stores the ring threshold first. Manual mode opens a passthrough call and waits for RING
		/// text; TAPI mode only opens the line with owner privilege and returns OK, leaving the
		/// call to arrive through Offering and Ringing messages. Negative GetLine results are
		/// returned as errors.
		/// </summary>
		public TapiReply Answer(int numRings)
		{
			CheckProperties();
			AddDebugEntry(DebugLogSubType.Answer, numRings);
			_answerOnRing = numRings;
			_ManualMode = _ModemInit.Length > 0 ? ManualMode.Answer : ManualMode.None;
			if(_ManualMode == ManualMode.Answer)
			{
				return ConfigAndOpen();
			}
			int deviceId = GetLine(false);
			if(deviceId < 0)
			{
				AddDebugEntry(DebugLogSubType.Tapi, "GetLine={0}", (TapiReply)deviceId);

				// Return error status
				return (TapiReply)deviceId;
			}
			return TapiReply.OK;
		}

		/// <summary>
		/// Same notification handling as the Dial overload with an event.
		/// </summary>
		public TapiReply Answer(int numRings, AutoResetEvent notifyEvent)
		{
			TapiReply result = Answer(numRings);
			if(result == TapiReply.OK)
			{
				_UserNotificationEvent = notifyEvent;
				_UserNotificationEvent.Reset();
			}
			else
			{
				notifyEvent.Set();
			}
			return result;
		}

		public TapiReply Hangup()
		{
			AddDebugEntry(DebugLogSubType.Hangup, "Hangup called");
			return HangupPrim();
		}

		/// <summary>
		/// Runs HangupPrim on a thread-pool thread; the outcome is stored in the request's _Result.
		/// </summary>
		public IAsyncResult BeginHangup()
		{
			return BeginHangup(null, null);
		}

		public IAsyncResult BeginHangup(
			AsyncCallback asyncCallback, object stateObject)
		{
			// Allocate and construct the object to represent the state of
			// this asynchronous operation
			AsyncRequest asyncRequest =  new HangupAsyncRequest(
				this, asyncCallback, stateObject);

			// Start the Async request by queueing it up for execution
			ThreadPool.QueueUserWorkItem(new WaitCallback(asyncRequest.ExecuteO));
			return asyncRequest;
		}

		private class HangupAsyncRequest : AsyncRequest
		{
			public HangupAsyncRequest(
				TapiDevice owner, AsyncCallback asyncCallback, object stateObject)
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

		/// <summary>
		/// Places a passthrough call with an empty number in data mode, giving direct access to the
		/// modem for manual mode.
		/// </summary>
		public TapiReply ConfigAndOpen()
		{
			CheckProperties();
			AddDebugEntry(DebugLogSubType.Config_Open);
			_enableVoice = false;
			return DialPrim(String.Empty, true);
		}

		public CallInfo GetCallInfo()
		{
			return GetCallInfo(_call);
		}

		/// <summary>
		/// Reads the call's LINECALLINFO into zeroed unmanaged memory sized to the fixed structure
		/// and wraps it in a CallInfo; returns null when lineGetCallInfo fails.
		/// </summary>
		public CallInfo GetCallInfo(IntPtr call)
		{
			LINECALLINFO l = new LINECALLINFO();
			l.TotalSize = Marshal.SizeOf(l);
			IntPtr pl = IntPtr.Zero;

			try
			{
				pl = DLLImports.LocalAlloc(0x40 /* LPTR */, Marshal.SizeOf(l));
				Marshal.StructureToPtr(l, pl, true);
				TapiReply r = (TapiReply)DLLImports.lineGetCallInfo(call, pl);
				if(r == TapiReply.OK)
				{
					l = (LINECALLINFO)Marshal.PtrToStructure(
						pl, typeof(LINECALLINFO));
					return new CallInfo(l);
				}
			}
			finally
			{
				if(pl != IntPtr.Zero)
				{
					DLLImports.LocalFree(pl);
					pl = IntPtr.Zero;
				}
			}
			return null;
		}
		#endregion

	}
}
