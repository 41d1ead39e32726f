using System;
using System.ComponentModel;
using System.Runtime;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using DraraTix.TransPort.Platform;
using DraraTix.TransPort.Design;


namespace DraraTix.TransPort {
    /// <summary>
    ///    <para>
    ///       Implements Winsock server functionality.
    ///    </para>
    /// </summary>
    public class WinsockServer : TransPortBaseComponent, IDisposable, ILoggable {
        ///<summary>Required designer variable.</summary>
        private System.ComponentModel.Container components = null;
        private bool disposed = false;
        private IPEndPointHelper _LocalAddress = new IPEndPointHelper();
        private string _LocalIPAddress = "";    //This is not publicly writeable
        private bool _Listening = false;        //This is not publicly changeable
        private int _ConnectionCount = 0;       //This is not publicly changeable
        private int _ConnectionLimit = 128;
        private WinsockPort _TemplatePort = null;
        private Protocol _TemplateProtocol = null;
        private Socket _ListenSocket = null;
        private Thread _ListeningThread = null;
        private AutoResetEvent _ListenResetEvent = new AutoResetEvent(false);
        private WinsockServerLogOptions _LogOptions;
        private IDebugLog _DebugLog;
        private TemplateCollection _TemplateCollection = null;
        private Stack _ConnectionStack = null;

        /// <summary>
        ///    <para>
        ///       Creates a new WinsockServer component.
        ///    </para>
        /// </summary>
        ///<remarks>Encapsulates a TCP listening port and manages the 
        ///association of WinsockPorts with accepted connections.</remarks>
        public WinsockServer() {
            _DebugLog = new DebugLog(this);
            _LogOptions = new WinsockServerLogOptions(this);
            _TemplateCollection = new TemplateCollection(1024);
        }

        private void InitializeComponent() {
            components = new System.ComponentModel.Container();
        }

        void IDisposable.Dispose() {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        ///<summary>Clean up any resources being used.</summary>
        protected override void Dispose(bool disposing) {
            if (!this.disposed) {
                if (disposing) {
                    // Listening is stopped first, so the accept thread is not adding ports while
                    // the slots are cleared.
                    if (_Listening) {
                        StopListening();
                    }
                    // dispose of all the clients on our collection
                    if (_TemplateCollection != null) {
                        // Clears every slot. RemoveAt disconnects any port still
                        // present before dropping it.
                        for (int i = 0; i < _TemplateCollection.Count; i++) {
                            _TemplateCollection.RemoveAt(i);
                        }
                    }
                    if (components != null) {
                        components.Dispose();
                    }
                    if (_DebugLog != null) {
                        ((IDisposable)_DebugLog).Dispose();
                    }
                }
                base.Dispose(disposing);
            }
            // Set after base.Dispose, so repeated calls do nothing.
            disposed = true;
        }

        ///<summary>ILoggable interface</summary>
        [Browsable(false)]
        bool ILoggable.InDesignMode {
            get { return DesignMode; }
        }

        /// <summary>
        ///    <para>
        ///       Returns the LocalAddress property.
        ///    </para>
        /// </summary>
        ///<remarks>Contains the IP or Named Address
        ///and Port Number for the incoming connection.
        ///</remarks>
        [TypeConverter(typeof(IPEndPointConverter))]
        public IPEndPointHelper LocalAddress {
            get { return _LocalAddress; }
        }

        /// <summary>
        ///    <para>
        ///       Returns the LocalIPAddress property.
        ///    </para>
        /// </summary>
        ///<remarks>Contains the resolved local IP Address.</remarks>
        [Browsable(false)]
        public string LocalIPAddress {
            get {
                if (_LocalIPAddress.Length == 0) {
                    IPHostEntry hostentry;
                    hostentry = IPEndPointHelper.Resolve(Dns.GetHostName());
                    if (hostentry.AddressList.Length > 0) {
                        _LocalIPAddress = new IPEndPoint(hostentry.AddressList[0], 23).Address.ToString();
                    }
                    else {
                        _LocalIPAddress = "<none>";
                    }
                }
                return _LocalIPAddress;
            }
        }

        /// <summary>
        ///    <para>
        ///       Returns array of local machine's IP addresses
        ///    </para>
        /// </summary>
        public string[] LocalIPAddresses() {
            System.Net.IPHostEntry hostentry;
            string[] addresses = null;
            try {
                // Any failure to resolve yields an empty array instead of an exception.
                hostentry = IPEndPointHelper.Resolve(Dns.GetHostName());
                addresses = new string[hostentry.AddressList.Length];
                for (int i = 0; i < hostentry.AddressList.Length; i++) {
                    addresses[i] = new IPEndPoint(hostentry.AddressList[i], 23).Address.ToString();
                }
                return addresses;
            }
            catch {
                return new string[] {};
            }
        }

        /// <summary>
        ///    <para>
        ///       Returns the Listening property.
        ///    </para>
        ///</summary>
        ///<remarks>This is a read-only property.</remarks>
        [Browsable(false)]
        public bool Listening
        {
            get { return _Listening; }
        }

        /// <summary>
        ///    <para>
        ///       Returns the ConnectionCount property.
        ///    </para>
        /// </summary>
        ///<remarks>This is a read-only property.</remarks>
        [Browsable(false)]
        public int ConnectionCount
        {
            get { return _ConnectionCount; }
        }

        /// <summary>
        ///    <para>
        ///       Returns the ConnectionLimit property.
        ///    </para>
        /// </summary>
        ///<remarks>Maintains the number of pending connections
        ///that may be queued by the listening port.
        ///<para>See the parameters for the Listen method for winsock.dll of
        ///the Winsock API. </para>
        ///</remarks>
        [DefaultValue(128)]
        [Category("Port configuration")]
        [Description("Determines the maximum number of active connections to allow.")]
        public int ConnectionLimit
        {
            get { return _ConnectionLimit; }
            set {
                if (_ConnectionLimit != value) {
                    // The stack only exists after Listen, so it is adjusted only once it exists.
                    // Otherwise the new limit takes effect at the next Listen, which
                    // rebuilds the stack.
                    if (_ConnectionStack != null)
                    {
                        // Adjust the connection stack to parallel the listen socket
                        if (_ConnectionLimit < value)
                        {
                            // Growing from 128 to 130 pushes 129 and 130, so those become the next
                            // indexes handed out.
                            for (int i = _ConnectionLimit + 1; i <= value; i++)
                            {
                                _ConnectionStack.Push(i);
                            }
                        }
                        else {
                            // ToArray returns the top of the stack first. Walking it backwards
                            // re-pushes from the bottom, so the order is kept. Indexes at or above
                            // the new limit are dropped; shrinking to 100 removes 100 and above
                            // from the free list.
                            object[] os = _ConnectionStack.ToArray();
                            _ConnectionStack.Clear();
                            for (int i = os.Length - 1; i >= 0; i--)
                            {
                                if ((int)os[i] < value)
                                {
                                    _ConnectionStack.Push(os[i]);
                                }
                            }
                        }
                    }
                    _ConnectionLimit = value;
                }
            }
        }

        /// <summary>
        ///    <para>
        ///       Returns the identity of the WinsockServer port.
        ///    </para>
        /// </summary>
        ///<remarks>The diagnostic identity.
        ///<para>This will be the string value "WinsockServer: Local  = [address]:[port]".
        ///</para></remarks>
        [Browsable(false)]
        public string Identity 
        {
            get {
                return string.Format("WinsockServer: Local  = {0}:{1}",
                    LocalAddress.Address, LocalAddress.Port);
            }
        }

        /// <summary>
        /// Returns a reference to the DebugLog object used for logging.
        /// </summary>
        [TypeConverter(typeof(DebugLogConverter))]
        public IDebugLog Log {
            get { return _DebugLog; }
        }

        /// <summary>
        ///    <para>
        ///       Returns the LogOptions property.
        ///    </para>
        /// </summary>
        ///<remarks>Specifies the debug logging settings of the WinsockServer.
        ///</remarks>
        [TypeConverter(typeof(WinsockServerLogOptionsConverter))]
        [DefaultValue(null)]
        public WinsockServerLogOptions LogOptions
        {
            get { return _LogOptions; }
        }

        /// <summary>
        /// Returns or sets the TemplatePort instance to be used as a template for new connections.
        /// </summary>
        [Category("Port configuration")]
        [Description("Provides a template WinsockPort to apply to new connections.")]
        [DefaultValue(null)]
        public WinsockPort TemplatePort {
            get { return _TemplatePort; }
            set { _TemplatePort = value; }
        }

        /// <summary>
        /// Returns or sets the TemplateProtocol instance to be used as a template for new connections.
        /// </summary>
        [Category("Port configuration")]
        [Description("Provides a template Protocol to apply to new connections.")]
        [DefaultValue(null)]
        public Protocol TemplateProtocol {
            get { return _TemplateProtocol; }
            set { _TemplateProtocol = value; }
        }

        /// <summary>
        /// Returns an array of the Ports currently collected.
        /// </summary>
        [Browsable(false)]
        public WinsockPort[] PortArray {
            get {
                // Returns the internal array itself, not a copy. Its length is the collection
                // capacity, and empty slots are null.
                return _TemplateCollection._Ports;
            }
        }

        /// <summary>
        /// Returns an array of the Protocols currently collected.
        /// </summary>
        [Browsable(false)]
        public Protocol[] ProtocolArray {
            get {
                return _TemplateCollection._Protocols;
            }
        }

        internal void AddDebugEntry(WinsockPort port, DebugLogRecord record)
        {
            if (_DebugLog != null && _DebugLog.Enabled) {
                // Verbose records are dropped unless the log is verbose. The others are written as
                // a header, record, footer group in one AddRange.
                if (record.SubType == DebugLogSubType.Verbose && !_DebugLog.Verbose) {
                    return;
                }
                _DebugLog.AddRange(new DebugLogRecord[] {
                    GetHeaderRecord(port),
                    record,
                    GetFooterRecord(port)
                    });
            }
        }

        internal void AddDebugEntry(WinsockPort port,
            DebugLogType type, DebugLogSubType subType, int data, byte[] bytes) {
            if (_DebugLog != null && _DebugLog.Enabled) {
                if (subType == DebugLogSubType.Verbose && !_DebugLog.Verbose) {
                    return;
                }
                _DebugLog.AddRange(new DebugLogRecord[] {
                    GetHeaderRecord(port),
                    new DebugLogRecord(type, subType, data, bytes),
                    GetFooterRecord(port)
                    });
            }
        }

        /// <summary>
        /// The string is logged as a User record. No verbose filtering applies here.
        /// </summary>
        internal void AddDebugEntry(WinsockPort port, string s, bool literal) {
            if (_DebugLog != null && _DebugLog.Enabled) {
                byte[] bytes = Misc.StringToBytes(s);
                DebugLogRecord record = new DebugLogRecord(DebugLogType.User, DebugLogSubType.User, 0, bytes);
                record.Literal = literal;
                _DebugLog.AddRange(new DebugLogRecord[] {
                    GetHeaderRecord(port),
                    record,
                    GetFooterRecord(port)
                    });
            }
        }

        internal void AddDebugRange(WinsockPort port, DebugLogRecord[] records)
        {
            if (_DebugLog != null && _DebugLog.Enabled) {
                // The records are copied in from slot 1, leaving slot 0 for the header and the
                // last slot for the footer. Two records become four entries.
                DebugLogRecord[] tRecords = new DebugLogRecord[2 + records.Length];
                records.CopyTo(tRecords, 1);
                tRecords[0] = GetHeaderRecord(port);
                tRecords[tRecords.Length - 1] = GetFooterRecord(port);
                _DebugLog.AddRange(tRecords);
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

        /// <summary>
        ///    <para>
        ///       Returns Port component referenced by index.
        ///    </para>
        /// </summary>
        /// <param name="index">Index for the component.</param>
        ///<remarks>Ports collection to allow indexed references to external winsock port components
        ///<para>Note! The Port with the given index must exist.  Additionally it is possible that a returned
        ///Port no longer is connected.  TransPort allows a Port or Protocol components
        ///to be passed around the system so it is possible that the index obtained at a previous point in time
        ///will more than likely refer to a different client now.</para>
        ///</remarks>
        [Browsable(false)]
        public WinsockPort Ports(int index)
        {
            return _TemplateCollection.Port(index);
        }

        /// <summary>
        ///    <para>
        ///       Returns Protocol component referenced by index.
        ///    </para>
        /// </summary>
        /// <param name="index">Index for the component.</param>
        ///<remarks>Protocols collection to allow indexed references to external winsock protocol components
        ///<para>Note! The Protocol with the given index must exist.  Additionally it is possible that a returned
        ///Protocol no longer is connected.  TransPort allows a Port or Protocol components
        ///to be passed around the system so it is possible that the index obtained at a previous point in time
        ///will more than likely refer to a different client now.</para>
        ///</remarks>
        [Browsable(false)]
        public Protocol Protocols(int index)
        {
            return _TemplateCollection.Protocol(index);
        }

        /// <summary>
        ///    <para>
        ///       Commences Monitoring of the LocalAddress property.
        ///    </para>
        /// </summary>
        /// <returns>True if server listening is started.  False if listening is already enabled
        /// or setting up for listening failed.</returns>
        ///<exception cref="WinsockPortException">Thrown when errors occur while setting up
        ///for listening and no WinsockError handler is attached.</exception>
        public bool Listen()
        {
            // A second Listen while listening changes nothing and returns false.
            if (_Listening)
            {
                return false;
            }
            try {
                // The stack holds the free server indexes. The loop pushes _ConnectionLimit down
                // to 0, so 0 is on top and pops first. With a limit of 128 it holds 129 values,
                // 128..0. Each index is also a slot in _TemplateCollection, whose capacity is
                // 1024, so indexes must stay below that.
                _ConnectionStack = new Stack();
                // Counts down so that the lowest index is handed out first.
                for (int i = _ConnectionLimit; i > -1; i--)
                {
                    _ConnectionStack.Push(i);
                }
                // Validation of the address happens here, before the socket exists. A
                // SocketException anywhere in the block is raised as WinsockError or thrown, and
                // false is returned.
                IPEndPoint ep = _LocalAddress.ToIPEndPoint();
                _ListenResetEvent.Reset();
                _ListenSocket = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // ReuseAddress lets the bind succeed on an address that is still held from an
                // earlier listen.
                _ListenSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                _ListenSocket.Bind(ep);
                // Limit listen queue to connection limit.
                _ListenSocket.Listen(_ConnectionLimit);
                _Listening = true;
                _ListeningThread = new Thread(new ThreadStart(ListenThread));
                
                _ListeningThread.Priority = ThreadPriority.Normal;
                Threading.SetupThread(_ListeningThread, "Listening thread");

                _ListeningThread.Start();
                // Yields briefly so the listening thread can start before the caller continues.
                Thread.Sleep(1);
                return true;
            }
            catch (SocketException se) {
                DoWinsockError(se);
                return false;
            }
        }

        /// <summary>
        /// Runs on its own thread until _Listening goes false. Accept blocks, so StopListening
        /// closes the socket to end the wait. The resulting SocketException leaves the loop: code
        /// 10004 passes silently, and any other code goes to DoWinsockError, after which accepting
        /// resumes while _Listening is still true.
        /// </summary>
        private void ListenThread() {
            restart:
            try {
                while (_Listening) {
                    // If we have reached the connection limit, wait for a port to close
                    if (_ConnectionCount >= _ConnectionLimit) {
                        if (ConnectionLimitReached != null) {
                            ConnectionLimitReached(this, new EventArgs());
                        }
                        _ListenResetEvent.WaitOne();
                        if (!_Listening)
                        {
                            return;
                        }
                    }
                    Socket s = _ListenSocket.Accept();
                    if (s != null) {
                        // Give the client an opportunity to refuse the
                        // new connection before we go any further.
                        ClientAcceptEventArgs args = new ClientAcceptEventArgs((IPEndPoint)s.RemoteEndPoint);
                        // ClientAccept is raised on the listening thread. Handlers set args.Accept
                        // to decide whether the connection is kept.
                        if (ClientAccept != null) {
                            ClientAccept(this, args);
                        }
                        // A refused socket is shut down and closed before any index is taken. The
                        // loop then goes back to the limit check.
                        if (!args.Accept) {
                            s.Shutdown(SocketShutdown.Both);
                            s.Close();
                            continue;
                        }

                        // The client accepts the connection.  Configure a WinsockPort.
                        WinsockPort wp = null;
                        Protocol protocol = null;
                        // Initialize the port from the template instance
                        if (_TemplatePort != null) {
                            // Each client gets its own clone, so settings on the template are
                            // copied and not shared between connections.
                            wp = (WinsockPort)_TemplatePort.Clone();
                        }
                        else {
                            wp = new WinsockPort();
                        }
                        // Takes a free index off the stack. It identifies this port in
                        // _TemplateCollection and in the events, and goes back on the stack when
                        // the port closes.
                        int index;
                        lock (_ConnectionStack) {
                            index = (int)_ConnectionStack.Pop();
                        }
                        wp.SetOwner(this, _LogOptions.Shared, index);

                        // With a template protocol, the clone is bound to this port and given the
                        // same server index, so Ports(i) and Protocols(i) refer to one client.
                        if (_TemplateProtocol != null) {
                            protocol = (Protocol)_TemplateProtocol.Clone();
                            protocol.Port = wp;
                            protocol.SetServerIndex(wp.ServerIndex);
                            _TemplateCollection.Add(wp.ServerIndex, wp, protocol);
                        }
                        else {
                            _TemplateCollection.Add(wp.ServerIndex, wp);
                        }

                        // Hand off the opened socket to the winsock port.
                        wp.ServerHandoff(s);
                        wp.PortOpenClose += new PortOpenCloseEventHandler(ClientOpenClose);
                        Interlocked.Increment(ref _ConnectionCount);

                        // Let the client know about the accepted connection.
                        if (ClientAccepted != null) {
                            ClientAccepted(this, new ClientAcceptedEventArgs(
                                wp.ServerIndex, (IPEndPoint)s.RemoteEndPoint, wp));
                        }
                    }
                }
            }
            catch (SocketException se) {
                // Error 10004 is not reported; every other socket error is raised as WinsockError
                // or thrown on this thread.
                if (se.ErrorCode != 10004) {
                    DoWinsockError(se.ErrorCode);
                    if (_Listening) {
                        goto restart;
                    }
                }
            }
            catch (ObjectDisposedException) {
                // The listen socket was closed by StopListening.
            }
        }

        /// <summary>
        ///    <para>
        ///       Terminates the ongoing listening port monitoring procedure.
        ///    </para>
        /// </summary>
        public void StopListening() {
            if (_Listening) {
                _Listening = false;
                // _Listening is cleared before the event is set, so a thread waiting at the limit
                // wakes, sees false and returns.
                _ListenResetEvent.Set();
                // Closing the socket makes a blocking Accept fail, which ends ListenThread.
                _ListenSocket.Close();
                _DebugLog.WriteLog();
            }
        }

        /// <summary>
        ///    <para>
        ///       Disconnects all active ports.
        ///    </para>
        /// </summary>
        public void DisconnectAll()
        {
            // Count is the full capacity, so every slot is checked and empty ones are skipped.
            int count = _TemplateCollection.Count;
            for (int i = 0; i < count; i++) {
                WinsockPort wpItem = _TemplateCollection._Ports[i];
                if (wpItem !=null)
                {
                    wpItem.Disconnect();
                }
            }
        }

        /// <summary>
        ///    <para>
        ///       The connected client's port open/close event handler.
        ///    </para>
        /// </summary>
        ///<remarks>Used internal to the component.</remarks>
        public void ClientOpenClose(object sender, PortOpenCloseEventArgs e) {
            if (e.Open) {
                return;
            }
            WinsockPort wp = (WinsockPort)sender;
            // The event is signalled before the decrement, and only when the count was at or above
            // the limit, which is the only case where ListenThread may be waiting.
            if (_ConnectionCount >= _ConnectionLimit) {
                // Also signals when ConnectionLimit was lowered below the current count.
                _ListenResetEvent.Set();
            }
            Interlocked.Decrement(ref _ConnectionCount);
            if (ClientDisconnected != null) {
                ClientDisconnected(this, new ClientDisconnectedEventArgs(
                    wp, wp.ServerIndex, wp.RemoteAddress.ToIPEndPoint()));
            }
            int index = wp.ServerIndex;
            // The slot is cleared and its index returned to the stack only after
            // ClientDisconnected is raised, so handlers still see the port at its index.
            _TemplateCollection.RemoveAt(index);
            lock (_ConnectionStack) {
                _ConnectionStack.Push(index);
            }
        }

        // Raises WinsockError, or throws when no handler is attached.
        private void DoWinsockError(int errorCode) {
            if (WinsockError != null) {
                WinsockError(this, new WinsockErrorEventArgs(errorCode));
            }
            else {
                throw new WinsockPortException(
                    ErrorCodes.SocketException, 
                    new SocketException(errorCode));             
            }
        }

        // Raises WinsockError, or throws when no handler is attached.
        private void DoWinsockError(SocketException se) {
            if (WinsockError != null) {
                WinsockError(this, new WinsockErrorEventArgs(se.ErrorCode));
            }
            else {
                throw new WinsockPortException((ErrorCodes)se.ErrorCode, se);
            }
        }

        ///<summary>Event handlers</summary>
        [Description("Occurs when a Winsock error is raised.")]
        public event WinsockErrorEventHandler WinsockError;

        [Description("Occurs when a client attempts to connect.")]
        public event ClientAcceptEventHandler ClientAccept;

        [Description("Occurs when a client connection attempt is accepted.")]
        public event ClientAcceptedEventHandler ClientAccepted;

        [Description("Occurs when a client connection terminates.")]
        public event ClientDisconnectedEventHandler ClientDisconnected;

        [Description("Occurs when the ConnectionLimit has been reached.")]
        public event ConnectionLimitReachedEventHandler ConnectionLimitReached;
    } //end class WinsockServer

    /// <summary>
    /// Collection that lets us reference the template instances - mainly for Port declaration
    /// </summary>
    internal class TemplateCollection : ICollection {
        private int _Capacity;
        public WinsockPort[] _Ports;
        public Protocol[] _Protocols;

        internal TemplateCollection(int capacity) {
            _Ports = new WinsockPort[capacity];
            _Protocols = new Protocol[capacity];
            _Capacity = capacity;
        }

        public int Add(int index, WinsockPort port) {
            return Add(index, port, null);
        }

        /// <summary>
        /// Overwrites whatever is in the slot. Uniqueness comes from the index stack in
        /// WinsockServer.
        /// </summary>
        public int Add(int index, WinsockPort port, Protocol protocol) {
            _Ports[index] = port;
            _Protocols[index] = protocol;
            return index;
        }

        /// <summary>
        /// Disconnects the port before releasing the slot. Calling it on an empty slot does
        /// nothing.
        /// </summary>
        public void RemoveAt(int index) {
            if (_Ports[index] != null) {
                _Ports[index].Disconnect();
                _Ports[index] = null;
            }
            if (_Protocols[index] != null) {
                _Protocols[index] = null;
            }
        }

        public void Clear() {
            for (int i = 0; i < _Capacity; i++) {
                RemoveAt(i);
            }
        }


        #region ICollection Members

        public bool IsSynchronized {
            get {
                return false;
            }
        }

        /// <summary>
        /// Reports capacity, not the number of filled slots.
        /// </summary>
        public int Count {
            get {
                return _Capacity;
            }
        }

        public void CopyTo(Array array, int index) {
            throw new NotImplementedException("CopyTo not implemented");
        }

        public object SyncRoot {
            get {
                return this;
            }
        }

        public IEnumerator GetEnumerator() {
            throw new NotImplementedException("Enumerator not implemented");
        }

        #endregion 

        #region Dimensional Accessors - non-standard stuff
        public WinsockPort this[int index] {
            get { return _Ports[index]; }
        }

        public WinsockPort Port(int index) {
            return _Ports[index];
        }

        public Protocol Protocol(int index) {
            return _Protocols[index];
        }
        #endregion
    }

    public class WinsockServerLogOptions {
        const string DEFAULT_FOOTER = 
            "===== END Remote IP: #remoteip#, Port index: #index# =====";
        const string DEFAULT_HEADER =
            "===== START Remote IP: #remoteip#, Port index: #index# =====";
        const string KEYWORD_DATETIME = "#datetime#";
        const string KEYWORD_INDEX = "#index#";
        const string KEYWORD_REMOTEIP = "#remoteip#";
        string _Footer = DEFAULT_FOOTER;
        string _Header = DEFAULT_HEADER;
        WinsockServer _Owner;
        bool _Shared = true;

        private WinsockServerLogOptions() {
        }

        public WinsockServerLogOptions(WinsockServer owner) {
            _Owner = owner;
        }

        [DefaultValue(DEFAULT_FOOTER)]
        [NotifyParentProperty(true)]
        [Category("Debugging")]
        [Description("Footer template used to delimit the DebugLog entries for a port.")]
        public string Footer {
            get { return _Footer; }
            set { _Footer = value; }
        }

        [NotifyParentProperty(true)]
        [DefaultValue(DEFAULT_HEADER)]
        [Category("Debugging")]
        [Description("Header template used to delimit the DebugLog entries for a port.")]
        public string Header {
            get { return _Header; }
            set { _Header = value; }
        }

        [Description("Whether the WinsockPorts are to write to the same log file.")]
        [DefaultValue(true)]
        [Category("Debugging")]
        [NotifyParentProperty(true)]
        [RefreshProperties(RefreshProperties.All)]
        public bool Shared
        {
            get { return _Shared; }
            set {
                // Ports receive this value in SetOwner when they are accepted, so it is fixed
                // while listening.
                if (_Owner.Listening) {
                    throw new InvalidOperationException(
                        "The Shared property may not be set while the WinsockServer is listening.");
                }
                _Shared = value;
            }
        }

        /// <summary>
        /// Returns null when the template has no value. The footer record is still built with that
        /// null text.
        /// </summary>
        internal string GetFooter(WinsockPort port) {
            string s = null;
            if (Misc.HasValue(_Footer)) {
                s = ReplaceKeywords(_Footer, port);
            }
            return s;
        }

        internal string GetHeader(WinsockPort port) {
            string s = null;
            if (Misc.HasValue(_Header)) {
                s = ReplaceKeywords(_Header, port);
            }
            return s;
        }

        /// <summary>
        /// #datetime# uses local time when the record is built. #remoteip# reads the port's remote
        /// address, so the port must have one.
        /// </summary>
        string ReplaceKeywords(string template, WinsockPort port) {
            string s = template;
            s = s.Replace(KEYWORD_DATETIME, DateTime.Now.ToString());
            s = s.Replace(KEYWORD_INDEX, port.ServerIndex.ToString());
            s = s.Replace(KEYWORD_REMOTEIP, port.RemoteAddress.Address.ToString());
            return s;
        }
    }
}
