using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.ComponentModel;
using System.Collections;
using System.Globalization;
using System.Runtime.InteropServices;
using DraraTix.TransPort.Structs;

namespace DraraTix.TransPort {
	///<summary>Event arguments for the BeforeAccept event.</summary>
	public class ClientAcceptEventArgs: EventArgs{
		private IPEndPoint _EndPoint;
		private bool _Accept = true;
		internal ClientAcceptEventArgs(IPEndPoint ipEndPoint){ _EndPoint = ipEndPoint;}
		///<summary>Gets the client address and port.</summary>
		public IPEndPoint EndPoint { get { return _EndPoint;} }
		///<summary>Gets the client address as a string.</summary>
		public string Address { get { return _EndPoint.Address.ToString();} }
		///<summary>Gets or sets whether or not the connection should be accepted.</summary>
		public bool Accept {
			get { return _Accept;}
			set { _Accept = value;}
		}
	}

	///<summary>Event arguments for the ClientAccepted event.</summary>
	public class ClientAcceptedEventArgs: EventArgs {
		private IPEndPoint _EndPoint;
		private WinsockPort _WinsockPort;
		private int _Index;
		internal ClientAcceptedEventArgs(int index, IPEndPoint endPoint, WinsockPort winsockPort){ 
			_Index= index;
			_EndPoint = endPoint;
			_WinsockPort = winsockPort;
		}
		///<summary>Gets the client address and port.</summary>
		public IPEndPoint EndPoint { get { return _EndPoint;} }
		///<summary>Gets the WinsockPort object associated with this connection.</summary>
		public WinsockPort WinsockPort { get { return _WinsockPort;} }
		///<summary>Gets the index into the connections collection.</summary>
        public int Index { get { return _Index;} }
	}

	///<summary>Event arguments for the ClientDisconnected event.</summary>
	public class ClientDisconnectedEventArgs: EventArgs{
		private int _Index;
		private IPEndPoint _EndPoint;
		private WinsockPort _Port;
		///<summary>Gets the WinsockPort connection object associated with this connection.</summary>
		public WinsockPort WinsockPort { get { return _Port;}}
		///<summary>Gets the index into the connection collection that is now invalid.</summary>
		public int Index { get { return _Index;}}
		///<summary>Gets the IPEndPoint of the original client connection.</summary>
		public IPEndPoint EndPoint {get { return _EndPoint;}}
		internal ClientDisconnectedEventArgs(WinsockPort port, int index, IPEndPoint endPoint){ 
			_Port =port;
			_Index = index;
			_EndPoint = endPoint;
		}
	}

	///<summary>Event argument for the Error event.</summary>
	public class PortExceptionEventArgs: EventArgs {
		private Exception _Exception;
		///<summary>Gets the exception object for this error.</summary>
		public Exception Exception { get { return _Exception;}}
		public PortExceptionEventArgs(Exception exception) { _Exception = exception;}
	}
	
	///<summary>Event arguments for the Disconnected event.</summary>
	public class DisconnectedEventArgs: EventArgs {
		private LineDisconnectMode _reason;
		///<summary>Gets the LineDisconnectMode for this event.</summary>
		public LineDisconnectMode DisconnectReason { get { return _reason;}}
		internal DisconnectedEventArgs(LineDisconnectMode reason) {
			_reason = reason;
		}
	}

	///<summary>Event arguments for the CallStateChanged event.</summary>
	public class CallStateChangedEventArgs: EventArgs {
		#region private variables
		private LineCallState _callState;
		private int _param2;
		private int _param3;
		#endregion
		///<summary>Gets the LineCallState for this event.</summary>
		public LineCallState LineCallState {get {return _callState;}}
		///<summary>Gets the Param2 supplied by TAPI for this event.</summary>
		public int Param2 {get {return _param2;}}
		///<summary>Gets the Param3 supplied by TAPI for this event.</summary>
		public int Param3 {get {return _param3;}}

		internal CallStateChangedEventArgs(LineCallState callState, int param2, int param3) {
			_callState = callState;
			_param2 = param2;
			_param3 = param3;
		}
	}

	///<summary>Event arguments for the TapiCallback event.</summary>
	public class TapiCallbackEventArgs: EventArgs {
		#region private data
		private LineMessage _message;
		#endregion

		///<summary>Gets the owning device's handle.</summary>
		public IntPtr DeviceHandle { get {return _message.DeviceHandle;}}
		///<summary>Gets the LineCallbackMessage for this event.</summary>
		/// <remarks>
		/// The low level TAPI callback message.  Before using a client application should check
		/// to verify that the version of TAPI that is present supports this message.
		/// </remarks>
		public LineCallbackMessage LineCallbackMessage { get { return _message.Message;}}
		///<summary>Gets the Param1 supplied by TAPI for this event.</summary>
		public long Param1 { get {return _message.Param1;}}
		///<summary>Gets the Param2 supplied by TAPI for this event.</summary>
		public long Param2 { get {return _message.Param2;}}
		///<summary>Gets the Param3 supplied by TAPI for this event.</summary>
		public long Param3 { get {return _message.Param3;}}
		/// <summary>
		/// Initializes a TapiCallbackEventArgs object with the specified lineMessage values
		/// </summary>
		internal TapiCallbackEventArgs(LineMessage message) {
			_message = message;
		}
	}

	///<summary>Event arguments for the CallInfoChanged event.</summary>
	public class CallInfoChangedEventArgs: EventArgs {
		#region private variables
		private LineCallInfoStates _callInfo;
		#endregion
		///<summary>Gets the LineCallInfoStates for a CallInfoChanged event.</summary>
		public LineCallInfoStates CallInfoStates {get {return _callInfo;}}

		internal CallInfoChangedEventArgs(LineCallInfoStates callInfo) { 
			_callInfo = callInfo;
		}
	}

	///<summary>Event argument for the CallerIdReceived event.</summary>
	public class CallerIdReceivedEventArgs : EventArgs {
		#region private variables
		LineCallPartyId _idFlags;
		string _idNumber;
		string _idName;
		#endregion
		///<summary>Gets the Caller ID type flags</summary>
		public LineCallPartyId CallerIdFlags {get { return _idFlags;}}
		///<summary>Gets the caller's phone number.</summary>
		public string CallerIdNumber {get { return _idNumber;}}
		///<summary>Gets the caller's name.</summary>
		public string CallerIdName {get { return _idName;}}
		
		internal CallerIdReceivedEventArgs(LineCallPartyId idFlags, string idNumber, string idName) {
			_idFlags = idFlags;
			_idNumber = idNumber;
			_idName = idName;
		}
	}

	///<summary>Event arguments for the ConnectionChanged event.</summary>
	public class ConnectionChangedEventArgs : EventArgs {
		private bool connected;
		///<summary>Gets whether or not we are connected to the remote host.</summary>
		public bool Connected		{get { return connected;}}
		public ConnectionChangedEventArgs(bool isConnected) {connected = isConnected;}
	}

	///<summary>Event arguments for the DialError event.</summary>
	public class DialErrorEventArgs : EventArgs {
		private RasError raserror;
		///<summary>Gets the error Ras error code.</summary>
		public RasError RasError	{get { return raserror;}}
		public DialErrorEventArgs(RasError rasError) {raserror = rasError;}
	}

	///<summary>Event arguments for the DialStatus event.</summary>
	public class DialStatusEventArgs : EventArgs {
		private RASCONNState rcs;
		///<summary>Gets the Ras connected state.</summary>
		public RASCONNState ConnectionState	{get { return rcs;}}

		public DialStatusEventArgs(RASCONNState state) {rcs = state;}
	}

	///<summary>Event arguments for the Progress event.</summary>
	public class ProgressEventArgs : EventArgs {
		#region private variables
		private int _BytesTransferred = 0;
		/// <summary>
		/// -1 is the default when the total size is not known.
		/// </summary>
		private int _TotalBytes = -1;
		private int _NumErrors = 0;
		private ProtocolError _LastError = ProtocolError.None;
		private DateTime _StartTime = DateTime.Now;
		private TransferState _CurrentState = TransferState.Unknown;
		#endregion

		public ProgressEventArgs(int bytesXfr, int bytesTotal, int numErrs, ProtocolError lastErr, DateTime start, TransferState state)	{
			_BytesTransferred = bytesXfr;
			_TotalBytes = bytesTotal;
			_NumErrors = numErrs;
			_LastError = lastErr;
			_StartTime = start;
			_CurrentState = state;
		}
		///<summary>Gets the number of bytes that have been transferred so far.</summary>
		public int BytesTransferred { get {return _BytesTransferred;} }
		///<summary>Gets the total number of bytes to be transferred.</summary>
		public int TotalBytes { get {return _TotalBytes;} }
		///<summary>Gets the number of errors we have encountered.</summary>
		public int NumErrors { get {return _NumErrors;} }
		///<summary>Gets the last error.</summary>
		public ProtocolError LastError { get {return _LastError;} }
		///<summary>Gets the time the transfer started.</summary>
		public DateTime StartTime { get {return _StartTime;} }
		///<summary>Gets the amount of time from when the transfer was started.</summary>
		public TimeSpan Duration { get {return DateTime.Now - StartTime;} }
		///<summary>Gets the current state of the transfer.</summary>
		public TransferState CurrentState { get {return _CurrentState;}}
		///<summary>Gets the number of characters per second transfered.</summary>
		public int CharactersPerSecond {
			get {
				// Truncated to whole seconds, so the rate stays 0 during the first second of a
				// transfer, avoiding a division by zero.
				int secs = (int)Duration.TotalSeconds;
				if(secs > 0) return BytesTransferred/secs;
				return 0;
			}
		}
	}

	///<summary>Event arguments for the Error event.</summary>
	public class ErrorEventArgs : EventArgs {
		#region private variables
		private ProtocolError _Error = ProtocolError.None;
		#endregion

		public ErrorEventArgs(ProtocolError err) { _Error = err;}
		///<summary>Gets the error that took place during transfer.</summary>
		public ProtocolError Error { get {return _Error;} }
	}

	///<summary>Event arguments for the Complete event.</summary>
	public class CompleteEventArgs : EventArgs {
		#region private variables
		ProtocolError _Error = ProtocolError.None;
		#endregion

		public CompleteEventArgs(ProtocolError lastErr)	{ _Error = lastErr;}
		///<summary>Gets the final error for the transfer.</summary>
		public ProtocolError Error {
			get {return _Error;}
			set {_Error = value;}
		}
	}
	///<summary>Event arguments for the GetFilenameToDownload event.</summary>
	public class GetFilenameToDownloadEventArgs : EventArgs {
		#region private variables
		private string _Filename = "";
		private bool _Skip = false;
		#endregion

		public GetFilenameToDownloadEventArgs(string filename) {
			_Filename = filename;
		}
		///<summary>Gets the filename to store the file in.</summary>
		public string Filename {
			get {return _Filename;}
			set { _Filename = value;}
		}
		///<summary>Gets or sets whether or not the current file should be skipped.</summary>
		public bool Skip {
			get { return _Skip;}
			set { _Skip = value;}
		}
	}

	///<summary>Event arguments for the AllowFileDownload event.</summary>
	public class AllowFileDownloadEventArgs : EventArgs {
		#region private variables
		private string _SourceFilename = "";
		private string _DestFilename = "";
		private int _SourceFileLength = 0;
		private int _DestFileLength = 0;
		private DateTime _SourceFileDate = DateTime.MinValue;
		private DateTime _DestFileDate = DateTime.MinValue;
		private bool _DestFileExists = false;
		private bool _Append = false;
		private bool _Skip = false;
		private bool _CheckCrc = false;
		private bool _TransferToStream = false;
		private Stream _TransferStream = null;
		#endregion

		public AllowFileDownloadEventArgs(string sourceFilename, string destFilename,
			int sourceFileLength, int destFileLength, DateTime sourceFileDate,
			DateTime destFileDate, bool destFileExists, bool append, bool skip, bool checkCrc) {
			_SourceFilename = sourceFilename;
			_DestFilename = destFilename;
			_SourceFileLength = sourceFileLength;
			_DestFileLength = destFileLength;
			_SourceFileDate = sourceFileDate;
			_DestFileDate = destFileDate;
			_DestFileExists = destFileExists;
			_Append = append;
			_Skip = skip;
			_CheckCrc = checkCrc;
		}
		///<summary>Gets the filename that is being sent to us.</summary>
		public string SourceFilename {get {return _SourceFilename;}}
		///<summary>Gets or sets the desired destination filename to save the file to.</summary>
		public string DestFilename {
			get {return _DestFilename;}
			set {_DestFilename = value;}
		}
		///<summary>Gets the length, in bytes, of the file we are trying to receive.</summary>
		public int SourceFileLength {get {return _SourceFileLength;}}
		///<summary>Gets the length, in bytes, of the local file of the same name.</summary>
		public int DestFileLength {get {return _DestFileLength;}}
		///<summary>Gets the date that the source(sent) file was last modified.</summary>
		public DateTime SourceFileDate {get {return _SourceFileDate;}}
		///<summary>Gets the date that the dest(local) file of the same name was last modified.</summary>
		public DateTime DestFileDate {get {return _DestFileDate;}}
		///<summary>Gets whether or not the destination file of the same name already exists.</summary>
		public bool DestFileExists {get {return _DestFileExists;}}
		///<summary>Gets or sets whether or not we will append to an existing file.</summary>
		public bool Append {
			get {return _Append;}
			set {_Append = value;}
		}
		///<summary>Gets or sets whether or not the file should be skipped during the transfer.</summary>
		public bool Skip {
			get {return _Skip;}
			set {_Skip = value;}
		}
		///<summary>Gets or sets whether or not we should check for crc integration on this file.</summary>
		/// <remarks>
		/// The value should be set in the event handler before the transfer begins, otherwise it
		/// will have no effect.
		/// </remarks>
		public bool CheckCrc {
			get {return _CheckCrc;}
			set {_CheckCrc = value;}
		}

		internal bool TransferToStream => _TransferToStream;

		internal Stream TransferStream => _TransferStream;

		/// <summary>
		/// Sets a stream in which to receive data into. The stream must be writable
		/// seekable and large enough to hold the received file.
		/// </summary>
		public void ReceiveTo(Stream destination) {
			// A null stream is taken as a request to skip the file, not as an error.
			if(destination != null) {
				_TransferToStream = true;
				_TransferStream = destination;
			}
			else {
				_Skip = true;
				_TransferToStream = false;
			}
		}

		/// <summary>
		/// Sets a byte array in which to receive data into. The buffer must be
		/// large enough to hold the received file.
		/// </summary>
		public void ReceiveTo(byte[] destination) {
			if(destination != null) {
				// The MemoryStream wraps the caller's array without resizing, so a file larger
				// than the array cannot be fully written into it.
				Stream tempStream = new MemoryStream(destination, 0, destination.Length, true);
				_TransferToStream = true;
				_TransferStream = tempStream;
			}
			else {
				// A null array skips the file, as the Stream overload does.
				_Skip = true;
				_TransferToStream = false;
			}

		}
	}
	///<summary>Event arguments for the FileDownloaded event.</summary>
	public class FileDownloadedEventArgs : EventArgs {
		#region private variables
		private Stream _ReceiveStream = null;
		private string _ReceiveFilename = "";
		private int _ReceiveFileLength = 0;
		#endregion

		public FileDownloadedEventArgs(Stream receiveStream, string receiveFilename, int receiveFileLength) {
		//we receive a stream (containing the file contents), a receive filename (the name the sender
		//gave this file) and a receive file length (the number of bytes)
			_ReceiveStream = receiveStream;
			_ReceiveFilename = receiveFilename;
			_ReceiveFileLength = receiveFileLength;
		}
		///<summary>Gets the stream to the received file.</summary>
		public Stream ReceiveStream {get {return _ReceiveStream;}}
		///<summary>Gets the filename of the received file.</summary>
		public string ReceiveFilename {get {return _ReceiveFilename;}}
		///<summary>Gets the size of the received file</summary>
		public int ReceiveFileLength {get {return _ReceiveFileLength;}}
	}

	///<summary>Event arguments for the TransmitNextFile event.</summary>
	public class TransmitNextFileEventArgs : EventArgs {
		#region private variables
		private string _SourceFilename = "";
		private string _DestFilename = "";
		private bool _NoMoreFiles = false;
		private Stream _TransferStream = null;
		private bool _TransferFromStream = false;
		#endregion
		public TransmitNextFileEventArgs(string sourceFilename, bool noMoreFiles) {
			_SourceFilename = sourceFilename;
			// The destination name starts out equal to the source name until a handler changes it.
			_DestFilename = sourceFilename;
			_NoMoreFiles = noMoreFiles;
		}
		///<summary>Gets or sets the name of the source file.</summary>
		public string SourceFilename {
			get {return _SourceFilename;}
			set {_SourceFilename = value;}
		}
		///<summary>Gets or sets the desired destination filename for the source file.</summary>
		public string DestFilename {
			get {return _DestFilename;}
			set {_DestFilename = value;}
		}
		///<summary>Gets or sets whether or not there are more files to transmit.</summary>
		public bool NoMoreFiles {
			get {return _NoMoreFiles;}
			set {_NoMoreFiles = value;}
		}

		internal Stream TransferStream => _TransferStream;

		internal bool TransferFromStream => _TransferFromStream;

		///<summary>Sets the stream to transmit from.</summary>
		public void TransmitFrom(Stream source) {
			if(source != null) {
				_TransferFromStream = true;
				_TransferStream = source;
			}
			else {
				// A null source ends the batch by setting NoMoreFiles.
				_TransferFromStream = false;
				_NoMoreFiles = true;
			}
		}

		/// <summary>Sets the byte array to transmit from.</summary>
		public void TransmitFrom(byte[] source) {
			if(source != null) {
				// The stream wraps the caller's array, so changes to the array before sending are
				// what gets sent.
				_TransferStream = new MemoryStream(source, 0, source.Length, true);
				_TransferFromStream = true;
			}
			else {
				// This goes through the property, where the Stream overload sets the field; both
				// give the same value.
				NoMoreFiles = true;
				_TransferFromStream = false;
			}
		}
	}
	///<summary>Event arguments for the EmulationHook event.</summary>
	public class EmulationHookEventArgs : EventArgs {
		#region private variables
		private char _inChar;
		private char[] _replacementChars = null;
		private bool _handled = false;
		#endregion
		
		public EmulationHookEventArgs(char inChar) {
			_inChar = inChar;
		}
		///<summary>Gets the character that was received from the remote host.</summary>
		public char InChar {get {return _inChar;}}
		///<summary>Gets or sets the array of characters to send to the screen in place of the InChar.</summary>
		public char[] ReplacementChars {
			get {return _replacementChars;}
			set {_replacementChars = value;}
		}
		///<summary>Gets or sets whether or not the ReplacementChars have been set.</summary>
		/// <remarks>
		/// If Handled is set to true (and ReplacementChars is set as well) then the emulator
		/// will use the array of ReplacementChars for the InChar.  If Handled is set to false,
		/// the emulator will handle it as it normally does.
		/// </remarks>
		public bool Handled {
			get {return _handled;}
			set {_handled = value;}
		}
	}
	///<summary>Event arguments for the CursorMoved event.</summary>
	public class CursorMovedEventArgs : EventArgs {
		#region private variables
		private int _Row;
		private int _Column;
		#endregion

		public CursorMovedEventArgs(int row, int column) {
			_Row = row;
			_Column = column;
		}
		///<summary>Gets the current row of the cursor.</summary>
		public int Row {get {return _Row;}}
		///<summary>Gets the current column of the cursor.</summary>
		public int Column {get {return _Column;}}
	}

	///<summary>Class for all TransPort exceptions..</summary>
	public class TransPortException: ApplicationException {
		///<summary>Gets the ErrorCodes enum.</summary>
		public ErrorCodes ErrorCode {get{return _errorCode;}}
		internal ErrorCodes _errorCode = ErrorCodes.Unspecified;
		///<summary>Constructs a TransPortException.</summary>
		public TransPortException(): base() {}
		///<summary>Constructs a TransPortException with the specified ErrorCodes enum.</summary>
		public TransPortException(ErrorCodes errorCode): base(errorCode.ToString()) {_errorCode = errorCode;}
		///<summary>Constructs a TransPortException with the specified ErrorCodes enum, and a reference to the exception that thrown this exception.</summary>
		public TransPortException(ErrorCodes errorCode, Exception inner): base(errorCode.ToString(), inner) {_errorCode = errorCode;}
		///<summary>Constructs a TransPortException with the specified message.</summary>
		public TransPortException(string message): base(message){}
		///<summary>Constructs a TransPortException with the specified message and a reference to the exception that thrown this exception.</summary>
		public TransPortException(string message, Exception innerException): base(message, innerException) {}
	}
	
	///<summary>ComPort exception class.</summary>
	public class ComPortException: TransPortException {
		///<summary>Constructs a ComPortException.</summary>
		public ComPortException() : base(){}
		///<summary>Constructs a ComPortException with the specified ErrorCode.</summary>
		public ComPortException(ErrorCodes errorCode) : base(errorCode){}
		///<summary>Constructs a ComPortException with the specified ErrorCode and a reference to the exception that thrown this exception.</summary>
		public ComPortException(ErrorCodes errorCode, Exception inner) : base(errorCode, inner){}
		///<summary>Constructs a ComPortException with the specified message.</summary>
		public ComPortException(string message) : base(message){}
		///<summary>Constructs a ComPortException with the specified message and a reference to the exception that thrown this exception.</summary>
		public ComPortException(string message, Exception innerException) : base(message, innerException){}
	}
	
	///<summary>ComPort configuration exception class.</summary>
	public class ComPortConfigurationException: ComPortException {
		///<summary>Constructs a ComPortConfigurationException with the specified ErrorCode.</summary>
		public ComPortConfigurationException(ErrorCodes errorCode): base(errorCode){}
		///<summary>Constructs a ComPortConfigurationException with the specified ErrorCode and a reference to the exception that thrown this exception.</summary>
		public ComPortConfigurationException(ErrorCodes errorCode, Exception inner): base(errorCode, inner){}
		///<summary>Constructs a ComPortConfigurationException.</summary>
		public ComPortConfigurationException() : base(){}
		///<summary>Constructs a ComPortConfigurationException with the specified message.</summary>
		public ComPortConfigurationException(string message) : base(message){}
		///<summary>Constructs a ComPortConfigurationException with the specified message and a reference to the exception that thrown this exception.</summary>
		public ComPortConfigurationException(string message, Exception innerException) : base(message, innerException){}
	}
	
	///<summary>Tapi exception class.</summary>
	public class TapiException: TransPortException {
		///<summary>Constructs a TapiException with the specified ErrorCode.</summary>
		public TapiException(ErrorCodes errorCode): base(errorCode){}
		///<summary>Constructs a TapiException with the specified ErrorCode and a reference to the exception that thrown this exception.</summary>
		public TapiException(ErrorCodes errorCode, Exception inner): base(errorCode, inner){}
		///Constructs a TapiException with the specified message.
		public TapiException(string message) : base(message){}
		///<summary>Constructs a TapiException with the specified message and a reference to the exception that thrown this exception.</summary>
		public TapiException(string message, Exception innerException) : base(message, innerException){}
	}

	///<summary>Winsock exception class.</summary>
	public class WinsockPortException: TransPortException {
		///<summary>Constructs a WinsockPortException with the specified ErrorCode.</summary>
		public WinsockPortException(ErrorCodes errorCode) : base(errorCode){}
		///<summary>Constructs a WinsockPortException with the specified ErrorCode and a reference to the exception that thrown this exception.</summary>
		public WinsockPortException(ErrorCodes errorCode, Exception inner): base(errorCode, inner){}
		///<summary>Constructs a WinsockPortException with the specified message.</summary>
		public WinsockPortException(string message) : base(message){}
		///<summary>Constructs a WinsockPortException with the specified message and a reference to the exception that thrown this exception.</summary>
		public WinsockPortException(string message, Exception innerException) : base(message, innerException){}
	}

	///<summary>Protocol exception class.</summary>
	public class ProtocolException: TransPortException {
		///<summary>Constructs a ProtocolException with the specified ErrorCode.</summary>
		public ProtocolException(ErrorCodes errorCode) : base(errorCode){}
		///<summary>Constructs a ProtocolException with the specified ErrorCode and a reference to the exception that thrown this exception.</summary>
		public ProtocolException(ErrorCodes errorCode, Exception inner): base(errorCode, inner){}
		///<summary>Constructs a ProtocolException with the specified message.</summary>
		public ProtocolException(string message) : base(message){}
		///<summary>Constructs a ProtocolException with the specified message and a reference to the exception that thrown this exception.</summary>
		public ProtocolException(string message, Exception innerException) : base(message, innerException){}
	}
	
	///<summary>Excetion for not implemented libraries.</summary>
	public class NotImplementedException: SystemException {
		///<summary>Constructs a NotImplementedException with the specified message.</summary>
		public NotImplementedException(string message) : base(message) {}
	}

	///<summary>Used to measure high quality performance-critical events.</summary>
	/// <example>
	/// The following code demonstrates how to use the HiResTimer class:
	/// 
	/// <code>
	/// HiResTimer hrTimer = new HiResTimer();
	/// 
	/// hrTimer.SetStartTime()
	///
	/// // do something here
	/// 
	/// MessageBox.Show(hrTimer.ElapsedSeconds.ToString());
	/// 
	/// </code>
	/// </example>
	public class HiResTimer {
	#region private variables
		private long _Frequency;
		private long _StartTime;
		private bool _HiPerformanceCounterSupported = true;
	#endregion

		/// <summary>
		/// Marks the constructor as not CLS-compliant.
		/// </summary>
		[CLSCompliant (false)]
		public HiResTimer() {_HiPerformanceCounterSupported = QueryTimingFrequency(out _Frequency);}
		///<summary>Gets the number of counts per second.</summary>
		public long Frequency {get { return _Frequency;}}
		///<summary>Gets whether or not the hardware supports high resolution timing.</summary>
		public bool HiPerformanceCounterSupported {get{ return _HiPerformanceCounterSupported;}}
		///<summary>Gets the current tick count.</summary>
		public long TickCount {
			get { 
				long lastTimeCount;
				DLLImports.QueryPerformanceCounter(out lastTimeCount);
				return lastTimeCount;
			}
		}
		///<summary>Queries the clock frequency of the hardware.</summary>
		public bool QueryTimingFrequency(out long frequency) {
			try {
				// On success the native call fills frequency, in counts per second.
				if(DLLImports.QueryPerformanceFrequency(out frequency)) return true;
			} catch (System.MissingMethodException){
			}
			// When the counter frequency is not available, 10,000,000 counts per second is used,
			// the same as TimeSpan ticks, so ElapsedSeconds still divides by a nonzero value.
			frequency = 10000000;
			return false;
		}
		///<summary>Sets the start time to the current tick count.</summary>
		public void SetStartTime() { DLLImports.QueryPerformanceCounter(out _StartTime);}
		///<summary>Gets the number of ticks that have elapsed since SetStartTime was called.</summary>
		public long ElapsedTicks {
			get { 
				long currentTicks = TickCount;
				return currentTicks - _StartTime;
			}
		}
		///<summary>Gets the number of elapsed seconds since SetStartTime was called.</summary>
		public double ElapsedSeconds {
			// For example, 5,000,000 ticks at a frequency of 10,000,000 gives 0.5 seconds.
			get {return (double)ElapsedTicks/(double)_Frequency;}
		}
	}

	///<summary>Provides miscellaneous useful functions.</summary>
	public sealed class Misc {
		private static DateTime DT70 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		///<summary>Use any of the public members of this read-only class, no instantiation provided.</summary>
		private Misc(){ }
		///<summary>Translates a DateTime into an Octal string.</summary>
		public static string DateTimeToOctalString(DateTime dt) {
			// A zero or negative second count, meaning a time at or before DT70, yields an empty
			// string rather than "0".
			TimeSpan ts = (dt.ToUniversalTime() - DT70);
			long s = Convert.ToInt64(ts.TotalSeconds);
			if(s <= 0) return String.Empty;
			return LongToOctalString(s);
		}

		///<summary>Translates a long into an ocatal string.</summary>
		public static string LongToOctalString(long octalValue) {
			StringBuilder os = new StringBuilder();
			// Digits are produced least significant first and prepended, so 8 gives "10" and 64
			// gives "100". Zero or a negative input gives an empty string.
			while (octalValue > 0) {
				long ba = octalValue % 8;
				octalValue = octalValue / 8;
				os.Insert(0,ba.ToString(CultureInfo.InvariantCulture));
			}
			return os.ToString();
		}

		///<summary>Translates an octal string into a ints.</summary>
		public static long OctalStringToLong(string s) { 
			long num = 0;
			for (int ctr = (s.Length - 1); ctr >= 0; ctr--) {
				// Each character is taken as its distance from '0', weighted by a power of 8 for
				// its position from the right, so "17" gives 1*8 + 7 = 15. Characters are not
				// checked, so a non-octal character such as '9' is still added in with its own
				// weight.
				num += (s[ctr] - 48) * (long)System.Math.Pow(8, (s.Length - 1 - ctr));
			}
			return num;
		}

		///<summary>Translates a string into a byte array.</summary>
		public static byte[] StringToBytes(string s) { 
		//used this method instead of default encoding.  
		//For some reason the default translator messes up with strings 
		//that have a "\0" in them
			byte[] buf = new byte[s.Length];
			for(int i = 0; i < s.Length; i++) {
				buf[i] = (byte)s[i];
			}
			return buf;
		}

		///<summary>Translates a byte array into a string.</summary>
		public static string BytesToString(byte[] bytes) {
		//used this method instead of default encoding.  
		//For some reason the default translator messes up with strings 
		//that have a "\0" in them
			int numBytes = bytes.Length;
			// Arrays longer than five bytes use a presized StringBuilder. Shorter ones use plain
			// concatenation, and both paths give the same result.
			if(numBytes > 5) {
				StringBuilder sb = new StringBuilder(numBytes);
				for(int i = 0; i < numBytes; i++) {
					// Each byte maps straight to the char of the same value, so 0x00 through 0xFF
					// round-trip with StringToBytes.
					sb.Append((char)bytes[i]);
				}
				return sb.ToString();
			}
			else {
				string str = "";
				for(int i = 0; i < numBytes; i++) {
					str += (char)bytes[i];
				}
				return str;
			}
		}

		///<summary>Returns the first IPort among the container's components, or null.</summary>
		public static IPort FindPort(System.ComponentModel.IContainer container)
		{
			foreach (System.ComponentModel.IComponent component in container.Components)
			{
				if (component is IPort) return (IPort)component;
			}
			return null;
		}

		public static bool HasValue(string value)
		{
			return ((value != null) && (value.Length > 0));
		}

		internal static int RoundToNext16(int val) {
			if((val % 16) != 0)
				return ((val/16) * 16) + 16;
			return val;
		}
		public static bool FlagIsSet(int flags, int flag) {
			return ((flags & flag) != 0);
		}
		public static int SetFlag(int flags, int flag) {
			// flags is a copy, so the caller's variable is unchanged and only the returned value
			// carries the new bit.
			return (flags |= flag);
		}
		public static int ClearFlag(int flags, int flag) {
			// Clears only the bits of flag, so 0x0F with 0x04 gives 0x0B.
			return flags & ~flag;
		}
	}

	/// <summary>
	/// Provides a record of the asynchronous result of a Put operation on a serial port
	/// </summary>
	public class PutNotifyResult: IAsyncResult {
		#region private/internal variables
		internal bool _CompletedSynchronously = false;
		internal bool _IsCompleted = false;
		private object _AsyncState = null;
		internal ResetEvent _ResetEvent = null;
		#endregion

		public PutNotifyResult(){}
		///<summary>Gets the user associated state information that was passed into the Put operation.</summary>
		public object AsyncState { get { return _AsyncState;}}
		///<summary>Gets the CompletedSynchronously property of this record.</summary>
		/// <remarks>
		/// Since the serial port works via a background thread and an event triggered, this will almost always be false
		/// </remarks>
		public bool CompletedSynchronously { get { return _CompletedSynchronously;}}
		///<summary>Gets the underlying WaitHandle object.</summary>
		public WaitHandle AsyncWaitHandle { 
			get {
                WaitHandle waitHandle = null;
				// A new managed wrapper is built on each read, of the same reset kind as the
				// underlying event, and is then pointed at that event's native handle.
				if(this.ResetEvent.IsManualResetEvent) {
					waitHandle = new System.Threading.ManualResetEvent(false);
				}
				else {
					waitHandle = new System.Threading.AutoResetEvent(false);
				}
				// ResetEvent above creates _ResetEvent if needed, so _ResetEvent is not null by
				// the time this line runs.
				CompatibilityUtils.SetWaitHandleHandle(ref waitHandle, _ResetEvent.Handle);
				return waitHandle;
			}
		}
		///<summary>Gets whether or not the PutNotifyResult is completed.</summary>
		public bool IsCompleted { get { return _IsCompleted;}}
		///<summary>Gets the underlying ResetEvent object</summary>
		public ResetEvent ResetEvent { get { if(_ResetEvent == null) _ResetEvent = new ResetEvent(false, false); return _ResetEvent;}}
	}

	///<summary>Used to query the state of the modem control lines</summary>
	public struct ModemStatus {
		private uint status;
		internal bool _Dtr;
		internal bool _Rts;
		/// <summary>
		/// DTR and RTS are outputs the port sets, so they are passed in separately rather than read
		/// from the status bits.
		/// </summary>
		internal ModemStatus(uint val, bool dtr, bool rts) {
			status = val;
			_Dtr = dtr;
			_Rts = rts;
		}

		private ModemStatus(int modemStatus) {
			status = (uint)modemStatus;
			_Dtr = false;
			_Rts = false;
		}
		
		///<summary>Gets whether or not the CTS line is high.</summary>
		public bool Cts {get { return ((status & 0x10u)!=0);}}
		///<summary>Gets whether or not the DSR line is high.</summary>
		public bool Dsr {get { return ((status & 0x20u)!=0);}}
		///<summary>Gets whether or not the DCD line is high.</summary>
		public bool Dcd {get { return ((status & 0x80u)!=0);}}
		///<summary>Gets whether or not the ring indicator line is set.</summary>
		public bool Ring {get { return ((status & 0x40u)!=0);}}
		///<summary>Gets whether or not the DTR line is high.</summary>
		public bool Dtr {get {return _Dtr;}}
		///<summary>Gets whether or not the RTS line is high.</summary>
		public bool Rts {get {return _Rts;}}
		///<summary>Gets a string representation of the MCS line states.</summary>
		public override string ToString() {
			// Uppercase marks a line that is high and lowercase one that is low, for example
			// "CTS,dsr,DCD,dtr,RTS,ring".
			return
				(Cts?"CTS":"cts") + "," + 
				(Dsr?"DSR":"dsr") + "," + 
				(Dcd?"DCD":"dcd") + "," +
				(Dtr?"DTR":"dtr") + "," +
				(Rts?"RTS":"rts") + "," +
				(Ring?"RING":"ring");
		}
	}

	/// <summary>Used to store the setting of attributes in a particular line.</summary>
	/// <remarks>
	/// Setting of the individual properties will cause a call to Port.SetDCB if the port
	/// is open.
	/// </remarks>
	public class LineSettingsType {
		internal ComPort _port;
		public LineSettingsType(ComPort port) {
			_port = port;
		}
		internal ComPort Port {
			get {return _port;}
			set {_port = value;}
		}
		///<summary>Gets or sets the number of bits per second.</summary>
		[DefaultValue(19200)]
		public int Baud {
			get {return _port._Baud;}
			set {
				// While the port is closed the value is only stored and checked when the port
				// opens. While it is open the old value is restored if SetDCB fails, so the stored
				// setting never stays at a rejected value.
				if(!_port.Open) {
					_port._Baud = value;
				}
				else {
					int oldBaud = _port._Baud;
					_port._Baud = value;
					if(!_port.SetDCB()) {
						_port._Baud = oldBaud;
						throw new ComPortConfigurationException(ErrorCodes.InvalidBaud);
					}
				}
			}
		}
		///<summary>Gets or sets the number of Data Bits per frame.</summary>
		[DefaultValue(8)]
		public int DataBits {
			get {return _port._DataBits;}
			set {
				// The range check runs before the open test, so values outside 5 to 8 are rejected
				// even while the port is closed.
				if(value < 5 || value > 8)
					throw new ArgumentOutOfRangeException("DataBits");
				if(!_port.Open) {
					_port._DataBits = (byte)value;
				}
				else {
					byte oldDataBits = _port._DataBits;
					_port._DataBits = (byte)value;
					if(!_port.SetDCB()) {
						_port._DataBits = oldDataBits;
						throw new ComPortConfigurationException(ErrorCodes.InvalidDataBits);
					}
				}
			}
		}
		///<summary>Gets or sets the parity type to use.</summary>
		[DefaultValue(ParityType.None)]
		public ParityType Parity {
			get {return (ParityType)_port._Parity;}
			set {
				if(!_port.Open) {
					_port._Parity = (byte)value;
				}
				else {
					byte oldParity = _port._Parity;
					_port._Parity = (byte)value;
					if(!_port.SetDCB()) {
						_port._Parity = oldParity;
						throw new ComPortConfigurationException(ErrorCodes.InvalidParity);
					}
				}
			}
		}
		///<summary>Gets or sets the number of StopBits to use.</summary>
		[DefaultValue(StopBitsType.One)]
		public StopBitsType StopBits {
			get {return (StopBitsType)_port._StopBits;}
			set {
				if(!_port.Open) {
					_port._StopBits = (byte)value;
				}
				else {
					byte oldStopBits = _port._StopBits;
					_port._StopBits = (byte)value;
					if(!_port.SetDCB()) {
						_port._StopBits = oldStopBits;
						throw new ComPortConfigurationException(ErrorCodes.InvalidStopBits);
					}
				}
			}
		}
		///<summary>Gets a string representation of this object.</summary>
		public override string ToString() {
			StringBuilder sb = new StringBuilder();
			sb.Append(DataBits.ToString());
			switch(Parity) {
				case ParityType.Even:
					sb.Append("E");
					break;
				case ParityType.Mark:
					sb.Append("M");
					break;
				case ParityType.None:
					sb.Append("N");
					break;
				case ParityType.Odd:
					sb.Append("O");
					break;
				case ParityType.Space:
					sb.Append("S");
					break;
			}
			switch(StopBits) {
				case StopBitsType.One:
					sb.Append("1");
					break;
				case StopBitsType.OnePointFive:
					sb.Append("1.5");
					break;
				case StopBitsType.Two:
					sb.Append("2");
					break;
			}
			sb.Append(", " + Baud.ToString());
			return sb.ToString();
		}
		///<summary>Parses a string and sets the DataBits, Parity, StopBits and Baud settings to the values in the string.</summary>
		/// <example>
		/// The following code demonstrates parsing a string descriptor:
		/// 
		/// <code>
		/// //reset port to initial default settings
		/// comPort.LineSettings.Parse("8N1, 19200");  
		/// </code>
		/// </example>
		public bool Parse(string lineSettingsDescriptor) {
			//be flexible about the settings, but enforce the form rule
			//8N1, 115200
			if(lineSettingsDescriptor.Length < 3 || !char.IsDigit(lineSettingsDescriptor[0])) {
				return false;
			}
			try {
				lineSettingsDescriptor = lineSettingsDescriptor.ToUpper();

				//get data bits
				char c = lineSettingsDescriptor[0];
				int DataBits = int.Parse(c.ToString());

				//get parity
				ParityType Parity;
				c = lineSettingsDescriptor[1];
				switch(c) {
					case 'E':
						Parity = ParityType.Even;
						break;
					case 'M':
						Parity = ParityType.Mark;
						break;
					case 'N':
						Parity = ParityType.None;
						break;
					case 'O':
						Parity = ParityType.Odd;
						break;
					case 'S':
						Parity = ParityType.Space;
						break;
					default:
						return false;
				}

				//get stopbits
				StopBitsType StopBits;
				// '2' is checked first so that "8N2" is never read as 1.5. "1.5" is only searched
				// for at indices 2 to 4, so "8N1.5, 9600" gives OnePointFive while "8N1, 9600"
				// gives One.
				if(lineSettingsDescriptor[2] == '2') {
					StopBits = StopBitsType.Two;
				}
				else if(lineSettingsDescriptor.Length >= 5 && lineSettingsDescriptor.IndexOf("1.5", 2, 3) > -1) {
					StopBits = StopBitsType.OnePointFive;
				}
				else if(lineSettingsDescriptor[2] == '1') {
					StopBits = StopBitsType.One;
				}
				else {
					return false;
				}

				//get baud
				//optional param
				string[] types = lineSettingsDescriptor.Split(',');
				// Without a comma the current baud is kept, so "7E1" changes only the frame
				// settings.
				int Baud = this.Baud;
				if(types.Length > 1)
					Baud = int.Parse(types[1].Trim());

				// Every value is parsed before any is applied, so a bad string leaves all settings
				// unchanged. Once setting starts, a SetDCB failure on a later property throws into
				// the catch, and the properties set before it keep their new values.
				this.DataBits = DataBits;
				this.Parity = Parity;
				this.StopBits = StopBits;
				this.Baud = Baud;
				return true;
			}
			catch {
				return false;
			}
		}
	}

	/// <summary>Used to store or record the setting of attributes for a particular port.</summary>
	/// <remarks>
	/// Setting a property on this object to a new value if the port is open will implicitly
	/// cause a call to port.SetDCB.  If there are multiple properties you wish to set, consider
	/// calling the Begin/EndDCBUpdate methods to batch the results into one call to SetDCB.
	/// </remarks>
	public class HardwareFlowControlOptions {
		internal ComPort _port;
		internal HardwareFlowControlOptions(ComPort port) {
			_port = port;
		}
		///<summary>Sets the options so that all switches are on.</summary>
		public void AllOn() {
			// On an open port, the four setters are batched into one DCB update. A null _port
			// still fails in the setters below.
			if(_port != null && _port.Open) _port.BeginDCBUpdate();
			UseDtr = true;
			UseRts = true;
			RequireCts = true;
			RequireDsr = true;
			if(_port != null && _port.Open) _port.EndDCBUpdate();
		}

		///<summary>Sets the options so that all switches are off.</summary>
		public void AllOff() {
			if(_port != null && _port.Open) _port.BeginDCBUpdate();
			UseDtr = false;
			UseRts = false;
			RequireCts = false;
			RequireDsr = false;
			if(_port != null && _port.Open) _port.EndDCBUpdate();
		}

		internal ComPort Port {
			get {return _port;}
			set {_port = value;}
		}
		///<summary>Gets or sets whether or not to use the DTR for hardware flow control.</summary>
		[DefaultValue(false)]
		public bool UseDtr {
			get {return _port._UseDTR;}
			set {
				_port._UseDTR = value;
				// Unlike LineSettingsType, the SetDCB result is ignored here, and the new value
				// stays stored even when the call fails.
				_port.SetDCB();
			}
		}
		///<summary>Gets or sets whether or not to use the RTS for haerdware flow control.</summary>
		[DefaultValue(false)]
		public bool UseRts {
			get {return _port._UseRTS;}
			set {
				_port._UseRTS = value;
				_port.SetDCB();
			}
		}
		///<summary>Gets or sets whether or not to require the CTS signal for outgoing flow control.</summary>
		[DefaultValue(false)]
		public bool RequireCts {
			get {return _port._RequireCTS;}
			set {
				_port._RequireCTS = value;
				_port.SetDCB();
			}
		}
		///<summary>Gets or sets whether or not to require th DSR signal for outgoing flow control.</summary>
		[DefaultValue(false)]
		public bool RequireDsr {
			get {return _port._RequireDSR;}
			set {
				_port._RequireDSR = value;
				_port.SetDCB();
			}
		}
		///<summary>Gets a string representation of this object.</summary>
		public override string ToString() {
			ArrayList list = new ArrayList();
			if(_port._RequireCTS) {
				list.Add("RequireCTS");
			}
			if(_port._RequireDSR) {
				list.Add("RequireDSR");
			}
			if(_port._UseDTR) {
				list.Add("UseDTR");
			}
			if(_port._UseRTS) {
				list.Add("UseRTS");
			}
			if(list.Count > 0) {
				StringBuilder sb = new StringBuilder();
				// Joins all entries but the last with ", " and then appends the last one, so there
				// is no trailing comma. With no flags set, "None" is returned.
				for(int i = 0; i < list.Count - 1; i++) {
					sb.Append(list[i] + ", ");
				}
				sb.Append(list[list.Count -1]);
				return sb.ToString();
			}
			return "None";
		}
	}

	///<summary>Used for storing ip addresses to be used on a WinsockPort.</summary>
	public class IPEndPointHelper {
		private string _address;
		private string localAddress = "";
		private int _port = 23;
		/// <summary>
		/// Creates a default IPEndPointHelper that uses the localhost and default port 23
		/// </summary>
		public IPEndPointHelper(){
			// The first address of the local host becomes the default. Storing it in localAddress
			// lets ShouldSerializeAddress leave that default out when serializing.
			IPHostEntry hostEntry = Dns.Resolve(Dns.GetHostName());
			if (hostEntry.AddressList.Length > 0) {
				this.Address = new IPEndPoint (hostEntry.AddressList[0], 23).Address.ToString();
			}
			this.localAddress = this.Address;
		}
		///<summary>Creates an IPEndPointHelper from an IPEndPoint.</summary>
		public IPEndPointHelper(IPEndPoint ipEndPoint){
			this.Address = ipEndPoint.Address.ToString();
			this._port = ipEndPoint.Port;
		}
		///<summary>Gets or sets the address portion of the IPEndPoint, either an IP address or a host name.</summary>
		public string Address {
			get {return _address;}
			set {
				if(_address != value){
					_address = value;
				}
				if(_address.IndexOf(":") > 0) {
					_address = value;
				}
			}
		}
		///<summary>Gets whether or not the address string will be serialized to XML when the IPEndPointHelper object is serialized.</summary>
		protected bool ShouldSerializeAddress(){
			// Serialization is skipped only while the address still equals the one resolved at
			// construction.
			return (this._address != this.localAddress);
		}
		///<summary>Gets or sets the port portion of the IPEndPoint.</summary>
		[DefaultValue(23)]
		public int Port {
			get {return _port;}
			set {_port = value;}
		}
		///<summary>Gets the IPEndPoint form of this object.</summary>
		public IPEndPoint ToIPEndPoint() {return new IPEndPoint(IPAddress.Parse(_address), _port);}
		internal static IPHostEntry Resolve(string address){
			return Dns.Resolve(address);
		}
		/// <summary>
		/// Resolves the humanized WinsockPort.Address name into an IP address
		/// </summary>
		/// <remarks>Updates this.Address with the resolved IP address</remarks>
		public bool ResolveAddress(){
			Regex r = new Regex(@"((\d){1,3}\.){3}(\d){1,3}");
			Match m = r.Match(_address);
			if(m.Success){
				return true;
			}
			IPHostEntry lookupResult = Dns.Resolve(_address);
			if(lookupResult.AddressList.Length > 0){
				// Only the first resolved address is kept, and it overwrites the stored name.
				_address = lookupResult.AddressList[0].ToString();
				return true;
			}
			return false;
		}
		///<summary>Gets a string representation of this instance.</summary>
		public override string ToString(){ return string.Format("{0}:{1}",this.Address,this.Port);}

		///<summary>Creates a new IPEndPointHelper from the specified combined string.</summary>
		public static IPEndPointHelper FromString(string addressAndPort) {
			IPEndPointHelper ipeph = null;
			Exception e = null;
			try {
				// The colon must come after at least one character. Only the first two parts are
				// used, so any text after a second colon is ignored.
				if(addressAndPort.IndexOf(":") > 0) {
					string[] addr = addressAndPort.Split(new char[]{':'});
					if(addr.GetUpperBound(0) > 0) {
						// The parameterless constructor performs a local DNS lookup before the
						// address given here replaces the one it found.
						ipeph = new IPEndPointHelper();
						ipeph.Address = addr[0];
						ipeph.Port = int.Parse(addr[1]);
						return ipeph;
					}
				}
			} catch(Exception ex){e = ex;}
			throw new FormatException("Invalid input string", e);
		}
	}
}
