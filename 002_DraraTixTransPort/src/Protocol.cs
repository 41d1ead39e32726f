/*
 * Wraps three file-transfer protocol implementations behind one component that an application
 * configures and then drives over an IPort. Transmit or Receive first checks that Port is set and
 * open. It then builds a fresh XModem, YModem or ZModem object for TransferProtocol, copies the
 * shared settings and the matching option set into it, and subscribes this component's private
 * handlers to its events. Those handlers raise each event again from this component. On Complete
 * they unsubscribe and drop the inner object, which is what makes InProgress false again. Only one
 * inner object is held at a time, and a second start while one is held returns false.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DraraTix.TransPort {
    public class Protocol : TransPortBaseComponent, ICloneable, IDisposable {
        /// <summary>
        /// Subscriber lists for this component's public events. Each is changed only inside a
        /// synchronized add or remove accessor and is invoked only by the matching On method
        /// further down.
        /// </summary>
        private CompleteEventHandler completedHandler;
        private ErrorEventHandler fatalErrorHandler;
        private ProgressEventHandler progressHandler;
        private AllowFileDownloadEventHandler allowFileDownloadHandler;
        private GetFilenameToDownloadEventHandler filenameOverrideHandler;
        private FileDownloadedEventHandler fileDownloadedHandler;
        private TransmitNextFileEventHandler transmitNextFileHandler;
        private NoFilesEventHandler noFilesFoundHandler;
        /// <summary>
        /// Chooses which concrete implementation CreateProtocolInterface builds. Any value outside
        /// these three makes it log and return null instead of an object.
        /// </summary>
        public enum ProtocolType {
            XModem,
            YModem,
            ZModem
        }
        // variable to hold our protocol interface instance
        private IFileTransferProtocol currentProtocol = null;
        /// <summary>
        /// Created by InitializeComponent; nothing else in this class adds to it or reads it.
        /// </summary>
        private System.ComponentModel.Container components = null;
        // our protocol interface object events
        private CompleteEventHandler ProtocolCompleteHandler = null;
        private ErrorEventHandler ProtocolErrorHandler = null;
        private ProgressEventHandler ProtocolProgressHandler = null;
        private AllowFileDownloadEventHandler ProtocolAllowFileDownloadHandler = null;
        private GetFilenameToDownloadEventHandler ProtocolGetFilenameToDownloadHandler = null;
        private NoFilesEventHandler ProtocolNoFilesHandler = null;
        private TransmitNextFileEventHandler ProtocolTransmitNextFileHandler = null;
        private FileDownloadedEventHandler ProtocolFileDownloadedHandler = null;
        // our Property variables
        private ProtocolType _TransferProtocol = ProtocolType.ZModem;
        private IPort _Port = null;
        private int _ReplyTimeout = 10;
        private string _Filename = "";
        private int _HandshakeTimeout = 10;
        private int _MaxErrors = 25;
        /// <summary>
        /// Stays -1 until internal code calls SetServerIndex, because the public property has no
        /// setter.
        /// </summary>
        private int _ServerIndex = -1;
        // our protocol specific options
        private XModemOptions _XModem = new XModemOptions();
        private YModemOptions _YModem = new YModemOptions();
        private ZModemOptions _ZModem = new ZModemOptions();

        /// <summary>
        /// Only builds the component container. No port or inner protocol is touched until Transmit
        /// or Receive runs.
        /// </summary>
        public Protocol() {
            InitializeComponent();
        }

        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
        }

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
        }

        /// <summary>Occurs when either the send or receive method has completed.</summary>
        /// <include file='..\_Common\DocComments.xml' path='doc/members/member[@name="Event_Completed"]/*' xmlns="" />
        /// <seealso cref="Completed"/>
        /// <seealso cref="OnCompleted"/>
        public event CompleteEventHandler Completed {
            // Synchronized takes a lock on this instance. Concurrent subscribe and unsubscribe
            // calls to any of the eight events therefore run one at a time, and none of them loses
            // an update to its delegate field.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                completedHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                completedHandler -= value;
            }
        }

        /// <summary>Occurs when a fatal error has occurred.</summary>
        /// <include file='..\_Common\DocComments.xml' path='doc/members/member[@name="Event_FatalError"]/*' xmlns="" />
        /// <seealso cref="FatalError"/>
        /// <seealso cref="OnFatalError"/>
        public event ErrorEventHandler FatalError {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                fatalErrorHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                fatalErrorHandler -= value;
            }
        }

        /// <summary>Occurs as the send and receive methods transfer information during their operations.</summary>
        /// <include file='..\_Common\DocComments.xml' path='doc/members/member[@name="Event_Progress"]/*' xmlns="" />
        /// <seealso cref="Progress"/>
        /// <seealso cref="OnProgress"/>
        public event ProgressEventHandler Progress {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                progressHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                progressHandler -= value;
            }
        }

        /// <summary>Occurs when we receive a file transfer request from the remote client/server.</summary>
        /// <include file='..\_Common\DocComments.xml' path='doc/members/member[@name="Event_AllowFileDownload"]/*' xmlns="" />
        /// <seealso cref="AllowFileDownload"/>
        /// <seealso cref="OnAllowFileDownload"/>
        public event AllowFileDownloadEventHandler AllowFileDownload {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                allowFileDownloadHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                allowFileDownloadHandler -= value;
            }
        }

        /// <summary>Occurs when a file is about to be downloaded.</summary>
        /// <remarks>The programmer has the ability to override the filename.</remarks>
        /// <seealso cref="FilenameOverride"/>
        /// <seealso cref="OnFilenameOverride"/>
        public event GetFilenameToDownloadEventHandler FilenameOverride {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                filenameOverrideHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                filenameOverrideHandler -= value;
            }
        }

        /// <summary>Occurs after a file has been successfully downloaded.</summary>
        /// <include file='..\_Common\DocComments.xml' path='doc/members/member[@name="Event_FileDownloaded"]/*' xmlns="" />
        /// <seealso cref="FileDownloaded"/>
        /// <seealso cref="OnFileDownloaded"/>
        public event FileDownloadedEventHandler FileDownloaded {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                fileDownloadedHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                fileDownloadedHandler -= value;
            }
        }

        /// <summary>Occurs when the remote client/server is requesting to receive a file.</summary>
        /// <remarks>This forces the programmer to send the next file by choice.</remarks>
        /// <seealso cref="TransmitNextFile"/>
        /// <seealso cref="OnTransmitNextFile"/>
        public event TransmitNextFileEventHandler TransmitNextFile {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                transmitNextFileHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                transmitNextFileHandler -= value;
            }
        }

        /// <summary>Occurs the remote client/server signals that it has no more files to send.</summary>
        /// <seealso cref="NoFilesFound"/>
        /// <seealso cref="OnNoFilesFound"/>
        public event NoFilesEventHandler NoFilesFound {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                noFilesFoundHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                noFilesFoundHandler -= value;
            }
        }

        #region Properties
        /// <summary>
        /// True whenever an inner object is held. Only the Complete path sets currentProtocol back
        /// to null, so an Error event on its own leaves this true.
        /// </summary>
        public bool InProgress {
            get {
                return (currentProtocol != null);
            }
        }

        /// <summary>
        /// Must be assigned and open before Transmit or Receive, which CheckPort enforces. The same
        /// reference is then given to every inner object and used for all debug logging.
        /// </summary>
        [DefaultValue(null)]
        public IPort Port {
            get {
                return _Port;
            }

            set {
                _Port = value;
            }
        }

        /// <summary>
        /// Read only when an inner object is created, so a change during a transfer takes effect
        /// from the next Transmit or Receive.
        /// </summary>
        [DefaultValue(ProtocolType.ZModem)]
        public ProtocolType TransferProtocol {
            get {
                return _TransferProtocol;
            }

            set {
                _TransferProtocol = value;
            }
        }

        /// <summary>
        /// Given to the inner object under the name CommTimeout when it is created.
        /// </summary>
        [DefaultValue(10)]
        public int ReplyTimeout {
            get {
                return _ReplyTimeout;
            }

            set {
                _ReplyTimeout = value;
            }
        }

        /// <summary>
        /// Copied to the inner object when it is created. Clone gives the copy its own string
        /// instance with the same text.
        /// </summary>
        [DefaultValue("")]
        public string Filename {
            get {
                return _Filename;
            }

            set {
                _Filename = value;
            }
        }

        /// <summary>
        /// Like ReplyTimeout, read only when an inner object is created.
        /// </summary>
        [DefaultValue(10)]
        public int HandshakeTimeout {
            get {
                return _HandshakeTimeout;
            }

            set {
                _HandshakeTimeout = value;
            }
        }

        /// <summary>
        /// Given to the inner object as MaxErrors. What it counts is decided by that object, not
        /// here.
        /// </summary>
        [DefaultValue(25)]
        public int MaxErrors {
            get {
                return _MaxErrors;
            }

            set {
                _MaxErrors = value;
            }
        }

        public int ServerIndex {
            get {
                return _ServerIndex;
            }
        }

        /// <summary>
        /// A setter replaces the whole option object. The running inner object already took its
        /// values, so a replacement only affects the next transfer.
        /// </summary>
        public XModemOptions XModem {
            get {
                return _XModem;
            }

            set {
                _XModem = value;
            }
        }

        public YModemOptions YModem {
            get {
                return _YModem;
            }

            set {
                _YModem = value;
            }
        }

        /// <summary>
        /// When this is replaced during a ZModem transfer, the UsingCRC32 write-backs from the
        /// event handlers land on the new object.
        /// </summary>
        public ZModemOptions ZModem {
            get {
                return _ZModem;
            }

            set {
                _ZModem = value;
            }
        }
        #endregion

        #region Initialization Methods
        /// <summary>
        /// Tests for null before reading Open, because Open is read through the reference. A
        /// missing port raises InvalidOperationException; a closed one raises ProtocolException
        /// with PortClosed.
        /// </summary>
        private void CheckPort() {
            if (Port == null) {
                throw new InvalidOperationException("Please associate the Protocol with an IPort.");
            } else if (!Port.Open) {
                throw new ProtocolException(ErrorCodes.PortClosed);
            }
        }       /* CheckPort */

        /// <summary>
        /// Copies the five settings shared by all protocols onto a new inner object. It reads
        /// Port.Log before anything else, so Port must be non-null, and the logged 'Port assigned'
        /// value is therefore true whenever the verbose block runs.
        /// </summary>
        protected void SetGenericProperties(IFileTransferProtocol protocol) {
            if (Port.Log.Verbose) {
                Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Verbose, "SetGenericProprties");
                Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Information, " CommTimeout={0}", _ReplyTimeout);
                Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Information, " Filename={0}", _Filename);
                Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Information, " HandshakeTimeout={0}", _HandshakeTimeout);
                Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Information, " MaxErrors={0}", _MaxErrors);
                Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Information, " Port assigned:{0}", (_Port != null));
            }   /* Log.Verbose */
            protocol.CommTimeout = _ReplyTimeout;
            protocol.Filename = _Filename;
            protocol.HandshakeTimeout = _HandshakeTimeout;
            protocol.MaxErrors = _MaxErrors;
            protocol.Port = _Port;
        }       /* SetGenericProperties */

        /// <summary>
        /// Only stores the value. Inside this class, nothing but the ServerIndex getter reads it.
        /// </summary>
        internal void SetServerIndex(int index) {
            _ServerIndex = index;
        }       /* SetServerIndex */

        /// <summary>
        /// Applies the shared settings first, then Mode. The Mode entry is logged even when Verbose
        /// is off, unlike the entries in the YModem and ZModem setters.
        /// </summary>
        internal void SetXModem(XModem X) {
            this.SetGenericProperties(X);
            // prepare XModem
            Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Information, "X.Mode={0}", _XModem.Mode);
            X.Mode = _XModem.Mode;
        }

        /// <summary>
        /// The ReceiveDirectory option is passed on as AlternateReceiveDir. The four values are
        /// logged only in verbose mode, before being assigned.
        /// </summary>
        internal void SetYModem(YModem Y) {
            this.SetGenericProperties(Y);
            // prepare YModem
            if (Port.Log.Verbose) {
                Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Information, "Y.AltReceiveDir={0}", _YModem.ReceiveDirectory);
                Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Information, "Y.YMode={0}", _YModem.Mode);
                Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Information, "Y.StripPathsOnReceive={0}", _YModem.StripPathsOnReceive);
                Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Information, "Y.StipPathsOnTransmit={0}", _YModem.StripPathsOnTransmit);
            }   /* Log.Verbose */
            Y.AlternateReceiveDir = _YModem.ReceiveDirectory;
            Y.YMode = _YModem.Mode;
            Y.StripPathsOnReceive = _YModem.StripPathsOnReceive;
            Y.StripPathsOnTransmit = _YModem.StripPathsOnTransmit;
        }       /* SetYModem */

        /// <summary>
        /// Shared settings come first, then eight ZModem-specific values. The options'
        /// ReceiveDirectory becomes AlternateReceiveDir, as in the YModem setter.
        /// </summary>
        internal void SetZModem(ZModem Z) {
            this.SetGenericProperties(Z);
            // prepare ZModem
            if (Port.Log.Verbose) {
                Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Information, "Z.AltReceiveDir={0}", _ZModem.ReceiveDirectory);
                Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Information, "Z.AttentionString={0}", _ZModem.AttentionString);
                Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Information, "Z.FileManagement={0}", _ZModem.FileManagement);
                Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Information, "Z.ResumeTransfer={0}", _ZModem.ResumeTransfer);
                Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Information, "Z.StringPathsOnReceive={0}", _ZModem.StripPathsOnReceive);
                Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Information, "Z.StripPathsOnTransmit={0}", _ZModem.StripPathsOnTransmit);
                Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Information, "Z.EscapeControlCharacters={0}", _ZModem.EscapeControlCharacters);
                Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Information, "Z.EscapeEighthBit={0}", false);
                Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Information, "Z.CRCType={0}", _ZModem.CRCType);
            }   /* Log.Verbose */
            Z.AlternateReceiveDir = _ZModem.ReceiveDirectory;
            Z.AttentionString = _ZModem.AttentionString;
            Z.FileManagement = _ZModem.FileManagement;
            Z.ResumeTransfer = _ZModem.ResumeTransfer;
            Z.StripPathsOnReceive = _ZModem.StripPathsOnReceive;
            Z.StripPathsOnTransmit = _ZModem.StripPathsOnTransmit;
            Z.EscapeControlCharacters = _ZModem.EscapeControlCharacters;
            // Always set to false, whatever the options hold. The verbose log records the same
            // constant rather than reading an option.
            Z.EscapeEighthBit = false;
            Z.CRCType = _ZModem.CRCType;
        }       /* SetZModem */

        /// <summary>
        /// Must run after the setters and before Transmit or Receive is called on the inner object,
        /// so that no event it raises is missed. Each delegate targets a method of this instance,
        /// so the inner object holds a reference to this component while subscribed.
        /// </summary>
        protected void CaptureProtocolEvents(IFileTransferProtocol protocol) {
            Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Verbose, "CaptureProtocolEvents");
            
            // instantiate our event handlers
            ProtocolCompleteHandler = new CompleteEventHandler(this.HandleProtocolComplete);
            ProtocolErrorHandler = new ErrorEventHandler(this.HandleProtocolError);
            ProtocolProgressHandler = new ProgressEventHandler(this.HandleProtocolProgress);
            ProtocolAllowFileDownloadHandler = new AllowFileDownloadEventHandler(this.HandleProtocolAllowFileDownload);
            ProtocolGetFilenameToDownloadHandler = new GetFilenameToDownloadEventHandler(this.HandleProtocolGetFilenameToDownload);
            ProtocolNoFilesHandler = new NoFilesEventHandler(this.HandleNoFiles);
            ProtocolTransmitNextFileHandler = new TransmitNextFileEventHandler(this.HandleTransmitNextFile);
            ProtocolFileDownloadedHandler = new FileDownloadedEventHandler(this.HandleFileDownloaded);
            // capture this protocol events
            protocol.Complete += ProtocolCompleteHandler;
            protocol.Error += ProtocolErrorHandler;
            protocol.Progress += ProtocolProgressHandler;
            protocol.AllowFileDownload += ProtocolAllowFileDownloadHandler;
            protocol.GetFilenameToDownload += ProtocolGetFilenameToDownloadHandler;
            protocol.NoFiles += ProtocolNoFilesHandler;
            protocol.TransmitNextFile += ProtocolTransmitNextFileHandler;
            protocol.FileDownloaded += ProtocolFileDownloadedHandler;
        }

        /// <summary>
        /// Removes the delegates stored by the last CaptureProtocolEvents call.
        /// HandleProtocolComplete calls it with the sending object as the protocol.
        /// </summary>
        protected void ReleaseProtocolEvents(IFileTransferProtocol protocol) {
            Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Verbose, "ReleaseProtocolEvents");
            
            // release this protocol events
            protocol.Complete -= ProtocolCompleteHandler;
            protocol.Error -= ProtocolErrorHandler;
            protocol.Progress -= ProtocolProgressHandler;
            protocol.AllowFileDownload -= ProtocolAllowFileDownloadHandler;
            protocol.GetFilenameToDownload -= ProtocolGetFilenameToDownloadHandler;
            protocol.NoFiles -= ProtocolNoFilesHandler;
            protocol.TransmitNextFile -= ProtocolTransmitNextFileHandler;
            protocol.FileDownloaded -= ProtocolFileDownloadedHandler;
        }

        /// <summary>
        /// Each branch builds a fresh object, applies its settings, then subscribes, in that order.
        /// For example, with every property at its default, the ZModem branch gives a new ZModem
        /// the values 10, "", 10, 25 and Port, plus the ZModem options.
        /// </summary>
        protected IFileTransferProtocol CreateProtocolInterface(ProtocolType typeToCreate) {
            switch (typeToCreate) {
                case ProtocolType.XModem:
                    Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Verbose, "Creating XModem interface");
                    XModem X = new XModem();
                    this.SetXModem(X);
                    this.CaptureProtocolEvents(X);
                    return X;
                case ProtocolType.YModem:
                    Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Verbose, "Creating YModem interface");
                    YModem Y = new YModem();
                    this.SetYModem(Y);
                    this.CaptureProtocolEvents(Y);
                    return Y;
                case ProtocolType.ZModem:
                    Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Verbose, "Creating ZModem interface");
                    ZModem Z = new ZModem();
                    this.SetZModem(Z);
                    this.CaptureProtocolEvents(Z);
                    return Z;
                default:
                    Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Information, "No protocol interface created ({0})", typeToCreate);
                    return null;
            }
        }
        #endregion

        #region Transmit/Receive Methods
        /// <summary>
        /// CheckPort runs before the debug entry because the entry is written through Port.Log. If
        /// an inner object is already held, this returns false without touching it. Otherwise it
        /// returns the inner object's own Transmit result, and currentProtocol stays set until that
        /// object raises Complete.
        /// </summary>
        public bool Transmit() {
            // make sure the port is ready
            this.CheckPort();
            // write out debug message
            Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Verbose, "Protocol.Transmit()");
            // ensure we don't have anything going on already
            if (currentProtocol != null) {
                return false;
            } else {
                // create our protocol interface
                currentProtocol = this.CreateProtocolInterface(this._TransferProtocol);
                // transmit
                return currentProtocol.Transmit();
            }
        }

        /// <summary>
        /// Follows the same checks, guard and creation path as Transmit; the only difference is
        /// that it calls Receive on the new inner object.
        /// </summary>
        public bool Receive() {
            // make sure the port is ready
            this.CheckPort();
            // write out debug message
            Port.Log.AddDebugEntry(DebugLogType.Protocol, DebugLogSubType.Verbose, "Protocol.Receive()");
            // ensure we don't have anything going on already
            if (currentProtocol != null) {
                return false;
            } else {
                // create our protocol interface
                currentProtocol = this.CreateProtocolInterface(this._TransferProtocol);
                // receive
                return currentProtocol.Receive();
            }
        }

        /// <summary>
        /// True means only that an inner object existed and was asked to cancel. currentProtocol is
        /// not cleared here; that happens when the inner object raises Complete.
        /// </summary>
        public bool Cancel() {
            if (currentProtocol != null) {
                currentProtocol.Cancel();
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Like Cancel but with no result. With no inner object held, a call does nothing.
        /// </summary>
        public void Abort() {
            if (currentProtocol != null) {
                currentProtocol.Abort();
            }
        }
        #endregion

        #region Event chains
        /// <summary>
        /// Order matters here: events are detached and currentProtocol is cleared before Completed
        /// is raised. A subscriber can therefore call Transmit or Receive from its Completed
        /// handler and start a new transfer instead of getting false.
        /// </summary>
        private void HandleProtocolComplete(object sender, CompleteEventArgs e) {
            // Every handler starts by copying UsingCRC32 from a ZModem sender into the options.
            // ZModem.UsingCRC32 on this component then reads the inner object's value as of its
            // most recent event.
            if (sender is ZModem) {
                _ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;
            }
            // release this protocol interface's events
            this.ReleaseProtocolEvents((IFileTransferProtocol)sender);
            // release our current protocol instance
            currentProtocol = null;
            this.OnCompleted(e);
        }

        /// <summary>
        /// Unlike the Complete handler, this keeps the inner object and its subscriptions.
        /// InProgress therefore stays true after a fatal error unless Complete follows.
        /// </summary>
        private void HandleProtocolError(object sender, ErrorEventArgs e) {
            if (sender is ZModem) {
                _ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;
            }
            this.OnFatalError(e);
        }

        /// <summary>
        /// Passes progress through unchanged, apart from the CRC write-back, with this component as
        /// the new sender.
        /// </summary>
        private void HandleProtocolProgress(object sender, ProgressEventArgs e) {
            if (sender is ZModem) {
                _ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;
            }
            this.OnProgress(e);
        }

        /// <summary>
        /// Passes the same args instance through, so any value a subscriber sets on it is on the
        /// object the inner protocol supplied.
        /// </summary>
        private void HandleProtocolAllowFileDownload(object sender, AllowFileDownloadEventArgs e) {
            if (sender is ZModem) {
                _ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;
            }
            this.OnAllowFileDownload(e);
        }

        /// <summary>
        /// Inner GetFilenameToDownload is surfaced as FilenameOverride, with the same args
        /// instance, so a subscriber's change is made on the inner object's own args.
        /// </summary>
        private void HandleProtocolGetFilenameToDownload(object sender, GetFilenameToDownloadEventArgs e) {
            if (sender is ZModem) {
                _ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;
            }
            this.OnFilenameOverride(e);
        }

        /// <summary>
        /// Inner NoFiles is surfaced as NoFilesFound.
        /// </summary>
        private void HandleNoFiles(object sender, EventArgs e) {
            if (sender is ZModem) {
                _ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;
            }
            this.OnNoFilesFound(e);
        }

        /// <summary>
        /// Passes TransmitNextFile on with the same args, leaving the choice of what to send next
        /// to the subscribers.
        /// </summary>
        private void HandleTransmitNextFile(object sender, TransmitNextFileEventArgs e) {
            if (sender is ZModem) {
                _ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;
            }
            this.OnTransmitNextFile(e);
        }

        /// <summary>
        /// Raised for each downloaded file. Unlike Complete, it leaves the inner object and its
        /// subscriptions in place.
        /// </summary>
        private void HandleFileDownloaded(object sender, FileDownloadedEventArgs e) {
            if (sender is ZModem) {
                _ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;
            }
            this.OnFileDownloaded(e);
        }
        #endregion

        #region Event members
        /// <summary>
        /// Raised with this component as sender, not the inner object, so subscribers never see the
        /// XModem, YModem or ZModem instance. With no subscribers the event is simply dropped.
        /// </summary>
        protected virtual void OnCompleted(CompleteEventArgs e) {
            if (completedHandler != null) {
                // call the delegate
                completedHandler(this, e);
            }
        }

        protected virtual void OnFatalError(ErrorEventArgs e) {
            if (fatalErrorHandler != null) {
                // call the delegate
                fatalErrorHandler(this, e);
            }
        }

        protected virtual void OnProgress(ProgressEventArgs e) {
            if (progressHandler != null) {
                // call the delegate
                progressHandler(this, e);
            }
        }

        protected virtual void OnAllowFileDownload(AllowFileDownloadEventArgs e) {
            if (allowFileDownloadHandler != null) {
                // call the delegate
                allowFileDownloadHandler(this, e);
            }
        }

        /// <summary>
        /// Public event name is FilenameOverride, although the inner object's event that triggers
        /// it is GetFilenameToDownload.
        /// </summary>
        protected virtual void OnFilenameOverride(GetFilenameToDownloadEventArgs e) {
            if (filenameOverrideHandler != null) {
                // call the delegate
                filenameOverrideHandler(this, e);
            }
        }

        protected virtual void OnNoFilesFound(EventArgs e) {
            if (noFilesFoundHandler != null) {
                // call the delegate
                noFilesFoundHandler(this, e);
            }
        }

        /// <summary>
        /// Subscribers run on whatever thread the inner object raised TransmitNextFile from, since
        /// nothing here switches threads.
        /// </summary>
        protected virtual void OnTransmitNextFile(TransmitNextFileEventArgs e) {
            if (transmitNextFileHandler != null) {
                // call the delegate
                transmitNextFileHandler(this, e);
            }
        }

        protected virtual void OnFileDownloaded(FileDownloadedEventArgs e) {
            if (fileDownloadedHandler != null) {
                // call the delegate
                fileDownloadedHandler(this, e);
            }
        }
        #endregion
        #region ICloneable
        /// <summary>
        /// MemberwiseClone copies every field by reference, including Port, currentProtocol, the
        /// eight subscriber delegates and the Protocol handler fields. The copy therefore shares
        /// the port, any running inner object and the current subscribers, and its Protocol handler
        /// delegates still target the original instance. Later subscriptions on either instance do
        /// not affect the other, because delegates are immutable.
        /// </summary>
        public object Clone() {
            // clone the instance
            Protocol result = (Protocol)this.MemberwiseClone();
            // reassign the reference-type members
            result.Filename = String.Copy(this.Filename);
            // Each option set is replaced with the result of its own Clone, applied through the
            // property setters.
            result.XModem = (XModemOptions)this.XModem.Clone();
            result.YModem = (YModemOptions)this.YModem.Clone();
            result.ZModem = (ZModemOptions)this.ZModem.Clone();
            // return the instance
            return result;
        }
        #endregion

        /// <summary>
        /// Any call through an IDisposable reference, including a using block, lands on this empty
        /// method rather than on the protected Dispose(bool) override.
        /// </summary>
        void IDisposable.Dispose() {
        }
    }
}
