/*
 * Drives one serial port through native comm calls and exposes it as a component whose line,
 * buffer and flow-control properties are mirrored into a DCB whenever the port is open. Opening
 * starts a dispatcher thread. It waits for comm events, hands incoming bytes to DataAvail handlers
 * and capture streams, and turns break, error, transmit-empty and modem-line events into their own
 * events. Outgoing data goes through Put into an OutputBuffer, which an output thread created on
 * demand drains into the driver queue. The shared flags killThreads, portClosing, disposing and
 * disposed are read through StillValid, so either thread and any event handler can stop the other
 * work between steps. ClosePort and ClosePortPrim wake both threads before the handle goes away,
 * and handler exceptions go to PortException or are rethrown when nobody subscribes.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Text.RegularExpressions;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using DraraTix.TransPort.Structs;
using DraraTix.TransPort.Platform;
using DraraTix.TransPort.Structs.Constants;


namespace DraraTix.TransPort
{
	/// <summary>
	/// Property setters called while the port is closed only store values, which OpenPortPrim and
	/// CreateDCB apply at the next open; while open, most setters push the change to the driver at
	/// once.
	/// </summary>
	public class ComPort : TransPortBaseComponent, IPort, ILoggable, IDisposable
	{
		#region Fields

		/// <summary>
		/// Returned by the WaitFor and SendAndWait wrappers when the wait threw and the exception
		/// was passed to a PortException subscriber instead of propagating.
		/// </summary>
		private const int WF_EXCEPTION = -3;
		/// <summary>
		/// Upper bound on one read in Dispatcher; bytes queued beyond this are left in the driver
		/// queue for that pass.
		/// </summary>
		private const int MAX_READ_BUFFER_SIZE = 8192;
		/// <summary>
		/// Win32 error codes that Dispatcher treats as the port being unusable, closing the port or
		/// stopping the loop instead of raising an API failure.
		/// </summary>
		private const int ERROR_INVALID_HANDLE = 6;
		private const int ERROR_GEN_FAILURE = 31;
		/// <summary>
		/// Bit masks within DCB.Flags for the Win32 fDsrSensitivity, fTXContinueOnXoff and fNull
		/// fields, used only by CreateDCB.
		/// </summary>
		private const int DCB_FLAGS_fDsrSensitivity = 0x40;
		private const int DCB_FLAGS_fTXContinueOnXoff = 0x80;
		private const int DCB_FLAGS_fNull = 0x800;

		/// <summary>
		/// Helper that does the pattern matching for WaitFor and SendAndWait; every wrapper
		/// overwrites its Timeout before waiting.
		/// </summary>
		private WaitFor _WaitFor;
		/// <summary>
		/// Set by DoPortOpenClose to the dispatcher Thread object's hash code on open and to 0 on
		/// close.
		/// </summary>
		internal int _DispatcherThreadID = 0;
		private IDebugLog debugLog;
		private DataMatchPacket _dataPacket;
		internal TimerCollection _timers;

		private System.ComponentModel.Container components = null;
		/// <summary>
		/// disposing is raised at the start of Dispose and never cleared; together with disposed it
		/// makes StillValid false, so both threads and all event loops stop.
		/// </summary>
		private bool disposed = false;
		private bool disposing = false;
		/// <summary>
		/// Created on the first Put and reset to null by OutputThread when it exits, so the next
		/// Put starts a new one.
		/// </summary>
		private Thread outputThread = null;
		/// <summary>
		/// Shared stop flag for the dispatcher and output loops; set by the close paths and by
		/// Dispatcher on fatal handle errors, and cleared only at the start of OpenPort.
		/// </summary>
		private bool _killThreads = false;
		internal OutputBuffer outputBuffer = null;
		private ManualResetEvent writeEvent = new ManualResetEvent(false);
		/// <summary>
		/// Wakes OutputThread from its idle wait; Put sets it after queuing data, and ClosePort
		/// sets it so the thread can see the stop flags.
		/// </summary>
		private AutoResetEvent outputEvent = new AutoResetEvent(false);
		/// <summary>
		/// Signalled by Dispatcher as it exits; ClosePortPrim resets it before closing the handle
		/// and then waits up to 2 seconds on it.
		/// </summary>
		private ResetEvent dispatcherEndResetEvent = new ResetEvent(false,false);
		/// <summary>
		/// Streams registered by Capture; the ArrayList index is the handle returned to callers,
		/// and every access locks the list itself.
		/// </summary>
		private ArrayList CapturedStreams = new ArrayList();
		/// <summary>
		/// True while ClosePort is tearing down; concurrent ClosePort calls wait on it, and
		/// StillValid treats it as invalid.
		/// </summary>
		private bool portClosing = false;
		private Thread dispatcherThread = null;
		/// <summary>
		/// Created by the dispatcher thread on its first run and passed to the platform wait and
		/// read calls; the close paths set it to release a pending wait.
		/// </summary>
		private AutoResetEvent overlapSignalEvent = null;
		/// <summary>
		/// Exists only while InterCharDelay is positive, and is used only as a timed wait between
		/// single-byte writes.
		/// </summary>
		private ResetEvent _InterCharResetEvent = null;

		internal bool _hasHandle = false;
		/// <summary>
		/// IntPtr.Zero means no handle; _hasHandle backs the public Open state and is set only
		/// after OpenPort has passed all its error checks.
		/// </summary>
		internal IntPtr _PortHandle = IntPtr.Zero;
		private int _ComNumber = 0;
		/// <summary>
		/// Chunk size for Put(Stream), and the budget OutputThread compares against the bytes
		/// already in the driver output queue.
		/// </summary>
		private int _outsize = 4096;
		internal Tweaks _Tweaks = null;
		private object _Tag;
		private int _InterCharDelay = 0;  //ms delay between sending characters, default 0

		internal int _Baud = 19200;
		internal bool _DTR = true;
		internal bool _RTS = true;
		internal bool _RequireDSR = false;
		internal bool _RequireCTS = false;
		/// <summary>
		/// Written into the DCB XonLim and XoffLim. They start at 70 and 30 and are recomputed as
		/// percentages of the input buffer only when InputBufferSize or a threshold is set while
		/// open; with the default thresholds and buffer size that gives 70*4096/100 = 2867 and
		/// 30*4096/100 = 1228.
		/// </summary>
		private short _XOnLimit = 70;
		private short _XOffLimit = 30;
		internal byte _DataBits = (byte)8;
		/// <summary>
		/// Raw DCB values; 0 parity and 0 stop bits are the Win32 NOPARITY and ONESTOPBIT codes.
		/// </summary>
		internal byte _Parity =  (byte)0;
		internal byte _StopBits = (byte)0;
		private byte _XOnChar = 17;
		private byte _XOffChar = 19;
		internal bool _RS485Mode = false;
		/// <summary>
		/// When set, CreateDCB puts DTR or RTS under the driver's handshake mode instead of driving
		/// it at the _DTR or _RTS level.
		/// </summary>
		internal bool _UseDTR = false;
		internal bool _UseRTS = false;
		private int _InputBufferSize = 4096;
		private int _OutputBufferSize = 4096;
		private int _BufferFullThreshold = 70;
		private int _BufferResumeThreshold = 30;
		/// <summary>
		/// Batching flag from BeginDCBUpdate; while it is set, SetDCB does nothing.
		/// </summary>
		private bool _InUpdate = false;
		/// <summary>
		/// When true, ClosePort neither writes the end entry nor flushes the debug log; the Open
		/// setter always clears it.
		/// </summary>
		internal bool _OpenedByTapi = false;
		internal SoftwareFlowControlOptions _SoftwareFlowControl = SoftwareFlowControlOptions.None;

		#endregion Fields

		#region Constructors

		/// <summary>
		/// Builds all helper objects through InitializeComponent; the port stays closed until Open
		/// is set to true.
		/// </summary>
		public ComPort()
		{
			//
			// Required for Windows.Forms Class Composition Designer support
			//
			InitializeComponent();
		}

		#endregion Constructors

		#region Destructors

		/// <summary>Clean up any resources being used.</summary>
		protected override void Dispose( bool disposing )
		{
			// Sets the field, not the parameter, so StillValid fails at once on every thread, even
			// when this is reached from the finalizer.
			this.disposing = true;
			if(!disposed)
			{
				if(debugLog != null)
					debugLog.IsDisposing = true;
				
				// The port is closed before the helpers are disposed, because ClosePort still
				// writes to debugLog and raises events.
				if(_hasHandle == true)
					ClosePortSafely("ComPort.Dispose", DebugLogType.Error);

				// Managed helpers are released only on the explicit Dispose path; the finalizer
				// path closes the port and leaves them alone.
				if(disposing)
				{
					components.Dispose();
					if(outputBuffer != null)
						outputBuffer.Dispose();
					if(_WaitFor != null)
						_WaitFor.Dispose();
					if(debugLog !=null)
						((IDisposable)debugLog).Dispose();
				}
				GC.KeepAlive(this);
				base.Dispose( disposing );
			}
			// Set outside the guard, so repeated Dispose calls fall through without closing or
			// disposing again.
			disposed = true;
		}

		~ComPort()
		{
			Dispose(false);
		}

		#endregion Destructors
		#region IDisposable Members

		/// <summary>
		/// Hides the base Dispose, so callers holding a ComPort run the full close path and
		/// suppress the finalizer.
		/// </summary>
		public new void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion

		#region Properties

		private bool killThreads
		{
			get {return _killThreads;}
			set {_killThreads = value;}
		}

		#region IPort Members

		/// <summary>
		/// Write-only; keeps the port's copy of the id and the WaitFor helper's copy in step.
		/// </summary>
		internal int DispatcherThreadID
		{
			set 
			{
				_DispatcherThreadID = value;
				_WaitFor.dispatcherThreadID = value;
			}
		}

		#endregion 
		#region ILoggable Members
		bool ILoggable.InDesignMode
		{
			get {return this.DesignMode;}
		}
		#endregion
		#endregion Properties

		#region Port Properties

		/// <summary>
		/// A positive delay creates the pacing event on demand and makes OutputThread write one
		/// byte at a time; setting it back to 0 disposes the event and restores block writes.
		/// </summary>
		[DefaultValue(0)]
		public int InterCharDelay
		{
			get {return _InterCharDelay;}
			set
			{
				_InterCharDelay = value;
				if(_InterCharDelay > 0)
				{
					if(_InterCharResetEvent == null)
						_InterCharResetEvent = new ResetEvent(true,false);
				}
				else
				{
					if(_InterCharResetEvent != null)
					{
						_InterCharResetEvent.Dispose();
						_InterCharResetEvent = null;
					}
				}

			}
		}

		[DefaultValue(false)]
		public bool Open
		{
			// Opening needs a ComNumber other than 0, always takes the configuring open path, and
			// then logs the current settings. Setting the state the port is already in does
			// nothing.
			set
			{
				if(value == true && _hasHandle == false)
				{//open it
					if(_ComNumber == 0)
						throw new ComPortConfigurationException(ErrorCodes.NoComNumber);
					_OpenedByTapi = false;
					OpenPort(IntPtr.Zero);
					WritePortProperties();
				}
				else if((value == false) && (_hasHandle == true))
				{//close it
					debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Open=false");
					ClosePort();
				}
			}
			get{return _hasHandle;}
		}

		[DefaultValue(0)]
		public int ComNumber
		{
			get{return _ComNumber;}
			// Ignored while the port is open, so the number can change only between sessions.
			set{if(_hasHandle == false) _ComNumber = value;}
		}

		/// <summary>
		/// Each get returns a new wrapper bound to this port, as does LineSettings below.
		/// </summary>
		public HardwareFlowControlOptions HardwareFlowControl
		{
			get
			{
				HardwareFlowControlOptions hpo = new HardwareFlowControlOptions(this);
				return hpo;
			}
		}

		public LineSettingsType LineSettings
		{
			get 
			{
				LineSettingsType x = new LineSettingsType(this);
				return x;
			}


		}

		[DefaultValue(SoftwareFlowControlOptions.None)]
		public SoftwareFlowControlOptions SoftwareFlowControl
		{
			get {return _SoftwareFlowControl;}
			set 
			{
				// A change is written to the driver at once only when open; otherwise CreateDCB
				// picks it up at the next open.
				if(_SoftwareFlowControl != value)
				{
					_SoftwareFlowControl = value;
					if(this.Open == true)
					{
						this.Log.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Setting SoftwareFlowControl-{0}", value);
						this.SetDCB();
					}
				}
			}
		}

	
		#endregion
		#region Input Control Properties

		/// <summary>Get the current status of the com port's flow control</summary>
		/// <remarks>If status goes to CtsHold, the  output is suspended and can only resume when CTS is raised again.
		/// </remarks>
		public FlowControlState FlowState
		{
			get
			{
				// Reads the live DCB and COMSTAT. If none of the CTS, DSR, XON/XOFF output or
				// input flow bits is set, the result is Off; otherwise it is On combined with each
				// hold flag the driver reports. Unknown comes back when the port is closed or
				// either query fails. Because the status goes through ClearCommError, pending line
				// errors also raise LineError here.
				if(this.Open == false)
					return FlowControlState.Unknown;

				FlowControlState rReturn = FlowControlState.Unknown;
				DCB myDCB = new DCB();
				if(DLLImports.GetCommState(_PortHandle, ref myDCB))
				{
					COMSTAT myComStat = new COMSTAT();
					uint uiErrors = 0;
					if(ClearCommError(out uiErrors, out myComStat))
					{
						if(Misc.FlagIsSet(myDCB.Flags, TransPortConstants.DCB_FLAGS_fOutxCtsFlow | TransPortConstants.DCB_FLAGS_fOutxDsrFlow | TransPortConstants.DCB_FLAGS_fOutX | TransPortConstants.DCB_FLAGS_fInX))
						{  //If any flow control was enabled
							rReturn = FlowControlState.On;
							if(Misc.FlagIsSet((int)myComStat.Flags, TransPortConstants.COMSTAT_fDsrHold))
								rReturn |= FlowControlState.DsrHold;
							if(Misc.FlagIsSet((int)myComStat.Flags, TransPortConstants.COMSTAT_fCtsHold))
								rReturn |= FlowControlState.CtsHold;
							if(Misc.FlagIsSet((int)myComStat.Flags, TransPortConstants.COMSTAT_fXoffHold))
								rReturn |= FlowControlState.XOffHold;
							if(Misc.FlagIsSet((int)myComStat.Flags, TransPortConstants.COMSTAT_fXoffSent))
								rReturn |= FlowControlState.XOffSent;
						}
						else
							rReturn = FlowControlState.Off;
					}
				}
				else
				{
					this.Log.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "GetCommState failed: {0}", Marshal.GetLastWin32Error());
				}
				return rReturn;
			}
		}


		/// <summary>Gets or sets RTS pin.</summary>
		[DefaultValue(true)]
		public bool Rts
		{
			set
			{
				// Only a real change does anything; while closed, the level is just stored for
				// OpenPortPrim.
				if(_RTS != value)
				{
					if(this.Open==false)
					{
						_RTS = value;
						return;
					}
					this.Log.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Setting RTS-{0}", value);
					_RTS = value;
					// Setting a level explicitly drops RTS handshaking first, so the DCB is
					// rewritten with RTS enable or disable before EscapeCommFunction drives the
					// line.
					if(_UseRTS)
					{
						_UseRTS = false;
						this.SetDCB();
					}
					if(this.Open == true)
					{
						if(!EscapeCommFunction(_RTS?TransPortConstants.SETRTS:TransPortConstants.CLRRTS))
							throw new ComPortException(ErrorCodes.InvalidModemStatus);
						uint ModemStat = 0;
						GetCommModemStatus(out ModemStat);
                        
						// Reports the new state with only rtsChanged set in the delta; the driver
						// delta mask passed is 0.
						DoModemStatusChange(ModemStat, 0, true, false);
					}
				}
			}
			get{return _RTS;}
		}

		/// <summary>Gets or sets DTR pin.</summary>
		[DefaultValue(true)]
		public bool Dtr
		{
			set
			{
				// Unlike Rts, every set runs even when the value is unchanged, and it is logged
				// while the port is closed too.
				this.Log.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Setting DTR-{0}", value);
				_DTR = value;
				if(_UseDTR)
				{
					_UseDTR = false;
					this.SetDCB();
				}
				if(this.Open == true)
				{
					if(!EscapeCommFunction(_DTR?TransPortConstants.SETDTR:TransPortConstants.CLRDTR))
						throw new ComPortException(ErrorCodes.InvalidModemStatus);
					uint ModemStat = 0;
					GetCommModemStatus(out ModemStat);
					DoModemStatusChange(ModemStat, 0, false, true);
				}	
			}
			get{return _DTR;}
		}

		/// <summary>
		/// Dcd, Dsr and Cts each query the driver on every read. A closed port reads false, and a
		/// failed query throws instead of returning a value.
		/// </summary>
		public bool Dcd
		{
			get
			{
				if(this.Open == false)
					return false;
				uint modemStatus;
				if(!GetCommModemStatus(out modemStatus))
					throw new ComPortConfigurationException(ErrorCodes.InvalidModemStatus);
				return (modemStatus & TransPortConstants.MS_RLSD_ON) != 0;
			}
		}

		public bool Dsr
		{
			get
			{
				if(this.Open == false)
					return false;
				uint modemStatus;
				if(!GetCommModemStatus(out modemStatus))
					throw new ComPortConfigurationException(ErrorCodes.InvalidModemStatus);
				return (modemStatus & TransPortConstants.MS_DSR_ON) != 0;
			}
		}

		public bool Cts
		{
			get
			{
				if(this.Open == false)
					return false;
				uint modemStatus;
				if(!GetCommModemStatus(out modemStatus))
					throw new ComPortConfigurationException(ErrorCodes.InvalidModemStatus);
				return (modemStatus & TransPortConstants.MS_CTS_ON) != 0;
			}
		}

		[DefaultValue(false)]
		public bool RS485Mode
		{
			get{return _RS485Mode;}
			set
			{
				// While open, AllOff is called on a fresh HardwareFlowControl wrapper before the
				// flag changes. The rebuilt DCB then takes the RS485 branch, which sets the RS485
				// RTS bit and none of the DTR, RTS handshake or CTS/DSR output flow bits.
				if(_RS485Mode == value)
					return;
				if(this.Open == false)
				{
					_RS485Mode = value;
					return;
				}
				this.Log.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Setting RS485Mode-{0}", value);
				HardwareFlowControl.AllOff();
				_RS485Mode = value;
				this.SetDCB();
			}

		}

		[DefaultValue(4096)]
		public int InputBufferSize
		{
			get{return _InputBufferSize;}
			set
			{
				if(this.Open == false)
				{
					_InputBufferSize = value;
					return;
				}
				// While open, the driver queues are resized first, and a failure throws before any
				// field changes. Both limits are then recomputed inside one Begin/End batch, so a
				// single DCB write follows; 70% and 30% of 8192 give 5734 and 2457.
				if(!SetupComm(value, _OutputBufferSize))
					throw new ComPortConfigurationException(ErrorCodes.InvalidBufferSize);
				this.BeginDCBUpdate();
				_XOnLimit = (short)((_BufferFullThreshold * value) / 100);
				_XOffLimit = (short)((_BufferResumeThreshold * value) / 100);
				_InputBufferSize = value;
				this.EndDCBUpdate();
			}
		}

		[DefaultValue(4096)]
		public int OutputBufferSize
		{
			get{return _OutputBufferSize;}
			set 
			{
				// Only a different value is applied, and unlike InputBufferSize it leaves the
				// flow-control limits alone.
				if(value != _OutputBufferSize)
				{
					if(this.Open == false)
					{
						_OutputBufferSize = value;
						return;
					}
					if(!SetupComm(_InputBufferSize, value))
						throw new ComPortConfigurationException(ErrorCodes.InvalidBufferSize);
					_OutputBufferSize = value;
				}
			}
		}

		public int OutputBufferUsed
		{
			get
			{
				uint cbInQue = 0;
				uint cbOutQue = 0;
				// The arguments are passed in swapped order, so the local named cbInQue receives
				// the driver's output queue count, which is what gets returned; -1 means the
				// status query failed.
				if(this.GetComStatus(out cbOutQue, out cbInQue))
					return (int)cbInQue;
				else
					return -1;
			}
		}

		public int InputBufferUsed
		{
			get
			{
				uint cbInQue = 0;
				uint cbOutQue = 0;
				if(this.GetComStatus(out cbInQue, out cbOutQue))
					return (int)cbInQue;
				else
					return -1;
			}
		}

		[DefaultValue(70)]
		public int BufferFullThreshold
		{
			get{return _BufferFullThreshold;}
			set
			{
				// Percentages outside 0..100 throw even while closed. While open, only XOnLimit is
				// recomputed and written: 80 with a 4096-byte input buffer gives 3276.
				if((value < 0) || (value > 100))
					throw new ComPortConfigurationException(ErrorCodes.InvalidBufferThreshold);
				if(value != _BufferFullThreshold)
				{
					_BufferFullThreshold = value;
					if(this.Open == false)
						return;
					_XOnLimit = (short)((_BufferFullThreshold * _InputBufferSize) / 100);
					this.SetDCB();

				}
			}
		}

		[DefaultValue(30)]
		public int BufferResumeThreshold
		{
			get{return _BufferResumeThreshold;}
			set
			{
				// While open, only XOffLimit is recomputed: 25 with a 4096-byte input buffer gives
				// 1024.
				if((value < 0) || (value > 100))
					throw new ComPortConfigurationException(ErrorCodes.InvalidBufferThreshold);
				if(value != _BufferResumeThreshold)
				{
					_BufferResumeThreshold = value;
					if(this.Open == false)
						return;
					_XOffLimit = (short)((_BufferResumeThreshold * _InputBufferSize) / 100);
					this.SetDCB();
				}
			}
		}

		[DefaultValue((byte)17)]
		public byte XOnChar
		{
			get{return _XOnChar;}
			set
			{
				// Always stored but written to the driver only when open; there is no change
				// check, so each set while open rewrites the DCB, and XOffChar behaves the same.
				_XOnChar = value;
				if(this.Open == false)
					return;
				this.SetDCB();
			}
		}

		[DefaultValue((byte)19)]
		public byte XOffChar
		{
			get{return _XOffChar;}
			set
			{
				_XOffChar = value;
				if(this.Open == false)
					return;
				this.SetDCB();
			}
		}

		#endregion

		#region Debug Properties

		public IDebugLog Log
		{
			get{return debugLog;}
		}

		public string Identity
		{
			// For ComNumber 3 this gives COM[3].
			get {return string.Format("COM[{0:G}]", this.ComNumber);}
		}
	
		public DataMatchPacket DataPacket
		{
			get {return _dataPacket;}
		}

		public IntPtr PortHandle
		{
			get{return _PortHandle;}
		}

		#endregion

		#region Misc Properties

		[DefaultValue((string)null)]
		public object Tag
		{
			set { _Tag = value;}
			get { return _Tag;}
		}

		public TimerCollection Timers
		{
			get{return _timers;}
		}

		public Tweaks Tweaks
		{
			get{return _Tweaks;}
		}

		public Match WaitForLastMatch
		{
			// Read straight from the WaitFor helper, so it reflects whichever wait ran last.
			get{return _WaitFor.LastMatch;}
		}

		#endregion

		#region Action Methods

		#region Output Functions 

		public PutNotifyResult Put(byte[] bytes)
		{
			// Throws when closed. Data is appended to the output buffer first. The output thread
			// is then started if none exists (on the first Put, or after the previous thread
			// ended); otherwise outputEvent wakes it. The result is whatever OutputBuffer.Write
			// reported, and the bytes are written later by that thread.
			if(this.Open == false)
				throw new ComPortException(ErrorCodes.PortClosed);
			if(outputBuffer == null)
				outputBuffer = new OutputBuffer();
			PutNotifyResult WriteResult = outputBuffer.Write(bytes);
			if(outputThread == null)
				StartOutputThread();
			else
				outputEvent.Set();
			return WriteResult;
		}

		public PutNotifyResult Put(byte b)
		{
			byte[] bytes = new byte[1] {b};
			return Put(bytes);
		}

		public PutNotifyResult Put(char c)
		{
			return Put((byte)c);
		}

		public PutNotifyResult Put(string s)
		{
			return Put(Misc.StringToBytes(s));
		}


		public PutNotifyResult Put(Stream stream)
		{
			// Reads the stream to its end in _outsize chunks and trims the last one, so 10000
			// bytes go out as 4096, 4096 and 1808. Returns the last chunk's result, or null for an
			// empty stream; the stream is neither closed nor rewound here.
			int count;
			PutNotifyResult pnr = null;
			do
			{
				byte[] bytes = new byte[_outsize];
				count = stream.Read(bytes, 0, _outsize);
				if(count == 0)
					break;
				if(count < _outsize)
				{
					byte[] partial = new byte[count];
					Array.Copy(bytes, 0, partial, 0, count);
					bytes = partial;
				}
				pnr = Put(bytes);
			} while(count > 0);
			return pnr;
		}

		public PutNotifyResult Put(byte[] bytes, int index, int count)
		{
			// count is clamped to the bytes after index: length 10, index 8, count 5 sends 2
			// bytes. When nothing is left, it returns null without checking the port.
			if(bytes.Length < index+count)
				count = bytes.Length - index;
			if(count > 0)
			{
				byte[] btemp = new byte[count];
				Array.Copy(bytes, index, btemp, 0, count);
				return Put(btemp);
			}
			else
				return null;
		}

		public PutNotifyResult Put(byte[] bytes, int index)
		{
			// Sends from index to the end; an index at or past the end returns null.
			if(index < bytes.Length)
			{
				byte[] btemp = new byte[bytes.Length - index];
				Array.Copy(bytes, index, btemp, 0, btemp.Length);
				return Put(btemp);
			}
			else
				return null;
		}

		public PutNotifyResult Put(params object[] o)
		{
			// Dispatches each argument by its runtime type, in order, so mixed pieces queue as one
			// sequence, and a char[] goes one byte per element. Any other type throws
			// ArgumentException after the earlier arguments are already queued. Returns the last
			// result, or null when there are no arguments.
			PutNotifyResult pnr = null;
			for(int i=0; i<o.Length; i++)
				if(o[i] is byte)
					pnr = Put((byte)o[i]);
				else if(o[i] is byte[])
					pnr = Put((byte[])o[i]);
				else if(o[i] is char)
					pnr = Put((char)o[i]);
				else if(o[i] is char[])
				{
					for(int j=0; j<((char[])o[i]).Length; j++)
						pnr = Put((byte)(((char[])o[i])[j]));
				}
				else if(o[i] is string)
					pnr = Put((string)o[i]);
				else if(o[i] is Stream)
					pnr = Put((Stream)o[i]);
				else if(o[i] is CharConstant)
					pnr = Put((byte)((CharConstant)o[i]));
				else
					throw new ArgumentException("Invalid type for Put");
			return pnr;
		}

		#endregion

		#region Input Functions (WaitFor)

		///<summary>Waits indefinitely for a single 
		///regular expression</summary>
		///<param name="waitString">The regular expression to parse the buffer
		///for</param>
		///<returns>0=matched waitString,
		///-2=port closed</returns>
		public int WaitFor(string waitString)
		{
			// Timeout 0 is the no-timeout form. An exception from the wait goes to
			// DoPortException: with a PortException subscriber the call returns WF_EXCEPTION (-3),
			// and without one the exception is rethrown.
			_WaitFor.Timeout = 0;
			int iRes = WF_EXCEPTION;
			try
			{
				iRes = _WaitFor.Wait(new string[1] {waitString});
			}
			catch(Exception E)
			{
				DoPortException(E);
			}

			return iRes;
		}

		/// <summary>Waits indefinitely for one of multiple 
		///regular expressions</summary>
		/// <param name="waitStrings">A params array of regular expressions to 
		/// parse the buffer for</param>
		/// <returns>0=WaitFor1 matched, 1=WaitFor2 matched, and so on,
		/// -1=timed out,
		/// -2=port closed</returns>
		public int WaitFor(params string[] waitStrings)
		{
			_WaitFor.Timeout = 0;
			int iRes = WF_EXCEPTION;
			try
			{
				// The result is the 0-based index of the pattern that matched, with the same
				// exception route as above.
				iRes = _WaitFor.Wait(waitStrings);
			}
			catch(Exception E)
			{
				DoPortException(E);
			}
			return iRes;
		}

		///<summary>Waits for a single regular expression</summary>
		///<param name="timeout">The number of milliseconds to wait before timing out</param>
		///<param name="waitString">The regular expression to parse the buffer for</param>
		///<returns>0=matched waitString, 
		/// -1=timed out, 
		/// -2=port closed</returns>
		public int WaitFor(int timeout, string waitString)
		{
			// The timeout is stored on the shared helper, where it stays until the next wrapper
			// call overwrites it.
			_WaitFor.Timeout = timeout;
			int iRes = WF_EXCEPTION;
			try
			{
				iRes = _WaitFor.Wait(new string[1] {waitString});
			}
			catch(Exception E)
			{
				DoPortException(E);
			}
			
			return iRes;
		}

		/// <summary>Waits for one of multiple regular expressions</summary>
		/// <param name="timeout">The number of milliseconds to wait before timing out</param>
		/// <param name="waitStrings">A params array of regular expressions to parse the buffer for</param>
		/// <returns>0=WaitFor1 matched, 1=WaitFor2 matched, and so on,
		/// -1=timed out,
		/// -2=port closed</returns>
		public int WaitFor(int timeout, params string[] waitStrings)
		{
			_WaitFor.Timeout = timeout;
			int iRes = WF_EXCEPTION;
			try
			{
				iRes = _WaitFor.Wait(waitStrings);
			}
			catch(Exception E)
			{
				DoPortException(E);
			}
			return iRes;
		}

		#endregion
		#region Auto Functions (SendAndWait)
		/// <summary>Continues to send a packet until one of multiple regular expressions match</summary>
		/// <param name="waitStrings">A params array of regular expressions to parse the buffer for</param>
		/// <returns><para>If successful, the index (0-based) of the waitStrings array that matched
		/// the buffer</para><para> -1=timed out,  -2=port closed</para></returns>
		public int SendAndWait(params string[] waitStrings)
		{
			// Delegates to the helper's SendAndWait with no timeout; exceptions follow the same
			// WF_EXCEPTION route as WaitFor.
			_WaitFor.Timeout = 0;
			int iRes = WF_EXCEPTION;
			try
			{
				iRes = _WaitFor.SendAndWait(waitStrings);
			}
			catch(Exception E)
			{
				DoPortException(E);
			}
			return iRes;
		}

		/// <summary>Continues to send a packet until one of multiple regular expressions match</summary>
		/// <param name="timeout">The number of milliseconds to wait before timing out on a match</param>
		/// <param name="waitStrings">A params array of regular expressions to parse the buffer for</param>
		/// <returns><para>If successful, the index (0-based) of the waitStrings array that matched
		/// the buffer</para><para> -1=timed out,  -2=port closed</para></returns>
		public int SendAndWait(int timeout, params string[] waitStrings)
		{
			_WaitFor.Timeout = timeout;
			int iRes = WF_EXCEPTION;
			try
			{
				iRes = _WaitFor.SendAndWait(waitStrings);
			}
			catch(Exception E)
			{
				DoPortException(E);
			}
			return iRes;
		}

		#endregion
		#region Capture Functions

		public int Capture(Stream captureStream)
		{
			// Registers a stream to get a copy of every chunk DoDataAvail delivers; returns its
			// list index as the handle, or -1 for null.
			if(captureStream == null)
				return -1;
			this.debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Capture start");
			lock(CapturedStreams)
			{
				return CapturedStreams.Add(captureStream);
			}
		}

		public void ReleaseCapture(int handle)
		{
			this.debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Capture end");
			lock(CapturedStreams)
			{
				// Handles are list indices, so removing one shifts every later handle down by one;
				// an out-of-range handle throws IndexOutOfRangeException.
				if(handle >= 0 && handle < CapturedStreams.Count)
					CapturedStreams.RemoveAt(handle);
				else
					throw new IndexOutOfRangeException();
			}
		}


		public void ReleaseAllCaptures()
		{
			this.debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Capture ReleaseAll");
			lock(CapturedStreams)
			{
				CapturedStreams.Clear();
			}
		}

		protected void DoCapture(DataAvailEventArgs e)
		{
			// Runs on the dispatcher thread under the list lock. A stream that throws is reported
			// through OnCaptureStreamError and the loop moves on; if the port stops being valid
			// mid-loop, the remaining streams are skipped.
			lock(CapturedStreams)
			{
				for(int i=0; i < CapturedStreams.Count; i++)
				{
					try
					{
						if(StillValid() == false)
							return;
						debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "DoCapture");
						((Stream)CapturedStreams[i]).Write(e.Data(), 0, e.Size);
					}
					catch(Exception E)
					{
						OnCaptureStreamError(new CaptureStreamErrorEventArgs((Stream)CapturedStreams[i], E));
					}
				}
			}
		}
		#endregion

		public bool PortAvailable(int comNumber)
		{
			// Probes by opening and closing at once; -1 is the invalid handle value, so a port
			// that exists but is held elsewhere reads as unavailable.
			IntPtr handle = PlatformPort.OpenPortDefault(comNumber);
			if(handle == ((System.IntPtr)(-1)))
				return false;
			DLLImports.CloseHandle(handle);
			return true;
		}

		public bool PortInstalled(int comNumber)
		{
			IntPtr handle = PlatformPort.OpenPortDefault(comNumber);
			if(handle == ((System.IntPtr)(-1)))
			{
				// Unlike PortAvailable, a failure with access denied counts as installed; any
				// other open failure means not installed.
				if(Marshal.GetLastWin32Error() != (int)Structs.Constants.ErrorCodes.ERROR_ACCESS_DENIED)
					return false;
			}
			else
			{
				DLLImports.CloseHandle(handle);
				return true;
			}
			return true;
		}

		#endregion
		#region Internal and Private Methods

		internal bool OpenPort(IntPtr handle)
		{
			// A non-zero handle is adopted as it is, with no configuration; IntPtr.Zero opens and
			// configures the port through OpenPortPrim. When a handle already exists, the call
			// returns true at once.
			if(_PortHandle != IntPtr.Zero)
				return true;
			debugLog.AddDebugEntry(DebugLogType.Start, DebugLogSubType.Start, _ComNumber);
			try
			{
				killThreads = false;
				Structs.Constants.ErrorCodes retCode;

				int iRetVal = 0;
				if(handle == System.IntPtr.Zero)
				{
					iRetVal= this.OpenPortPrim();
				}
				else
					_PortHandle = handle;

				// The dispatcher starts only on success, before the error mapping; Open becomes
				// true only after every check below passes.
				killThreads = !(iRetVal == 0);
				if(killThreads == false)
					this.StartDispatcher();
				debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "OpenPort={0}", iRetVal);
				retCode = (Structs.Constants.ErrorCodes)iRetVal;

				// Access denied maps to AlreadyOpen and file-not-found to InvalidComNumber.
				// ERROR_INVALID_USER_BUFFER and ERROR_TIMEOUT are codes OpenPortPrim sets itself
				// for SetupComm and SetCommTimeouts failures.
				if(retCode == Structs.Constants.ErrorCodes.ERROR_ACCESS_DENIED)
					throw new ComPortException(ErrorCodes.AlreadyOpen);
				if(retCode == Structs.Constants.ErrorCodes.ERROR_FILE_NOT_FOUND)
					throw new ComPortException(ErrorCodes.InvalidComNumber);
                
				if(retCode == Structs.Constants.ErrorCodes.ERROR_INVALID_USER_BUFFER)
					throw new ComPortConfigurationException(ErrorCodes.InvalidBufferSize);
				if(retCode == Structs.Constants.ErrorCodes.ERROR_TIMEOUT)
					throw new ComPortException(ErrorCodes.ApiFailure);
				if(retCode == Structs.Constants.ErrorCodes.ERROR_DEV_NOT_EXIST)
					throw new ComPortException(ErrorCodes.DeviceNotExist);
				if((int)retCode != 0)
					throw new ComPortException(ErrorCodes.Unspecified);

				_hasHandle = _PortHandle!=IntPtr.Zero;
				if(_hasHandle)
					DoPortOpenClose(new PortOpenCloseEventArgs(true));
				return true;
			}
			catch(Exception E)
			{
				// Whichever step threw, an obtained handle is released. ClosePort does the full
				// teardown only if _hasHandle was already set; otherwise it returns at once, and
				// ClosePortPrim closes the handle and waits for the dispatcher.
				if(_PortHandle != IntPtr.Zero) //if opened, then close
				{
					this.ClosePort();
					this.ClosePortPrim();
				}
				throw E;
			}
        
		}

		internal int OpenPortPrim()
		{
			// Returns 0 on success, or a Win32 or self-set error code. When a default config
			// exists, it is swapped for a copy carrying this port's DCB so the port opens with the
			// current properties, and the saved config is written back afterwards, whether or not
			// the open succeeded.
			bool hasConfig = false;
			COMMCONFIG config = new COMMCONFIG();

			if(PlatformPort.GetDefaultConfig(ComNumber, config)) //make sure there is a default config
			{
				debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Got default CommConfig");
				hasConfig = true;
				// Every header field is copied from the saved config, and only the DCB is
				// replaced.
				COMMCONFIG myconfig = new COMMCONFIG();
				myconfig.dwSize = config.dwSize;
				myconfig.wVersion = config.wVersion;
				myconfig.wReserved = config.wReserved;
				myconfig.dwProviderSubType = config.dwProviderSubType;
				myconfig.dwProviderOffset = config.dwProviderOffset;
				myconfig.dwProviderSize = config.dwProviderSize;
				myconfig.wcProviderData = config.wcProviderData;
				myconfig.DCB = CreateDCB();
				PlatformPort.SetDefaultConfig(ComNumber, myconfig); //set trimmed DCB

			}
            
            
			_PortHandle = PlatformPort.OpenPortDefault(_ComNumber);

			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, _ComNumber, "OpenPortDefault({0})={1}", _ComNumber, _PortHandle);
			int lRet = 0;
            
			// On failure, the error is read before the config is restored, because that restore
			// call could overwrite the last-error value.
			if(_PortHandle == (IntPtr)(TransPortConstants.INVALID_HANDLE_VALUE))
			{
				_PortHandle = IntPtr.Zero;
				lRet = Marshal.GetLastWin32Error();
				if(hasConfig)
					PlatformPort.SetDefaultConfig(_ComNumber, config);
				return lRet;
			}
            
					
			if(hasConfig) //if it had a default config
			{
				if(!PlatformPort.SetDefaultConfig(_ComNumber, config))
					lRet = Marshal.GetLastWin32Error();
				debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, 0, "SetDefaultCommConfig={0}", lRet);
			}
			else
			{
				// Without a default config, the DCB is written directly to the open handle
				// instead.
				SetDCB();
				debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, 0, "Forcing DCB");
			}

			// Lines not under handshake control are driven to their stored levels; failures here
			// are only logged by EscapeCommFunction.
			if(!_UseRTS)
				EscapeCommFunction(_RTS?TransPortConstants.SETRTS:TransPortConstants.CLRRTS);
			if(!_UseDTR)
				EscapeCommFunction(_DTR?TransPortConstants.SETDTR:TransPortConstants.CLRDTR);

			if((_InputBufferSize != 0) || (_OutputBufferSize != 0))
			{
				if(!SetupComm(_InputBufferSize, _OutputBufferSize))
				{
					// A SetupComm failure fails the open unless the IgnoreBufferSizeError tweak is
					// true.
					if(!_Tweaks.BoolValue(TweakKey.IgnoreBufferSizeError, false))
						lRet = (int)Structs.Constants.ErrorCodes.ERROR_INVALID_USER_BUFFER;
				}
			}
			// The timeouts take MAXDWORD as the first value and zeros elsewhere; failing to apply
			// them fails the open with ERROR_TIMEOUT.
			COMMTIMEOUTS cto = new COMMTIMEOUTS(
				TransPortConstants.MAXDWORD,
				0,
				0,
				0,
				0);
            			                    
			if(!DLLImports.SetCommTimeouts(_PortHandle, ref cto))
				lRet = (int)Structs.Constants.ErrorCodes.ERROR_TIMEOUT;
			// Setting the stop flag on any error keeps StartDispatcher from launching a thread.
			killThreads = !(lRet == 0);
			return lRet;
		}

		private void ClosePort()
		{
			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "ClosePort");

			// Only one close runs at a time: a second caller polls every millisecond for up to 10
			// seconds, then throws CloseDeadlock.
			if(portClosing == true)
			{
				DateTime dtTimeOut = DateTime.Now.AddSeconds(10);
				while(portClosing == true && DateTime.Now < dtTimeOut)
					System.Threading.Thread.Sleep(1);
				if(portClosing == true)
					throw new ComPortException(ErrorCodes.CloseDeadlock);
			}
			try
			{
				if(Open == false)
					return;

				if(portClosing == true)
					return;

				// Raised before portClosing is set, so StillValid is still true inside PortClosing
				// handlers.
				DoPortClosing();
				portClosing = true;

				// Order matters: stop flags are raised and both threads woken, pending I/O is
				// cancelled and both driver queues purged, and only then is the handle closed.
				killThreads = true;
				if(overlapSignalEvent != null)
					overlapSignalEvent.Set();
				PlatformPort.CancelIo(_PortHandle);
				PlatformPort.PurgeComm(_PortHandle, TransPortConstants.PURGE_RXABORT | TransPortConstants.PURGE_RXCLEAR | TransPortConstants.PURGE_TXABORT | TransPortConstants.PURGE_TXCLEAR);
				Thread.Sleep(0);
				if(outputEvent != null)
					outputEvent.Set();

				ClosePortPrim();
				_hasHandle = false;
				DoPortOpenClose(new PortOpenCloseEventArgs(false));
				// The log is ended and written only for ports opened through the Open property,
				// which clears _OpenedByTapi.
				if(this._OpenedByTapi == false)
				{
					debugLog.AddDebugEntry(DebugLogType.End);
					debugLog.WriteLog();
				}
			}
			finally
			{
				// Always runs, so a failed or early-returning close never leaves the port marked
				// as closing or open.
				portClosing = false;
				_hasHandle = false;
			}


		}

		internal bool ClosePortPrim()
		{          
			// Calling this with no handle is a no-op that returns true.
			if(_PortHandle == IntPtr.Zero)
				return true;

			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, 0, "ClosePortPrim");
			// The end event is reset before the stop flag and handle close, so the wait below sees
			// only this session's exit. The wait lasts at most 2 seconds, and _PortHandle is
			// cleared only afterwards.
			if(dispatcherEndResetEvent != null)
				dispatcherEndResetEvent.Reset();
			killThreads = true;
			if(overlapSignalEvent != null)
			{
				overlapSignalEvent.Reset();
				overlapSignalEvent.Set();
			}
			DLLImports.CloseHandle(_PortHandle);
			if(dispatcherThread != null)
			{
				debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, 0, "Wait for disp thread");
				if(dispatcherEndResetEvent != null)
					dispatcherEndResetEvent.WaitOne(2000);
			}

			_PortHandle = IntPtr.Zero;
			return true;
		}

		private void ClosePortSafely(string context, DebugLogType logType)
		{
			// Used from Dispose and the thread catch blocks, where an exception from ClosePort,
			// including CloseDeadlock, is logged instead of escaping.
			try
			{
				ClosePort();
			}
			catch(Exception E)
			{
				LogException(context + " exception", E, logType);
			}
		}
		
		internal void LogException(string context, Exception E, DebugLogType logType)
		{
			// A null exception throws ArgumentNullException; without a debug log nothing is
			// recorded. Only the message and any inner exception are logged.
			if(E == null)
				throw new ArgumentNullException("exception", "No value specified for exception");

			if(debugLog != null)
			{
				this.Log.AddDebugEntry(logType, DebugLogSubType.ExceptionMessage, "{0}: {1}", context, E.Message);
				if(E.InnerException != null)
					this.Log.AddDebugEntry(logType, DebugLogSubType.ExceptionMessage, "InnerException:{0}", E.InnerException);
			}
		}
	
		internal void WritePortProperties()
		{
			// Logs the settings once after an open; reading FlowState here queries the driver.
			debugLog.AddDebugEntry(DebugLogType.Info, DebugLogSubType.PropertyValue, "BufferFullThreshold:{0}", this._BufferFullThreshold);
			debugLog.AddDebugEntry(DebugLogType.Info, DebugLogSubType.PropertyValue, "BufferResumeThreshold:{0}", this._BufferResumeThreshold);
			debugLog.AddDebugEntry(DebugLogType.Info, DebugLogSubType.PropertyValue, "HardwareFlowControl:{0}", this.HardwareFlowControl);
			debugLog.AddDebugEntry(DebugLogType.Info, DebugLogSubType.PropertyValue, "SoftwareFlowControl:{0}", this._SoftwareFlowControl);
			debugLog.AddDebugEntry(DebugLogType.Info, DebugLogSubType.PropertyValue, "InputBufferSize:{0}", this._InputBufferSize);
			debugLog.AddDebugEntry(DebugLogType.Info, DebugLogSubType.PropertyValue, "LineSettings:{0}", this.LineSettings);
			debugLog.AddDebugEntry(DebugLogType.Info, DebugLogSubType.PropertyValue, "OutputBufferSize:{0}", this._OutputBufferSize);
			debugLog.AddDebugEntry(DebugLogType.Info, DebugLogSubType.PropertyValue, "FlowState:{0}", this.FlowState);
		}

		internal void StartDispatcher()
		{
			// At most one dispatcher exists, because the field is cleared only by Dispatcher's
			// finally. The short sleep yields so the new thread can start before OpenPort
			// continues.
			if(this.dispatcherThread != null)
				return;
			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, 0, "StartDispatcher");
			if(!killThreads)
			{
				this.dispatcherThread = new Thread(new ThreadStart(Dispatcher));
				DraraTix.TransPort.Platform.Threading.SetupThread(dispatcherThread, "Dispatcher thread");
                
				dispatcherThread.Priority = ThreadPriority.AboveNormal;
				dispatcherThread.Start();
				System.Threading.Thread.Sleep(1);
			}
		}

		private void Dispatcher()
		{
			// Each pass waits for a comm event, reads whatever is queued, then handles the
			// break/error, transmit-empty and modem-line bits of the returned mask. StillValid is
			// checked between stages, so a handler that closes the port ends the loop. A negative
			// wait result is a negated Win32 error code.
			debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.ThreadStart, DLLImports.SafeGetCurrentThreadId());
			int	res = 0;
			// Created on the first run and reused for later sessions.
			if(overlapSignalEvent == null)
				overlapSignalEvent = new AutoResetEvent(false);
			byte[] readBuffer = new byte[MAX_READ_BUFFER_SIZE];
			uint dwErrorsOut;
			int error = 0;
            try
            {
                while (!killThreads)
                {
                    try
                    {
                        dwErrorsOut = 0;
                       
                        res = PlatformPort.WaitCommEvent(_PortHandle, overlapSignalEvent);
                        if (res < 0)
                        {
                            error = -res;
                            // A lost handle closes the port from this thread unless a close is
                            // already under way; any other wait error is logged and becomes an
                            // ApiFailure for the catch below.
                            if (error == ERROR_INVALID_HANDLE || error == ERROR_GEN_FAILURE)
                            {
                                if (StillValid())
                                    this.ClosePort();
                            }
                            else
                            {
                                this.Log.AddDebugEntry(DebugLogType.Warning, DebugLogSubType.Error, "WaitCommEvent Failure:{0}", error);
                                throw new ComPortException(ErrorCodes.ApiFailure);
                            }
                        }

                        if (StillValid() == false)
                            break;

                        COMSTAT ComStat = new COMSTAT();
                        ClearCommError(out dwErrorsOut, out ComStat);
                        // Reads only what the driver reports as queued, capped at 8192: 10000
                        // queued gives one 8192-byte read and leaves 1808 in the driver queue.
                        int nRead = (int)ComStat.InQue;
                        if (nRead > MAX_READ_BUFFER_SIZE)
                            nRead = MAX_READ_BUFFER_SIZE;
                        if (nRead > 0)
                        {

                            // nRead is passed by ref, and whatever it holds afterwards is
                            // delivered; an invalid handle stops the loop after that delivery.
                            error = PlatformPort.ReadFile(_PortHandle, ref nRead, readBuffer, overlapSignalEvent);
                            if (error < 0)
                            {
                                error = -error;
                                if (error == ERROR_INVALID_HANDLE)
                                    killThreads = true;
                                else
                                    throw new ComPortException(ErrorCodes.ApiFailure);
                            }
                            if (nRead > 0)
                            {
                                // A new array of exact length goes to DataAvail, so readBuffer can
                                // be reused for the next read.
                                byte[] bValue = new byte[nRead];
                                Array.Copy(readBuffer, 0, bValue, 0, nRead);
                                this.DoDataAvail(new DataAvailEventArgs(bValue, nRead));
                            }
                        }
                        if (StillValid() == false)
                            break;

                        // Break and error events fetch and clear the error mask again; LineError
                        // is raised only for a non-zero mask.
                        if ((((long)res & TransPortConstants.EV_BREAK) != 0) || (((long)res & TransPortConstants.EV_ERR) != 0))
                        {
                            DLLImports.ClearCommError(_PortHandle, out dwErrorsOut, IntPtr.Zero);
                            this.Log.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.Verbose, "LineError {0}", dwErrorsOut);
							if(dwErrorsOut != 0)
								this.DoLineError(new LineErrorEventArgs((int)dwErrorsOut));
                        }
                        if (StillValid() == false)
                            break;

                        if ((((long)res & TransPortConstants.EV_TXEMPTY) != 0)) //Output Buffer Empty
                            this.DoOutputBufferEmpty();
                        if (StillValid() == false)
                            break;

                        // Event bits are mapped to the matching MS_ status bits to form the delta:
                        // EV_CTS plus EV_RING gives MS_CTS_ON | MS_RING_ON. The current status is
                        // read fresh before ModemStatusChange is raised.
                        uint lModemStatChange = 0;
                        if ((((long)res & TransPortConstants.EV_CTS) != 0))
                            lModemStatChange |= TransPortConstants.MS_CTS_ON;
                        if ((((long)res & TransPortConstants.EV_DSR) != 0))
                            lModemStatChange |= TransPortConstants.MS_DSR_ON;
                        if ((((long)res & TransPortConstants.EV_RLSD) != 0))
                            lModemStatChange |= TransPortConstants.MS_RLSD_ON;
                        if ((((long)res & TransPortConstants.EV_RING) != 0))
                            lModemStatChange |= TransPortConstants.MS_RING_ON;
                        if (lModemStatChange != 0)
                        {
                            uint ModemStat;
                            if (!DLLImports.GetCommModemStatus(_PortHandle, out ModemStat))
                            {
                                error = Marshal.GetLastWin32Error();
                                if (error == ERROR_INVALID_HANDLE || error == ERROR_GEN_FAILURE)
                                    killThreads = true;
                                else
                                    throw new ComPortException(ErrorCodes.ApiFailure);
                            }
                            this.Log.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.Verbose, "ModemStatus {0},{1}", ModemStat, lModemStatChange);
                            DoModemStatusChange(ModemStat, lModemStatChange, false, false);
                        }
                        if (StillValid() == false)
                            break;
                    }
                    catch (Exception E)
                    {
                        // A failure in any pass is logged, closes the port and raises
                        // PortException; without a subscriber that rethrows, and the thread leaves
                        // through the finally.
                        this.LogException("Dispatcher exception", E, DebugLogType.Error);
                        ClosePortSafely("Dispatcher catch", DebugLogType.Dispatch);
                        DoPortException(E);
                    }
                }
            }
            finally
            {
                // Always signals ClosePortPrim's wait and clears the field, so StartDispatcher can
                // start a new thread on the next open.
                if (dispatcherEndResetEvent != null)
                    dispatcherEndResetEvent.Set();
                dispatcherThread = null;
            }
			debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.ThreadExit);
		}

		internal bool GetCommModemStatus(out uint modemStat)
		{
			// Failure is only logged, and callers decide whether to throw.
			bool ret = DLLImports.GetCommModemStatus(this._PortHandle, out modemStat);
			if(!ret)
				this.Log.AddDebugEntry(DebugLogType.Error, DebugLogSubType.Exception, "GetCommModemStatus failed: {0}", Marshal.GetLastWin32Error());
			return ret;
		}

		// Create a DCB based on the current properties of the ComPort
		internal DCB CreateDCB()
		{
			// Built from the fields only, never read from the driver, so on the next SetDCB it
			// overwrites any setting changed elsewhere. Flags start from zero with binary mode and
			// continue-on-XOFF set, and with parity checking, DSR sensitivity and null stripping
			// cleared. Software Both, not RS485, _UseDTR false with _DTR true and _UseRTS true
			// gives fInX | fOutX | DTR enable | RTS handshake.
			DCB dcb = new DCB();
			// 28 bytes is the size of the Win32 DCB structure.
			dcb.DCBlength = 28;
			dcb.BaudRate = this._Baud;
			dcb.Flags = 0;
			dcb.Flags |= TransPortConstants.DCB_FLAGS_BINARY;
			dcb.Flags &= ~TransPortConstants.DCB_FLAGS_PARITY;
			dcb.Flags &= ~DCB_FLAGS_fDsrSensitivity;
			dcb.Flags |= DCB_FLAGS_fTXContinueOnXoff;
			dcb.Flags &= ~DCB_FLAGS_fNull;
			switch(this._SoftwareFlowControl)
			{
				case SoftwareFlowControlOptions.Receive:
					dcb.Flags |= TransPortConstants.DCB_FLAGS_fInX;
					break;
				case SoftwareFlowControlOptions.Transmit:
					dcb.Flags |= TransPortConstants.DCB_FLAGS_fOutX;
					break;
				case SoftwareFlowControlOptions.Both:
					dcb.Flags |= TransPortConstants.DCB_FLAGS_fInX | TransPortConstants.DCB_FLAGS_fOutX;
					break;
			}
			// RS485 mode takes precedence: only the RS485 RTS control bit is set, and the DTR, RTS
			// and CTS/DSR output flow bits all stay clear.
			if(_RS485Mode)
				dcb.Flags |= TransPortConstants.DCB_FLAGS_fRTSenable_RS485; 
			else
			{
				if(_UseDTR)
					dcb.Flags |= TransPortConstants.DCB_FLAGS_fDTRcontrol_handshake; 
				else if (_DTR)
					dcb.Flags |= TransPortConstants.DCB_FLAGS_fDTRcontrol_enable; 
                
				if(_UseRTS)
					dcb.Flags |= TransPortConstants.DCB_FLAGS_fRTScontrol_handshake;
				else if(_RTS)
					dcb.Flags |= TransPortConstants.DCB_FLAGS_fRTScontrol_enable;

				if(_RequireDSR)
					dcb.Flags |= TransPortConstants.DCB_FLAGS_fOutxDsrFlow;
				if(_RequireCTS)
					dcb.Flags |= TransPortConstants.DCB_FLAGS_fOutxCtsFlow;
			}

			dcb.XonLim= this._XOnLimit;
			dcb.XoffLim = this._XOffLimit;
			dcb.ByteSize = _DataBits;
			dcb.Parity = _Parity;
			dcb.StopBits = _StopBits;
			dcb.XonChar = _XOnChar;
			dcb.XoffChar = _XOffChar;
			return dcb;
		}

		internal bool SetDCB()
		{
			// Returns true without doing anything while a batch is open or the port is closed, so
			// setters can call it freely; the fields are applied at the next EndDCBUpdate or open.
			if(this._InUpdate)
				return true;
			if(_PortHandle == IntPtr.Zero)
				return true;

			return this.SetCommState(CreateDCB());
		}

		public bool SetCommState(DCB dcb)
		{
			// Failure is logged with the Win32 error and returned, not thrown.
			bool ret = DLLImports.SetCommState (this._PortHandle, ref dcb);
			if(!ret)
				this.Log.AddDebugEntry(DebugLogType.Error, DebugLogSubType.Exception, "SetCommState failed: {0}", Marshal.GetLastWin32Error());
			return ret;

		}

		internal bool UpdateFromDCB(DCB dcb)
		{
			// Copies a driver DCB back into the fields inside a batch, so EndDCBUpdate then writes
			// a DCB rebuilt from them. Software flow control and RS485 mode are not read back, and
			// the rebuilt DCB uses their current field values.
			bool ret = false;
			BeginDCBUpdate();
			this._Baud = (int)dcb.BaudRate;
			// Each control setting counts as set only when the masked flags equal the whole mask.
			this._UseDTR = (dcb.Flags & TransPortConstants.DCB_FLAGS_fDTRcontrol_handshake) == TransPortConstants.DCB_FLAGS_fDTRcontrol_handshake;
			this._DTR = (dcb.Flags & TransPortConstants.DCB_FLAGS_fDTRcontrol_enable) == TransPortConstants.DCB_FLAGS_fDTRcontrol_enable;
			this._UseRTS = (dcb.Flags & TransPortConstants.DCB_FLAGS_fRTScontrol_handshake) == TransPortConstants.DCB_FLAGS_fRTScontrol_handshake;
			this._RTS = (dcb.Flags & TransPortConstants.DCB_FLAGS_fRTScontrol_enable) == TransPortConstants.DCB_FLAGS_fRTScontrol_enable;

			this._RequireDSR = (dcb.Flags & TransPortConstants.DCB_FLAGS_fOutxDsrFlow) == TransPortConstants.DCB_FLAGS_fOutxDsrFlow;
			this._RequireCTS = (dcb.Flags & TransPortConstants.DCB_FLAGS_fOutxCtsFlow) == TransPortConstants.DCB_FLAGS_fOutxCtsFlow;

			this._XOnLimit = (short)dcb.XonLim;
			this._XOffLimit = (short)dcb.XoffLim;
			this._DataBits = dcb.ByteSize;
			this._Parity = dcb.Parity;
			this._StopBits = dcb.StopBits;
			this._XOnChar = dcb.XonChar;
			this._XOffChar = dcb.XoffChar;

			EndDCBUpdate();
			return ret;
		}

		internal bool EscapeCommFunction(uint func)
		{
			bool ret = DLLImports.EscapeCommFunction (this._PortHandle, func);
			if(!ret)
				this.Log.AddDebugEntry(DebugLogType.Error, DebugLogSubType.Exception, "EscapeCommFunction({0}) failed: {1}", func, Marshal.GetLastWin32Error());
			return ret;
		}

		public bool SetupComm(int inQueue, int outQueue)
		{
			// Queue-size failures are logged and returned; callers such as InputBufferSize turn
			// them into exceptions.
			bool ret = DLLImports.SetupComm(	this._PortHandle, inQueue, outQueue);
			if(!ret)
				this.Log.AddDebugEntry(DebugLogType.Error, DebugLogSubType.Exception, "SetupComm failed: {0}", Marshal.GetLastWin32Error());
			return ret;
		}

		internal bool GetComStatus(out uint cbInQue, out uint cbOutQue)
		{
			// Both counts are 0 when the query fails. Because this goes through ClearCommError, a
			// status read also raises LineError for any pending errors.
			COMSTAT cs;
			uint errors;
			if(ClearCommError(out errors, out cs))
			{
				cbInQue = (uint)cs.InQue;
				cbOutQue = (uint)cs.OutQue;
				return true;
			}
            
			cbInQue = 0;
			cbOutQue = 0;
			return false;
		}
        
		internal bool ClearCommError(out uint errors, out COMSTAT cs)
		{
			// Both overloads raise LineError for a non-zero error mask, so even status reads from
			// property getters can fire that event.
			cs = new COMSTAT();
			bool ret = DLLImports.ClearCommError(this._PortHandle, out errors, out cs);
			if(ret)
			{
				if(errors != 0)
					this.DoLineError(new LineErrorEventArgs((int)errors));
			}
			else
				this.Log.AddDebugEntry(DebugLogType.Error, DebugLogSubType.Exception, "ClearCommError failed: {0}", Marshal.GetLastWin32Error());
			return ret;

		}

		internal bool ClearCommError(out uint errors)
		{
			bool ret = DLLImports.ClearCommError(_PortHandle, out errors, IntPtr.Zero);
			if(ret)
			{
				if(errors != 0)
					this.DoLineError(new LineErrorEventArgs((int)errors));
			}
			else
				this.Log.AddDebugEntry(DebugLogType.Error, DebugLogSubType.Exception, "ClearCommError failed: {0}", Marshal.GetLastWin32Error());
			return ret;
		}


		public void BeginDCBUpdate()
		{
			// Pair with EndDCBUpdate to apply several changes with one DCB write; calls don't
			// nest, because the first EndDCBUpdate ends the batch.
			this._InUpdate = true;
		}

		public void EndDCBUpdate()
		{
			this._InUpdate = false;
			this.SetDCB();
		}

		internal void StartOutputThread()
		{
			// Called from Put when no output thread exists; the thread runs until the stop flag is
			// set or it fails.
			this.debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Creating OutputThread");
			outputThread = new Thread(new ThreadStart(this.OutputThread));
			DraraTix.TransPort.Platform.Threading.SetupThread(outputThread, "Output thread");
            
			outputThread.Priority = ThreadPriority.Normal;
			outputThread.Start();
			System.Threading.Thread.Sleep(1);

		}

		private bool StillValid()
		{
			// The single gate checked by both threads and every event loop; any close or dispose
			// step makes it false.
			return !disposing && !disposed && !killThreads && !portClosing && _PortHandle != IntPtr.Zero;
		}

		#endregion Internal and Private Methods

		#region Events

		#region IPort Members

		public event DataAvailEventHandler DataAvail;
		public event DataSendingEventHandler DataSending;
		public event PortOpenCloseEventHandler PortOpenClose;
		public event PortClosingEventHandler PortClosing;
		public event ModemStatusEventHandler ModemStatusChange;
		public event LineErrorEventHandler LineError;
		public event DataMatchEventHandler DataPacketMatch;
		public event OutputBufferEmptyEventHandler OutputBufferEmpty;
		public event TimerExpiredEventHandler TimerExpired;
		public event CaptureStreamErrorEventHandler CaptureStreamError;
		public event PortExceptionEventHandler PortException;
		public event ReadDataFilterEventHandler ReadDataFilter;
		public event WriteDataFilterEventHandler WriteDataFilter;
		#endregion

		#endregion Events

		#region Event Invokers

		internal void DoPortException(Exception exception)
		{
			// Subscribers receive the exception; with none, it is rethrown to the caller, which on
			// a worker thread ends that thread's loop.
			LogException("PortException", exception, DebugLogType.Error);
			if(PortException != null)
				PortException(this, new PortExceptionEventArgs(exception));
			else
				throw(exception);
		}

		/// <summary>Invokes the DataAvail event</summary>
		/// <param name="e"></param>
		private void DoDataAvail(DataAvailEventArgs e)
		{
			// Each subscriber is called separately, so one failing handler doesn't skip the rest.
			// A handler that closes the port stops delivery, and the early return then also skips
			// the capture streams.
			Log.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.ReadCom, e.Size, e.Data());
			if(this.DataAvail != null)
			{
				Delegate[] delegates = this.DataAvail.GetInvocationList();
				for(int i=0; i < delegates.Length; i++)
				{
					try
					{
						if(this.StillValid() == false)
							return;
						DataAvailEventHandler handler = (DataAvailEventHandler)delegates[i];
						handler(this, e);
					}
					catch(Exception E)
					{
						DoPortException(E);
					}
				}
			}		
			DoCapture(e);
		}

		private void DoDataSending()
		{
			// Raised by OutputThread at the start of each pass, before the buffer is drained.
			if(this.StillValid() == false)
				return;
			if(this.DataSending != null)
				DataSending(this, EventArgs.Empty);
		}

		/// <summary>Invokes the PortOpenClose event</summary>
		/// <param name="e"></param>
		private void DoPortOpenClose(PortOpenCloseEventArgs e)
		{
			this.Log.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "DoPortOpenClose({0})", e.Open?"open":"closed");
			// The packet matcher is notified first. The id is written to the field directly, so
			// the WaitFor helper's copy, kept by the DispatcherThreadID setter, is not updated
			// here. The open branch reads dispatcherThread, so it must run after StartDispatcher.
			if(e.Open)
			{
				this._dataPacket.PortOpening();
				this._DispatcherThreadID = this.dispatcherThread.GetHashCode();
			}
			else
			{
				this._dataPacket.PortClosing();
				this._DispatcherThreadID = 0;
			}
			if(this.PortOpenClose != null)
			{
				Delegate[] delegates = this.PortOpenClose.GetInvocationList();
				for(int i=0; i < delegates.Length; i++)
				{
					try
					{
						PortOpenCloseEventHandler handler = (PortOpenCloseEventHandler)delegates[i];
						handler(this, e);
					}
					catch(Exception E)
					{
						DoPortException(E);
					}
				}
			}
		}

		/// <summary>Invokes the PortClosing event</summary>
		private void DoPortClosing()
		{
			// Runs before any teardown; a handler exception goes through DoPortException and, with
			// no subscriber, is rethrown out of ClosePort.
			this.debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "DoPortClosing");

			if(this.PortClosing != null)
			{
				Delegate[] delegates = this.PortClosing.GetInvocationList();
				for(int i=0; i < delegates.Length; i++)
				{
					try
					{
						PortClosingEventHandler handler = (PortClosingEventHandler)delegates[i];
						handler(this, EventArgs.Empty);
					}
					catch(Exception E)
					{
						DoPortException(E);
					}
				}
			}
		}

		/// <summary>Invokes the ModemStatusChange event</summary>
		/// <param name="currentModemStatus"></param>
		/// <param name="deltaModemStatus"></param>
		private void DoModemStatusChange(uint currentModemStatus, uint deltaModemStatus, bool rtsChanged, bool dtrChanged)
		{
			this.debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "DoModemStatusChange");
			// Current pairs the line status with the stored DTR and RTS levels; delta pairs the
			// changed-line mask with the two changed flags. The Rts setter passes delta 0 with
			// rtsChanged true.
			ModemStatusEventArgs e = new ModemStatusEventArgs(new ModemStatus
				(currentModemStatus, _DTR, _RTS), new ModemStatus(deltaModemStatus, dtrChanged, rtsChanged));
			this.Log.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "-Current {0}", e.CurrentModemStatus);
			this.Log.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "-Delta   {0}", e.DeltaModemStatus);
			if(ModemStatusChange != null)
			{
				Delegate[] delegates = this.ModemStatusChange.GetInvocationList();
				for(int i=0; i < delegates.Length; i++)
				{
					try
					{
						if(this.StillValid() == false)
							break;
						ModemStatusEventHandler handler = (ModemStatusEventHandler)delegates[i];
						handler(this, e);
					}
					catch(Exception E)
					{
						DoPortException(E);
					}
				}
			}      
		}
        
		/// <summary>Invokes the LineError event</summary>
		/// <param name="e"></param>
		private void DoLineError(LineErrorEventArgs e)
		{
			Log.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.LineStatus, e.Error, Misc.StringToBytes(e.ToString()));
			if(this.LineError != null)
			{
				Delegate[] delegates = this.LineError.GetInvocationList();
				for(int i=0; i < delegates.Length; i++)
				{
					try
					{
						if(this.StillValid() == false)
							break;
						LineErrorEventHandler handler = (LineErrorEventHandler)delegates[i];
						handler(this, e);
					}
					catch(Exception E)
					{
						DoPortException(E);
					}
				}
			}
		}

		/// <summary>Invokes the DataMatch event</summary>
		/// <param name="e"></param>
		public void DoDataPacketMatch(DataMatchEventArgs e)
		{
			if(this.DataPacketMatch != null)
			{
				Delegate[] delegates = this.DataPacketMatch.GetInvocationList();
				for(int i=0; i < delegates.Length; i++)
				{
					try
					{
						if(this.StillValid() == false)
							break;
						DataMatchEventHandler handler = (DataMatchEventHandler)delegates[i];
						handler(this, e);
					}
					catch(Exception E)
					{
						// Handler failures are wrapped in a new Exception with the
						// DATAPACKETMATCH_EXCEPTION message before routing, keeping the original
						// as InnerException.
						DoPortException(new Exception(DATAPACKETMATCH_EXCEPTION, E));
					}
				}
			}
		}

		/// <summary>Invokes the OutputBufferEmpty event</summary>
		private void DoOutputBufferEmpty()
		{
			if(this.OutputBufferEmpty != null)
			{
				Delegate[] delegates = this.OutputBufferEmpty.GetInvocationList();
				for(int i=0; i < delegates.Length; i++)
				{	
					try
					{
						if(this.StillValid() == false)
							break;
						OutputBufferEmptyEventHandler handler = (OutputBufferEmptyEventHandler)delegates[i];
						handler(this, EventArgs.Empty);
					}
					catch(Exception E)
					{
						DoPortException(E);
					}
				}
			}
		}

		/// <summary>Invokes the TimerExpired event</summary>
		/// <param name="e"></param>
		void IPort.DoTimerExpired(TimerExpiredEventArgs e)
		{
			// Implemented explicitly, so it can be reached only through the IPort interface.
			if(this.TimerExpired != null)
			{
				Delegate[] delegates = this.TimerExpired.GetInvocationList();
				for(int i=0; i < delegates.Length; i++)
				{
					try
					{
						if(this.StillValid() == false)
							break;
						TimerExpiredEventHandler handler = (TimerExpiredEventHandler)delegates[i];
						handler(this, e);
					}
					catch(Exception E)
					{
						DoPortException(E);
					}
				}
			}
		}

		/// <summary>
		/// Unlike the other invokers, a handler exception here and in DoWriteDataFilter is not
		/// caught.
		/// </summary>
		private void DoReadDataFilter(ReadDataFilterEventArgs e)
		{
			if(this.StillValid() == false)
				return;
			if(ReadDataFilter != null)
				ReadDataFilter(this, e);
		}

		private void DoWriteDataFilter(WriteDataFilterEventArgs e)
		{
			if(this.StillValid() == false)
				return;
			if(WriteDataFilter != null)
				WriteDataFilter(this, e);
		}

		#endregion
		#region Debug Events

		#region Exception Events

		/// <summary>Invokes the CaptureStreamError event</summary>
		/// <param name="e"></param>
		protected virtual void OnCaptureStreamError(CaptureStreamErrorEventArgs e)
		{
			// Runs on the dispatcher thread while DoCapture holds the capture lock; a handler
			// exception escapes DoCapture and reaches the dispatcher's catch.
			debugLog.AddDebugEntry(DebugLogType.Capture, DebugLogSubType.CaptureError, "OnCaptureStreamError {0}", e.Exception.Message);
			if(CaptureStreamError != null)
				CaptureStreamError(this, e);
		}
		#endregion
		#endregion Debug Events

		#region Dispatcher and Threads

		//
		// Main Output Thread
		//
		private void OutputThread()
		{
			// Writes data to the driver only as far as the output queue has room, and sleeps on
			// outputEvent whenever the buffer is empty. Write failures are logged, not thrown.
			debugLog.AddDebugEntry(DebugLogType.Info, DebugLogSubType.OutputStart, "OutputThread start", DLLImports.SafeGetCurrentThreadId());
			int i = 0;
			try
			{
				try
				{
					while (!killThreads)
					{
						this.DoDataSending();
						while(outputBuffer.HasData == true && StillValid())
						{
                        
							// Free space is _outsize minus the bytes in the driver output queue:
							// 4000 queued leaves 96, so up to 96 bytes are read. A failed status
							// query reads as -1 and gives 4097. At 31 or fewer free bytes, the
							// loop retries at once without waiting.
							int LeftOver = _outsize - OutputBufferUsed;
	                    
							if(LeftOver > 31)
							{
								byte[] _value = outputBuffer.Read(LeftOver);
								if(_value.Length > 0)
								{
									if(_InterCharDelay == 0)
									{
										if(StillValid() == false)
											return;
										i = PlatformPort.WriteFile(_PortHandle, _value);
										if(i == 0)
											debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.WriteCom, _value.Length, _value);
										else
											debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.WriteCom, "WriteFile fail {0}", i);
									}
									else
									{
										// With a delay, each byte is a separate write followed by
										// a timed wait of InterCharDelay ms on the pacing event; a
										// failed byte write skips the wait.
										foreach(byte b in _value)
										{
											if(StillValid() == false)
												return;
											i = PlatformPort.WriteFile(_PortHandle, new byte[1] {b});
											if(i == 0)
											{
												debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.WriteCom, 1, new byte[1] {b});
												this._InterCharResetEvent.WaitOne(_InterCharDelay);
											}
											else
												debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.WriteCom, "WriteFile fail {0}", i);
										}

									}
								}
							}
						} //main output loop
						if(StillValid())
						{
							debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "outputEvent.WaitOne");
							// The wait has no timeout, so the thread sleeps until Put or ClosePort
							// sets outputEvent.
							outputEvent.WaitOne();
						}
					}
				}
				catch(Exception E)
				{
					this.Log.AddDebugEntry(DebugLogType.Error, DebugLogSubType.Verbose, "OutputThread exception: {0}", E.Message);
					if(Open == true)
						ClosePortSafely("OutputThread catch", DebugLogType.Error);
					DoPortException(E);
				}
			}
			finally
			{
				// Both references are dropped on exit, so the next Put creates a new buffer and
				// thread.
				outputBuffer.Dispose();
				outputBuffer = null;
				outputThread = null;
			}
		}

		#endregion

		#region Component Designer generated code
		/// <summary>Required method for Designer support - do not modify the contents of this method with the code editor.</summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this._dataPacket = new DataMatchPacket(this);
			this._timers = new TimerCollection(this);
			this.debugLog = new DebugLog(this);
			this._WaitFor = new WaitFor(this);
			this._Tweaks = new Tweaks();
		}
		#endregion
	} //class
}
