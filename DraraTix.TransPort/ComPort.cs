/*
 * Wraps a serial port handle as a designer-friendly component. Property setters keep line, buffer
 * and flow-control settings in fields and, while the port is open, push them to the device by
 * rebuilding a DCB through CreateDCB and SetDCB. Opening runs OpenPort, then OpenPortPrim, then
 * StartDispatcher; the dispatcher thread blocks in WaitCommEvent, reads what the driver has
 * queued, passes it to DataAvail handlers and capture streams, and raises line-error, output-empty
 * and modem-status events. Writes go the other way: Put queues bytes in an OutputBuffer and wakes
 * a lazily created output thread that drains it with WriteFile. The two threads share the handle
 * and the killThreads, portClosing, disposing and disposed flags, which StillValid combines so
 * that most event raisers stop calling handlers once a close has begun.
 */
namespace DraraTix.TransPort
{
	using System;
	using System.Collections;
	using System.Runtime.InteropServices;
	using System.IO;
	using System.Threading;
	using System.ComponentModel;
	using System.ComponentModel.Design;
	using System.Diagnostics;
	using System.Security.Permissions;
	using System.Drawing;
	using System.Drawing.Design;
	using System.Text.RegularExpressions;
	using System.Xml.Serialization;
	using DraraTix.TransPort.Design;
	using DraraTix.TransPort.Structs;
	using static DraraTix.TransPort.Structs.Constants;
	using DraraTix.TransPort.Platform;

	/// <summary>
	/// Encapsulates a serial port.
	/// </summary>
    [ToolboxItemFilter("NETCF", ToolboxItemFilterType.Require)]
    [ToolboxItemFilter("System.CF.Windows.Forms", ToolboxItemFilterType.Custom)]
    [Designer(typeof(IPortDesigner))]
    [DefaultEvent("DataAvail")]
    [Serializable]
	public class ComPort : TransPortBaseComponent, IPort, ILoggable, IDisposable
	{
		#region data
		// Win32 error codes
		private const int ERROR_ACCESS_DENIED = 5;
		/// <summary>
		/// Compared with the negated error that WaitCommEvent and ReadFile return in Dispatcher; an
		/// invalid handle there stops the loop instead of raising an exception.
		/// </summary>
		private const int ERROR_INVALID_HANDLE = 6;

		// DCB flags
		private const int DCB_fBinary = 0x0001;
		/// <summary>
		/// Bits of DCB.Flags set by CreateDCB and read back by UpdateFromDCB and FlowState. DTR
		/// control and RTS control each use two bits, an Enable bit and a Handshake bit.
		/// </summary>
		private const int DCB_fParity = 0x0002;
		private const int DCB_fbOutxCtsFlow = 0x0004;
		private const int DCB_fbOutxDsrFlow = 0x0008;
		private const int DCB_fDtrControl_Enable = 0x0010;
		private const int DCB_fDtrControl_Handshake = 0x0020;
		private const int DCB_fTXContinueOnXoff = 0x0080;
		private const int DCB_fOutX = 0x0100;
		private const int DCB_fInX = 0x0200;
		/// <summary>
		/// Together with DCB_fRtsControl_Handshake this gives 0x3000, the value CreateDCB ORs in
		/// for RS485 mode.
		/// </summary>
		private const int DCB_fRtsControl_Enable = 0x1000;
		private const int DCB_fRtsControl_Handshake = 0x2000;

		/// <summary>
		/// Container of designer components; Dispose disposes it along with the other owned
		/// helpers.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Set once by Dispose; StillValid treats a disposed port as unusable by every thread.
		/// </summary>
		private bool disposed = false;
		private bool disposing = false;
		/// <summary>
		/// Created by the first Put through StartOutputThread and set back to null by the output
		/// thread's finally block, so a Put after that thread ends starts a new one.
		/// </summary>
		private Thread outputThread = null;
		/// <summary>
		/// Stop request for both worker loops. OpenPort clears it before opening; OpenPortPrim sets
		/// it when any setup step fails; ClosePort and ClosePortPrim set it when tearing down.
		/// </summary>
		private bool _killThreads = false;

		/// <summary>
		/// Created on the first Put and disposed and nulled by the output thread when it exits.
		/// </summary>
		internal OutputBuffer outputBuffer = null;
		
		private ManualResetEvent writeEvent = new ManualResetEvent(false);
		/// <summary>
		/// Auto-reset, so each Set releases one WaitOne of the output thread. Put sets it after
		/// queuing data into a running thread; ClosePort sets it so the thread wakes, sees
		/// StillValid false and leaves.
		/// </summary>
		private AutoResetEvent outputEvent = new AutoResetEvent(false);

		/// <summary>
		/// Reset by StartDispatcher just before the thread starts and set in the Dispatcher's
		/// finally block; ClosePortPrim waits on it before deciding whether to abort the thread.
		/// </summary>
		private ResetEvent dispatcherEndResetEvent = new ResetEvent(false, false);

		/// <summary>
		/// Helper behind WaitFor and SendAndWait; DispatcherThreadID keeps its copy of the
		/// dispatcher identity in step.
		/// </summary>
		private WaitFor _WaitFor; 

		/// <summary>
		/// Index in this list is the capture handle given to callers. Released slots hold null so
		/// later indices stay valid. All access locks the list itself.
		/// </summary>
		private ArrayList CapturedStreams = new ArrayList();

		/// <summary>
		/// True from just after PortClosing handlers run until ClosePort's finally block. While
		/// true, StillValid is false and a second ClosePort call waits for the first to finish.
		/// </summary>
		private bool portClosing = false;
		internal int _DispatcherThreadID;

		private Thread dispatcherThread = null;
		/// <summary>
		/// Created by the dispatcher on its first start and kept across reopens. It is handed to
		/// WaitCommEvent and ReadFile, and ClosePort and ClosePortPrim set it so a pending wait
		/// returns.
		/// </summary>
		private AutoResetEvent overlapSignalEvent = null;
		/// <summary>
		/// Exists only while InterCharDelay is positive; the output thread uses it as the timed
		/// wait between single-byte writes.
		/// </summary>
		private ResetEvent _InterCharResetEvent = null;
			
		private IDebugLog debugLog;
		/// <summary>
		/// DoPortOpenClose calls its PortOpening and PortClosing methods as the port opens and
		/// closes.
		/// </summary>
		private DataMatchPacket _dataPacket;
		internal TimerCollection _timers;
		private object _Tag;
		#endregion // data

		#region properties

		/// <summary>
		/// Read in the loop conditions of both worker threads and in StillValid.
		/// </summary>
		private bool killThreads
		{
			get 
			{ 
				return this._killThreads; 
			}
			set
			{ 
				this._killThreads = value; 
			}
		}

		/// <summary>
		/// Write-only. DoPortOpenClose stores the dispatcher thread's hash code here on open and 0
		/// on close, and the setter copies each value into _WaitFor.
		/// </summary>
		internal int DispatcherThreadID
		{
			set 
			{ 
				_DispatcherThreadID = value; 
				_WaitFor.dispatcherThreadID = value; 
			}
		}

		#endregion // properties

		#region internal variables

		/// <summary>
		/// Backs Open. OpenPort sets it only after its error mapping passes with a nonzero handle;
		/// ClosePort clears it both in its body and in its finally block.
		/// </summary>
		internal bool _hasHandle = false;
		/// <summary>
		/// IntPtr.Zero means no handle. OpenPortPrim turns INVALID_HANDLE_VALUE back into zero, so
		/// the rest of the class only tests for zero.
		/// </summary>
		internal nint _PortHandle = IntPtr.Zero;
		private int _ComNumber = 0;
		/// <summary>
		/// Chunk size for Put(Stream), and the driver output-queue budget that the output thread
		/// tops up to.
		/// </summary>
		private int _outsize = 4096;
		/// <summary>
		/// Milliseconds to pause after each byte; zero means buffers are written whole.
		/// </summary>
		private int _InterCharDelay = 0;
		internal int _Baud = 19200;
		internal bool _DTR = true;
		internal bool _RTS = true;
		internal bool _RequireDSR = false;
		internal bool _RequireCTS = false;
		/// <summary>
		/// Byte counts written to the DCB's XonLim and XoffLim. Only the InputBufferSize,
		/// BufferFullThreshold and BufferResumeThreshold setters recompute them from percentages,
		/// and only while the port is open, so until then the DCB carries 70 and 30.
		/// </summary>
		private short _XOnLimit = 70;
		private short _XOffLimit = 30;
		internal byte _DataBits = 8;
		internal byte _Parity = 0; // no parity
		internal byte _StopBits = 0; // one stop bit
		/// <summary>
		/// Copied into the DCB by CreateDCB and read back by UpdateFromDCB.
		/// </summary>
		private byte _XOnChar = 0x11;
		private byte _XOffChar = 0x13;
		/// <summary>
		/// When set, CreateDCB writes the combined RTS value 0x3000 and skips the DTR, RTS, DSR and
		/// CTS settings.
		/// </summary>
		internal bool _RS485Mode = false;
		/// <summary>
		/// True means handshake mode, where the driver drives the line. The Rts and Dtr setters
		/// clear these flags before driving the line themselves.
		/// </summary>
		internal bool _UseDTR = false;
		internal bool _UseRTS = false;
		/// <summary>
		/// OpenPortPrim reads the IgnoreBufferSizeError tweak from it to decide whether a SetupComm
		/// failure fails the open.
		/// </summary>
		internal Tweaks _Tweaks = null;
		private int _InputBufferSize = 4096;
		private int _OutputBufferSize = 4096;
		/// <summary>
		/// Percentages from 0 to 100 of InputBufferSize; the setters reject values outside that
		/// range.
		/// </summary>
		private int _BufferFullThreshold = 70;
		private int _BufferResumeThreshold = 30;
		/// <summary>
		/// While true, SetDCB returns without touching the device, so several field changes can be
		/// sent as one DCB.
		/// </summary>
		private bool _InUpdate = false;
		/// <summary>
		/// CreateDCB maps Receive to fInX, Transmit to fOutX and Both to both bits.
		/// </summary>
		internal SoftwareFlowControlOptions _SoftwareFlowControl = SoftwareFlowControlOptions.None;
		#endregion // internal variables

		#region properties

		/// <summary>
		/// Lets the log see whether the component is hosted in a designer.
		/// </summary>
		[Browsable(false)]
		bool ILoggable.InDesignMode
		{
			get
			{
				return DesignMode;
			}
		}

		[DefaultValue(0),Browsable(false)]
		public int InterCharDelay
		{
			// No range check is made on the value; the setter only keeps the helper event in step
			// with it.
			get { return this._InterCharDelay; }
			set 
			{ 
				this._InterCharDelay = value; 
				// For example, setting 5 creates the event on first use; later positive values
				// reuse the same event.
				if (this._InterCharDelay > 0)
				{
					if (this._InterCharResetEvent == null)
					{
						this._InterCharResetEvent = new ResetEvent(true, false);
					}
				}
				else
				{
					// Setting 0 disposes the event and drops it, and the output thread then writes
					// whole buffers again.
					if (this._InterCharResetEvent != null)
					{
						this._InterCharResetEvent.Dispose();
						this._InterCharResetEvent = null;
					}
				}
			}
		}

        /// <summary>
        /// Opens/closes the serial port.
        /// </summary>
        [DefaultValue(false), Browsable(false)]
        public bool Open
        {
            get
            {
                // Stays false during OpenPort's checks, so Open reads false until the handle is
                // fully set up.
                return _hasHandle;
            }
            set
            {
                // Only a change of state does anything; assigning true to an open port, or false
                // to a closed one, is ignored.
                if (value && !_hasHandle)
                {
                    // A port number must be chosen before opening; 0 is treated as unset.
                    if (_ComNumber == 0)
                    {
                        throw new ComPortConfigurationException(ErrorCodes.NoComNumber);
                    }

                    // Marks a direct open, which makes ClosePort write the End entry and flush the
                    // debug log when the port closes.
                    this._OpenedByTapi = false;

                    // IntPtr.Zero tells OpenPort to open by ComNumber through OpenPortPrim rather
                    // than adopt an existing handle.
                    OpenPort(IntPtr.Zero);

                    // Only logs the current settings. It runs after the open because reading
                    // FlowState needs a live handle.
                    WritePortProperties();
                }
                else if (!value && _hasHandle)
                {
                    this.debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Open=false");
                    // ClosePort may throw CloseDeadlock if another close does not finish within 10
                    // seconds.
                    ClosePort();
                }
            }
        }

        /// <summary>
        /// Determines the serial port number to use.
        /// </summary>
        [DefaultValue(0)]
        [Category("Port configuration")]
		[Description("Determines the serial port number to use")]
        public int ComNumber
        {
            get
            {
                return _ComNumber;
            }
            set
            {
                // Changes are ignored while open; setting 5 while COM3 is open leaves ComNumber at
                // 3.
                if (!_hasHandle)
                {
                    _ComNumber = value;
                }
            }
        }

        /// <summary>
        /// An editor for hardware flow control settings
        /// </summary>
        [TypeConverter(typeof(HardwareFlowControlOptionsConverter))]
        public HardwareFlowControlOptions HardwareFlowControl
        {
            get
            {
                // A new wrapper is built on each read, bound to this port; the settings themselves
                // live in the port's fields.
                return new HardwareFlowControlOptions(this);
            }
        }

        /// <summary>
        /// An editor for the line settings.
        /// </summary>
        [Editor(typeof(LineSettingsEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [TypeConverter(typeof(LineSettingsConverter))]
        public LineSettingsType LineSettings
        {
            get
            {
                // Like HardwareFlowControl, each read builds a fresh wrapper over the port's
                // line-setting fields.
                return new LineSettingsType(this);
            }
        }
		
		/// <summary>
		/// Determines the software flow control options.
		/// </summary>
		[DefaultValue(SoftwareFlowControlOptions.None)]
		[Category("Port configuration")]
		[Description("Determines the software flow control options.")]
		public SoftwareFlowControlOptions SoftwareFlowControl
		{
			get 
			{ 
				return _SoftwareFlowControl;
			}
			set 
			{ 
				// Unchanged values do nothing. While the port is closed the value is only stored,
				// and CreateDCB applies it at the next open.
				if (_SoftwareFlowControl!=value)
				{
					_SoftwareFlowControl = value;					
					if (Open)
					{
						debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Setting SoftwareFlowControl-{0}", value);					
						this.SetDCB();
					}
				}
			}
		}

        /// <summary>
        /// Gets the state of the flow control for the port.
        /// </summary>
        [Browsable(false)]
        public FlowControlState FlowState
        {
            get
            {
                if (!Open)
                {
                    return FlowControlState.Unknown;
                }
                else
                {
                    // Stays Unknown if either GetCommState or ClearCommError fails, so Unknown
                    // covers both a closed port and a failed query.
                    FlowControlState fState = FlowControlState.Unknown;
                    DraraTix.TransPort.Structs.DCB dcb = new DCB();
                    if (DLLImports.GetCommState(_PortHandle, ref dcb))
                    {
                        DraraTix.TransPort.Structs.COMSTAT comStat = new COMSTAT();
                        uint errors;

                        // ClearCommError also raises LineError when errors are pending, so reading
                        // FlowState can fire that event.
                        if (this.ClearCommError(out errors, out comStat))
                        {

                            // Flow control flags: CTS/DSR output flow, XOn/XOff out and in
                            int flowControlFlags = DCB_fbOutxCtsFlow | DCB_fbOutxDsrFlow | DCB_fOutX | DCB_fInX;

                            // How the combined mask is tested is decided by Misc.FlagIsSet. When
                            // it passes, hold bits from COMSTAT are ORed onto On; On with a CTS
                            // hold gives 1 | 8 = 9.
                            if (Misc.FlagIsSet(dcb.Flags, flowControlFlags))
                            {
                                fState = FlowControlState.On;

                                if (Misc.FlagIsSet((int)comStat.Flags, (int)ComStatFlags.DsrHold))
                                {
                                    fState |= FlowControlState.DsrHold;
                                }
                                if (Misc.FlagIsSet((int)comStat.Flags, (int)ComStatFlags.CtsHold))
                                {
                                    fState |= FlowControlState.CtsHold;
                                }
                                if (Misc.FlagIsSet((int)comStat.Flags, (int)ComStatFlags.XOffHold))
                                {
                                    fState |= FlowControlState.XOffHold;
                                }
                                if (Misc.FlagIsSet((int)comStat.Flags, (int)ComStatFlags.XOffSent))
                                {
                                    fState |= FlowControlState.XOffSent;
                                }
                            }
                            else
                            {
                                fState = FlowControlState.Off;
                            }
                        }
                    }
                    else
                    {
                        // Logs the Win32 error code and falls through to return Unknown.
                        this.debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose,
                            "GetCommState failed: {0}", Marshal.GetLastWin32Error());
                    }
                    return fState;
                }
            }
        }

		/// <summary>
		/// Determines the state of the Request to Send (RTS) flow control mechanism. 
		/// </summary>
		[DefaultValue(true)]
		[Category("Port configuration")]
		[Description("Determines the state of the RTS (Request To Send) signal")]
		public bool Rts
		{
			get
			{
				return this._RTS;
			}
			set
			{
				// Assigning the current value does nothing, so no event is raised.
				if (this._RTS != value)
				{
					if (Open)
					{
						debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Setting RTS-{0}", value);
						this._RTS = value;
				
						// Setting RTS by hand ends handshake mode: _UseRTS is cleared and the DCB
						// re-sent before the line is driven directly.
						if (_UseRTS) { _UseRTS = false; SetDCB(); }
				
						// Checked again because SetDCB runs between the two checks.
						if (Open)
						{
							// A failed line change throws, but _RTS has already taken the new
							// value by this point.
							if (!this.EscapeCommFunction(value ? SETRTS : CLRRTS))
							{
								throw new ComPortException(ErrorCodes.InvalidModemStatus);
							}	
							uint modemStat;
							// A delta mask of 0 with rtsChanged true tells ModemStatusChange
							// handlers that only RTS moved.
							this.GetCommModemStatus(out modemStat);
							DoModemStatusChange(modemStat, 0, true, false);
						}
					}
					else
					{
						this._RTS = value;
					}
				}
			}
		}

		/// <summary>
		/// Determines the state of the Data Terminal Ready (DTR) flow control mechanism. 
		/// </summary>
		[DefaultValue(true)]
		[Category("Port configuration")]
		[Description("Determines the state of the DTR (Data Terminal Ready) signal")]
		public bool Dtr
		{
			get
			{
				return this._DTR;
			}
			set
			{
				// Unlike Rts there is no equality check, so assigning the same value still logs
				// and, while open, drives the line again and raises ModemStatusChange.
				debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Setting DTR-{0}", value);
				this._DTR = value;
				
				// Setting DTR by hand leaves DTR handshake mode first, as the Rts setter does for
				// RTS.
				if (_UseDTR) { _UseDTR = false; SetDCB(); }
				
				if (Open)
				{
					if (!this.EscapeCommFunction(value ? SETDTR : CLRDTR))
					{
						throw new ComPortException(ErrorCodes.InvalidModemStatus);
					}
					uint modemStat;
					this.GetCommModemStatus(out modemStat);
					// Delta mask 0 with dtrChanged true reports a DTR-only change.
					DoModemStatusChange(modemStat, 0, false, true);
				}
			}
		}

		/// <summary>
		/// Gets the state of the Data Carrier Detect (DCD) signal. 
		/// This property is read-only.
		/// </summary>
        [Browsable(false)]
        public bool Dcd
        {
            get
            {
                // A closed port reads false without error; an open port whose status query fails
                // throws ComPortConfigurationException.
                if (!this.Open)
                {
                    return false;
                }
                else
                {
                    uint modemStat;

                    if (!this.GetCommModemStatus(out modemStat))
                    {
                        throw new ComPortConfigurationException(ErrorCodes.InvalidModemStatus);
                    }

                    // Tests one bit of the modem status word read live from the driver, so each
                    // read queries the device.
                    return ((modemStat & MS_RLSD_ON) != 0);
                }
            }

        }

		/// <summary>
		/// Determines the state of the Data Ready (DSR) flow control mechanism. 
		/// This property is read-only.
		/// </summary>
        [Browsable(false)]
        public bool Dsr
        {
            get
            {
                // Same pattern as Dcd: false when closed, a live query and a throw on failure when
                // open.
                if (!this.Open)
                {
                    return false;
                }
                else
                {
                    uint modemStat;

                    if (!this.GetCommModemStatus(out modemStat))
                    {
                        throw new ComPortConfigurationException(ErrorCodes.InvalidModemStatus);
                    }

                    return ((modemStat & MS_DSR_ON) != 0);
                }
            }

        }

		/// <summary>
		/// Determines the state of the Clear to Send (CTS) flow control mechanism. 
		/// This property is read-only.
		/// </summary>
        [Browsable(false)]
        public bool Cts
        {
            get
            {
                // Same pattern as Dcd, testing the CTS bit of the live modem status.
                if (!this.Open)
                {
                    return false;
                }
                else
                {
                    uint modemStat;

                    if (!this.GetCommModemStatus(out modemStat))
                    {
                        throw new ComPortConfigurationException(ErrorCodes.InvalidModemStatus);
                    }

                    return ((modemStat & MS_CTS_ON) != 0);
                }
            }
        }

		[DefaultValue(false),Browsable(false)]
		public bool RS485Mode
		{
			get
			{
				return this._RS485Mode;
			}
			set
			{
				// An unchanged value does nothing. While open, the flow-control wrapper's AllOff
				// runs before the flag flips and the DCB is re-sent; while closed, the flag is
				// only stored for the next open.
				if (this._RS485Mode != value)
				{
					if (Open)
					{
						debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Setting RS485Mode-{0}", value);
						HardwareFlowControl.AllOff();
						this._RS485Mode = value;
						SetDCB();
					}
					else
					{
						this._RS485Mode = value;
					}
				}
			}
		}
		
		/// <summary>
		/// Determines the size of the input buffer.
		/// </summary>
		[DefaultValue(4096)]
		[Category("Port configuration")]
		[Description("Determines the size of the input buffer")]
		public int InputBufferSize
		{
			get 
			{ 
				return this._InputBufferSize;
			}
			set 
			{
				// While open, the driver queues are resized first; if SetupComm fails the
				// exception is thrown before any field changes.
				if (Open)
				{
					if(!SetupComm(value, this._OutputBufferSize))
					{
						throw new ComPortConfigurationException(ErrorCodes.InvalidBufferSize);
					}

					// Both limits and the size change inside one Begin/End pair, so EndDCBUpdate
					// sends a single DCB. With 8192 and the default 70/30 thresholds, XonLim is
					// 70*8192/100 = 5734 and XoffLim is 2457, using integer division.
					BeginDCBUpdate();
					// The short cast wraps when the product over 100 exceeds 32767, for example a
					// 70% threshold with a buffer above 46810 bytes.
					_XOnLimit = (short)(_BufferFullThreshold*value/100);
					_XOffLimit = (short)(_BufferResumeThreshold*value/100);
					this._InputBufferSize = value;
					EndDCBUpdate();
				}
				else
				{
					this._InputBufferSize = value;
				}
			}
		}

		/// <summary>
		/// Determines the size of the output buffer.
		/// </summary>
		[DefaultValue(4096)]
		[Category("Port configuration")]
		[Description("Determines the size of the output buffer")]
		public int OutputBufferSize
		{
			get 
			{ 
				return this._OutputBufferSize;
			}
			set 
			{ 
				// Unchanged values skip the SetupComm call; while open, the current input size is
				// passed along with the new output size.
				if (value != this._OutputBufferSize)
				{
					if (Open)
					{
						if(!SetupComm(this._InputBufferSize, value))
						{
							throw new ComPortConfigurationException(ErrorCodes.InvalidBufferSize);
						}
						this._OutputBufferSize = value;
					}
					else
					{
						this._OutputBufferSize = value;
					}
				}
			}
		}

        /// <summary>
        /// Gets the number of bytes currently in the output buffer.
        /// </summary>
        [Browsable(false)]
        public int OutputBufferUsed
        {
            // The out arguments are swapped relative to GetComStatus's parameters, so cbInQue here
            // receives the driver's output-queue count, which is what is returned. Returns -1 when
            // ClearCommError fails.
            get
            {
                uint cbInQue, cbOutQue;
                if (GetComStatus(out cbOutQue, out cbInQue))
                {
                    return (int)cbInQue;
                }
                else
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Gets the number of bytes currently in the input buffer.
        /// </summary>
        [Browsable(false)]
        public int InputBufferUsed
        {
            // The arguments are in order here, so the input-queue count is returned, or -1 on
            // failure; like OutputBufferUsed this may raise LineError.
            get
            {
                uint cbInQue, cbOutQue;

                if (GetComStatus(out cbInQue, out cbOutQue))
                {
                    return (int)cbInQue;
                }
                else
                {
                    return -1;
                }
            }
        }

		/// <summary>
		/// Determines the percentage of the input buffer free at which flow control will be imposed. (Default 70%).
		/// Used only for Hardware flow control.
		/// </summary>
		[DefaultValue(70)]
		[Category("Port configuration")]
		[Description("The percentage of the input buffer that must be used before flow control is imposed")]
		public int BufferFullThreshold
		{
			get
			{
				return _BufferFullThreshold;
			}
			set
			{
				// Values from 0 to 100 are accepted, anything else throws. For example, 80 with a
				// 4096-byte input buffer gives an XonLim of 3276 when set while open.
				if (value >=0 && value <=100)
				{
					if (value != this._BufferFullThreshold)
					{
						this._BufferFullThreshold = value;

						if (Open)
						{
							// Only while open is the limit recomputed and sent; while closed, only
							// the percentage is stored.
							this._XOnLimit = (short)(this._BufferFullThreshold * this._InputBufferSize/100);
							SetDCB();
						}
					}
				}
				else
				{
					throw new ComPortConfigurationException(ErrorCodes.InvalidBufferThreshold);
				}
			}
		}
		
		/// <summary>
		/// Determines the percentage of the input buffer free at which flow control will be released. (Default 30%).
		/// </summary>
		[DefaultValue(30)]
		[Category("Port configuration")]
		[Description("Determines the percentage of the input buffer that must be free before flow control is released")]
		public int BufferResumeThreshold
		{
			get
			{
				return _BufferResumeThreshold;
			}
			set
			{
				// Range check and update follow BufferFullThreshold; 25 with 4096 gives an XoffLim
				// of 1024.
				if (value >=0 && value <=100)
				{
					if (value != this._BufferResumeThreshold)
					{
						this._BufferResumeThreshold = value;

						if (Open)
						{
							this._XOffLimit = (short)(this._BufferResumeThreshold * this._InputBufferSize/100);
							SetDCB();
						}
					}
				}
				else
				{
					throw new ComPortConfigurationException(ErrorCodes.InvalidBufferThreshold);
				}
			}
		}

		/// <summary>
		/// Determines the character used to enable the remote transmission when software
		/// flow control is used. (Default 0x11).
		/// </summary>
		[DefaultValue((byte)0x11)]
		[Category("Port configuration")]
		[Description("Determines the character used to disable the remote transmission when software flow control is used")]
		public byte XOnChar
		{
			get
			{
				return _XOnChar;
			}
			set
			{
				// No change check, so each assignment while open sends a full DCB.
				_XOnChar = value;
				if (Open) SetDCB();
			}
		}
		
		/// <summary>
		/// Determines the character used to disable the remote transmission when software
		/// flow control is used. (Default 0x13).
		/// </summary>
		[DefaultValue((byte)0x13)]
		[Category("Port configuration")]
		[Description("Determines the character used to disable the remote transmission when software flow control is used")]
		public byte XOffChar
		{
			get
			{
				return _XOffChar;
			}
			set
			{
				// Like XOnChar, each assignment while open re-sends the DCB.
				_XOffChar = value;
				if (Open) SetDCB();
			}
		}

		/// <summary>
		/// An instance of a debugging log.
		/// </summary>
        [TypeConverter(typeof(DebugLogConverter))]
        public IDebugLog Log
        {
            get
            {
                return this.debugLog;
            }
        }

        /// <summary>
        /// Indicates the identity of the port
        /// </summary>
        [Browsable(false)]
        public string Identity
        {
            get
            {
                // With ComNumber 3 this yields "COM[3]"; an unset port gives "COM[0]".
                return String.Format("COM[{0:G}]", this.ComNumber);
            }
        }

		/// <summary>
		/// A mechanism for executing regular expressions against incoming data.
		/// </summary>
        [TypeConverter(typeof(DataPacketConverter))]
        [Editor(typeof(DataPacketEditor), typeof(System.Drawing.Design.UITypeEditor))]
		[Category("Port configuration")]
		[Description("A mechanism for executing Regex expressions against incoming data")]
        public DataMatchPacket DataPacket
        {
            get
            {
                return _dataPacket;
            }
        }

        /// <summary>
        /// Permits access to the port handle.
        /// </summary>
        [Browsable(false)]
        public nint PortHandle
        {
            get
            {
                // Raw handle, or IntPtr.Zero while closed; the port still owns it and closes it in
                // ClosePortPrim.
                return this._PortHandle;
            }
        }

		/// <summary>
		/// Identifies the user defined data associated with the <see cref="ComPort"/>.
		/// </summary>
        [TypeConverter(typeof(StringConverter)), DefaultValue((string)null)]
        [Description("User-defined data associated with the ComPort.")]
        [Category("Data")]
        public object Tag
        {
            get
            {
                return this._Tag;
            }
            set
            {
                _Tag = value;
            }
        }
		
		/// <summary>
		/// An instance of a <see cref="Timer"/> class.
		/// </summary>
        [Browsable(false)]
		[Category("Port configuration")]
		[Description("An instance of a timer class")]
        public TimerCollection Timers
        {
            get
            {
                return _timers;
            }
        }

		/// <summary>
		/// Configurable tweak definitions.
		/// </summary>
		[Browsable(false)]
		[Category("Port configuration")]
		[Description("Configurable tweak definitions.")]
		public Tweaks Tweaks
		{
			get
			{
				return _Tweaks;
			}
		}

		/// <summary>
		/// Gets the last match from WaitFor()
		/// </summary>
        [Browsable(false)]
        public Match WaitForLastMatch
        {
            get
            {
                // Reads the match kept by the shared WaitFor helper from the most recent wait.
                return this._WaitFor.LastMatch;
            }
        }
		#endregion // properties

		#region construction

		/// <summary>
        /// Constructs a new <see cref="ComPort" /> object.
		/// </summary>
		public ComPort()
		{
			// All helper objects are created here, so debugLog and _WaitFor are non-null for every
			// member after construction.
			InitializeComponent();
		}
		#endregion // construction

		#region destruction
        protected override void Dispose(bool disposing)
        {
            disposing = true;
            // The disposed flag makes repeated Dispose calls do nothing.
            if (!disposed)
            {
                if (this.debugLog != null)
                {
                    // The log is flagged before the port closes, so it knows disposal is under way
                    // while close entries are written.
                    this.debugLog.IsDisposing = true;
                }

                if (_hasHandle)
                {
                    // ClosePortSafely logs a failed close instead of letting it escape Dispose.
                    ClosePortSafely("ComPort.Dispose", DebugLogType.Error);
                }

                if (disposing)
                {
                    // The output buffer, WaitFor helper and log are disposed after the close,
                    // because the close path still writes to the log.
                    components.Dispose();
                    if (this.outputBuffer != null)
                    {
                        this.outputBuffer.Dispose();
                    }
                    if (this._WaitFor != null)
                    {
                        this._WaitFor.Dispose();
                    }
                    if (this.debugLog != null)
                    {
                        this.debugLog.Dispose();
                    }
                }
                disposed = true;
                // Keeps the object reachable until this point, so the finalizer cannot run while
                // Dispose is still in progress.
                GC.KeepAlive(this);
                base.Dispose(disposing);
            }
        }

		public void Dispose()
		{
			this.Dispose(true);
			// The finalizer has nothing left to do after an explicit Dispose.
			GC.SuppressFinalize(this);
		}

		~ComPort()  
		{
			// Runs only when Dispose was never called.
			this.Dispose(false);
		}
		#endregion // destruction

		#region InitializeComponent
		/// <summary>
		/// Each helper is given this port. The debug log is created before WaitFor, so the port
		/// already has a log when that helper is built.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			_dataPacket = new DataMatchPacket(this);
			_timers = new TimerCollection(this);
			this.debugLog = new DebugLog(this);
			_WaitFor = new WaitFor(this);
			_Tweaks = new Tweaks();
		}
		#endregion // InitializeComponent
        
		#region public methods
		public PutNotifyResult Put(byte[] bytes)
		{
			// Precondition: the port must be open. Data is never queued for a closed port.
			if (!Open)
			{
				throw new ComPortException(ErrorCodes.PortClosed);
			}

			if (outputBuffer == null)
			{
				this.outputBuffer = new OutputBuffer();
			}

			// The result comes straight from OutputBuffer.Write, and the bytes are queued before
			// any thread is started or woken.
			PutNotifyResult pnr = this.outputBuffer.Write(bytes);
			// If no output thread exists, the new one drains the buffer at once; otherwise
			// outputEvent wakes the running thread from its WaitOne.
			if (outputThread == null)
			{
				StartOutputThread();
			}
			else
			{
				this.outputEvent.Set();
			}
			
			return pnr;
		}

        public PutNotifyResult Put(byte b)
        {
            // Wraps the single byte in a one-element array so all overloads end in Put(byte[]).
            byte[] bytes = new byte[1];
            bytes[0] = b;
            return this.Put(bytes);
        }

        public PutNotifyResult Put(char c)
        {
            // The cast keeps only the low 8 bits: 'A' sends 0x41, and a char of 0x263A sends 0x3A.
            return this.Put((byte)c);
        }

        public PutNotifyResult Put(string s)
        {
            // The byte encoding is whatever Misc.StringToBytes produces.
            return this.Put(Misc.StringToBytes(s));
        }

        public PutNotifyResult Put(Stream stream)
        {
            int nbytes;
            PutNotifyResult pnr = null;
            do
            {
                byte[] bytes = new byte[this._outsize];
                // Reads in _outsize chunks. A 10000-byte stream is sent as 4096, 4096 and 1808
                // bytes; the last chunk is copied into a 1808-byte array, and the next Read
                // returns 0 and ends the loop.
                nbytes = stream.Read(bytes, 0, this._outsize);
                if (nbytes == 0)
                {
                    break;
                }
                else if (nbytes < this._outsize)
                {
                    byte[] part = new byte[nbytes];
                    Array.Copy(bytes, 0, part, 0, nbytes);
                    bytes = part;
                }

                pnr = Put(bytes);
            } while (nbytes > 0);

            // Returns the result of the last chunk, or null for an empty stream.
            return pnr;
        }

        public PutNotifyResult Put(byte[] bytes, int index, int count)
        {
            // A count running past the end is trimmed: length 10, index 4, count 10 sends the 6
            // bytes from index 4.
            if (bytes.Length < index + count)
            {
                count = bytes.Length - index;
            }

            if (count > 0)
            {
                byte[] newbytes = new byte[count];
                Array.Copy(bytes, index, newbytes, 0, count);
                return this.Put(newbytes);
            }
            // Null means nothing was queued because the count was zero or less.
            return null;

        }

        public PutNotifyResult Put(byte[] bytes, int index)
        {
            // Length 10 with index 3 sends the last 7 bytes; an index at or past the end returns
            // null.
            if (index < bytes.Length)
            {
                byte[] newbytes = new byte[bytes.Length - index];
                Array.Copy(bytes, index, newbytes, 0, newbytes.Length);
                return this.Put(newbytes);
            }
            return null;

        }

        public PutNotifyResult Put(params Object[] o)
        {
            PutNotifyResult pnr = null;
            // Items are queued in order, each through the matching overload. An unsupported type
            // throws, but only after earlier items have already been queued.
            for (int iLoop = 0; iLoop < o.Length; iLoop++)
            {
                if (o[iLoop] is byte)
                {
                    pnr = this.Put((byte)o[iLoop]);
                }
                else if (o[iLoop] is byte[])
                {
                    pnr = this.Put((byte[])o[iLoop]);
                }
                else if (o[iLoop] is char)
                {
                    pnr = this.Put((char)o[iLoop]);
                }
                else if (o[iLoop] is char[])
                {
                    // A char array is sent one byte per char, each cut to its low 8 bits as in
                    // Put(char).
                    for (int i = 0; i < ((char[])o[iLoop]).Length; i++)
                    {
                        pnr = this.Put((byte)((char[])o[iLoop])[i]);
                    }
                }
                else if (o[iLoop] is string)
                {
                    pnr = this.Put((string)o[iLoop]);
                }
                else if (o[iLoop] is Stream)
                {
                    pnr = this.Put((Stream)o[iLoop]);
                }
                else if (o[iLoop] is CharConstant)
                {
                    pnr = this.Put((byte)(CharConstant)o[iLoop]);
                }
                else
                {
                    throw new ArgumentException("Invalid type for Put");
                }
            }

            // Result of the last item queued, or null for an empty argument list.
            return pnr;
        }

        public int WaitFor(string waitString)
        {
            // Timeout lives on the shared _WaitFor instance, so each call sets it before waiting.
            this._WaitFor.Timeout = 0;
            int rc = -3;
            try
            {
                rc = this._WaitFor.Wait(new string[] { waitString });
            }
            catch (Exception e)
            {
                // DoPortException rethrows when no PortException handler is attached, so -3 is
                // returned only when a handler has absorbed the error.
                this.DoPortException(e);
            }
            return rc;
        }

        public int WaitFor(params string[] waitStrings)
        {
            this._WaitFor.Timeout = 0;
            int rc = -3;
            try
            {
                rc = this._WaitFor.Wait(waitStrings);
            }
            catch (Exception e)
            {
                this.DoPortException(e);
            }
            return rc;
        }

        public int WaitFor(int timeout, string waitString)
        {
            // The timeout overloads differ from the plain ones only in the value given to
            // _WaitFor.Timeout.
            this._WaitFor.Timeout = timeout;
            int rc = -3;
            try
            {
                rc = this._WaitFor.Wait(new string[] { waitString });
            }
            catch (Exception e)
            {
                this.DoPortException(e);
            }
            return rc;
        }

        public int WaitFor(int timeout, params string[] waitStrings)
        {
            this._WaitFor.Timeout = timeout;
            int rc = -3;
            try
            {
                rc = this._WaitFor.Wait(waitStrings);
            }
            catch (Exception e)
            {
                this.DoPortException(e);
            }
            return rc;

        }

        public int SendAndWait(params string[] waitStrings)
        {
            this._WaitFor.Timeout = 0;
            int rc = -3;
            try
            {
                // The send-then-wait sequence belongs to _WaitFor; here only the timeout and the
                // exception routing are handled.
                rc = this._WaitFor.SendAndWait(waitStrings);
            }
            catch (Exception e)
            {
                this.DoPortException(e);
            }
            return rc;
        }

        public int SendAndWait(int timeout, params string[] waitStrings)
        {
            this._WaitFor.Timeout = timeout;
            int rc = -3;
            try
            {
                rc = this._WaitFor.SendAndWait(waitStrings);
            }
            catch (Exception e)
            {
                this.DoPortException(e);
            }
            return rc;

        }

		/// <summary>
		/// Starts capturing data read from the port.
		/// </summary>
		/// <param name="captureStream">A <see cref="Stream"/> object onto which to capture the read port data.</param>
		/// <returns>A handle to the captured stream used for both ReleaseCapture() and CaptureStreamError event.</returns>
		/// <remarks>
		/// <para>
		/// The passed stream should be suitable for writing.  The port makes no attempt to rewind
		/// the stream.
		/// </para>
		/// <para>
		/// More than one capture may be in progress at a time.  Call this method for each capture
		/// beginning.
		/// </para>
		/// </remarks>
		/// <seealso cref="ReleaseCapture"/>
        public int Capture(Stream captureStream)
        {
            // A null stream gives -1 rather than an exception, so callers must check the handle.
            if (captureStream == null)
            {
                return -1;
            }
            debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Capture start");

            int rc;
            lock (this.CapturedStreams)
            {
                // The handle is the ArrayList index: the first capture gets 0, the next 1, and
                // released slots are not reused.
                rc = this.CapturedStreams.Add(captureStream);
            }
            return rc;
        }

		/// <summary>
		/// Indicates that the read port capture is completed.
		/// </summary>
        public void ReleaseCapture(int handle)
        {
            debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Capture end");
            lock (this.CapturedStreams)
            {

                // An out-of-range handle throws IndexOutOfRangeException. Releasing the same
                // handle twice just stores null again.
                if (handle >= 0 && handle < this.CapturedStreams.Count)
                {
                    this.CapturedStreams[handle] = null; // emptied, not removed, so later handles keep their streams

                }
                else
                {
                    throw (new IndexOutOfRangeException());
                }
            }
        }

        public void ReleaseAllCaptures()
        {
            debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Capture ReleaseAll");
            lock (this.CapturedStreams)
            {
                // After this, indices restart at 0, so handles issued earlier must not be passed
                // to ReleaseCapture because they could name new streams.
                this.CapturedStreams.Clear();
            }
        }

        protected void DoCapture(DataAvailEventArgs e)
        {
            // Runs on the dispatcher after the DataAvail handlers. The lock is held throughout;
            // Monitor locks are re-entrant, so a CaptureStreamError handler on this thread may
            // still call ReleaseCapture.
            lock (this.CapturedStreams)
            {
                for (int i = 0; i < this.CapturedStreams.Count; i++)
                {
                    if (this.CapturedStreams[i] == null)
                    {
                        continue;
                    }
                    try
                    {
                        // Once the port stops being valid, the remaining streams are skipped for
                        // this block of data.
                        if (!StillValid())
                        {
                            return;
                        }
                        debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "DoCapture");
                        ((Stream)this.CapturedStreams[i]).Write(e.Data(), 0, e.Size);
                    }
                    catch (Exception exception)
                    {
                        // A failed write is reported with its stream and the loop continues with
                        // the next stream; the failed stream stays registered.
                        OnCaptureStreamError(new CaptureStreamErrorEventArgs((Stream)this.CapturedStreams[i], exception));
                    }
                }
            }
        }

        protected virtual void OnCaptureStreamError(CaptureStreamErrorEventArgs e)
        {
            // Logs the failure even when no CaptureStreamError handler is attached.
            this.debugLog.AddDebugEntry(DebugLogType.Error, DebugLogSubType.Verbose,
                    "OnCaptureStreamError {0}", e.Exception.Message);

            if (CaptureStreamError != null)
            {
                CaptureStreamError(this, e);
            }
        }

        public bool PortAvailable(int comNumber)
        {
            // Opens with default settings and closes at once. Any failure, including a port held
            // by another process, reads as unavailable.
            nint hPort = PlatformPort.OpenPortDefault(comNumber);

            if (hPort == (nint)INVALID_HANDLE_VALUE)
            {
                return false;
            }
            else
            {
                DLLImports.CloseHandle(hPort);
            }

            return true;

        }

        public bool PortInstalled(int comNumber)
        {
            // Differs from PortAvailable only on access denied, which means the port exists but is
            // in use, so it counts as installed.
            nint hPort = PlatformPort.OpenPortDefault(comNumber);

            if (hPort == (nint)INVALID_HANDLE_VALUE)
            {
                // Did the handle fail or tell us it was available?
                if (Marshal.GetLastWin32Error() != ERROR_ACCESS_DENIED)
                {
                    return false;
                }
                else
                {
                    // resource allocated, thus, not available, but must exist
                    return true;
                }
            }
            else
            {
                DLLImports.CloseHandle(hPort);
                return true;
            }
        }
        #endregion // public

        #region internal methods

        internal bool OpenPort(nint handle)
        {
            // Already open means nothing to do, and the current handle is kept.
            if (this._PortHandle != IntPtr.Zero) return true;

            debugLog.AddDebugEntry(DebugLogType.Start, DebugLogSubType.Start, this._ComNumber);

            try
            {
                this.killThreads = false;
                int rc = 0;

                // A zero argument opens by ComNumber; a nonzero one adopts that handle and skips
                // all device setup in OpenPortPrim.
                if (handle == IntPtr.Zero)
                {
                    rc = this.OpenPortPrim();
                }
                else
                {
                    _PortHandle = handle;
                }

                // Any nonzero result blocks the dispatcher. On success the dispatcher starts
                // before the error mapping, so the catch below must be able to tear it down.
                this.killThreads = !(rc == 0);

                if (!this.killThreads)
                {
                    this.StartDispatcher();
                }

                debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "OpenPort={0}", rc);

                // Known Win32 errors become specific exceptions; any other nonzero code becomes
                // Unspecified.
                Structs.Constants.ErrorCodes error = (Structs.Constants.ErrorCodes)rc;
                if (error == Structs.Constants.ErrorCodes.ERROR_ACCESS_DENIED)
                {
                    throw new ComPortException(ErrorCodes.AlreadyOpen);
                }
                else if (error == Structs.Constants.ErrorCodes.ERROR_FILE_NOT_FOUND)
                {
                    throw new ComPortException(ErrorCodes.InvalidComNumber);
                }
                else if (error == Structs.Constants.ErrorCodes.ERROR_INVALID_USER_BUFFER)
                {
                    throw new ComPortConfigurationException(ErrorCodes.InvalidBufferSize);
                }
                else if (error == Structs.Constants.ErrorCodes.ERROR_TIMEOUT)
                {
                    throw new ComPortException(ErrorCodes.ApiFailure);
                }
                else if (error == Structs.Constants.ErrorCodes.ERROR_DEV_NOT_EXIST)
                {
                    throw new ComPortException(ErrorCodes.DeviceNotExist);
                }
                else if (error != Structs.Constants.ErrorCodes.ERROR_SUCCESS)
                {
                    throw new ComPortException(ErrorCodes.Unspecified);
                }

                // Set only here, after every error check has passed.
                this._hasHandle = (this._PortHandle != IntPtr.Zero);

                if (this._hasHandle)
                {
                    // Raising the open event reads dispatcherThread, which StartDispatcher must
                    // have set by now.
                    DoPortOpenClose(new PortOpenCloseEventArgs(true));
                }

                return true;
            }
            catch (Exception e)
            {
                // ClosePort does nothing while Open is still false, so ClosePortPrim does the real
                // teardown: it closes the handle and waits for or aborts the dispatcher.
                if (this._PortHandle != IntPtr.Zero) { this.ClosePort(); this.ClosePortPrim(); }
                throw e;
            }
        }

        internal int OpenPortPrim()
        {
            // True once the system default configuration has been replaced and must be put back.
            bool restoreDefault = false;
            COMMCONFIG CommConfig = new COMMCONFIG();

            // Apply our settings to the default structure
            if (PlatformPort.GetDefaultConfig(_ComNumber, CommConfig))
            {
                debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Got default CommConfig");

                restoreDefault = true;

                // Copies the header of the current default configuration and swaps in the DCB
                // built from this port's fields.
                COMMCONFIG pCfg = new COMMCONFIG();
                pCfg.dwSize = CommConfig.dwSize;
                pCfg.wVersion = CommConfig.wVersion;
                pCfg.wReserved = CommConfig.wReserved;
                pCfg.dwProviderSubType = CommConfig.dwProviderSubType;
                pCfg.dwProviderOffset = CommConfig.dwProviderOffset;
                pCfg.dwProviderSize = CommConfig.dwProviderSize;
                pCfg.wcProviderData = CommConfig.wcProviderData;
                pCfg.DCB = this.CreateDCB();

                // Installing this as the default makes the port open with these settings.
                PlatformPort.SetDefaultConfig(_ComNumber, pCfg);
            }
            
            // Open the port
            _PortHandle = PlatformPort.OpenPortDefault(this._ComNumber);

            debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, 
                _ComNumber, "OpenPortDefault({0})={1}", _ComNumber, _PortHandle);

            int retval = 0;

            // On open failure the handle is zeroed, the Win32 error is captured before any other
            // call, and the original default is restored.
            if (this._PortHandle == (nint)INVALID_HANDLE_VALUE)
            {
                this._PortHandle = IntPtr.Zero;
                retval = Marshal.GetLastWin32Error();
                if (restoreDefault) PlatformPort.SetDefaultConfig(_ComNumber, CommConfig);
                return retval;
            }

            // A failure to restore the default also becomes the return value, so OpenPort throws
            // even though the port opened.
            if (restoreDefault)
            {
                // reset back the defaults
                if (!PlatformPort.SetDefaultConfig(_ComNumber, CommConfig))
                {
                    retval = Marshal.GetLastWin32Error();
                }
                this.debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, 0,
                    "SetDefaultCommConfig={0}", retval);
            }
            else
            {
                // Without a default configuration to piggyback on, the DCB is applied to the open
                // handle directly.
                this.SetDCB();
                this.debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, 0, "Forcing DCB");
            }

            // Lines in handshake mode are left to the driver; the others are driven to their
            // stored levels.
            if (!this._UseRTS)
            {
                EscapeCommFunction(_RTS ? SETRTS : CLRRTS);
            }

            if (!this._UseDTR)
            {
                EscapeCommFunction(_DTR ? SETDTR : CLRDTR);
            }

            // Both sizes zero skips SetupComm. A failure is ignored when the IgnoreBufferSizeError
            // tweak is set.
            if (_InputBufferSize != 0 || _OutputBufferSize != 0)
            {
                if (!SetupComm(_InputBufferSize, _OutputBufferSize) && !this.Tweaks.BoolValue(TweakKey.IgnoreBufferSizeError, false))
                {
                    retval = (int)Structs.Constants.ErrorCodes.ERROR_INVALID_USER_BUFFER;
                }
            }

            // Initialize the port as non-blocking
            COMMTIMEOUTS comTimeOut = new COMMTIMEOUTS(uint.MaxValue, 0, 0, 0, 0);

            // Failure is reported as ERROR_TIMEOUT, which OpenPort maps to ApiFailure; it
            // overwrites any earlier buffer-size error.
            if (!DLLImports.SetCommTimeouts(_PortHandle, ref comTimeOut))
            {
                retval = (int)Structs.Constants.ErrorCodes.ERROR_TIMEOUT;
            }

            // Any failure stops the worker threads before OpenPort decides whether to start the
            // dispatcher.
            this.killThreads = !(retval == 0);


            return retval;
        }

        private void ClosePort()
        {
            debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "ClosePort");
            // wait for close to complete
            if (this.portClosing)
            {
                // Another thread is already closing: poll every millisecond for up to 10 seconds,
                // then throw CloseDeadlock rather than run a second teardown.
                DateTime waitUntil = DateTime.Now.AddSeconds(10);
                while (this.portClosing && DateTime.Now < waitUntil)
                {
                    Thread.Sleep(1);
                }
                if (this.portClosing)
                {
                    throw new ComPortException(ErrorCodes.CloseDeadlock);
                }
            }

            try
            {
                // When the port is not open, only the finally block runs.
                if (Open)
                {
                    if (this.portClosing)
                        return;

                    // PortClosing handlers run before portClosing is set, so StillValid is still
                    // true for them.
                    DoPortClosing();
                    
                    this.portClosing = true;

                    // Both steps make the dispatcher see the stop request; setting the event
                    // releases a pending WaitCommEvent.
                    this.killThreads = true;
                    if (overlapSignalEvent != null) overlapSignalEvent.Set();

                    // Pending reads and writes are cancelled and both driver queues are purged, so
                    // unsent output is dropped.
                    PlatformPort.CancelIo(_PortHandle);

                    PlatformPort.PurgeComm(
                        _PortHandle, 
                        PURGE_RXABORT|PURGE_TXABORT|PURGE_RXCLEAR|PURGE_TXCLEAR
                        );

                    // Yields so the woken dispatcher can run before the handle goes away.
                    Thread.Sleep(0);

                    // Wakes the output thread from WaitOne so it can see StillValid false and
                    // exit.
                    if (outputEvent != null) outputEvent.Set();

                    ClosePortPrim();

                    this._hasHandle = false;

                    // DoPortOpenClose does not check StillValid, so PortOpenClose handlers still
                    // hear about the close.
                    DoPortOpenClose(new PortOpenCloseEventArgs(false));
					// Ports not opened through the Open setter skip the End entry and the log
					// write.
					if (!this._OpenedByTapi)
					{
						debugLog.AddDebugEntry(DebugLogType.End);
						debugLog.WriteLog();
					}
                }
            }
            finally
            {
                // Resetting both flags here means a handler exception cannot leave the port marked
                // as closing.
                this.portClosing = false;
                this._hasHandle = false;
            }
        }

        /// <summary>
        /// Tears down the handle and the dispatcher thread, and returns true whether or not a
        /// handle was open. The end event is reset when the dispatcher starts, so a Set left
        /// over from an earlier dispatcher run cannot satisfy the wait below. The dispatcher gets
        /// up to 2000 ms to reach its finally block, which sets the event and nulls
        /// dispatcherThread. If the event is not set by then, the thread is aborted.
        /// </summary>
        internal bool ClosePortPrim()
        {
            // A closed port needs no teardown, so the call still reports success.
            if (this._PortHandle == IntPtr.Zero) return true;

            debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, 0, "ClosePortPrim");
            
            // Set before the handle is closed, so any dispatcher code that checks the flag stops.
            this.killThreads = true;

            if (overlapSignalEvent != null)
            {
                // Reset then Set leaves the auto-reset event signalled, releasing one pending wait
                // whatever state it was in.
                overlapSignalEvent.Reset();
                overlapSignalEvent.Set();
            }

            // The handle is closed before waiting for the dispatcher thread.
            DLLImports.CloseHandle(_PortHandle);

            if (dispatcherThread != null)
            {
                debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, 0, "Wait for disp thread");

                // Only a dispatcher that has not signalled its end in time is aborted: one that
                // has is about to clear the field itself. A close made on the dispatcher's own
                // thread neither waits for it nor aborts it: it ends when this returns.
                Thread dispatcher = dispatcherThread;
                if (dispatcher != null && dispatcher != Thread.CurrentThread && !(dispatcherEndResetEvent != null && dispatcherEndResetEvent.WaitOne(2000)))
                {
                    debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.Verbose, "Aborting");
                    dispatcher.Abort();
                }
            }

            // Cleared last, after the dispatcher has ended or been aborted.
            this._PortHandle = IntPtr.Zero;

            return true;
        }

        void ClosePortSafely(string context, DebugLogType logType)
        {
            try
            {
                // Used on the worker threads and in Dispose, where an exception must be logged
                // rather than thrown.
                this.ClosePort();
            }
            catch (Exception e)
            {
                this.LogException(context + " exception", e, logType);
            }
        }

        internal void LogException(string context, Exception E, DebugLogType logType)
        {
            if (E == null)
            {
                // A null exception is a caller error and is not logged.
                throw (new ArgumentNullException("exception", "No value specified for exception"));
            }
            else
            {
                if (this.debugLog != null)
                {
                    // Writes the message, then the stack trace, then the inner exception and its
                    // trace, all with the caller's log type.
                    this.Log.AddDebugEntry(logType, DebugLogSubType.Verbose, "{0}: {1}", context, E.Message);
                    this.Log.AddDebugEntry(logType, DebugLogSubType.Verbose, "StackTrace: {0}", E.StackTrace);
                    if (E.InnerException != null)
                    {
                        this.Log.AddDebugEntry(logType, DebugLogSubType.Verbose, "InnerException:{0}", E.InnerException);
                        this.Log.AddDebugEntry(logType, DebugLogSubType.Verbose, "StackTrace: {0}", E.InnerException.StackTrace);
                    }
                }
            }
        }

		/// <summary>
		/// When true, ClosePort skips the End log entry and WriteLog.
		/// </summary>
		internal bool _OpenedByTapi = false;
		internal void WritePortProperties()
		{
			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "BufferFullThreshold:{0}", _BufferFullThreshold);
			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "BufferResumeThreshold:{0}", _BufferResumeThreshold);
			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "HardwareFlowControl:{0}", HardwareFlowControl);
			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "SoftwareFlowControl:{0}", _SoftwareFlowControl);
			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "InputBufferSize:{0}", _InputBufferSize);
			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "LineSettings:{0}", LineSettings);
			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "OutputBufferSize:{0}", _OutputBufferSize);
			// Reading FlowState queries the device, so this method needs an open handle.
			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "FlowState:{0}", FlowState);
		}

		internal void StartDispatcher()
		{
			// At most one dispatcher exists; a second call while it runs does nothing.
			if (this.dispatcherThread != null) return;
			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, 0, "StartDispatcher");
			// No thread is started after a failed open, because OpenPortPrim has set killThreads.
			if (!killThreads)
			{
				this.dispatcherThread = new Thread(new ThreadStart(this.Dispatcher));
				Platform.Threading.SetupThread(this.dispatcherThread, "Dispatcher thread");
				// Runs above normal priority so incoming data is drained ahead of ordinary
				// threads.
				this.dispatcherThread.Priority = ThreadPriority.AboveNormal;
				// Reset before the dispatcher runs, so that only its own end sets the event.
				dispatcherEndResetEvent.Reset();
				this.dispatcherThread.Start();
				// Yields so the new thread can begin before OpenPort raises the open event.
				Thread.Sleep(1);
			}

		}

		private void Dispatcher()
		{
			debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.ThreadStart, DLLImports.SafeGetCurrentThreadId());

			int rc = 0;

			// Created once and reused by later dispatcher runs on the same port.
			if (overlapSignalEvent == null)
			{
				this.overlapSignalEvent = new AutoResetEvent(false);
			}

			// Reused scratch buffer; each read is copied out before handlers see it.
			byte[] incomingBytes = new byte[8192];
			uint eventMask;

			int retval = 0;
			
			try
			{
			
				while (!killThreads)
				{
					try
					{
						eventMask = 0;

						// Wait for a comm event to occur! Note that we need to use the overlap structure
						// And wait for the result to occur. The kicker is that after the WaitCommEvent has
						// finished, we must call ReadFile to (retrieve the buffered characters. Sure, we
						// could have read them as they came in down in .Net Compact Framework, 
						// but I've decided otherwise.
						rc = PlatformPort.WaitCommEvent(
							 _PortHandle, 
							 overlapSignalEvent
							 );
						
						// A negative result is a negated Win32 error; otherwise it is the event
						// mask tested below.
						if (rc < 0)
						{
							retval = -rc;
							// A dead handle or a device failure closes the port if nobody else
							// has; the StillValid check below then ends the loop.
							if (retval == ERROR_INVALID_HANDLE || retval == (int)Structs.Constants.ErrorCodes.ERROR_GEN_FAILURE)
							{
								if (StillValid())
								{
									ClosePort();
								}
							}
							else
							{
								debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.Verbose,
									"WaitCommEvent Failure:{0}", retval);
								// Other failures go to the catch, which logs, closes and raises
								// PortException.
								throw new ComPortException(ErrorCodes.ApiFailure);
							}
						}

						if (!StillValid())
						{
							break;
						}

						// Determine how many bytes are available to read...
						eventMask = 0;
						DraraTix.TransPort.Structs.COMSTAT cs = new COMSTAT();
						// Besides filling InQue, this raises LineError for any pending error bits.
						ClearCommError(out eventMask, out cs);
							
						// Capped at the scratch size: with 10000 bytes queued, 8192 are read now
						// and the rest on a later pass.
						int maxBytesToRead = (int)cs.InQue;
						if (maxBytesToRead > 8192)
						{
							maxBytesToRead = 8192;
						}

						if (maxBytesToRead > 0)
						{
							// On return maxBytesToRead holds the count actually read, which may be
							// smaller than requested.
							retval = PlatformPort.ReadFile(_PortHandle, 
								ref maxBytesToRead, 
								incomingBytes,
								overlapSignalEvent
								);

							if (retval < 0)
							{
								retval = -retval;
								// An invalid handle stops the loop without an exception; other
								// read errors throw.
								if (retval == ERROR_INVALID_HANDLE)
								{
									killThreads = true;
								}
								else
								{
									throw new ComPortException(ErrorCodes.ApiFailure);
								}
							}

							// Copied into an exact-size array so each DataAvail event carries only
							// the bytes read.
							if (maxBytesToRead > 0)
							{
								byte[] data = new byte[maxBytesToRead];
								Array.Copy(incomingBytes, 0, data, 0, maxBytesToRead);
								DoDataAvail(new DataAvailEventArgs(data, maxBytesToRead));
							}
						}

						if (!StillValid())
						{
							break;
						}

						// break or line error
						if ((rc & 0x0040) != 0 || (rc & 0x0080) != 0)
						{
							// The wrapper raises LineError for any error bits it reads.
							ClearCommError(out eventMask);
							debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.Verbose, "LineError {0}", eventMask);
						}

						if (!StillValid())
						{
							break;
						}

						// Raised when the event mask reports that the driver's transmit queue has
						// emptied.
						if ((rc & EV_TXEMPTY) != 0)
						{
							DoOutputBufferEmpty();
						}

						if (!StillValid())
						{
							break;
						}


						// See if the modem status changed...
						eventMask = 0;
						// eventMask is reused as the delta: each EV bit maps to its MS bit, so
						// EV_CTS with EV_RING gives MS_CTS_ON | MS_RING_ON.
						if ((rc & EV_CTS) != 0)
						{
							eventMask |= MS_CTS_ON;
						}

						if ((rc & EV_DSR) != 0)
						{
							eventMask |= MS_DSR_ON;
						}

						if ((rc & EV_RLSD) != 0)
						{
							eventMask |= MS_RLSD_ON;
						}

						if ((rc & EV_RING) != 0)
						{
							eventMask |= MS_RING_ON;
						}


						if (eventMask != 0)
						{
							uint modemStat;
							// Current line states are read once and sent to handlers with the
							// delta mask.
							if (!DLLImports.GetCommModemStatus(_PortHandle, out modemStat))
							{
								Marshal.GetLastWin32Error();

								if (retval == ERROR_INVALID_HANDLE || retval == (int)Structs.Constants.ErrorCodes.ERROR_GEN_FAILURE)
								{
									killThreads = true;
								}
								else
								{
									throw new ComPortException(ErrorCodes.ApiFailure);
								}
							}
							debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.Verbose, "ModemStatus {0},{1}", modemStat, eventMask);
							// Neither rtsChanged nor dtrChanged is set, because these changes come
							// from the remote side.
							DoModemStatusChange(modemStat, eventMask, false, false);
						}
						if (!StillValid())
						{
							break;
						}

					}
					catch (Exception e)
					{
						// Errors inside one pass end the session: log, close from this thread,
						// then raise PortException unless the thread is being aborted.
						LogException("Dispatcher exception", e, DebugLogType.Error);
						ClosePortSafely("Dispatcher catch", DebugLogType.Dispatch);
						if (!(e is System.Threading.ThreadAbortException))
						{
							DoPortException(e);
						}
					}
				} // While
			} // try
			finally
			{
				// Signals ClosePortPrim that the thread is done and clears the field, so
				// StartDispatcher can start a new thread on the next open.
				if (dispatcherEndResetEvent != null)
				{
					dispatcherEndResetEvent.Set();
				}
				dispatcherThread = null;
			}
			debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.ThreadExit);
		}


        internal bool GetCommModemStatus(out uint modemStat)
        {
            // Raw wrapper that logs the Win32 error on failure; callers decide whether to throw.
            bool rc = DLLImports.GetCommModemStatus(_PortHandle, out modemStat);
            if (!rc)
            {
                this.Log.AddDebugEntry(DebugLogType.Error, DebugLogSubType.Verbose, "GetCommModemStatus failed: {0}", Marshal.GetLastWin32Error());
            }
            return rc;
        }

		internal DCB CreateDCB()
		{
			// Built only from fields, without reading the device. With defaults (no software flow,
			// DTR and RTS on, no handshakes) Flags is 0x0001|0x0080|0x0010|0x1000 = 0x1091.
			DCB dcb = new DCB();
			dcb.DCBlength = 28;
			dcb.BaudRate = _Baud;
			dcb.Flags = 0;
			dcb.Flags |= DCB_fBinary;
			dcb.Flags &= ~(DCB_fParity);
			dcb.Flags &= ~(0x0040);
			dcb.Flags |= DCB_fTXContinueOnXoff;
			dcb.Flags &= ~(0x0800);

			// Determine the software flow control options
			switch (this._SoftwareFlowControl)
			{
				// None adds neither XOn/XOff bit.
				case SoftwareFlowControlOptions.Receive:
					dcb.Flags |= DCB_fInX;
					break;
				case SoftwareFlowControlOptions.Transmit:
					dcb.Flags |= DCB_fOutX;
					break;
				case SoftwareFlowControlOptions.Both:
					dcb.Flags |= DCB_fInX | DCB_fOutX;
					break;
			}


			// Setup RS485 mode
			if (_RS485Mode)
			{
				// RS485 uses both RTS control bits at once and skips every DTR, RTS, DSR and CTS
				// setting below.
				dcb.Flags |= 0x3000;
			}
			else
			{
				//  Determine the type of DTR flow control
				if (_UseDTR)
				{
					// Handshake takes precedence, so _DTR is ignored while _UseDTR is set.
					dcb.Flags |= DCB_fDtrControl_Handshake;
				}
				else
				{
					if (_DTR)
					{
						dcb.Flags |= DCB_fDtrControl_Enable;
					}
				}


				// Determine the type of RTS flow control
				if (_UseRTS)
				{
					// As for DTR, handshake mode overrides the stored RTS level.
					dcb.Flags |= DCB_fRtsControl_Handshake;
				}
				else
				{
					if (_RTS)
					{
						dcb.Flags |= DCB_fRtsControl_Enable;
					}
				}

				// Determine the flags for DTR and RTS flow control.
				if (this._RequireDSR)
				{
					// Output waits for DSR, or for CTS below, when the matching Require flag is
					// set.
					dcb.Flags |= DCB_fbOutxDsrFlow;
				}

				if (this._RequireCTS)
				{
					dcb.Flags |= DCB_fbOutxCtsFlow;
				}
			}
			

			// Flow control for XOn and XOff
			dcb.XonLim = this._XOnLimit;
			// Limits are passed through as stored; see _XOnLimit for when they are recomputed.
			dcb.XoffLim = this._XOffLimit;

			// Port line properties
			dcb.ByteSize = _DataBits;
			dcb.Parity = _Parity;
			dcb.StopBits = _StopBits;

			// Flow control characters
			dcb.XonChar = this._XOnChar;
			dcb.XoffChar = this._XOffChar;

			return dcb;
		}

		internal bool SetDCB()
		{
			// Returns true without touching the device while batching or while closed; false only
			// when SetCommState itself fails.
			if (_InUpdate) return true;

			if (this._PortHandle == IntPtr.Zero) return true;

			return SetCommState(CreateDCB());
		}

		public bool SetCommState(DCB dcb)
		{
			// Logs the Win32 error on failure and returns the result without throwing.
			bool rc = DLLImports.SetCommState(_PortHandle, ref dcb);
			if (!rc)
			{
				this.Log.AddDebugEntry(DebugLogType.Error, DebugLogSubType.Verbose,
					"SetCommState failed: {0}", Marshal.GetLastWin32Error());
			}
			return rc;
		}

		internal bool UpdateFromDCB(DCB dcb)
		{
			bool retval = false;

			// Inverse of CreateDCB for the fields it covers. Flags 0x2011 give _UseDTR false, _DTR
			// true, _UseRTS true and _RTS false. RS485 mode and software flow control are not read
			// back.
			this.BeginDCBUpdate();

			this._Baud = (int)dcb.BaudRate;
			this._UseDTR = ((dcb.Flags & DCB_fDtrControl_Handshake) == DCB_fDtrControl_Handshake);
			this._DTR = ((dcb.Flags & DCB_fDtrControl_Enable) == DCB_fDtrControl_Enable);
			this._UseRTS = ((dcb.Flags & DCB_fRtsControl_Handshake) == DCB_fRtsControl_Handshake);
			this._RTS = ((dcb.Flags & DCB_fRtsControl_Enable) == DCB_fRtsControl_Enable);
			this._RequireDSR = ((dcb.Flags & DCB_fbOutxDsrFlow) == DCB_fbOutxDsrFlow);
			this._RequireCTS = ((dcb.Flags & DCB_fbOutxCtsFlow) == DCB_fbOutxCtsFlow);
			this._XOnLimit = (short)dcb.XonLim;
			this._XOffLimit = (short)dcb.XoffLim;
			this._DataBits = dcb.ByteSize;
			this._Parity = dcb.Parity;
			this._StopBits = dcb.StopBits;
			this._XOnChar = dcb.XonChar;
			this._XOffChar = dcb.XoffChar;

			// Leaves batch mode and sends a DCB rebuilt from the fields just read.
			this.EndDCBUpdate();

			return retval;
		}

		internal bool EscapeCommFunction(uint func)
		{
			// Logs the failing function code with the Win32 error; the Rts and Dtr setters turn a
			// false result into an exception.
			bool rc = DLLImports.EscapeCommFunction(_PortHandle, func);
			if (!rc)
			{
				this.Log.AddDebugEntry(DebugLogType.Error, DebugLogSubType.Verbose, "EscapeCommFunction({0}) failed: {1}",
					func, Marshal.GetLastWin32Error());
			}
			return rc;
		}

		public bool SetupComm(int inQueue, int outQueue)
		{
			// Logs the Win32 error on failure; callers turn false into InvalidBufferSize.
			bool rc = DLLImports.SetupComm(_PortHandle, inQueue, outQueue);
			if (!rc)
			{
				this.Log.AddDebugEntry(DebugLogType.Error, DebugLogSubType.Verbose,
					"SetupComm failed: {0}", Marshal.GetLastWin32Error());
			}
			return rc;
		}
		
		internal bool GetComStatus(out uint cbInQue, out uint cbOutQue)
		{
			COMSTAT cs;
            uint errors;

			// Both counts are zero when the call fails, so callers must use the return value to
			// tell failure from empty queues.
			if (ClearCommError(out errors, out cs))
			{
				cbInQue = cs.InQue;
				cbOutQue = cs.OutQue;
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
			// Besides reading queue status, a successful call raises LineError for any nonzero
			// error bits, whichever caller asked.
			bool rc = DLLImports.ClearCommError(_PortHandle, out errors, out cs);
			
			if (rc)
			{
				if (errors != 0)
				{
					DoLineError(new LineErrorEventArgs((int)errors));
				}
			}
			else
			{
				this.Log.AddDebugEntry(DebugLogType.Error, DebugLogSubType.Verbose,
					"ClearCommError failed: {0}", Marshal.GetLastWin32Error());
			}
			return rc;
		}


		internal bool ClearCommError(out uint errors)
		{
			// Variant without COMSTAT, used after break or line-error events; it also raises
			// LineError for nonzero bits.
			bool rc = DLLImports.ClearCommError(_PortHandle, out errors, IntPtr.Zero);
			
			if (rc)
			{
				if (errors != 0)
				{
					DoLineError(new LineErrorEventArgs((int)errors));
				}
			}
			else
			{
				this.Log.AddDebugEntry(DebugLogType.Error, DebugLogSubType.Verbose,
					"ClearCommError failed: {0}", Marshal.GetLastWin32Error());
			}
			return rc;
		}

        public void BeginDCBUpdate()
        {
            // Not nestable: the first EndDCBUpdate clears the flag, whatever earlier Begin calls
            // were made.
            this._InUpdate = true;
        }

        public void EndDCBUpdate()
        {
            this._InUpdate = false;
            // Always applies once, even if nothing changed during the batch.
            this.SetDCB();
        }

		internal void StartOutputThread()
		{ 
			debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "Creating OutputThread");
			// Runs at normal priority, below the dispatcher; Sleep(1) yields so the thread can
			// start before Put returns.
			this.outputThread = new Thread(new ThreadStart(this.OutputThread));
			Platform.Threading.SetupThread(this.outputThread, "Output thread");
			this.outputThread.Priority = ThreadPriority.Normal;
			this.outputThread.Start();
			Thread.Sleep(1);
		}
		private bool StillValid()
		{
			// False once disposal, a stop request or a close has begun, or the handle is gone;
			// worker loops and most event raisers check it between steps.
			return 
				!this.disposing &&
				!this.disposed &&
				!this.killThreads &&
				!this.portClosing &&
				this._PortHandle != IntPtr.Zero;
		}
		#endregion // internal methods

		#region events
		#region event declarations
		/// <summary>
        /// Occurs when data is read from the serial port.
		/// </summary>
        [Description("Occurs when data is read from the serial port.")]
        public event DataAvailEventHandler DataAvail;

		/// <summary>
        /// Occurs when data is being sent.
		/// </summary>
        [Description("Occurs when data is being sent.")]
        public event DataSendingEventHandler DataSending;

		/// <summary>
        /// Occurs when the port is opened and closed.
		/// </summary>
        [Description("Occurs when the port is opened and closed.")]
        public event PortOpenCloseEventHandler PortOpenClose;

		/// <summary>
        /// Occurs when the port begins closing
		/// </summary>
        [Description("Occurs when the port begins closing")]
        public event PortClosingEventHandler PortClosing;

		/// <summary>
        /// Occurs when a modem status change occurs at the port.
		/// </summary>
        [Description("Occurs when a modem status change occurs at the port.")]
        public event ModemStatusEventHandler ModemStatusChange;

		/// <summary>
        /// Occurs when a line error or break occurs at the port.
		/// </summary>
        [Description("Occurs when a line error or break occurs at the port.")]
        public event LineErrorEventHandler LineError;

		/// <summary>
        /// Occurs when a DataMatchPacket finds a match in the data stream.
		/// </summary>
        [Description("Occurs when a DataMatchPacket finds a match in the data stream.")]
        public event DataMatchEventHandler DataPacketMatch;

		/// <summary>
        /// Occurs when the output buffer is empty.
		/// </summary>
        [Description("Occurs when the output buffer is empty.")]
        public event OutputBufferEmptyEventHandler OutputBufferEmpty;

		/// <summary>
        /// Occurs when a TimerTrigger expires.
		/// </summary>
        [Description("Occurs when a TimerTrigger expires.")]
        public event TimerExpiredEventHandler TimerExpired;
		
		/// <summary>
        /// Occurs when a Capture operation detects an error.
		/// </summary>
        [Description("Occurs when a Capture operation detects an error.")]
        public event CaptureStreamErrorEventHandler CaptureStreamError;

		/// <summary>
        /// Occurs when an otherwise untrappable exception occurs.
		/// </summary>
        [Description("Occurs when an otherwise untrappable exception occurs.")]
        public event PortExceptionEventHandler PortException;

		/// <summary>
        /// Occurs when data is received, prior to processing by the ComPort.
		/// </summary>
        [Description("Occurs when data is received, prior to processing by the ComPort.")]
        public event ReadDataFilterEventHandler ReadDataFilter;

		/// <summary>
        /// Occurs immediately before data is sent to the output buffer.
		/// </summary>
        [Description("Occurs immediately before data is sent to the output buffer.")]
        public event WriteDataFilterEventHandler WriteDataFilter;
		#endregion // event declarations

		#region event methods

        internal void DoPortException(Exception exception)
        {
            // Every port exception is logged. With no PortException handler it is rethrown, so on
            // a worker thread it leaves the thread's loop.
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
            // The raw bytes are logged before any handler runs.
            debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.ReadCom, e.Size, e.Data());
            if (DataAvail != null)
            {
                // Handlers are called one by one, so one that throws is routed to DoPortException
                // and, if that returns, the rest still run.
                Delegate[] evt = DataAvail.GetInvocationList();
                for (int i = 0; i < evt.Length; i++)
                {
                    try
                    {
                        if (!StillValid())
                        {
                            // Once the port is closing, the remaining handlers and the capture
                            // streams are skipped.
                            return;
                        }
                        DataAvailEventHandler handler = (DataAvailEventHandler)evt[i];
                        handler(this, e);
                    }
                    catch (Exception exception)
                    {
                        DoPortException(exception);
                    }
                }
            }

            // Captures get the data after the DataAvail handlers.
            this.DoCapture(e);

        }

        private void DoDataSending()
        {
            // Raised once per output-loop pass, before the buffer is drained.
            if (!StillValid())
            {
                return;
            }
            if (this.DataSending != null)
            {
                DataSending(this, EventArgs.Empty);
            }
        }

        private void DoPortOpenClose(PortOpenCloseEventArgs e)
        {
            this.debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "DoPortOpenClose({0})",
                e.Open ? "open" : "closed");
            
            if (e.Open)
            {
                this._dataPacket.PortOpening();
                // Needs the dispatcher thread object, so an open event needs a started dispatcher.
                this.DispatcherThreadID = this.dispatcherThread.GetHashCode();
            }
            else
            {
                // Runs before the handlers, so data-packet matching stops before PortOpenClose
                // handlers hear of the close.
                this._dataPacket.PortClosing();
                this.DispatcherThreadID = 0;
            }
            
            if (PortOpenClose != null)
            {
                Delegate[] evt = PortOpenClose.GetInvocationList();
                for (int i = 0; i < evt.Length; i++)
                {
                    try
                    {
                        PortOpenCloseEventHandler handler = (PortOpenCloseEventHandler)evt[i];
                        handler(this, e);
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
            debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "DoPortClosing");
            // No StillValid check: ClosePort calls this before portClosing is set, so every
            // handler runs.
            if (this.PortClosing != null)
            {
                Delegate[] evt = this.PortClosing.GetInvocationList();
                for (int i = 0; i < evt.Length; i++)
                {
                    try
                    {
                        PortClosingEventHandler handler = (PortClosingEventHandler)evt[i];
                        handler(this, EventArgs.Empty);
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
            
            // Current status is paired with the stored DTR and RTS levels, and the delta with the
            // change flags; these levels reflect the fields, not a line read.
            ModemStatusEventArgs e = new ModemStatusEventArgs(
                new ModemStatus(currentModemStatus, this._DTR, this._RTS),
                new ModemStatus(deltaModemStatus, dtrChanged, rtsChanged));
            
            this.Log.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "-Current {0}", e.CurrentModemStatus);
            this.Log.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "-Delta   {0}", e.DeltaModemStatus);

            if (this.ModemStatusChange != null)
            {
                System.Delegate[] m = this.ModemStatusChange.GetInvocationList();
                for (int i = 0; i < m.Length; i++)
                {
                    try
                    {
                        if (!StillValid())
                        {
                            break;
                        }
                        ModemStatusEventHandler handler = (ModemStatusEventHandler)m[i];
                        handler(this, e);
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
            // The error code and its text are logged before any handler runs.
            this.Log.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.LineStatus, e.Error, Misc.StringToBytes(e.ToString()));
            
            if (this.LineError != null)
            {
                Delegate[] evt = this.LineError.GetInvocationList();
                for (int i = 0; i < evt.Length; i++)
                {
                    try
                    {
                        if (!StillValid())
                        {
                            break;
                        }
                        LineErrorEventHandler handler = (LineErrorEventHandler)evt[i];
                        handler(this, e);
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
            if (this.DataPacketMatch != null)
            {
                Delegate[] evt = this.DataPacketMatch.GetInvocationList();
                for (int i = 0; i < evt.Length; i++)
                {
                    try
                    {
                        if (!StillValid())
                        {
                            break;
                        }
                        DataMatchEventHandler handler = (DataMatchEventHandler)evt[i];
                        handler(this, e);
                    }
                    catch (Exception exception)
                    {
                        // Handler errors are wrapped with DATAPACKETMATCH_EXCEPTION as the message
                        // and the original as inner exception.
                        DoPortException(new Exception(DATAPACKETMATCH_EXCEPTION, exception));
                    }
                }
            }
        }

        private void DoOutputBufferEmpty()
        {
            // Raised from the dispatcher when the transmit queue empties; handlers are isolated as
            // in DoDataAvail.
            if (OutputBufferEmpty != null)
            {
                Delegate[] evt = this.OutputBufferEmpty.GetInvocationList();
                for (int i = 0; i < evt.Length; i++)
                {
                    try
                    {
                        if (!StillValid())
                        {
                            break;
                        }

                        OutputBufferEmptyEventHandler handler = (OutputBufferEmptyEventHandler)evt[i];
                        handler(this, EventArgs.Empty);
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
            // Called by the timer collection through IPort; handlers are isolated and skipped once
            // the port is closing.
            if (TimerExpired != null)
            {
                Delegate[] evt = TimerExpired.GetInvocationList();
                for (int i = 0; i < evt.Length; i++)
                {
                    try
                    {
                        if (!StillValid())
                        {
                            break;
                        }
                        TimerExpiredEventHandler handler = (TimerExpiredEventHandler)evt[i];
                        handler(this, e);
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
            if (!StillValid())
            {
                return;
            }
            if (this.ReadDataFilter != null)
            {
                // All handlers run as one multicast call, so a throwing handler stops the rest and
                // the exception reaches the caller.
                ReadDataFilter(this, e);
            }
        }

        private void DoWriteDataFilter(WriteDataFilterEventArgs e)
        {
            if (!StillValid())
            {
                return;
            }
            if (this.WriteDataFilter != null)
            {
                // Like DoReadDataFilter, a single multicast call without per-handler isolation.
                WriteDataFilter(this, e);
            }
        }
		#endregion // event methods
		#endregion // events

		#region output thread

		private void OutputThread()
		{
			// Runs until killThreads is set: drains the buffer, then sleeps on outputEvent until
			// Put or ClosePort wakes it.
			this.debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.Verbose, "OutputThread start", DLLImports.SafeGetCurrentThreadId());

			int wroteBytes = 0;
			try
			{
				while (!this.killThreads)
				{
					this.DoDataSending();

					// Keeps writing while data is queued and the port is valid.
					while (this.outputBuffer.HasData && this.StillValid())
					{
					
						// Free room in the driver's output queue: with 4000 bytes pending, 96
						// bytes are read from the buffer.
						int writeSize = _outsize - OutputBufferUsed;
					
						// With 31 or fewer free bytes, nothing is read this pass and the loop
						// checks again.
						if (writeSize > 31)
						{
							byte[] buf = outputBuffer.Read(writeSize);
						
							if (buf.Length > 0)
							{
								if (_InterCharDelay == 0)				
								{						
									if (!StillValid())
									{
										return;
									}

									// A zero result is taken as success and logs the data; any
									// other value is logged as a failure code, and the data is not
									// re-queued.
									wroteBytes = PlatformPort.WriteFile(_PortHandle, buf);

									if (wroteBytes == 0)
									{
										debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.WriteCom, buf.Length, buf);
									}
									else
									{
										debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.WriteCom,
											"WriteFile fail {0}", wroteBytes);
									}
								}
								else
								{
									// With a delay set, each byte is written alone, checking
									// validity before each one.
									foreach (byte b in buf)
									{
										if (!StillValid())
										{
											return;
										}
										wroteBytes = PlatformPort.WriteFile(_PortHandle, new byte[] {b});
										if (wroteBytes == 0)
										{
											debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.WriteCom,
												1, new byte[] {b});
											// The pause is a timed wait on _InterCharResetEvent
											// with InterCharDelay as the timeout, taken only after
											// a successful write.
											this._InterCharResetEvent.WaitOne(_InterCharDelay);
										}
										else
										{
											debugLog.AddDebugEntry(DebugLogType.Dispatch, DebugLogSubType.WriteCom,
												"WriteFile fail {0}", wroteBytes);
										}
									}
								}
							}
						}
					} // while

					if (this.StillValid())
					{
						debugLog.AddDebugEntry(DebugLogType.None, DebugLogSubType.Verbose, "outputEvent.WaitOne");
						// Blocks until Put queues more data or ClosePort signals.
						this.outputEvent.WaitOne();
					}
				}
			}
			catch (Exception e)
			{
				debugLog.AddDebugEntry(DebugLogType.Error, DebugLogSubType.Verbose, "OutputThread exception: {0}", e.Message);
				// A write failure closes the port when it is still open, then is reported unless
				// the thread is being aborted.
				if (this.Open)
				{
					this.ClosePortSafely("OutputThread catch", DebugLogType.Error);
				}
				if (!(e is System.Threading.ThreadAbortException))
				{
					this.DoPortException(e);
				}
			}
			finally
			{
				// The buffer and thread field are cleared on every exit, so the next Put builds
				// both again.
				outputBuffer.Dispose();
				outputBuffer = null;
				outputThread = null;
			}
		}
		#endregion // output thread
	}

	/// <summary>
	/// Described what the state of a port control flow is.
	/// </summary>
	public enum FlowControlState
	{
		/// <summary>
		/// FlowState uses Unknown, On and Off as base values and ORs the hold bits onto On.
		/// </summary>
		Unknown = 0,
		On = 1,
		Off = 2,

		// bitwise flow states
		DsrHold = 4,
		CtsHold = 8,
		XOffHold = 16,
		XOffSent = 32
	}
}
