/*
 * Runs one TCP connection, either as a client that connects out or as a single-use listener that
 * accepts one peer, and exposes it through events, filters, captures and wait helpers. Connect,
 * Listen, ListenThread and ServerHandoff each end in StartDispatcher and then
 * DoPortOpenClose(true). The dispatcher thread waits on _ReceiveEvent, copies each received block,
 * runs ReadDataFilter, writes the log, raises DataAvail and then re-arms the receive. Put queues
 * bytes in _outputBuffer, which a lazily started output thread drains to the socket. All threads
 * stop on _killThreads, which Disconnect sets before it closes the socket and resets the state.
 */
namespace DraraTix.TransPort
{
	using System;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading;
	using System.Text.RegularExpressions;
	using System.Security.AccessControl;
	using DraraTix.TransPort.Platform;

	/// <summary>
	/// TCP port component; its connection state lives in _Connected, _Listening and _socket, and
	/// every worker thread watches _killThreads.
	/// </summary>
	public class WinsockPort: TransPortBaseComponent, IPort, ILoggable, IDisposable, ICloneable
	{
		#region Private Variables
		/// <summary>
		/// Set once Dispose has run, so a second Dispose or the finalizer does nothing;
		/// ReceiveCallback and ReceiveThread also check it before touching the port.
		/// </summary>
		bool _Disposed;
		private System.ComponentModel.Container components = null;
		private Thread _dispatcherThread;
		private Thread _outputThread;
		private Thread _listeningThread;
		private Thread _receiveThread;
		/// <summary>
		/// Stop flag polled by the dispatcher, output, listening and receive loops; Connect and
		/// Listen clear it and Disconnect sets it.
		/// </summary>
		private bool _killThreads;
		/// <summary>
		/// Created by the first Put after a connect and set to null by the output thread when it
		/// ends.
		/// </summary>
		internal OutputBuffer _outputBuffer;
		/// <summary>
		/// True while Disconnect is running, so a second Disconnect waits for it and the dispatcher
		/// does not start another close on an empty read.
		/// </summary>
		private bool _portClosing;
		private ResetEvent _outputEvent;
		private ResetEvent _ReceiveEvent;
		private ResetEvent _ReceiveCompleteEvent;
		/// <summary>
		/// Start handshake: a caller resets it, starts a thread, and that thread sets it once it
		/// runs.
		/// </summary>
		private ResetEvent _utilityEvent;
		private ResetEvent[] _dispatcherWaitEvents;
		private System.Net.Sockets.Socket _socket;
		private string _LocalIPAddress = "";
		private System.Collections.ArrayList _CapturedStreams = new System.Collections.ArrayList();
		private WaitFor _WaitFor;
		private WinsockServer _Owner;
		private object _Tag;
		/// <summary>
		/// Receive-thread mode only: ReceiveThread fills this and _InputBufferUsed, and the
		/// dispatcher copies out that many bytes.
		/// </summary>
		private byte[] _InputBuffer = null;
		private int _InputBufferUsed = 0;
		private bool _UseReceiveThread = false;
		private int _InterCharDelay = 0;
		private ResetEvent _InterCharResetEvent = null;
		internal Tweaks	_Tweaks;
		private TelnetManager _TelnetManager;
		private bool _Listening;
		private IDebugLog _DebugLog;
		private DataMatchPacket _DataPacket;
		internal TimerCollection _Timers;
		internal bool _Connected;
		/// <summary>
		/// -1 for a standalone port; a WinsockServer sets its own index through SetOwner or
		/// SetServerIndex.
		/// </summary>
		private int _ServerIndex = -1;
		private int _InputBufferSize = 8192;
		private int _OutputBufferSize = 8192;
		private IPEndPointHelper _RemoteAddress = new IPEndPointHelper();
		private IPEndPointHelper _LocalAddress = new IPEndPointHelper();
		#endregion

		#region Construction and Disposal
		public WinsockPort()
		{
			InitializeFields();
		}
		/// <summary>
		/// Builds the helper objects that receive this port as owner; Clone replaces three of them
		/// with copies.
		/// </summary>
		private void InitializeFields()
		{
			_DataPacket = new DataMatchPacket(this);
			_Timers = new TimerCollection(this);
			_DebugLog = new DebugLog(this);
			_WaitFor = new WaitFor(this);
			_Tweaks = new Tweaks();
			_TelnetManager = new TelnetManager(this);
		}
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		/// <summary>
		/// Marks the log as disposing before Disconnect so the closing entries know the port is
		/// going away, then releases helpers. The log is disposed only if this port owns it, not
		/// when it is a proxy for a shared server log. Pending output is flushed before the buffer
		/// is disposed.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if( !_Disposed )
			{
				if(_DebugLog != null)
					_DebugLog.IsDisposing = true;
				Disconnect();
				_DataPacket = null;
				_Timers = null;
				if(_DebugLog != null && (object)_DebugLog.Owner == this)
					_DebugLog.Dispose();
				if(_WaitFor != null)
					_WaitFor.Dispose();
				if(_outputBuffer != null)
				{
					_outputBuffer.Flush();
					_outputBuffer.Dispose();
				}
				_Disposed = true;
				// Only the explicit Dispose path suppresses the finalizer; when the finalizer
				// itself runs, that call is not needed.
				if(disposing)
					GC.SuppressFinalize(this);
			}
		}
		public new void Dispose()
		{
			Dispose(true);
		}
		~WinsockPort()
		{
			Dispose(false);
		}
		#endregion

		#region Event Things
		#region DataAvail
		private event DataAvailEventHandler _DataAvail;
		
		/// <summary>
		/// The add and remove accessors are synchronized on the instance, so subscribers can be
		/// added from any thread; every event below follows the same pattern.
		/// </summary>
		new public event DataAvailEventHandler DataAvail 
		{
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			add { _DataAvail = (DataAvailEventHandler)Delegate.Combine(_DataAvail, value); }
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			remove { _DataAvail = (DataAvailEventHandler)Delegate.Remove(_DataAvail, value); }
		}
		private void DoDataAvail(DataAvailEventArgs e)
		{	
			if( _DataAvail != null )
			{
				_DataAvail(this,e);
			}
		}
		#endregion
		#region DataSending
		private event DataSendingEventHandler _DataSending;
		
		public event DataSendingEventHandler DataSending 
		{
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			add { _DataSending = (DataSendingEventHandler)Delegate.Combine(_DataSending, value); }
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			remove { _DataSending = (DataSendingEventHandler)Delegate.Remove(_DataSending, value); }
		}
		private void DoDataSending()
		{	
			if( _DataSending != null )
			{
				_DataSending(this,EventArgs.Empty);
			}
		}
		#endregion
		#region OutputBufferEmpty
		private event OutputBufferEmptyEventHandler _OutputBufferEmpty;

		public event OutputBufferEmptyEventHandler OutputBufferEmpty 
		{
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			add { _OutputBufferEmpty = (OutputBufferEmptyEventHandler)Delegate.Combine(_OutputBufferEmpty, value); }
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			remove { _OutputBufferEmpty = (OutputBufferEmptyEventHandler)Delegate.Remove(_OutputBufferEmpty, value); }
		}
		private void DoOutputBufferEmpty()
		{	
			if( _OutputBufferEmpty != null )
			{
				_OutputBufferEmpty(this,EventArgs.Empty);
			}
		}
		#endregion
		#region PortOpenClose
		private event PortOpenCloseEventHandler _PortOpenClose;

		public event PortOpenCloseEventHandler PortOpenClose 
		{
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			add { _PortOpenClose = (PortOpenCloseEventHandler)Delegate.Combine(_PortOpenClose, value); }
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			remove { _PortOpenClose = (PortOpenCloseEventHandler)Delegate.Remove(_PortOpenClose, value); }
		}
		/// <summary>
		/// Updates the connection flags and the data packet state before any subscriber runs, so
		/// handlers already see the new Connected value. For an opening port it reads
		/// _dispatcherThread, so StartDispatcher must run before this call. Each handler is called
		/// on its own and its exception goes to DoPortException, so one failing subscriber does not
		/// block the next unless DoPortException rethrows.
		/// </summary>
		private void DoPortOpenClose(PortOpenCloseEventArgs e)
		{
			
			_Listening = false;
			_Connected = e.Open;
			if( e.Open )
			{
				DataPacket.PortOpening();
				// WaitFor is given the dispatcher's hash code so it can tell when it is being
				// called on the dispatcher thread.
				_WaitFor.dispatcherThreadID = _dispatcherThread.GetHashCode();
			}
			else
			{
				DataPacket.PortClosing();
				_WaitFor.dispatcherThreadID = 0;
			}
				
			if( _PortOpenClose != null )
			{
				Delegate[] d = _PortOpenClose.GetInvocationList();
				for(int i=0;i<d.Length;i++)
				{
					try
					{
						PortOpenCloseEventHandler doHandler = (PortOpenCloseEventHandler)d[i];
						doHandler( this,e);
					}
					catch( Exception exception )
					{
						DoPortException(exception);
					}
				}
			}

		}
		#endregion
		#region PortClosing
		private event PortClosingEventHandler _PortClosing;
		
		public event PortClosingEventHandler PortClosing
		{
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			add { _PortClosing = (PortClosingEventHandler)Delegate.Combine(_PortClosing, value); }
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			remove { _PortClosing = (PortClosingEventHandler)Delegate.Remove(_PortClosing, value); }
		}
		private void DoPortClosing()
		{
			_DebugLog.AddDebugEntry(DebugLogType.None,DebugLogSubType.Verbose, "DoPortClosing");
			if( _PortClosing != null )
			{
				EventArgs e = new EventArgs();
				_PortClosing(this,e);
			}
		}
		#endregion
		#region DataPacketMatch
		private event DataMatchEventHandler _DataPacketMatch;
		
		public event DataMatchEventHandler DataPacketMatch
		{
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			add { _DataPacketMatch = (DataMatchEventHandler)Delegate.Combine(_DataPacketMatch, value); }
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			remove { _DataPacketMatch = (DataMatchEventHandler)Delegate.Remove(_DataPacketMatch, value); }
		}
		/// <summary>
		/// Wraps any handler exception in an outer exception, with the handler's exception as its
		/// inner one.
		/// </summary>
		new public void DoDataPacketMatch(DataMatchEventArgs e)
		{
			try{if( _DataPacketMatch != null ) _DataPacketMatch(this, e);}
			catch(Exception E)
			{
				throw new Exception(DATAPACKETMATCH_EXCEPTION,E);
			}
		}
		#endregion
		#region TimerExpired
		private event TimerExpiredEventHandler _TimerExpired;
		
		public event TimerExpiredEventHandler TimerExpired
		{
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			add { _TimerExpired = (TimerExpiredEventHandler)Delegate.Combine(_TimerExpired, value); }
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			remove { _TimerExpired = (TimerExpiredEventHandler)Delegate.Remove(_TimerExpired, value); }
		}
		void IPort.DoTimerExpired(TimerExpiredEventArgs e)
		{
			_DebugLog.AddDebugEntry(DebugLogType.Timer,DebugLogSubType.Expired,e.Handle);
			if( _TimerExpired != null ) _TimerExpired(this, e);
		}
		#endregion
		#region WinsockError
		private event WinsockErrorEventHandler _WinsockError;
		
		public event WinsockErrorEventHandler WinsockError
		{
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			add { _WinsockError = (WinsockErrorEventHandler)Delegate.Combine(_WinsockError, value); }
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			remove { _WinsockError = (WinsockErrorEventHandler)Delegate.Remove(_WinsockError, value); }
		}
		/// <summary>
		/// With no WinsockError subscriber the error becomes a thrown WinsockPortException, so
		/// callers on worker threads rely on a subscriber to avoid an unhandled exception.
		/// </summary>
		private void DoWinsockError(int errorCode)
		{
			if( _WinsockError != null )
			{
				WinsockErrorEventArgs e = new WinsockErrorEventArgs(errorCode);
				_WinsockError(this, e);
			}
			else
				throw new WinsockPortException(ErrorCodes.SocketException,new SocketException(errorCode));
		}
		/// <summary>
		/// Same rule as the integer overload, but the error code of the SocketException is cast to
		/// ErrorCodes for the thrown exception.
		/// </summary>
		private void DoWinsockError(SocketException se)
		{
			if( _WinsockError != null )
			{
				WinsockErrorEventArgs e = new WinsockErrorEventArgs(se.ErrorCode);
				_WinsockError(this, e);
			}
			else
				throw new WinsockPortException((ErrorCodes)se.ErrorCode,se);
		}
		#endregion
		#region ClientAccept
		private event ClientAcceptEventHandler _ClientAccept;
		
		public event ClientAcceptEventHandler ClientAccept
		{
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			add { _ClientAccept = (ClientAcceptEventHandler)Delegate.Combine(_ClientAccept, value); }
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			remove { _ClientAccept = (ClientAcceptEventHandler)Delegate.Remove(_ClientAccept, value); }
		}
		/// <summary>
		/// With no ClientAccept subscriber every client is accepted. The remote address is recorded
		/// only when the client is accepted, so a rejected client leaves RemoteAddress unchanged.
		/// </summary>
		private bool DoClientAccept(EndPoint endPoint)
		{
			if( _ClientAccept != null )
			{
				ClientAcceptEventArgs cae = new ClientAcceptEventArgs((IPEndPoint)endPoint);
				_ClientAccept(this, cae);
				if(cae.Accept)
				{
					_RemoteAddress = new IPEndPointHelper((IPEndPoint)endPoint);
				}
				return cae.Accept;
			}
			else
				return true;
		}
		#endregion
		#region CaptureStreamError
		private event CaptureStreamErrorEventHandler _CaptureStreamError;
		
		public event CaptureStreamErrorEventHandler CaptureStreamError
		{
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			add { _CaptureStreamError = (CaptureStreamErrorEventHandler)Delegate.Combine(_CaptureStreamError, value); }
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			remove { _CaptureStreamError = (CaptureStreamErrorEventHandler)Delegate.Remove(_CaptureStreamError, value); }
		}
		/// <summary>
		/// Used by every worker loop: with no PortException subscriber the exception is rethrown on
		/// the calling thread.
		/// </summary>
		internal void DoPortException(Exception exception)
		{
			if( _PortException != null )
			{
				PortExceptionEventArgs e = new PortExceptionEventArgs(exception);
				_PortException(this, e);
			}
			else
				throw(exception);
		}
		#endregion
		#region PortException
		private event PortExceptionEventHandler _PortException;
		
		public event PortExceptionEventHandler PortException
		{
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			add { _PortException = (PortExceptionEventHandler)Delegate.Combine(_PortException, value); }
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			remove { _PortException = (PortExceptionEventHandler)Delegate.Remove(_PortException, value); }
		}
	 
		#endregion
		#region ReadDataFilter
		private event ReadDataFilterEventHandler _ReadDataFilter;
		
		public event ReadDataFilterEventHandler ReadDataFilter
		{
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			add { _ReadDataFilter = (ReadDataFilterEventHandler)Delegate.Combine(_ReadDataFilter, value); }
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			remove { _ReadDataFilter = (ReadDataFilterEventHandler)Delegate.Remove(_ReadDataFilter, value); }
		}
		/// <summary>
		/// Handlers may put replacement bytes in FilteredData; the dispatcher then passes those on
		/// instead of the raw bytes.
		/// </summary>
		private void DoReadDataFilter(ReadDataFilterEventArgs e)
		{	
			if( _ReadDataFilter != null )
			{
				_ReadDataFilter(this,e);
			}
		}
		#endregion
		#region WriteDataFilter
		private event WriteDataFilterEventHandler _WriteDataFilter;
		
		public event WriteDataFilterEventHandler WriteDataFilter
		{
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			add { _WriteDataFilter = (WriteDataFilterEventHandler)Delegate.Combine(_WriteDataFilter, value); }
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			remove { _WriteDataFilter = (WriteDataFilterEventHandler)Delegate.Remove(_WriteDataFilter, value); }
		}
		private void DoWriteDataFilter(WriteDataFilterEventArgs e)
		{	
			if( _WriteDataFilter != null )
			{
				_WriteDataFilter(this,e);
			}
		}
		#endregion
		#endregion
		
		#region Public Properties
		bool ILoggable.InDesignMode
		{
			get
			{
				return DesignMode;
			}
		}
		public int ServerIndex
		{
			get
			{
				return _ServerIndex;
			}
		}
		public bool Connected
		{
			get
			{
				return _Connected;
			}
		}
		/// <summary>
		/// Setting true connects with the stored RemoteAddress, and setting false disconnects; the
		/// getter just reports Connected.
		/// </summary>
		public bool Open
		{
			get
			{
				return Connected;
			}
			set
			{
				if(value)
					Connect();
				else
					Disconnect();
			}
		}
		/// <summary>
		/// Keeps the designer from saving Open, so loading a form never starts a connection.
		/// </summary>
		protected bool ShouldSerializeOpen()
		{
			return false;
		}
		[System.ComponentModel.DefaultValue(false)]
		public bool Telnet
		{
			get
			{
				return _TelnetManager.Active;
			}
			set
			{
				_TelnetManager.Active = value;
			}
		}
		/// <summary>
		/// A positive value makes the output thread send one byte at a time with a pause between
		/// them; zero or less disposes the wait event and restores whole-block sends.
		/// </summary>
		[System.ComponentModel.DefaultValue(0)]
		public int InterCharDelay
		{
			get
			{
				return _InterCharDelay;
			}
			set
			{
				_InterCharDelay = value;
				if(_InterCharDelay > 0)
				{
					if(_InterCharResetEvent == null)
						_InterCharResetEvent = new ResetEvent(true,false);
				}
				else if(_InterCharResetEvent != null)
				{
					_InterCharResetEvent.Dispose();
					_InterCharResetEvent = null;
				}
			}
		}
        [System.ComponentModel.DefaultValue(8192)]
		public int InputBufferSize
		{
			get
			{
				return _InputBufferSize;
			}
			// Ignored while connected, because the receive buffers are sized when the dispatcher
			// starts.
			set
			{
				if(!Connected)	_InputBufferSize = value;
			}
		}
        [System.ComponentModel.DefaultValue(8192)]
		public int OutputBufferSize
		{
			get
			{
				return _OutputBufferSize;
			}
			set
			{
				_OutputBufferSize = value;
			}
		}
		public bool Listening
		{
			get
			{
				return _Listening;
			}
		}

        [System.ComponentModel.DefaultValue((string)null)]
		public object Tag
		{
			get
			{
				return _Tag;
			}
			set
			{
				_Tag = value;
			}
		}
		/// <summary>
		/// Two-line text giving the local and remote address and port, with the second line
		/// indented.
		/// </summary>
		public string Identity
		{
			get
			{
				return String.Format("Winsock: Local  = {0}:{1}\r\n         Remote = {2}:{3}",LocalAddress.Address,LocalAddress.Port,RemoteAddress.Address,RemoteAddress.Port);
			}
		}                
		public IDebugLog Log
		{
			get{return _DebugLog;}
		}
		public DataMatchPacket DataPacket
		{
			get{return _DataPacket;}
		}
		public TimerCollection Timers
		{
			get{return _Timers;}
		}
		public IPEndPointHelper RemoteAddress
		{
			get
			{
				return _RemoteAddress;
			}
		}
		public IPEndPointHelper LocalAddress
		{
			get
			{
				return _LocalAddress;
			}
		}
		protected bool ShouldSerializeLocalAddress()
		{
			return _LocalAddress.Address != LocalIPAddress;
		}
		/// <summary>
		/// Resets to the first local address and to port 23.
		/// </summary>
		public void ResetLocalAddress()
		{
			LocalAddress.Address = _LocalIPAddress;
			LocalAddress.Port = 23;
		}
		protected bool CanResetLocalAddress()
		{
			return _LocalAddress.Address != LocalIPAddress;
		}

		/// <summary>
		/// Resolves the host name once and caches the first address. If the lookup fails, the
		/// exception message (the inner one when there is one) is cached in its place. A later read
		/// then returns that text instead of trying again, because the cached string is no longer
		/// empty.
		/// </summary>
		public string LocalIPAddress
		{
			get
			{
				try
				{
					if( _LocalIPAddress.Length == 0 )
					{
						IPHostEntry iPHostEntry = IPEndPointHelper.Resolve(Dns.GetHostName());
						if(iPHostEntry.AddressList.Length > 0)
						{
							_LocalIPAddress = new IPEndPoint(iPHostEntry.AddressList[0],23).Address.ToString();
						}
						else
						{
							_LocalIPAddress = "<none>";
						}
					}
				}
				catch(Exception E)
				{
					_LocalIPAddress = (E.InnerException != null) ? E.InnerException.Message : E.Message;
				}
				return _LocalIPAddress;
			}
		}
		/// <summary>
		/// Returns every address of the local host as a string, or an empty array if the lookup
		/// throws.
		/// </summary>
		public string[] LocalIPAddresses()
		{
			string[] ipStrings = null;
			try
			{
				IPHostEntry iPHostEntry = IPEndPointHelper.Resolve(Dns.GetHostName());
				ipStrings = new string[iPHostEntry.AddressList.Length];
				for(int i = 0; i < ipStrings.Length; i++)
				{
					ipStrings[i] = new IPEndPoint(iPHostEntry.AddressList[i],23).Address.ToString();
				}
			}
			catch
			{
				return new string[] {};
			}
			return ipStrings;
		}
		public WinsockServer Owner
		{
			get
			{
				return _Owner;
			}
		}
        [System.ComponentModel.DefaultValue(false)]
        public bool UseReceiveThread
		{
			get
			{
				return _UseReceiveThread;
			}
			set
			{
				_UseReceiveThread = value;
			}
		}
		public Tweaks Tweaks
		{
			get
			{
				return _Tweaks;
			}
		}
		public Match WaitForLastMatch
		{
			get
			{
				return _WaitFor.LastMatch;
			}
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Does nothing when already connected. The dispatcher is started before PortOpenClose is
		/// raised, because DoPortOpenClose reads the dispatcher thread. A failed connect is logged
		/// and reported through DoWinsockError, which throws if WinsockError has no subscriber.
		/// </summary>
		public void Connect(IPEndPoint remoteEndPoint)
		{
			if( ! Connected )
			{
				_killThreads	= false;
				try
				{                   
					_DebugLog.AddDebugEntry(DebugLogType.Start);
					_DebugLog.AddDebugEntry(DebugLogType.Winsock, DebugLogSubType.Connect, 0,Misc.StringToBytes(remoteEndPoint.ToString()));
					_socket = new Socket(remoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
					_socket.Connect(remoteEndPoint);
					StartDispatcher();
					DoPortOpenClose(new PortOpenCloseEventArgs(true));
				}
				catch(SocketException SE)
				{
					AddExceptionEntry("SocketException",SE);
					DoWinsockError(SE);
				}
			}
		}
		/// <summary>
		/// A RemoteAddress made of four groups of one to three digits joined by dots is parsed
		/// directly; anything else is resolved by DNS, and the first address returned is used. The
		/// regex is not anchored, so a string that merely contains such a pattern also goes to
		/// IPAddress.Parse.
		/// </summary>
		public void Connect()
		{
			if( ! Connected )
			{
				IPEndPoint remoteEndPoint = null;
				Regex ipre = new Regex(@"((\d){1,3}\.){3}(\d){1,3}");
				if( ipre.IsMatch(_RemoteAddress.Address) )
				{
					remoteEndPoint = new IPEndPoint(IPAddress.Parse(_RemoteAddress.Address),_RemoteAddress.Port);
				}
				else
				{
					IPHostEntry iPHostEntry = IPEndPointHelper.Resolve(_RemoteAddress.Address);
					if(iPHostEntry.AddressList.Length > 0)
					{
						remoteEndPoint = new IPEndPoint(iPHostEntry.AddressList[0],_RemoteAddress.Port);
					}
					else
					{
						// If no subscriber handles the error, this throws. Otherwise
						// the connect attempt is abandoned.
						DoWinsockError((int)ErrorCodes.BadAddress);
						return;
					}
				}

				Connect(remoteEndPoint);
			}
		}
		/// <summary>
		/// Copies the endpoint into LocalAddress so that the parameterless Listen binds to it.
		/// </summary>
		public bool Listen(IPEndPoint localEndPoint)
		{
			_LocalAddress.Address = localEndPoint.Address.ToString();
			_LocalAddress.Port = localEndPoint.Port;
			return Listen();
		}
		/// <summary>
		/// Binds to the first address the host name resolves to, which on a host with several
		/// addresses may not be the one wanted.
		/// </summary>
		public bool Listen(int port)
		{
			IPEndPoint localEndPoint = new IPEndPoint(IPEndPointHelper.Resolve(Dns.GetHostName()).AddressList[0],port);
			return Listen(localEndPoint);
		}
		/// <summary>
		/// Returns false when already connected or listening. The listen thread is started and
		/// Listen blocks on _utilityEvent until that thread runs, then sets _Listening. Socket
		/// errors go to DoWinsockError and return false.
		/// </summary>
		public bool Listen()
		{
			if(_Connected) return false;
			if(_Listening) return false;
			_killThreads	= false;
			try
			{
				AddListeningEntry(null);
				IPEndPoint localEndPoint = _LocalAddress.ToIPEndPoint();
				_socket = new Socket(localEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                
                //RFC 793 reuse
				if (_Tweaks.BoolValue(TweakKey.WinsockAllowReuseAddress, true))
				{
					// Address reuse is on unless the tweak turns it off, so a port can be bound
					// again right after an earlier listener on it closed.
					_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
				}
				_socket.Bind(localEndPoint);
				CreateUtilityEvent(true);
				_listeningThread = new Thread(new ThreadStart(this.ListenThread));
				_listeningThread.Priority = ThreadPriority.Normal;
				Threading.SetupThread(_listeningThread,"Listening thread");
				_listeningThread.Start();
				_utilityEvent.WaitOne();
				_Listening = true;
				return true;
			}
			catch(SocketException SE)
			{
				DoWinsockError(SE);
				return false;
			}
		}
		/// <summary>
		/// Throws when not connected. The first call after a connect creates the buffer and its
		/// event. The output thread starts only after the bytes are queued, so its first pass sends
		/// them. Later calls only signal _outputEvent to wake the waiting thread.
		/// </summary>
		public PutNotifyResult Put(byte[] bytes)
		{
			if( ! Connected)
			{
				throw new WinsockPortException(ErrorCodes.WinsockNotConnected);
			}
			if(_outputBuffer == null)
			{
				_outputBuffer = new OutputBuffer();
				_outputEvent = new ResetEvent(false, false);
			}
			PutNotifyResult putResult = _outputBuffer.Write(bytes);
			if(_outputThread == null)
			{
				CreateUtilityEvent(true);
				_outputThread = new Thread(new ThreadStart(this.OutputThread));
				Threading.SetupThread(_outputThread,"Output Thread");
				_outputThread.Priority = ThreadPriority.Normal;
				_outputThread.Start();
				_utilityEvent.WaitOne();
			}
			else
			{
				if(_outputEvent != null) _outputEvent.Set();
			}
			return putResult;
		}
		public PutNotifyResult Put(byte b)
		{
			return Put(new byte[]{b});
		}
		/// <summary>
		/// The (byte) cast keeps only the low 8 bits of the char.
		/// </summary>
		public PutNotifyResult Put(char c)
		{
			return Put((byte)c);
		}
		public PutNotifyResult Put(string s)
		{
			return Put(Misc.StringToBytes(s));
		}
		/// <summary>
		/// Reads the stream in OutputBufferSize chunks and trims the last one. For example, a
		/// 20000-byte stream with the default 8192 gives puts of 8192, 8192 and 3616 bytes. It
		/// returns the last result, or null for an empty stream.
		/// </summary>
		public PutNotifyResult Put(System.IO.Stream stream )
		{
			int bytesRead;
			PutNotifyResult putResult = null;
			do
			{
				byte[] b = new byte[OutputBufferSize];
				bytesRead = stream.Read(b,0,OutputBufferSize);
				if(bytesRead == 0)	break;
				if(bytesRead < OutputBufferSize)
				{
					byte[] trimmed = new byte[bytesRead];
					Array.Copy(b,0,trimmed,0,bytesRead);
					b = trimmed;
				}
				putResult = Put(b);
			}
			while(bytesRead > 0);
			return putResult;
		}
		/// <summary>
		/// Clamps count to what is left after index. For example, with a length of 10, index 8 and
		/// count 5, count becomes 2. A count of zero or less puts nothing and returns null.
		/// </summary>
		public PutNotifyResult Put(byte[] bytes, int index, int count)
		{
			PutNotifyResult result = null;
			if(bytes.Length < index + count) count = bytes.Length - index;
			if(count > 0)
			{
				byte[] b = new byte[count];
				Array.Copy(bytes,index,b,0,count);
				result = Put(b);
			}
			return result;
		}
		/// <summary>
		/// Puts everything from index to the end, or nothing (null) when index is past the last
		/// byte.
		/// </summary>
		public PutNotifyResult Put(byte[] bytes, int index)
		{
			PutNotifyResult result = null;
			if(index < bytes.Length)
			{
				byte[] b = new byte[bytes.Length-index];
				Array.Copy(bytes,index,b,0,b.Length);
				result = Put(b);
			}
			return result;
		}
		/// <summary>
		/// Puts each argument in order by its runtime type and returns the result of the last put,
		/// or null for no arguments. Characters from char arrays are put one at a time and cut to
		/// their low byte. Any other type throws ArgumentException, but only after the earlier
		/// arguments are already queued.
		/// </summary>
		public PutNotifyResult Put(params object[] o)
		{
			PutNotifyResult result = null;
			for(int i = 0; i < o.Length; i++)
			{
				if(o[i] is byte) result = Put((byte)o[i]);
				else if(o[i] is byte[]) result = Put((byte[])o[i]);
				else if(o[i] is char) result = Put((char)o[i]);
				else if(o[i] is char[])
				{
					for(int j = 0; j < ((char[])o[i]).Length; j++)
					{
						result = Put((byte)((char[])o[i])[j]);
					}
				}
				else if(o[i] is string) result = Put((string)o[i]);
				else if(o[i] is System.IO.Stream) result = Put((System.IO.Stream)o[i]);
				else if(o[i] is CharConstant) result = Put((byte)(CharConstant)o[i]);
				else throw(new ArgumentException("Invalid type for Put"));
			}
			return result;
		}
		
		/// <summary>
		/// A timeout of 0 is passed to the waiter. If Wait throws and a PortException subscriber
		/// handles the error, the method returns WaitForErrorOccurred.
		/// </summary>
		public int WaitFor(string waitString)
		{
			_DebugLog.AddDebugEntry(DebugLogType.Winsock ,DebugLogSubType.WaitFor, "WaitFor({0})", waitString);
			
			_WaitFor.Timeout = 0;
			int result = (int)WaitForReturnCodes.WaitForErrorOccurred;
			try
			{
				result = _WaitFor.Wait(new string[] {waitString});
			}
			catch(Exception E)
			{
				DoPortException(E);
			}
			return result;
		}
		public int WaitFor(params string[] waitStrings)
		{
			_WaitFor.Timeout = 0;
			int result = (int)WaitForReturnCodes.WaitForErrorOccurred;
			try
			{
				result = _WaitFor.Wait(waitStrings);
			}
			catch(Exception E)
			{
				DoPortException(E);
			}
			return result;
		}
		/// <summary>
		/// Same as the untimed overloads, but the timeout is stored on the shared waiter first, so
		/// it applies to this wait.
		/// </summary>
		public int WaitFor(int timeout,string waitString)
		{
			_WaitFor.Timeout = timeout;
			int result = (int)WaitForReturnCodes.WaitForErrorOccurred;
			try
			{
				result = _WaitFor.Wait(new string[] {waitString});
			}
			catch(Exception E)
			{
				DoPortException(E);
			}
			return result;
		}
		public int WaitFor(int timeout,params string[] waitStrings)
		{
			_WaitFor.Timeout = timeout;
			int result = (int)WaitForReturnCodes.WaitForErrorOccurred;
			try
			{
				result = _WaitFor.Wait(waitStrings);
			}
			catch(Exception E)
			{
				DoPortException(E);
			}
			return result;
		}
		/// <summary>
		/// Delegates to the waiter's SendAndWait with timeout 0, and routes errors as WaitFor does.
		/// </summary>
		public int SendAndWait(params string[] waitStrings)
		{
			_WaitFor.Timeout = 0;
			int result = (int)WaitForReturnCodes.WaitForErrorOccurred;
			try
			{
				result = _WaitFor.SendAndWait(waitStrings);
			}
			catch(Exception E)
			{
				DoPortException(E);
			}
			return result;
		}
		public int SendAndWait(int timeout,params string[] waitStrings)
		{
			_WaitFor.Timeout = timeout;
			int result = (int)WaitForReturnCodes.WaitForErrorOccurred;
			try
			{
				result = _WaitFor.SendAndWait(waitStrings);
			}
			catch(Exception E)
			{
				DoPortException(E);
			}
			return result;
		}

		/// <summary>
		/// Returns at once if neither connected nor listening. If another Disconnect is under way,
		/// it polls every millisecond for up to 10 seconds and then throws CloseDeadlock. It raises
		/// PortClosing, sets the stop flags, wakes every waiting thread so it can see _killThreads,
		/// and closes the socket. The finally block resets the state even if closing throws.
		/// </summary>
		public void Disconnect()
		{
			if( !_Connected && !_Listening )
				return;
			if(_portClosing)
			{
				DateTime endTime = DateTime.Now.AddSeconds(10);
				while (_portClosing && (DateTime.Now < endTime))
				{
					Thread.Sleep(1);
				}
				if(_portClosing)
					throw new WinsockPortException(ErrorCodes.CloseDeadlock);
			}
			DoPortClosing();
			_killThreads	= true;
			_portClosing	= true;
			if(_ReceiveEvent != null) _ReceiveEvent.Set();
            
			try
			{
				//check threads that are running
				if(_outputThread != null && _outputEvent != null)
					_outputEvent.Set();
				// Releases ReceiveThread from its wait for the dispatcher, so its loop can see the
				// stop flag.
				if(_receiveThread != null && _ReceiveCompleteEvent != null)
					_ReceiveCompleteEvent.Set();
				if(_dispatcherThread != null && _ReceiveEvent != null)
					_ReceiveEvent.Set();
				//close winsock stuff
				if(_socket != null && _socket != null)
				{
					// A listening socket has no connection to shut down, so it is only closed.
					try
					{
						if(!_Listening)
						{
							_socket.Shutdown(SocketShutdown.Both);
						}
						_socket.Close();
					}
					catch(ObjectDisposedException){}
				}
			}
			finally
			{
				//port is no longer connected.
				_portClosing			= false;
				_Listening				= false;
				_socket					= null;
				_dispatcherThread		= null;
				_ReceiveEvent			= null;
				// PortOpenClose(false) and the end entry come only for a connected port; a port
				// that was only listening closes silently.
				if(_Connected)
				{
					DoPortOpenClose(new PortOpenCloseEventArgs(false));
					_DebugLog.AddDebugEntry(DebugLogType.End);
				}
				// A port owned by a server leaves writing the log to its owner.
				if(Owner == null) _DebugLog.WriteLog();
               
			}
		}
		/// <summary>
		/// Returns the stream's index in the list as its handle, or -1 for a null stream.
		/// </summary>
		public int Capture(System.IO.Stream captureStream)
		{
			if(captureStream == null) return -1;
			int result;
			lock(_CapturedStreams)
			{
				result = _CapturedStreams.Add(captureStream);
			}
			return result;
		}
		/// <summary>
		/// RemoveAt shifts later entries down. For example, with handles 0, 1 and 2, releasing 0
		/// makes the former handle 2 become 1.
		/// </summary>
		public void ReleaseCapture(int handle)
		{
			lock(_CapturedStreams)
			{
				if((handle >= 0) && (handle < _CapturedStreams.Count))
				{
					_CapturedStreams.RemoveAt(handle);
				}
				else
				{
					throw new IndexOutOfRangeException();
				}
			}
		}
		public void ReleaseAllCaptures()
		{
			lock(_CapturedStreams)
			{
				_CapturedStreams.Clear();
			}
		}
        /// <summary>
        /// Writes each received block to every captured stream while holding the list lock. A
        /// stream that throws raises CaptureStreamError, and the remaining streams are still
        /// written.
        /// </summary>
        protected void DoCapture(DataAvailEventArgs e)
		{
			int index;
			lock(_CapturedStreams)
			{
				for(index = 0; index < _CapturedStreams.Count; index++)
				{
					try
					{
						((System.IO.Stream)_CapturedStreams[index]).Write(e.Data(),0,e.Size);
					}
					catch(Exception E)
					{
						OnCaptureStreamError(new CaptureStreamErrorEventArgs((System.IO.Stream)_CapturedStreams[index],E));
					}
				}
			}
		}
		protected virtual void OnCaptureStreamError(CaptureStreamErrorEventArgs e)
		{
			if(_CaptureStreamError != null)
				_CaptureStreamError(this,e);
		}
		/// <summary>
		/// MemberwiseClone copies every field reference, so the clone shares the socket, threads,
		/// events and buffers with this port. Only the log (cleared), the data packet and the
		/// timers are replaced by copies.
		/// </summary>
		public object Clone()
		{
			WinsockPort tp = (WinsockPort)this.MemberwiseClone();
			tp._DebugLog  = (DebugLog)this._DebugLog.Clone(tp);
			tp._DebugLog.ClearLog();
			tp._DataPacket = (DataMatchPacket)this._DataPacket.Clone();
			tp._Timers = (TimerCollection)_Timers.Clone();
			return tp;
		}
		#endregion

		#region Internal and Protected Methods
		/// <summary>
		/// With a shared server log, the port's own log is disposed and replaced by a proxy.
		/// Otherwise the server's logging options are copied onto the port's log. In both cases the
		/// Enabled flag follows the server.
		/// </summary>
		internal void SetOwner(WinsockServer owner, bool sharedLog, int serverIndex)
		{
			_Owner = owner;
			_ServerIndex = serverIndex;
			IDebugLog _LogOptions = _Owner.Log;
			if(_Owner.LogOptions.Shared)
			{
				if(_DebugLog != null)
				{
					_DebugLog.Dispose();
				}
				_DebugLog = new DebugLogProxy(this);
			}
			else
			{
				_DebugLog.AppendToLog = _LogOptions.AppendToLog;
				_DebugLog.LogAllHex = _LogOptions.LogAllHex;
				_DebugLog.LogHex = _LogOptions.LogHex;
				_DebugLog.LogToConsole = _LogOptions.LogToConsole;
				_DebugLog.Verbose = _LogOptions.Verbose;
			}
			_DebugLog.Enabled = _LogOptions.Enabled;
		}
		internal void SetServerIndex(int index)
		{
			_ServerIndex = index;
		}
		private void AddExceptionEntry(string msgPrefix, Exception E)
		{
			DebugLogRecord[] Debuglog = new DebugLogRecord[1];
			Debuglog[0] = new DebugLogRecord(String.Format("{0}: {1}",msgPrefix,E.Message),DebugLogType.Error,DebugLogSubType.Error,0);
			_DebugLog.AddRange(Debuglog);
		}
		/// <summary>
		/// A null socket writes a connect entry with no address, as Listen does before any peer is
		/// known.
		/// </summary>
		private void AddListeningEntry(Socket socket)
		{
			DebugLogRecord[] DebuglLog = new DebugLogRecord[2];
			DebuglLog[0] = new DebugLogRecord(DebugLogType.Start,DebugLogSubType.None,0,null);
			if(socket == null)
				DebuglLog[1] = new DebugLogRecord(DebugLogType.Winsock,DebugLogSubType.Connect,0,null);
			else
				DebuglLog[1] = new DebugLogRecord(DebugLogType.Winsock,DebugLogSubType.Connect,0,Misc.StringToBytes(((IPEndPoint)socket.RemoteEndPoint).ToString()));
			_DebugLog.AddRange(DebuglLog);
		}
		/// <summary>
		/// Reuses an existing event by resetting it, so WaitOne blocks until the new thread sets
		/// it.
		/// </summary>
		private void CreateUtilityEvent(bool manualReset)
		{
			if(_utilityEvent == null)
				_utilityEvent = new ResetEvent(manualReset,false);
			else
				_utilityEvent.Reset();
		}
		/// <summary>
		/// Takes a socket that is already accepted and sets the connected state directly, skipping
		/// PortOpenClose until the dispatcher is started.
		/// </summary>
		internal void ServerHandoff(Socket socket)
		{
			_socket = socket;
			_Connected = true;
			_Listening = false;
			_RemoteAddress = new IPEndPointHelper((IPEndPoint)socket.RemoteEndPoint);
			AddListeningEntry(_socket);
			StartDispatcher();
			DoPortOpenClose(new PortOpenCloseEventArgs(true));
		}
		/// <summary>
		/// Accepts a single connection. On acceptance the listening socket is closed and replaced
		/// by the client socket, so the port becomes a connected port. A rejected client is closed,
		/// and the loop keeps accepting until _killThreads is set.
		/// </summary>
		private void ListenThread()
		{
			// The utility event is set first so Listen can return while this thread blocks in
			// Accept. The backlog is 1.
			try
			{
				_utilityEvent.Set();
				_socket.Listen(1);
				bool done = false;

				while(!done)
				{
					if(_socket == null) break;
					// Blocks until a peer connects; closing the socket from Disconnect ends the
					// wait with a SocketException.
					Socket clientSocket = _socket.Accept();
					if(clientSocket != null)
					{
						if(DoClientAccept(clientSocket.RemoteEndPoint))
						{
							//close that main door
							_socket.Close();
							_socket = clientSocket;
							_Connected = true;
							_Listening = false;
							_RemoteAddress = new IPEndPointHelper((IPEndPoint)_socket.RemoteEndPoint);
							_DebugLog.AddDebugEntry(DebugLogType.Winsock,DebugLogSubType.Connect,0,Misc.StringToBytes(((IPEndPoint)_socket.RemoteEndPoint).ToString()));
							StartDispatcher();
							DoPortOpenClose(new PortOpenCloseEventArgs(true));
							done = true;
						}
						else
						{
							clientSocket.Shutdown(SocketShutdown.Both);
							clientSocket.Close();
							done = _killThreads;
						}
					}
				}
			}
			catch(SocketException SE)
			{
				// An interrupted call is how the wait ends when the socket is closed, so it is not
				// reported.
				if( SE.ErrorCode != (int)SocketErrors.WSAEINTR )
				{      
					DoWinsockError(SE);
				}
			}
		}

		/// <summary>
		/// Each pass raises DataSending, drains the buffer in blocks of at most _OutputBufferSize
		/// bytes, raises OutputBufferEmpty, and then sleeps on _outputEvent until Put or Disconnect
		/// signals it. The finally block clears the thread, buffer and event, so the next Put after
		/// a reconnect builds them again.
		/// </summary>
		private void OutputThread()
		{
			try
			{
				_utilityEvent.Set();
				while(!(_killThreads))
				{
					DoDataSending();
					while(_outputBuffer.HasData)
					{
						byte[] bytes = _outputBuffer.Read(_OutputBufferSize);
						if (bytes.Length > 0 && _socket != null)
						{
							if(_InterCharDelay == 0)
							{
								_socket.Send(bytes);
								_DebugLog.AddDebugEntry(DebugLogType.Dispatch ,DebugLogSubType.WriteCom,bytes.GetLength(0),bytes);
							}
							else
							{
								//Send one byte at a time with preset delay
								foreach(byte b in bytes)
								{
									// Each byte checks the socket first, because Disconnect can
									// close it between sends.
									if(_socket != null && _socket.Connected)
									{
										_socket.Send(new byte[]{b});
										_DebugLog.AddDebugEntry(DebugLogType.Dispatch ,DebugLogSubType.WriteCom,1,new byte[]{b});
										// The pause between bytes is the timeout of this wait,
										// InterCharDelay milliseconds.
										_InterCharResetEvent.WaitOne(_InterCharDelay);
									}
									if(_killThreads) break;
								}
							}
							if(_killThreads) break;
                              
						}                        
					}
					if(!(_killThreads))
					{
						DoOutputBufferEmpty();
						_outputEvent.WaitOne();
					}
				}
			}
			catch(ObjectDisposedException)
			{
				//swallow
			}
			catch(SocketException SE)
			{
				// Errors that come from the connection closing or being reset end the thread
				// quietly; other socket errors are reported.
				if(!(SE.ErrorCode == (int)SocketErrors.WSAEINTR		||		
					SE.ErrorCode == (int)SocketErrors.WSAENOTSOCK	||
					SE.ErrorCode == (int)SocketErrors.WSAECONNABORTED	||
					SE.ErrorCode == (int)SocketErrors.WSAECONNRESET	||
					SE.ErrorCode == (int)SocketErrors.WSAENOTCONN	||
					SE.ErrorCode == (int)SocketErrors.WSAESHUTDOWN)) 
				{
					DoWinsockError(SE);
				}
			}
			catch(Exception E)
			{
				if(!(E is ThreadAbortException))
				{
					DoPortException(E);
				}
			}
			
			finally
			{
				_outputEvent	= null;
				_outputBuffer	= null;
				_outputThread	= null;
			}
		}

		/// <summary>
		/// The receive-thread buffer is allocated here, so InputBufferSize takes effect on each new
		/// connection. A standalone port's dispatcher gets a higher thread priority than one run by
		/// a server.
		/// </summary>
		private void StartDispatcher()
		{
			if( this._UseReceiveThread )
				_InputBuffer = new byte[_InputBufferSize];
			if(_utilityEvent == null)
				_utilityEvent = new ResetEvent(true, false);
			else
				_utilityEvent.Reset();
			_dispatcherThread = new Thread(new ThreadStart(Dispatcher));
			Threading.SetupThread(_dispatcherThread,"Dispatcher Thread");
			if(_ServerIndex == -1)
				_dispatcherThread.Priority = ThreadPriority.AboveNormal;
			else
				_dispatcherThread.Priority = ThreadPriority.Normal;
			_dispatcherThread.Start();
		}
		#region ReceiveThread Routines
		/// <summary>
		/// Static completion callback for BeginReceive. It stores the byte count in the state
		/// object and then wakes the dispatcher through _ReceiveEvent. A connection reset or a
		/// disposed socket disconnects the port. An aborted operation, as when the socket is
		/// closed, is ignored.
		/// </summary>
		private static void ReceiveCallback(IAsyncResult ar)
			{
				StateObject	state = (StateObject) ar.AsyncState;	
				Socket	client = state.WorkSocket;	
				// If the socket is no longer connected, EndReceive is skipped and BytesRead keeps
				// its previous value.
				try
				{
					// Read data from the remote device.
					if(client.Connected)
						state.BytesRead = client.EndReceive(ar);
				}
				catch(SocketException SE)
				{
					if(SE.ErrorCode == (int)SocketErrors.WSAECONNRESET)
						state.Port.Disconnect();
					else
					{
						if(SE.ErrorCode != (int)SocketErrors.WSA_OPERATION_ABORTED)
							state.Port.DoWinsockError(SE);
					}
				}
				catch(System.ObjectDisposedException)
				{
					state.Port.Disconnect();
				}
				finally
				{
					//prevent strange things, possibly entering Receive more than once
					if( !state.Port._Disposed && state.Port.Connected && state.Port._ReceiveEvent != null )
						state.Port._ReceiveEvent.Set();
				}
			}
		/// <summary>
		/// Blocking receive loop used when UseReceiveThread is set. After each read it publishes
		/// the byte count, signals the dispatcher, and waits until the dispatcher has copied the
		/// buffer. This lock step stops the next Receive from overwriting _InputBuffer while it is
		/// still being read.
		/// </summary>
		private void ReceiveThread()
		{
			_ReceiveCompleteEvent = new ResetEvent(false,false);
			while (!_killThreads && _socket!= null && _socket.Connected)
			{
				try
				{
					int bytesRead = _socket.Receive(_InputBuffer,_InputBufferSize,SocketFlags.None);
					if(bytesRead > 0)
					{
						if(_Disposed)
							break;
						_DebugLog.AddDebugEntry(String.Format("read {0} bytes",bytesRead), true);
						_InputBufferUsed = bytesRead;
						_ReceiveEvent.Set();
						_ReceiveCompleteEvent.WaitOne();
					}
					else
					{
						// The remote side closed the connection.
						if(!_killThreads)
							Disconnect();
						// A zero-byte read means the peer closed the connection; Disconnect runs
						// here unless a close is already under way.
						break;
					}
				}
				catch(SocketException SE)
				{
					// Interrupted and reset calls are not reported, and the loop then checks the
					// socket's Connected state again.
					if(!(SE.ErrorCode == (int)SocketErrors.WSAEINTR ||
						SE.ErrorCode == (int)SocketErrors.WSAECONNRESET))
					{
						DoWinsockError(SE);
					}
				}
			}
		}
		#endregion ReceiveThread Routines

		/// <summary>
		/// Creates _ReceiveEvent and then starts reading, either with a ReceiveThread or with an
		/// asynchronous receive into a StateObject buffer. Each wake-up copies the received bytes,
		/// which keeps them separate from the next receive into the shared buffer. The bytes are
		/// passed through ReadDataFilter, logged and raised as DataAvail, and only then is the next
		/// receive allowed. DataAvail handlers therefore run on this thread and block further
		/// reading until they return.
		/// </summary>
		private void Dispatcher()
		{
			try
			{
				_utilityEvent.Set();
				_DebugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.ThreadStart);
				_ReceiveEvent = new ResetEvent(false,false);
				_dispatcherWaitEvents = new ResetEvent[]{_ReceiveEvent};
				StateObject state = null;
				if( this._UseReceiveThread )
				{
					_receiveThread = new Thread(new ThreadStart(this.ReceiveThread));
					Threading.SetupThread(_receiveThread,"Receive thread");
					_receiveThread.Start();
				}
				else 
				{
					if(_socket != null)
					{
						state = new StateObject(this,_InputBufferSize);
						state.WorkSocket = _socket;
						_socket.BeginReceive(state.Buffer,0,_InputBufferSize,SocketFlags.None,new AsyncCallback(WinsockPort.ReceiveCallback),state);
					}
				}
			
				int waitResult;
                while(!_killThreads)
                {
                    waitResult = 0;
                    if(_ReceiveEvent != null)
                        _ReceiveEvent.WaitOne();
                    // Disconnect sets the event as well, so after each wake-up the stop flag and
                    // the socket are checked before any data is used.
                    if(_killThreads || _socket == null || !_socket.Connected) return;
                    // waitResult is set to 0 before each wait, so case 0 handles every wake-up.
                    switch(waitResult)
                    {
                        case 0:
                            byte[] bytes = null;
                            if( this._UseReceiveThread )
							{
								if(_InputBufferUsed > 0)
								{
									bytes = new byte[_InputBufferUsed];
									Array.Copy(_InputBuffer,0,bytes,0,_InputBufferUsed);
								}
							}
                            else
							{
								int bytesRead = state.BytesRead;
								if(bytesRead > 0)
								{
									bytes = new byte[bytesRead];
									Array.Copy(state.Buffer,0,bytes,0,bytesRead);
								}
							}
							if(bytes != null)
                            {
								//call the ReadDataFilter
								ReadDataFilterEventArgs rdfea = new ReadDataFilterEventArgs(bytes);
								DoReadDataFilter(rdfea);
								// When a filter supplies FilteredData, a copy of it replaces the
								// received bytes; a filter that leaves it null passes the data
								// through unchanged.
								if(rdfea.FilteredData != null)
								{
									bytes = new byte[rdfea.FilteredData.Length];
									Array.Copy(rdfea.FilteredData,0,bytes,0,rdfea.FilteredData.Length);
								}
								_DebugLog.AddDebugEntry(DebugLogType.Dispatch ,DebugLogSubType.ReadCom,bytes.Length,bytes);
								DataAvailEventArgs e = new DataAvailEventArgs(bytes,bytes.Length);
								DoDataAvail(e);
								// The next receive is re-armed only after DataAvail returns. In
								// thread mode the receive thread is released; otherwise a new
								// BeginReceive starts with the same state object.
								if(!_killThreads)
								{
									if( _UseReceiveThread )
										_ReceiveCompleteEvent.Set();
									else
									{
										if(_socket != null && _socket.Connected)
											_socket.BeginReceive(state.Buffer,0,state.Buffer.Length,SocketFlags.None,new AsyncCallback(WinsockPort.ReceiveCallback),state);
									}
								}
                            }
                            else
                            {
								//port disconnected
								if(!_portClosing)
									state.Port.Disconnect();
                            }
                            break;
                        default:
                            break;
                    }
                }
			}
			catch(SocketException SE)
			{
				// The same closing-related socket errors as in the output thread end the
				// dispatcher quietly.
				if(!(SE.ErrorCode == (int)SocketErrors.WSAEINTR		||		
					SE.ErrorCode == (int)SocketErrors.WSAECONNABORTED	||
					SE.ErrorCode == (int)SocketErrors.WSAECONNRESET	||
					SE.ErrorCode == (int)SocketErrors.WSAESHUTDOWN	|| 
					SE.ErrorCode == (int)SocketErrors.WSAENOTSOCK))
				{
					DoWinsockError(SE);
				}
			}
			catch(Exception E)
			{
				if(!(E is ThreadAbortException))
				{
					DoPortException(E);
				}
			}
			finally
			{
				_dispatcherThread = null;
			}

		}
		/// <summary>
		/// Per-connection state passed to ReceiveCallback. It holds the receive buffer, the socket,
		/// the last byte count and the owning port, because the static callback has no other way to
		/// reach the port.
		/// </summary>
		private class StateObject
		{
			private	byte[]		_buffer;
			private Socket		_workSocket;
			private int			_bytesRead;
			private WinsockPort _port;
            
			internal StateObject(WinsockPort port,int bufferSize)
			{
				_port = port;
				_buffer =  new byte[bufferSize];
			}
			public byte[] Buffer
			{
				get
				{
					return _buffer;
				}
			}
			public Socket WorkSocket
			{
				get
				{
					return _workSocket;
				}
				set
				{
					_workSocket = value;
				}
			}
			public int BytesRead
			{
				get
				{
					return _bytesRead;
				}
				set
				{
					_bytesRead = value;
				}
			}
			public WinsockPort Port
			{
				get
				{
					return _port;
				}
			}
		}
		#endregion
	}
}
