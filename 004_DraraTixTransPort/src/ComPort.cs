/*
 * Drives a Windows serial port through Win32 comm calls. Opening builds a DCB from the fields and
 * starts a dispatcher thread that waits for comm events, reads incoming bytes and raises data,
 * line-error and modem-status events, while the Put overloads fill a buffer that a lazily started
 * output thread drains. Setters store settings while closed and push them to the driver while
 * open. Closing sets the shared killThreads and portClosing flags, wakes both threads through
 * their events and waits briefly for the dispatcher; StillValid reads those flags so event loops
 * stop once teardown begins. Handler exceptions go to PortException, or are rethrown when there
 * are no subscribers.
 */
using DraraTix.TransPort.Platform;
using DraraTix.TransPort.Structs;
using DraraTix.TransPort.Structs.Constants;
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text.RegularExpressions;

//===========================================================

namespace DraraTix.TransPort
{
	/// <summary>
	/// Holds one port's settings, handle and thread state. Every public setting has a backing
	/// field, so it can be set before Open and is then applied when the port opens.
	/// </summary>
	public class ComPort : TransPortBaseComponent, IPort, ILoggable, IDisposable
	{
		//-----------------------------------------------------------------
		#region lowlevel variables
		private System.ComponentModel.Container components;
		/// <summary>
		/// Marks completed teardown, so a repeated Dispose call does no further work.
		/// </summary>
		private bool disposed = false;
		/// <summary>
		/// Set first thing in Dispose so StillValid turns false and event loops on the worker
		/// threads stop while resources are released.
		/// </summary>
		private bool disposing = false;
		/// <summary>
		/// Null while no output thread runs. Put starts one on demand, and the thread clears this
		/// field in its finally block when it exits.
		/// </summary>
		private Thread outputThread;
		private bool _killThreads = false;
		private ManualResetEvent writeEvent = new ManualResetEvent(false);
		/// <summary>
		/// Signalled by Put when data is added and by ClosePort, waking OutputThread from its wait
		/// so it drains the buffer or notices killThreads.
		/// </summary>
		private AutoResetEvent outputEvent = new AutoResetEvent(false);

		/// <summary>
		/// Created by the first Put after each output-thread exit. OutputThread disposes and nulls
		/// it when it exits.
		/// </summary>
		internal OutputBuffer outputBuffer;
		private WaitFor _WaitFor;
		/// <summary>
		/// Dispatcher sets this as it exits. ClosePortPrim resets it before closing the handle and
		/// then waits on it for up to DEFAULTCLOSEWAITTIME milliseconds.
		/// </summary>
		private ResetEvent dispatcherEndResetEvent = new ResetEvent(false, false);
		/// <summary>
		/// True while ClosePort is tearing the port down. A second ClosePort call polls this flag
		/// for up to 10 seconds before going on.
		/// </summary>
		private bool portClosing = false;
		private Thread dispatcherThread;
		/// <summary>
		/// Created by Dispatcher on its first run and passed to WaitCommEvent and ReadFile.
		/// ClosePort and ClosePortPrim set it to release those waits.
		/// </summary>
		private AutoResetEvent overlapSignalEvent;
		/// <summary>
		/// Exists only while InterCharDelay is above zero. OutputThread uses it as a timed wait
		/// between single-byte writes.
		/// </summary>
		private ResetEvent _InterCharResetEvent;
		internal int _DispatcherThreadID;

		/// <summary>
		/// Capture streams. A stream's position in this list is the handle that Capture returns.
		/// </summary>
		ArrayList CapturedStreams = new ArrayList();
		/// <summary>
		/// Zero means no open handle. When an open attempt returns -1, OpenPortPrim sets this back
		/// to Zero.
		/// </summary>
		internal nint _PortHandle = nint.Zero;

		/// <summary>
		/// Chunk size for Put(Stream), and the size of the window that OutputThread tries to keep
		/// filled in the driver's output queue.
		/// </summary>
		internal int _outsize = 4096;

		const int defaultbaud = 19200;

		// Win32 error codes
		private const int ERROR_ACCESS_DENIED = 5;
		private const int ERROR_INVALID_HANDLE = 6;
		private const int ERROR_GEN_FAILURE = 31;
		private const int ERROR_TIMEOUT = 1460;
		private const int ERROR_INVALID_USER_BUFFER = 1784;

		// EscapeCommFunction codes
		private const int SetRTS = 3;
		private const int ClrRTS = 4;
		private const int SetDTR = 5;
		private const int ClrDTR = 6;

		// modem status bits
		private const uint CTS_ON = 0x0010;
		private const uint DSR_ON = 0x0020;
		private const uint RING_ON = 0x0040;
		private const uint RLSD_ON = 0x0080;

		// COMSTAT flags
		private const int fCtsHold = 0x01;
		private const int fDsrHold = 0x02;
		private const int fXoffHold = 0x08;
		private const int fXoffSent = 0x10;

		// DCB flags
		private const int DcbBinary = 0x0001;
		private const int DcbParity = 0x0002;
		private const int DcbOutxCtsFlow = 0x0004;
		private const int DcbOutxDsrFlow = 0x0008;
		private const int DcbDtrControlEnable = 0x0010;
		private const int DcbDtrControlHandshake = 0x0020;
		private const int DcbDsrSensitivity = 0x0040;
		private const int DcbTXContinueOnXoff = 0x0080;
		private const int DcbOutX = 0x0100;
		private const int DcbInX = 0x0200;
		private const int DcbNull = 0x0800;
		private const int DcbRtsControlEnable = 0x1000;
		private const int DcbRtsControlHandshake = 0x2000;
		private const int DcbRtsControlToggle = 0x3000;

		/// <summary>
		/// Byte size of the Win32 DCB structure, written into DCBlength.
		/// </summary>
		private const int DCB_LENGTH = 28;
		/// <summary>
		/// Four purge bits (0x01 through 0x08) that ClosePort passes to PurgeComm.
		/// </summary>
		private const uint PurgeAll = 0x0F;
		/// <summary>
		/// Milliseconds that ClosePortPrim waits for the dispatcher to report that it has exited.
		/// </summary>
		private const int DEFAULTCLOSEWAITTIME = 2000;
		private const uint MAXDWORD = 0xFFFFFFFF;
		/// <summary>
		/// Returned by the WaitFor and SendAndWait wrappers when the wait threw and a PortException
		/// handler took the exception.
		/// </summary>
		private const int invalidWaitIndex = -3;

		internal int _Baud = defaultbaud;
		/// <summary>
		/// Backs the Open property. It is set only after OpenPort has passed every error check, and
		/// it is cleared in ClosePort's finally block.
		/// </summary>
		internal bool _hasHandle = false;
		/// <summary>
		/// Requested DTR and RTS levels. They are driven with EscapeCommFunction at open unless the
		/// matching _UseDTR or _UseRTS handshake mode is on.
		/// </summary>
		internal bool _DTR = true;
		internal bool _RTS = true;
		internal int _InterCharDelay = 0;
		internal bool _RequireDSR = false;
		internal bool _RequireCTS = false;
		private int _ComNumber = 0;
		private IDebugLog debugLog;
		private DataMatchPacket _dataPacket;
		internal TimerCollection _timers;
		internal Tweaks _Tweaks;
		private object _Tag = null;
		/// <summary>
		/// Default driver XonLim and XoffLim values. Once the port is open, the threshold and
		/// buffer-size setters recompute them as a percentage of the input buffer.
		/// </summary>
		const short defaultXOnLimit = 70;
		internal short _XOnLimit = defaultXOnLimit;
		const short defaultXOffLimit = 30;
		internal short _XOffLimit = defaultXOffLimit;
		internal byte _Parity = (byte)DraraTix.TransPort.Structs.Constants.Parity.No_Parity;
		internal byte _DataBits = 8;
		internal byte _StopBits = (byte)DraraTix.TransPort.Structs.Constants.StopBits.One;
		private const byte defaultXOnChar = 17;//Control_Q;
		private byte _XOnChar = defaultXOnChar;
		private const byte defaultXOffChar = 19;//Control_S;
		private byte _XOffChar = defaultXOffChar;
		internal bool _RS485Mode = false;
		const bool defaultUseDTR = false;
		internal bool _UseDTR = defaultUseDTR;
		const bool defaultUseRTS = false;
		internal bool _UseRTS = defaultUseRTS;
		const int defaultInputBufferSize = 4096;
		private int _InputBufferSize = defaultInputBufferSize;
		const int defaultOutputBufferSize = 4096;
		private int _OutputBufferSize = defaultOutputBufferSize;
		/// <summary>
		/// Percentages of InputBufferSize, from 0 to 100. They are used to derive _XOnLimit and
		/// _XOffLimit respectively.
		/// </summary>
		private int _BufferFullThreshold = 70;
		private int _BufferResumeThreshold = 30;
		/// <summary>
		/// While true, SetDCB does nothing. A batch of field changes made between BeginDCBUpdate
		/// and EndDCBUpdate is therefore written to the driver once.
		/// </summary>
		private bool _InUpdate = false;
		/// <summary>
		/// Set false by the Open setter. When true, ClosePort skips writing the end-of-session
		/// debug log.
		/// </summary>
		internal bool _OpenedByTapi = false;
		internal SoftwareFlowControlOptions _SoftwareFlowControl = SoftwareFlowControlOptions.None;

		#endregion lowlevel variables

		//-----------------------------------------------------------------
		#region constructors

		//constructor
		public ComPort()
		{
			// Builds the helper objects before any property is used; setters such as Dtr log
			// through debugLog straight away.
			InitializeComponent();
		}

		/// <summary>
		/// Dispose(bool disposing) executes in two distinct scenarios.
		/// If disposing equals true, the method has been called directly
		/// or indirectly by a user's code. Managed and unmanaged resources
		/// can be disposed.
		/// If disposing equals false, the method has been called by the
		/// runtime from inside the finalizer and you should not reference
		/// other objects. Only unmanaged resources can be disposed.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Set before the disposed check so StillValid reports false to any worker thread still
			// raising events during teardown.
			this.disposing = true;
			// Check to see if Dispose has already been called.
			if(!this.disposed)
			{
				// If disposing equals true, dispose all managed
				// and unmanaged resources.

				if (debugLog != null)
				{
					debugLog.IsDisposing = true;
				}

				// An open port is closed on both paths, including finalization. ClosePortSafely
				// logs a close failure instead of letting it escape Dispose or the finalizer.
				if (_hasHandle)
				{
					ClosePortSafely("ComPort.Dispose", DebugLogType.Error);
				}

				// Managed helpers are disposed only on the explicit path, and only after the port
				// has been closed and killThreads has been set.
				if(disposing)
				{
					components.Dispose();

					if (outputBuffer != null)
					{
						outputBuffer.Dispose();
					}

					if (_WaitFor != null)
					{
						_WaitFor.Dispose();
					}

					if (debugLog != null)
					{
						debugLog.Dispose();
					}

				}

				GC.KeepAlive(this);
				base.Dispose(disposing);
			}
			// Set outside the check, so a repeated call falls straight through.
			disposed = true;
		}
		public void Dispose()
		{
			// This method cannot be overriden.
			// Do not change this method or the end of execution will be at
			// the wrong location. If you need to provide code for the
			// dispose operation, override the protected overloaded Dispose
			// method.
			Dispose(true);
			// Take yourself off of the finalization queue
			// to prevent finalization code for this object
			// from executing a second time.
			GC.SuppressFinalize(this);
		}

		// C# destructor
		~ComPort()
		{
			Dispose(false);
		}

		/// <summary>
		/// Shared stop flag read by Dispatcher, OutputThread and StillValid. OpenPort clears it and
		/// the close paths set it.
		/// </summary>
		private bool killThreads
		{
			get
			{
				return _killThreads;
			}
			set
			{
				_killThreads = value;
			}
		}

		/// <summary>
		/// Also forwards the id to the WaitFor helper, so both hold the same value.
		/// </summary>
		internal int DispatcherThreadID
		{
			set
			{
				_DispatcherThreadID = value;
				_WaitFor.dispatcherThreadID = value;
			}
		}

		bool ILoggable.InDesignMode
		{
			get
			{
				return DesignMode;
			}
		}

		/// <summary>
		/// Creates the packet matcher, timers, debug log and WaitFor helper, each bound to this
		/// port, plus the tweak settings.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();

			_dataPacket = new DataMatchPacket((IPort)this);
			_timers = new TimerCollection(this);
			debugLog = new DebugLog(this);
			_WaitFor = new WaitFor(this);
			_Tweaks = new Tweaks();
		}
		#endregion lowlevel variables

		//-----------------------------------------------------------------
		#region properties

		[DefaultValue(0)]
		public int InterCharDelay
		{
			get
			{
				return _InterCharDelay;
			}
			set
			{
				// A positive delay switches OutputThread to byte-at-a-time writes with a pause of
				// this many milliseconds after each byte. Zero or less disposes the event and
				// returns to block writes.
				_InterCharDelay = value;
				if (_InterCharDelay > 0)
				{
					if (_InterCharResetEvent == null)
					{
						_InterCharResetEvent = new ResetEvent(true, false);
					}
				}
				else
				{
					if (_InterCharResetEvent != null)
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
			set
			{
				// Opening needs a nonzero ComNumber. OpenPort gets nint.Zero so that OpenPortPrim
				// opens by number, and the resulting settings are then written to the log.
				// Assigning the state the port already has does nothing.
				if (value && !_hasHandle)
				{
					if (_ComNumber == 0)
					{
						throw new ComPortConfigurationException(ErrorCodes.NoComNumber);
					}
					else
					{
						_OpenedByTapi = false;
						OpenPort(nint.Zero);
						WritePortProperties();
					}
				}
				else if (!value && _hasHandle)
				{
					debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Open=false");
					ClosePort();
				}
			}
			get
			{
				return _hasHandle;
			}
		}


		[DefaultValue(0)]
		public int ComNumber
		{
			get
			{
				return _ComNumber;
			}
			set
			{
				// Changes are silently ignored while the port is open, so the number keeps
				// matching the open handle.
				if (!_hasHandle)
				{
					_ComNumber = value;
				}
			}
		}


		public HardwareFlowControlOptions HardwareFlowControl
		{
			get
			{
				// Returns a fresh wrapper bound to this port on each read.
				HardwareFlowControlOptions options = new HardwareFlowControlOptions(this);
				return options;
			}
		}


		public LineSettingsType LineSettings
		{
			get
			{
				LineSettingsType lineSettings = new LineSettingsType(this);
				return lineSettings;
			}
		}


		[DefaultValue(SoftwareFlowControlOptions.None)]
		public SoftwareFlowControlOptions SoftwareFlowControl
		{
			get
			{
				return _SoftwareFlowControl;
			}
			set
			{
				// Only a real change is applied. While open it rebuilds the DCB; while closed,
				// CreateDCB picks up the value at open.
				if (_SoftwareFlowControl != value)
				{
					_SoftwareFlowControl = value;
					if (Open)
					{
						debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Setting SoftwareFlowControl-{0}", value);
						SetDCB();
					}
				}
			}
		}


		public FlowControlState FlowState
		{
			get
			{
				// Reports Unknown when closed or when either Win32 query fails. Otherwise it
				// reports On when any of the four software or hardware flow bits is set in the
				// DCB, with hold bits from COMSTAT ORed in, and Off when none is set.
				if (!Open)
				{
					return FlowControlState.Unknown;
				}

				FlowControlState state = FlowControlState.Unknown;
				DCB dcb = new DCB();
				if (DLLImports.GetCommState(_PortHandle, ref dcb) == true)
				{
					uint errors = 0;
					COMSTAT comState = new COMSTAT();
					// ClearCommError raises LineError when it finds pending errors, so reading
					// this property can fire that event.
					if (ClearCommError(out errors, out comState) == true)
					{
						const int fOutXVal = DcbOutX | DcbInX | DcbOutxCtsFlow | DcbOutxDsrFlow;

						if (Misc.FlagIsSet(dcb.Flags, fOutXVal))
						{
							state = FlowControlState.On;

							if (Misc.FlagIsSet((int)comState.Flags, fDsrHold))
							{
								state |= FlowControlState.DsrHold;
							}
							if (Misc.FlagIsSet((int)comState.Flags, fCtsHold))
							{
								state |= FlowControlState.CtsHold;
							}
							if (Misc.FlagIsSet((int)comState.Flags, fXoffHold))
							{
								state |= FlowControlState.XOffHold;
							}
							if (Misc.FlagIsSet((int)comState.Flags, fXoffSent))
							{
								state |= FlowControlState.XOffSent;
							}
						}
						else
						{
							state = FlowControlState.Off;
						}
					}
				}
				else
				{
					debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "GetCommState failed: {0}", Marshal.GetLastWin32Error());
				}

				return state;
			}
		}

		[DefaultValue(true)]
		public bool Rts
		{
			get
			{
				return _RTS;
			}
			set
			{
				// Unchanged values are ignored. While closed, only the field changes and
				// OpenPortPrim applies it. While open, RTS handshake is turned off first through
				// SetDCB so the manual level holds; then the line is driven and ModemStatusChange
				// is raised with rtsChanged set and a zero delta.
				if (_RTS != value)
				{
					if (!Open)
					{
						_RTS = value;
					}
					else
					{
						debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Setting RTS-{0}", value);
						_RTS = value;
						if (_UseRTS)
						{
							_UseRTS = false;
							SetDCB();
						}
						if (Open)
						{
							if (!EscapeCommFunction((uint)(_RTS == true ? SetRTS : ClrRTS)))
							{
								throw new ComPortException(ErrorCodes.InvalidModemStatus);
							}
							else
							{
								uint modemStatus = 0;
								GetCommModemStatus(out modemStatus);
								DoModemStatusChange(modemStatus, 0, true, false);
							}
						}
					} // else
				}
			}
		}

		[DefaultValue(true)]
		public bool Dtr
		{
			get
			{
				return _DTR;
			}
			set
			{
				// Unlike Rts, this setter runs even when the value is unchanged. Every assignment
				// logs and, while the port is open, drives the DTR line again.
				debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Setting DTR-{0}", value);
				_DTR = value;
				if (_UseDTR)
				{
					_UseDTR = false;
					SetDCB();
				}
				if (Open)
				{
					if (EscapeCommFunction((uint)(_DTR == true ? SetDTR : ClrDTR)) == false)
					{
						throw new ComPortException(ErrorCodes.InvalidModemStatus);
					}
					else
					{
						uint modemStatus = 0;
						GetCommModemStatus(out modemStatus);
						DoModemStatusChange(modemStatus, 0, false, true);
					}
				}
			}
		}


		public bool Dcd
		{
			get
			{
				if (!Open)
				{
					return false;
				}

				// RLSD is the carrier-detect bit of the modem status. A failed query throws
				// instead of returning false.
				uint modemStat;
				if (GetCommModemStatus(out modemStat) == false)
					throw new ComPortConfigurationException(ErrorCodes.InvalidModemStatus);

				return ((modemStat & RLSD_ON) == 0) ? false : true;
			}
		}


		public bool Dsr
		{
			get
			{
				if (!Open)
				{
					return false;
				}

				// A closed port reports false. An open port whose status query fails throws
				// ComPortConfigurationException.
				uint modemStat;
				if (GetCommModemStatus(out modemStat) == false)
				{
					throw new ComPortConfigurationException(ErrorCodes.InvalidModemStatus);
				}

				return ((modemStat & DSR_ON) == 0) ? false : true;
			}
		}


		public bool Cts
		{
			get
			{
				if (!Open)
				{
					return false;
				}

				uint modemStat;
				if (GetCommModemStatus(out modemStat) == false)
				{
					throw new ComPortConfigurationException(ErrorCodes.InvalidModemStatus);
				}

				return ((modemStat & CTS_ON) == 0) ? false : true;
			}
		}


		[DefaultValue(false)]
		public bool RS485Mode
		{
			get
			{
				return _RS485Mode;
			}
			set
			{
				// While open, all hardware flow control is switched off before the mode flips. In
				// RS485 mode CreateDCB ignores those settings and uses RTS toggle instead.
				if (_RS485Mode == value)
				{
					return;
				}

				if (!Open)
				{
					_RS485Mode = value;
					return;
				}

				debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Setting RS485Mode-{0}", value);
				HardwareFlowControl.AllOff();
				_RS485Mode = value;
				SetDCB();
			}
		}


		[DefaultValue(defaultInputBufferSize)]
		public int InputBufferSize
		{
			get
			{
				return _InputBufferSize;
			}
			set
			{
				// While closed, the size is stored for OpenPortPrim's SetupComm. While open,
				// SetupComm runs first, and a failure throws before any field changes.
				if (!Open)
				{
					_InputBufferSize = value;
					return;
				}

				if (SetupComm(value, _OutputBufferSize) == false)
				{
					throw new ComPortConfigurationException(ErrorCodes.InvalidBufferSize);
				}

				// Both limits and the size change inside one batch, so the DCB is written once.
				// Example: full threshold 70, resume 30 and value 4096 give XonLim 70*4096/100 =
				// 2867 and XoffLim 30*4096/100 = 1228. Results above 32767 wrap when cast to
				// short.
				BeginDCBUpdate();
				_XOnLimit = (short)((_BufferFullThreshold * value) / 100);
				_XOffLimit = (short)((_BufferResumeThreshold * value) / 100);
				_InputBufferSize = value;
				EndDCBUpdate();
			}
		}


		[DefaultValue(defaultOutputBufferSize)]
		public int OutputBufferSize
		{
			get
			{
				return _OutputBufferSize;
			}
			set
			{
				// Equal values are skipped. While open, the new size goes to SetupComm together
				// with the current input size and is stored only if that call succeeds.
				if (value != _OutputBufferSize)
				{
					if (!Open)
					{
						_OutputBufferSize = value;
						return;
					}

					if (SetupComm(_InputBufferSize, value) == false)
					{
						throw new ComPortConfigurationException(ErrorCodes.InvalidBufferSize);
					}

					_OutputBufferSize = value;
				}
			}
		}


		/// <summary>
		/// Bytes waiting in the driver's output queue, or -1 when ClearCommError fails.
		/// </summary>
		public int OutputBufferUsed
		{
			get
			{
				uint errors = 0;
				uint used = 0;
				if (GetComStatus(out errors, out used))
				{
					return (int)used;
				}
				else
				{
					return -1;
				}
			}
		}


		public int InputBufferUsed
		{
			get
			{
				uint errors = 0;
				uint used = 0;
				// The arguments are in the opposite order from OutputBufferUsed because
				// GetComStatus returns the input count first.
				if (GetComStatus(out used, out errors))
				{
					return (int)used;
				}
				else
				{
					return -1;
				}
			}
		}


		[DefaultValue((int)defaultXOnLimit)]
		public int BufferFullThreshold
		{
			get
			{
				return _BufferFullThreshold;
			}
			set
			{
				// Values outside 0 to 100 throw. While open, the new percentage becomes _XOnLimit
				// and is written with SetDCB. While closed, only the percentage is stored and
				// _XOnLimit keeps its current value.
				if ((value < 0) || (value > 100))
				{
					throw new ComPortConfigurationException(ErrorCodes.InvalidBufferThreshold);
				}
				if (value != _BufferFullThreshold)
				{
					_BufferFullThreshold = value;
					if (Open)
					{
						_XOnLimit = (short)((_BufferFullThreshold * _InputBufferSize) / 100);
						SetDCB();
					}
				}
			}
		}

		[DefaultValue((int)defaultXOffLimit)]
		public int BufferResumeThreshold
		{
			get
			{
				return _BufferResumeThreshold;
			}
			set
			{
				// Same range rule as BufferFullThreshold. While open, _XOffLimit is recomputed but
				// SetDCB is not called here, so the new limit reaches the driver with the next DCB
				// write.
				if ((value < 0) || (value > 100))
				{
					throw new ComPortConfigurationException(ErrorCodes.InvalidBufferThreshold);
				}
				if (value != _BufferResumeThreshold)
				{
					_BufferResumeThreshold = value;
					if (Open)
					{
						_XOffLimit = (short)((_BufferResumeThreshold * _InputBufferSize) / 100);
					}
				}
			}
		}

		[DefaultValue(defaultXOnChar)]
		public byte XOnChar
		{
			get
			{
				return _XOnChar;
			}
			set
			{
				// Stored even while closed so that CreateDCB uses it at open. While open, the DCB
				// is rewritten at once.
				_XOnChar = value;
				if (!Open)
				{
					return;
				}

				SetDCB();
			}
		}

		[DefaultValue(defaultXOffChar)]
		public byte XOffChar
		{
			get
			{
				return _XOffChar;
			}
			set
			{
				_XOffChar = value;
				if (!Open)
				{
					return;
				}

				SetDCB();
			}
		}

        public IDebugLog Log
        {
            get { return debugLog; }
        }

		public string Identity
		{
			get
			{
				// For ComNumber 3 this yields "COM[3]".
				return String.Format("COM[{0:G}]", ComNumber);
			}
		}

		public DataMatchPacket DataPacket
		{
			get { return _dataPacket; }
		}

		public nint PortHandle
		{
			get { return _PortHandle; }
		}

		[DefaultValue(null)]
		public object Tag
		{
			get { return _Tag; }
			set { _Tag = value; }
		}

		public TimerCollection Timers
		{
			get { return _timers; }
		}

		public Tweaks Tweaks
		{
			get { return _Tweaks; }
		}

		public System.Text.RegularExpressions.Match WaitForLastMatch
		{
			get { return _WaitFor.LastMatch; }
		}

		#endregion properties

		//-----------------------------------------------------------------
		#region Put methods
		public PutNotifyResult Put(byte[] bytes)
		{
			// Put only queues the data and returns at once; the writing happens on OutputThread. A
			// closed port throws PortClosed.
			if (!Open)
			{
				throw new ComPortException(ErrorCodes.PortClosed);
			}

			//create the output buffer
			if (outputBuffer == null)
			{
				outputBuffer = new OutputBuffer();
			}

			//put the data in the output buffer; remembering the result.
			PutNotifyResult result = outputBuffer.Write(bytes);


			// If the thread is not running, it means there's no data to write
			// Therefore, kick it off
			if (outputThread == null)
			{
				StartOutputThread();
			}
			else
			{
				//its already running, so signal it
				outputEvent.Set();
			}

			return result;

		}

		public PutNotifyResult Put(byte b)
		{
			byte[] bytes = new byte[1];
			bytes[0] = b;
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

		/// <summary>
		/// Reads the stream in _outsize chunks until Read returns 0 and queues each chunk; a short
		/// last chunk is copied into an array of exact length. Returns the last chunk's result, or
		/// null for an empty stream.
		/// </summary>
		public PutNotifyResult Put(Stream stream)
		{
			int count;
			PutNotifyResult result = null;
			do
			{
				byte[] bytes = new byte[_outsize];
				count = stream.Read(bytes, 0, _outsize);
				if (count == 0)
				{
					break;
				}
				if (count < _outsize)
				{
					byte[] trimmed = new byte[count];
					Array.Copy(bytes, 0, trimmed, 0, count);
					bytes = trimmed;
				}
				result = Put(bytes);
			} while (count > 0);


			return result;
		}

		/// <summary>
		/// Count is clipped to the end of the array: length 10, index 8 and count 5 queue 2 bytes.
		/// Null is returned when nothing is left to send.
		/// </summary>
		public PutNotifyResult Put(byte[] bytes, int index, int count)
		{
			if (bytes.Length < index + count)
			{
				count = bytes.Length - index;
			}
			if (count > 0)
			{
				byte[] b = new byte[count];
				Array.Copy(bytes, index, b, 0, count);
				return Put(b);
			}
			return null;
		}

		/// <summary>
		/// Queues from index to the end of the array. An index at or past the end returns null.
		/// </summary>
		public PutNotifyResult Put(byte[] bytes, int index)
		{
			if (index < bytes.Length)
			{
				byte[] b = new byte[bytes.Length - index];
				Array.Copy(bytes, index, b, 0, b.Length);
				return Put(b);
			}
			return null;
		}

		//-----------------------------------------------------------------
		/// <summary>
		/// Writes a set of bytes (byte[]), a byte, a char, a string or a stream.
		/// </summary>
		/// <param name="o">A set of byte, byte[], char, char[], string or Stream to send.</param>
		/// <value>
		/// A set of byte, byte[], char, char[], string or Stream to send to another port.
		/// </value>
		public PutNotifyResult Put(params object[] o)
		{
			PutNotifyResult result = null;
			for (int x = 0; x < o.Length; x++)
			{
				if (o[x] is byte)
				{
					result = Put((byte)o[x]);
				}
				else if (o[x] is byte[])
				{
					result = Put((byte[])o[x]);
				}
				else if (o[x] is char)
				{
					result = Put((char)o[x]);
				}
				else if (o[x] is char[])
				{
					for (int y = 0; y < ((char[])o[x]).Length; y++)
					{
						result = Put((byte)((char[])o[x])[y]);
					}
				}
				else if (o[x] is string)
				{
					result = Put((string)o[x]);
				}
				else if (o[x] is Stream)
				{
					result = Put((Stream)o[x]);
				}
				else if (o[x] is CharConstant)
				{
					result = Put((byte)(CharConstant)o[x]);
				}
				else
				{
					throw new ArgumentException("Invalid type for Put");
				}
			}
			return result;
		}
		#endregion Put methods

		//-----------------------------------------------------------------
		#region WaitFor methods
		public int WaitFor(string waitString)
		{
			// Each wrapper sets the shared helper's Timeout before waiting, so the value from the
			// last call sticks. A thrown exception goes to DoPortException, which either raises
			// PortException and leaves invalidWaitIndex as the result or rethrows when there are
			// no subscribers.
			_WaitFor.Timeout = 0;
			int i = invalidWaitIndex;
			try
			{
				i = _WaitFor.Wait(new string[] { waitString });
			}
			catch (Exception e)
			{
				DoPortException(e);
			}
			return i;
		}

		public int WaitFor(params string[] waitStrings)
		{
			_WaitFor.Timeout = 0;
			int i = invalidWaitIndex;
			try
			{
				i = _WaitFor.Wait(waitStrings);
			}
			catch (Exception e)
			{
				DoPortException(e);
			}
			return i;
		}

		public int WaitFor(int timeout, string waitString)
		{
			_WaitFor.Timeout = timeout;
			int i = invalidWaitIndex;
			try
			{
				i = _WaitFor.Wait(new string[] { waitString });
			}
			catch (Exception e)
			{
				DoPortException(e);
			}
			return i;
		}

		public int WaitFor(int timeout, params string[] waitStrings)
		{
			_WaitFor.Timeout = timeout;
			int i = invalidWaitIndex;
			try
			{
				i = _WaitFor.Wait(waitStrings);
			}
			catch (Exception e)
			{
				DoPortException(e);
			}
			return i;
		}

		public int SendAndWait(params string[] waitStrings)
		{
			// Same pattern as the WaitFor wrappers, but the helper's SendAndWait does the work.
			_WaitFor.Timeout = 0;
			int i = invalidWaitIndex;
			try
			{
				i = _WaitFor.SendAndWait(waitStrings);
			}
			catch (Exception e)
			{
				DoPortException(e);
			}
			return i;
		}

		public int SendAndWait(int timeout, params string[] waitStrings)
		{
			_WaitFor.Timeout = timeout;
			int i = invalidWaitIndex;
			try
			{
				i = _WaitFor.SendAndWait(waitStrings);
			}
			catch (Exception e)
			{
				DoPortException(e);
			}
			return i;
		}
		#endregion WaitFor methods

		#region Capture Methods
		/// <summary>
		/// Adds the stream to the sinks fed by DoCapture and returns its list index as a handle. A
		/// null stream returns -1 and is not added.
		/// </summary>
		public int Capture(Stream captureStream)
		{
			if (captureStream == null)
			{
				return -1;
			}

			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Capture start");
			lock (CapturedStreams)
			{
				return CapturedStreams.Add(captureStream);
			}
		}

		/// <summary>
		/// Handles are list positions, so removing one shifts every later stream down by one. After
		/// releasing handle 0 of two, the stream that had handle 1 has handle 0.
		/// </summary>
		public void ReleaseCapture(int handle)
		{
			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Capture end");
			lock (CapturedStreams)
			{
				if (handle < 0 || handle >= CapturedStreams.Count)
				{
					throw new IndexOutOfRangeException();
				}

				CapturedStreams.RemoveAt(handle);
			}
		}

		public void ReleaseAllCaptures()
		{
			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Capture ReleaseAll");
			lock (CapturedStreams)
			{
				CapturedStreams.Clear();
			}
		}

		/// <summary>
		/// Writes each received block to every capture stream under the list lock. A stream that
		/// throws raises CaptureStreamError, and the loop moves on to the next stream. Once the
		/// port stops being valid, the method returns.
		/// </summary>
		protected void DoCapture(DataAvailEventArgs e)
		{
			lock (CapturedStreams)
			{
				for (int index = 0; index < CapturedStreams.Count; index++)
				{
					try
					{
						if (!StillValid())
						{
							return;
						}

						debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "DoCapture");
						((Stream)CapturedStreams[index]).Write(e.Data(), 0, e.Size);
					}
					catch (Exception ex)
					{
						OnCaptureStreamError(new CaptureStreamErrorEventArgs((Stream)CapturedStreams[index], ex));
					}
				}
			}
		}

		/// <summary>
		/// Logs the failure, then raises CaptureStreamError if anyone has subscribed. The stream
		/// stays in the capture list.
		/// </summary>
		protected virtual void OnCaptureStreamError(CaptureStreamErrorEventArgs e)
		{
			debugLog.AddDebugEntry(DebugLogType.Error, DebugLogSubType.CaptureError, "OnCaptureStreamError {0}", e.Exception.Message);
			if (CaptureStreamError != null)
			{
				CaptureStreamError(this, e);
			}
		}
		#endregion Capture Methods

		//-----------------------------------------------------------------
		#region overlay/lower level opens

		public bool PortAvailable(int comNumber)
		{
			// Probes by opening the port and closing it at once. A -1 from the open means the port
			// could not be opened for any reason, including being in use.
			nint hInt = PlatformPort.OpenPortDefault(comNumber);
			if (hInt == new nint(-1))
			{
				return false;
			}
			else
			{
				DLLImports.CloseHandle(hInt);
				return true;
			}
		}

		public bool PortInstalled(int comNumber)
		{
			// Unlike PortAvailable, an access-denied failure counts as installed: the port exists
			// but could not be opened.
			nint hInt = PlatformPort.OpenPortDefault(comNumber);
			if (hInt == new nint(-1))
			{
				return (Marshal.GetLastWin32Error() == ERROR_ACCESS_DENIED);
			}
			else
			{
				DLLImports.CloseHandle(hInt);
				return true;
			}
		}
		#endregion overlay/lower level opens

		//-----------------------------------------------------------------
		#region opening and closing

		internal bool OpenPort(nint handle)
		{
			//already open?
			if (_PortHandle != nint.Zero)
			{
				return true;
			}

			// Opens by ComNumber when handle is Zero, or takes over a handle supplied by the
			// caller. The dispatcher is started only when opening succeeded and before the error
			// code is checked, so it is running when DoPortOpenClose reads its thread.
			debugLog.AddDebugEntry(DebugLogType.Start, DebugLogSubType.Start, _ComNumber);

			int result;
			try
			{
				killThreads = false;
				result = 0;
				if (handle == nint.Zero)
				{
					result = OpenPortPrim();
				}
				else
				{
					_PortHandle = handle;
				}
				// A nonzero Win32 code leaves killThreads set, which stops StartDispatcher from
				// creating a thread.
				killThreads = (result != 0);

				if (!killThreads)
				{
					StartDispatcher();
				}

				debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "OpenPort={0}", result);
				// Maps the Win32 code to this library's exceptions. Access denied means the port
				// is in use and file-not-found means a bad number; any other nonzero code becomes
				// Unspecified.
				Structs.Constants.ErrorCodes error = (Structs.Constants.ErrorCodes)result;

				if (error == Structs.Constants.ErrorCodes.ERROR_ACCESS_DENIED)
				{
					throw new ComPortException(ErrorCodes.AlreadyOpen);
				}
				if (error == Structs.Constants.ErrorCodes.ERROR_FILE_NOT_FOUND)
				{
					throw new ComPortException(ErrorCodes.InvalidComNumber);
				}
				if (error == Structs.Constants.ErrorCodes.ERROR_INVALID_USER_BUFFER)
				{
					throw new ComPortConfigurationException(ErrorCodes.InvalidBufferSize);
				}
				if (error == Structs.Constants.ErrorCodes.ERROR_TIMEOUT)
				{
					throw new ComPortException(ErrorCodes.ApiFailure);
				}
				if (error == Structs.Constants.ErrorCodes.ERROR_DEV_NOT_EXIST)
				{
					throw new ComPortException(ErrorCodes.DeviceNotExist);
				}
				if ((int)error != 0)
				{
					throw new ComPortException(ErrorCodes.Unspecified);
				}

				// Open turns true only here, after every error check has passed.
				_hasHandle = _PortHandle != nint.Zero;

				if (_hasHandle)
				{
					DoPortOpenClose(new PortOpenCloseEventArgs(true));
				}

				return true;
			}
			catch (Exception e)
			{
				//something bad happened, close the port
				if (_PortHandle != nint.Zero)
				{
					// A handle can exist while Open is still false, for example when OpenPortPrim
					// opened the port but a later step failed. ClosePort then does little, and
					// ClosePortPrim closes the raw handle.
					ClosePort();
					ClosePortPrim();
				}

				throw e;
			}


		}

		internal int OpenPortPrim()
		{
			// Returns 0 on success or a Win32 error code. When the driver exposes a default
			// configuration, this port's DCB is written in as the default before opening so the
			// port opens with these settings, and the saved default is put back afterwards.
			bool commConfigSet = false;
			COMMCONFIG comCfg = new COMMCONFIG();

			if (PlatformPort.GetDefaultConfig(_ComNumber, comCfg))
			{
				debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Got default CommConfig");
				commConfigSet = true;

				// Copies the provider header fields, so only the DCB differs from the saved
				// default.
				COMMCONFIG defaultCommConfig = new COMMCONFIG();
				defaultCommConfig.dwSize = comCfg.dwSize;
				defaultCommConfig.wVersion = comCfg.wVersion;
				defaultCommConfig.wReserved = comCfg.wReserved;
				defaultCommConfig.dwProviderSubType = comCfg.dwProviderSubType;
				defaultCommConfig.dwProviderOffset = comCfg.dwProviderOffset;
				defaultCommConfig.dwProviderSize = comCfg.dwProviderSize;
				defaultCommConfig.wcProviderData = comCfg.wcProviderData;

				defaultCommConfig.DCB = CreateDCB();
				PlatformPort.SetDefaultConfig(_ComNumber, defaultCommConfig);
			}

			_PortHandle = PlatformPort.OpenPortDefault(_ComNumber);
			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, _ComNumber, "OpenPortDefault({0})={1}", _ComNumber, _PortHandle);

			int result = 0;
			// -1 is the failed-open result. The handle field goes back to Zero so the port counts
			// as closed, and the Win32 error is returned at once.
			if (_PortHandle == new nint(-1))
			{
				_PortHandle = nint.Zero;
				result = Marshal.GetLastWin32Error();
				return result;
			}

			// Restores the saved default. If the restore fails, its Win32 code becomes the result,
			// but the remaining steps still run.
			if (commConfigSet)
			{
				if (!PlatformPort.SetDefaultConfig(_ComNumber, comCfg))
				{
					result = Marshal.GetLastWin32Error();
				}
				debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, 0, "SetDefaultCommConfig={0}", result);
			}
			else
			{
				//we we are here, SetDefaultCommConfig is not supported
				//so we are going to set the dcb directly
				SetDCB();
				debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, 0, "Forcing DCB");
			}

			//these were just provided when the port is already open.
			if (!_UseRTS)
			{
				// In handshake mode the DCB leaves the line to the driver. A manual level is
				// driven only when handshake is off.
				EscapeCommFunction((uint)(_RTS == true ? SetRTS : ClrRTS));
			}
			if (!_UseDTR)
			{
				EscapeCommFunction((uint)(_DTR == true ? SetDTR : ClrDTR));
			}

			//setupcom
			if (_InputBufferSize != 0 || _OutputBufferSize != 0)
			{
				// SetupComm runs only if a buffer size is nonzero. Its failure is ignored when the
				// IgnoreBufferSizeError tweak is true.
				if ((SetupComm(_InputBufferSize, _OutputBufferSize) == false) && (_Tweaks.BoolValue(TweakKey.IgnoreBufferSizeError, false) == false))
				{
					result = ERROR_INVALID_USER_BUFFER;
				}
			}


			//now do the timeout

			// A value of MAXDWORD, combined with zero values for both
			// the ReadTotalTimeoutConstant and ReadTotalTimeoutMultiplier members,
			// specifies that the read operation is to return immediately with whatever
			// characters are in the buffer
			COMMTIMEOUTS timeouts = new COMMTIMEOUTS(MAXDWORD, 0, 0, 0, 0);
			if (DLLImports.SetCommTimeouts(_PortHandle, ref timeouts) == false)
			{
				result = ERROR_TIMEOUT;
			}

			// A later failing step overwrites an earlier code, so the last failure is the one
			// returned. Any nonzero code sets killThreads.
			killThreads = (result != 0);

			return result;
		}

		private void ClosePort()
		{
			// Tears the port down in order. It notifies PortClosing subscribers while the port
			// still works, sets the stop flags and wakes the dispatcher. It then cancels and
			// purges I/O, wakes the output thread, closes the handle and raises PortOpenClose. The
			// finally block clears portClosing and _hasHandle even when a step throws.
			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "ClosePort");

			if (portClosing)
			{
				// A close already in progress, such as one started from the dispatcher, is polled
				// every millisecond for up to 10 seconds. If it is still running after that,
				// CloseDeadlock is thrown.
				DateTime timeout = DateTime.Now.AddSeconds(10);
				while (portClosing && DateTime.Now < timeout)
				{
					Thread.Sleep(1);
				}
				if (portClosing)
				{
					throw new ComPortException(ErrorCodes.CloseDeadlock);
				}
			}

			try
			{
				if (Open)
				{
					if (portClosing)
					{
						return;
					}

					DoPortClosing();
					portClosing = true;
					killThreads = true;
					if (overlapSignalEvent != null)
					{
						overlapSignalEvent.Set();
					}
					PlatformPort.CancelIo(_PortHandle);
					PlatformPort.PurgeComm(_PortHandle, PurgeAll);
					// Sleep(0) yields the rest of the time slice so the woken threads can run.
					Thread.Sleep(0);

					if (outputEvent != null)
					{
						outputEvent.Set();
					}
					ClosePortPrim();
					_hasHandle = false;
					DoPortOpenClose(new PortOpenCloseEventArgs(false));

					// When _OpenedByTapi is true, the end entry and the log write are skipped.
					if (!_OpenedByTapi)
					{
						debugLog.AddDebugEntry(DebugLogType.End);
						debugLog.WriteLog();
					}
				}
			}
			finally
			{
				portClosing = false;
				_hasHandle = false;
			}
		}


		internal bool ClosePortPrim()
		{
			if (_PortHandle == nint.Zero)
			{
				return true;
			}
			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, 0, "ClosePortPrim");

			// The end event is reset before the stop flag and the wake-up, so only a dispatcher
			// exit after this point can satisfy the wait below.
			if (dispatcherEndResetEvent != null)
			{
				dispatcherEndResetEvent.Reset();
			}
			killThreads = true;
			if (overlapSignalEvent != null)
			{
				// Reset followed by Set leaves the event signalled once for a dispatcher blocked
				// in WaitCommEvent or ReadFile.
				overlapSignalEvent.Reset();
				overlapSignalEvent.Set();
			}

			DLLImports.CloseHandle(_PortHandle);

			// The wait is bounded by DEFAULTCLOSEWAITTIME. The handle field is cleared whether or
			// not the dispatcher has exited by then.
			if (dispatcherThread != null)
			{
				debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, 0, "Wait for disp thread");
				if (dispatcherEndResetEvent != null)
				{
					dispatcherEndResetEvent.WaitOne(DEFAULTCLOSEWAITTIME);
				}
			}
			_PortHandle = nint.Zero;
			return true;
		}

		private void ClosePortSafely(string context, DebugLogType logType)
		{
			// Used where an exception must not escape, such as Dispose and the worker threads'
			// catch blocks. Failures are logged under context plus " exception".
			try
			{
				ClosePort();
			}
			catch (Exception e)
			{
				LogException(context + " exception", e, logType);
			}
		}

		internal void LogException(string context, Exception E, DebugLogType logType)
		{
			// A null exception throws ArgumentNullException. The message and any inner exception
			// are logged only while a debug log exists.
			if (E == null)
			{
				throw new ArgumentNullException("exception", "No value specified for exception");
			}

			if (debugLog != null)
			{
				Log.AddDebugEntry(logType, DebugLogSubType.ExceptionGeneric, "{0}: {1}", context, E.Message);
				if (E.InnerException != null)
				{
					Log.AddDebugEntry(logType, DebugLogSubType.ExceptionGeneric, "InnerException:{0}", E.InnerException);
				}
			}
		}


		internal void WritePortProperties()
		{
			// Dumps the current settings to the debug log. The FlowState entry queries the driver,
			// so it reports real values only while the port is open.
			debugLog.AddDebugEntry(DebugLogType.Data, DebugLogSubType.PropertyData, "BufferFullThreshold:{0}", _BufferFullThreshold);
			debugLog.AddDebugEntry(DebugLogType.Data, DebugLogSubType.PropertyData, "BufferResumeThreshold:{0}", _BufferResumeThreshold);
			debugLog.AddDebugEntry(DebugLogType.Data, DebugLogSubType.PropertyData, "HardwareFlowControl:{0}", HardwareFlowControl);
			debugLog.AddDebugEntry(DebugLogType.Data, DebugLogSubType.PropertyData, "SoftwareFlowControl:{0}", _SoftwareFlowControl);
			debugLog.AddDebugEntry(DebugLogType.Data, DebugLogSubType.PropertyData, "InputBufferSize:{0}", _InputBufferSize);
			debugLog.AddDebugEntry(DebugLogType.Data, DebugLogSubType.PropertyData, "LineSettings:{0}", LineSettings);
			debugLog.AddDebugEntry(DebugLogType.Data, DebugLogSubType.PropertyData, "OutputBufferSize:{0}", _OutputBufferSize);
			debugLog.AddDebugEntry(DebugLogType.Data, DebugLogSubType.PropertyData, "FlowState:{0}", FlowState);
		}
		#endregion opening and closing

		//-----------------------------------------------------------------
		#region dispatcher

		internal void StartDispatcher()
		{
			// At most one dispatcher exists at a time. The thread clears this field itself when it
			// ends.
			if (dispatcherThread != null)
			{
				return;
			}

			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, 0, "StartDispatcher");
			// Skipped when an open step failed. The thread runs at AboveNormal priority, and
			// Sleep(1) gives it a chance to start before OpenPort continues.
			if (killThreads == false)
			{
				dispatcherThread = new Thread(new ThreadStart(this.Dispatcher));
				Threading.SetupThread(dispatcherThread, "Dispatcher thread");
				dispatcherThread.Priority = ThreadPriority.AboveNormal;
				dispatcherThread.Start();
				Thread.Sleep(1);
			}
		}


		private void Dispatcher()
		{
			// Loops until killThreads is set. Each pass waits for a comm event mask, reads
			// whatever is queued, and raises line-error, output-empty and modem-status events from
			// the mask bits. StillValid is checked between steps so a close in progress ends the
			// loop. Exceptions in a pass are logged, close the port and go to PortException.
			debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.ThreadStart, DLLImports.SafeGetCurrentThreadId());

			int result = 0;

			// Created on the first run and kept for later opens.
			if (overlapSignalEvent == null)
			{
				overlapSignalEvent = new AutoResetEvent(false);
			}

			// Fixed read buffer. Each read is capped at its 8192 bytes, and the data is copied out
			// before it is raised.
			byte[] buffer = new byte[8192];

			uint baseErrors;

			int error = 0;

			try
			{
				while (!killThreads)
				{
					try
					{

						baseErrors = 0;

						// A negative result carries a Win32 error code; a positive one is the
						// event mask tested below.
						result = PlatformPort.WaitCommEvent(_PortHandle, overlapSignalEvent);

						if (result < 0)
						{
							error = -result;
							// Invalid handle and general failure are treated as a lost port: the
							// port is closed if still valid, and the StillValid check below ends
							// the loop. Other codes throw.
							if ((error == ERROR_INVALID_HANDLE) || (error == ERROR_GEN_FAILURE))
							{
								if (StillValid())
								{
									ClosePort();
								}
							}
							else
							{
								debugLog.AddDebugEntry(DebugLogType.Error, DebugLogSubType.ApiError, "WaitCommEvent Failure:{0}", error);
								throw new ComPortException(ErrorCodes.ApiFailure);
							}
						}

						if (!StillValid())
						{
							break;
						}

						{
							COMSTAT dcs = new COMSTAT();

							// ClearCommError supplies the input-queue count. If it finds errors,
							// it raises LineError itself.
							ClearCommError(out baseErrors, out dcs);

							int actualSize = (int)dcs.InQue;
							if (actualSize > 8192)
							{
								actualSize = 8192;
							}
							if (actualSize > 0)
							{
								// ReadFile returns a negative Win32 code on failure and updates
								// actualSize to the number of bytes read. An invalid handle stops
								// the loop instead of throwing.
								error = PlatformPort.ReadFile(_PortHandle, ref actualSize, buffer, overlapSignalEvent);

								if (error < 0)
								{
									error = -error;
									if (error == ERROR_INVALID_HANDLE)
									{
										killThreads = true;
									}
									else
									{
										throw new ComPortException(ErrorCodes.ApiFailure);
									}
								}

								if (actualSize > 0)
								{
									// A fresh array of exact length is passed on, so subscribers
									// never share the reused read buffer.
									byte[] data = new byte[actualSize];
									Array.Copy(buffer, 0, data, 0, actualSize);
									DoDataAvail(new DataAvailEventArgs(data, actualSize));
								}
							}
						}
						if (!StillValid())
						{
							break;
						}

						// line error or break
						if ((result & 0x0080) != 0 || (result & 0x0040) != 0)
						{
							// The overload without COMSTAT fetches the pending error bits. A
							// nonzero value is also raised as LineError here.
							ClearCommError(out baseErrors);
							debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.Verbose, "LineError {0}", baseErrors);

							if (baseErrors != 0)
							{
								DoLineError(new LineErrorEventArgs((int)baseErrors));
							}
						}
						if (!StillValid())
						{
							break;
						}

						// Bit 0x0004 raises OutputBufferEmpty. Like the other mask bits, it is
						// handled only after the read step.
						if ((result & 0x0004) != 0)
						{
							DoOutputBufferEmpty();
						}
						if (!StillValid())
						{
							break;
						}

						//signal for modem status
						uint mStat = 0;
						// event if any of the modem status lines change
						if ((result & 0x0008) != 0)
						{
							mStat |= CTS_ON; // changed
						}
						if ((result & 0x0010) != 0)
						{
							mStat |= DSR_ON; // changed
						}
						if ((result & 0x0020) != 0)
						{
							mStat |= RLSD_ON; // changed
						}
						if ((result & 0x0100) != 0)
						{
							mStat |= RING_ON; // changed
						}

						// Each changed-line bit in the event mask is mapped to the matching
						// modem-status bit, for example 0x0008 to CTS_ON, which gives a delta
						// mask. The current status is then read, and both are raised together.
						if (mStat != 0)
						{
							uint modemStatus;
							if (!DLLImports.GetCommModemStatus(_PortHandle, out modemStatus))
							{
								// On an invalid handle or general failure, the loop is told to
								// stop, but the event below is still raised.
								error = Marshal.GetLastWin32Error();
								if ((error == ERROR_INVALID_HANDLE) || (error == ERROR_GEN_FAILURE))
								{
									killThreads = true;
								}
								else
								{
									throw new ComPortException(ErrorCodes.ApiFailure);
								}
							}
							debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.Verbose, "ModemStatus {0},{1}", modemStatus, mStat);
							DoModemStatusChange(modemStatus, mStat, false, false);
						}

						if (!StillValid())
						{
							break;
						}
					}
					catch (Exception e)
					{
						// A failing pass closes the port, so the next loop test sees killThreads
						// and exits. A ThreadAbortException is not reported as a port exception.
						LogException("Dispatcher exception", e, DebugLogType.Error);
						ClosePortSafely("Dispatcher catch", DebugLogType.Dispatch);
						if (!(e is ThreadAbortException))
						{
							DoPortException(e);
						}
					}
				} // while
			}
			finally
			{
				// Signals ClosePortPrim that the dispatcher has ended, and clears the field so
				// StartDispatcher can create a new thread on the next open.
				if (dispatcherEndResetEvent != null)
				{
					dispatcherEndResetEvent.Set();
				}
				dispatcherThread = null;
			}
			debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.ThreadExit);
		}

		#endregion dispatcher

		//-----------------------------------------------------------------
		#region cominterface
		internal bool GetCommModemStatus(out uint modemStat)
		{
            // Wraps the Win32 call and logs the last error on failure; the caller decides whether
            // to throw.
            bool result = DLLImports.GetCommModemStatus(_PortHandle, out modemStat);
            if (!result)
            {
                Log.AddDebugEntry(DebugLogType.Error, DebugLogSubType.ApiError, "GetCommModemStatus failed: {0}", Marshal.GetLastWin32Error());
            }
            return result;
        }
		internal DCB CreateDCB()
		{
			// Builds the DCB from the fields alone without reading the driver's current state.
			// Members not set here stay zero in the structure passed to SetCommState.
			DCB dcb = new DCB();

			dcb.DCBlength = DCB_LENGTH;
			dcb.BaudRate = _Baud;

			// Flags start at zero. Binary mode and continue-on-XOFF are forced on; parity
			// checking, DSR sensitivity and null stripping are off.
			dcb.Flags = 0;
			dcb.Flags |= DcbBinary;		//fBinary, this member must be TRUE
			dcb.Flags &= ~DcbParity;  	// must be false for interrupt,
			dcb.Flags &= ~DcbDsrSensitivity;
			dcb.Flags |= DcbTXContinueOnXoff;
			dcb.Flags &= ~DcbNull;

			const int fOutXVal = DcbOutX | DcbInX;
			switch (_SoftwareFlowControl)
			{
				case SoftwareFlowControlOptions.Receive:
					dcb.Flags |= DcbInX;
					break;
				case SoftwareFlowControlOptions.Transmit:
					dcb.Flags |= DcbOutX;
					break;
				case SoftwareFlowControlOptions.Both:
					dcb.Flags |= fOutXVal;
					break;
				default:
					break;
			}


			// RS485 mode takes precedence: RTS toggle, 0x3000, which is both RTS control bits,
			// replaces all DTR, RTS, DSR and CTS settings.
			if (_RS485Mode)
			{
				dcb.Flags |= DcbRtsControlToggle;
			}
			else
			{
				// For each line, handshake mode wins over a manual level. With neither set, the
				// line's control bits stay zero in the DCB.
				if (_UseDTR)
				{
					dcb.Flags |= DcbDtrControlHandshake;
				}
				else if (_DTR)
				{
					dcb.Flags |= DcbDtrControlEnable;
				}
				if (_UseRTS)
				{
					dcb.Flags |= DcbRtsControlHandshake;
				}
				else if (_RTS)
				{
					dcb.Flags |= DcbRtsControlEnable;
				}
				if (_RequireDSR)
				{
					dcb.Flags |= DcbOutxDsrFlow;
				}
				if (_RequireCTS)
				{
					dcb.Flags |= DcbOutxCtsFlow;
				}
			}
			// Limits, line settings and flow characters are copied as they are, with no range
			// checks here.
			dcb.XonLim = _XOnLimit;
			dcb.XoffLim = _XOffLimit;
			dcb.ByteSize = _DataBits;
			dcb.Parity = (byte)_Parity;
			dcb.StopBits = (byte)_StopBits;
			dcb.XonChar = _XOnChar;
			dcb.XoffChar = _XOffChar;
			return dcb;
		}


		internal bool SetDCB()
		{
			// Returns true without writing when inside a BeginDCBUpdate batch or when no handle is
			// open. Otherwise it returns SetCommState's result.
			if (_InUpdate)
			{
				return true;
			}
			if (_PortHandle == nint.Zero)
			{
				return true;
			}

			return SetCommState(CreateDCB());
		}
		public bool SetCommState(DCB dcb)
		{
            bool r = DLLImports.SetCommState(_PortHandle, ref dcb);
            if (!r)
            {
                Log.AddDebugEntry(DebugLogType.Error, DebugLogSubType.ApiError, "SetCommState failed: {0}", Marshal.GetLastWin32Error());
            }
            return r;
        }

		internal bool UpdateFromDCB(DCB dcb)
		{
			// Copies a driver DCB into the fields inside a batch, so EndDCBUpdate writes the
			// rebuilt DCB back once. Because RTS toggle is 0x3000, a toggle DCB reads back with
			// both _UseRTS and _RTS true. DTR handshake, 0x0020, reads back with _DTR false. The
			// returned flag stays false.
			bool flags = false;

			BeginDCBUpdate();

			_Baud = dcb.BaudRate;
			_UseDTR = ((dcb.Flags & DcbDtrControlHandshake) == DcbDtrControlHandshake);
			_DTR = ((dcb.Flags & DcbDtrControlEnable) == DcbDtrControlEnable);
			_UseRTS = ((dcb.Flags & DcbRtsControlHandshake) == DcbRtsControlHandshake);
			_RTS = ((dcb.Flags & DcbRtsControlEnable) == DcbRtsControlEnable);
			_RequireDSR = (dcb.Flags & DcbOutxDsrFlow) == DcbOutxDsrFlow;
			_RequireCTS = (dcb.Flags & DcbOutxCtsFlow) == DcbOutxCtsFlow;
			_XOnLimit = dcb.XonLim;
			_XOffLimit = dcb.XoffLim;
			_DataBits = dcb.ByteSize;
			_Parity = dcb.Parity;
			_StopBits = dcb.StopBits;
			_XOnChar = dcb.XonChar;
			_XOffChar = dcb.XoffChar;

			EndDCBUpdate();
			return flags;


		}
		internal bool EscapeCommFunction(uint func)
		{
            bool r = DLLImports.EscapeCommFunction(_PortHandle, func);
            if (!r)
            {
                Log.AddDebugEntry(DebugLogType.Error, DebugLogSubType.ApiError, "EscapeCommFunction({0}) failed: {1}", func, Marshal.GetLastWin32Error());
            }

            return r;
        }

		public bool SetupComm(int inQueue, int outQueue)
		{
            bool r = DLLImports.SetupComm(_PortHandle, inQueue, outQueue);
            if (!r)
            {
                Log.AddDebugEntry(DebugLogType.Error, DebugLogSubType.ApiError, "SetupComm failed: {0}", Marshal.GetLastWin32Error());
            }

            return r;
        }

		internal bool GetComStatus(out uint cbInQue, out uint cbOutQue)
		{
			// Reports the input and output queue counts from ClearCommError and sets both to zero
			// on failure. Like every ClearCommError call, it may raise LineError.
			COMSTAT cs;
			uint errs;
			if (ClearCommError(out errs, out cs))
			{
				cbInQue = (uint)cs.InQue;
				cbOutQue = (uint)cs.OutQue;
				return true;
			}
			else
			{
				cbInQue = 0;
				cbOutQue = 0;
				return false;
			}
		}

		internal bool ClearCommError(out uint errors, out COMSTAT cs)
		{
			cs = new COMSTAT();

            bool r = DLLImports.ClearCommError(_PortHandle, out errors, out cs);
            if (r)
            {
                if (errors != 0)
                {
                    DoLineError(new LineErrorEventArgs((int)errors));
                }
            }
            else
            {
                Log.AddDebugEntry(DebugLogType.Error, DebugLogSubType.ApiError, "ClearCommError failed: {0}", Marshal.GetLastWin32Error());
            }

            return r;
        }

		internal bool ClearCommError(out uint errors)
		{
            // Passes a null COMSTAT pointer, so only the error bits are fetched.
            bool r = DLLImports.ClearCommError(_PortHandle, out errors, nint.Zero);
            if (r)
            {
                if (errors != 0)
                {
                    DoLineError(new LineErrorEventArgs((int)errors));
                }
            }
            else
            {
                Log.AddDebugEntry(DebugLogType.Error, DebugLogSubType.ApiError, "ClearCommError failed: {0}", Marshal.GetLastWin32Error());
            }

            return r;
        }

		#endregion

		//-----------------------------------------------------------------
		public void BeginDCBUpdate()
		{
			// There is no nesting count: the first EndDCBUpdate ends the batch.
			_InUpdate = true;
		}

		public void EndDCBUpdate()
		{
			// Clearing the flag first lets SetDCB write the accumulated changes.
			_InUpdate = false;
			SetDCB();
		}
		//-----------------------------------------------------------------
		internal void StartOutputThread()
		{

			// Put calls this when no output thread exists.
			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Creating OutputThread");
			outputThread = new Thread(new ThreadStart(OutputThread));
			Threading.SetupThread(outputThread, "Output thread");
			outputThread.Priority = ThreadPriority.Normal;
			outputThread.Start();
			Thread.Sleep(1);
		}

		private bool StillValid()
		{
			// False as soon as any teardown starts: dispose, a stop request, a close in progress
			// or a missing handle. Worker loops and event raisers check it between steps.
			return
				(disposing == false) &&
				(disposed == false) &&
				(killThreads == false) &&
				(portClosing == false) &&
				(_PortHandle != nint.Zero);
		}

		#region events

		#region event adds and removes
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
		#endregion event adds and removes

		#region event callers

		internal void DoPortException(Exception exception)
		{
			// With no PortException subscriber, the exception is rethrown to the caller of this
			// method.
			LogException("PortException", exception, DebugLogType.Error);
			if (PortException != null)
			{
				PortException(this, new PortExceptionEventArgs(exception));
			}
			else
			{
				throw exception;
			}
		}
		private void DoDataAvail(DataAvailEventArgs e)
		{
			debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.ReadCom, e.Size, e.Data());
			// Each subscriber is called separately so one throwing handler does not stop the rest.
			// If the port stops being valid partway through the list, the method returns and the
			// capture streams are skipped for this block.
			if (DataAvail != null)
			{
				Delegate[] eventClients = DataAvail.GetInvocationList();
				for (int i = 0; i < eventClients.Length; ++i)
				{
					try
					{
						if (!StillValid())
						{
							return;
						}
						DataAvailEventHandler client = (DataAvailEventHandler)eventClients[i];
						client(this, e);
					}
					catch (Exception exception)
					{
						DoPortException(exception);
					}
				}
			}
			DoCapture(e);
		}

		private void DoDataSending()
		{
			// OutputThread raises this at the start of each pass, before it drains the buffer.
			if (!StillValid())
			{
				return;
			}

			if (DataSending != null)
			{
				DataSending(this, EventArgs.Empty);
			}
		}

		private void DoPortOpenClose(PortOpenCloseEventArgs e)
		{
			// There is no StillValid check here, so the closed notification still reaches
			// subscribers after ClosePort has set the stop flags. On open, the packet matcher is
			// told and the dispatcher thread's hash code is stored, which needs the dispatcher
			// thread to exist.
			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "DoPortOpenClose({0})", (e.Open) ? "open" : "closed");
			if (e.Open)
			{
				_dataPacket.PortOpening();
				_DispatcherThreadID = dispatcherThread.GetHashCode();
			}
			else
			{
				_dataPacket.PortClosing();
				_DispatcherThreadID = 0;
			}

			if (PortOpenClose != null)
			{
				Delegate[] eventClients = PortOpenClose.GetInvocationList();
				for (int i = 0; i < eventClients.Length; ++i)
				{
					try
					{
						PortOpenCloseEventHandler client = (PortOpenCloseEventHandler)eventClients[i];
						client(this, e);
					}
					catch (Exception exception)
					{
						DoPortException(exception);
					}
				}
			}
		}

		private void DoPortClosing()
		{
			// Runs before portClosing is set, so subscribers can still use the port.
			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "DoPortClosing");

			if (PortClosing != null)
			{
				Delegate[] eventClients = PortClosing.GetInvocationList();
				for (int i = 0; i < eventClients.Length; ++i)
				{
					try
					{
						PortClosingEventHandler client = (PortClosingEventHandler)eventClients[i];
						client(this, EventArgs.Empty);
					}
					catch (Exception exception)
					{
						DoPortException(exception);
					}
				}
			}
		}

		private void DoModemStatusChange(uint currentModemStatus, uint deltaModemStatus, bool rtsChanged, bool dtrChanged)
		{
			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "DoModemStatusChange");

			// The current status carries the driver bits plus the stored DTR and RTS levels. The
			// delta carries the changed-line bits plus flags showing which output line this port
			// just set.
			ModemStatusEventArgs e = new ModemStatusEventArgs(new ModemStatus(currentModemStatus, _DTR, _RTS),
				new ModemStatus(deltaModemStatus, dtrChanged, rtsChanged));

			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "-Current {0}", e.CurrentModemStatus);
			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "-Delta   {0}", e.DeltaModemStatus);

			if (ModemStatusChange != null)
			{
				Delegate[] eventClients = ModemStatusChange.GetInvocationList();
				for (int i = 0; i < eventClients.Length; ++i)
				{
					try
					{
						if (!StillValid())
						{
							break;
						}

						ModemStatusEventHandler client = (ModemStatusEventHandler)eventClients[i];
						client(this, e);
					}
					catch (Exception exception)
					{
						DoPortException(exception);
					}
				}
			}
		}

		private void DoLineError(LineErrorEventArgs e)
		{
			// Logs the error code with its text form, then calls subscribers one by one and stops
			// once the port is no longer valid.
			Log.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.LineStatus, e.Error, Misc.StringToBytes(e.ToString()));

			if (LineError != null)
			{
				Delegate[] eventClients = LineError.GetInvocationList();
				for (int i = 0; i < eventClients.Length; ++i)
				{
					try
					{
						if (!StillValid())
						{
							break;
						}
						LineErrorEventHandler client = (LineErrorEventHandler)eventClients[i];
						client(this, e);
					}
					catch (Exception exception)
					{
						DoPortException(exception);
					}
				}
			}
		}

		public void DoDataPacketMatch(DataMatchEventArgs e)
		{
			// Handler exceptions are wrapped in a new Exception with DATAPACKETMATCH_EXCEPTION as
			// message and the handler's exception as inner exception, then passed to
			// DoPortException.
			if (DataPacketMatch != null)
			{
				Delegate[] eventClients = DataPacketMatch.GetInvocationList();
				for (int i = 0; i < eventClients.Length; ++i)
				{
					try
					{
						if (!StillValid())
						{
							break;
						}

						DataMatchEventHandler client = (DataMatchEventHandler)eventClients[i];
						client(this, e);
					}
					catch (Exception exception)
					{
						DoPortException(new Exception(DATAPACKETMATCH_EXCEPTION, exception));
					}
				}
			}
		}

		private void DoOutputBufferEmpty()
		{
			if (OutputBufferEmpty != null)
			{
				Delegate[] eventClients = OutputBufferEmpty.GetInvocationList();
				for (int i = 0; i < eventClients.Length; ++i)
				{
					try
					{
						if (!StillValid())
						{
							break;
						}
						OutputBufferEmptyEventHandler client = (OutputBufferEmptyEventHandler)eventClients[i];
						client(this, EventArgs.Empty);
					}
					catch (Exception exception)
					{
						DoPortException(exception);
					}
				}
			}
		}

		void IPort.DoTimerExpired(TimerExpiredEventArgs e)
		{
			// Explicit IPort member, reachable only through the interface. Subscribers run one by
			// one until the port stops being valid.
			if (TimerExpired != null)
			{
				Delegate[] eventClients = TimerExpired.GetInvocationList();
				for (int i = 0; i < eventClients.Length; ++i)
				{
					try
					{
						if (!StillValid())
						{
							break;
						}
						TimerExpiredEventHandler client = (TimerExpiredEventHandler)eventClients[i];
						client(this, e);
					}
					catch (Exception exception)
					{
						DoPortException(exception);
					}
				}
			}
		}

		private void DoReadDataFilter(ReadDataFilterEventArgs e)
		{
			// Filters are raised only while the port is valid. An exception from a handler is not
			// caught here.
			if (!StillValid())
			{
				return;
			}

			if (ReadDataFilter != null)
			{
				ReadDataFilter(this, e);
			}
		}

		private void DoWriteDataFilter(WriteDataFilterEventArgs e)
		{
			if (!StillValid())
			{
				return;
			}

			if (WriteDataFilter != null)
			{
				WriteDataFilter(this, e);
			}
		}
		#endregion event callers

		#endregion events

		//-------------------------------------------
		#region threads
		private void OutputThread()
		{
			// Runs until killThreads is set. Each pass raises DataSending, drains outputBuffer
			// into the driver while space allows, then sleeps on outputEvent until Put or
			// ClosePort signals it. Its finally block disposes and nulls the buffer and clears
			// outputThread, so the next Put starts a fresh thread.
			debugLog.AddDebugEntry(DebugLogType.Data, DebugLogSubType.ThreadInfo, "OutputThread start", DLLImports.SafeGetCurrentThreadId());
			int result = 0;

			try
			{
				while (!killThreads)
				{
					DoDataSending();

					while (outputBuffer.HasData && StillValid())
					{
						// Space left in a window of _outsize bytes of the driver's output queue:
						// with 4096 and 4000 bytes queued, 96 bytes go out. When 31 or fewer would
						// fit, nothing is read and the loop tests again until the queue drains. If
						// the status query fails, OutputBufferUsed is -1 and the window becomes
						// _outsize + 1.
						int size = _outsize - OutputBufferUsed;
						// we want 32 bytes or more, in order to not monopolize the port
						if (size > 31)
						{
							byte[] bytes = outputBuffer.Read(size);
							if (bytes.Length > 0)
							{
								// With no delay, the chunk goes out in one WriteFile call. A
								// failure is logged and the chunk is not retried.
								if (_InterCharDelay == 0)
								{
									if (!StillValid())
									{
										return;
									}

									result = PlatformPort.WriteFile(_PortHandle, bytes);
									if (result == 0)
									{
										//OK
										debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.WriteCom, bytes.Length, bytes);
									}
									else
									{
										debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.WriteCom, "WriteFile fail {0}", result);
									}
								}
								else
								{
									// With a delay, each byte is written alone and followed by a
									// wait of _InterCharDelay milliseconds on the event. This
									// class never sets that event, so the wait acts as a timer.
									foreach (byte val in bytes)
									{
										if (!StillValid())
										{
											return;
										}
										result = PlatformPort.WriteFile(_PortHandle, new byte[] { val });
										if (result == 0)
										{
											debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.WriteCom, 1, new byte[] { val });
											_InterCharResetEvent.WaitOne(_InterCharDelay);
										}
										else
										{
											debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.WriteCom, "WriteFile fail {0}", result);
										}
									}
								}
							}
						}
					}

					if (StillValid())
					{
						debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "outputEvent.WaitOne");
						// Put and ClosePort set this auto-reset event. A signal that arrives while
						// the thread is writing stays set until this wait, so a Put made during a
						// pass is still picked up.
						outputEvent.WaitOne();
					}
				}
			}
			catch (Exception e)
			{
				// An exception closes the port if it is still open. It is reported through
				// PortException unless it is a ThreadAbortException.
				debugLog.AddDebugEntry(DebugLogType.Error, DebugLogSubType.Verbose, "OutputThread exception: {0}", e.Message);
				if (Open)
				{
					ClosePortSafely("OutputThread catch", DebugLogType.Error);
				}
				if (!(e is ThreadAbortException))
				{
					DoPortException(e);
				}

			}
			finally
			{
				outputBuffer.Dispose();
				outputBuffer = null;
				outputThread = null;
			}
		}
		#endregion threads
	}
}
