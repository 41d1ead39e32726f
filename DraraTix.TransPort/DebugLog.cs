using System;
using System.IO;
using System.Globalization;
using System.ComponentModel;
using System.Threading;
using System.Collections;
using System.Text;
using System.Reflection;

namespace DraraTix.TransPort
{
	/// <summary>
	/// Class to hold each log entry.
	/// </summary>
	public class DebugLogRecord
	{
        #region Fields

        internal double _TimeStamp;
        internal DebugLogType _Type;
        internal DebugLogSubType _Subtype;
        internal int _Data;
        internal byte[] _OtherData;
        internal bool _Literal = false;
        internal string _ThreadID = "";

        // Used to help format a literal log entry
        private static int[] FIRST_PRINTABLE_CHAR = new int[]
			{
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' '),
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' ')+1,
			((int)' '),
			((int)' ')+1,
			((int)' ')+1,
			((int)' '),
			((int)' '),
			((int)' ')+1,
			((int)' ')+2
			};

		// Used to help format a literal log entry
		private static int[] MAX_LINE_LEN = new int[]
			{
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			80,
			160,
			160,
			80,
			80
			};
        #endregion

        /// <summary>
        /// DebugLogRecord constructor
        /// </summary>
        /// <param name="type">Type of this instance</param>
        /// <param name="subType">Subtype of this instance</param>
        /// <param name="data">8-bit raw data</param>
        /// <param name="other">Additional data (may be null)</param>
        public DebugLogRecord(DebugLogType type, DebugLogSubType subType, int data, byte[]other)
		{
			_Type = type;
			_Subtype = subType;
			_Data = data;
			if (other != null) 
			{
				_OtherData = new byte[other.GetLength(0)];
				other.CopyTo(_OtherData, 0);
			}
			else 
			{
				_OtherData = null;
			}

            // Save some information about the current thread in case we're using multiple threasd to write to the port.
            _ThreadID = Thread.CurrentThread.Name;
            if ((_ThreadID != null) && (_ThreadID.Length == 0))
            {
                ///Clearly not the main thread, give it one that will distinguish it from the main thread.
                _ThreadID = Thread.CurrentThread.GetHashCode().ToString();
            }
        }

		/// <summary>
		/// Constructor for a literal entry
		/// </summary>
		/// <param name="type">The type</param>
		/// <param name="subType">The subtype</param>
		/// <param name="data">Raw data as needed for the given type/subtype</param>
		/// <param name="s">The method name</param>
		public DebugLogRecord(string s, DebugLogType type, DebugLogSubType subType, int data) : 
            this(type, subType, data, Misc.StringToBytes(s))
		{
		}

		/// <summary>
		/// Constructor for a protocol status entry
		/// </summary>
		/// <param name="s">The text of the entry</param>
		public DebugLogRecord(string s) : this(s, DebugLogType.Protocol, DebugLogSubType.Status)
		{
		}

		/// <summary>
		/// Constructor for a text entry of the given type and subtype
		/// </summary>
		public DebugLogRecord(string s, DebugLogType type, DebugLogSubType subType) : this(s, type, subType, 0)
		{
		}

		/// <summary>
		/// Get/Set the operation type
		/// </summary>
		public DebugLogType Type
		{
			get 
			{
				return(_Type);
			}
			set 
			{
				_Type = value;
			}
		}

		/// <summary>
		/// Get/Set the sub-type
		/// </summary>
		public DebugLogSubType SubType
		{
			get 
			{
				return(_Subtype);
			}
			set 
			{
				_Subtype = value;
			}
		}

		/// <summary>
		/// Get/Set the time stamp
		/// </summary>
		public double TimeStamp
		{
			get 
			{
				return(_TimeStamp);
			}
			set 
			{
				_TimeStamp = value;
			}
		}

		/// <summary>
		/// Get/Set the literal flag
		/// </summary>
		public bool Literal
		{
			get 
			{
				return(_Literal);
			}
			set 
			{
				_Literal = value;
			}
		}

		/// <summary>
		/// Returns a string of the current instance
		/// </summary>
		/// <returns>Log entry</returns>
		public string ToString(string format)
		{
			string  pad = "".PadLeft(50, ' ');
			int     padding = pad.Length;
			int     maxLineLen = MAX_LINE_LEN[(int)_Subtype];
			StringBuilder text = new StringBuilder(2048);
			string  header = null;
			int length;
			bool allHex;
			bool hexLiteral;
			string output;
			int innerUB;
			int firstPrintable;
			int inx;
			byte x;
			int translatedLength;

			// timestamp,type,subtype,data + ...
			string fmt = "{0}{1,-14:G}{2,-12:G}  {3:D8}  ";
			object[] args = new object[4];
            // Four decimals, zero padded to width 10. For example, 1.5 becomes "00001.5000".
            args[0] = string.Format("{0:F4}", _TimeStamp).PadLeft(10, '0') + "  ";
			args[1] = _Type.ToString();
			args[2] =  _Subtype.ToString();
			args[3] = _Data;
			header = string.Format(fmt, args);
			text.Append(header);
			if ((format).IndexOfAny(new char[] {'T','t'}) > 0)
			{
                text.Append(string.Format("[{0}]", _ThreadID));
			}
			if (_OtherData != null)
			{
				length = header.Length;
				allHex = format.Equals("X");
				hexLiteral =  format.Equals("x");
				innerUB = _OtherData.GetUpperBound(0);
				firstPrintable = FIRST_PRINTABLE_CHAR[(int)_Subtype];
				translatedLength = 0;
				for (inx = 0; inx <= innerUB; inx++)
				{
					x = _OtherData[inx];
					// Literal records print every byte as a character, whatever the format.
					if (_Literal == true)
					{
						output = ((char)x).ToString();
					}
					else
					{
						if (allHex == true)
						{
							output = string.Format("[{0:X2}]", (int)(x));
						}
						else
						{
							if (x >= firstPrintable && x < 0x7F)
							{
								output = ((char)x).ToString(CultureInfo.InvariantCulture);
							}
							else
							{
								if (hexLiteral == true)
								{
									output = string.Format("[{0:X2}]", (int)(x));
								}
								else
								{
									output = string.Format("[{0:D3}]", (int)(x));
								}
							}
						}
					}
					translatedLength = output.Length;
					// When an entry would pass maxLineLen, it starts a new line indented by 50
					// spaces, and the count restarts from that indent. For example, with a limit
					// of 80, up to 30 single-character bytes fit on each continuation line.
					if ((length + translatedLength) > maxLineLen)
					{
						text.Append("\r\n" + pad + output);
						length = padding + translatedLength;
					}
					else
					{
						text.Append(output);
						length += translatedLength;
					}
				}
			}
			return(text.ToString());
		}

	}

	/// <summary>
	/// Class to hold debug log records.  It is recommended that this class
	/// be used for debugging purposes only.
	/// </summary>
	/// <example>
	/// To use the debug log, simply enable logging and call WriteLog before closing the port.  
	/// No logging takes place until logging in enabled. In order to keep the performance of
	/// your application as high as possible, do not enable logging in a released product.
	/// <code>
	///	// Don't forget to enable logging
    ///	winsockPort.DebugLog.Enabled = true;
    /// 
	/// // Simple version
    /// winsockPort.DebugLog.WriteLog();
    /// 
	/// // Longhand version
    /// DebugLog log = winsockPort.DebugLog;
    /// log.WriteLog();
	/// </code>
	/// </example>
    public class DebugLog : IDebugLog, IDisposable, ICloneable
    {
        internal ILoggable _owner;
		private StreamWriter  _debugLogStream;
		internal Queue logQueue = null;
		private int _startCount = 0;
		private HiResTimer _HiResTimer = null;
		private uint _maxBufferSize = 1000;
        private System.Threading.Timer _idleTimer = null;
        private const uint IDLE_TIMEOUT = 100;
        TimerCallback timerElapsedDelegate = new TimerCallback(TimerElapsed);
        private bool _flushing = false;
        private bool _isDisposing = false;

		private bool _LogWritten = false;
		/// <summary>
		/// Indicates whether log data is saved in hex or decimal
		/// </summary>
		private bool _LogHex = true;
		/// <summary>
		/// Indicates whether all log entries are saved in hex
		/// </summary>
		private bool _LogAllHex = false;
		/// <summary>
		/// Name of queue file
		/// </summary>
		private string _FileName = @"c:\debug.log";
		/// <summary>
		/// Fully qualified name of queue file
		/// </summary>
		private string _FullFileName = @"c:\debug.log";
		/// <summary>
		/// Indicates whether logging is enabled
		/// </summary>
		private bool _Enabled = false;
		/// <summary>
		/// Indicates whether event thread should be logged or not
		/// </summary>
		private bool _ThreadEvents = false;
		/// <summary>
		/// Indicates whether log entries are written to the console
		/// </summary>
		private bool _LogToConsole = false;
		/// <summary>
		/// Indicates whether log entries are delayed until the port closes
		/// </summary>
		private bool _DelayWrite = true;	// Deprecated, not used
		/// <summary>
		/// Indicates whether the log should be appended to or overwritten
		/// </summary>
		private bool _AppendToLog = false;
		/// <summary>
		/// Indicates whether verbose type entries are placed in the log
		/// </summary>
		private bool _Verbose = false;
        /// <summary>
        /// DebugLog class constructor.
        /// </summary>
        /// <param name="loggableObject">The ILoggable object that will host the log</param>
        internal DebugLog(ILoggable loggableObject)
		{
            _owner = loggableObject;
            if (!loggableObject.InDesignMode)
            {
                _HiResTimer = new HiResTimer();
            }
            logQueue = new Queue();
		}

        /// <summary>
        /// Sets _isDisposing before flushing so that the entries added while writing do not re-arm
        /// the idle timer.
        /// </summary>
        public void Dispose()
        {
            _isDisposing = true;
            KillTimer();
            WriteLog();
            GC.SuppressFinalize(this);
        }

		/// <summary>
		/// Determines whether an existing file is appended to or overwritten
		/// </summary>
		[NotifyParentProperty(true),
		DefaultValue(false),
        Description("Determines whether an existing file is appended to or overwritten")]
		public bool AppendToLog
		{
			get
			{
				return _AppendToLog; 
			}
			set
			{
				_AppendToLog = value;
			}
		}

		/// <summary>
		/// Determines whether to write log entries as they are added
		/// </summary>
		[Browsable(false),
        DefaultValue(true),
        Obsolete("Due to the improved DebugLog implementation, the DelayWrite property is no longer used.", false),
        Description("Determines whether to delay writing log entries until the port is closed or to write entries as they are added.")]
		public bool DelayWrite
		{
			get
			{
				return _DelayWrite; 
			}
			set
			{
				if(_DelayWrite != value)
				{
					_DelayWrite = value;
				}
			}
		}

		[Description("Determines whether logging is enabled or not."),
		DefaultValue(false),
		NotifyParentProperty(true),
		RefreshProperties(RefreshProperties.All)
		]
		public bool Enabled
		{
			get
			{
				return(_Enabled);
			}
			// Enabling creates a one-shot idle timer, stopped until an entry arrives. Disabling
			// disposes it, but queued records stay until WriteLog; note that WriteLog returns
			// early when logging is disabled.
			set
			{
				_Enabled = value;
                if (_Enabled && !_owner.InDesignMode)
				{
					if (logQueue == null)
					{
						logQueue = new Queue();
					}
                    if (_idleTimer == null)
                    {
                        _idleTimer = new System.Threading.Timer(timerElapsedDelegate, this, Timeout.Infinite, Timeout.Infinite);
                    }
				}
                else
                {
                    if (_idleTimer != null)
                    {
                        KillTimer();
                    }

                }
			}
		}

		/// <summary>
		/// Gets/Sets the file name to which log entries will be written
		/// </summary>
		[NotifyParentProperty(true),
		DefaultValue(@"c:\debug.log"),
		RefreshProperties(RefreshProperties.All),
        Description("The path and name of the file to which debug entries are written.")]
		public string FileName
		{
			get
			{
				return(_FileName);
			}
			// A relative name is resolved against the folder of the executing assembly's first
			// module, not the current directory.
			set
			{
				_FileName = value;
				if(Path.IsPathRooted(_FileName))
				{
					_FullFileName = _FileName;
				}
				else
				{
					string szPath = Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName;

					_FullFileName = Path.GetDirectoryName(szPath)  + Path.DirectorySeparatorChar + _FileName;
				}
			}
		}

        internal Timer IdleTimer
        {
            get 
            { 
                return _idleTimer; 
            }
        }
        
        #region IDebugLog Members

        bool IDebugLog.IsDisposing
        {
            get
            {
                return _isDisposing;
            }
            set
            {
                _isDisposing = value;
            }
        }

        #endregion

        /// <summary>
		/// Indicates whether non-printables are written in hex or decimal
		/// </summary>
		[NotifyParentProperty(true),
		DefaultValue(true),
        Description("Determines whether non-printables are written in hex or decimal notation")]
		public bool LogHex
		{
			get 
			{
				return(_LogHex);
			}
			set 
			{
				_LogHex = value;
			}
		}

		/// <summary>
		/// Indicates whether to save log entries in hex
		/// </summary>
		[NotifyParentProperty(true),
		DefaultValue(false),
        Description("Determines whether all characters are written in hex notation or not")]
		public bool LogAllHex
		{
			get 
			{
				return(_LogAllHex);
			}
			set 
			{
				_LogAllHex = value;
			}
		}

		[Description("Determines whether log entries are written to the console in real-time or not."),
		DefaultValue(false),
		NotifyParentProperty(true)]
		public bool LogToConsole
		{
			get
			{
				return(_LogToConsole);
			}
			set
			{
				_LogToConsole = value;
			}
		}

        /// <summary>
        /// The ILoggable instance that owns this instance of DebugLog
        /// </summary>
        [Browsable(false)]
        public ILoggable Owner
        {
            get { return _owner; }
        }

		/// <summary>
		/// Set to true to see thread events in the debug log
		/// </summary>
		[Browsable(false),
		DefaultValue(false)]
		public bool ThreadEvents
		{
			get 
			{
				return(_ThreadEvents);
			}
			set 
			{
				_ThreadEvents = value;
			}
		}

		/// <summary>
		/// Indicates whether the log is to contain verbose entries
		/// </summary>
		[NotifyParentProperty(true),
		DefaultValue(false),
        Description("Indicates whether the log is to contain verbose entries.")]
		public bool Verbose
		{
			get
			{
				return(_Verbose);
			}
			set
			{
				_Verbose = value;
			}
		}

        #region AddDebugEntry Methods

		/// <summary>
		/// Adds an array of DebugLogRecord instances to the log
		/// </summary>
		/// <param name="debugLogRecords">Log entries</param>
        void IDebugLog.AddRange(DebugLogRecord[] debugLogRecords)
        {
            lock (this)
            {
                IDebugLog log = this;
                int bound = debugLogRecords.Length;

                for (int inx = 0; inx < bound; inx++)
                {
                    log.AddDebugEntry(debugLogRecords[inx]);
                }
            }
        }

		/// <summary>
		/// Adds a DebugLogRecord to the log
		/// </summary>
		/// <param name="debugLogRecord">Log entry</param>
		void IDebugLog.AddDebugEntry(DebugLogRecord debugLogRecord)
		{
            // Ignore entries while in design mode.
            if (Owner.InDesignMode)
                return;

            if ((debugLogRecord.SubType == DebugLogSubType.Verbose) && !_Verbose)
                return;

            // Start the timer on the first Start entry
            if ((debugLogRecord.Type == DebugLogType.Start) && (_startCount == 0))
            {
                _HiResTimer.SetStartTime();
                _startCount++;
            }

            if (_Enabled)
            {
                // _startCount only ever goes from 0 to 1, so this decrement branch is never taken
                // as written; timestamps stay relative to the first Start.
                if ((debugLogRecord.Type == DebugLogType.End) && (_startCount < 0))
                {
                    _startCount--;
                }
                if (_startCount > 0)
                {
                    debugLogRecord.TimeStamp = _HiResTimer.ElapsedSeconds;
                }
                else
                {
                    debugLogRecord.TimeStamp = 0.0000;
                }

                if (_LogToConsole)
                {
                    if (_LogAllHex == true)
                    {
                        Console.WriteLine(debugLogRecord.ToString("X"));
                    }
                    else
                    {
                        if (_LogHex == true)
                        {
                            Console.WriteLine(debugLogRecord.ToString("x"));
                        }
                        else
                        {
                            Console.WriteLine(debugLogRecord.ToString(""));
                        }
                    }
                }

                // A flush happens at once when the buffer is full. Otherwise each entry pushes the
                // one-shot timer back by IDLE_TIMEOUT, so a quiet period of 100 ms triggers a
                // write.
                lock (this)
                {
                    logQueue.Enqueue(debugLogRecord);
                    if (ShouldFlush())
                    {
                        FlushQueue();
                    }
                    else if (_idleTimer != null && !_isDisposing)
                    {
                        _idleTimer.Change(IDLE_TIMEOUT, System.Threading.Timeout.Infinite);
                    }
                }
            }
		}

		/// <summary>
		/// Adds a text string to the log
		/// </summary>
		/// <param name="s">Log entry</param>
		public void AddDebugEntry(string s)
		{
            AddDebugEntry(s, false);
		}

        public void AddDebugEntry(string s, bool literal)
        {
            byte[] OtherData = Misc.StringToBytes(s);
            DebugLogRecord record = new DebugLogRecord(DebugLogType.User, DebugLogSubType.User, 0, OtherData);

            record.Literal = literal;
            ((IDebugLog)this).AddDebugEntry(record);
        }

		/// <summary>
		/// Adds an entry to the debug log
		/// </summary>
		void IDebugLog.AddDebugEntry(DebugLogType type)
		{
            ((IDebugLog)this).AddDebugEntry(new DebugLogRecord(type, DebugLogSubType.None, 0, null));
		}

		void IDebugLog.AddDebugEntry(DebugLogType type, DebugLogSubType subtype)
		{
			((IDebugLog)this).AddDebugEntry(new DebugLogRecord(type, subtype, 0, null));
		}



        void IDebugLog.AddDebugEntry(DebugLogType type, DebugLogSubType subtype, int data)
		{
            ((IDebugLog)this).AddDebugEntry(new DebugLogRecord(type, subtype, data, null));
		}

		void IDebugLog.AddDebugEntry(DebugLogType type, DebugLogSubType subtype, int data, byte[] bytes)
		{
            ((IDebugLog)this).AddDebugEntry(new DebugLogRecord(type, subtype, data, bytes));
		}

		public void AddDebugEntry(DebugLogType type, DebugLogSubType subtype, int data, string s)
		{
	        byte[] OtherData = Misc.StringToBytes(s);
			((IDebugLog)this).AddDebugEntry(new DebugLogRecord(type, subtype, data, OtherData));
		}

        void IDebugLog.AddDebugEntry(DebugLogType type, DebugLogSubType subType, int data, string s, params object[] args)
        {
            ((IDebugLog)this).AddDebugEntry(new DebugLogRecord(type, subType, data, Misc.StringToBytes(String.Format(s, args))));
        }
        void IDebugLog.AddDebugEntry(DebugLogType type, DebugLogSubType subType, string s, params object[] args)
        {
            ((IDebugLog)this).AddDebugEntry(new DebugLogRecord(type, subType, 0, Misc.StringToBytes(String.Format(s, args))));
        }

        #endregion

        /// <summary>
		/// Checks whether the log is ready for input or not
		/// </summary>
		private void CheckLog()
		{
            // Opens the file lazily. The first open of a session honours AppendToLog; after
            // WriteLog has set _LogWritten, later opens always append, so the earlier output is
            // kept.
            lock (this)
            {
                if (_debugLogStream == null)
                {
                    uint FopenTries = 0;

                    // Open the file
                    while (_debugLogStream == null)
                    {
                        try
                        {
                            if (_LogWritten)
                            {
                                _debugLogStream = new StreamWriter(File.Open(_FullFileName, FileMode.Append, FileAccess.Write, FileShare.Read));
                            }
                            else
                            {
                                _LogWritten = false;
                                _debugLogStream = new StreamWriter(File.Open(_FullFileName, _AppendToLog ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read));
                            }
                        }
                        catch (IOException exc)
                        {
                            // Retries a locked file every 100 ms, rethrowing the IOException on
                            // the ninth failure, which is about 0.8 s of waiting.
                            if (FopenTries == 8)
                            {
                                throw exc;
                            }
                            Thread.Sleep(100);
                            FopenTries++;
                        }
                    }

                    // Determine filemode
                    bool appendedToFile = (_AppendToLog) && (File.Exists(_FullFileName)) && (!_LogWritten);

                    // Create a new entry
                    if (appendedToFile)
                        _debugLogStream.WriteLine();

                    // Write logging header stuff.
                    System.Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
                    string bldType = String.Empty;

                    _debugLogStream.WriteLine(String.Format("TransPort {0}{1}", assemblyVersion.ToString(), bldType));
                    string url = _owner.Identity;
                    // The header requires the owner's Identity. An empty value throws here, inside
                    // the flush, and the queued records are lost from the file.
                    if (Misc.HasValue(url))
                    {
                        _debugLogStream.WriteLine(url);
                    }
                    else
                    {
                        throw new InvalidOperationException("The loggable object returned a null or empty string for its Identity property.");
                    }
                    _debugLogStream.WriteLine(String.Format("{0}, {1}", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString()));
                    _debugLogStream.WriteLine();
                    _debugLogStream.WriteLine("Time        Type          SubType       Data      Other data");
                    _debugLogStream.WriteLine("----------  ----------    ------------  --------  ------------------------------");
                }
            }
		}

        /// <summary>
        /// Empties the log queue so debug records are not written to disk.
        /// </summary>
        public void ClearLog()
        {
            if (logQueue != null)
            {
                logQueue.Clear();
            }
        }

		/// <summary>
		/// Purges the log to the open file stream
		/// </summary>
        private void FlushQueue()
        {
            // A re-entry guard: FlushQueue can be reached from the idle timer thread as well as
            // from callers.
            if (_flushing)
                return;
            _flushing = true;

            // Suspend the idle timer while we are flushing the queue
            if (_isDisposing == false && _idleTimer != null)
            {
                _idleTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            try
            {
                lock (this)
                {
                    if (logQueue.Count > 0)
                    {
                        DebugLogRecord lrec = null;
                        string fmt = string.Empty;
                        if (_LogAllHex == true)
                        {
                            fmt = "X";
                        }
                        else
                        {
                            if (_LogHex == true)
                            {
                                fmt = "x";
                            }
                        }
                        // Opens the file only when there is something to write, so an empty log
                        // never creates a file.
                        CheckLog();
                        // If the log stream is open then
                        if (_debugLogStream != null)
                        {
                            // While there are entries on the log queue,
                            while (logQueue.Count != 0)
                            {
                                // Get the next entry from the log queue, format it and write it to the log file.
                                lrec = (DebugLogRecord)logQueue.Dequeue();
                                if (lrec != null)
                                    _debugLogStream.WriteLine(lrec.ToString(fmt));
                            }
                            // Flush the debug log if it isn't closed.
                            _debugLogStream.Flush();
                            _debugLogStream.BaseStream.Flush();
                        }
                    }
                }
            }
            finally
            {
                _flushing = false;
            }
        }

        private void KillTimer()
        {
            if (_idleTimer != null)
            {
                try
                {
                    _idleTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _idleTimer.Dispose();
                    _idleTimer = null;
                }
                catch (System.ObjectDisposedException)
                { }
            }
        }

        /// <summary>
        /// Flushes at 1000 queued records; the buffer size cannot be changed from outside.
        /// </summary>
        private bool ShouldFlush()
        {
            return logQueue.Count >= (long)_maxBufferSize;
        }

		/// <summary>
		/// Writes the log to the log file
		/// </summary>
		public void WriteLog()
		{
			// If the port is never opened, the component still calls
			// this method on exit.  So, if logging is never enabled,
			// don't bother logging anything.
            if (Owner.InDesignMode)
                return;

			if(_Enabled == false)
				return;

            // Kills the timer first, so no timer flush can run against a stream this method is
            // about to close.
            lock (this)
            {
                KillTimer();
                _LogWritten = true;
                if (logQueue.Count > 0)
                {
                    FlushQueue();
                }

                // The stream is closed even when an idle flush has already emptied the queue.
                if (_debugLogStream != null)
                {
                    // Flush the final bits
                    _debugLogStream.BaseStream.Flush();
                    _debugLogStream.Close();
                    _debugLogStream = null;
                }
            }
		}

        public object Clone()
        {
            return ClonePrim();
        }

        public object Clone(ILoggable owner)
        {
            DebugLog newDebugLog = ClonePrim();

            //It may be the case that the debuglog object being copied is actually
            //being used by this library itself or by a UI Extender. By making the
            //owner property injectable, we make it possible to set the owner to 
            //the port being used internally or by the extender.
            newDebugLog._owner = owner;
            return newDebugLog;
        }

        /// <summary>
        /// Copies only the settings; queued records, the timer state and the open stream are not
        /// cloned. Setting Enabled on the copy creates its own idle timer.
        /// </summary>
        private DebugLog ClonePrim()
        {
            DebugLog debugLog = new DebugLog(Owner);

            debugLog.AppendToLog = this._AppendToLog;
            debugLog.Enabled = this._Enabled;
            debugLog.FileName = string.Copy(this._FileName);
            debugLog.LogAllHex = this._LogAllHex;
            debugLog.LogHex = this._LogHex;
            debugLog.LogToConsole = this._LogToConsole;
            debugLog.Verbose = this._Verbose;
            return debugLog;
        }

        /// <summary>
        /// Runs on a thread pool thread, with the DebugLog passed as the timer state.
        /// </summary>
        private static void TimerElapsed(object state)
        {
            DebugLog debugLog = (DebugLog)state;
            debugLog.FlushQueue();
        }
    }
}
