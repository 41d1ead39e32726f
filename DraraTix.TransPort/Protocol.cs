using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Runtime.CompilerServices;
using DraraTix.TransPort;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Protocol object.
	/// Creating an instance of this component allows you to perform X/Y/ZMODEM transfers over an IPort.
	/// The designer allows you to define options and they are used when transferring using designer actions.
	/// </summary>
	[Serializable]
	[ToolboxItemFilter( "System.CF.Windows.Forms", ToolboxItemFilterType.Custom )]
	[Designer( typeof( DraraTix.TransPort.Design.ProtocolEditor ) )]
	[DefaultEvent( "ProtocolComplete")]
	public class Protocol : TransPortBaseComponent, ICloneable, IDisposable
	{
		/// <summary>
		/// Provides a list of ProtocolTypes
		/// </summary>
		public enum ProtocolType { XModem, YModem, ZModem };

		// these are private to allow for subclassers to basically 
		// reimplement the event syntax - they are protected via publicly
		// exposed accessors since inheritors can call the event stub but this
		// avoids the pubic stucture/intellisense issues
		// Basically in a sublcass you can do
		//		protected override OnFilenameOverride( GetFilenameToDownloadEventArgs e ) {
		// and send logging events, inspect args, etc...
		[NonSerialized]
		private CompleteEventHandler			ProtocolCompleted;
		[NonSerialized]
		private ErrorEventHandler				ProtocolFatalError;
		[NonSerialized]
		private ProgressEventHandler			ProtocolProgress;
		[NonSerialized]
		private AllowFileDownloadEventHandler	ProtocolAllowFileDownload;
		[NonSerialized]
		private GetFilenameToDownloadEventHandler	ProtocolFilenameOverride;
		[NonSerialized]
		private FileDownloadedEventHandler		ProtocolFileDownloaded;
		[NonSerialized]
		private TransmitNextFileEventHandler	ProtocolTransmitNextFile;
		[NonSerialized]
		private NoFilesEventHandler				ProtocolNoFilesFound;
		
		// stub events that our protocol instances hook into (since can't delegate with structs)
		[NonSerialized]
		private CompleteEventHandler			ProtocolCompleteHandler = null;
		[NonSerialized]
		private ErrorEventHandler				ProtocolErrorHandler = null;
		[NonSerialized]
		private ProgressEventHandler			ProtocolProgressHandler = null;
		[NonSerialized]
		private AllowFileDownloadEventHandler	ProtocolAllowFileDownloadHandler = null;
		[NonSerialized]
		private GetFilenameToDownloadEventHandler	ProtocolGetFilenameToDownloadHandler = null;
		[NonSerialized]
		private NoFilesEventHandler				ProtocolNoFilesHandler = null;
		[NonSerialized]
		private TransmitNextFileEventHandler	ProtocolTransmitNextFileHandler = null;
		[NonSerialized]
		private FileDownloadedEventHandler		ProtocolFileDownloadedHandler = null;
		[NonSerialized]
		private IFileTransferProtocol			currentProtocol = null;		// pointer to the interface instance used for the current operation

		private System.ComponentModel.Container components = null;

		/// <summary>
		/// These defaults must stay in step with the DefaultValue attributes on the properties, or
		/// the designer will write or skip the wrong values.
		/// </summary>
		private DraraTix.TransPort.Protocol.ProtocolType			_TransferProtocol = ProtocolType.ZModem;
		private DraraTix.TransPort.IPort							_Port = null;
		private int														_ReplyTimeout = 10;
		private string													_Filename = "";
		private int														_HandshakeTimeout = 10;
		private int														_MaxErrors = 25;
		/// <summary>
		/// -1 means no server index has been assigned yet.
		/// </summary>
		private int														_ServerIndex = -1;
		/// <summary>
		/// Option objects are created eagerly so that the designer and the Set* helpers never see
		/// them as null by default.
		/// </summary>
		private DraraTix.TransPort.XModemOptions					_XModem = new XModemOptions();
		private DraraTix.TransPort.YModemOptions					_YModem = new YModemOptions();
		private DraraTix.TransPort.ZModemOptions					_ZModem = new ZModemOptions();

		/// <summary>
		/// Public constructor.
		/// Creates a Protocol component.
		/// </summary>
		public Protocol()
		{
			//
			// Required for Windows.Forms Class Composition Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Creates a Protocol component and adds it to the given container.
		/// </summary>
		public Protocol(IContainer container)
		{
			container.Add(this);
			InitializeComponent();
		}

		/// <summary>
		/// The container is created only to support the designer. No components are added to it
		/// here.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}

		/// <summary>
		/// Only the base class cleanup runs here. The explicit IDisposable.Dispose below is empty,
		/// so disposing through the interface does not reach this method.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		/// <summary>
		///  Gets or sets the site of the component.
		///  In addition to the base class processing, we hook up to the IPort here if we're in designer mode.
		/// </summary>
		[ DesignOnly(true) ]
		public override System.ComponentModel.ISite Site
		{
			get
			{
				return base.Site;
			}
			set
			{
				base.Site = value;

				// if we're attached to a container, try to find an IPort and use that
				if( ( base.Site != null ) && ( DesignMode ) && ( Port == null ) )
				{
					// FindPort may return null when the container holds no IPort; Port then stays
					// null, and CheckPort will throw on the next transfer.
					Port = DraraTix.TransPort.Misc.FindPort( Site.Container );
				}
			}
		}
		#region events
		/// <summary>
		/// Fires when the file transfer is complete. The file that was transferred is provided as a parameter. 
		/// If multiple files are transferred in a batch, the remaining files' parameters will be "", "", 0.
		/// For a failed transfer, the error code is available in the CompleteEventArgs structure.
		/// </summary>
		[
		Category("Action"),
		Description("Occurs when the file transfer is complete.")
		]
		public event CompleteEventHandler Completed
		{
			[
			MethodImpl(MethodImplOptions.Synchronized)
			]
			add
			{
				// The accessors are Synchronized, so add and remove lock on this instance. The
				// backing fields are NonSerialized, so subscribers do not survive serialization.
				ProtocolCompleted += value;
			}
			[
			MethodImpl(MethodImplOptions.Synchronized)
			]
			remove
			{
				ProtocolCompleted -= value;
			}
		}
		/// <summary>
		/// Occurs when not something really bad has gone wrong in a file transfer.
		/// Informational and other non-fatal errors are not reported to the user.
		///
		/// e.Code, which contains the error code, has these possible values:
		/// <list type="error">
		///		<item>ERR_CANCEL = 8, ERR_DISKFULL = 12, ERR_FILEIO = 10, ERR_FORMAT = 3, ERR_NAK = 201, ERR_NOANSWER =  11, ERR_NOERROR = 0, ERR_PROTOCOL = 1, ERR_RESPONSE = 2, ERR_RETRIES = 200, ERR_USERABORT = 100</item>
		///	</list>
		/// </summary>
		[
		Category("Action"),
		Description("Occurs when a file transfer is terminated due to error.")
		]
		public event ErrorEventHandler FatalError 
		{
			[
			MethodImpl(MethodImplOptions.Synchronized)
			]
			add
			{
				this.ProtocolFatalError += value;
			}
			[
			MethodImpl(MethodImplOptions.Synchronized)
			]
			remove
			{
				this.ProtocolFatalError -= value;
			}
		}
		
		/// <summary>
		/// Occurs periodically during a transfer. The expected filesize, the recent and total bytes transferred, and the filename are provided as parameters.
		/// </summary>
		[
		Category("Action"),
		Description("Occurs periodically during a transfer.")
		]
		public event ProgressEventHandler Progress
		{
			[
			MethodImpl(MethodImplOptions.Synchronized)
			]
			add
			{
				ProtocolProgress += value;
			}
			[
			MethodImpl(MethodImplOptions.Synchronized)
			]
			remove
			{
				ProtocolProgress -= value;
			}
		}
		
		/// <summary>
		/// Occurs when the receiver is about to receive a file.
		/// Sets the values of the following AllowFileDownloadEventArgs members: 
		/// DisplayName, FileSize, SkipMethod, DestinationDirectory, DestinationFilename, 
		/// and SourceFilename. These parameters are used by ZModem.
		/// An app that implements YModem must also set the SourceFilename, and an app that 
		/// implements classic XModem should set SourceFilename, DestinationDirectory, and 
		/// DestinationFilename.
		/// </summary>
		[
		Category("Receive"),
		Description("Occurs when the receiver is about to receive a file.")

		]
		public event AllowFileDownloadEventHandler AllowFileDownload
		{
			[
			MethodImpl(MethodImplOptions.Synchronized)
			]
			add
			{
				this.ProtocolAllowFileDownload += value;
			}
			[
			MethodImpl(MethodImplOptions.Synchronized)
			]
			remove
			{
				this.ProtocolAllowFileDownload -= value;
			}
		}
		
		/// <summary>
		/// Occurs just before ZModem performs file management (such as moving files or deleting
		/// incomplete files, for example) for a received file.
		/// Users can return an empty filename to stop ZModem from performing file management.
		/// Sets the value of the DestinationFilename e.Filename parameter.
		/// </summary>
		[
		Category("Receive"),
		Description("Occurs just before ZModem performs file management.")
		]
		public event GetFilenameToDownloadEventHandler FilenameOverride
		{
			[
			MethodImpl(MethodImplOptions.Synchronized)
			]
			add
			{
				this.ProtocolFilenameOverride += value;
			}
			[
			MethodImpl(MethodImplOptions.Synchronized)
			]
			remove
			{
				this.ProtocolFilenameOverride -= value;
			}
		}
		
		/// <summary>
		/// Occurs when the receiver has downloaded a file.
		/// The source filename, the destination directory, the destination filename, the filesize,
		/// and the time/date stamp of the file are provided. If multiple files were received,
		/// the parameters are "", "", "", 0, and DateTime.Now or DateTime.MinValue.
		/// </summary>
		[
		Category("Receive"),
		Description("Occurs when the receiver has downloaded a file.")
		]
		public event FileDownloadedEventHandler FileDownloaded
		{
			[
			MethodImpl(MethodImplOptions.Synchronized)
			]
			add
			{
				this.ProtocolFileDownloaded += value;
			}
			[
			MethodImpl(MethodImplOptions.Synchronized)
			]
			remove
			{
				this.ProtocolFileDownloaded -= value;
			}
		}
		
		/// <summary>
		/// Occurs when the transmitter is about to transmit a file. For ZModem, this event
		/// provides the chance to specify crash recovery options.
		/// Sets either the TransmitEmptyDirectory member or the TransmitFilename member of the
		/// TransmitNextFileEventArgs object.
		/// </summary>
		[
		Category("Transmit"),
		Description("Occurs when the transmitter is about to transmit a file.")
		]
		public event TransmitNextFileEventHandler TransmitNextFile
		{
			[
			MethodImpl(MethodImplOptions.Synchronized)
			]
			add
			{
				this.ProtocolTransmitNextFile += value;
			}
			[
			MethodImpl(MethodImplOptions.Synchronized)
			]
			remove
			{
				this.ProtocolTransmitNextFile -= value;
			}
		}
		
		/// <summary>
		/// Occurs when protocols that support multiple file transfers do not have any files to
		/// transfer.
		/// This occurs only when the 1024-byte CRC mode of XModem is in use, or when YModem
		/// or ZModem are in use.
		/// </summary>
		[
		Category("Transmit"),
		Description("Occurs when protocols that support multiple file transfers do not have any files to transfer.")
		]
		public event NoFilesEventHandler NoFilesFound
		{
			[
			MethodImpl(MethodImplOptions.Synchronized)
			]
			add
			{
				this.ProtocolNoFilesFound += value;
			}
			[
			MethodImpl(MethodImplOptions.Synchronized)
			]
			remove
			{
				this.ProtocolNoFilesFound -= value;
			}
		}
		#endregion events

		#region public instance properties
		/// <summary>
		/// Determines if a transfer is currently being processed.
		/// </summary>
		[Browsable(false)]
		public bool InProgress
		{
			// This is true from the moment Transmit or Receive creates a wrapper until the wrapper
			// raises Complete.
			get { return ( currentProtocol != null ) ? true : false; }
		}

		/// <summary>
		/// Set this value to the port to communicate through.
		/// </summary>
		[
		Category("Protocol"),
		Description("Gets or sets the port to use for the transfer."),
		Browsable( true ),
		DefaultValue( null ),
		]
		public IPort Port
		{
			get { return this._Port; }
			set { this._Port = value; }
		}
		
		/// <summary>
		/// Set this value to the transfer protocol to use (xmodem, ymodem, or zmodem).
		/// </summary>
		[
		Category("Protocol"),
		Description("Gets or sets the type of protocol to use."),
		Browsable( true ),
		DefaultValue( ProtocolType.ZModem )
		]
		public ProtocolType TransferProtocol
		{
			get { return this._TransferProtocol; }
			set { this._TransferProtocol = value; }
		}

		/// <summary>
		/// Set this value to the maximum number of seconds to wait for a response over the
		/// communication link before the transfer aborts.
		/// </summary>
		[
		Category("Protocol"),
		Description("Gets or sets the reply timeout."),
		Browsable( true ),
		DefaultValue( 10 )
		]
		public int ReplyTimeout
		{
			get { return this._ReplyTimeout; }
			set { this._ReplyTimeout = value; }
		}
		
		/// <summary>
		/// Set this value to the name of the file to get or send.
		/// The ymodem option "ReceiveMultipleFiles" determines if multiple files are received.
		/// </summary>
		[
		Category("Protocol"),
		Description("Gets or sets the file name used for sending and receiving files."),
		Browsable( true ),
		DefaultValue( "" )
		]
		public string Filename
		{
			get { return this._Filename; }
			set { this._Filename = value; }
		}
		
		/// <summary>
		/// Set this value to the maximum number of seconds to wait for the handshake to complete before the transfer aborts.
		/// </summary>
		[
		Category("Protocol"),
		Description("Gets or sets the handshake timeout in seconds."),
		Browsable( true ),
		DefaultValue( 10 )
		]
		public int HandshakeTimeout
		{
			get { return this._HandshakeTimeout; }
			set { this._HandshakeTimeout = value; }
		}
		
		/// <summary>
		/// Set this value to the maximum number of allowed transmission errors before the transfer aborts.
		/// </summary>
		[
		Category("Protocol"),
		Description("Gets or sets the maximum number of transmission errors before the transfer aborts."),
		Browsable( true ),
		DefaultValue( 25 )
		]
		public int MaxErrors
		{
			get { return this._MaxErrors; }
			set { this._MaxErrors = value; }
		}

		/// <summary>
		/// When using a receiver, starts a server after the transfer is complete.
		/// ServerIndex contains the array index of the started server.
		/// </summary>
		[
		Browsable(false)
		]
		public int ServerIndex
		{
			// This is read-only for users. Only SetServerIndex changes it, and it stays -1 until
			// that is called.
			get { return this._ServerIndex; }
		}
		#endregion properties

		// array access objects for the protocol settings 
		#region array access objects

		[
		Category("Protocol"),
		Description("Controls XModem specific options."),
		Browsable( true ),
		DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),
		RefreshProperties( RefreshProperties.Repaint ),
		Editor( typeof( DraraTix.TransPort.Design.XModemEditor ), typeof( System.Drawing.Design.UITypeEditor ) ),
		TypeConverter( typeof( DraraTix.TransPort.Design.XModemOptionsConverter ) )
		]
		public XModemOptions XModem
		{
			get	{ return this._XModem; }
			set	{this._XModem = value; }
		}

		[
		Category("Protocol"),
		Description("Controls YModem specific options."),
		Browsable( true ),
		DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),
		RefreshProperties( RefreshProperties.Repaint ),
		Editor( typeof( DraraTix.TransPort.Design.YModemEditor ), typeof( System.Drawing.Design.UITypeEditor ) ),
		TypeConverter( typeof( DraraTix.TransPort.Design.YModemOptionsConverter ) )
		]
		public YModemOptions YModem
		{
			get { return this._YModem; }
			set	{ this._YModem = value; }
		}
		
		[
		Category("Protocol"),
		Description("Controls ZModem specific options."),
		Browsable( true ),
		DesignerSerializationVisibility( DesignerSerializationVisibility.Content ),
		RefreshProperties( RefreshProperties.Repaint ),
		Editor( typeof( DraraTix.TransPort.Design.ZModemEditor ), typeof( System.Drawing.Design.UITypeEditor ) ),
		TypeConverter( typeof( DraraTix.TransPort.Design.ZModemOptionsConverter ) )
		]
		public ZModemOptions ZModem
		{
			get { return this._ZModem; }
			set { this._ZModem = value; }
		}

		#endregion array access methods

		/// <summary>
		/// Checks to see that the component has a port, and that the port is ready for business.
		/// </summary>
		private void CheckPort()
		{
			// A missing Port throws InvalidOperationException, while a closed Port throws
			// ProtocolException with PortClosed, so callers can tell a setup problem from a port
			// state problem.
			if( Port == null )
				throw new System.InvalidOperationException( "Please associate the Protocol with an IPort." );

			if( !Port.Open )
				throw new ProtocolException( ErrorCodes.PortClosed );
		}

		/// <summary>
		/// Helper method to set the properties normally set by the designer.
		/// </summary>
		/// <param name="protocol"></param>
		protected void SetGenericProperties( IFileTransferProtocol protocol )
		{
			// This method reads Port.Log and so needs a Port. CheckPort runs first on the public
			// Transmit and Receive paths.
			if( this.Port.Log.Verbose )
			{
				this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, "SetGenericProprties" );
				this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, " CommTimeout={0}", this._ReplyTimeout );
				this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, " Filename={0}", this._Filename );
				this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, " HandshakeTimeout={0}", this._HandshakeTimeout );
				this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, " MaxErrors={0}", this._MaxErrors );
				this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, " Port assigned:{0}", ( this._Port != null ) );
			}

			// ReplyTimeout maps to the wrapper's CommTimeout. With the defaults, the wrapper gets
			// 10, 10 and 25 for CommTimeout, HandshakeTimeout and MaxErrors.
			protocol.CommTimeout = this._ReplyTimeout;
			protocol.Filename = this._Filename;
			protocol.HandshakeTimeout = this._HandshakeTimeout;
			protocol.MaxErrors = this._MaxErrors;
			protocol.Port = this._Port;
		}

		/// <summary>
		/// Internal method to set the server index
		/// Protocol is a friend class of Server.
		/// </summary>
		/// <param name="index">The index into the server array</param>
		internal void SetServerIndex( int index )
		{
			// No range check is made; the value is stored as given.
			this._ServerIndex = index;
		}

		/// <summary>
		/// Internal helper method to set the specific XModemOptions.
		/// </summary>
		/// <param name="X"></param>
		internal void SetXModem( XModem X )
		{
			SetGenericProperties( X );
			// The Mode entry is written to the debug log whether or not verbose logging is on,
			// unlike the entries in the YModem and ZModem setters.
			this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, "X.Mode={0}", this._XModem.Mode );
			X.Mode = this._XModem.Mode;
		}

		/// <summary>
		/// Internal helper method to set the specific YModemOptions.
		/// </summary>
		/// <param name="Y"></param>
		internal void SetYModem( YModem Y )
		{
			SetGenericProperties( Y );
			if( this.Port.Log.Verbose )
			{
				this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, "Y.AltReceiveDir={0}", this._YModem.ReceiveDirectory );
				this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, "Y.YMode={0}", this._YModem.Mode );
				this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, "Y.StripPathsOnReceive={0}", this._YModem.StripPathsOnReceive );
				this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, "Y.StipPathsOnTransmit={0}", this._YModem.StripPathsOnTransmit );
			}

			// YModem options are copied onto the wrapper once, at creation time, so later changes
			// to the YModem property do not affect a transfer already in progress.
			Y.AlternateReceiveDir	= this._YModem.ReceiveDirectory;
			Y.YMode					= this._YModem.Mode;
			Y.StripPathsOnReceive	= this._YModem.StripPathsOnReceive;
			Y.StripPathsOnTransmit	= this._YModem.StripPathsOnTransmit;
		}

		/// <summary>
		/// Internal helper method to set the specific ZModemOptions.
		/// </summary>
		/// <param name="Z"></param>
		internal void SetZModem( ZModem Z )
		{
			SetGenericProperties( Z );
			if( this.Port.Log.Verbose )
			{
				this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, "Z.AltReceiveDir={0}", this._ZModem.ReceiveDirectory );
				this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, "Z.AttentionString={0}", this._ZModem.AttentionString );
				this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, "Z.FileManagement={0}", this._ZModem.FileManagement );
				this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, "Z.ResumeTransfer={0}", this._ZModem.ResumeTransfer );
				this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, "Z.StringPathsOnReceive={0}", this._ZModem.StripPathsOnReceive );
				this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, "Z.StripPathsOnTransmit={0}", this._ZModem.StripPathsOnTransmit );
				this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, "Z.EscapeControlCharacters={0}", this._ZModem.EscapeControlCharacters );
				// The constant is logged to match the value written to the wrapper below.
				this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, "Z.EscapeEighthBit={0}", false ); // unused in zmodem
				this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, "Z.CRCType={0}", this._ZModem.CRCType );
			}

			// ZModem options are copied onto the wrapper once, when it is created, so editing them
			// during a transfer has no effect until the next transfer.
			Z.AlternateReceiveDir		= this._ZModem.ReceiveDirectory;
			Z.AttentionString			= this._ZModem.AttentionString;
			Z.FileManagement			= this._ZModem.FileManagement;
			Z.ResumeTransfer			= this._ZModem.ResumeTransfer;
			Z.StripPathsOnReceive		= this._ZModem.StripPathsOnReceive;
			Z.StripPathsOnTransmit		= this._ZModem.StripPathsOnTransmit;
			Z.EscapeControlCharacters	= this._ZModem.EscapeControlCharacters;
			// EscapeEighthBit is always false for ZModem, whatever options are set, and the
			// verbose log above records the same constant.
			Z.EscapeEighthBit			= false;
			Z.CRCType					= this._ZModem.CRCType;
		}

		/// <summary>
		/// Stub method to hook a protocol's events to our local handler stubs
		/// </summary>
		/// <param name="protocol"></param>
		protected void CaptureProtocolEvents( IFileTransferProtocol protocol )
		{
			this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, "CaptureProtocolEvents" );

			// Handler delegates are stored in fields so ReleaseProtocolEvents can remove exactly
			// these instances later. Calling this twice before a release replaces the stored
			// delegates, and the earlier ones can then no longer be removed.
			this.ProtocolCompleteHandler				= new CompleteEventHandler( HandleProtocolComplete );
			this.ProtocolErrorHandler					= new ErrorEventHandler( HandleProtocolError );
			this.ProtocolProgressHandler				= new ProgressEventHandler( HandleProtocolProgress );
			this.ProtocolAllowFileDownloadHandler		= new AllowFileDownloadEventHandler( HandleProtocolAllowFileDownload );
			this.ProtocolGetFilenameToDownloadHandler	= new GetFilenameToDownloadEventHandler( HandleProtocolGetFilenameToDownload );
			this.ProtocolNoFilesHandler					= new NoFilesEventHandler( HandleNoFiles );
			this.ProtocolTransmitNextFileHandler		= new TransmitNextFileEventHandler( HandleTransmitNextFile );
			this.ProtocolFileDownloadedHandler			= new FileDownloadedEventHandler( HandleFileDownloaded );

			// Hooking happens after the Set* call in CreateProtocolInterface, so the wrapper has
			// its settings before any of its events can reach this component.
			protocol.Complete					+= ProtocolCompleteHandler;
			protocol.Error						+= ProtocolErrorHandler;
			protocol.Progress					+= ProtocolProgressHandler;
			protocol.AllowFileDownload			+= ProtocolAllowFileDownloadHandler;
			protocol.GetFilenameToDownload		+= ProtocolGetFilenameToDownloadHandler;
			protocol.NoFiles					+= ProtocolNoFilesHandler;
			protocol.TransmitNextFile			+= ProtocolTransmitNextFileHandler;
			protocol.FileDownloaded				+= ProtocolFileDownloadedHandler;
		}

		/// <summary>
		/// Stub method to unhook the protocol events.
		/// </summary>
		/// <param name="protocol"></param>
		protected void ReleaseProtocolEvents( IFileTransferProtocol protocol )
		{
			this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, "ReleaseProtocolEvents" );

			protocol.Complete				-= ProtocolCompleteHandler;
			protocol.Error					-= ProtocolErrorHandler;
			protocol.Progress				-= ProtocolProgressHandler;
			protocol.AllowFileDownload		-= ProtocolAllowFileDownloadHandler;
			protocol.GetFilenameToDownload	-= ProtocolGetFilenameToDownloadHandler;
			protocol.NoFiles				-= ProtocolNoFilesHandler;
			protocol.TransmitNextFile		-= ProtocolTransmitNextFileHandler;
			protocol.FileDownloaded			-= ProtocolFileDownloadedHandler;
		}

		/// <summary>
		/// create the protocol wrapper element of the correct type
		/// </summary>
		/// <param name="typeToCreate">the protocol to instantiate</param>
		/// <returns>wrapper for that protocol type</returns>
		protected IFileTransferProtocol CreateProtocolInterface( ProtocolType typeToCreate )
		{
			// Each case follows the same order: create the wrapper, copy the generic and
			// protocol-specific settings, then hook its events. Any type not listed here returns
			// null.
			switch( typeToCreate )
			{
			case ProtocolType.XModem:
			{
					this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, "Creating XModem interface" );

					XModem ret = new XModem();
					SetXModem( ret );
					CaptureProtocolEvents( ret );

					return ret;
				}
			case ProtocolType.YModem:
				{
					this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, "Creating YModem interface" );

					YModem ret = new YModem();
					SetYModem( ret );
					CaptureProtocolEvents( ret );

					return ret;
				}
			case ProtocolType.ZModem:
				{
					this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, "Creating ZModem interface" );

					ZModem ret = new ZModem();
					SetZModem( ret );
					CaptureProtocolEvents( ret );

					return ret;
				}
			// Only the three ProtocolType values have cases, so this branch is reached only by a
			// value cast to ProtocolType from outside the enum.
			default:
				this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, "No protocol interface created ({0})", typeToCreate );
				return null;
			}
		}

		/// <summary>
		/// Performs the file transfer with the other device (file transmit).
		/// After the operation is complete, the Completed event is fired.
		/// </summary>
		/// <returns>returns true if the transfer is initiated properly</returns>
		public bool Transmit()
		{
			// check the port to make sure we can transmit (port valid and opened)
			CheckPort();

			this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, "Protocol.Transmit()" );

			// check current state - if we're already performing an operation we cannot transmit
			if( this.currentProtocol != null )
				return false;

			// currentProtocol is set before Transmit is called on the wrapper, so InProgress is
			// already true and a second Transmit or Receive returns false while this one runs.
			this.currentProtocol = CreateProtocolInterface( this._TransferProtocol );
			return this.currentProtocol.Transmit();
		}

		/// <summary>
		/// Performs the file transfer with the other device (file receive).
		/// By default, the TransPort.Protocol component receives a file
		/// into the current directory. Use the ReceiveDirectory option of YModem
		/// or ZModem to change this behavior.
		/// After a file is received, the FileDownloaded event is fired.
		/// After the operation is complete, the Completed event is fired.
		/// </summary>
		/// <returns>returns true if the receive has been initiated</returns>
		public bool Receive()
		{
			// check the port to make sure we can receive (port valid and opened)
			CheckPort();

			this.Port.Log.AddDebugEntry( DebugLogType.Protocol, DebugLogSubType.Verbose, "Protocol.Receive()" );

			// check current state - if we're already performing an operation we cannot receive
			if( this.currentProtocol != null )
				return false;

			// currentProtocol is set before the wrapper starts receiving, so InProgress is already
			// true for any event the wrapper raises during Receive.
			this.currentProtocol = CreateProtocolInterface( _TransferProtocol );
			return this.currentProtocol.Receive();
		}

		/// <summary>
		/// Helper method to cancel the current operation
		/// </summary>
		/// <returns>Returns false if the cancel failed (usually no operation to cancel)</returns>
		public bool Cancel()
		{
			// Cancel reports whether a transfer was active: true when one was asked to cancel,
			// false when none was running.
			if( this.currentProtocol != null )
			{
				this.currentProtocol.Cancel();
				return true;
			}

			return false;
		}

		/// <summary>
		/// Helper method to abort a transfer in progress.
		/// </summary>
		public void Abort()
		{
			// Abort does nothing when no transfer is active, and gives no result, unlike Cancel.
			if( this.currentProtocol != null )
				this.currentProtocol.Abort();
		}

		/// <summary>
		/// Captures the completed event from our wrapper protocol class and handles unwiring the protocol
		/// as well as invoking the Completed event for the Protocol wrapper class.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void HandleProtocolComplete( object sender, CompleteEventArgs e )
		{
			// Every handler copies UsingCRC32 from a ZModem sender, so ZModem.UsingCRC32 shows the
			// CRC mode the wrapper is using at the latest event, not the value set in the
			// designer.
			if( sender is ZModem )
				this._ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;

			// The same delegate instances stored by CaptureProtocolEvents are removed here, so the
			// wrapper holds no reference back to this component once the transfer ends.
			ReleaseProtocolEvents( (IFileTransferProtocol)sender );
			// Clearing currentProtocol here, before OnCompleted runs, lets a Completed handler
			// call Transmit or Receive again; if this line moved below OnCompleted, that call
			// would see a busy component and return false.
			this.currentProtocol = null;

			OnCompleted( e );
		}
		
		private void HandleProtocolError( object sender, ErrorEventArgs e )
		{
			if( sender is ZModem )
				this._ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;

			OnFatalError( e );
		}
		
		private void HandleProtocolProgress( object sender, ProgressEventArgs e )
		{
			if( sender is ZModem )
				this._ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;

			OnProgress( e );
		}
		
		private void HandleProtocolAllowFileDownload( object sender, AllowFileDownloadEventArgs e )
		{
			if( sender is ZModem )
				this._ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;

			OnAllowFileDownload( e );
		}
		
		private void HandleProtocolGetFilenameToDownload( object sender, GetFilenameToDownloadEventArgs e )
		{
			if( sender is ZModem )
				this._ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;

			OnFilenameOverride( e );
		}

		private void HandleNoFiles( object sender, EventArgs e )
		{
			if( sender is ZModem )
				this._ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;

			OnNoFilesFound( e );
		}
		
		private void HandleTransmitNextFile( object sender, TransmitNextFileEventArgs e )
		{
			if( sender is ZModem )
				this._ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;

			OnTransmitNextFile( e );
		}
		
		private void HandleFileDownloaded( object sender, FileDownloadedEventArgs e )
		{
			if( sender is ZModem )
				this._ZModem.UsingCRC32 = ((ZModem)sender).UsingCRC32;

			OnFileDownloaded( e );
		}

		/// <summary>
		/// Raises the Completed event, restore state and notifies outside world of completion
		/// See the base class for more info.
		/// </summary>
		/// <param name="e">CompleteEventArgs containing the result and the filename in progress</param>
		protected virtual void OnCompleted( DraraTix.TransPort.CompleteEventArgs e )
		{
			// The handler field is tested before the call because invoking a null delegate throws.
			// Subclasses that override these On* methods should call the base method, or the
			// public event will not fire.
			if( ProtocolCompleted != null)
				ProtocolCompleted( this, e );
		}
		
		/// <summary>
		/// This reaches subscribers through HandleProtocolError. Unlike Complete, an error does not
		/// clear currentProtocol or unhook the wrapper's events.
		/// </summary>
		protected virtual void OnFatalError(DraraTix.TransPort.ErrorEventArgs e)
		{
			if( this.ProtocolFatalError != null )
				this.ProtocolFatalError( this, e );
		}
		
		protected virtual void OnProgress(DraraTix.TransPort.ProgressEventArgs e)
		{
			if( this.ProtocolProgress != null )
				this.ProtocolProgress( this, e );
		}

		protected virtual void OnAllowFileDownload(DraraTix.TransPort.AllowFileDownloadEventArgs e)
		{
			if( this.ProtocolAllowFileDownload != null )
				this.ProtocolAllowFileDownload( this, e );
		}
		
		protected virtual void OnFilenameOverride(GetFilenameToDownloadEventArgs e)
		{
			if( this.ProtocolFilenameOverride != null )
				this.ProtocolFilenameOverride( this, e );
		}
		
		protected virtual void OnNoFilesFound(EventArgs e)
		{
			if( this.ProtocolNoFilesFound != null )
				this.ProtocolNoFilesFound( this, e );
		}
		
		protected virtual void OnTransmitNextFile(DraraTix.TransPort.TransmitNextFileEventArgs e)
		{
			if( this.ProtocolTransmitNextFile != null )
				this.ProtocolTransmitNextFile( this, e );
		}
		
		protected virtual void OnFileDownloaded(DraraTix.TransPort.FileDownloadedEventArgs e)
		{
			if( this.ProtocolFileDownloaded != null )
				this.ProtocolFileDownloaded( this, e );
		}
		
		#region ICloneable Members
		/// <summary>
		/// Makes a clone of the current object.
		/// </summary>
		/// <returns>a new copy</returns>
		public object Clone()
		{
			// memberwise clone handles the strings and simple assignemnts
			// we just fix-up the XModem/YModem structures
            Protocol ret = (Protocol)this.MemberwiseClone();
			// MemberwiseClone already copies the reference fields. Filename and the three option
			// objects are replaced here so the clone's settings can be changed without touching
			// this instance.
			ret.Filename = string.Copy( this.Filename );
            // The option objects are cloned because the designer edits them in place, with
            // DesignerSerializationVisibility.Content, through the XModem, YModem and ZModem
            // properties.
            ret.XModem = (XModemOptions)this.XModem.Clone();
            ret.YModem = (YModemOptions)this.YModem.Clone();
			ret.ZModem = (ZModemOptions)this.ZModem.Clone();

            return ret;
		}

		#endregion
		#region IDisposable Members

		/// <summary>
		/// This explicit implementation does nothing. A caller holding only an IDisposable
		/// reference gets no cleanup from it.
		/// </summary>
		void IDisposable.Dispose() 
		{
		}	
		#endregion
	}
}
