using System;
using System.Net;
using System.ComponentModel;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Net.Sockets;

namespace DraraTix.TransPort
{
		public class WinsockServer : TransPortBaseComponent, IDisposable, ILoggable
		{

			#region Instance variables

			private bool disposed = false;							// True if already disposed
			private System.ComponentModel.Container components = null;
			private IPEndPointHelper _LocalAddress = new IPEndPointHelper();
			private string _LocalIPAddress = "";
			private WinsockServerLogOptions _LogOptions;			// Modify the headers/footers of the individual DebugLogs
			private bool _Listening = false;						// Are we listening for connections?
			private int _ConnectionCount	= 0;					// The number of connections to this WinsockServer
			private int _ConnectionLimit	= 128;					// The maximum number of connections allowed
			private WinsockPort	_TemplatePort = null;				// Used as a template for new WinsockPort instances
			private Protocol _TemplateProtocol = null;				// Used as a template for new WinsockPort instances

			private Socket _ListenSocket = null;					// The Socket on which to listen for new connections.
			private Thread _ListeningThread = null;					// The Thread in which to execute the _ListenSocket.Accept method.
			private AutoResetEvent	_ListenResetEvent = new AutoResetEvent(false);
																	// Used to block the ListenThread when ConnectionLimit reached.
			private TemplateCollection _TemplateCollection = null;	// Interally used to store the new WinsockPort instances.
			private Stack _ConnectionStack = null;					// Interally used to store and manages the indexes
			private IDebugLog _DebugLog;							// Encapsulates the core debugging functionality
			#endregion
			

			#region Constructor

			public WinsockServer()
			{
				_DebugLog = new DebugLog(this);
				_LogOptions = new WinsockServerLogOptions(this);
				_TemplateCollection = new TemplateCollection(1024);
			}

			#endregion
			

			#region Protected methods
			private void InitializeComponent()
			{
				components = new System.ComponentModel.Container();
			}

			protected override void Dispose(bool disposing)
			{
				if (!disposed)
				{
					if (disposing)
					{
						if (_Listening)
							StopListening();

						// Kill all ports in our TemplateCollection instance...
						if (_TemplateCollection != null)
						{
							// RemoveAt disconnects each live port and clears its slot. Only
							// indexes below _ConnectionLimit are visited, not the full capacity of
							// 1024.
							for (int i = 0; i < _ConnectionLimit; i++)
								_TemplateCollection.RemoveAt(i);
						}

						if (components != null)
							components.Dispose();

						if (_DebugLog != null)
							((IDisposable)_DebugLog).Dispose();
					}
					base.Dispose(disposing);
				}
				// This is set even after an earlier call, so repeated Dispose calls never reach
				// base.Dispose twice.
				disposed = true;
			}

			#endregion
			

			#region ILoggable interface implementation
			void System.IDisposable.Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			bool ILoggable.InDesignMode
			{
				get { return DesignMode; }
			}
			#endregion
			

			#region Accessor methods

			/// <summary>
			/// Sets the address on which this WinsockServer will listen for
			/// connections. 
			/// </summary>
			public IPEndPointHelper LocalAddress
			{
				get { return _LocalAddress; }
			}
			
			/// <summary>
			/// Returns a readonly string containing the string representation of
			/// the first IP address assigned to the LocalHost name. If no
			/// addresses are assigned to this machine's name, the value of this
			/// property is set to "&lt;none&gt;".
			/// </summary>
			public string LocalIPAddress
			{
				get 
				{
					if (_LocalIPAddress.Length == 0)
					{
						IPHostEntry e = IPEndPointHelper.Resolve(Dns.GetHostName());

						if (e.AddressList.Length > 0)
						{
							_LocalIPAddress = e.AddressList[0].ToString();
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
			/// Returns a list of IP addresses for the local machine.
			/// </summary>
			public string[] LocalIPAddresses()
			{
				string[] retVal = null;

				try
				{
					IPHostEntry e = IPEndPointHelper.Resolve(Dns.GetHostName());

					retVal = new string[e.AddressList.Length];

					for (int a = 0; a < e.AddressList.Length; a++)
					{
						retVal[a] = e.AddressList[a].ToString();
					}
				}
				catch
				{
					// Any lookup failure returns an empty array rather than null.
					return new string[0];
				}

				return retVal;
			}

			/// <summary>
			/// Reports whether the WinSock control is currently listening,
			/// waiting for a connection request.
			/// </summary>
			public bool Listening
			{
				get { return _Listening; }
			}
			
			/// <summary>
			/// Indicates the number of active connections.
			/// <para/><b>Usage</b><para/>
			/// Use the Count property to loop through all active connections by their index in the <see cref="WinsockPort"/> array,
			/// and execute commands on any of the sockets. See also the WinsockPort.ServerIndex property.
			/// </summary>
			public int ConnectionCount
			{
				get { return _ConnectionCount;}
			}
			
			/// <summary>
			/// Indicates the number of connections that can be handled by this
			/// WinsockServer instance.
			/// </summary>
			[DefaultValue(128)]
			public int ConnectionLimit
			{
				get { return _ConnectionLimit; }
				set 
				{
					if (_ConnectionLimit != value)
					{
						// The stack is adjusted whenever it exists. A later Listen call rebuilds
						// the stack from _ConnectionLimit anyway.
						if (_ConnectionStack != null)
						{
							// Raising the limit
							if (_ConnectionLimit < value)
							{
								// Raising the limit pushes only indexes from the old limit
								// upwards. Index _ConnectionLimit itself was already pushed by
								// Listen, so after raising it appears on the stack twice.
								for (int i = _ConnectionLimit; i < value; i++)
								{
									// Make the new indexes avaialable for use
									_ConnectionStack.Push(i);
								}
							}
							else
							{
								// Stack.ToArray returns items top-first. Pushing them back from
								// the last element down keeps the original pop order and leaves
								// out indexes at or above the new limit.
								object[] temp = _ConnectionStack.ToArray();

								// Empty the stack
								while(_ConnectionStack.Count > 0)
									_ConnectionStack.Pop();

								// Recreate the stack, excluding the invalid object(s)
								for (int i = temp.Length - 1; i >= 0; i--)
								{
									if ((int)temp[i] < value)
										_ConnectionStack.Push(temp[i]);
								}
							}
						}
						
						// Finally, set the new limit value
						_ConnectionLimit = value;
					}
				}
			} // ConnectionLimit method

			public string Identity
			{
				get { return String.Format("WinsockServer: Local  = {0}:{1}", LocalAddress.Address, LocalAddress.Port); }
			}
			/// <summary>
			/// Provides logging capabilities, useful for debugging problems with the WinSock control.
			/// </summary>
			public IDebugLog Log
			{
				get { return _DebugLog; }
			}

			/// <summary>
			/// Allows the modification of the debugging log on a per-port basis
			/// </summary>
			[DefaultValue(null)]
			public WinsockServerLogOptions LogOptions
			{
				get { return _LogOptions; }
			}

			/// <summary>
			/// Serves as a prototype model for the underlying <see cref="WinsockPort"/> to be used when new <b>Protocol</b>-derived instances are created. Allows the configuration of <see cref="WinsockPort"/> members that are not exposed by <b>Protocol</b>, but which may be required.
			/// </summary>
			/// <remarks> Use the <see cref="WinsockServer"/>.<b>TemplatePort</b> member to copy properties across to new <b>Port</b> instances</remarks>
			[DefaultValue(null)]
			public WinsockPort TemplatePort
			{
				get { return _TemplatePort; }
				set { _TemplatePort = value; }
			}

			/// <summary>
			/// Specifies the Protocol-derived Class that will represent new connected WinsockPort instances
			/// </summary>
			/// <value>The Protocol-derived instance that is cloned for each new connection</value>
			/// <remarks>If not specified the new connection will be handled by the base Protocol-derived class</remarks>
			[DefaultValue(null)]
			public Protocol TemplateProtocol
			{
				get { return _TemplateProtocol; }
				set { _TemplateProtocol = value; }
			}
			
			/// <summary>
			/// Returns a reference to all <see cref="WinsockPort"/> instances created by this WinsockServer instance.
			/// <para/><b>Remarks</b>
			/// <para/>This property is most useful when you create the Ports using the ports your own <see cref="TemplatePort"/>.
			/// <para/>When you first accessthis property, all array elements will be null. Once connections are established, the appropriate array elements will be set with reference to the new <see cref="WinsockPort"/>.
			/// </summary>
			public WinsockPort[] PortArray
			{
				get { return _TemplateCollection._Ports; }
			}

			public Protocol[] ProtocolArray
			{
				get { return _TemplateCollection._Protocols; }
			}


			#endregion
			
			/// <summary>
			/// Passes an entry to the associated DebugLog instance, with automatic
			/// header and footer tagging.
			/// </summary>
			internal void AddDebugEntry(WinsockPort port, DebugLogRecord record)
			{
				if (_DebugLog != null)
				{
					if (_DebugLog.Enabled)
					{
						if (record.SubType == DebugLogSubType.Verbose)
						{
							// Verbose records are dropped unless the log is in verbose mode, so no
							// header or footer is written for them either.
							if (!_DebugLog.Verbose)
								return;
						}

						DebugLogRecord[] r = new DebugLogRecord[3];
						r[0] = GetHeaderRecord(port);
						r[1] = record;
						r[2] = GetFooterRecord(port);

						_DebugLog.AddRange(r);
					}
				}
			}

			/// <summary>
			/// Passes an entry to the associated DebugLog instance, with automatic
			/// header and footer tagging.
			/// </summary>
			internal void AddDebugEntry(WinsockPort port, DebugLogType type, DebugLogSubType subType, int data, byte[] bytes)
			{
				if (_DebugLog != null)
				{
					if (_DebugLog.Enabled)
					{
						if (subType == DebugLogSubType.Verbose)
						{
							if (!_DebugLog.Verbose)
								return;
						}
						DebugLogRecord[] r = new DebugLogRecord[3];
						r[0] = GetHeaderRecord(port);
						r[1] = new DebugLogRecord(type, subType, data, bytes);
						r[2] = GetFooterRecord(port);

						_DebugLog.AddRange(r);
					}
				}
			}
			internal void AddDebugEntry(WinsockPort port, string s, bool literal)
			{
				if (_DebugLog != null)
				{
					if (_DebugLog.Enabled)
					{
						// The user string is turned into bytes and logged as a User record. The
						// literal flag is passed through to the record.
						byte[] crlf = Misc.StringToBytes(s);
						DebugLogRecord record = new DebugLogRecord(DebugLogType.User, DebugLogSubType.User, 0, crlf);
						record.Literal = literal;

						DebugLogRecord[] r = new DebugLogRecord[3];
						r[0] = GetHeaderRecord(port);
						r[1] = record;
						r[2] = GetFooterRecord(port);

						_DebugLog.AddRange(r);
					}
				}
			}

			/// <summary>
			/// Passes an entry to the associated DebugLog instance, with automatic
			/// header and footer tagging.
			/// </summary>
			internal void AddDebugRange(WinsockPort port, DebugLogRecord[] records)
			{
				if (_DebugLog != null)
				{
					if (_DebugLog.Enabled)
					{
						// The header and footer wrap the whole batch of records, not each record,
						// so a batch of n records becomes n + 2 entries.
						DebugLogRecord[] r = new DebugLogRecord[2 + records.Length];
						records.CopyTo(r, 1);
						r[0] = GetHeaderRecord(port);
						r[r.Length - 1] = GetFooterRecord(port);
						_DebugLog.AddRange(r);
					}
				}
			}

			private DebugLogRecord GetFooterRecord(WinsockPort port)
			{
				return new DebugLogRecord(
					_LogOptions.GetFooter(port),
					DebugLogType.WinsockServer,
					DebugLogSubType.Footer,
					0);
			}
			private DebugLogRecord GetHeaderRecord(WinsockPort port)
			{
				return new DebugLogRecord(
					_LogOptions.GetHeader(port),
					DebugLogType.WinsockServer,
					DebugLogSubType.Header,
					0);
			}

		#region Public methods

			/// <summary>
			/// Returns a specific WinsockPort in the WinsockServer.WinsockPort array witht the specified index.
			/// </summary>
			/// <param name="index">The array index of the Port</param>
			/// <returns>The Port with that index</returns>
			public WinsockPort Ports(int index)
			{
				return _TemplateCollection.Port(index);
			}
			
			/// <summary>
			/// Returns a specific Protocol in the WinsockServer.Protocol array witht the specified index.
			/// </summary>
			/// <param name="index">The array index of the Protocol</param>
			/// <returns>The Protocol with that index</returns>
			public Protocol Protocols(int index)
			{
				return _TemplateCollection.Protocol(index);
			}
			
			/// <summary>
			/// Invoke this method after setting the <code>LocalPort</code> property to start listening.
			/// </summary>
			/// <returns>True is returned if the Winsock control successfully starts listening; False otherwise.</returns>
			public bool Listen()
			{
				if (_Listening) return false;

				try
				{
					// Create a list of the spare index positions
					_ConnectionStack = new Stack();

					// Reset the index
					for (int i = _ConnectionLimit; i > -1; i--)
						_ConnectionStack.Push(i);

					// Pass the port and address to the listening socket
					IPEndPoint ipepLocal = _LocalAddress.ToIPEndPoint();

					// Get ready to block the ListenThread when the ConnectionLimit has been reached
					_ListenResetEvent.Reset();
					
					// Set up the handler for the listening socket.
					_ListenSocket = new Socket(ipepLocal.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
					// ReuseAddress lets the endpoint be bound again soon after an earlier listen
					// on it was closed.
					_ListenSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
					_ListenSocket.Bind(ipepLocal);
					// The connection limit doubles as the backlog of pending, not yet accepted
					// connections.
					_ListenSocket.Listen(_ConnectionLimit);

					// Set before the thread starts, because ListenThread exits as soon as it sees
					// _Listening false.
					_Listening = true;
					
					// Set up the listening thread
					_ListeningThread = new Thread(new ThreadStart(this.ListenThread));
					_ListeningThread.Priority = ThreadPriority.AboveNormal;
					DraraTix.TransPort.Platform.Threading.SetupThread(_ListeningThread, "Listening thread");
					_ListeningThread.Start();
					
					// Give the listening thread a brief moment to start before returning.
					Thread.Sleep(1);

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
				while (_Listening)
				try {

					while(_Listening) 
					{
						// This is checked once per loop pass, before Accept. A connection that
						// closes while Accept is blocked still lowers the count, and the next pass
						// sees the lower value.
						if (_ConnectionCount >= _ConnectionLimit)
						{
							// Raise the event...
							if (ConnectionLimitReached != null) { ConnectionLimitReached(this, new EventArgs()); }

							// ...then block
							_ListenResetEvent.WaitOne();

							// StopListening sets the event to end the wait, so the flag has to be
							// checked again here. Without this check the thread would call Accept
							// on a closed socket.
							if (!_Listening)
								return;
						}

						// Block until we get a connection
						Socket s = _ListenSocket.Accept();

						if (s != null) {

							ClientAcceptEventArgs ea = new ClientAcceptEventArgs((IPEndPoint)s.RemoteEndPoint);

							if (ClientAccept != null)
								ClientAccept(this, ea);

							// Accept defaults to whatever ClientAcceptEventArgs sets. If no
							// ClientAccept handler is attached, that default decides whether the
							// client is kept.
							if (!ea.Accept)
							{
								// The client did not get accepted...
								s.Shutdown(SocketShutdown.Both);
								s.Close();
							}
							else
							{
								// we instantiate a new WinsockPort instance
								WinsockPort newPort = null;

								// ...firstly, using any templates to determine what the Class/properties of the new instance will be.
								if (_TemplatePort != null) 
								{
									newPort = (WinsockPort)_TemplatePort.Clone();
								} else
								{
									newPort = new WinsockPort();
								}
								
								// ...then we tell it all about itself...
								int index;
								lock (_TemplateCollection) index = (int)_ConnectionStack.Pop();
								newPort.SetOwner(this, _LogOptions.Shared, index);

								if (_TemplateProtocol != null) 
								{
									// Each connection gets its own clone of the template protocol,
									// bound to the new port and sharing its server index.
									Protocol p = (Protocol)_TemplateProtocol.Clone();
									p.Port = newPort;
									p.SetServerIndex(newPort.ServerIndex);
									_TemplateCollection.Add(newPort.ServerIndex, newPort, p);
								} else
								{
									_TemplateCollection.Add(newPort.ServerIndex, newPort);
								}

								// ...then we give it a handler/pass the Socket...
								newPort.ServerHandoff(s);

								// We need an event handler to fire for each WinsockPort we create
								newPort.PortOpenClose += new PortOpenCloseEventHandler(this.ClientOpenClose); 
								
								// We know how many connections are using the WinsockServer, so increment the counter.
								lock (_TemplateCollection) _ConnectionCount++;

								if (ClientAccepted != null)	
									ClientAccepted(this, new ClientAcceptedEventArgs(newPort.ServerIndex, (IPEndPoint)s.RemoteEndPoint, newPort)); 
							}
						}
					}
				}
				catch (System.Net.Sockets.SocketException se) 
				{
					// Error 10004 is the Winsock code for a blocking call being interrupted. It is
					// raised when StopListening closes _ListenSocket while Accept is waiting, so
					// it counts as a normal shutdown and raises no WinsockError.
					if (se.ErrorCode != 10004)
					{
						DoWinsockError(se.ErrorCode);
					}
					else
						return;
					// trap exception 10004, which is a Socket.Close while the socket is in the _ListenSocket.Accept() call
				}
			} // ListenThread method

			/// <summary>
			/// Closes the socket on the local host and performs any other cleanup operations. Changes the value of the <code>Listening</code> property to false if successful.
			/// </summary>
			public void StopListening()
			{
				if (_Listening)
				{
					_Listening = false;
					// Set the event before closing the socket so that a ListenThread blocked at
					// the connection limit wakes up. It then sees _Listening is false and returns.
					_ListenResetEvent.Set();
					_ListenSocket.Close();
				
					_DebugLog.WriteLog();
				}
			}// StopListening Method

			public void DisconnectAll()
			{
				// Count is the capacity, so every slot is visited and empty ones are skipped.
				int count = _TemplateCollection.Count;
				for (int i = 0; i < count; i++)
				{
					WinsockPort port = _TemplateCollection._Ports[i];
					if (port != null)
						port.Disconnect();
				}
			}
		#endregion
			
		#region Events

			#region Internal event handlers

			public void ClientOpenClose(object sender, PortOpenCloseEventArgs e)
			{
				// We are only interested if the port is closed
				if (e.Open) return;

				WinsockPort port = (WinsockPort)sender;

				// Release the listen thread only if this close takes the count from the limit to
				// below it. The thread waits only while _ConnectionCount >= _ConnectionLimit, so
				// fewer Sets are needed.
				lock (_TemplateCollection)
				{
					if (_ConnectionCount >= _ConnectionLimit)
						_ListenResetEvent.Set();
					_ConnectionCount--;
				}

				// Fire the event for the user
				if (ClientDisconnected != null) ClientDisconnected(this, new ClientDisconnectedEventArgs(port, port.ServerIndex, port.RemoteAddress.ToIPEndPoint()));

				int i = port.ServerIndex;
						
				// Let the WinsockTemplateCollection release the resources.
				_TemplateCollection.RemoveAt(i);

				// Finally, make the index available once more.
				lock (_TemplateCollection) _ConnectionStack.Push(i);
			}

			private void DoWinsockError(int errorCode)
			{
				// If no WinsockError handler is attached, the error is thrown instead. On the
				// listen thread, that exception leaves ListenThread.
				if (WinsockError != null)
				{
					WinsockError(this, new WinsockErrorEventArgs(errorCode));
				}
				else 
				{
					throw new WinsockPortException(
						ErrorCodes.SocketException, 
						(new SocketException(errorCode)));
				}
			}
			private void DoWinsockError(SocketException se)
			{
				if (WinsockError != null)
				{
					WinsockError(this, new WinsockErrorEventArgs(se.ErrorCode));
				}
				else 
				{
					throw new WinsockPortException(
						(ErrorCodes)se.ErrorCode, 
						(se));
				}
			}
			#endregion
		
			public event WinsockErrorEventHandler WinsockError;
			public event ClientAcceptEventHandler ClientAccept;
			public event ClientAcceptedEventHandler ClientAccepted;
			public event ClientDisconnectedEventHandler ClientDisconnected;
			public event ConnectionLimitReachedEventHandler ConnectionLimitReached;
		#endregion
}

	#region Class TemplateCollection

		/// <summary>
		/// This collection holds ports and protocols in parallel arrays indexed by server index.
		/// Count reports the fixed capacity, not the number of live entries.
		/// </summary>
		internal class TemplateCollection : System.Collections.ICollection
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

			public int Add(int index, WinsockPort port, Protocol protocol)
			{
				_Ports[index] = port;
				_Protocols[index] = protocol;

				return index;
			}

			public int Add(int index, WinsockPort port)
			{
				return Add(index, port, null);
			}

			public void RemoveAt(int index)
			{
				// Removing a slot disconnects its port first, then clears both arrays.
				if (_Ports[index] != null) _Ports[index].Disconnect();
				_Ports[index] = null;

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
				get { return false; }
			}
			public int Count
			{
				get { return _Capacity; }
			}
			public void CopyTo(System.Array array, int index)
			{
				Array.Copy(_Ports, 0, array, index, _Capacity);
			}
			public object SyncRoot
			{
				get { return this; }
			}
			public IEnumerator GetEnumerator()
			{
				return _Ports.GetEnumerator();
			}
			
			public WinsockPort this [int index] 
			{
				get { return _Ports[index]; }
			}

			public WinsockPort Port(int index)
			{
				return _Ports[index];
			}
			
			public Protocol Protocol(int index)
			{
				return _Protocols[index];
			}

		} // endof Class TemplateCollection

	#endregion

	#region Class WinsockServerLogOptions

		public class WinsockServerLogOptions
		{
			private const string KEYWORD_REMOTEIP = "#remoteip#";
			private const string KEYWORD_INDEX = "#index#";
			private const string KEYWORD_DATETIME = "#datetime#";
			private const string DEFAULT_HEADER = "===== START Remote IP: #remoteip#, Port index: #index# =====";
			private const string DEFAULT_FOOTER = "===== END Remote IP: #remoteip#, Port index: #index# =====";

			private WinsockServerLogOptions() {}

			public WinsockServerLogOptions(WinsockServer owner)
			{
				_Owner = owner;
			}

			private WinsockServer _Owner;
			private string _Footer = DEFAULT_FOOTER;
			private string _Header = DEFAULT_HEADER;
			private bool _Shared = true;

			[DefaultValue(DEFAULT_FOOTER)]
			public string Footer
			{
				get { return _Footer; }
				set { _Footer = value; }
			}
			[DefaultValue(DEFAULT_HEADER)]
			public string Header
			{
				get { return _Header; }
				set { _Header = value; }
			}
			[DefaultValue(true)]
			public bool Shared
			{
				get { return _Shared; }
				set
				{
					// Ports take the Shared value when they are accepted, so it cannot change
					// while listening.
					if (_Owner.Listening)
						throw new InvalidOperationException("The Shared property may not be set while the WinsockServer is listening.");

					_Shared = value;
				}
			}
			internal string GetFooter(WinsockPort port)
			{
				string retVal = null;

				// A header or footer with no value gives a null log text rather than an empty one.
				if (Misc.HasValue(_Footer))
				{
					retVal = ReplaceKeywords(_Footer, port);
				}

				return retVal;
			}
			internal string GetHeader(WinsockPort port)
			{
				string retVal = null;

				if (Misc.HasValue(_Header))
				{
					retVal = ReplaceKeywords(_Header, port);
				}

				return retVal;
			}

			private string ReplaceKeywords(string template, WinsockPort port)
			{
				string log = template;

				// Each keyword is replaced in every place it appears. #datetime# uses local time
				// with the current culture's format.
				log = log.Replace(KEYWORD_DATETIME, DateTime.Now.ToString());
				log = log.Replace(KEYWORD_INDEX, port.ServerIndex.ToString());
				log = log.Replace(KEYWORD_REMOTEIP, port.RemoteAddress.Address.ToString());

				return log;
			}
			
		} // endof Class WinsockServerLogOptions

	#endregion


} // endof Namespace DraraTix.TransPort
