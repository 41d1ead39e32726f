/*
 * Wraps three file transfer engines behind one component. The caller sets the port, timeouts, file
 * name and per-protocol option objects, then calls Transmit or Receive. Each call checks the port,
 * builds a new engine for the selected protocol type, copies the settings onto it, subscribes
 * private handlers to its events and runs it as a blocking call. Every engine event is re-raised
 * through the component's own public events with this component as sender, and a ZModem engine's
 * CRC32 state is copied back into the ZModem options on each one. The engine is held until its
 * Complete event, so only one transfer runs per instance at a time.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.IO;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Summary description for Protocol.
	/// </summary>
	[Designer("DraraTix.TransPort.Design.ProtocolEditor, TransPort.Design, Version=3.0.0.0, PublicKeyToken=4bc5eb9a373f42a1")]
	[ToolboxItem(true)]
	[ToolboxBitmap(typeof(DraraTix.TransPort.Protocol))]
	[DefaultEvent("ProtocolComplete"), Browsable(true)]
	[Serializable()]
	public class Protocol : DraraTix.TransPort.TransPortBaseComponent, ICloneable, IDisposable
	{
		/// <summary>
		/// This enum defines the supported protocols.
		/// </summary>
		public enum ProtocolType
		{
			/// <summary>
			/// XModem protocol.
			/// </summary>
			XModem,
			/// <summary>
			/// YModem protocol.
			/// </summary>
			YModem,
			/// <summary>
			/// ZModem protocol.
			/// </summary>
			ZModem
		}


		/// <summary>
		/// Engine of the running transfer. Transmit and Receive set it, and only
		/// HandleProtocolComplete clears it, so a non-null value is what InProgress reports and
		/// what makes a second Transmit or Receive return false.
		/// </summary>
		private IFileTransferProtocol currentProtocol		= null;
		/// <summary>
		/// Created by InitializeComponent; nothing in this class adds to it or reads it.
		/// </summary>
		private System.ComponentModel.Container components	= null;

		/// <summary>
		/// These delegates are created anew by each CaptureProtocolEvents call and are the same
		/// instances ReleaseProtocolEvents later removes, so they always refer to the most recently
		/// subscribed engine.
		/// </summary>
		private DraraTix.TransPort.CompleteEventHandler ProtocolCompleteHandler					= null;
		private DraraTix.TransPort.ErrorEventHandler ProtocolErrorHandler						= null;
		private DraraTix.TransPort.ProgressEventHandler ProtocolProgressHandler					= null;
		private DraraTix.TransPort.AllowFileDownloadEventHandler ProtocolAllowFileDownloadHandler= null;
		private DraraTix.TransPort.GetFilenameToDownloadEventHandler ProtocolGetFilenameToDownloadHandler = null;
		private DraraTix.TransPort.NoFilesEventHandler ProtocolNoFilesHandler					= null;
		private DraraTix.TransPort.TransmitNextFileEventHandler ProtocolTransmitNextFileHandler	= null;
		private DraraTix.TransPort.FileDownloadedEventHandler ProtocolFileDownloadedHandler		= null;

		/// <summary>
		/// Matches the DefaultValue attribute on TransferProtocol, so designer serialization omits
		/// the property while it stays ZModem.
		/// </summary>
		private ProtocolType _TransferProtocol = ProtocolType.ZModem;

		private IPort _Port					= null;
		/// <summary>
		/// Despite its name, this value is copied to the engine's CommTimeout property, not to a
		/// property called ReplyTimeout.
		/// </summary>
		private int   _ReplyTimeout			= 10;
		private string _Filename			= "";
		private int _HandshakeTimeout		= 10;
		/// <summary>
		/// With the defaults, an engine starts with CommTimeout 10, HandshakeTimeout 10 and
		/// MaxErrors 25.
		/// </summary>
		private int _MaxErrors				= 25;
		/// <summary>
		/// Stays -1 until the internal SetServerIndex is called, because the public property has no
		/// setter.
		/// </summary>
		private int _ServerIndex			= -1;
		
		/// <summary>
		/// The option objects are created up front, so the Set*Modem methods find them even if the
		/// caller never touches them. They are read only when an engine is created, so edits made
		/// after Transmit or Receive has started do not reach the running engine.
		/// </summary>
		private XModemOptions _XModem		= new XModemOptions();
		private YModemOptions _YModem		= new YModemOptions();
		private ZModemOptions _ZModem		= new ZModemOptions();


		/// <summary>
		/// Constructor for use without a container; the caller owns the component's lifetime.
		/// </summary>
		public Protocol()
		{
			InitializeComponent();
		}


		/// <summary>
		/// Initializes a new instance of the <see cref="Protocol" /> class.
		/// </summary>
		public Protocol(IContainer container)
		{
			// Registers with the container first, so disposing the container also disposes this
			// component. A null container throws here before any setup runs.
			container.Add(this);
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose(disposing);
		}

		/// <summary>
		/// At design time, once the component is sited and no port is set, it asks Misc.FindPort to
		/// pick one from the site's container, so a component dropped onto a form is wired up
		/// without manual assignment.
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
				// base.Site is assigned before this test because DesignMode is derived from the
				// site. Checking it first would always see the old site.
				if (base.Site != null && base.DesignMode)
				{
					if (this.Port == null)
					{
						// Runs only when Port is still null, so a port already chosen in the
						// designer is never replaced.
						this.Port = Misc.FindPort(this.Site.Container);
					}
				}
			}
		}

		/// <summary>
		/// Occurs when the file transfer is complete.
		/// </summary>
		[Category("Action"), Description("Occurs when the file transfer is complete.")]
		public event DraraTix.TransPort.CompleteEventHandler Completed;

		/// <summary>
		/// Occurs when a file transfer is terminated due to error.
		/// </summary>
		[Category("Action"), Description("Occurs when a file transfer is terminated due to error.")]
		public event DraraTix.TransPort.ErrorEventHandler FatalError;

		/// <summary>
		/// Occurs periodically during a transfer.
		/// </summary>
		[Category("Action"), Description("Occurs periodically during a transfer.")]
		public event ProgressEventHandler Progress;

		/// <summary>
		/// Occurs when the receiver is about to receive a file.
		/// </summary>
		[Category("Receive"), Description("Occurs when the receiver is about to receive a file.")]
		public event AllowFileDownloadEventHandler AllowFileDownload;

		/// <summary>
		/// Occurs just before ZModem performs file management.
		/// </summary>
		[Category("Receive"), Description("Occurs just before ZModem performs file management.")]
		public event GetFilenameToDownloadEventHandler FilenameOverride;

		/// <summary>
		/// Occurs when the receiver has downloaded a file.
		/// </summary>
		[Category("Receive"), Description("Occurs when the receiver has downloaded a file.")]
		public event FileDownloadedEventHandler FileDownloaded;

		/// <summary>
		/// Occurs when the transmitter is about to transmit a file.
		/// </summary>
		[Category("Transmit"), Description("Occurs when the transmitter is about to transmit a file.")]
		public event TransmitNextFileEventHandler TransmitNextFile;

		/// <summary>
		/// Occurs when protocols that support multiple file transfers do not have any files to transfer.
		/// </summary>
		[Category("Transmit"), Description("Occurs when protocols that support multiple file transfers do not have any files to transfer.")]
		public event NoFilesEventHandler NoFilesFound;

		/// <summary>
		/// Returns true if a send/receive is in-progress.
		/// </summary>
		[Browsable(false)]
		public bool InProgress
		{
			get
			{
				// True from the moment an engine is created until that engine raises Complete. An
				// Error event alone leaves this true.
				return !(this.currentProtocol == null);
			}
		}

		/// <summary>
		/// Gets or sets the port to use for the transfer.
		/// </summary>
		
		[Category("Protocol")]
		[Description("Gets or sets the port to use for the transfer.")]
		[Browsable(true), DefaultValue(null)]
		public IPort Port
		{
			get
			{
				return _Port;
			}
			set
			{
				// There is no validation here. The engine receives its port reference when it is
				// created, so changing Port mid-transfer does not affect the running engine.
				_Port = value;
			}
		}

		/// <summary>
		/// Gets or sets the type of protocol to use.
		/// </summary>
		[Category("Protocol")]
		[Description("Gets or sets the type of protocol to use.")]
		[Browsable(true), DefaultValue(ProtocolType.ZModem)]
		public ProtocolType TransferProtocol
		{
			get
			{
				return _TransferProtocol;
			}
			set
			{
				// Read only by Transmit and Receive when they build the next engine.
				_TransferProtocol = value;
			}
		}

		/// <summary>
		/// Gets or sets the reply timeout.
		/// </summary>
		[Category("Protocol")]
		[Description("Gets or sets the reply timeout.")]
		[Browsable(true), DefaultValue(10)]
		public int ReplyTimeout
		{
			get
			{
				return _ReplyTimeout;
			}
			set
			{
				// No range check is made; the value goes unchanged to the engine's CommTimeout.
				_ReplyTimeout = value;
			}
		}

		/// <summary>
		/// Gets or sets the file name used for sending and receiving files.
		/// </summary>
		[Category("Protocol")]
		[Description("Gets or sets the file name used for sending and receiving files.")]
		[Browsable(true), DefaultValue("")]
		public string Filename
		{
			get
			{
				return _Filename;
			}
			set
			{
				_Filename = value;
			}
		}

		/// <summary>
		/// Gets or sets the handshake timeout in seconds.
		/// </summary>
		[Category("Protocol")]
		[Description("Gets or sets the handshake timeout in seconds.")]
		[Browsable(true), DefaultValue(10)]
		public int HandshakeTimeout
		{
			get
			{
				return _HandshakeTimeout;
			}
			set
			{
				_HandshakeTimeout = value;
			}
		}

		/// <summary>
		/// Gets or sets the maximum number of transmission errors before the transfer aborts.
		/// </summary>
		[Category("Protocol")]
		[Description("Gets or sets the maximum number of transmission errors before the transfer aborts.")]
		[Browsable(true), DefaultValue(25)]
		public int MaxErrors
		{
			get
			{
				return _MaxErrors;
			}
			set
			{
				// No range check is made; the value goes unchanged to the engine's MaxErrors.
				_MaxErrors = value;
			}
		}

		/// <summary>
		/// Read-only to callers; the internal SetServerIndex is the only writer in this class.
		/// </summary>
		[Browsable(false)]
		public int ServerIndex
		{
			get
			{
				return _ServerIndex;
			}
		}

		/// <summary>
		/// Controls XModem specific options.
		/// </summary>
		[Category("Protocol")]
		[Browsable(true)]
		[TypeConverter("DraraTix.TransPort.Design.XModemOptionsConverter, TransPort.Design, Version=3.0.0.0, PublicKeyToken=4bc5eb9a373f42a1")]
		[Editor("DraraTix.TransPort.Design.XModemEditor, TransPort.Design, Version=3.0.0.0, PublicKeyToken=4bc5eb9a373f42a1", typeof(System.Drawing.Design.UITypeEditor))]
		[Description("Controls XModem specific options.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[RefreshProperties(RefreshProperties.All)]
		public XModemOptions XModem
		{
			get
			{
				return _XModem;
			}
			set
			{
				// A null assigned here causes a NullReferenceException in SetXModem at the next
				// XModem transfer, and in Clone.
				_XModem = value;
			}
		}

		/// <summary>
		/// Controls YModem specific options.
		/// </summary>
		[Category("Protocol")]
		[Description("Controls YModem specific options.")]
		[Browsable(true)]
		[TypeConverter("DraraTix.TransPort.Design.YModemOptionsConverter, TransPort.Design, Version=3.0.0.0, PublicKeyToken=4bc5eb9a373f42a1")]
		[Editor("DraraTix.TransPort.Design.YModemEditor, TransPort.Design, Version=3.0.0.0, PublicKeyToken=4bc5eb9a373f42a1", typeof(System.Drawing.Design.UITypeEditor))]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[RefreshProperties(RefreshProperties.All)]
		public YModemOptions YModem
		{
			get
			{
				return _YModem;
			}
			set
			{
				_YModem = value;
			}
		}

		/// <summary>
		/// Controls ZModem specific options.
		/// </summary>
		[Category("Protocol")]
		[Description("Controls ZModem specific options.")]
		[Browsable(true)]
		[TypeConverter("DraraTix.TransPort.Design.ZModemOptionsConverter, TransPort.Design, Version=3.0.0.0, PublicKeyToken=4bc5eb9a373f42a1")]
		[Editor("DraraTix.TransPort.Design.ZModemEditor, TransPort.Design, Version=3.0.0.0, PublicKeyToken=4bc5eb9a373f42a1", typeof(System.Drawing.Design.UITypeEditor))]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[RefreshProperties(RefreshProperties.All)]
		public ZModemOptions ZModem
		{
			get
			{
				return _ZModem;
			}
			set
			{
				_ZModem = value;
			}
		}


		/// <summary>
		/// Separates two failures. No port raises InvalidOperationException, while a port that
		/// exists but is not open raises ProtocolException with PortClosed. Transmit and Receive
		/// call this before anything else because the logging that follows dereferences Port.
		/// </summary>
		private void CheckPort()
		{
			if (this.Port == null)
			{
				throw new System.InvalidOperationException("Please associate the Protocol with an IPort.");
			}
			if (!this.Port.Open)
			{
				throw new ProtocolException(ErrorCodes.PortClosed);
			}
		}

		/// <summary>
		/// Sets the properties common in all ProtocolInterfaces.
		/// </summary>
		protected void SetGenericProperties(IFileTransferProtocol protocol)
		{
			// Port is cast to ILoggable to reach its log. A port that does not implement ILoggable
			// throws InvalidCastException here, before any settings are copied.
			if (((ILoggable)this.Port).Log.Verbose)
			{
				((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
						DebugLogSubType.Verbose,
						"SetGenericProprties");

				((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
						DebugLogSubType.Verbose,
						" CommTimeout={0}", this._ReplyTimeout);

				((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
						DebugLogSubType.Verbose,
						" Filename={0}", this._Filename);
			
				((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
						DebugLogSubType.Verbose,
						" HandshakeTimeout={0}", this._HandshakeTimeout);

				((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
						DebugLogSubType.Verbose,
						" MaxErrors={0}", this._MaxErrors);

				((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
						DebugLogSubType.Verbose,
						" Port assigned:{0}",(this._Port != null));
			}

			// The engine gets the shared settings by value and the same port reference. With
			// defaults this sets CommTimeout 10, Filename "", HandshakeTimeout 10 and MaxErrors
			// 25.
			protocol.CommTimeout = this._ReplyTimeout;
			protocol.Filename = this._Filename;
			protocol.HandshakeTimeout = this._HandshakeTimeout;
			protocol.MaxErrors = this._MaxErrors;
			protocol.Port = this._Port;
		}

		internal void SetServerIndex(int index)
		{
			// No range check is made, so any integer, including -1, is stored.
			_ServerIndex = index;
		}
		
		internal void SetXModem(XModem X)
		{
			// Shared settings are copied first, then the single XModem-specific Mode. This log
			// entry is written whether or not verbose logging is on.
			SetGenericProperties(X);
			((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
						DebugLogSubType.Verbose,
						"X.Mode={0}"	, this._XModem.Mode);
			
			X.Mode = this._XModem.Mode;
		}

		internal void SetYModem(YModem Y)
		{
			SetGenericProperties(Y);
			if (((ILoggable)this.Port).Log.Verbose)
			{
				((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
						DebugLogSubType.Verbose,
						"Y.AltReceiveDir={0}", this._YModem.ReceiveDirectory);
			
				((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
						DebugLogSubType.Verbose,
						"Y.YMode={0}", this._YModem.Mode);
			
				((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
						DebugLogSubType.Verbose,
						"Y.StripPathsOnReceive={0}", this._YModem.StripPathsOnReceive);

			
				((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
						DebugLogSubType.Verbose,
						"Y.StipPathsOnTransmit={0}", this._YModem.StripPathsOnTransmit);
			}

			// The option named ReceiveDirectory maps to the engine's AlternateReceiveDir, and Mode
			// maps to YMode.
			Y.AlternateReceiveDir = this._YModem.ReceiveDirectory;
			Y.YMode = this._YModem.Mode;
			Y.StripPathsOnReceive = this._YModem.StripPathsOnReceive;
			Y.StripPathsOnTransmit = this._YModem.StripPathsOnTransmit;
		}

		internal void SetZModem(ZModem Z)
		{
			SetGenericProperties(Z);
			// The verbose block only logs values; the assignments below run in either case.
			if (((ILoggable)this.Port).Log.Verbose)
			{
				((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
						DebugLogSubType.Verbose,
						"Z.AltReceiveDir={0}", this._ZModem.ReceiveDirectory);
			
				((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
						DebugLogSubType.Verbose,
						"Z.AttentionString={0}", this._ZModem.AttentionString);
			
				((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
						DebugLogSubType.Verbose,
						"Z.FileManagement={0}", this._ZModem.FileManagement);
			
				((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
						DebugLogSubType.Verbose,
						"Z.ResumeTransfer={0}", this._ZModem.ResumeTransfer);
			
				((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
						DebugLogSubType.Verbose,
						"Z.StringPathsOnReceive={0}", this._ZModem.StripPathsOnReceive);
			
				((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
						DebugLogSubType.Verbose,
						"Z.StripPathsOnTransmit={0}", this._ZModem.StripPathsOnTransmit);
			
				((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
						DebugLogSubType.Verbose,
						"Z.EscapeControlCharacters={0}", this._ZModem.EscapeControlCharacters);
			
				((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
						DebugLogSubType.Verbose,
						"Z.EscapeEighthBit={0}", false);
			
				((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
						DebugLogSubType.Verbose,
						"Z.CRCType={0}", this._ZModem.CRCType);
			}

			// Each ZModem option is copied across except EscapeEighthBit, which is fixed at false
			// below regardless of the options object. The log entry above reports that same
			// constant.
			Z.AlternateReceiveDir = this._ZModem.ReceiveDirectory;
			Z.AttentionString = this._ZModem.AttentionString;
			Z.FileManagement = this._ZModem.FileManagement;
			Z.ResumeTransfer = this._ZModem.ResumeTransfer;
			Z.StripPathsOnReceive = this._ZModem.StripPathsOnReceive;
			Z.StripPathsOnTransmit = this._ZModem.StripPathsOnTransmit;
			Z.EscapeControlCharacters = this._ZModem.EscapeControlCharacters;
			Z.EscapeEighthBit = false;
			Z.CRCType = this._ZModem.CRCType;
		}

		/// <summary>
		/// Sets up the events pumped out by the IFileTransferProtocol.
		/// </summary>
		protected void CaptureProtocolEvents(IFileTransferProtocol protocol)
		{
			((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
					DebugLogSubType.Verbose,
					"CaptureProtocolEvents");

			// Fresh delegates are built for every engine, overwriting the fields. Releasing an
			// earlier engine after another capture therefore uses the newer delegates.
			ProtocolCompleteHandler = new CompleteEventHandler(this.HandleProtocolComplete);
			ProtocolErrorHandler = new ErrorEventHandler(this.HandleProtocolError);
			ProtocolProgressHandler = new ProgressEventHandler(this.HandleProtocolProgress);
			ProtocolAllowFileDownloadHandler = new AllowFileDownloadEventHandler(this.HandleProtocolAllowFileDownload);
			ProtocolGetFilenameToDownloadHandler = new GetFilenameToDownloadEventHandler(this.HandleProtocolGetFilenameToDownload);
			ProtocolNoFilesHandler = new NoFilesEventHandler(this.HandleNoFiles);
			ProtocolTransmitNextFileHandler = new TransmitNextFileEventHandler(this.HandleTransmitNextFile);
			ProtocolFileDownloadedHandler = new FileDownloadedEventHandler(this.HandleFileDownloaded);

			// Subscribed before the engine is returned and started, so events raised at the very
			// start of Transmit or Receive already reach the handlers.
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
		/// Removes the events pumped out by the IFileTransferProtocol.
		/// </summary>
		protected void ReleaseProtocolEvents(IFileTransferProtocol protocol)
		{
			((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
					DebugLogSubType.Verbose,
					"ReleaseProtocolEvents");

			// Must be given the engine that was last captured, because the delegates removed are
			// the ones currently held in the fields.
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
		/// Creates the necessary object based on the specified enum.
		/// </summary>
		protected IFileTransferProtocol CreateProtocolInterface(ProtocolType typeToCreate)
		{
			// Every case follows the same order: construct, copy settings, subscribe events,
			// return. The default branch returns null and subscribes nothing.
			switch(typeToCreate)
			{
				case ProtocolType.XModem:
					((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
							DebugLogSubType.Verbose,
							"Creating XModem interface");

					XModem myXModem = new XModem();
					this.SetXModem(myXModem);
					CaptureProtocolEvents(myXModem);
					return myXModem;
					
				case ProtocolType.YModem:
					((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
							DebugLogSubType.Verbose,
							"Creating YModem interface");

					YModem myYModem = new YModem();
					this.SetYModem(myYModem);
					CaptureProtocolEvents(myYModem);
					return myYModem;
					
				case ProtocolType.ZModem:
					((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
							DebugLogSubType.Verbose,
							"Creating ZModem interface");
					
					ZModem myZModem = new ZModem();
					this.SetZModem(myZModem);
					CaptureProtocolEvents(myZModem);
					return myZModem;
					
				default:
					((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
							DebugLogSubType.Verbose,
							"No protocol interface created ({0})", typeToCreate);
					return null;
			}
		}

		/// <summary>
		/// Starts to transmit the specified file. (Blocking).
		/// </summary>
		public bool Transmit()
		{
			// CheckPort runs before the busy check, so a missing or closed port throws even while
			// another transfer is in progress.
			CheckPort();
			((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
				DebugLogSubType.Verbose,"Protocol.Transmit()");
			if (this.currentProtocol != null)
			{
				// A second call while an engine exists returns false and starts nothing.
				return false;
			}

			currentProtocol = CreateProtocolInterface(this._TransferProtocol);
			

			// Blocks until the engine finishes. If the engine raises Complete before returning,
			// currentProtocol is already null by the time this value comes back.
			return currentProtocol.Transmit();

		}

		/// <summary>
		/// Starts to receive a file(s) (Blocking).
		/// </summary>
		public bool Receive()
		{
			CheckPort();
			((ILoggable)this.Port).Log.AddDebugEntry(DebugLogType.Protocol,
					DebugLogSubType.Verbose,"Protocol.Receive()");
			if (this.currentProtocol != null)
			{
				return false;
			}

			currentProtocol = CreateProtocolInterface(this._TransferProtocol);
			

			// Same flow as Transmit, but the engine waits for incoming files instead of sending.
			return currentProtocol.Receive();
		}

		/// <summary>
		/// Stops a file transfer.
		/// </summary>
		public bool Cancel()
		{
			// Returns true whenever an engine exists. The result says a cancel was requested, not
			// that it succeeded. The engine stays in currentProtocol until it raises Complete.
			if (this.currentProtocol != null)
			{
				this.currentProtocol.Cancel();
				return true;
			}

			return false;
		}

		/// <summary>
		/// Terminates a file transfer immediately without sending a cancel request.
		/// </summary>
		public void Abort()
		{
			if (this.currentProtocol != null)
			{
				// Gives no result and does not clear currentProtocol; that still waits for the
				// engine's Complete event.
				this.currentProtocol.Abort();
			}
		}

		/// <summary>
		/// Handles the protocol interface complete event.
		/// </summary>
		private void HandleProtocolComplete(object sender, CompleteEventArgs e)
		{	
			// Every handler copies UsingCRC32 from a ZModem sender into the options, so the
			// options object shows the CRC mode the link is using. Senders of any other engine
			// type skip this step.
			if (sender is ZModem)
			{
				this._ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;
			}

			// The handlers are released and the slot cleared before Completed is raised. A
			// Completed subscriber therefore sees InProgress as false and can start the next
			// Transmit or Receive.
			this.ReleaseProtocolEvents((IFileTransferProtocol)sender);
			this.currentProtocol = null;

			this.OnCompleted(e);
		}

		/// <summary>
		/// Handles the protocol interface error event.
		/// </summary>
		private void HandleProtocolError(object sender, ErrorEventArgs e)
		{
			if (sender is ZModem)
			{
				this._ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;
			}

			// Unlike Complete, this handler keeps its subscriptions and currentProtocol, so the
			// instance stays busy until a Complete event follows.
			this.OnFatalError(e);
		}

		/// <summary>
		/// Handles the protocol interface progress event.
		/// </summary>
		private void HandleProtocolProgress(object sender, ProgressEventArgs e)
		{
			if (sender is ZModem)
			{
				this._ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;
			}

			this.OnProgress(e);
		}

		/// <summary>
		/// Handles the protocol interface allow file download event.
		/// </summary>
		private void HandleProtocolAllowFileDownload(object sender, AllowFileDownloadEventArgs e)
		{
			if (sender is ZModem)
			{
				this._ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;
			}

			// The event args object is passed through unchanged, so any decision a subscriber
			// writes into it reaches the engine.
			this.OnAllowFileDownload(e);
		}

		/// <summary>
		/// Handles the protocol interface get filename to download event.
		/// </summary>
		private void HandleProtocolGetFilenameToDownload(object sender, GetFilenameToDownloadEventArgs e)
		{
			if (sender is ZModem)
			{
				this._ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;
			}

			// The same args instance goes to FilenameOverride subscribers, so a name they set is
			// visible to the engine after the call.
			this.OnFilenameOverride(e);
		}

		/// <summary>
		/// Handles the protocol interface no files event.
		/// </summary>
		private void HandleNoFiles(object sender, EventArgs e)
		{
			if (sender is ZModem)
			{
				this._ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;
			}

			this.OnNoFilesFound(e);
		}

		/// <summary>
		/// Handles the protocol interface transmit next file event.
		/// </summary>
		private void HandleTransmitNextFile(object sender, TransmitNextFileEventArgs e)
		{
			if (sender is ZModem)
			{
				this._ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;
			}

			this.OnTransmitNextFile(e);
		}

		/// <summary>
		/// Handles the protocol interface file downloaded event.
		/// </summary>
		private void HandleFileDownloaded(object sender, FileDownloadedEventArgs e)
		{
			if (sender is ZModem)
			{
				this._ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;
			}

			this.OnFileDownloaded(e);
		}

		/// <summary>
		/// Each On* method is virtual so a subclass can intercept events. Each one raises its event
		/// with this component as sender in place of the engine, and does nothing when there are no
		/// subscribers.
		/// </summary>
		protected virtual void OnCompleted(CompleteEventArgs e)
		{
			if (this.Completed != null)
			{
				this.Completed(this, e);
			}
		}


		protected virtual void OnFatalError(ErrorEventArgs e)
		{
			if(this.FatalError != null)
			{
				this.FatalError(this, e);
			}
		}

		protected virtual void OnProgress(ProgressEventArgs e)
		{
			if (this.Progress != null)
			{
				this.Progress(this, e);
			}
		}

		protected virtual void OnAllowFileDownload(AllowFileDownloadEventArgs e)
		{
			if (this.AllowFileDownload != null)
			{
				this.AllowFileDownload(this, e);
			}
		}

		protected virtual void OnFilenameOverride(GetFilenameToDownloadEventArgs e)
		{
			if (this.FilenameOverride != null)
			{
				this.FilenameOverride(this, e);
			}
		}

		protected virtual void OnNoFilesFound(EventArgs e)
		{
			if (this.NoFilesFound != null)
			{
				this.NoFilesFound(this, e);
			}
		}

		protected virtual void OnTransmitNextFile(TransmitNextFileEventArgs e)
		{
			if (this.TransmitNextFile != null)
			{
				this.TransmitNextFile(this, e);
			}
		}

		protected virtual void OnFileDownloaded(FileDownloadedEventArgs e)
		{
			if (this.FileDownloaded != null)
			{
				this.FileDownloaded(this, e);
			}
		}

		/// <summary>
		/// Clones the Protocol
		/// </summary>
		public object Clone()
		{
			// MemberwiseClone copies every field, including the port reference, currentProtocol,
			// the handler fields and the event subscriber lists. Only Filename and the three
			// option objects are then replaced by copies, so the clone shares the port and
			// subscribers with the original.
			Protocol clone = (Protocol)this.MemberwiseClone();

			// String.Copy creates a separate string instance. A null Filename throws
			// ArgumentNullException here.
			clone.Filename = String.Copy(this.Filename);
			// Each options object is replaced with the result of its own Clone, so edits to the
			// clone's options do not go through the reference it shares with the original.
			clone.XModem = (XModemOptions)this.XModem.Clone();
			clone.YModem = (YModemOptions)this.YModem.Clone();
			clone.ZModem = (ZModemOptions)this.ZModem.Clone();

			return clone;
		}

		void IDisposable.Dispose()
		{
		}
	}

}
