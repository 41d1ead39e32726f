/*
 * Wraps one TCP socket as a port component that either connects out (Connect), waits for a single
 * client (Listen and ListenThread), or takes over a socket already accepted by a WinsockServer
 * (ServerHandoff). Every open path calls StartDispatcher before raising PortOpenClose. The
 * dispatcher thread waits on _ReceiveEvent, which is set either by the asynchronous
 * ReceiveCallback or by a blocking receive thread, depending on UseReceiveThread. It copies each
 * received block, passes it through ReadDataFilter, writes it to the captured streams and raises
 * DataAvail. Outgoing bytes from the Put overloads are queued in an OutputBuffer that a lazily
 * started output thread drains, one byte at a time when InterCharDelay is positive. Disconnect
 * sets _killThreads and _portClosing, wakes every waiting thread, closes the socket and resets the
 * shared state.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using System.Threading;

namespace DraraTix.TransPort
{
	#region Port Event Declarations 
	#region DataAvail
		/// <summary>
		/// Carries one received block to DataAvail handlers and capture streams; the dispatcher
		/// builds it with data.Length as the size, so Size and the array length agree there.
		/// </summary>
		public class DataAvailEventArgs : EventArgs
		{
			private byte[] m_Data;
			private int m_Size;

			public DataAvailEventArgs(byte[] data, int size)
			{
				m_Data = data;
				m_Size = size;
			}

			/// <summary>
			/// Returns the stored array itself, so a change made by one DataAvail handler is seen
			/// by the handlers called after it.
			/// </summary>
			public byte[] Data()
			{
				return m_Data;
			}

			public int Size
			{
				get	{ return m_Size; }
			}
		}
		public delegate void DataAvailEventHandler(object sender, DataAvailEventArgs e);
	#endregion // DataAvail

	#region DataSending
		public delegate void DataSendingEventHandler(object sender, System.EventArgs e);
	#endregion // DataSending

	#region OutputBufferEmpty
		public delegate void OutputBufferEmptyEventHandler(object sender, System.EventArgs e);
	#endregion

	#region PortOpenClose
		public delegate void PortOpenCloseEventHandler(object sender, PortOpenCloseEventArgs e);
	#endregion

	#region PortClosing
		public delegate void PortClosingEventHandler(object sender, System.EventArgs e);
	#endregion

	#region DataMatch
		public delegate void DataMatchEventHandler(object sender, DataMatchEventArgs e);
	#endregion

	#region TimerExpired
		public delegate void TimerExpiredEventHandler(object sender, TimerExpiredEventArgs e);
	#endregion

	#region Winsock
		/// <summary>
		/// Carries the raw socket error code passed to DoWinsockError, exposed unchanged through
		/// Value.
		/// </summary>
		public class WinsockErrorEventArgs : System.EventArgs
		{
			private int m_ErrorCode;
			public WinsockErrorEventArgs(int ErrorCode)
			{
				m_ErrorCode = ErrorCode;
			}

			public int Value
			{
				get	{ return m_ErrorCode; }
			}
		}
		public delegate void WinsockErrorEventHandler(object sender, WinsockErrorEventArgs e);
	#endregion

	#region ClientAccept
		public delegate void ClientAcceptEventHandler(object sender, ClientAcceptEventArgs e);
	#endregion

	#region CaptureStreamError
		public delegate void CaptureStreamErrorEventHandler(object sender, CaptureStreamErrorEventArgs e);
	#endregion

	#region PortException
		public delegate void PortExceptionEventHandler(object sender, PortExceptionEventArgs e);
	#endregion

	#region ReadDataFilter
		public delegate void ReadDataFilterEventHandler(object sender, ReadDataFilterEventArgs e);
	#endregion

	#region WriteDataFilter
		public delegate void WriteDataFilterEventHandler(object sender, WriteDataFilterEventArgs e);
	#endregion
	#endregion // Port Event Declarations

	/// <summary>
	/// An instance is idle, listening or connected at any moment; _Listening and _Connected record
	/// which, and Connect, Listen, Put and Disconnect test them before acting.
	/// </summary>
	public class WinsockPort : TransPortBaseComponent, TransPort.IPort, ILoggable, IDisposable, ICloneable
	{
		#region Member Variables
		/// <summary>
		/// Implements WaitFor and SendAndWait; DoPortOpenClose gives it the dispatcher thread's
		/// hash code on open and 0 on close.
		/// </summary>
		private WaitFor _WaitFor;
		/// <summary>
		/// Set by SetOwner when a WinsockServer owns this port; while it is null, Disconnect writes
		/// the debug log itself at the end of each close.
		/// </summary>
		private WinsockServer _Owner = null;

		private bool _Disposed = false;
		private System.ComponentModel.Container components = null;

		#region Events
		/// <summary>
		/// Each public event stores its handlers in one of these fields through explicit add and
		/// remove accessors, and the matching Do method checks the field for null before invoking
		/// it.
		/// </summary>
		private DataAvailEventHandler DataAvailEvent = null;
		private DataSendingEventHandler DataSendingEvent = null;
		private OutputBufferEmptyEventHandler OutputBufferEmptyEvent = null;
		private PortOpenCloseEventHandler PortOpenCloseEvent = null;
		private PortClosingEventHandler PortClosingEvent = null;
		private DataMatchEventHandler DataMatchEvent = null;
		private TimerExpiredEventHandler TimerExpiredEvent = null;
		private WinsockErrorEventHandler WinsockErrorEvent = null;
		private ClientAcceptEventHandler ClientAcceptEvent = null;
		private CaptureStreamErrorEventHandler CaptureStreamErrorEvent = null;
		private PortExceptionEventHandler PortExceptionEvent = null;
		private ReadDataFilterEventHandler ReadDataFilterEvent = null;
		private WriteDataFilterEventHandler WriteDataFilterEvent = null;
		#endregion

		#region Threads
		private Thread _dispatcherThread = null;
		private Thread _outputThread = null;
		private Thread _listeningThread = null;
		private Thread _receiveThread = null;
		/// <summary>
		/// Set by Disconnect and cleared by Connect and Listen; the accept, output, receive and
		/// dispatcher loops poll it to know when to stop.
		/// </summary>
		private bool _killThreads = false; 
		#endregion

		/// <summary>
		/// Created by the first Put after connecting and set back to null when the output thread
		/// exits, so the next Put builds a new buffer and thread.
		/// </summary>
		internal OutputBuffer _outputBuffer = null;
		/// <summary>
		/// True only while Disconnect is tearing down; a second Disconnect waits for it, and the
		/// receive paths check it so they do not start another close.
		/// </summary>
		private bool _portClosing = false;
		/// <summary>
		/// _outputEvent wakes the output thread after new writes; _ReceiveEvent tells the
		/// dispatcher a receive has completed; _ReceiveCompleteEvent releases the receive thread
		/// once the dispatcher has copied _InputBuffer; _utilityEvent is the start-up handshake for
		/// new threads.
		/// </summary>
		private ResetEvent _outputEvent = null;
		private ResetEvent _ReceiveEvent = null;
		private ResetEvent _ReceiveCompleteEvent = null;
		private ResetEvent _utilityEvent = null;
		private ResetEvent[] _dispatcherWaitEvents = null;
		/// <summary>
		/// Cache for LocalIPAddress; an empty string means the host name has not been resolved yet.
		/// </summary>
		private string _LocalIPAddress = "";
		private Socket _socket = null;
		/// <summary>
		/// The index that Capture returns is the handle ReleaseCapture takes; the list is locked on
		/// every access because the dispatcher thread writes to the streams while callers add or
		/// remove them.
		/// </summary>
		private ArrayList _CapturedStreams = new ArrayList();
		/// <summary>
		/// Stays -1 unless a server assigns an index; StartDispatcher uses it to choose the
		/// dispatcher's priority.
		/// </summary>
		private int _ServerIndex = -1;
		private object _Tag = null;
		private DataMatchPacket _DataPacket = null;
		internal TimerCollection _Timers = null;
		private IDebugLog _DebugLog = null;
		#endregion // Member Variables

		public WinsockPort() : base()
		{
			InitializeFields();
		}

		/// <summary>
		/// Builds the helper objects, each given this port, so properties that dereference them
		/// (Telnet, Log, Timers, WaitForLastMatch) work as soon as the constructor returns.
		/// </summary>
		void InitializeFields()
		{
			_DataPacket = new DataMatchPacket((IPort)this);
			_Timers = new TimerCollection(this);
			_DebugLog = new DebugLog(this);
			_WaitFor = new WaitFor(this);
			_Tweaks = new Tweaks(); 
			_TelnetManager = new TelnetManager((IPort)this);
		}
		#region Inherited
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}

		/// <summary>
		/// Guarded by _Disposed, so only the first call does any work. The log is flagged as
		/// disposing before Disconnect stops the threads and closes the socket. The log is disposed
		/// only when its Owner is this port, and the output buffer is flushed before it is
		/// disposed. The finalizer path, Dispose(false), runs the same teardown; only
		/// disposing=true suppresses finalization.
		/// </summary>
		protected override void Dispose( bool disposing )
		{				
			if (!_Disposed)
			{
				if (_DebugLog != null)
				{
					_DebugLog.IsDisposing = true;
				}
				// Runs while _DataPacket is still set, because closing a connected port calls
				// DoPortOpenClose(false), which calls _DataPacket.PortClosing.
				this.Disconnect();

				_DataPacket = null;
				_Timers = null;
				if (_DebugLog != null && ( _DebugLog.Owner == this))
				{
					((IDisposable)_DebugLog).Dispose();
				}
				if (_WaitFor != null)
					_WaitFor.Dispose();
				// May already be null if the output thread cleared it in its finally block.
				if (_outputBuffer != null)
				{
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
		public void Dispose()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing) above.
			Dispose(true);
		}
		~WinsockPort()      
		{
			Dispose(false);
		}
		#endregion // Inherited

		#region Events

		#region DataAvail

		/// <summary>
		/// Raised on the dispatcher thread, after the read filter and the capture streams have seen
		/// the block, not on the subscriber's thread.
		/// </summary>
		public event DataAvailEventHandler DataAvail
		{
			add 
			{
				DataAvailEvent = (DataAvailEventHandler)Delegate.Combine(DataAvailEvent, value);
			}
			remove 
			{
				DataAvailEvent = (DataAvailEventHandler)Delegate.Remove(DataAvailEvent, value);
			}
		}

		/// <summary>
		/// Handlers run directly on the dispatcher thread; an exception from one ends that
		/// dispatcher pass and is caught by Dispatcher, which routes it to DoPortException.
		/// </summary>
		private void DoDataAvail(DataAvailEventArgs e)
		{
			if(DataAvailEvent != null)
			{
				DataAvailEvent(this, e);
			}             
		}
		#endregion // DataAvail

		#region DataSending
		public event DataSendingEventHandler DataSending
		{
			add 
			{
				DataSendingEvent = (DataSendingEventHandler)Delegate.Combine(DataSendingEvent, value);
			}
			remove 
			{
				DataSendingEvent = (DataSendingEventHandler)Delegate.Remove(DataSendingEvent, value);
			}
		}

		private void DoDataSending()
		{
			if(DataSendingEvent != null)
			{
				DataSendingEvent(this, System.EventArgs.Empty);
			}    
		}
		#endregion // DataSending

		#region OutputBufferEmpty
		public event OutputBufferEmptyEventHandler OutputBufferEmpty
		{
			add 
			{
				OutputBufferEmptyEvent = (OutputBufferEmptyEventHandler)Delegate.Combine(OutputBufferEmptyEvent, value);
			}
			remove 
			{
				OutputBufferEmptyEvent = (OutputBufferEmptyEventHandler)Delegate.Remove(OutputBufferEmptyEvent, value);
			}
		}

		private void DoOutputBufferEmpty()
		{
			if(OutputBufferEmptyEvent != null)
			{
				OutputBufferEmptyEvent(this, System.EventArgs.Empty);
			}           
		}
		#endregion

		#region PortOpenClose
	
		public event PortOpenCloseEventHandler PortOpenClose
		{
			add 
			{
				PortOpenCloseEvent = (PortOpenCloseEventHandler)Delegate.Combine(PortOpenCloseEvent, value);
			}
			remove 
			{
				PortOpenCloseEvent = (PortOpenCloseEventHandler)Delegate.Remove(PortOpenCloseEvent, value);
			}
		}

		/// <summary>
		/// Updates _Listening and _Connected before raising the event, so handlers see Connected
		/// equal to e.Open. On open it reads _dispatcherThread, so StartDispatcher must already
		/// have run; each open path calls them in that order.
		/// </summary>
		private void DoPortOpenClose(PortOpenCloseEventArgs e)
		{
			_Listening = false;
			_Connected = e.Open;
			if (e.Open)
			{
				_DataPacket.PortOpening();
				_WaitFor.dispatcherThreadID = _dispatcherThread.GetHashCode();
			}
			else
			{
				_DataPacket.PortClosing();
				_WaitFor.dispatcherThreadID = 0;
			}
			// Each handler is invoked on its own so that an exception from one is routed to
			// DoPortException. If that method rethrows because no PortException handler is
			// attached, the remaining handlers are skipped.
			if(PortOpenCloseEvent != null)
			{
				Delegate[] delgates = PortOpenCloseEvent.GetInvocationList();
				for (int i = 0; i < delgates.Length; i++)
				{
					try
					{
						PortOpenCloseEventHandler handler = (PortOpenCloseEventHandler)delgates[i];
						handler(this, e);
					}
					catch (Exception ex)
					{
						DoPortException(ex);
					}
				}
			}
		}
		#endregion

		#region PortClosing
	
		public event PortClosingEventHandler PortClosing
		{
			add 
			{
				PortClosingEvent = (PortClosingEventHandler)Delegate.Combine(PortClosingEvent, value);
			}
			remove 
			{
				PortClosingEvent = (PortClosingEventHandler)Delegate.Remove(PortClosingEvent, value);
			}
		}

		/// <summary>
		/// Raised by Disconnect before any flag changes or socket calls, while the connection is
		/// still usable.
		/// </summary>
		private void DoPortClosing()
		{
			_DebugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "DoPortClosing");
			if(PortClosingEvent != null)
			{
				PortClosingEvent(this, new System.EventArgs());
			}
		}
		#endregion

		#region DataMatch
		public event DataMatchEventHandler DataPacketMatch
		{
			add 
			{
				DataMatchEvent = (DataMatchEventHandler)Delegate.Combine(DataMatchEvent, value);
			}
			remove 
			{
				DataMatchEvent = (DataMatchEventHandler)Delegate.Remove(DataMatchEvent, value);
			}
		}
		/// <summary>
		/// Any handler exception is wrapped in a new Exception carrying DATAPACKETMATCH_EXCEPTION,
		/// with the original kept as the inner exception.
		/// </summary>
		public void DoDataPacketMatch(DataMatchEventArgs e)
		{
			try
			{
				if(DataMatchEvent != null)
				{
					DataMatchEvent(this, e);
				}
			}
			catch (System.Exception ex)
			{
				throw new Exception(DATAPACKETMATCH_EXCEPTION, ex);
			} 
		}
		#endregion

		#region TimerExpired
		public event TimerExpiredEventHandler TimerExpired
		{
			add 
			{
				TimerExpiredEvent = (TimerExpiredEventHandler)Delegate.Combine(TimerExpiredEvent, value);
			}
			remove 
			{
				TimerExpiredEvent = (TimerExpiredEventHandler)Delegate.Remove(TimerExpiredEvent, value);
			}
		}
		/// <summary>
		/// Logs the expiring timer's handle before handlers run, so the log entry exists even if a
		/// handler throws.
		/// </summary>
		void IPort.DoTimerExpired(TimerExpiredEventArgs e)
		{
			_DebugLog.AddDebugEntry(DebugLogType.Timer, DebugLogSubType.Expired, e.Handle);
			if (TimerExpiredEvent != null)
			{   
				TimerExpiredEvent(this, e);
			}
		} 
		#endregion

		#region Winsock

		public event WinsockErrorEventHandler WinsockError
		{
			add
			{
				WinsockErrorEvent = (WinsockErrorEventHandler)Delegate.Combine(WinsockErrorEvent, value);
			}
			remove
			{
				WinsockErrorEvent = (WinsockErrorEventHandler)Delegate.Remove(WinsockErrorEvent, value);
			}
		}

		/// <summary>
		/// With no WinsockError handler the code is thrown as a WinsockPortException wrapping a
		/// SocketException built from it, so the exception leaves the calling method, including the
		/// thread loops that call this from their catch blocks.
		/// </summary>
		private void DoWinsockError(int errorCode)
		{
			if(WinsockErrorEvent != null)
			{
				WinsockErrorEvent(this, new WinsockErrorEventArgs(errorCode));
			}
			else
				throw new WinsockPortException(ErrorCodes.SocketException, new SocketException(errorCode));
		}

		/// <summary>
		/// Unlike the int overload, this one casts the socket's own error code to ErrorCodes
		/// instead of using ErrorCodes.SocketException.
		/// </summary>
		private void DoWinsockError(System.Net.Sockets.SocketException se)
		{
			if(WinsockErrorEvent != null)
			{
				WinsockErrorEvent(this, new WinsockErrorEventArgs(se.ErrorCode));
			}
			else
				throw new WinsockPortException((ErrorCodes)se.ErrorCode, se);
		}

		#endregion

		#region ClientAccept
		public event ClientAcceptEventHandler ClientAccept
		{
			add 
			{
				ClientAcceptEvent = (ClientAcceptEventHandler)Delegate.Combine(ClientAcceptEvent, value);
			}
			remove 
			{
				ClientAcceptEvent = (ClientAcceptEventHandler)Delegate.Remove(ClientAcceptEvent, value);
			}
		}

		/// <summary>
		/// With no ClientAccept handler every client is accepted. With a handler, e.Accept decides,
		/// and only an accepted endpoint is stored as RemoteAddress.
		/// </summary>
		private bool DoClientAccept(System.Net.EndPoint endPoint)
		{
			if (ClientAcceptEvent != null)
			{
				ClientAcceptEventArgs e = new ClientAcceptEventArgs((System.Net.IPEndPoint)endPoint);
				ClientAcceptEvent(this, e);
				if (e.Accept)
					_RemoteAddress = new IPEndPointHelper((System.Net.IPEndPoint)endPoint);
				return e.Accept;
			}
			else
				return true;
		}
		#endregion // ClientAccept

		#region CaptureStreamError

		public event CaptureStreamErrorEventHandler CaptureStreamError
		{
			add 
			{
				CaptureStreamErrorEvent = (CaptureStreamErrorEventHandler)Delegate.Combine(CaptureStreamErrorEvent, value);
			}
			remove 
			{
				CaptureStreamErrorEvent = (CaptureStreamErrorEventHandler)Delegate.Remove(CaptureStreamErrorEvent, value);
			}
		}
		#endregion // CaptureStreamError

		#region PortException

		/// <summary>
		/// Routes exceptions caught on worker threads to PortException handlers; with none attached
		/// the exception is thrown again on the thread that called this method.
		/// </summary>
		internal void DoPortException(Exception exception)
		{
			if(PortExceptionEvent != null)
			{
				PortExceptionEvent(this, new PortExceptionEventArgs(exception));
			}
			else
				throw exception;
		}

		public event PortExceptionEventHandler PortException
		{
			add 
			{
				PortExceptionEvent = (PortExceptionEventHandler)Delegate.Combine(PortExceptionEvent, value);
			}
			remove 
			{
				PortExceptionEvent	= (PortExceptionEventHandler)Delegate.Remove(PortExceptionEvent, value);
			}
		}

		#endregion // PortException

		public event ReadDataFilterEventHandler ReadDataFilter
		{
			add 
			{
				ReadDataFilterEvent = (ReadDataFilterEventHandler)Delegate.Combine(ReadDataFilterEvent, value);
			}
			remove 
			{
				ReadDataFilterEvent = (ReadDataFilterEventHandler)Delegate.Remove(ReadDataFilterEvent, value);
			}
		}
		/// <summary>
		/// A handler may set FilteredData; Dispatcher then copies it and uses it instead of the
		/// received bytes for logging, capture and DataAvail.
		/// </summary>
		private void DoReadDataFilter(ReadDataFilterEventArgs e)
		{
			if(ReadDataFilterEvent != null)
			{
				ReadDataFilterEvent(this, e);
			}    
		}

		public event WriteDataFilterEventHandler WriteDataFilter
		{
			add 
			{
				WriteDataFilterEvent = (WriteDataFilterEventHandler)Delegate.Combine(WriteDataFilterEvent, value);
			}
			remove 
			{
				WriteDataFilterEvent = (WriteDataFilterEventHandler)Delegate.Remove(WriteDataFilterEvent, value);
			}
		}

		private void DoWriteDataFilter(WriteDataFilterEventArgs e)
		{
			if(WriteDataFilterEvent != null)
			{
				WriteDataFilterEvent(this, e);
			}    
		}

		#endregion // Events

		#region Properties
		bool ILoggable.InDesignMode
		{
			get {return DesignMode; }
		}

		#region InterCharDelay
		/// <summary>
		/// When positive, the output thread sends each byte with its own Send and waits on
		/// _InterCharResetEvent with this value between bytes; zero or less sends whole chunks. The
		/// setter creates the event on the first positive value and disposes it once the delay
		/// returns to zero or below.
		/// </summary>
		private int _InterCharDelay = 0;
		[DefaultValue(0)]
		public int InterCharDelay
		{
			get { return _InterCharDelay; }
			set 
			{
				_InterCharDelay = value;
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
		private ResetEvent _InterCharResetEvent = null;
		#endregion // InterCharDelay

		#region InputBufferSize
		/// <summary>
		/// Sizes the receive buffer for each new connection; the setter ignores changes while
		/// connected, since the buffer in use was allocated at connect time.
		/// </summary>
		private int _InputBufferSize = 8192;
		private byte[] _InputBuffer = null;
		/// <summary>
		/// Number of valid bytes the receive thread left in _InputBuffer for the dispatcher to
		/// copy.
		/// </summary>
		private int _InputBufferUsed = 0;
		[DefaultValue(8192)]
		public int InputBufferSize
		{
			get { return _InputBufferSize; }
			set 
			{
				if (!_Connected)
 					_InputBufferSize = value;
			}
		}
		#endregion // InputBufferSize

		#region OutputBufferSize
		/// <summary>
		/// Chunk size for both the output thread's reads from the buffer and the reads in
		/// Put(Stream); it is read on each use, so a change applies without reconnecting.
		/// </summary>
		private int _OutputBufferSize = 8192;
		[DefaultValue(8192)]
		public int OutputBufferSize
		{
			get { return _OutputBufferSize; }
			set { _OutputBufferSize = value; }
		}
		#endregion // OutputBufferSize

		#region Listening
		private bool _Listening = false;
		public bool Listening
		{
			get { return _Listening; }
		}
		#endregion // Listening

		#region Tag
		[DefaultValue(null)]
		public object Tag
		{
			get { return _Tag; }
			set { _Tag = value; }
		}
		#endregion // Tag

		#region Identity

		/// <summary>
		/// Two lines, local endpoint then remote endpoint, with the second line indented so the
		/// labels line up.
		/// </summary>
		public string Identity
		{
			get
			{ 
				return string.Format(
"Winsock: Local  = {0}:{1}\r\n         Remote = {2}:{3}", LocalAddress.Address, LocalAddress.Port, RemoteAddress.Address, RemoteAddress.Port); 
			}
		}


		#endregion  // Identity

		#region Log
		public IDebugLog Log
		{
			get { return _DebugLog; }
		}
		#endregion // Log

		#region DataPacket
		public DataMatchPacket DataPacket
		{
			get { return this._DataPacket; }
		}
		#endregion // DataPacket

		#region TimerCollection
		public TimerCollection Timers
		{
			get { return this._Timers; }
		}
		#endregion // TimerCollection

		#region RemoteAddress
		private IPEndPointHelper _RemoteAddress = new IPEndPointHelper();
		public  IPEndPointHelper RemoteAddress	{ get { return _RemoteAddress; } }
		#endregion // RemoteAddress

		#region LocalAddress
		private IPEndPointHelper _LocalAddress = new IPEndPointHelper();
		public IPEndPointHelper LocalAddress { get { return _LocalAddress; } }
		/// <summary>
		/// Designer hooks: LocalAddress is serialized and resettable only when it differs from
		/// LocalIPAddress; ResetLocalAddress restores the cached _LocalIPAddress and port 23.
		/// </summary>
		protected bool ShouldSerializeLocalAddress()
		{
			return _LocalAddress.Address != LocalIPAddress;
		}
		public void ResetLocalAddress()
		{
			LocalAddress.Address = _LocalIPAddress;
			LocalAddress.Port = 23;
		}
		protected bool CanResetLocalAddress()
		{
			return _LocalAddress.Address != LocalIPAddress;
		}

		public string LocalIPAddress
		{
			get
			{
				try
				{
					if (_LocalIPAddress.Length == 0)
					{
						IPHostEntry iphostentry = IPEndPointHelper.Resolve(Dns.GetHostName()); 
						if (iphostentry.AddressList.Length > 0)
							_LocalIPAddress = new IPEndPoint(iphostentry.AddressList[0], 23).Address.ToString();
						else
							_LocalIPAddress = "<none>";
					}
				}
				catch (Exception e)
				{
					_LocalIPAddress = e.InnerException.Message;
				}
				return _LocalIPAddress;
			}
		}

		/// <summary>
		/// Resolves again on every call, without caching; the IPEndPoint is built only to take its
		/// Address text, and any failure yields an empty array.
		/// </summary>
		public string[] LocalIPAddresses()
		{
			string[] addressList = null;
			try
			{
				IPHostEntry iphostentry = IPEndPointHelper.Resolve(Dns.GetHostName()); 
				addressList = new string[iphostentry.AddressList.Length];
				for (int i = 0; i < iphostentry.AddressList.Length; i++)
				{
					addressList[i] = new IPEndPoint(iphostentry.AddressList[i], 23).Address.ToString();
				}
			}
			catch
			{
				return new string[0];
			}
			return addressList;
		}
		#endregion  // LocalAddress

		#region Owner
		public WinsockServer Owner {get {return _Owner;}}
		#endregion // Owner

		#region ServerIndex
		public int ServerIndex {get {return _ServerIndex;}}
		#endregion

		#region Connected
		internal bool _Connected = false;
		public bool Connected {get {return _Connected;} }
		#endregion // Connected

		#region Open

		/// <summary>
		/// Setting true connects to RemoteAddress and false disconnects; ShouldSerializeOpen
		/// returning false keeps the designer from storing the value.
		/// </summary>
		public bool Open
		{
			get
			{
				return Connected;
			}
			set
			{
				if (value == true)
					this.Connect();
				else
					this.Disconnect();
			}
		}

		protected bool ShouldSerializeOpen()
		{
			return false;
		}

		#endregion // Open
		
		#region Telnet
		/// <summary>
		/// Forwards to the TelnetManager created in InitializeFields.
		/// </summary>
		private TelnetManager _TelnetManager = null;
		[DefaultValue(false)]
		public bool Telnet
		{
			get{return _TelnetManager.Active;}
			set{_TelnetManager.Active = value;}
		}
		#endregion // Telnet

		#region UseReceiveThread
		/// <summary>
		/// Chooses a blocking receive thread (true) or BeginReceive callbacks (false).
		/// StartDispatcher allocates _InputBuffer only for the thread mode, and the dispatcher loop
		/// reads this flag for every block, so set it before connecting.
		/// </summary>
		private bool _UseReceiveThread = false;
		[DefaultValue(false)]
		public bool UseReceiveThread
		{
			get{return _UseReceiveThread;}
			set{_UseReceiveThread = value;}
		}
		#endregion // UseReceiveThread

		#region Tweaks
		internal Tweaks _Tweaks = null;
		public Tweaks Tweaks
		{
			get { return _Tweaks; }
		}
		#endregion // Tweaks

		#region WaitForLastMatch
		public System.Text.RegularExpressions.Match WaitForLastMatch
		{
			get
			{
				return _WaitFor.LastMatch;
			}
		}
		#endregion // WaitForLastMatch
		#endregion // Properties

		#region Member Functions
		#region Connect
		/// <summary>
		/// Does nothing when already connected. It creates a TCP socket for the endpoint's address
		/// family and blocks in Connect. Then it starts the dispatcher and raises PortOpenClose. A
		/// SocketException is logged and passed to DoWinsockError, and no open event is raised.
		/// </summary>
		public void Connect(System.Net.IPEndPoint remoteEndPoint)
		{
			if (!Connected)
			{
				// Cleared so the threads of this connection do not stop at once because of the
				// flag left by an earlier Disconnect.
				_killThreads = false;
				try
				{
					_DebugLog.AddDebugEntry(DebugLogType.Start);
					_DebugLog.AddDebugEntry(DebugLogType.Winsock, DebugLogSubType.Connect, 0, Misc.StringToBytes(remoteEndPoint.ToString()));
					_socket = new Socket(remoteEndPoint.AddressFamily, System.Net.Sockets.SocketType.Stream, ProtocolType.Tcp);
					_socket.Connect(remoteEndPoint);

					StartDispatcher();

					DoPortOpenClose(new PortOpenCloseEventArgs(true));
				}
				catch (SocketException E)
				{
					AddExceptionEntry("SocketException", E);
					DoWinsockError(E);
				}
			}
		}
		
		public void Connect()
		{
			if (!Connected)
			{
				IPEndPoint remoteEndPoint = null;
				System.Text.RegularExpressions.Regex IPReg = new Regex(@"((\d){1,3}\.){3}(\d){1,3}");
				if (IPReg.IsMatch(_RemoteAddress.Address))
				{
					remoteEndPoint = new IPEndPoint(
						System.Net.IPAddress.Parse(_RemoteAddress.Address),
						_RemoteAddress.Port);
				}
				else
				{
					IPHostEntry iphostentry = IPEndPointHelper.Resolve(_RemoteAddress.Address); 
					if (iphostentry.AddressList.Length > 0)
					{
						remoteEndPoint = new IPEndPoint(iphostentry.AddressList[0], _RemoteAddress.Port);
					}
					else
						DoWinsockError(11001);
				}
				Connect(remoteEndPoint);
			}
		}
		#endregion

		#region Listen
		/// <summary>
		/// Records the endpoint in LocalAddress, where the parameterless Listen reads it back.
		/// </summary>
		public bool Listen(System.Net.IPEndPoint localEndPoint)
		{
			_LocalAddress.Address = localEndPoint.Address.ToString();
			_LocalAddress.Port = localEndPoint.Port;
			return Listen();
		}
	
		/// <summary>
		/// Binds to the first address the host name resolves to, not to every interface.
		/// </summary>
		public bool Listen(int port)
		{
			IPEndPoint localEndPoint = new IPEndPoint(IPEndPointHelper.Resolve(Dns.GetHostName()).AddressList[0], port);
			return Listen(localEndPoint);
		}

		/// <summary>
		/// Returns false without side effects when already connected or listening. Otherwise it
		/// binds (with ReuseAddress unless the tweak turns it off) and starts ListenThread. It
		/// waits on _utilityEvent, which that thread sets first, then marks the port as listening.
		/// A bind failure goes to DoWinsockError and returns false.
		/// </summary>
		public bool Listen()
		{
			if (_Connected)
			{	
				return false;
			}
			if (_Listening)
				return false;

			_killThreads = false;
			try
			{
				// Passing null logs the Start and Connect records without endpoint text, since no
				// client exists yet.
				AddListeningEntry(null);

				IPEndPoint localEndPoint = _LocalAddress.ToIPEndPoint();
				_socket = new Socket(localEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp); 
				if (_Tweaks.BoolValue(TweakKey.WinsockAllowReuseAddress, true))
					_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
				_socket.Bind(localEndPoint);
				CreateUtilityEvent(true);
				_listeningThread = new System.Threading.Thread(new ThreadStart(ListenThread));
				_listeningThread.Priority = ThreadPriority.Normal;
				DraraTix.TransPort.Platform.Threading.SetupThread(_listeningThread, "Listening thread");
				_listeningThread.Start();
				_utilityEvent.WaitOne();
				_Listening = true;
				return true;
			}
			catch (SocketException E)
			{
				DoWinsockError(E);
				return false;
			}
		}

		/// <summary>
		/// Listens with a backlog of 1 and blocks in Accept. An accepted client replaces the
		/// listening socket, so the port itself becomes that connection, and the dispatcher and
		/// open event follow as in Connect. When Disconnect closes the socket, Accept fails; error
		/// 10004 (interrupted call, as noted elsewhere in this class) is ignored, and other errors
		/// go to DoWinsockError.
		/// </summary>
		private void ListenThread()
		{
			try
			{
				_utilityEvent.Set();
				_socket.Listen(1);
				bool accepted = false;

				while (!accepted)
				{
					if (_socket == null)
						break;
					System.Net.Sockets.Socket receiveSocket = _socket.Accept();	// Pending client connect
					if (receiveSocket != null)
					{
						bool accept = DoClientAccept(receiveSocket.RemoteEndPoint);
						if (accept)
						{
							_socket.Close();	// No listening on the socket anymore
							_socket = receiveSocket;
							_Connected = true;
							_Listening = false;
							_RemoteAddress = new IPEndPointHelper((System.Net.IPEndPoint)_socket.RemoteEndPoint);
							_DebugLog.AddDebugEntry(DebugLogType.Winsock, DebugLogSubType.Connect, 0, Misc.StringToBytes(((IPEndPoint)_socket.RemoteEndPoint).ToString()));

							StartDispatcher();
							DoPortOpenClose(new PortOpenCloseEventArgs(true));
							accepted = true;
						}
						else
						{
							receiveSocket.Shutdown(SocketShutdown.Both);
							receiveSocket.Close();
							// A rejected client ends the accept loop only if the port is being torn
							// down. Otherwise listening continues for the next client.
							accepted = _killThreads;
						}
					}
				}
			}
			catch (SocketException E)
			{
				if (E.ErrorCode != 10004)
					DoWinsockError(E);
			}
		}
 		#endregion

		#region Serial

		#region Put
		/// <summary>
		/// Throws when not connected. The buffer and its event are created on the first call. The
		/// output thread is started when none exists, and the caller waits until the thread signals
		/// _utilityEvent; otherwise _outputEvent wakes the thread that is already running. Returns
		/// the buffer's Write result.
		/// </summary>
		public PutNotifyResult Put(byte[] bytes)
		{
			if (!Connected)
				throw new WinsockPortException(ErrorCodes.WinsockNotConnected);
			if (_outputBuffer == null)
			{
				_outputBuffer = new OutputBuffer();
				_outputEvent = new ResetEvent(false, false);
			}
			PutNotifyResult result =  _outputBuffer.Write(bytes);
			// The output thread clears _outputThread in its finally block, so after it exits the
			// next Put starts a new one.
			if (_outputThread == null)
			{
				CreateUtilityEvent(true);
				_outputThread = new System.Threading.Thread(new ThreadStart(OutputThread));
				DraraTix.TransPort.Platform.Threading.SetupThread(_outputThread, "Output Thread");
				_outputThread.Priority = ThreadPriority.Normal;
				_outputThread.Start();
				_utilityEvent.WaitOne();
			}
			else if (_outputEvent != null)
				_outputEvent.Set();
			return result;
		}

		public PutNotifyResult Put(byte b)
		{
			byte[] bytes = {b};
			return Put(bytes);
		}

		public PutNotifyResult Put(char c)
		{
			byte b = (byte)c;
			return Put(b);
		}

		public PutNotifyResult Put(string s)
		{
			byte[] bytes = TransPort.Misc.StringToBytes(s);
			return Put(bytes);
		}

		/// <summary>
		/// Reads chunks of OutputBufferSize until Read returns 0 and trims short chunks; a
		/// 20000-byte stream with size 8192 is queued as 8192, 8192 and 3616 bytes. Returns the
		/// last chunk's result, or null for an empty stream.
		/// </summary>
		public PutNotifyResult Put(System.IO.Stream stream)
		{
			int read;
			PutNotifyResult notify = null;
			do
			{
				byte[] b = new byte[this._OutputBufferSize];
				read = stream.Read(b, 0, this._OutputBufferSize);
				if (read == 0)
					break;
				if (read < this._OutputBufferSize)
				{
					byte[] trimmed = new byte[read];
					Array.Copy(b, 0, trimmed, 0, read);
					b = trimmed;
				}
				notify = Put(b);
			}while (read > 0);
			return notify;
		}

		/// <summary>
		/// Clamps count to the end of the array; with length 10, index 6 and count 8, count becomes
		/// 4 and bytes 6 to 9 are sent. Returns null when nothing remains to send.
		/// </summary>
		public PutNotifyResult Put(byte[] bytes, int index, int count)
		{
			PutNotifyResult notify = null;
			if (bytes.Length < index + count)
				count = bytes.Length - index;
			if (count > 0)
			{
				byte[] tempBytes = new byte[count];
				Array.Copy(bytes, index, tempBytes, 0, count);
				notify = Put(tempBytes);
			}
			return notify;
		}

		/// <summary>
		/// Sends from index to the end of the array, or nothing (null result) when index is at or
		/// past the end.
		/// </summary>
		public PutNotifyResult Put(byte[] bytes, int index)
		{
			PutNotifyResult notify = null;
			if (index < bytes.Length)
			{
				byte[] tempBytes = new byte[bytes.Length - index];
				Array.Copy(bytes, index, tempBytes, 0, tempBytes.Length);
				notify = Put(tempBytes);
			}
			return notify;
		}

		/// <summary>
		/// Queues each item in order by its runtime type, sending a char[] one element per Put. An
		/// unsupported type throws ArgumentException after the earlier items are already queued.
		/// Returns the last item's result, or null when no items are given.
		/// </summary>
		public PutNotifyResult Put(params object[] o)
		{
			PutNotifyResult notify = null;
			for (int i = 0; i < o.Length; i++)
			{
				if (o[i] is byte)
					notify = this.Put((byte)o[i]);
				else if (o[i] is byte[])
					notify = this.Put((byte[])o[i]);
				else if (o[i] is char)
					notify = this.Put((char)o[i]);
				else if (o[i] is char[])
				{
					for (int c = 0; c < ((char[])o[i]).Length; c++)
						notify = this.Put((byte)((char[])o[i])[c]);
				}
				else if (o[i] is string)
					notify = this.Put((string)o[i]);
				else if (o[i] is System.IO.Stream)
					notify = this.Put((System.IO.Stream)o[i]);
				else if (o[i] is CharConstant)
					notify = this.Put((byte)(CharConstant)o[i]);
				else
					throw new System.ArgumentException("Invalid type for Put");
			}
			return notify;
		}
		#endregion // Put 

		#region WaitFor
		/// <summary>
		/// Each WaitFor overload sets the helper's Timeout (0 here) and returns its Wait result. If
		/// Wait throws and a PortException handler takes the exception, -3 is returned; without a
		/// handler DoPortException rethrows it.
		/// </summary>
		public int WaitFor(string waitString)
		{
			_DebugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "WaitFor({0})", waitString);
			_WaitFor.Timeout = 0;
			int result = -3;
			try
			{
				result = _WaitFor.Wait(new string[] {waitString});
			}
			catch (System.Exception e)
			{
				this.DoPortException(e);
			}
			return result;
		}

		public int WaitFor(params string[] waitStrings)
		{
			_WaitFor.Timeout = 0;
			int result = -3;
			try
			{
				result = _WaitFor.Wait(waitStrings);
			}
			catch (System.Exception e)
			{
				this.DoPortException(e);
			}
			return result;
		}

		/// <summary>
		/// Same as the other overloads, with the caller's timeout stored on the helper before
		/// waiting.
		/// </summary>
		public int WaitFor(int timeout, string waitString)
		{
			_WaitFor.Timeout = timeout;
			int result = -3;
			try
			{
				result =  _WaitFor.Wait(new string[] {waitString});
			}
			catch (System.Exception e)
			{
				this.DoPortException(e);
			}
			return result;
		}

		public int WaitFor(int timeout, params string[] waitStrings)
		{
			_WaitFor.Timeout = timeout;
			int result = -3;
			try
			{
				result = _WaitFor.Wait(waitStrings);
			}
			catch (System.Exception e)
			{
				this.DoPortException(e);
			}
			return result;
		}
		#endregion // WaitFor

		#region SendAndWait
		/// <summary>
		/// Follows the WaitFor pattern: Timeout 0, -3 when an exception is absorbed by a
		/// PortException handler.
		/// </summary>
		public int SendAndWait(params string[] waitStrings)
		{
			_WaitFor.Timeout = 0;
			int result = -3;
			try
			{
				result = _WaitFor.SendAndWait(waitStrings);
			}
			catch (System.Exception e)
			{
				this.DoPortException(e);
			}
			return result;
		}

		public int SendAndWait(int timeout, params string[] waitStrings)
		{
			_WaitFor.Timeout = timeout;
			int result = -3;
			try
			{
				result = _WaitFor.SendAndWait(waitStrings);
			}
			catch (System.Exception e)
			{
				this.DoPortException(e);
			}
			return result;
		}
		#endregion // SendAndWait
		#endregion // Serial

		#region Disconnect
		/// <summary>
		/// Returns at once when neither connected nor listening. If another close is running, it
		/// polls every millisecond for up to 10 seconds and throws CloseDeadlock if that close has
		/// not finished. It then raises PortClosing, wakes every waiting thread and closes the
		/// socket. The finally block resets state and raises the close event only for a connection.
		/// </summary>
		public void Disconnect()
		{
			if (!_Connected && !_Listening)
				return;
			if (_portClosing)
			{
				System.DateTime timeout = System.DateTime.Now.AddSeconds(10);
				while (_portClosing)
				{
					System.Threading.Thread.Sleep(1);
					if (DateTime.Now >= timeout)
						break;
				}
				if (_portClosing)
				{
					throw new WinsockPortException(ErrorCodes.CloseDeadlock);
				}
			}
			DoPortClosing();
			// Set before any event is signalled, so each woken thread sees the stop flag on its
			// next check.
			_killThreads = true;
			_portClosing = true;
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


				if (_socket != null && _socket != null)
				{
					try
					{
						// A listening socket was never connected, so it is only closed; closing it
						// makes the blocking Accept in ListenThread fail.
						if (!_Listening)
						{
							_socket.Shutdown(SocketShutdown.Both);
						}
						_socket.Close();
					}
					catch (System.ObjectDisposedException) {}
				}
			}
			finally
			{
				// ReceiveCallback checks _ReceiveEvent for null and Put rebuilds the output
				// objects, so clearing these fields here leaves the port ready for a new Connect
				// or Listen.
				_portClosing = false;
				_Listening = false;
				_socket = null;
				_dispatcherThread = null;
				_ReceiveEvent = null;
				if (_Connected)
				{
					DoPortOpenClose(new PortOpenCloseEventArgs(false));
					_DebugLog.AddDebugEntry(DebugLogType.End);
				}
				if (Owner == null)
					_DebugLog.WriteLog();
			}
		}
		#endregion // Disconnect

		#region Capture
		/// <summary>
		/// Returns -1 for a null stream; otherwise the ArrayList index is the handle. Handles shift
		/// when one is released: after capturing A, B and C (0, 1, 2), ReleaseCapture(0) makes C
		/// handle 1, and ReleaseCapture(2) then throws.
		/// </summary>
		public int Capture(Stream captureStream)
		{
			if (captureStream == null)
				return -1;
			lock(_CapturedStreams)
			{
				return _CapturedStreams.Add(captureStream);
			}
		}

		public void ReleaseCapture(int handle)
		{
			lock(_CapturedStreams)
			{
				if (handle >= 0 && handle < _CapturedStreams.Count)
					_CapturedStreams.RemoveAt(handle);
				else
					throw new System.IndexOutOfRangeException();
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
		/// Writes the block to every stream in order under the lock. A failing stream is reported
		/// through CaptureStreamError, stays in the list, and does not stop the writes to the
		/// streams after it.
		/// </summary>
		protected void DoCapture(DataAvailEventArgs e)
		{
			lock(_CapturedStreams)
			{
				for (int i = 0; i < _CapturedStreams.Count; i++)
				{
					try
					{
						((Stream)_CapturedStreams[i]).Write(e.Data(), 0, e.Size);
					}
					catch (Exception ex)
					{
						OnCaptureStreamError(new CaptureStreamErrorEventArgs((Stream)_CapturedStreams[i], ex));
					}
				}
			}	
		}

		protected virtual void OnCaptureStreamError(CaptureStreamErrorEventArgs e)
		{
			if(CaptureStreamErrorEvent != null)
			{
				CaptureStreamErrorEvent(this, e);
			}      
		}
		#endregion // Capture

		#region Clone
		/// <summary>
		/// MemberwiseClone shares every reference field with the original, including the socket,
		/// threads, events, buffers and event handlers. Only the debug log (cleared), the data
		/// packet and the timers are replaced with copies.
		/// </summary>
		public object Clone()
		{
			WinsockPort port = (WinsockPort)this.MemberwiseClone();
			port._DebugLog = (DebugLog)_DebugLog.Clone(port);
			port._DebugLog.ClearLog();
			port._DataPacket = (DataMatchPacket)_DataPacket.Clone();
			port._Timers = (TimerCollection)_Timers.Clone();
			return port;
		}
		#endregion // Clone
		#endregion // Member Functions

		#region Internal Member Functions
		#region SetOwner
		/// <summary>
		/// Called by the owning server. With a shared log, this port's own log is disposed and
		/// replaced by a DebugLogProxy; otherwise five settings are copied from the server's log.
		/// Enabled is copied in both cases.
		/// </summary>
		internal void SetOwner(WinsockServer owner, bool sharedLog, int serverIndex)
		{
			_Owner = owner;
			_ServerIndex = serverIndex;
			IDebugLog log = _Owner.Log;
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
				_DebugLog.AppendToLog = log.AppendToLog;
				_DebugLog.LogAllHex = log.LogAllHex;
				_DebugLog.LogHex = log.LogHex;
				_DebugLog.LogToConsole = log.LogToConsole;
				_DebugLog.Verbose = log.Verbose;
			}
			_DebugLog.Enabled = log.Enabled;
		} 
		#endregion // SetOwner

		#region SetServerIndex
		internal void SetServerIndex(int index)
		{
			_ServerIndex = index;
		}
		#endregion
		#endregion // Internal Member Functions

		#region Private Member Functions
		#region AddExceptionEntry
		/// <summary>
		/// Adds a single Error record whose text is "prefix: message".
		/// </summary>
		private void AddExceptionEntry(string msgPrefix, System.Exception E)
		{
			DebugLogRecord[] Records = {
										   new DebugLogRecord(string.Format("{0}: {1}", msgPrefix, E.Message), DebugLogType.Error, DebugLogSubType.Error, 0)
									   };
			_DebugLog.AddRange(Records);
		}
		#endregion // AddExceptionEntry

		#region AddListeningEntry
		/// <summary>
		/// Adds a Start record and a Winsock Connect record; the remote endpoint text is included
		/// only when a socket is given.
		/// </summary>
		private void AddListeningEntry(System.Net.Sockets.Socket socket)
		{
			DebugLogRecord[] Records = new DebugLogRecord[2];
			Records[0] = new DebugLogRecord(DebugLogType.Start, DebugLogSubType.None, 0, null);

			if (socket == null)
				Records[1] = new DebugLogRecord(DebugLogType.Winsock, DebugLogSubType.Connect, 0, null);
			else
				Records[1] = new DebugLogRecord(DebugLogType.Winsock, DebugLogSubType.Connect, 0, TransPort.Misc.StringToBytes(((IPEndPoint)socket.RemoteEndPoint).ToString()));
			_DebugLog.AddRange(Records);
		}
		#endregion // AddListeningEntry

		#region CreateUtilityEvent
		/// <summary>
		/// Reuses an existing event by resetting it, so a starter's WaitOne blocks until the new
		/// thread sets it; manualReset only matters when the event is first created.
		/// </summary>
		private void CreateUtilityEvent(bool manualReset)
		{
			if (_utilityEvent == null)
				_utilityEvent = new ResetEvent(manualReset, false);
			else
                _utilityEvent.Reset();
		}
		#endregion // CreateUtilityEvent

		#region ServerHandoff
		/// <summary>
		/// Takes a socket the server has already accepted and enters the same connected state as
		/// the accept path in ListenThread, then starts the dispatcher and raises the open event.
		/// </summary>
		internal void ServerHandoff(System.Net.Sockets.Socket socket)
		{
			_socket = socket;
			_Connected = true;
			_Listening = false;
			_RemoteAddress = new IPEndPointHelper((System.Net.IPEndPoint)socket.RemoteEndPoint);
			AddListeningEntry(_socket);

			StartDispatcher();
			DoPortOpenClose(new PortOpenCloseEventArgs(true));
		} 
		#endregion // ServerHandoff

		#region OutputThread
		/// <summary>
		/// Signals _utilityEvent so Put can return. Each pass raises DataSending, drains the buffer
		/// in OutputBufferSize chunks, then raises OutputBufferEmpty and sleeps on _outputEvent
		/// until a Put or Disconnect sets it. Errors from a closed or reset connection are ignored,
		/// and the finally block clears the shared output fields.
		/// </summary>
		private void OutputThread()
		{
			try
			{
				_utilityEvent.Set();
				while (!_killThreads)
				{	
					DoDataSending();
					// Loops until the buffer is empty, so bytes that Put adds during a send are
					// picked up in the same pass.
					while (_outputBuffer.HasData)
					{
						byte[] b = _outputBuffer.Read(_OutputBufferSize);
						if (b.Length > 0 && _socket != null)
						{
							if (_InterCharDelay <= 0)
							{
								_socket.Send(b);
								_DebugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.WriteCom, b.GetLength(0), b);
							}
							else
							{
								// The socket and the stop flag are checked for every byte, so
								// Disconnect can end a long delayed send in the middle of a chunk.
								foreach(byte thechar in b)
								{
									if (_socket != null && _socket.Connected)
									{
										_socket.Send(new Byte[] {thechar});
										_DebugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.WriteCom, 1, new Byte[] {thechar});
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
						// Skipped once the stop flag is set, so a thread that Disconnect has just
						// woken does not go back to sleep.
						_outputEvent.WaitOne();
					}
				}
			}
			catch (System.ObjectDisposedException) {}
			catch (SocketException E)
			{
				// The non-short-circuit & evaluates every test; DoWinsockError runs only when the
				// code is none of the six listed.
				if (!(E.ErrorCode == 10004) &			// Interrupted function call
					!(E.ErrorCode == 10038) &			// Socket operation on nonsocket
					!(E.ErrorCode == 10053) &			// Socket abort
					!(E.ErrorCode == 10054) &			// Connection reset by peer
					!(E.ErrorCode == 10057) &			// Socket not connected
					!(E.ErrorCode == 10058))			// Disconnect
						DoWinsockError(E);
			}
			catch (System.Exception E)
			{
				DoPortException(E);
			}
			finally
			{
               // Cleared on every exit, so the next Put sees a null buffer and thread and rebuilds
               // both.
               _outputEvent = null;
				_outputBuffer = null;
				_outputThread = null;
			}
		} 
		#endregion // OutputThread
	
		#region StartDispatcher
		/// <summary>
		/// Allocates _InputBuffer only for receive-thread mode and prepares _utilityEvent, which
		/// the dispatcher sets on start; this method does not wait for it. A port with no server
		/// index runs its dispatcher at AboveNormal priority, while a server-owned port uses
		/// Normal.
		/// </summary>
		private void StartDispatcher()
		{
			if (UseReceiveThread)
			{
				_InputBuffer = new byte[InputBufferSize];
			}
			if (_utilityEvent == null)
			{
				_utilityEvent = new ResetEvent(true, false);
			}
			else
			{
				_utilityEvent.Reset();
			}
			_dispatcherThread = new System.Threading.Thread(new ThreadStart(Dispatcher));
			DraraTix.TransPort.Platform.Threading.SetupThread(_dispatcherThread, "Dispatcher Thread");
			if (_ServerIndex == -1)	// If our own, we need to be high priority
				_dispatcherThread.Priority = ThreadPriority.AboveNormal;
			else
				_dispatcherThread.Priority = ThreadPriority.Normal;
			_dispatcherThread.Start();
		}
		#endregion // StartDispatcher
		
		#region StateObject
		/// <summary>
		/// One instance per connection carries the buffer, socket and byte count from each
		/// BeginReceive through ReceiveCallback to the dispatcher, which reuses it when it rearms
		/// the receive.
		/// </summary>
		private class StateObject
		{
			private byte[] _buffer;
			private System.Net.Sockets.Socket _workSocket = null;
			private int _bytesRead;
			private WinsockPort _port;
			internal StateObject(WinsockPort port, int bufferSize) 
			{
				_port = port;
				_buffer = new byte[bufferSize];
			}
			public byte[] Buffer {get {return _buffer;}}
			public System.Net.Sockets.Socket WorkSocket {get {return _workSocket;} set{_workSocket = value;}}
			public int BytesRead {get {return _bytesRead;} set {_bytesRead = value;}}
			public WinsockPort Port {get {return _port;}}
		}
		#endregion // StateObject
		
		#region ReceiveCallback
		/// <summary>
		/// Runs when an asynchronous receive completes and stores the byte count; 0 means the peer
		/// closed. A reset (10054) or a disposed socket disconnects the port, code 995 is ignored,
		/// and other errors go to DoWinsockError. The finally block wakes the dispatcher only while
		/// the port is undisposed, connected and still has _ReceiveEvent.
		/// </summary>
		private static void ReceiveCallback(System.IAsyncResult ar)
		{
			WinsockPort.StateObject stateObj = (WinsockPort.StateObject)ar.AsyncState;
			System.Net.Sockets.Socket socket = stateObj.WorkSocket;
			try
			{
				if (socket.Connected)
					stateObj.BytesRead = socket.EndReceive(ar);
			}		
			catch (System.Net.Sockets.SocketException E)
			{
                if (E.ErrorCode == 10054)
                {
					stateObj.Port.Disconnect();
                }
				else if (E.ErrorCode != 995)
					stateObj.Port.DoWinsockError(E);
			}
			catch (System.ObjectDisposedException)
			{
				stateObj.Port.Disconnect();
			}
			finally
			{
				if (!stateObj.Port._Disposed && stateObj.Port.Connected && stateObj.Port._ReceiveEvent != null)
					stateObj.Port._ReceiveEvent.Set();
			}
		}
		#endregion // ReceiveCallback

		#region ReceiveThread
		/// <summary>
		/// Blocks in Receive on the shared _InputBuffer, publishes the count, signals the
		/// dispatcher, then waits on _ReceiveCompleteEvent so the buffer is not overwritten while
		/// the dispatcher copies it.
		/// </summary>
		private void ReceiveThread()
		{
			_ReceiveCompleteEvent = new ResetEvent(false, false);
			while (!_killThreads && _socket != null && _socket.Connected)
			{
				try
				{
					// A return of 0 means the peer closed the connection, so the port disconnects
					// unless a close is already under way, and the loop ends.
					int bytesRead = _socket.Receive(_InputBuffer, InputBufferSize, 0);
					if (bytesRead > 0)
					{
						if (_Disposed)
							break;
						_DebugLog.AddDebugEntry(string.Format("read {0} bytes", bytesRead), true);
						this._InputBufferUsed = bytesRead;
						_ReceiveEvent.Set();
						_ReceiveCompleteEvent.WaitOne();
					}
					else
					{
						if (!_portClosing)
							Disconnect();
						break;
					}
				}
				catch (SocketException E)
				{
					// Codes 10004 and 10054 are not reported; the while condition then decides
					// whether to read again.
					if (!(E.ErrorCode == 10004) &	// Interrupted function call
						!(E.ErrorCode == 10054))	// Connection reset by peer
						DoWinsockError(E);
				}			
			}
		}
		#endregion // ReceiveThread
		
		#region Dispatcher
		/// <summary>
		/// Sets _utilityEvent, creates _ReceiveEvent and starts one receive mechanism. It then
		/// handles one completed receive per _ReceiveEvent signal: copy, filter, log, capture,
		/// raise DataAvail, rearm. Socket errors from teardown are filtered; other exceptions go to
		/// DoPortException.
		/// </summary>
		private void Dispatcher()
		{
			try
			{
				_utilityEvent.Set();
				_DebugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.ThreadStart);
				// Created before either receive mechanism starts, so the first completed receive
				// has an event to set.
				_ReceiveEvent = new ResetEvent(false, false);
				_dispatcherWaitEvents = new ResetEvent[]{_ReceiveEvent};
				StateObject state = null;

				if (UseReceiveThread)
				{
					_receiveThread = new System.Threading.Thread(new ThreadStart(ReceiveThread));
					DraraTix.TransPort.Platform.Threading.SetupThread(_receiveThread, "Receive thread");
					_receiveThread.Start();
				}
				else if (_socket != null)
				{
					state = new StateObject(this, InputBufferSize);
					state.WorkSocket = _socket;
					_socket.BeginReceive(state.Buffer, 0, InputBufferSize, 0, new AsyncCallback(ReceiveCallback), state);
				}

				while (!_killThreads)
				{
					int evHandle = 0;
					if (this._ReceiveEvent != null)
					{
						if (_ReceiveEvent.WaitOne())
							evHandle = 0;
					}

					// Disconnect sets _ReceiveEvent after raising the stop flag, so a wake from a
					// close exits here instead of handling stale data.
					if (_killThreads || _socket == null || !_socket.Connected)
						break;

					switch (evHandle)
					{
						case 0 :	// Windows event
							// Copied into a new array so the receive buffer can be reused while
							// handlers keep their own data.
							byte[] data = null;
							if (UseReceiveThread)
							{
								if (_InputBufferUsed > 0)
								{
									data = new byte[_InputBufferUsed];
									Array.Copy(_InputBuffer, 0, data, 0, _InputBufferUsed);
								}
							}
							else
							{
								int bytesRead = state.BytesRead;
								if (bytesRead > 0)
								{
									data = new byte[bytesRead];
									Array.Copy(state.Buffer, 0, data, 0, bytesRead);
								}
							}
							if (data != null)
							{
								ReadDataFilterEventArgs rdf = new ReadDataFilterEventArgs(data);
								DoReadDataFilter(rdf);
								// The filtered bytes replace the received ones and may differ in
								// length; 5 bytes filtered to 3 reach DataAvail with Size 3.
								if (rdf.FilteredData != null)
								{
									data = new byte[rdf.FilteredData.Length];
									Array.Copy(rdf.FilteredData, 0, data, 0, rdf.FilteredData.Length);
								}
								_DebugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.ReadCom, data.Length, data);
								DataAvailEventArgs E = new DataAvailEventArgs(data, data.Length); 
								DoCapture(E);
								DoDataAvail(E);
								// The next receive is armed only after handlers return, so blocks
								// are delivered one at a time and a slow handler delays further
								// reads.
								if (!_killThreads)
								{
									if (UseReceiveThread)
									{
										_ReceiveCompleteEvent.Set();
									}
									else if (_socket != null && _socket.Connected)
									{
										_socket.BeginReceive(state.Buffer, 0, state.Buffer.Length, 0, new AsyncCallback(ReceiveCallback), state);
									}
								}
							}
							else if (!_portClosing)
							{
								// Reached when the completed receive delivered no bytes, as after
								// the peer closes; the port disconnects unless a close is already
								// running.
								state.Port.Disconnect();
							}
							break;
					}
				}
			}
			catch (System.Net.Sockets.SocketException E)
			{
				// Codes from a connection torn down by Disconnect or by the peer are not reported;
				// any other code goes to DoWinsockError.
				if (!(E.ErrorCode == 10004) &			// Interrupted function call
					!(E.ErrorCode == 10053) &			// Winsock abort
					!(E.ErrorCode == 10054) &			// Connection reset by peer
					!(E.ErrorCode == 10058) &			// Disconnect called
					!(E.ErrorCode == 10038))			// Socket operation on nonsocket (problem from disconnect before end of connect)
						DoWinsockError(E);
			}
			catch (System.Exception E)
			{
				DoPortException(E);
			}
			finally
			{
				// Cleared on every exit, so the field is null once this thread has stopped.
				_dispatcherThread = null;
			}
		}
		#endregion // Dispatcher
		#endregion // Private Member Functions
	}
}
