/*
 * Runs one XModem, YModem or ZModem file transfer at a time over an assigned port and re-raises
 * the transfer's events as its own. Transmit and Receive first check the port, then build a new
 * engine of the chosen type, copy the shared and protocol-specific settings onto it, subscribe to
 * its eight events and start it. The currentProtocol field is the shared state: it is set when a
 * transfer starts, blocks a second start, and is cleared only when the engine raises Complete.
 * Cancel and Abort are passed on to the running engine, and each forwarded event also copies the
 * ZModem engine's CRC32 flag back into the ZModem options.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;

namespace DraraTix.TransPort
{
	public class Protocol : TransPortBaseComponent, ICloneable, IDisposable
	{
		#region Protocol Choices

		/// <summary>
		/// The selected value tells CreateProtocolInterface which engine class to build;
		/// TransferProtocol defaults to ZModem.
		/// </summary>
		public enum ProtocolType
		{
			XModem = 0,
			YModem = 1,
			ZModem = 2
		};
		#endregion // Protocol Choices

		#region Design-Time Members
		/// <summary>
		/// Holds the engine of the running transfer. Transmit and Receive set it,
		/// HandleProtocolComplete clears it, and InProgress is derived from it.
		/// </summary>
		private IFileTransferProtocol	currentProtocol = null;
		private System.ComponentModel.Container components = null;
		#endregion // Design-Time Members

		#region Events

		public event CompleteEventHandler		Completed;
		public event ErrorEventHandler			FatalError;
		public event ProgressEventHandler		Progress;
	
		public event AllowFileDownloadEventHandler	AllowFileDownload;
		public event GetFilenameToDownloadEventHandler	FilenameOverride;
		public event FileDownloadedEventHandler		FileDownloaded;

		public event TransmitNextFileEventHandler	TransmitNextFile;
		public event NoFilesEventHandler		NoFilesFound;

		/// <summary>
		/// The delegates are kept in fields so that ReleaseProtocolEvents removes the same
		/// instances that CaptureProtocolEvents added. Each capture overwrites them.
		/// </summary>
		private CompleteEventHandler			ProtocolCompleteHandler;
		private ErrorEventHandler			ProtocolErrorHandler;
		private ProgressEventHandler			ProtocolProgressHandler;
		private AllowFileDownloadEventHandler		ProtocolAllowFileDownloadHandler;
		private GetFilenameToDownloadEventHandler	ProtocolGetFilenameToDownloadHandler;
		private NoFilesEventHandler			ProtocolNoFilesHandler;
		private TransmitNextFileEventHandler		ProtocolTransmitNextFileHandler;
		private FileDownloadedEventHandler		ProtocolFileDownloadedHandler;
		
		#endregion // Events
		
		#region Public Properties
		
		/// <summary>
		/// Stays true from a successful start until the engine raises Complete. An Error event by
		/// itself does not clear it.
		/// </summary>
		public bool InProgress
		{
			get {return currentProtocol != null;}
		}

		private IPort _Port = null;
		[DefaultValue(null)]
		public IPort Port
		{
			get {return _Port;}
			set {_Port = value;}
		}

		private ProtocolType _TransferProtocol = ProtocolType.ZModem;
		[DefaultValue(ProtocolType.ZModem)]
		public ProtocolType TransferProtocol
		{
			get {return _TransferProtocol;}
			set {_TransferProtocol = value;}
		}
		
		private int _ReplyTimeout = 10; // Secs
		[DefaultValue(10)]
		public int ReplyTimeout
		{
			get {return _ReplyTimeout;}
			set {_ReplyTimeout = value;}
		}
		
		private string _Filename = "";
		[DefaultValue("")]
		public string Filename
		{
			get {return _Filename;}
			set {_Filename = value;}
		}
		
		private int _HandshakeTimeout = 10; // Secs
		[DefaultValue(10)]
		public int HandshakeTimeout
		{
			get {return _HandshakeTimeout;}
			set {_HandshakeTimeout = value;}
		}
		
		private int _MaxErrors = 25;
		[DefaultValue(25)]
		public int MaxErrors
		{
			get {return _MaxErrors;}
			set {_MaxErrors = value;}
		}

		/// <summary>
		/// This is read-only to callers. It stays -1 until SetServerIndex assigns it.
		/// </summary>
		private int _ServerIndex = -1;
		public int ServerIndex
		{
			get {return _ServerIndex;}
		}
	
		/// <summary>
		/// The option objects are read only when an engine is built, so their values are copied to
		/// each new engine at the start of every transfer.
		/// </summary>
		private XModemOptions _XModem = new XModemOptions();
		public XModemOptions XModem
		{
			get {return _XModem;}
			set {_XModem = value;}
		}
	
		private YModemOptions _YModem = new YModemOptions();
		public YModemOptions YModem
		{
			get {return _YModem;}
			set {_YModem = value;}
		}
	
		private ZModemOptions _ZModem = new ZModemOptions();
		public ZModemOptions ZModem
		{
			get {return _ZModem;}
			set {_ZModem = value;}
		}	
		#endregion // Public Properties

		#region Constructor/Destructor Code
		public Protocol()
		{
			InitializeComponent();
		}
		
		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		#endregion

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose (disposing);
		}

		void IDisposable.Dispose()
		{
		}
		#endregion // Constructor/Destructor Code

		#region Public Methods

		#region Validations
		/// <summary>
		/// Both Transmit and Receive require this check. A null Port throws
		/// InvalidOperationException and a closed port throws ProtocolException with PortClosed. It
		/// runs before the in-progress test, so a closed port throws even while a transfer is
		/// recorded as running.
		/// </summary>
		private void CheckPort()
		{
			if (Port == null)
				throw new System.InvalidOperationException ("Please associate the Protocol with an IPort.");

			if (!Port.Open)
				throw new ProtocolException (ErrorCodes.PortClosed);
		}
    
		#endregion // Validations

		#region Internal Manual-Settings Calls

		/// <summary>
		/// Copies the settings that all three engines share. It dereferences Port and Port.Log, so
		/// Port must already be assigned, which CheckPort ensures on the Transmit and Receive
		/// paths.
		/// </summary>
		protected void SetGenericProperties (IFileTransferProtocol protocol)
		{
			if (Port.Log.Verbose)
			{
				Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, "SetGenericProprties");
				Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, " CommTimeout={0}", _ReplyTimeout);
				Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, " Filename={0}", _Filename);
				Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, " HandshakeTimeout={0}", _HandshakeTimeout);
				Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, " MaxErrors={0}", _MaxErrors);
				Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, " Port assigned:{0}", (_Port != null));
			}
			// ReplyTimeout becomes the engine's CommTimeout.
			protocol.CommTimeout		= _ReplyTimeout;
			protocol.Filename			= _Filename;
			protocol.HandshakeTimeout	= _HandshakeTimeout ;
			protocol.MaxErrors			= _MaxErrors ;
			protocol.Port				= _Port ;
		}
	
		internal void SetServerIndex (int index)
		{
			_ServerIndex = index;
		}

		internal void SetXModem (XModem X)
		{
			SetGenericProperties (X);
			// The mode is logged here without the Verbose test that the YModem and ZModem setters
			// use.
			Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, "X.Mode={0}", _XModem.Mode);
			X.Mode = _XModem.Mode;
		}

		internal void SetYModem (YModem Y)
		{
			SetGenericProperties (Y);
			if (Port.Log.Verbose)
			{
				Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, "Y.AltReceiveDir={0}", _YModem.ReceiveDirectory);
				Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, "Y.YMode={0}", _YModem.Mode);
				Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, "Y.StripPathsOnReceive={0}", _YModem.StripPathsOnReceive);
				Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, "Y.StipPathsOnTransmit={0}", _YModem.StripPathsOnTransmit);
			}
			Y.AlternateReceiveDir	= _YModem.ReceiveDirectory;
			Y.YMode					= _YModem.Mode;
			Y.StripPathsOnReceive	= _YModem.StripPathsOnReceive;
			Y.StripPathsOnTransmit	= _YModem.StripPathsOnTransmit;
		}

		internal void SetZModem (ZModem Z)
		{
			SetGenericProperties (Z);
			if (Port.Log.Verbose)
			{
				Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, "Z.AltReceiveDir={0}", _ZModem.ReceiveDirectory);
				Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, "Z.AttentionString={0}", _ZModem.AttentionString);
				Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, "Z.FileManagement={0}", _ZModem.FileManagement);
				Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, "Z.ResumeTransfer={0}", _ZModem.ResumeTransfer);
				Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, "Z.StringPathsOnReceive={0}", _ZModem.StripPathsOnReceive);
				Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, "Z.StripPathsOnTransmit={0}", _ZModem.StripPathsOnTransmit);
				Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, "Z.EscapeControlCharacters={0}", _ZModem.EscapeControlCharacters);
				Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, "Z.EscapeEighthBit={0}", false);
				Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, "Z.CRCType={0}", _ZModem.CRCType);
			}
			Z.AlternateReceiveDir	= _ZModem.ReceiveDirectory;
			Z.AttentionString		= _ZModem.AttentionString;
			Z.FileManagement		= _ZModem.FileManagement;
			Z.ResumeTransfer		= _ZModem.ResumeTransfer;
			Z.StripPathsOnReceive	= _ZModem.StripPathsOnReceive;
			Z.StripPathsOnTransmit	= _ZModem.StripPathsOnTransmit;
			Z.EscapeControlCharacters = _ZModem.EscapeControlCharacters;
			// EscapeEighthBit is always set to false and is not taken from the ZModem options.
			Z.EscapeEighthBit		= false;
			Z.CRCType				= _ZModem.CRCType;
		}

		#endregion // Internal Manual-Settings Calls

		#region Event Handler Management
		/// <summary>
		/// Creates new delegates, stores them in the handler fields and subscribes all eight engine
		/// events. It is called once for each engine built, so the fields always belong to the most
		/// recent engine.
		/// </summary>
		protected void CaptureProtocolEvents (IFileTransferProtocol protocol)
		{
			Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, "CaptureProtocolEvents");

			ProtocolCompleteHandler	= new CompleteEventHandler (HandleProtocolComplete);
			ProtocolErrorHandler	= new ErrorEventHandler (HandleProtocolError);
			ProtocolProgressHandler	= new ProgressEventHandler (HandleProtocolProgress);
			ProtocolAllowFileDownloadHandler	= new AllowFileDownloadEventHandler (HandleProtocolAllowFileDownload);
			ProtocolGetFilenameToDownloadHandler	= new GetFilenameToDownloadEventHandler (HandleProtocolGetFilenameToDownload);
			ProtocolNoFilesHandler				= new NoFilesEventHandler (HandleNoFiles);
			ProtocolTransmitNextFileHandler		= new TransmitNextFileEventHandler (HandleTransmitNextFile);
			ProtocolFileDownloadedHandler		= new FileDownloadedEventHandler (HandleFileDownloaded);
			
			protocol.Complete		+= ProtocolCompleteHandler;
			protocol.Error			+= ProtocolErrorHandler;
			protocol.Progress		+= ProtocolProgressHandler;
			protocol.AllowFileDownload	+= ProtocolAllowFileDownloadHandler;
			protocol.GetFilenameToDownload	+= ProtocolGetFilenameToDownloadHandler;
			protocol.NoFiles				+= ProtocolNoFilesHandler;
			protocol.TransmitNextFile		+= ProtocolTransmitNextFileHandler;
			protocol.FileDownloaded			+= ProtocolFileDownloadedHandler;
		}
		
		/// <summary>
		/// Removes the delegates currently stored in the fields. It must be given the engine those
		/// delegates were captured for.
		/// </summary>
		protected void ReleaseProtocolEvents (IFileTransferProtocol protocol)
		{
			Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, "ReleaseProtocolEvents");
			protocol.Complete		-= ProtocolCompleteHandler;
			protocol.Error			-= ProtocolErrorHandler;
			protocol.Progress		-= ProtocolProgressHandler;
			protocol.AllowFileDownload	-= ProtocolAllowFileDownloadHandler;
			protocol.GetFilenameToDownload	-= ProtocolGetFilenameToDownloadHandler;
			protocol.NoFiles				-= ProtocolNoFilesHandler;
			protocol.TransmitNextFile		-= ProtocolTransmitNextFileHandler;
			protocol.FileDownloaded			-= ProtocolFileDownloadedHandler;
		}
		#endregion // Event Handler Management

		#region Interface Spawners

		/// <summary>
		/// Each case builds the engine, configures it and subscribes to it in that order, but does
		/// not start it. An undefined enum value is logged and yields null.
		/// </summary>
		protected IFileTransferProtocol CreateProtocolInterface (ProtocolType typeToCreate)
		{
			switch (typeToCreate)
			{
				case ProtocolType.XModem:
					Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, "Creating XModem interface");
					XModem x	= new XModem();
					SetXModem (x);
					CaptureProtocolEvents (x);
					return x;

				case ProtocolType.YModem:
					Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, "Creating YModem interface");
					YModem y	= new YModem();
					SetYModem (y);
					CaptureProtocolEvents (y);
					return y;

				case ProtocolType.ZModem:
					Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, "Creating ZModem interface");
					ZModem z	= new ZModem();
					SetZModem (z);
					CaptureProtocolEvents (z);
					return z;

				default:
					Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, "No protocol interface created ({0})", typeToCreate);
					return null;
			}

		}
		#endregion // Interface Spawners

		#region Operations
		/// <summary>
		/// Returns false and starts nothing while a transfer is recorded as running. Otherwise it
		/// returns the new engine's Transmit result. For example, a second Transmit issued before
		/// Complete arrives returns false.
		/// </summary>
		public bool Transmit()
		{
			CheckPort();
			Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, "Protocol.Transmit()");
			if (currentProtocol != null)
				return false;
			
			currentProtocol	= CreateProtocolInterface (_TransferProtocol);
			return currentProtocol.Transmit();
		}

		/// <summary>
		/// Works the same way as Transmit, but starts the engine's Receive.
		/// </summary>
		public bool Receive()
		{
			CheckPort();
			Port.Log.AddDebugEntry (DebugLogType.Protocol, DebugLogSubType.Verbose, "Protocol.Receive()");
			if (currentProtocol != null)
				return false;
			
			currentProtocol	= CreateProtocolInterface (_TransferProtocol);
			return currentProtocol.Receive();
		}

		/// <summary>
		/// Returns true only when a transfer was running and Cancel was passed on to it. This
		/// method does not clear currentProtocol; that happens when the engine raises Complete.
		/// </summary>
		public bool Cancel()
		{
			if (currentProtocol != null)
			{
				currentProtocol.Cancel();
				return true;
			}

			return false;
		}

		/// <summary>
		/// Does nothing when no transfer is running.
		/// </summary>
		public void Abort()
		{
			if (currentProtocol != null)
				currentProtocol.Abort();
		}

		#endregion // Operations

		#endregion // Public Methods

		#region Event Handlers
		private void HandleProtocolComplete (object sender, CompleteEventArgs e)
		{
			// Every handler repeats this step so that ZModem.UsingCRC32 reflects the engine's
			// latest state.
			if (sender is ZModem)
				_ZModem.UsingCRC32	= ((ZModem)sender).UsingCRC32;

			// Unhooking and clearing currentProtocol happen before Completed is raised. A
			// Completed subscriber therefore sees InProgress as false and can start another
			// transfer.
			ReleaseProtocolEvents ((IFileTransferProtocol)sender);
			currentProtocol = null;
			OnCompleted (e);
		}

		/// <summary>
		/// Forwards the error without unhooking the engine or clearing currentProtocol.
		/// </summary>
		private void HandleProtocolError (object sender, ErrorEventArgs e)
		{
			if (sender is ZModem)
				_ZModem.UsingCRC32	= ((ZModem)sender).UsingCRC32;
			
			OnFatalError (e);
		}

		private void HandleProtocolProgress (object sender, ProgressEventArgs e)
		{
			if (sender is ZModem)
				_ZModem.UsingCRC32	= ((ZModem)sender).UsingCRC32;

			OnProgress (e);
		}

		private void HandleProtocolAllowFileDownload (object sender, AllowFileDownloadEventArgs e)
		{
			if (sender is ZModem)
				_ZModem.UsingCRC32	= ((ZModem)sender).UsingCRC32;

			OnAllowFileDownload (e);
		}

		private void HandleProtocolGetFilenameToDownload (object sender, GetFilenameToDownloadEventArgs e)
		{
			if (sender is ZModem)
				_ZModem.UsingCRC32	= ((ZModem)sender).UsingCRC32;

			OnFilenameOverride (e);
		}

		private void HandleNoFiles (object sender, EventArgs e)
		{
			if (sender is ZModem)
				_ZModem.UsingCRC32	= ((ZModem)sender).UsingCRC32;

			OnNoFilesFound (e);
		}

		private void HandleTransmitNextFile (object sender, TransmitNextFileEventArgs e)
		{
			if (sender is ZModem)
				_ZModem.UsingCRC32	= ((ZModem)sender).UsingCRC32;

			OnTransmitNextFile (e);
		}

		private void HandleFileDownloaded (object sender, FileDownloadedEventArgs e)
		{
			if (sender is ZModem)
				_ZModem.UsingCRC32	= ((ZModem)sender).UsingCRC32;

			OnFileDownloaded (e);
		}

		#endregion // Event Handlers

		#region Event Firings
		/// <summary>
		/// The On methods are virtual so subclasses can intercept them. They raise each event with
		/// this component as sender instead of the engine, and nothing happens when there are no
		/// subscribers.
		/// </summary>
		protected virtual void OnCompleted (CompleteEventArgs e)
		{
			if (Completed != null)
				Completed (this, e);
		}

		protected virtual void OnFatalError (ErrorEventArgs e)
		{
			if (FatalError != null)
				FatalError (this, e);
		}

		protected virtual void OnProgress (ProgressEventArgs e)
		{
			if (Progress != null)
				Progress (this, e);
		}

		protected virtual void OnAllowFileDownload (AllowFileDownloadEventArgs e)
		{
			if (AllowFileDownload != null)
				AllowFileDownload (this, e);
		}

		protected virtual void OnFilenameOverride (GetFilenameToDownloadEventArgs e)
		{
			if (FilenameOverride != null)
				FilenameOverride (this, e);
		}

		protected virtual void OnNoFilesFound (EventArgs e)
		{
			if (NoFilesFound != null)
				NoFilesFound (this, e);
		}

		protected virtual void OnTransmitNextFile (TransmitNextFileEventArgs e)
		{
			if (TransmitNextFile != null)
				TransmitNextFile (this, e);
		}

		protected virtual void OnFileDownloaded (FileDownloadedEventArgs e)
		{
			if (FileDownloaded != null)
				FileDownloaded (this, e);
		}

		#endregion // Event Firings
		
		#region ICloneable Members
		/// <summary>
		/// MemberwiseClone makes a shallow copy. The filename and the three option objects are then
		/// replaced with copies so that editing the clone's options leaves the original unchanged,
		/// while the Port reference stays shared. The new modifier hides any inherited Clone.
		/// </summary>
		public new object Clone()
		{
			Protocol newclone = (Protocol)MemberwiseClone();
			newclone.Filename = String.Copy (this.Filename);
			newclone.XModem = (XModemOptions)this.XModem.Clone();
			newclone.YModem = (YModemOptions)this.YModem.Clone();
			newclone.ZModem = (ZModemOptions)this.ZModem.Clone();

			return newclone;
		}
		#endregion // ICloneable Members
	}
}
