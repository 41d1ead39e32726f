namespace DraraTix.TransPort
{
	using System;
	using System.IO;
	using System.ComponentModel;
	using System.Collections;
	using System.Threading;
	using System.Net;
	using System.Net.Sockets;
	using System.Runtime.CompilerServices;
	using System.Text.RegularExpressions;
	using DraraTix.TransPort.Design;
	using DraraTix.TransPort.Platform;

    [ToolboxItemFilter("System.CF.Windows.Forms", ToolboxItemFilterType.Allow)]
    [Designer(typeof(IPortDesigner))]
	public class WinsockPort : TransPortBaseComponent, IPort, ILoggable, IDisposable, ICloneable
	{
		#region	Private Data

		// The synchronization class
		WaitFor				_WaitFor;

		// Event stuff
		private WinsockServer				_Owner					= null;
		private System.Threading.Thread		_dispatcherThread		= null;
		private System.Threading.Thread		_outputThread 			= null;
		private System.Threading.Thread		_listeningThread		= null;
		private System.Threading.Thread		_receiveThread			= null;
		private bool						_killThreads			= false;
		internal OutputBuffer				_outputBuffer			= null;
		private bool						_portClosing			= false;
		private ResetEvent					_outputEvent			= null;
		private ResetEvent					_ReceiveEvent			= null;
		private ResetEvent					_ReceiveCompleteEvent	= null;
		private ResetEvent					_utilityEvent			= null;
		private ResetEvent[]				_dispatcherWaitEvents	= null;
		private string						_LocalIPAddress			= "";
		private System.Net.Sockets.Socket	_socket					= null;
		private ArrayList					_CapturedStreams		= new ArrayList();
		private int							_ServerIndex			= -1;
		private object						_Tag					= null;
		private int							_InputBufferSize		= 8192;
		private byte[]						_InputBuffer			= null;
		private int							_InputBufferUsed		= 0;
		private bool						_UseReceiveThread		= false;
		private int							_InterCharDelay			= 0;
		private ResetEvent					_InterCharResetEvent	= null;
		internal Tweaks						_Tweaks					= null;
		private TelnetManager				_TelnetManager			= null;
		private int							_OutputBufferSize		= 8192;
		private bool						_Listening				= false;
		private IPEndPointHelper			_RemoteAddress			= new IPEndPointHelper();
		private IPEndPointHelper			_LocalAddress			= new IPEndPointHelper();
		internal bool				        _Connected		        = false;

		//Not serializable
		private IDebugLog					_DebugLog;
		private DataMatchPacket				_DataPacket;
		internal TimerCollection			_Timers;

		// Events
		private DataAvailEventHandler			_DataAvail;
		private DataSendingEventHandler			_DataSending;
		private OutputBufferEmptyEventHandler	_OutputBufferEmpty;
		private PortOpenCloseEventHandler		_PortOpenClose;
		private PortClosingEventHandler			_PortClosing;
		private DataMatchEventHandler			_DataPacketMatch;
		private TimerExpiredEventHandler		_TimerExpired;
		private WinsockErrorEventHandler		_WinsockError;
		private ClientAcceptEventHandler		_ClientAccept;
		private CaptureStreamErrorEventHandler	_CaptureStreamError;
		private PortExceptionEventHandler		_PortException;
		private ReadDataFilterEventHandler		_ReadDataFilter;
		private WriteDataFilterEventHandler		_WriteDataFilter;

		//Disposal support
		private bool						_Disposed = false;
		private System.ComponentModel.Container components = null;
		#endregion

		#region Constructors
		//---------------------------------------------------
		/// <summary>
		/// Creates a new WinsockPort oject.
		/// </summary>
		public WinsockPort()
		{
			InitializeFields();
		}

		private void InitializeFields()
		{
			_DataPacket		= new DataMatchPacket(this);
			_Timers			= new TimerCollection(this);
			_DebugLog		= new DebugLog(this);
			_WaitFor		= new WaitFor(this);
			_Tweaks			= new Tweaks();
			_TelnetManager	= new TelnetManager(this);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion

		#region Dispose
		//---------------------------------------------------
		/// <summary>
		/// Frees resources used by the WinsockPort object
		/// </summary>
		protected override void Dispose( bool disposing )
		{
            if (!_Disposed)
            {
                if (_DebugLog != null)
                {
                    _DebugLog.IsDisposing = true;
                }

                // Disconnect runs before the fields are cleared, because closing raises events
                // that use _DataPacket and the log.
                Disconnect();

                _DataPacket = null;
                _Timers = null;

                // The log is only disposed if this port owns it. A proxy or shared log belongs to
                // the server.
                if (_DebugLog != null && _DebugLog.Owner == this)
                {
                    ((IDisposable)_DebugLog).Dispose();
                }

                if (_WaitFor != null)
                {
                    _WaitFor.Dispose();
                }

                if (_outputBuffer != null)
                {
                    // Flush runs before Dispose so that queued output is handled before the buffer
                    // is released.
                    _outputBuffer.Flush();
                    _outputBuffer.Dispose();
                }

                _Disposed = true;

                if (disposing)
                {
                    System.GC.SuppressFinalize(this);
                }
            }
		}

		/// <summary>
		/// Frees resources used by the WinsockPort object
		/// </summary>
		public new void Dispose()
		{
			Dispose(true);
		}

        /// <summary>
        /// Provides the finalizer implementation for the class
        /// </summary>
        ~WinsockPort()
        {
            Dispose(false);
        }
		#endregion

		#region Events
		[Description("Occurs when data is read from the Winsock port.")]
		public event DataAvailEventHandler	DataAvail
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add{_DataAvail += value;}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove{_DataAvail -= value;}
		}

		private void DoDataAvail(DataAvailEventArgs e)
		{
			if(_DataAvail != null)
				_DataAvail(this, e);
			DoCapture(e);
		}

		[Description("Occurs when data is being sent to the output buffer.")]
		public event DataSendingEventHandler	DataSending
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add{_DataSending += value;}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove{_DataSending -= value;}
		}

		private void DoDataSending()
		{
			if(_DataSending != null)
				_DataSending(this, System.EventArgs.Empty);
		}

		[Description("Occurs when the output buffer is empty.")]
		public event OutputBufferEmptyEventHandler	OutputBufferEmpty
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add{_OutputBufferEmpty += value;}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove{_OutputBufferEmpty -= value;}
		}

		private void DoOutputBufferEmpty()
		{
			if(_OutputBufferEmpty != null)
				_OutputBufferEmpty(this, System.EventArgs.Empty);
		}

		[Description("Occurs when the port is opened and closed (i.e. when a connection is established)")]
		public event PortOpenCloseEventHandler PortOpenClose
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add{_PortOpenClose += value;}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove{_PortOpenClose -= value;}
		}

		private void DoPortOpenClose(PortOpenCloseEventArgs e)
		{
			// Any open or close ends listening state. _Connected mirrors the event rather than the
			// socket.
			_Listening	= false;
			_Connected	= e.Open;

			if(e.Open)
			{
				_DataPacket.PortOpening();
				// The dispatcher thread's hash code is handed to WaitFor, and is cleared to 0 on
				// close.
				_WaitFor.dispatcherThreadID = _dispatcherThread.GetHashCode();
			}
			else
			{
				_DataPacket.PortClosing();
				_WaitFor.dispatcherThreadID = 0;
			}

			if(_PortOpenClose != null)
			{
				// Handlers are called one by one, so an exception in one of them does not stop the
				// rest. Each exception goes to DoPortException.
				System.Delegate[] delegates = _PortOpenClose.GetInvocationList();

				for(int x = 0; x < delegates.Length; x++)
				{
					try
					{
						((PortOpenCloseEventHandler)delegates[x])(this, e);
					}
					catch(Exception E)
					{
						// This array of delegates will crap out if a delegate
						// throws an exception, even though the remaining
						// delegates should still be executed.
						// We trap all exceptions and pass them to
						// DoPortException, so we can handle them.
						DoPortException(E);
					}
				}
			}
		}

		[Description("Occurs when the port begins closing")]
		public event PortClosingEventHandler PortClosing
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add{_PortClosing += value;}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove{_PortClosing -= value;}
		}

		private void DoPortClosing()
		{
			_DebugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "DoPortClosing");

			if(_PortClosing != null)
				_PortClosing(this, new System.EventArgs());
		}

		[Description("Occurs when a DataMatchPacket finds a match in the data stream.")]
		public event DataMatchEventHandler	DataPacketMatch
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add{_DataPacketMatch += value;}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove{_DataPacketMatch -= value;}
		}

		public void DoDataPacketMatch(DataMatchEventArgs e)
		{
			try
			{
				if(_DataPacketMatch != null)
					_DataPacketMatch(this, e);
			}
			catch(Exception E)
			{
				// A handler exception is wrapped and rethrown, so it reaches the dispatcher's
				// catch and then DoPortException.
				throw new Exception(DATAPACKETMATCH_EXCEPTION, E);
			}
		}

		[Description("Occurs when a Timer expires.")]
		public event TimerExpiredEventHandler TimerExpired
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add{_TimerExpired += value;}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove{_TimerExpired -= value;}
		}

		void IPort.DoTimerExpired(TimerExpiredEventArgs e)
		{
			_DebugLog.AddDebugEntry(DebugLogType.Timer, DebugLogSubType.Expired, e.Handle);

			if(_TimerExpired != null)
				_TimerExpired(this, e);
		}

		[Description("Occurs when a Winsock error is raised.")]
		public event WinsockErrorEventHandler WinsockError
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add{_WinsockError += value;}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove{_WinsockError -= value;}
		}

		private void DoWinsockError(int errorCode)
		{
			// When no WinsockError handler is attached, socket errors surface as exceptions on
			// whatever thread raised them.
			if (_WinsockError != null)
				_WinsockError(this, new WinsockErrorEventArgs(errorCode));
			else
				throw new WinsockPortException(ErrorCodes.SocketException, new SocketException(errorCode));
		}

		private void DoWinsockError(SocketException se)
		{
			if (_WinsockError != null)
				_WinsockError(this, new WinsockErrorEventArgs(se.ErrorCode));
			else
				throw new WinsockPortException((ErrorCodes) se.ErrorCode, se);
		}

		[Description("Occurs when a client attempts to connect.")]
		public event ClientAcceptEventHandler ClientAccept
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add{_ClientAccept += value;}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove{_ClientAccept -= value;}
		}

		private bool DoClientAccept(EndPoint endPoint)
		{
			if(_ClientAccept != null)
			{
				// When a handler accepts, RemoteAddress is set here and again after the socket
				// swap in ListenThread.
				ClientAcceptEventArgs args = new ClientAcceptEventArgs((System.Net.IPEndPoint)endPoint);

				_ClientAccept(this, args);

				if(args.Accept)
					_RemoteAddress = new IPEndPointHelper((System.Net.IPEndPoint)endPoint);

				return args.Accept;
			}

			// With no ClientAccept handler, every incoming client is accepted.
			return true;
		}

		[Description("Occurs when a Capture operation detects an error.")]
		public event CaptureStreamErrorEventHandler CaptureStreamError
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add{_CaptureStreamError += value;}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove{_CaptureStreamError -= value;}
		}

		internal void DoPortException(Exception exception)
		{
			// NOTE: The AddExceptionEntry is called here, although the port exception
			// can be handled by the owner. This is an internal error and should
			// always appear in the log.
			AddExceptionEntry("PortException", exception);

			// With no PortException handler, the exception is rethrown. On a worker thread this
			// ends that thread.
			if (_PortException != null)
				_PortException(this, new PortExceptionEventArgs(exception));
			else
				throw exception;
		}

		[Description("Occurs when an otherwise untrappable exception is thrown.")]
		public event PortExceptionEventHandler	PortException
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add{_PortException += value;}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove{_PortException -= value;}
		}

		private void DoReadDataFilter(ReadDataFilterEventArgs e)
		{
			if (_ReadDataFilter != null)
			{
				_ReadDataFilter(this, e);
			}
		}

		[Description("Occurs when data is received, prior to processing by the WinsockPort.")]
		public event ReadDataFilterEventHandler	ReadDataFilter
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add{_ReadDataFilter += value;}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove{_ReadDataFilter -= value;}
		}

		private void DoWriteDataFilter(WriteDataFilterEventArgs e)
		{
			if (_WriteDataFilter != null)
			{
				_WriteDataFilter(this, e);
			}
		}

		[Description("Occurs immediately before data is sent to the output buffer.")]
		public event WriteDataFilterEventHandler WriteDataFilter
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add{_WriteDataFilter += value;}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove{_WriteDataFilter -= value;}
		}
		#endregion

		#region Properties
		[Browsable(false)]
		bool ILoggable.InDesignMode
		{
			get {return DesignMode;}
		}

		[DefaultValue(0)]
		[Browsable(false)]
		public int InterCharDelay
		{
			get{return _InterCharDelay;}
			set
			{
				_InterCharDelay = value;

				// A delay above zero switches the output thread to byte-by-byte sending. Zero or a
				// negative value disposes the timer event and sends whole blocks.
				if (_InterCharDelay > 0)
				{
					if (_InterCharResetEvent == null)
						_InterCharResetEvent = new ResetEvent(true, false);
				}
				else
				{
					if (_InterCharResetEvent != null)
						_InterCharResetEvent.Dispose();
					_InterCharResetEvent = null;
				}
			}
		}

		[Category("Port configuration")]
		[Description("The size of the input buffer")]
		[DefaultValue(8192)]
		public int InputBufferSize
		{
			get{return _InputBufferSize;}
			set
			{
				// Changes are ignored while connected, because the receive buffers are sized when
				// the dispatcher starts.
				if (!_Connected)
					_InputBufferSize = value;
			}
		}

		[Description("The size of the output buffer.")]
		[Category("Port configuration")]
		[DefaultValue(8192)]
		public int OutputBufferSize
		{
			get{return _OutputBufferSize;}
			set{_OutputBufferSize = value;}
		}

		[Browsable(false)]
		public bool Listening
		{
			get{return _Listening;}
		}

		[Category("Data")]
		[Description("User-defined data associated with the WinsockPort.")]
		[DefaultValue(null)]
		[TypeConverter(typeof(StringConverter))]
		public object Tag
		{
			get {return _Tag;}
			set {_Tag = value;}
		}

		[Browsable(false)]
		public string Identity
		{
			get
			{
				return string.Format("Winsock: Local  = {0}:{1}\r\n         Remote = {2}:{3}",
					LocalAddress.Address, LocalAddress.Port,
					RemoteAddress.Address, RemoteAddress.Port);
			}
		}

		[Category("Debugging")]
		[Description("A DebugLog used to record activity")]
		[TypeConverter(typeof(DebugLogConverter))]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public IDebugLog Log
		{
			get {return _DebugLog;}
		}

		[EditorAttribute(typeof(DataPacketEditor),typeof(System.Drawing.Design.UITypeEditor))]
		[TypeConverter(typeof(DataPacketConverter))]
		[Category("Port configuration")]
		[Description("A mechanism for executing Regex expressions against incoming data")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public DataMatchPacket DataPacket
		{
			get{return _DataPacket;}
		}

		[Category("Port configuration")]
		[Description("An instance of a timer class")]
		[Browsable(false)]
		public TimerCollection Timers
		{
			get{return _Timers;}
		}

		[Category("Port configuration")]
		[Description("The address of the remote system.")]
		[TypeConverter(typeof(IPEndPointConverter))]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public IPEndPointHelper RemoteAddress
		{
			get{return _RemoteAddress;}
		}

		[Description("The local address used for the connection.")]
		[Category("Port configuration")]
		[TypeConverter(typeof(IPEndPointConverter))]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public IPEndPointHelper LocalAddress
		{
			get{return _LocalAddress;}
		}

		protected bool ShouldSerializeLocalAddress()
		{
			return (_LocalAddress.Address != LocalIPAddress);
		}

		public void ResetLocalAddress()
		{
			LocalAddress.Address = _LocalIPAddress;
			LocalAddress.Port = 23;
		}

		protected bool CanResetLocalAddress()
		{
			return (_LocalAddress.Address != LocalIPAddress);
		}

		[Browsable(false)]
		public string LocalIPAddress
		{
			get
			{
				try
				{
					// The first successful lookup is cached. A failure stores the inner
					// exception's message, which is then returned as the address text.
					if (_LocalIPAddress.Length == 0)
					{
						IPHostEntry ipAddrEntry = IPEndPointHelper.Resolve(Dns.GetHostName());
						if (ipAddrEntry.AddressList.Length > 0)
						{
							IPEndPoint endPoint = new IPEndPoint(ipAddrEntry.AddressList[0], 23);
							_LocalIPAddress = endPoint.Address.ToString();
						}
						else
						{
							_LocalIPAddress = "<none>";
						}
					}
				}
				catch(Exception E)
				{
					// This assumes the caught exception has an inner exception. Any other
					// exception type would throw a NullReferenceException here.
					_LocalIPAddress = E.InnerException.Message;
				}

				return _LocalIPAddress;
			}
		}

		public string[] LocalIPAddresses()
		{
			string[] addresses = null;

			try
			{
				IPHostEntry ipAddrEntry = IPEndPointHelper.Resolve(Dns.GetHostName());
				addresses = new string[ipAddrEntry.AddressList.Length];

				for (int i = 0; i < ipAddrEntry.AddressList.Length; i++)
				{
					IPEndPoint endPoint = new IPEndPoint(ipAddrEntry.AddressList[i], 23);
					addresses[i] = endPoint.Address.ToString();
				}
			}
			catch
			{
				return new string[0];
			}

			return addresses;
		}


		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public WinsockServer Owner
		{
			get{return _Owner;}
		}

		[Browsable(false)]
		public int ServerIndex
		{
			get{return _ServerIndex;}
		}

		[Browsable(false)]
		public bool Connected
		{
			get{return _Connected;}
		}
		
		[Browsable(false)]
		public bool Open
		{
			get {return Connected;}
			set
			{
				if (value)
					Connect();
				else
					Disconnect();
			}
		}

		protected bool ShouldSerializeOpen()
		{
			return false;
		}

		[Category("Port configuration")]
		[Description("Enables handling of incoming Telnet IAC characters.")]
		[DefaultValue(false)]
		public bool Telnet
		{
			get {return _TelnetManager.Active;}
			set {_TelnetManager.Active = value;}
		}

		[Browsable(false)]
		[DefaultValue(false)]
		public bool UseReceiveThread
		{
			get{return _UseReceiveThread;}
			set{_UseReceiveThread = value;}
		}

		[Category("Port configuration")]
		[Description("Configurable tweak definitions.")]
		[Browsable(false)]
		public Tweaks Tweaks
		{
			get{return _Tweaks;}
		}

		[Browsable(false)]
		public Match WaitForLastMatch
		{
			get{return _WaitFor.LastMatch;}
		}
		#endregion

		#region Public Methods
		//-----------------------------------------
		//---------- Open  -------------------
		/// <summary>
		/// Initiates an outgoing network connection.
		/// </summary>
		/// <param name="remoteEndPoint">An <see cref="IPEndPoint"/> instance referencing the desired remote address.</param>
		public void Connect(IPEndPoint remoteEndPoint)
		{
			if (!Connected)
			{
				_killThreads = false;

				try
				{
					_DebugLog.AddDebugEntry(DebugLogType.Start);
					_DebugLog.AddDebugEntry(DebugLogType.Winsock, DebugLogSubType.Connect, 0, Misc.StringToBytes(remoteEndPoint.ToString()));
					_socket = new System.Net.Sockets.Socket(remoteEndPoint.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
					_socket.Connect(remoteEndPoint);

					// The dispatcher is started before PortOpenClose, so _dispatcherThread is set
					// when DoPortOpenClose reads its hash code.
					StartDispatcher();
					DoPortOpenClose(new PortOpenCloseEventArgs(true));
				}
				catch(SocketException se)
				{
					AddExceptionEntry("SocketException", se);
					DoWinsockError(se);
				}
			}
		}

		//-----------------------------------------
		//------- Overload -----------------------
		/// <summary>
		/// Initiates an outgoing network connection.
		/// Uses the <see cref="RemoteAddress"/> property of <b>this</b>
		/// </summary>
		public void Connect()
		{
			if (!Connected)
			{
				//If the address is not an ip address, resolve it
				IPEndPoint epRemote = null;
				// The pattern is unanchored, so any text containing a dotted quad is treated as a
				// literal address and handed to IPAddress.Parse.
				Regex ipAddr = new Regex(@"((\d){1,3}\.){3}(\d){1,3}");
				if (ipAddr.IsMatch(_RemoteAddress.Address))
				{
					epRemote = new IPEndPoint(IPAddress.Parse(_RemoteAddress.Address), _RemoteAddress.Port);
				}
				else
				{
					IPHostEntry ipAddrEntry = IPEndPointHelper.Resolve(_RemoteAddress.Address);
					if (ipAddrEntry.AddressList.Length > 0)
						epRemote = new IPEndPoint(ipAddrEntry.AddressList[0], _RemoteAddress.Port);
					else
					{
						DoWinsockError((int)ErrorCodes.BadAddress);
						return;
					}
				}

				Connect(epRemote);
			}
		}

		//-----------------------------------------
		//------ Open -------------------------
		public bool Listen(IPEndPoint localEndPoint)
		{
			_LocalAddress.Address = localEndPoint.Address.ToString();
			_LocalAddress.Port = localEndPoint.Port;
			return Listen();
		}

		//-----------------------------------------
		//------ Overload ------------------------
		public bool Listen(int port)
		{
			// This listens on the first address resolved for the local host name. A multi-homed
			// machine may need the IPEndPoint overload instead.
			IPEndPoint localEP = new IPEndPoint(IPEndPointHelper.Resolve(Dns.GetHostName()).AddressList[0], port);
			return Listen(localEP);
		}

		//------ Overload ------------------------
		public bool Listen()
		{
			if (_Connected || _Listening)
				return false;

			_killThreads = false;

			try
			{
				AddListeningEntry(null);
				IPEndPoint localEP = LocalAddress.ToIPEndPoint();
				_socket = new System.Net.Sockets.Socket(localEP.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);

				// Address reuse defaults to on unless a tweak turns it off. This lets a port be
				// re-bound straight after a previous close.
				if (_Tweaks.BoolValue(TweakKey.WinsockAllowReuseAddress, true))
				{
					_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
				}

				_socket.Bind(localEP);

				CreateUtilityEvent(true);

				_listeningThread = new Thread(new ThreadStart(ListenThread));
				_listeningThread.Priority = ThreadPriority.Normal;
				Threading.SetupThread(_listeningThread, "Listening thread");
				_listeningThread.Start();

				// This waits until ListenThread is running, so _Listening is only set after the
				// thread exists.
				_utilityEvent.WaitOne();

				_Listening = true;
				return true;
			}
			catch(SocketException se)
			{
				DoWinsockError(se);
				return false;
			}
		}

		private void ListenThread()
		{
			try
			{
				// The backlog is 1. The starter is released by _utilityEvent only once the socket
				// listens. The socket is read once, since after a Disconnect a new Listen may
				// replace it before this thread ends.
				Socket listener = _socket;
				listener.Listen(1);
				_utilityEvent.Set();
				bool accepted = false;

				while (!accepted)
				{
					if (_socket == null)
						break;

					// Accept blocks until a client arrives or the socket is closed. When
					// Disconnect closes the socket, error 10004 results, and that error is
					// swallowed below.
					Socket client = listener.Accept();

					if (client != null)
					{
						// On acceptance, the listening socket is closed and replaced by the client
						// socket, so only one connection is ever served per Listen call.
						if (DoClientAccept(client.RemoteEndPoint))
						{
							// It's this easy :)
							listener.Close();
							_socket = client;

							// Tell the world
							_Connected = true;
							_Listening = false;
							_RemoteAddress = new IPEndPointHelper((IPEndPoint)_socket.RemoteEndPoint);

							// Start the dispatcher
							_DebugLog.AddDebugEntry(DebugLogType.Winsock, DebugLogSubType.Connect, 0, Misc.StringToBytes(((IPEndPoint)_socket.RemoteEndPoint).ToString()));
							StartDispatcher();
							DoPortOpenClose(new PortOpenCloseEventArgs(true));

							accepted = true;
						}
						else
						{
							// No, situation normal:
							client.Shutdown(SocketShutdown.Both);
							client.Close();
							// After a rejected client, the loop ends only when _killThreads has
							// been set. Otherwise it keeps accepting.
							accepted = _killThreads;
						}
					}
				}
			}
			catch(SocketException se)
			{
				if (se.ErrorCode != 10004)
					DoWinsockError(se);
			}
			catch(ObjectDisposedException)
			{
				// Disconnect closed the socket before Accept was reached.
			}
		}

		//-------------------------------------------
		//---------- Methods ------------------------
		/// <summary>
		/// Write an array of bytes to the port.
		/// </summary>
		/// <param name="bytes">The array of bytes to write.</param>
		/// <returns>A <see cref="PutNotifyResult"/> object.</returns>
		public PutNotifyResult Put(byte[] bytes)
		{
			// Put is only allowed while connected. The output buffer and thread are created lazily
			// on the first write after each open.
			if (!(Connected))
				throw new WinsockPortException(ErrorCodes.WinsockNotConnected);

			if (_outputBuffer == null)
			{
				_outputBuffer = new OutputBuffer();
				_outputEvent  = new ResetEvent(false, false);
			}

			PutNotifyResult result = _outputBuffer.Write(bytes);

			if (_outputThread == null)
			{
				CreateUtilityEvent(true);

				//Create and start the output thread.
				_outputThread = new Thread(new ThreadStart(OutputThread));
				Threading.SetupThread(_outputThread, "Output Thread");
				_outputThread.Priority = ThreadPriority.Normal;
				_outputThread.Start();
				// This waits until OutputThread has started, so the first write is not signalled
				// before the thread waits.
				_utilityEvent.WaitOne();
			}
			else
			{
				if (_outputEvent != null)
					_outputEvent.Set();
			}

			return result;
		}

		//------ Overload ------------------------
		/// <summary>
		/// Write a byte to the port.
		/// </summary>
		/// <param name="b">The byte to write.</param>
		/// <returns>A <see cref="PutNotifyResult"/> object.</returns>
		public PutNotifyResult Put(byte b)
		{
			byte[] buf = new byte[1];
			buf[0] = b;

			return Put(buf);
		}

		//------ Overload ------------------------
		/// <summary>
		/// Write a character to the port.
		/// </summary>
		/// <param name="c">The character to write.</param>
		/// <returns>A <see cref="PutNotifyResult"/> object.</returns>
		public PutNotifyResult Put(char c)
		{
			byte[] buffer = new byte[1];
			// Only the low byte of the char is sent, and the same applies to char[] in the params
			// overload.
			buffer[0] = (byte) c;
			return Put(buffer);
		}

		//------ Overload ------------------------
		/// <summary>
		/// Write a string to the port.
		/// </summary>
		/// <param name="s">The string to write.</param>
		/// <returns>A <see cref="PutNotifyResult"/> object.</returns>
		public PutNotifyResult Put(string s)
		{
			return Put(Misc.StringToBytes(s));
		}

		//------ Overload ------------------------
		/// <summary>
		/// Write data from a stream to the port.
		/// </summary>
		/// <param name="stream">A <see cref="Stream"/>-derived descendant class.</param>
		/// <returns>A <see cref="PutNotifyResult"/> object.</returns>
		public PutNotifyResult Put(Stream stream)
		{
			int bytesRead;
			PutNotifyResult result = null;
			byte[] buffer;

			do
			{
				// Data is read in chunks of at most OutputBufferSize. For example, a 20000-byte
				// stream with size 8192 is queued as 8192, 8192 and 3616 bytes. An empty stream
				// returns null.
				buffer = new byte[_OutputBufferSize];
				bytesRead = stream.Read(buffer, 0, _OutputBufferSize);
				if (bytesRead == 0) break;

				if (bytesRead < _OutputBufferSize)
				{
					byte[] data = new byte[bytesRead];
					Array.Copy(buffer, 0, data, 0, bytesRead);
					buffer = data;
				}

				result = Put(buffer);
			}
			while (bytesRead > 0);

			return result;
		}

		//------ Overload ------------------------
		/// <summary>
		/// Write a set of bytes to the port.
		/// </summary>
		/// <param name="bytes">Array of bytes to write.</param>
		/// <param name="index">Starting location in the array.</param>
		/// <param name="count">Number of bytes to write.</param>
		/// <returns>A <see cref="PutNotifyResult"/> object.</returns>
		public PutNotifyResult Put(byte[] bytes, int index, int count)
		{
			PutNotifyResult result = null;

			// count is clipped to what remains after index. For example, a length of 10, index 8
			// and count 5 gives count 2. A count of zero or less queues nothing and returns null.
			if  (bytes.Length < (index + count))
				count = bytes.Length - index;

			if  (count > 0)
			{
				byte[] buffer = new byte[count];
				Array.Copy(bytes, index, buffer, 0, count);
				result = Put(buffer);
			}

			return result;
		}

		//------ Overload ------------------------
		/// <summary>
		/// Write a set of bytes to the port.
		/// </summary>
		/// <param name="bytes">Array of bytes to write.</param>
		/// <param name="index">Starting position in the array to write from.</param>
		/// <returns>A <see cref="PutNotifyResult"/> object.</returns>
		public PutNotifyResult Put(byte[] bytes, int index)
		{
			PutNotifyResult result = null;

			if  (index < bytes.Length)
			{
				byte[] buffer = new byte[bytes.Length - index];
				Array.Copy(bytes, index, buffer, 0, buffer.Length);
				result = Put(buffer);
			}

			return result;
		}

		//------ Overload ------------------------
		/// <summary>
		/// Write values of type: byte, byte[], string (only) to the port.
		/// </summary>
		public PutNotifyResult Put(params object[] o)
		{
			PutNotifyResult result = null;

			for  (int i = 0; i < o.Length; i++)
			{
				if  (o[i] is byte)
					result = Put((byte) o[i]);
				else if  (o[i] is byte[])
					result = Put((byte[]) o[i]);
				else if  (o[i] is char)
					result = Put((char) o[i]);
				else if  (o[i] is char[])
				{
					for  (int j = 0; j < ((char[]) o[i]).Length; j++)
						result = Put((byte) ((char[]) o[i])[j]);
				}
				else if  (o[i] is string)
					result = Put((string) o[i]);
				else if  (o[i] is Stream)
					result = Put((Stream) o[i]);
				else if  (o[i] is CharConstant)
					result = Put((byte) (int) (CharConstant) o[i]);

				else
					throw new ArgumentException("Invalid type for Put");
			}

			return result;
		}

		//-------------------------------------------
		//---------- Methods ------------------------
		/// <summary>
		/// Wait for one string to be matched.
		/// </summary>
		/// <param name="waitString">String to wait for.</param>
		/// <returns>-2 if data avail (including timer), -1 if timeout, zero-based index of successful compare otherwise</returns>
		public int WaitFor(string waitString)
		{
			_DebugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Wait, "WaitFor({0})", waitString);
			_WaitFor.Timeout = 0;
			// -3 is only returned when the wait threw and a PortException handler swallowed the
			// exception.
			int ret = -3;
			
			try
			{
				ret = _WaitFor.Wait(new string[1] {waitString});
			}
			catch(Exception E)
			{
				DoPortException(E);
			}
			return ret;
		}

		//------ Overload ------------------------
		/// <summary>
		/// Wait for one of many strings to be matched.
		/// </summary>
		/// <param name="waitStrings">Array of strings to wait for.
		/// Array index corresponds to return value.</param>
		/// <returns>-2 if DataAvail (including timer), -1 if timeout, zero-based index of successful compare otherwise</returns>
		public int WaitFor(params string[] waitStrings)
		{
			_WaitFor.Timeout = 0;
			int ret = -3;

			try
			{
				ret = _WaitFor.Wait(waitStrings);
			}
			catch(Exception E)
			{
				DoPortException(E);
			}

			return ret;
		}

		//------ Overload ------------------------
		/// <summary>
		/// Wait for one string to be matched.
		/// </summary>
		/// <param name="timeout">Millisecond timeout.</param>
		/// <param name="waitString">String to wait for.</param>
		/// <returns>-2 if data avail (including timer), -1 if timeout, zero-based index of successful compare otherwise</returns>
		public int WaitFor(int timeout, string waitString)
		{
			_WaitFor.Timeout = timeout;
			int ret = -3;

			try
			{
				ret = _WaitFor.Wait(new string[1] {waitString});
			}
			catch(Exception E)
			{
				DoPortException(E);
			}
			return ret;
		}

		//------ Overload ------------------------
		/// <summary>
		/// Wait for one of many strings to be matched.
		/// </summary>
		/// <param name="timeout">Millisecond timeout.</param>
		/// <param name="waitStrings">Strings to wait for.
		/// Array index corresponds to return value.</param>
		/// <returns>-2 if DataAvail (including timer), -1 if timeout, zero-based index of successful compare otherwise</returns>
		public int WaitFor(int timeout, params string[] waitStrings)
		{
			_WaitFor.Timeout = timeout;
			int ret = -3;
			
			try
			{
				ret = _WaitFor.Wait(waitStrings);
			}
			catch(Exception E)
			{
				DoPortException(E);
			}

			return ret;
		}

		//-------------------------------------------
		//---------- Methods ------------------------
		/// <summary>
		/// Waits for one of many strings to be matched.
		/// </summary>
		/// <param name="waitStrings">Array of strings to wait for. Array index in the data
		/// corresponds with return value.</param>
		/// <returns>-2 if DataAvail (including timer), -1 if timeout or
		/// zero-based index of successful compare otherwise.</returns>
		public int SendAndWait(params string[] waitStrings)
		{
			_WaitFor.Timeout = 0;
			int ret = -3;
			
			try
			{
				ret = _WaitFor.SendAndWait(waitStrings);
			}
			catch(Exception E)
			{
				DoPortException(E);
			}
			
			return ret;
		}
		
		//------ Overload ------------------------
		/// <summary>
		/// Waits for one of many strings to be matched.
		/// </summary>
		/// <param name="timeout">Millisecond timeout.</param>
		/// <param name="waitStrings">Array of strings to wait for. Array index in the data
		/// corresponds with return value.</param>
		/// <returns>-2 if DataAvail (including timer), -1 if timeout or
		/// zero-based index of successful compare otherwise.</returns>
		public int SendAndWait(int timeout, params string[] waitStrings)
		{
			_WaitFor.Timeout = timeout;
			int ret = -3;
			
			try
			{
				ret = _WaitFor.SendAndWait(waitStrings);
			}
			catch(Exception E)
			{
				DoPortException(E);
			}

			return ret;
		}

		//-------------------------------------------
		//---------- Method -------------------------
		/// <summary>
		/// Closes the network connection and releases any associated threads.
		/// NOTE: This method must be explicitly on the main application before
		/// the parent objects are destroyed.
		/// </summary>
		public void Disconnect()
		{
			if (!_Connected && !_Listening)
				return;

            // A close already in progress on another thread is given up to 10 seconds. If it does
            // not finish, CloseDeadlock is thrown rather than closing twice.
            if (_portClosing)
            {
                //Port is in the middle of closing, so wait for it to finish
                DateTime t = DateTime.Now.AddSeconds(10);
                while (_portClosing && DateTime.Now < t)
                {
                    System.Threading.Thread.Sleep(1);
                }

                if (_portClosing)
                {
                    throw new WinsockPortException(ErrorCodes.CloseDeadlock);
                }
            }

            // PortClosing is raised before any thread or socket is torn down, so handlers can
            // still use the connection.
            DoPortClosing();
			_killThreads		= true;
			_portClosing		= true;

			if (_ReceiveEvent != null)
				_ReceiveEvent.Set();

			try
			{
				if (_outputThread != null && _outputEvent != null)
					_outputEvent.Set();

				if (_receiveThread != null && _ReceiveCompleteEvent != null)
					_ReceiveCompleteEvent.Set();

				if (_dispatcherThread != null && _ReceiveEvent != null)
					_ReceiveEvent.Set();

				// Shutdown is skipped for a listening socket, which has no connection to shut
				// down. Close alone is used so that the blocked Accept is abandoned. The socket is
				// read once, since a Disconnect on another thread may clear it meanwhile.
				Socket socket = _socket;
				if (socket != null)
				{
                    try
                    {
                        if (!_Listening)
                            socket.Shutdown(SocketShutdown.Both);

                        socket.Close();
                    }
                    catch (ObjectDisposedException)
                    { }
				}
			}
			finally
			{
				_portClosing = false;
				_Listening = false;
				_socket = null;
				_dispatcherThread = null;
				_ReceiveEvent = null;

				// PortOpenClose(false) is only raised if the port was actually connected. Closing
				// a listener that never accepted a client raises no close event.
				if (_Connected)
				{
					DoPortOpenClose(new PortOpenCloseEventArgs(false));
					_DebugLog.AddDebugEntry(DebugLogType.End);
				}

				// Only a standalone port flushes its log here. Ports owned by a WinsockServer
				// leave the log to the server.
				if (_Owner == null)
				{
					_DebugLog.WriteLog();
				}
			}
		}

		//-------------------------------------------
		//------ Methods ------------------------
		/// <summary>
		/// Adds a stream to which all received data will be written.
		/// </summary>
		/// <param name="captureStream">The Stream to write to.</param>
		/// <returns>An int sometimes used as a handle to the Stream.</returns>
		public int Capture(Stream captureStream)
		{
			if (captureStream == null)
				return -1;

			lock (_CapturedStreams)
			{
				return _CapturedStreams.Add(captureStream);
			}
		}

		//------ Method ------------------------
		/// <summary>
		/// Releases a capture Stream, so that no further data is
		/// written to it. This does not cause the object to Dispose.
		/// </summary>
		/// <param name="handle">The handle returned from Capture.</param>
		public void ReleaseCapture(int handle)
		{
			lock (_CapturedStreams)
			{
				// Handles are ArrayList indexes. A released slot is emptied, not removed, so every
				// later handle keeps naming its own stream.
				if ((handle >= 0) && (handle < _CapturedStreams.Count))
					_CapturedStreams[handle] = null;
				else
					throw new IndexOutOfRangeException();
			}
		}

		//------ Method ------------------------
		/// <summary>
		/// Releases all previously captured streams.
		/// This does not cause the objects to Dispose.
		/// </summary>
		public void ReleaseAllCaptures()
		{
			lock (_CapturedStreams)
			{
				_CapturedStreams.Clear();
			}
		}
		#endregion

		#region Protected Methods
		/// <summary>
		/// A stream that throws is reported through CaptureStreamError and kept in the list. The
		/// remaining streams still receive the data.
		/// </summary>
		protected void DoCapture(DataAvailEventArgs e)
		{
			lock (_CapturedStreams)
			{
				for (int x = 0; x < _CapturedStreams.Count; x++)
				{
					if (_CapturedStreams[x] == null)
						continue;
					try
					{
						((Stream) _CapturedStreams[x]).Write(e.Data(), 0, e.Size);
					}
					catch(Exception ex)
					{
						OnCaptureStreamError(new CaptureStreamErrorEventArgs((Stream) _CapturedStreams[x], ex));
					}
				}
			}
		}

		protected virtual void OnCaptureStreamError(CaptureStreamErrorEventArgs e)
		{
			if (_CaptureStreamError != null)
			{
				_CaptureStreamError(this, e);
			}
		}
		#endregion

		#region Public methods
		/// <summary>
		/// Clone the object.
		/// </summary>
		/// <returns>A copy of the object.</returns>
		public object Clone()
		{
			WinsockPort w = (WinsockPort) MemberwiseClone();
			// MemberwiseClone shares the socket, threads, events and buffers with the source. Only
			// the log, data packet and timers are copied.
			w._DebugLog		= (DebugLog) _DebugLog.Clone(w);
			w._DebugLog.ClearLog();
			w._DataPacket	= (DataMatchPacket) _DataPacket.Clone();
			w._DataPacket.SetPort(w);
			w._Timers		= (TimerCollection) _Timers.Clone();

			return w;
		}
		#endregion

		#region Internal Methods
		internal void SetOwner(WinsockServer owner, bool sharedLog, int serverIndex)
		{
			_Owner = owner;
			_ServerIndex = serverIndex;

			IDebugLog debugLog = _Owner.Log;

			// A shared log replaces this port's own log with a proxy. Otherwise the owner's log
			// settings are copied onto the existing log.
			if (_Owner.LogOptions.Shared)
			{
				if (_DebugLog != null)
				{
					((IDisposable)_DebugLog).Dispose();
				}
				
				_DebugLog = new DebugLogProxy(this);
			}
			else
			{
				_DebugLog.AppendToLog = debugLog.AppendToLog;
				_DebugLog.LogAllHex = debugLog.LogAllHex;
				_DebugLog.LogHex = debugLog.LogHex;
				_DebugLog.LogToConsole = debugLog.LogToConsole;
				_DebugLog.Verbose = debugLog.Verbose;
			}

			_DebugLog.Enabled = debugLog.Enabled;
		}

		internal void SetServerIndex(int index)
		{
			_ServerIndex = index;
		}

		private void AddExceptionEntry(string msgPrefix, Exception E)
		{
			DebugLogRecord[] recs = new DebugLogRecord[2];
			recs[0] = new DebugLogRecord(string.Format("{0}: {1}", msgPrefix, E.Message), DebugLogType.Error, DebugLogSubType.Error, 0);
			recs[1] = new DebugLogRecord(string.Format("StackTrace: {0}", E.StackTrace), DebugLogType.Error, DebugLogSubType.Verbose, 0);
			_DebugLog.AddRange(recs);
		}

		private void AddListeningEntry(Socket socket)
		{
			DebugLogRecord[] recs = new DebugLogRecord[2];
			recs[0] = new DebugLogRecord(DebugLogType.Start, DebugLogSubType.None, 0, (byte[])null);

			if (socket == null)
				recs[1] = new DebugLogRecord(DebugLogType.Winsock, DebugLogSubType.Connect, 0, (byte[])null);
			else
				recs[1] = new DebugLogRecord(DebugLogType.Winsock, DebugLogSubType.Connect, 0, Misc.StringToBytes(((IPEndPoint)socket.RemoteEndPoint).ToString()));

			_DebugLog.AddRange(recs);
		}

		private void CreateUtilityEvent(bool manualReset)
		{
			// An existing event is reused and reset. Its reset mode stays as first created,
			// whatever manualReset is passed later.
			if (_utilityEvent == null)
				_utilityEvent = new ResetEvent(manualReset, false);
			else
				_utilityEvent.Reset();
		}

		// Called by server when a connection occurs. The server doesn't have someplace
		// to stash two threads, so the port gets the connection handed to it.
		internal void ServerHandoff(Socket socket)
		{
			// A socket accepted by the server is adopted already connected. Only the missing log
			// entries, the dispatcher and the open event follow.
			_socket = socket;
			_Connected = true;
			_Listening = false;
			_RemoteAddress = new IPEndPointHelper((IPEndPoint)socket.RemoteEndPoint);

			//Add the DL entries not done by Listen
			AddListeningEntry(_socket);
			StartDispatcher();
			DoPortOpenClose(new PortOpenCloseEventArgs(true));
		}

		//--- OutputThread ---
		private void OutputThread()
		{
			try
			{
				try
				{
					// This releases Put, which waits on _utilityEvent so that the thread is
					// running before Put returns.
					_utilityEvent.Set();
					while(!_killThreads)
					{
						DoDataSending();

						while(_outputBuffer.HasData)
						{
							byte[] outputBufferContent = _outputBuffer.Read(_OutputBufferSize);

							if(outputBufferContent.Length > 0 && _socket != null)
							{
								if (_InterCharDelay <= 0)
								{
									_socket.Send(outputBufferContent);
									_DebugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.WriteCom, outputBufferContent.GetLength(0), outputBufferContent);
								}
								else
								{
									foreach (byte ch in outputBufferContent)
									{
										if (_socket != null && _socket.Connected)
										{
											_socket.Send(new byte[1] {ch});
											_DebugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.WriteCom, 1, new byte[1] {ch});
											// The reset event is never set. WaitOne acts purely as
											// a timed sleep of _InterCharDelay milliseconds
											// between single-byte sends.
											_InterCharResetEvent.WaitOne(_InterCharDelay);
										}

										if (_killThreads)
											break;
									}
								}

								if (_killThreads)
									break;
							}
						}
			
						if (!_killThreads)
						{
							DoOutputBufferEmpty();
							// The output thread sleeps here until Put or Disconnect sets
							// _outputEvent. OutputBufferEmpty is raised once per drain, before the
							// wait.
							_outputEvent.WaitOne();
						}
					}
				}
				catch(System.ObjectDisposedException)
				{
				}
				catch(SocketException se)
				{
					// These codes come from normal shutdown or disconnect while sending, so they
					// are not reported. Any other socket error goes to DoWinsockError.
					if (!(se.ErrorCode == 10004 |					//thread abort
						  se.ErrorCode == 10038 |					//object disposed
						  se.ErrorCode == 10053 |					// socket disconnect
						  se.ErrorCode == 10054 |					// socket disconnect
						  se.ErrorCode == 10057 |					// socket disconnect
						  se.ErrorCode == 10058))					//shutdown
							DoWinsockError(se);
				}
				catch(Exception E)
				{
					if (!(E is ThreadAbortException))
						DoPortException(E);
				}
			}
			finally
			{
				_outputEvent		= null;
				_outputBuffer		= null;
				_outputThread		= null;
			}
		} //OutputThread

		//----- StartDispatcher -----
		private void StartDispatcher()
		{
			// The shared input buffer is only allocated when the receive-thread mode is used. The
			// asynchronous path allocates its own buffer in StateObject.
			if (_UseReceiveThread)
				_InputBuffer = new byte[_InputBufferSize];

			if (_utilityEvent == null)
				_utilityEvent = new ResetEvent(true, false);
			else
				_utilityEvent.Reset();

			_dispatcherThread = new Thread(new ThreadStart(Dispatcher));
			Threading.SetupThread(_dispatcherThread, "Dispatcher Thread");

			// Only a standalone port gets AboveNormal priority. Ports handed out by a
			// WinsockServer (ServerIndex set) stay at Normal priority.
			if (_ServerIndex == -1)
				_dispatcherThread.Priority = ThreadPriority.AboveNormal;
			else
				_dispatcherThread.Priority = ThreadPriority.Normal;

			_dispatcherThread.Start();
		}

		//--- ReceiveCallback ---
		private static void ReceiveCallback(IAsyncResult ar)
		{
			StateObject state		= (StateObject) ar.AsyncState;
			Socket workSocket		= state.WorkSocket;

			try
			{
				// EndReceive is only called while the socket still reports connected. Otherwise
				// BytesRead keeps its previous value, and the dispatcher reads that stale count
				// when it wakes.
				if (workSocket.Connected)
					state.BytesRead			= workSocket.EndReceive(ar);
			}
			catch(SocketException e)
			{
				//10053: - The socket was closed by this side of the connection.
				if (e.ErrorCode == 10054)	// Remote host forcibly closed connection.
				{
					// Error 10054 is handled as a normal remote close, and the port is
					// disconnected. Every other error except 995 and 10004 is raised through DoWinsockError.
					state.Port.Disconnect();
				}
				else if (e.ErrorCode != 995 && e.ErrorCode != 10004)	// I/O aborted; 10004: Mono's receive cut short by our own Close
				{
					state.Port.DoWinsockError(e);
				}
			}
			catch(ObjectDisposedException)
			{
				state.Port.Disconnect();
			}
			finally
			{
				// The dispatcher is only woken while the port is undisposed and connected. A
				// receive that ends after Disconnect has cleared _ReceiveEvent therefore signals
				// nothing.
				if (!state.Port._Disposed && state.Port.Connected && state.Port._ReceiveEvent != null)
				{
					state.Port._ReceiveEvent.Set();
				}
			}
		}

		//--- ReceiveThread ---
		//Thread to loop waiting for data to be read
		private void ReceiveThread()
		{
			_ReceiveCompleteEvent = new ResetEvent(false, false);

			while (!_killThreads && _socket != null && _socket.Connected)
			{
				try
				{
					// Receive blocks. A return of zero bytes means the remote side closed, so the
					// port is disconnected unless a close is already under way.
					int bytesRead = _socket.Receive(_InputBuffer, _InputBufferSize, SocketFlags.None);

					if (bytesRead > 0)
					{
						if (_Disposed)
						{
							break;
						}

						_DebugLog.AddDebugEntry(string.Format("read {0} bytes", bytesRead), true);
						_InputBufferUsed = bytesRead;
						_ReceiveEvent.Set();
						// This blocks until the dispatcher has copied _InputBuffer. A new Receive
						// into the same buffer would otherwise overwrite data not yet dispatched.
						_ReceiveCompleteEvent.WaitOne();
					}
					else
					{
						if (!_killThreads)
							Disconnect();
						break;
					}
				}
				catch(SocketException e)
				{
					if (!(e.ErrorCode == 10004 |					//Interrupted system call
						  e.ErrorCode == 10054))					//SoftConnRst - remote computer closed socket
						DoWinsockError(e);
				}
			}
		}

		//--- Dispatcher ---
		private void Dispatcher()
		{
			try
			{
				try
				{
					_utilityEvent.Set();
					_DebugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.ThreadStart);

					// _ReceiveEvent is created here on the dispatcher thread, after the starter
					// has been released by _utilityEvent. Code that signals it must tolerate null
					// until this line has run.
					_ReceiveEvent = new ResetEvent(false, false);
					_dispatcherWaitEvents = new ResetEvent[1] { _ReceiveEvent };

					StateObject state = null;

					if (_UseReceiveThread)
					{
						_receiveThread = new Thread(new ThreadStart(ReceiveThread));
						Threading.SetupThread(_receiveThread, "Receive thread");
						_receiveThread.Start();
					}
					else if (_socket != null)
					{
						state = new StateObject(this, _InputBufferSize);
						state.WorkSocket = _socket;

                        _socket.BeginReceive(state.Buffer, 0, _InputBufferSize, 0, new AsyncCallback(ReceiveCallback), state);
                    }

					while (!_killThreads)
					{
						int ix = 0;
						bool bEventSignalled;

						if (_ReceiveEvent != null)
						{
							bEventSignalled = _ReceiveEvent.WaitOne();

							if (bEventSignalled)
							{
								ix = 0;
							}
						}
			
						// Any wake-up of the dispatcher after Disconnect sets _killThreads, or
						// after the socket is gone or disconnected, ends the thread here without
						// raising DataAvail or any further events.
						// Disconnect may clear _socket on another thread at any time: it is read once.
						Socket socket = _socket;
						if ((_killThreads) | (socket == null) || (!socket.Connected))
							return;

						switch (ix)
						{
							case 0:		// Read event: Empty input buffer
							{
								// Order of operations:
								// 1. Call all data filters - port and tweaks
								// 2. Our internal data packet logic - using the filtered data
								// 3. Process data avail - its a net read - remember it has to happen on filtered data
								// 4. Start the next read
	
								byte[] byteBuffer = null;

								if (_UseReceiveThread)
								{
									if (_InputBufferUsed > 0)
									{
										byteBuffer = new byte[_InputBufferUsed];
										Array.Copy(_InputBuffer, byteBuffer, _InputBufferUsed);
									}
								}
								else
								{
									// state is only non-null on the asynchronous path. This branch
									// relies on _UseReceiveThread not changing while the
									// dispatcher runs.
									int bytesRead = state.BytesRead;

									if (bytesRead > 0)
									{
										byteBuffer = new byte[bytesRead];
										Array.Copy(state.Buffer, byteBuffer, bytesRead);
									}
								}

								if (byteBuffer != null)
								{
									ReadDataFilterEventArgs e = new ReadDataFilterEventArgs(byteBuffer);
									DoReadDataFilter(e);

									// When a filter supplies FilteredData, it fully replaces the
									// received bytes for logging, DataAvail and capture. A
									// zero-length result still raises DataAvail with Size 0.
									if (e.FilteredData != null)
									{
										byteBuffer = new byte[e.FilteredData.Length];
										Array.Copy(e.FilteredData, byteBuffer, e.FilteredData.Length);
									}

									//Record bytes read in DebugLog
									_DebugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.ReadCom, byteBuffer.Length, byteBuffer);

									//Set an event if packet match succeeds
									DataAvailEventArgs args = new DataAvailEventArgs(byteBuffer, byteBuffer.Length);
									DoDataAvail(args);

									// The next receive is only started after DataAvail returns.
									// Handlers therefore see each block before the shared buffer
									// (state.Buffer or _InputBuffer) is overwritten.
									if (!_killThreads)
									{
										//Restart the socket
										if (_UseReceiveThread)
										{
											// This releases ReceiveThread, which blocks after each
											// read until the dispatcher has copied _InputBuffer.
											// Without it the thread would never read again.
											_ReceiveCompleteEvent.Set();
										}
										else if (socket.Connected)
										{
                                            socket.BeginReceive(state.Buffer, 0, state.Buffer.Length, 0, new AsyncCallback(ReceiveCallback), state);
                                        }
									}
								}
								else	// throw it away and start over
								{
									// An empty read (zero bytes) counts as the remote side
									// closing. The port is disconnected unless a close is already
									// in progress, so Disconnect is not re-entered.
									if (!_portClosing)
										state.Port.Disconnect();
								}
								break;
							}
						}	//switch

					} //while (!_killThreads)
				}
				catch(SocketException e)
				{
					// Don't give the error if the port was killed without closing
					if (!(e.ErrorCode == 10004  |				//Interrupted system call
						  e.ErrorCode == 10053  |				//software caused connection abort - boot discon...
						  e.ErrorCode == 10054  |				//SoftConnRst
						  e.ErrorCode == 10058  |				//shutdown
						  e.ErrorCode == 10038))				//Object Disposed
						DoWinsockError(e);
				}
				catch(ObjectDisposedException)
				{
					// The socket was closed by Disconnect while a receive was being restarted.
				}
				catch(Exception E)
				{
					if (!(E is ThreadAbortException))
						DoPortException(E);
				}
			}
			finally
			{
				_dispatcherThread = null;
			}
		}

		//--- StateObject ---
		private class StateObject
		{
			private byte[]				_buffer;
			private int					_bytesRead;
			private WinsockPort			_port;
			private Socket				_workSocket = null;
	
			internal StateObject(WinsockPort port, int bufferSize)
			{
				_port   = port;
				_buffer = new byte[bufferSize];
			}
	
			public byte[]				Buffer		{get{return _buffer;}}
			public Socket				WorkSocket	{get{return _workSocket;}set{_workSocket = value;}}
			public int					BytesRead	{get{return _bytesRead;}set{_bytesRead = value;}}
			public WinsockPort			Port		{get{return _port;}}
		}
		#endregion
	}
}
