using System;
using System.Collections;
using System.ComponentModel;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using DraraTix.TransPort.Platform;

namespace DraraTix.TransPort
{
	/// <summary>
	/// A Winsock server component that allows you to designate templates for the connection on each port, and the protocol to use for each connection.
	/// </summary>
	public class WinsockServer : TransPortBaseComponent, IDisposable, ILoggable
	{
		private bool disposed;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components;
		private IPEndPointHelper _LocalAddress = new IPEndPointHelper();
		private string _LocalIPAddress = "";
		private bool _Listening;
		private int _ConnectionCount;
		private int _ConnectionLimit = 128;
		private WinsockServerLogOptions _LogOptions;
		private WinsockPort _TemplatePort;
		private Protocol _TemplateProtocol;
		private Socket _ListenSocket;
		private Thread _ListeningThread;
		private AutoResetEvent _ListenResetEvent = new AutoResetEvent(false);
		TemplateCollection _TemplateCollection;
		private Stack _ConnectionStack;
		private IDebugLog _DebugLog;

		/// <summary>
		/// Initializes a new instance of the <see cref="WinsockServer"/> class.
		/// </summary>
		public WinsockServer()
		{
			// Created here because it needs this instance as its owner.
			_DebugLog = new DebugLog(this); // Can't move to field declaration, because it passes this and is owned
			
			_LogOptions = new WinsockServerLogOptions(this);
			// A capacity of 1024 fixes the highest server index that can be stored; a
			// ConnectionLimit above 1023 would index past the arrays.
			_TemplateCollection = new TemplateCollection(1024);
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion

		/// <summary>
		/// Dispose of components.
		/// </summary>
		/// <param name="disposing">True if explicitly disposing; False otherwise.</param>
		protected override void Dispose(bool disposing )
		{
			if (!disposed)
			{
				if (disposing)
				{
					// MEMORY MANAGEMENT -- BEGIN
					if (_Listening)
					{
						StopListening();
					}

					if (_TemplateCollection != null)
					{
						// Every slot is cleared; RemoveAt disconnects
						// each live port found there.
						for (int i = 0; i < _TemplateCollection.Count; i++)
						{
							_TemplateCollection.RemoveAt(i);
						}
					}

					// MEMORY MANAGEMENT -- END
					if (components != null) 
					{
						components.Dispose();
					}

					if (this._DebugLog != null)
					{
						this._DebugLog.Dispose();
					}
				}
				base.Dispose(disposing);
			}
			// Set even when already disposed, so repeat calls do nothing.
			disposed = true;
		}

		void System.IDisposable.Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#region ILoggable stuff
		/// <summary>
		/// Returns whether or not the underlying object is a design-mode preview.
		/// </summary>
		bool ILoggable.InDesignMode
		{
			get
			{
				return DesignMode;
			}
		}
		#endregion

		#region Properties
		/// <summary>
		/// Returns the local address on which the component is listening. By initializing all members of this object, you can specify on which interfaces and ports you want to listen.
		/// </summary>
		public IPEndPointHelper LocalAddress
		{
			get
			{
				return _LocalAddress;
			}
		}

		/// <summary>
		/// Returns the first local address.
		/// </summary>
		/// <remarks>Not Compact Framework compatible</remarks>
		public string LocalIPAddress
		{
			get
			{
				if (_LocalIPAddress.Length == 0)
				{
					IPHostEntry entry = IPEndPointHelper.Resolve(Dns.GetHostName());	
					if (entry.AddressList.Length > 0)
					{
						// Port 23 is only there to build the endpoint; just the address text is
						// used.
						_LocalIPAddress = new IPEndPoint(entry.AddressList[0], 23).Address.ToString();
					}
					else
					{
						_LocalIPAddress = "<none>";
					}
				}
				return _LocalIPAddress;
			}
		}

		/// <summary>
		/// Returns all IP addresses for this system.
		/// </summary>
		/// <remarks>Not Compact Framework compatible</remarks>
		public string[] LocalIPAddresses()
		{
			string[] addresses = null;
			try
			{
				IPHostEntry entry = IPEndPointHelper.Resolve(Dns.GetHostName());	
				addresses = new string[entry.AddressList.Length];
				for (int i = 0; i < entry.AddressList.Length; i++)
				{
					addresses[i] = new IPEndPoint(entry.AddressList[i], 23).Address.ToString();
				}
			}
			catch
			{
				// Any resolution failure yields an empty array rather than throwing.
				return new string[0];
			}
			return addresses;
		}

		/// <summary>
		/// Returns whether the component is currently listening or not.
		/// </summary>
		public bool Listening
		{
			get
			{
				return _Listening;
			}
		}

		/// <summary>
		/// Returns the number of clients currently accepted and connected via the component.
		/// </summary>
		public int ConnectionCount
		{
			get
			{
				return this._ConnectionCount;
			}
		}

		/// <summary>
		/// Specifies how many connections may exist simultaneously. If this limit is reached, the component stops accepting connections by not calling listen on the underlying socket. If a connection is freed up
		/// because a client disconnects, the component will resume listening.
		/// </summary>
		[DefaultValue(128)]
		public int ConnectionLimit
		{
			get
			{
				return _ConnectionLimit;
			}
			set
			{
				if (_ConnectionLimit != value)
				{
					// The stack only exists after Listen, so it is adjusted whenever it exists;
					// the next Listen rebuilds it from the new limit anyway.
					if (_ConnectionStack != null)
					{
						// Pose question: If we have a limit of 8, and a connection limit expansion to 12, we need to Push(9), Push(10), Push(11), Push(12) (indexes 0..8 are already known)
						// If we have a limit of 13, and a connection limit expansion to 20, we need to Push(14), Push(15), Push(16), Push(17), Push(18), Push(19), Push(20)
						if (_ConnectionLimit < value)
						{
							// Growing pushes the new indexes, e.g. going from 8 to 12 pushes 9, 10,
							// 11 and 12.
							for (int i = _ConnectionLimit + 1; i <= value; i++)
							{
								_ConnectionStack.Push(i);
							}
						}
						else
						{
							// Let's do some stack manipulation
							object[] values = _ConnectionStack.ToArray();
							while (_ConnectionStack.Count > 0)
							{
								_ConnectionStack.Pop();
							}
							
							// Shrinking rebuilds the stack keeping indexes below the new limit.
							// Walking the array backwards keeps the old order, ending with index 0
							// of the array, the old top.
							for (int i = values.Length - 1; i >= 0; i--)
							{
								if ((int)values[i] < value)
								{
									_ConnectionStack.Push(values[i]);
								}
							}
						}
					}
					_ConnectionLimit = value;
				}
			}
		}

		/// <summary>
		/// Returns a string that identifies this WinsockServer.
		/// </summary>
		public string Identity
		{
			get
			{
				return string.Format("WinsockServer: Local  = {0}:{1}", this.LocalAddress.Address, this.LocalAddress.Port);
			}
		}		

		/// <summary>
		/// A reference to the underlying DebugLog object. By accessing this, you can periodically flush the data to disk, change the headers, delimiter, or turn logging on and off.
		/// </summary>
		public IDebugLog Log
		{
			get
			{
				return _DebugLog;
			}
		}

		/// <summary>
		/// Specifies options for log output for WinsockPort instances that are logged, including headers and footers.
		/// </summary>
		[DefaultValue(null)]
		public WinsockServerLogOptions LogOptions
		{
			get
			{
				return _LogOptions;
			}
		}			

		/// <summary>
		/// A template for incoming client instances once they've connected to the system. Properties from this port will be copied onto the connection ports.
		/// </summary>
		[DefaultValue(null)]
		public WinsockPort TemplatePort
		{
			get
			{
				return _TemplatePort;
			}
			set
			{
				_TemplatePort = value;
			}
		}

		/// <summary>
		/// A template for protocols that will be used to perform communication over that port. This enables you to specify templates to control how protocols run on this component.
		/// </summary>
		[DefaultValue(null)]
		public Protocol TemplateProtocol
		{
			get
			{
				return _TemplateProtocol;
			}
			set
			{
				_TemplateProtocol = value;
			}
		}

		/// <summary>
		/// A pointer to the actual array of ports associated with this component.
		/// </summary>
		public WinsockPort[] PortArray
		{
			get
			{
				return _TemplateCollection._Ports;
			}
		}

		/// <summary>
		/// A pointer to the actual array of protocols associated with this component.
		/// </summary>
		public Protocol[] ProtocolArray
		{
			get
			{
				return _TemplateCollection._Protocols;
			}
		}
		#endregion

		internal void AddDebugEntry(WinsockPort port, DebugLogRecord record)
		{
			if (_DebugLog != null && _DebugLog.Enabled)
			{
				// Verbose records are dropped unless the log is in verbose mode.
				if (record.SubType == DebugLogSubType.Verbose && this._DebugLog.Verbose == false)
				{
					// do not log...client not doing verbose logging
				}
				else
				{
					// Every entry is wrapped in this port's header and footer so records from
					// interleaved connections stay attributable.
					DebugLogRecord[] batch = new DebugLogRecord[3];
					batch[0] = this.GetHeaderRecord(port);
					batch[1] = record;
					batch[2] = this.GetFooterRecord(port);
					_DebugLog.AddRange(batch);
				}
			}
		}

		internal void AddDebugEntry(WinsockPort port, DebugLogType type, DebugLogSubType subType, int data, byte[] bytes)
		{
			if (_DebugLog != null && _DebugLog.Enabled)
			{
				if (subType == DebugLogSubType.Verbose && this._DebugLog.Verbose == false)
				{
					// do not log...client not doing verbose logging
				}
				else
				{
					DebugLogRecord[] batch = new DebugLogRecord[3];
					batch[0] = this.GetHeaderRecord(port);
					batch[1] = new DebugLogRecord(type, subType, data, bytes);
					batch[2] = this.GetFooterRecord(port);
					_DebugLog.AddRange(batch);
				}
			}
		}

		internal void AddDebugEntry(WinsockPort port, string s, bool literal)
		{
			if (_DebugLog != null && _DebugLog.Enabled)
			{
				// User text entries skip the verbose filter and are always logged while the log is
				// enabled.
				byte[] bytes = Misc.StringToBytes(s);
				DebugLogRecord record = new DebugLogRecord(DebugLogType.User, DebugLogSubType.User, 0, bytes);
				record.Literal = literal;
				DebugLogRecord[] batch = new DebugLogRecord[3];
				batch[0] = this.GetHeaderRecord(port);
				batch[1] = record;
				batch[2] = this.GetFooterRecord(port);
 				_DebugLog.AddRange(batch);
			}
		}

		internal void AddDebugRange(WinsockPort port, DebugLogRecord[] records)
		{
			if (_DebugLog != null && _DebugLog.Enabled)
			{
				// Room for the header and footer around the caller's records; the records go in
				// starting at slot 1.
				DebugLogRecord[] batch = new DebugLogRecord[2 + records.Length];
				records.CopyTo(batch, 1);
				batch[0] = this.GetHeaderRecord(port);
				batch[batch.Length-1] = this.GetFooterRecord(port);
				_DebugLog.AddRange(batch);
			}
		}

		private DebugLogRecord GetFooterRecord(WinsockPort port)
		{
			return new DebugLogRecord(_LogOptions.GetFooter(port), DebugLogType.WinsockServer, DebugLogSubType.Footer, 0);
		}

		private DebugLogRecord GetHeaderRecord(WinsockPort port)
		{
			return new DebugLogRecord(_LogOptions.GetHeader(port), DebugLogType.WinsockServer, DebugLogSubType.Header, 0);
		}
		
		/// <summary>
		/// Returns a particular port by ID, if it exists.
		/// </summary>
		/// <param name="index">An index into the array of ports (0-BIGNUMBER).</param>
		/// <returns>The port at the indicated index.</returns>
		public WinsockPort Ports(int index)
		{
			return this._TemplateCollection.Port(index);
		}

		/// <summary>
		/// Returns a particular port by ID, if it exists.
		/// </summary>
		/// <param name="index">An index into the array of ports (0-BIGNUMBER).</param>
		/// <returns>The port at the indicated index.</returns>
		public Protocol Protocols(int index)
		{
			return this._TemplateCollection.Protocol(index);
		}



		/// <summary>
		/// Turns listening on if it is off and allows the component to begin listening. Call StopListening to disable connections to the component.
		/// </summary>
		/// <returns>True if the call was successful, false otherwise.</returns>
		public bool Listen()
		{
			if (_Listening)
			{
				return false;
			}

			try
			{
				// Set up the stack so we can recycle indexes in the template collection
				_ConnectionStack = new Stack();
				int i;
				// Pushes _ConnectionLimit down to 0, so limit+1 indexes are available and 0 ends
				// up on top and is popped first. Example: a limit of 128 gives 129 indexes,
				// 0..128.
				for (i = _ConnectionLimit; i > -1; i--)
				{
					_ConnectionStack.Push(i);
				}

				// Set up listening socket
				IPEndPoint localEndPoint = _LocalAddress.ToIPEndPoint();
				// Clears any Set left by an earlier StopListening so the limit wait blocks again.
				_ListenResetEvent.Reset();
				_ListenSocket = new Socket(localEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				_ListenSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
				_ListenSocket.Bind(localEndPoint);
				// The backlog only bounds pending connects; the accepted count is limited
				// separately in ListenThread.
				_ListenSocket.Listen(this._ConnectionLimit);
				_Listening = true;

				// Create the listening thread
				_ListeningThread = new Thread(new ThreadStart(ListenThread));
				_ListeningThread.Priority = ThreadPriority.Normal;
				Threading.SetupThread(_ListeningThread, "Listening thread");
				_ListeningThread.Start();
				// A one-millisecond yield so the listen thread can start before the caller
				// continues; it does not guarantee the thread is running.
				Thread.Sleep(1); // Make sure the socket is listening before we return to the caller (allows the OS to look at the socket interfaces and get them listening)

				// We're done. Return true.
				return true;
			}
			catch (SocketException se)
			{
				DoWinsockError(se);
				return false;
			}
		}

		private void ListenThread()
		{
			try
			{
				while(_Listening)
				{
					// At the limit the thread blocks until ClientOpenClose or StopListening
					// signals the event. Connects arriving meanwhile wait in the OS backlog.
					if (_ConnectionCount >= _ConnectionLimit)
					{
						// fire event saying we're at the connection limit; component will stop accepting new connections
						if (this.ConnectionLimitReached != null)
						{
							this.ConnectionLimitReached(this, new EventArgs());
						}

						_ListenResetEvent.WaitOne();
						// StopListening also sets the event, so this check tells a shutdown apart
						// from a freed slot.
						if (!_Listening)
						{
							return;
						}
						// Otherwise a connection was freed while we were waiting at the connection limit.
						// Fall through, and accept() the new connection.
					}
					
					// Accept the new connection
					Socket newSocket = _ListenSocket.Accept();
					if (newSocket != null)
					{
						ClientAcceptEventArgs e = new ClientAcceptEventArgs((IPEndPoint)newSocket.RemoteEndPoint);

						// fire (optional) new connection event
						if (ClientAccept != null)
						{
							this.ClientAccept(this, e);
						}

						// A handler clears Accept to reject the connection; the socket is closed
						// and no index is used.
						if (!e.Accept)
						{
							// Shut down the port; client doesn't want us to accept this connection.
							newSocket.Shutdown(SocketShutdown.Both);
							newSocket.Close();
						}
						else
						{
							// Reconfigure the port using the template info
							WinsockPort newPort = null;
							if (_TemplatePort != null)
							{
								// make a new copy of the template port
								newPort = (WinsockPort)_TemplatePort.Clone();
							}
							else
							{
								newPort = new WinsockPort();
							}
							// The server index is taken from the recycle stack, and later keys the
							// template collection slot. The pop assumes the stack is not empty.
							newPort.SetOwner(this, this._LogOptions.Shared, (int)_ConnectionStack.Pop()); // we're serializing clientAccepted, so we're ok that the shared log is being accessed out-of-order.
							if (_TemplateProtocol != null)
							{
								// create new instance of protocol for this port
								Protocol protocol = (Protocol)this._TemplateProtocol.Clone();
								// Each connection gets its own protocol clone bound to its own
								// port and index, so no state is shared with the template.
								protocol.Port = newPort;
								protocol.SetServerIndex(newPort.ServerIndex);
								this._TemplateCollection.Add(newPort.ServerIndex, newPort, protocol);
							}
							else
							{
								this._TemplateCollection.Add(newPort.ServerIndex, newPort);
							}
							
							// hand the socket over, then fire ClientAccepted event -- user can select a protocol now or turn logging on
							newPort.ServerHandoff(newSocket);
							newPort.PortOpenClose += new PortOpenCloseEventHandler(this.ClientOpenClose);
							_ConnectionCount++;
							if (ClientAccepted != null)
							{
								this.ClientAccepted(this, new ClientAcceptedEventArgs(newPort.ServerIndex, (IPEndPoint)newSocket.RemoteEndPoint, newPort));
							}
						}

						// FALL THROUGH AND JOB IS DONE...Go back to top of while loop.
					}
				}
			}
			catch (SocketException se)
			{
				// 10004 is the interrupted-call code that Accept raises when StopListening closes
				// the socket; it is treated as a normal exit.
				if (se.ErrorCode != 10004)
				{
					DoWinsockError(se.ErrorCode);
				}
				// Otherwise, the component was shut down and the socket closed in the main thread.
				// Just let this function exit without complaint.
			}
		}

		/// <summary>
		/// Turns listening of on if it is on and stops the component from listening. Call Listen to allow connections to the component.
		/// </summary>
		public void StopListening()
		{
			if (_Listening)
			{
				// Clear the flag before setting the event and closing the socket, so the woken or
				// interrupted thread sees it and exits.
				_Listening = false;
				_ListenResetEvent.Set();
				_ListenSocket.Close();
				this._DebugLog.WriteLog();
			}
		}

		/// <summary>
		/// Requests that all open connections close.
		/// </summary>
		/// <remarks>An event fires off for each respective connection.</remarks>
		public void DisconnectAll()
		{
			// Count is the fixed capacity, so every slot is visited and empty ones are skipped.
			for (int i = _TemplateCollection.Count, j = 0; j < i; j++)
			{
				WinsockPort port = _TemplateCollection._Ports[j];
				if (port != null)
				{
					port.Disconnect();
				}
			}
		}

		/// <summary>
		/// Handles the opening or closing of a client port.
		/// </summary>
		/// <param name="sender">The WinsockPort that opened or closed.</param>
		/// <param name="e">Indicates whether the port opened or closed.</param>
		public void ClientOpenClose(object sender, PortOpenCloseEventArgs e)
		{
			if (e.Open)
			{
				// We don't care
				return;
			}

			WinsockPort port = (WinsockPort)sender;

			// Client closed a connection...
			if (_ConnectionCount >= _ConnectionLimit)
			{
				// free this thread up to go back to listening; it was starved for resources
				_ListenResetEvent.Set();
			}
			_ConnectionCount--;

			if (ClientDisconnected != null)
			{
				// let the client know way up here...
				ClientDisconnected(this, new ClientDisconnectedEventArgs(port, port.ServerIndex, port.RemoteAddress.ToIPEndPoint()));
			}

			// Free up the collection index for this connection...
			// Let's free up the index in the template collection...we have a stack of these designated for just that.
			int i = port.ServerIndex;
			// RemoveAt also calls Disconnect on the port before clearing the slot; the index then
			// goes back to the stack for reuse.
			this._TemplateCollection.RemoveAt(i);
			this._ConnectionStack.Push(i);
		}

		private void DoWinsockError(int errorCode)
		{
			if (WinsockError != null)
			{
				this.WinsockError(this, new WinsockErrorEventArgs(errorCode));
				return;
			}
			// With no handler attached the error becomes an exception thrown on the calling
			// thread, which for ListenThread is the worker thread.
			throw new WinsockPortException(ErrorCodes.SocketException, new SocketException(errorCode));
		}

		private void DoWinsockError(SocketException se)
		{
			if (WinsockError != null)
			{
				WinsockError(this, new WinsockErrorEventArgs(se.ErrorCode));
				return;
			}
			// This overload casts the raw socket code to ErrorCodes, unlike the int overload,
			// which uses ErrorCodes.SocketException.
			throw new WinsockPortException((ErrorCodes)se.ErrorCode, se);
		}

		#region Events
		/// <summary>
		/// An event that allows access to non-fatal Winsock error codes.
		/// </summary>
		public event WinsockErrorEventHandler WinsockError;
		
		/// <summary>
		/// Occurs when a client attempts to connect.
		/// </summary>
		/// <remarks>Cancel the EventArgs in the handler to reject the acceptance of the connection.</remarks>
		public event ClientAcceptEventHandler ClientAccept;

		/// <summary>
		/// Occurs after a connection has been established with a remote computer.
		/// </summary>
		public event ClientAcceptedEventHandler ClientAccepted;

		/// <summary>
		/// Occurs after a connection to a remote computer has been closed (connection was closed on the port).
		/// </summary>
		public event ClientDisconnectedEventHandler ClientDisconnected;

		/// <summary>
		/// Occurs when the connection limit has been reached.
		/// </summary>
		/// <remarks>Does not mean that a connection has been rejected.</remarks>
		public event ConnectionLimitReachedEventHandler ConnectionLimitReached;
		#endregion
	}
	
	/// <summary>
	/// The arrays are indexed by server index, a sparse fixed-size table whose null slots mean
	/// free.
	/// </summary>
	internal class TemplateCollection : System.Collections.ICollection // READ ONLY COLLECTION, WRITABLE BY WINSOCKSERVER ONLY
	{
		private int _Capacity;
		public WinsockPort[] _Ports;
		public Protocol[] _Protocols;

		internal TemplateCollection(int capacity)
		{
			_Ports = new WinsockPort[capacity];
			_Protocols = new Protocol[capacity];
			_Capacity = capacity;
		}

		public int Add(int index, WinsockPort port)
		{
			return this.Add(index, port, null);
		}

		/// <summary>
		/// Overwrites whatever is in the slot; the recycle stack is relied on to hand out only free
		/// indexes.
		/// </summary>
		public int Add(int index, WinsockPort port, Protocol protocol)
		{
			_Ports[index] = port;
			_Protocols[index] = protocol;
			return index;
		}

		public void RemoveAt(int index)
		{
			if (_Ports[index] != null)
			{
				_Ports[index].Disconnect();
				_Ports[index] = null;
			}
			if (_Protocols[index] != null)
			{
				_Protocols[index] = null;
			}
		}

		public void Clear()
		{
			for (int i = 0; i < _Capacity; i++)
			{
				RemoveAt(i);
			}
		}

		public bool IsSynchronized
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Reports the capacity, not the number of live ports.
		/// </summary>
		public int Count
		{
			get
			{
				return _Capacity;
			}
		}

		public void CopyTo(System.Array array, int index)
		{
			throw new NotImplementedException("CopyTo not implemented");
		}

		public object SyncRoot
		{
			get
			{
				return this;
			}
		}

		public System.Collections.IEnumerator GetEnumerator()
		{
			throw new NotImplementedException("Enumerator not implemented");
		}

		public WinsockPort this[int index]
		{
			get
			{
				return this._Ports[index];
			}
		}



		public WinsockPort Port(int index)
		{
			return this._Ports[index];
		}

		public Protocol Protocol(int index)
		{
			return this._Protocols[index];
		}
	}
}
